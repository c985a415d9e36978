/*
 * Request and reply types for ULogger operations. Requests carry secure-comm credentials, and the
 * ping reply decodes fields at fixed offsets in the raw reply bytes.
 */
using System;
using System.Buffers.Binary;

namespace Melvitia.CommService.Common.OperationThreads.ULogger;

public class ULoggerRequestData : OpRequestDataWithSecureCommCredentials { }

/// <summary>
/// Reply layout: serial at bytes 0–3 and FW at 4–7 as big-endian ints, login flag at byte 8, and NB
/// at bytes 9–24. The array therefore needs at least 25 bytes, or the accessors throw.
/// </summary>
public class ULoggerPingResponseData(byte[] data) : OpResponseData
{
    public int SerialNumber => BinaryPrimitives.ReadInt32BigEndian(data.AsSpan(0, 4));
    public int FW => BinaryPrimitives.ReadInt32BigEndian(data.AsSpan(4, 4));
    public bool LoginRequired => data[8] != 0;
    /// <summary>
    /// The ArraySegment is a view over the reply array, not a copy.
    /// </summary>
    public ArraySegment<byte> NB => new(data, 9, 16);
}

public enum ULoggerClearCounterAndMinMaxSwitchEnum
{
    NotDefined,
    ClearCounterAndMinMaxForParamsInUserGroup,
    ClearCounterAndMinMaxForEpChannels
}

public class ULoggerClearCounterAndMinMaxValuesRequestData : ULoggerRequestData
{
    public ULoggerClearCounterAndMinMaxSwitchEnum Switch { get; set; }
    public byte[] ChannelsMask { get; set; }
}
