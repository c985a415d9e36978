/*
 * Writes a date and time as BCD into the first seven bytes of the caller's array: second, minute,
 * hour, weekday (Monday 1 to Sunday 7), day, month and year modulo 100.
 */
using System;

namespace Melvitia.CommService.Logic.OperationThreads.Common;

public static class WriteRTCHelper
{
    public static void PrepareWriteRtcData(DateTime dt, byte[] data)
    {
        data[0] = ToBcd(dt.Second);
        data[1] = ToBcd(dt.Minute);
        data[2] = ToBcd(dt.Hour);
        data[3] = ToBcd(dt.DayOfWeek == DayOfWeek.Sunday ? 7 : (int)dt.DayOfWeek);
        data[4] = ToBcd(dt.Day);
        data[5] = ToBcd(dt.Month);
        data[6] = ToBcd(dt.Year % 100);
    }

    private static byte ToBcd(int v) => (byte)((v / 10 << 4) | (v % 10));
}
