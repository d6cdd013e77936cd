using System.Runtime.InteropServices;

namespace Garlanix.LocalConnection.Shim;

/// <summary>
/// Receives the native library's own log lines.
/// </summary>
[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
public delegate void LogMessageDelegate(LogLevel level, string message);

/// <summary>
/// Completes one read; the message is valid only during the call.
/// </summary>
[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
public delegate void ReadCompletionDelegate(IntPtr connectionId, ErrorCode result, IntPtr message, uint length);

[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
public delegate void WriteCompletionDelegate(IntPtr connectionId, ErrorCode result);
