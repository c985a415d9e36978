/*
 * Writes a log line to the Trace listeners, prefixed with local time to milliseconds and the log
 * type.
 */
using System;
using System.Diagnostics;

namespace Melvitia.ServiceUtils;

public enum LogTypeEnum { Debug, Info, Error }

public static class OperationLog
{
    public static void Append(LogTypeEnum logType, string message)
        => Trace.WriteLine($"{DateTime.Now:HH:mm:ss.fff} {logType}: {message}");
}
