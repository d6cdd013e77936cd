/*
 * Declares P/Invoke bindings to the native server functions in one library, all using the cdecl
 * calling convention. Create returns a handle that every other function takes, and Dispose ends
 * its use.
 */
namespace Garlanix.LocalConnection.Shim;

using System.Runtime.InteropServices;

public class Server
{
    #region Constants

    private const string dllName = "GarlanixLocalConnectionNativeLibrary.dll";
    private const CallingConvention callingConvention = CallingConvention.Cdecl;

    #endregion

    #region DLL imports

    /// <summary>
    /// The connection name is marshaled as an ANSI string.
    /// </summary>
    [DllImport(dllName, EntryPoint = "makeServer", CallingConvention = callingConvention, CharSet = CharSet.Ansi)]
    public static extern IntPtr Create(string connectionName, Config config);

    /// <summary>
    /// Delegates are marshaled as raw function pointers, so the caller must keep each one reachable
    /// while native code may call it.
    /// </summary>
    [DllImport(dllName, EntryPoint = "addServerLogSink", CallingConvention = callingConvention)]
    public static extern bool AddLogSink(IntPtr serverId, [MarshalAs(UnmanagedType.FunctionPtr)] LogMessageDelegate messageCallback);

    [DllImport(dllName, EntryPoint = "startServer", CallingConvention = callingConvention)]
    public static extern bool Start(IntPtr serverId, [MarshalAs(UnmanagedType.FunctionPtr)] ConnectedDelegate connected);

    [DllImport(dllName, EntryPoint = "isServerListening", CallingConvention = callingConvention)]
    public static extern bool IsListening(IntPtr serverId);

    [DllImport(dllName, EntryPoint = "stopServer", CallingConvention = callingConvention)]
    public static extern bool Stop(IntPtr serverId);

    [DllImport(dllName, EntryPoint = "disposeServer", CallingConvention = callingConvention)]
    public static extern void Dispose(IntPtr serverId);

    #endregion
}
