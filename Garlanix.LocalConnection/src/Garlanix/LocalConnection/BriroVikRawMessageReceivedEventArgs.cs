namespace Garlanix.LocalConnection
{
  /// <summary>
  /// Event args class used for raw message channels.
  /// </summary>
  public class BriroVikRawMessageReceivedEventArgs
    : BriroVikEventArgs
  {
    /// <summary>
    /// Only the array reference is kept, so the creator and all handlers share one buffer. Changes
    /// made after firing are visible to them.
    /// </summary>
    private readonly byte[] _message;

    /// <summary>
    /// The message received.
    /// </summary>
    public byte[] Message
    {
      get { return _message; }
    }

    /// <summary>
    /// Creates a new instance for the given event data.
    /// </summary>
    /// <param name="connectionId">The id of the connection class that fired the event.</param>
    /// <param name="message">The message received.</param>
    public BriroVikRawMessageReceivedEventArgs(string connectionId, byte[] message)
      : base(connectionId)
    {
      _message = message;
    }
  }
}
