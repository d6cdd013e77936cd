/*
 * Severity sent with each native log line to LogMessageDelegate.
 */
namespace Garlanix.LocalConnection.Shim;

public enum LogLevel
{
    Unknown = 0,
    Info = 1,
    Warning = 2,
    Error = 3,
}
