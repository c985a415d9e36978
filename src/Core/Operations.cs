/*
 * Keeps one process-wide table of operations keyed by increasing ids, each holding its request,
 * device, result, error and progress. Every method locks the dictionary while it reads or changes
 * a record. Register must run first: the other methods return false for an unknown id and leave
 * any out value at its default. An operation ends when Done is set, either by success or by a
 * failure marked done.
 */
using System;
using System.Collections.Generic;
using Melvitia.CommService.Common;
using Melvitia.CommunicationLibrary.DeviceIdentification;
using Melvitia.CommunicationLibraryCommon.PhysicalLayer;

namespace Melvitia.CommService.Logic;

public class Operations
{
    public static Operations Instance { get; } = new();

    public class Operation
    {
        public OpRequestData RequestData { get; init; }
        public DeviceIdent DeviceIdent { get; init; }
        public bool Done { get; set; }
        public OpResponseData ResponseData { get; set; }
        public Exception Exception { get; set; }
        public double ProgressRatio { get; set; }
        /// <summary>
        /// Register sets this when a later request names this operation as its ancestor.
        /// </summary>
        public bool UndertakenBySuccessor { get; set; }
        public bool ClientsCancelled { get; set; }
    }

    private readonly Dictionary<uint, Operation> ops = new();
    /// <summary>
    /// The counter is pre-incremented, so ids start at 1.
    /// </summary>
    private uint lastOperationId;

    public uint Register(DeviceIdent deviceIdent, OpRequestData requestData)
    {
        lock (ops)
        {
            // A request naming a known ancestor marks that ancestor as taken over and receives its
            // response data, which is null unless it succeeded; an unknown ancestor id is ignored.
            if (requestData?.AncestorOperationId is uint ancestorId && ops.TryGetValue(ancestorId, out var ancestor))
            {
                ancestor.UndertakenBySuccessor = true;
                requestData.AncestorResponseData = ancestor.ResponseData;
            }
            ops[++lastOperationId] = new Operation { RequestData = requestData, DeviceIdent = deviceIdent };
            return lastOperationId;
        }
    }

    public Operation Get(uint operationId)
    {
        lock (ops)
            return ops.GetValueOrDefault(operationId);
    }

    private bool WithOp(uint operationId, Action<Operation> action)
    {
        lock (ops)
        {
            if (!ops.TryGetValue(operationId, out var op))
                return false;
            action(op);
            return true;
        }
    }

    public bool GetOpRequestData(uint operationId, out OpRequestData? requestData)
    {
        // Out parameters can't be assigned inside a lambda, so each getter captures a local and
        // copies it out after WithOp.
        OpRequestData found = null;
        bool exists = WithOp(operationId, op => found = op.RequestData);
        requestData = found;
        return exists;
    }

    public bool IsOpUndertakenBySuccessorOp(uint operationId, out bool isUndertaken)
    {
        bool undertaken = false;
        bool exists = WithOp(operationId, op => undertaken = op.UndertakenBySuccessor);
        isUndertaken = undertaken;
        return exists;
    }

    public bool CancelAllOpClients(uint operationId)
        => WithOp(operationId, op => op.ClientsCancelled = true);

    public bool SetOpProgressRatio(uint operationId, double ratio)
        => WithOp(operationId, op => op.ProgressRatio = ratio);

    /// <summary>
    /// For example, 50 percent is stored as a ratio of 0.5.
    /// </summary>
    public bool SetOpProgressPercent(uint operationId, double percent)
        => SetOpProgressRatio(operationId, percent / 100);

    public bool SetOpFailed(uint operationId, Exception exception, bool setToDone)
        => WithOp(operationId, op =>
        {
            // The first exception recorded is kept, and setToDone false leaves Done as it was
            // rather than clearing it.
            op.Exception ??= exception;
            op.Done |= setToDone;
        });

    /// <summary>
    /// Marks the operation done only if an exception is already recorded, and reports whether one
    /// was.
    /// </summary>
    public bool SetFailedOpToDone(uint operationId, out bool opFailed)
    {
        bool failed = false;
        bool exists = WithOp(operationId, op =>
        {
            failed = op.Exception != null;
            op.Done |= failed;
        });
        opFailed = failed;
        return exists;
    }

    public bool SetOpSuccDone(uint operationId, OpResponseData responseData)
        => WithOp(operationId, op =>
        {
            op.ResponseData = responseData;
            op.Done = true;
        });

    public bool GetOpConnIdentPhysicalLayer(uint operationId, out PhysicalLayerEnum physicalLayer)
    {
        PhysicalLayerEnum layer = default;
        bool exists = WithOp(operationId, op => layer = op.DeviceIdent.ConnIdent.PhysicalLayer);
        physicalLayer = layer;
        return exists;
    }
}
