/*
 * Writes diagnostic lines through System.Diagnostics.Trace, and every line starts with the calling
 * thread's managed ID. Verbose messages go out at information level, because there is no separate
 * verbose channel.
 */
using System;
using System.Diagnostics;
using System.Threading;

static class TraceLogger
{
    public static void TraceError(Exception ex, string message)
    {
        System.Diagnostics.Trace.TraceError($"{FormatMessage(message)} {ex.GetType().Name}: {ex.Message}");
    }

    public static void TraceError(string message)
    {
        System.Diagnostics.Trace.TraceError(FormatMessage(message));
    }

    public static void TraceWarning(string message)
    {
        System.Diagnostics.Trace.TraceWarning(FormatMessage(message));
    }

    public static void TraceInfo(string message)
    {
        System.Diagnostics.Trace.TraceInformation(FormatMessage(message));
    }

    public static void TraceVerbose(string message)
    {
        TraceInfo(message);
    }

    static string FormatMessage(string message)
    {
        // The ID is right-aligned in two columns, so thread 7 gives " 7] text" and thread 12 gives
        // "12] text".
        return $"{Thread.CurrentThread.ManagedThreadId,2}] {message}";
    }
}
