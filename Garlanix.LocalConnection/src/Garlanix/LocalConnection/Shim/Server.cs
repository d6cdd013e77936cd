/*
 * Declares the cdecl entry points of the native library that create, start, poll, stop and dispose
 * a server handle, plus the callback signature it uses to report a new connection.
 */
using System;
using System.Runtime.InteropServices;

namespace Garlanix.LocalConnection.Shim;

/// <summary>
/// Receives the server handle and the new connection's handle; an instance passed to Start must
/// stay reachable while the server may call it.
/// </summary>
public delegate void ConnectedDelegate(IntPtr serverId, IntPtr connectionId);

public class Server
{
    /// <summary>
    /// The name is marshaled as an ANSI string; the returned handle identifies the server in every
    /// other call.
    /// </summary>
    [DllImport("GarlanixLocalConnectionNativeLibrary.dll", EntryPoint = "makeServer", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
    public static extern IntPtr Create(string connectionName, Config config);

    [DllImport("GarlanixLocalConnectionNativeLibrary.dll", EntryPoint = "addServerLogSink", CallingConvention = CallingConvention.Cdecl)]
    public static extern bool AddLogSink(IntPtr serverId, [MarshalAs(UnmanagedType.FunctionPtr)] LogMessageDelegate messageCallback);

    [DllImport("GarlanixLocalConnectionNativeLibrary.dll", EntryPoint = "startServer", CallingConvention = CallingConvention.Cdecl)]
    public static extern bool Start(IntPtr serverId, [MarshalAs(UnmanagedType.FunctionPtr)] ConnectedDelegate connected);

    [DllImport("GarlanixLocalConnectionNativeLibrary.dll", EntryPoint = "isServerListening", CallingConvention = CallingConvention.Cdecl)]
    public static extern bool IsListening(IntPtr serverId);

    [DllImport("GarlanixLocalConnectionNativeLibrary.dll", EntryPoint = "stopServer", CallingConvention = CallingConvention.Cdecl)]
    public static extern bool Stop(IntPtr serverId);

    [DllImport("GarlanixLocalConnectionNativeLibrary.dll", EntryPoint = "disposeServer", CallingConvention = CallingConvention.Cdecl)]
    public static extern void Dispose(IntPtr serverId);
}
