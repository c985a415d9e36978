/*
 * Base for XPort flash operations. It turns off the automatic start of communication, so
 * DoBeforeBody never reaches StartComm. It also provides factories for read, write and reset
 * commands tied to this operation id and device.
 */
using Melvitia.CommunicationLibraryCommon.Protocols.OndraProtocols;
using Melvitia.CommunicationLibraryCommon.Protocols.XPortFlashProtocol;
using Melvitia.CommunicationLibrary.DeviceIdentification;
using Melvitia.CommunicationLibrary.Protocols.XportFlashProtocol;
using System;

namespace Melvitia.CommService.Logic.OperationThreads.XPort;

public abstract class XPortOpThread : OpThreadBase
{
    public delegate Command CreateCmdDelegate(byte commandCode, byte byte1, byte byte2, byte byte3);
    public delegate Command CreateCmdDefByteNDelegate(byte commandCode);

    public XPortOpThread(uint operationId, CmdsTable cmdsTable, DeviceIdent device)
        : base(operationId, cmdsTable, device)
    { }

    protected override bool IsAutoStartCommNeeded()
        => false;
    /// <summary>
    /// Throws if called, because IsAutoStartCommNeeded returns false here.
    /// </summary>
    protected override bool StartComm()
        => throw new InvalidOperationException();

    /// <summary>
    /// A read sends no data and requests no reset.
    /// </summary>
    protected Command CreateReadConfCmd(AreaEnum area)
        => new(OperationId, DeviceIdent,
            new XPortFlashProtocolRequest(Job.Read, area, null, VersionEnum.Device, false),
            new XPortFlashProtocolResponse());
    protected Command CreateWriteConfCmd(AreaEnum area, byte[] data, bool resetAfterWriteRequested)
        => new(OperationId, DeviceIdent,
            new XPortFlashProtocolRequest(Job.Write, area, data, VersionEnum.Device, resetAfterWriteRequested),
            new XPortFlashProtocolResponse());
    /// <summary>
    /// A reset names no area, sends an empty payload and targets the given version.
    /// </summary>
    protected Command CreateResetCmd(VersionEnum version)
        => new(OperationId, DeviceIdent,
            new XPortFlashProtocolRequest(Job.Reset, AreaEnum.Invalid, Array.Empty<byte>(), version, false),
            new XPortFlashProtocolResponse());
}
