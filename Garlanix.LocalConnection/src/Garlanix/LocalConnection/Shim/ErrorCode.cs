namespace Garlanix.LocalConnection.Shim;

/// <summary>
/// The result that a read or write completion reports.
/// </summary>
public enum ErrorCode
{
    OK = 0,
    InvalidHandle = 1,
    ConnectionClosed = 2,
    MessageTooLarge = 3,
    IoFailure = 4,
}
