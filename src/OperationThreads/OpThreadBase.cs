/*
 * Runs one operation on its own thread against one device. The constructor stores the operation
 * id, command table and device identity, then calls Start. Execute names the thread, loads and
 * checks the request data from the Operations registry, runs DoBeforeBody, which by default starts
 * communication, and then the subclass Body. Commands go through CmdsTable and are polled until
 * done, and outcomes are reported to Operations by operation id. Most helpers return Terminated,
 * so callers can write "if (helper()) return;" to stop early.
 */
using Melvitia.CommunicationLibraryCommon.PhysicalLayer;
using Melvitia.CommunicationLibrary.DeviceIdentification;
using Melvitia.CommService.Common;
using Melvitia.Exceptions.DevComm;
using Melvitia.ServiceUtils;
using Melvitia.Threading;
using System;
using System.Threading;

namespace Melvitia.CommService.Logic.OperationThreads;

public abstract class OpThreadBase : ThreadWrapper
{
    public uint OperationId { get; private set; }
    protected CmdsTable CmdsTable { get; private set; }
    protected DeviceIdent DeviceIdent { get; private set; }
    /// <summary>
    /// Filled by GetRequestDataFromOp at the start of Execute, not in the constructor; it stays
    /// null if the thread was already terminated or if a subclass allows null request data.
    /// </summary>
    protected OpRequestData requestData = null!;

    private const string EXCEPTION_MSG_OP_NOT_EXISTS_BUT_OPTHD_NOT_TERMINATED = "Operation does not exists but operation thread is not terminated.";

    /// <summary>
    /// The fields are assigned before Start so they are already set if Execute runs at once; bodies
    /// of derived constructors run only after Start returns.
    /// </summary>
    public OpThreadBase(uint operationId, CmdsTable cmdsTable, DeviceIdent deviceIdent)
    {
        OperationId = operationId;
        CmdsTable = cmdsTable;
        DeviceIdent = deviceIdent;

        Start();
    }

    /// <summary>
    /// Leaves requestData untouched when the registry lookup reports termination. Otherwise null
    /// passes only if CanOpRequestDataBeNull allows it. A non-null value must be assignable to
    /// GetOpRequestDataType() and must pass its own Verify. For example,
    /// XPortReadConfigurationOpThread accepts only XPortReadConfRequestData or a subtype.
    /// </summary>
    private void GetRequestDataFromOp()
    {
        if (GetOpRequestData(out var gottenRequestData))
            return;

        if (gottenRequestData == null)
        {
            if (!CanOpRequestDataBeNull())
                throw new InvalidCastException("Operation request data must not be null.");
        }
        else
        {
            if (!GetOpRequestDataType().IsAssignableFrom(gottenRequestData.GetType()))
                throw new InvalidCastException("Invalid type of operation request data.");

            gottenRequestData.Verify();
        }

        requestData = gottenRequestData;
    }

    protected virtual bool CanOpRequestDataBeNull()
        => false;

    protected virtual Type GetOpRequestDataType()
        => typeof(OpRequestData);

    /// <summary>
    /// Any exception from loading request data, DoBeforeBody or Body is reported to the registry
    /// through SetOpFailed, which also marks the operation done.
    /// </summary>
    protected override void Execute()
    {
        try
        {
            Thread.CurrentThread.Name = $"OpThd:{GetThreadName()}";
            GetRequestDataFromOp();
            DoBeforeBody();
            // DoBeforeBody calls Terminate when StartComm returns true, and this check keeps Body
            // from running after that.
            if (Terminated)
                return;
            Body();
        }
        catch (Exception e)
        {
            try
            {
                SetOpFailed(e);
            }
            catch (Exception e1)
            {
                throw new NotImplementedException("OpThreadBase.Execute - Writing to error log not implemented yet!", e1);
            }
        }
    }

    abstract protected bool StartComm();
    protected virtual bool IsAutoStartCommNeeded() => true;
    protected abstract void Body();
    protected abstract string GetThreadName();
    protected virtual void DoBeforeBody()
    {
        // The && short-circuits, so StartComm is called only when the subclass wants communication
        // started automatically.
        if (IsAutoStartCommNeeded() && StartComm())
            Terminate();
    }
    protected bool GetTerminated()
        => Terminated;

    protected bool WaitUntilCmdDoneWithSetErrorToOperation(Command cmd) => WaitUntilCmdDoneWithSetErrorToOperation(cmd, setToDone: true);
    /// <summary>
    /// Returns true when the caller should stop, that is when the thread is terminated or the
    /// command did not succeed. If the thread is already terminated, the command is never pushed.
    /// With setToDone false, a failure is recorded but the operation is not marked done.
    /// </summary>
    protected bool WaitUntilCmdDoneWithSetErrorToOperation(Command cmd, bool setToDone)
    {
        if (Terminated)
            return true;

        if (cmd.Request is CommunicationLibrary.Protocols.OndraProtocols.OndraProtocolRequest pushedOndraRequest)
            OperationLog.Append(LogTypeEnum.Debug,
                $"OpThreadBase.WaitUntilCmdDoneWithSetErrorToOperation: Push command 0x{pushedOndraRequest.Packet.CommandCode:x2}");

        // Gives a subclass the chance to adjust the command before it is queued, for example by
        // attaching a handler.
        PrepareCmdBeforeCmdsTablePush(cmd);
        CmdsTable.Push(cmd);
        // The timed waits let the loop notice termination even if the command never reaches Done.
        while ((!Terminated) && (cmd.State != CmdStateEnum.Done))
        {
            cmd.waitHandle.Wait(10);
        }

        if (cmd.Request is CommunicationLibrary.Protocols.OndraProtocols.OndraProtocolRequest doneOndraRequest)
            OperationLog.Append(LogTypeEnum.Debug,
                $"OpThreadBase.WaitUntilCmdDoneWithSetErrorToOperation: Done command 0x{doneOndraRequest.Packet.CommandCode:x2}");

        if (!cmd.SuccDone)
        {
            SetOpFailed(cmd.CommException!, setToDone);
        }

        // After termination the command is taken out of the table so it does not stay queued for
        // an operation that no longer waits on it.
        if (Terminated)
            CmdsTable.RemoveCmd(cmd);

        return Terminated || (!cmd.SuccDone);
    }
    /// <summary>
    /// Unlike the method above, this one ignores Terminated, waits until the command is Done and
    /// reports nothing to the operation, so the caller must check cmd.SuccDone itself.
    /// </summary>
    protected void WaitUntilCmdDone(Command cmd)
    {
        if (cmd.Request is CommunicationLibrary.Protocols.OndraProtocols.OndraProtocolRequest pushedOndraRequest)
            OperationLog.Append(LogTypeEnum.Debug,
                $"OpThreadBase.WaitUntilCmdDone: Push command 0x{pushedOndraRequest.Packet.CommandCode:x2}");

        PrepareCmdBeforeCmdsTablePush(cmd);
        CmdsTable.Push(cmd);
        while (cmd.State != CmdStateEnum.Done)
        {
            cmd.waitHandle.Wait(10);
        }

        if (cmd.Request is CommunicationLibrary.Protocols.OndraProtocols.OndraProtocolRequest doneOndraRequest)
            OperationLog.Append(LogTypeEnum.Debug,
                $"OpThreadBase.WaitUntilCmdDone: Done command 0x{doneOndraRequest.Packet.CommandCode:x2}");
    }

    protected virtual void PrepareCmdBeforeCmdsTablePush(Command cmd)
    { }

    /// <summary>
    /// The registry helpers below follow one pattern: a failed lookup of OperationId throws only
    /// while the thread is still running, and those that return bool return Terminated.
    /// </summary>
    protected bool GetOpRequestData(out OpRequestData? opRequestData)
    {
        if (!Operations.Instance.GetOpRequestData(OperationId, out opRequestData))
            if (!Terminated)
                throw new InvalidOperationException(EXCEPTION_MSG_OP_NOT_EXISTS_BUT_OPTHD_NOT_TERMINATED);
        return Terminated;
    }

    protected bool IsOpUndertakenBySuccessorOp(out bool isUndertaken)
    {
        if (!Operations.Instance.IsOpUndertakenBySuccessorOp(OperationId, out isUndertaken))
            if (!Terminated)
                throw new InvalidOperationException(EXCEPTION_MSG_OP_NOT_EXISTS_BUT_OPTHD_NOT_TERMINATED);
        return Terminated;
    }

    protected void CancelAllOpClients()
    {
        if (!Operations.Instance.CancelAllOpClients(OperationId))
            if (!Terminated)
                throw new InvalidOperationException(EXCEPTION_MSG_OP_NOT_EXISTS_BUT_OPTHD_NOT_TERMINATED);
    }

    protected bool SetOpProgressRatio(double ratio)
    {
        if (!Operations.Instance.SetOpProgressRatio(OperationId, ratio))
            if (!Terminated)
                throw new InvalidOperationException(EXCEPTION_MSG_OP_NOT_EXISTS_BUT_OPTHD_NOT_TERMINATED);
        return Terminated;
    }
    protected bool SetOpProgressPercent(double percent)
    {
        if (!Operations.Instance.SetOpProgressPercent(OperationId, percent))
            if (!Terminated)
                throw new InvalidOperationException(EXCEPTION_MSG_OP_NOT_EXISTS_BUT_OPTHD_NOT_TERMINATED);
        return Terminated;
    }

    /// <summary>
    /// setToDone false records the failure but leaves the operation open.
    /// </summary>
    protected bool SetOpFailed(Exception resultException) => SetOpFailed(resultException, setToDone: true);
    protected bool SetOpFailed(Exception resultException, bool setToDone)
    {
        if (!Operations.Instance.SetOpFailed(OperationId, resultException, setToDone))
            if (!Terminated)
                throw new InvalidOperationException(EXCEPTION_MSG_OP_NOT_EXISTS_BUT_OPTHD_NOT_TERMINATED);
        return Terminated;
    }

    /// <summary>
    /// opFailed reports whether the operation was in the failed state when it was asked to move to
    /// done.
    /// </summary>
    protected bool SetOpToDoneIfOpInFailedState(out bool opFailed)
    {
        if (!Operations.Instance.SetFailedOpToDone(OperationId, out opFailed))
            if (!Terminated)
                throw new InvalidOperationException(EXCEPTION_MSG_OP_NOT_EXISTS_BUT_OPTHD_NOT_TERMINATED);
        return Terminated;
    }
    protected bool SetFailedOpToDone()
        => SetOpToDoneIfOpInFailedState(out _);

    protected void SetOpSuccDone(OpResponseData responseData)
    {
        if (!Operations.Instance.SetOpSuccDone(OperationId, responseData))
            if (!Terminated)
                throw new InvalidOperationException(EXCEPTION_MSG_OP_NOT_EXISTS_BUT_OPTHD_NOT_TERMINATED);
    }
    /// <summary>
    /// Completes the operation with no response data.
    /// </summary>
    protected void SetOpSuccDone()
        => SetOpSuccDone(null!);

    protected bool GetOpConnIdentPhysicalLayer(out PhysicalLayerEnum physLayer)
    {
        if (!Operations.Instance.GetOpConnIdentPhysicalLayer(OperationId, out physLayer))
            if (!Terminated)
                throw new InvalidOperationException(EXCEPTION_MSG_OP_NOT_EXISTS_BUT_OPTHD_NOT_TERMINATED);
        return Terminated;
    }
}
