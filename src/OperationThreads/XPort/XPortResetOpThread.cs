/*
 * Sends one reset command for each VersionEnum value in turn, stops at the first failure or on
 * termination, and completes successfully only after all of them succeed.
 */
using Melvitia.CommunicationLibraryCommon.Protocols.XPortFlashProtocol;
using Melvitia.CommunicationLibrary.DeviceIdentification;
using System;

namespace Melvitia.CommService.Logic.OperationThreads.XPort;

public class XportResetOpThread : XPortOpThread
{
    public XportResetOpThread(uint operationId, CmdsTable cmdsTable, DeviceIdent device)
        : base(operationId, cmdsTable, device)
    { }

    protected override string GetThreadName()
        => "XportReset";

    /// <summary>
    /// Resets take no parameters, so the operation may come without request data.
    /// </summary>
    protected override bool CanOpRequestDataBeNull()
        => true;

    protected override void Body()
    {
        foreach (VersionEnum version in Enum.GetValues(typeof(VersionEnum)))
        {
            Command cmd = CreateResetCmd(version);
            if (WaitUntilCmdDoneWithSetErrorToOperation(cmd))
                return;
        }
        SetOpSuccDone();
    }
}
