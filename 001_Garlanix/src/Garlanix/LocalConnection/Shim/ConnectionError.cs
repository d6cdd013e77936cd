namespace Garlanix.LocalConnection.Shim;

/// <summary>
/// Why a client could not connect.
/// </summary>
public enum ConnectionError : ushort
{
    ServerNotFound = 1,
    InvalidName = 2,
    SystemError = 3,
}
