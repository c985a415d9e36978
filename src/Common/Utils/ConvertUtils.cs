/*
 * Byte conversion helpers: an int to bytes in a chosen byte order, and a four-byte packed-BCD
 * serial number to an int. The global using makes the namespace reachable as ConvertUtils.
 */
global using ConvertUtils = Melvitia.Utils.ConvertUtils;
using System;

namespace Melvitia.Utils.ConvertUtils;

public static class IntExtensions
{
    public static byte[] IntToBytes(this int value, bool bigEndian)
    {
        byte[] b = BitConverter.GetBytes(value);
        // BitConverter uses machine byte order, so the bytes are reversed only when the wanted
        // order differs from it.
        if (bigEndian == BitConverter.IsLittleEndian)
            Array.Reverse(b);
        return b;
    }
}

public static class Numerics
{
    /// <summary>
    /// Reads the four bytes at offset as two decimal digits each, high nibble first: 0x12 0x34 0x56
    /// 0x78 yields 12345678. The four bytes must lie inside data, or IndexOutOfRangeException is
    /// thrown.
    /// </summary>
    public static int BcdSnToInt(byte[] data, int offset)
    {
        int sn = 0;
        for (int i = offset; i < offset + 4; i++)
        {
            int hi = data[i] >> 4, lo = data[i] & 0x0F;
            if (hi > 9 || lo > 9)
                throw new FormatException($"Invalid BCD byte 0x{data[i]:X2} at {i}.");
            sn = sn * 100 + hi * 10 + lo;
        }
        return sn;
    }
}
