namespace Garlanix.LocalConnection
{
  /// <summary>
  /// The event args used when client connection to a hub failed.
  /// </summary>
  public class BriroVikClientConnectionFailedEventArgs 
    : BriroVikEventArgs
  {
    /// <summary>
    /// No remote client exists when connecting fails, so the base is always given null.
    /// ConnectionId is therefore null for this event.
    /// </summary>
    private readonly int _errorCode;

    /// <summary>
    /// The code of a reason for the connection failure.
    /// </summary>
    public int ErrorCode
    {
      get { return _errorCode; }
    }

    /// <summary>
    /// Creates the object with a given connection failure code.
    /// </summary>
    /// <param name="errorCode">The connection failure code.</param>
    public BriroVikClientConnectionFailedEventArgs(int errorCode)
      : base(null)
    {
      _errorCode = errorCode;
    }
  }
}
