/*
 * Writes trace messages through System.Diagnostics.Trace at error, warning or information level,
 * each starting with the current managed thread id right-aligned to three characters. Verbose
 * messages are sent at information level.
 */
using System;
using System.Diagnostics;
using System.Threading;


static class TraceLog
{
    public static void TraceError(Exception ex, string msg)
    {
        // Keeps only the exception type name and its Message, not the stack trace.
        var exMessage = $"{FormatMessage(msg)}   :   Type: {ex.GetType().Name}   :   Exception: {ex.Message}";

        Trace.TraceError(exMessage);
    }

    public static void TraceError(string message)
    {
        Trace.TraceError(FormatMessage(message));
    }

    public static void TraceWarning(string message)
    {
        Trace.TraceWarning(FormatMessage(message));
    }

    public static void TraceInfo(string message)
    {
        Trace.TraceInformation(FormatMessage(message));
    }

    public static void TraceVerbose(string message)
    {
        TraceInfo(message);
    }

    private static string FormatMessage(string msg)
    {
        return $"{Thread.CurrentThread.ManagedThreadId,3} {msg}";
    } // string FormatMessage( string )
} // class TraceLog
