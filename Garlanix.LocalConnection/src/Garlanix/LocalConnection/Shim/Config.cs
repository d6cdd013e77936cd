using System.Runtime.InteropServices;

namespace Garlanix.LocalConnection.Shim;

/// <summary>
/// Goes by value to makeServer and makeClient, so its layout is part of the native contract: four
/// 4-byte fields, the bool marshalled as a 4-byte BOOL.
/// </summary>
[StructLayout(LayoutKind.Sequential)]
public struct Config
{
    /// <summary>
    /// Milliseconds between a client's connection attempts; 0 tries once.
    /// </summary>
    public uint connectionPollingInterval;

    public SecurityLevel securityLevel;

    /// <summary>
    /// False limits the server to peers of the same user.
    /// </summary>
    [MarshalAs(UnmanagedType.Bool)]
    public bool everyoneAccess;

    /// <summary>
    /// The largest message, in bytes, that a connection carries.
    /// </summary>
    public uint maximumBufferSize;
}
