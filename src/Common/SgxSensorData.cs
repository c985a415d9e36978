/*
 * Wraps an SGX sensor ping reply and reads the serial number from its first four bytes as a
 * big-endian int.
 */
using System;
using System.Buffers.Binary;

namespace Melvitia.CommService.Common.OperationThreads.SgxSensor;

public class SgxSensorPingResponseData(byte[] data) : OpResponseData
{
    public int SerialNumber => BinaryPrimitives.ReadInt32BigEndian(data.AsSpan(0, 4));
}
