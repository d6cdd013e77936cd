namespace Garlanix.LocalConnection
{
  /// <summary>
  /// The flags of a channel message; they travel as two bytes.
  /// </summary>
  [System.Flags]
  public enum BriroVikFlags : ushort
  {
    None = 0,
  }
}
