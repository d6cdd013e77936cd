/*
 * Goes in Config as a 4-byte int, and High is its only named value.
 */
namespace Garlanix.LocalConnection.Shim;

public enum SecurityLevel
{
    High = 2,
}
