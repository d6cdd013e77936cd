namespace Garlanix.LocalConnection.Shim;

/// <summary>
/// Why a client could not connect.
/// </summary>
public enum ConnectionError : ushort
{
    ServerNotFound = 1,
    SystemError = 2,
}
