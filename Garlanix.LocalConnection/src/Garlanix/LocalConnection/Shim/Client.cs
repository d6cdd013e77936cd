/*
 * Declares cdecl entry points into the native local-connection library for the client side. Create
 * turns a connection name and Config into an opaque native handle, and every other call takes that
 * handle as clientId. Start or StartEx passes in callbacks for a successful or a failed
 * connection, Stop halts the client, and Dispose releases the handle.
 */
using System.Runtime.InteropServices;

namespace Garlanix.LocalConnection.Shim;

public class Client
{
    /// <summary>
    /// connectionName is marshalled as a null-terminated ANSI string, so characters outside the
    /// system code page may not survive the conversion.
    /// </summary>
    [DllImport("GarlanixLocalConnectionNativeLibrary.dll", EntryPoint = "makeClient", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
    public static extern IntPtr Create(string connectionName, Config config);

    [DllImport("GarlanixLocalConnectionNativeLibrary.dll", EntryPoint = "addClientLogSink", CallingConvention = CallingConvention.Cdecl)]
    public static extern bool AddLogSink(IntPtr clientId, [MarshalAs(UnmanagedType.FunctionPtr)] LogMessageDelegate messageCallback);
    
    [DllImport("GarlanixLocalConnectionNativeLibrary.dll", EntryPoint = "startClient", CallingConvention = CallingConvention.Cdecl)]
    public static extern bool Start(IntPtr clientId, [MarshalAs(UnmanagedType.FunctionPtr)] ConnectedDelegate connected);

    [DllImport("GarlanixLocalConnectionNativeLibrary.dll", EntryPoint = "startClientEx", CallingConvention = CallingConvention.Cdecl)]
    public static extern bool StartEx(IntPtr clientId, [MarshalAs(UnmanagedType.FunctionPtr)] ConnectedDelegate connected, [MarshalAs(UnmanagedType.FunctionPtr)] FailedConnectionDelegate failedConnection);

    [DllImport("GarlanixLocalConnectionNativeLibrary.dll", EntryPoint = "stopClient", CallingConvention = CallingConvention.Cdecl)]
    public static extern bool Stop(IntPtr clientId);
    
    [DllImport("GarlanixLocalConnectionNativeLibrary.dll", EntryPoint = "disposeClient", CallingConvention = CallingConvention.Cdecl)]
    public static extern void Dispose(IntPtr clientId);

    public delegate void FailedConnectionDelegate(IntPtr client, ConnectionError error);
}
