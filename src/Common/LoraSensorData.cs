/*
 * Wraps a LoRa sensor ping reply and reads the serial number from the first four reply bytes as a
 * big-endian int.
 */
using System;
using System.Buffers.Binary;

namespace Melvitia.CommService.Common.OperationThreads.LoraSensor;

public class LoraSensorPingResponseData(byte[] data) : OpResponseData
{
    public int SerialNumber => BinaryPrimitives.ReadInt32BigEndian(data.AsSpan(0, 4));
}
