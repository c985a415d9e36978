/*
 * Reads the configuration area named in the request and completes the operation with the data
 * bytes from the XPort response packet.
 */
using Melvitia.CommService.Common.OperationThreads.XPort;
using Melvitia.CommunicationLibrary.DeviceIdentification;
using Melvitia.CommunicationLibrary.Protocols.XportFlashProtocol;
using System;

namespace Melvitia.CommService.Logic.OperationThreads.XPort;

public class XPortReadConfigurationOpThread : XPortOpThread
{
    public XPortReadConfigurationOpThread(uint operationId, CmdsTable cmdsTable, DeviceIdent device)
        : base(operationId, cmdsTable, device)
    { }

    protected override string GetThreadName()
        => "XPortReadConfiguration";

    protected override Type GetOpRequestDataType()
        => typeof(XPortReadConfRequestData);

    /// <summary>
    /// The cast holds because GetRequestDataFromOp has already checked the type against
    /// GetOpRequestDataType and refused null.
    /// </summary>
    XPortReadConfRequestData RequestData => (requestData as XPortReadConfRequestData)!;

    protected override void Body()
    {
        Command cmd = CreateReadConfCmd(RequestData.Area);
        // True means the failure is already recorded or the thread was terminated, so no result is
        // set.
        if (WaitUntilCmdDoneWithSetErrorToOperation(cmd))
            return;

        XPortReadConfResponseData respData = new()
        {
            Data = (cmd.Response as XPortFlashProtocolResponse)!.Packet.Data
        };
        SetOpSuccDone(respData);
    }
}
