/*
 * Writes the request's data to the requested configuration area, resetting afterwards if the
 * request asks for it, and completes with no response data once the command succeeds.
 */
using Melvitia.CommService.Common.OperationThreads.XPort;
using Melvitia.CommunicationLibrary.DeviceIdentification;
using System;

namespace Melvitia.CommService.Logic.OperationThreads.XPort;

public class XPortWriteConfigurationOpThread : XPortOpThread
{
    public XPortWriteConfigurationOpThread(uint operationId, CmdsTable cmdsTable, DeviceIdent device)
        : base(operationId, cmdsTable, device)
    { }

    protected override string GetThreadName()
        => "XPortWriteConfiguration";

    protected override Type GetOpRequestDataType()
        => typeof(XPortWriteConfRequestData);

    XPortWriteConfRequestData RequestData => (requestData as XPortWriteConfRequestData)!;

    protected override void Body()
    {
        Command cmd = CreateWriteConfCmd(RequestData.Area, RequestData.Data, RequestData.ResetRequested);
        // A failed write is already recorded on the operation, so it returns without marking
        // success.
        if (WaitUntilCmdDoneWithSetErrorToOperation(cmd))
            return;
        SetOpSuccDone();
    }
}
