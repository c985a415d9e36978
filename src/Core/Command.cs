/*
 * A unit of work for the communication engine: a device, a request, a response object to fill, and
 * an optional handler. The handler receives the command and the exchange function so it can run
 * further exchanges. The runner records any failure with SetError and then calls SetDone, which
 * signals waitHandle so a waiting thread can read Response and SuccDone.
 */
using System;
using System.Threading;
using Melvitia.CommunicationLibrary.DeviceIdentification;
using Melvitia.CommunicationLibrary.Protocols;

namespace Melvitia.CommService.Logic;

public enum CmdStateEnum { Waiting, Done }

public class Command
{
    public delegate void GeneralCommandDelegate(DeviceIdent deviceIdent, ProtocolRequest request, ProtocolResponse response);
    public delegate void TightlyCoupledHandlerDelegate(Command cmd, GeneralCommandDelegate generalCommand);

    public uint OperationId { get; }
    public DeviceIdent DeviceIdent { get; }
    public ProtocolRequest Request { get; }
    public ProtocolResponse Response { get; }
    /// <summary>
    /// When true, CommEngine skips the plain request/response exchange, and only the handler runs.
    /// </summary>
    public bool TightlyCoupledHandlerOnly { get; }
    public TightlyCoupledHandlerDelegate TightlyCoupledHandler { get; set; }
    public CmdStateEnum State { get; private set; }
    public Exception CommException { get; private set; }
    /// <summary>
    /// True unless an error was recorded. A later SetError replaces an earlier one, and ResetError
    /// clears it.
    /// </summary>
    public bool SuccDone => CommException == null;
    /// <summary>
    /// Starts unset; nothing here resets it, so it stays signalled after the first SetDone.
    /// </summary>
    public readonly ManualResetEventSlim waitHandle = new();

    public Command(uint operationId, DeviceIdent deviceIdent, ProtocolRequest request, ProtocolResponse response,
        bool tightlyCoupledHandlerOnly = false)
    {
        OperationId = operationId;
        DeviceIdent = deviceIdent;
        Request = request;
        Response = response;
        TightlyCoupledHandlerOnly = tightlyCoupledHandlerOnly;
    }

    public void SetError(Exception exception)
        => CommException = exception;

    public void ResetError()
        => CommException = null;

    public void SetDone()
    {
        State = CmdStateEnum.Done;
        waitHandle.Set();
    }
}
