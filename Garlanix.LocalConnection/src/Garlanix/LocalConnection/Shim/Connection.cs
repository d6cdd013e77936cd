/*
 * Declares cdecl entry points for one native connection, addressed by its connectionId handle:
 * reads and writes start asynchronously and report through completion callbacks, and Close ends
 * the connection.
 */
using System.Runtime.InteropServices;

namespace Garlanix.LocalConnection.Shim;

public class Connection
{
    [DllImport("GarlanixLocalConnectionNativeLibrary.dll", EntryPoint = "addConnectionLogSink", CallingConvention = CallingConvention.Cdecl)]
    public static extern bool AddLogSink(IntPtr connectionId, [MarshalAs(UnmanagedType.FunctionPtr)] LogMessageDelegate messageCallback);

    [DllImport("GarlanixLocalConnectionNativeLibrary.dll", EntryPoint = "asyncReadConnection", CallingConvention = CallingConvention.Cdecl)]
    public static extern void AsyncRead(IntPtr connectionId, ReadCompletionDelegate readComplete);

    /// <summary>
    /// The native side receives only a pointer to the array, so size must carry the byte count and
    /// should not exceed data.Length.
    /// </summary>
    [DllImport("GarlanixLocalConnectionNativeLibrary.dll", EntryPoint = "asyncWriteConnection", CallingConvention = CallingConvention.Cdecl)]
    public static extern void AsyncWrite(IntPtr connectionId, byte[] data, uint size, WriteCompletionDelegate writeComplete);

    [DllImport("GarlanixLocalConnectionNativeLibrary.dll", EntryPoint = "closeConnection", CallingConvention = CallingConvention.Cdecl)]
    public static extern void Close(IntPtr connectionId);
}
