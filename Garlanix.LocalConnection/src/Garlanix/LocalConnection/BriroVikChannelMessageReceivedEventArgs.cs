namespace Garlanix.LocalConnection
{
  /// <summary>
  /// Provides data for the message received event for message channels with a connection.
  /// </summary>
  public class BriroVikChannelMessageReceivedEventArgs
    : BriroVikEventArgs
  {
    /// <summary>
    /// The channel name is stored as passed, with no null or empty check.
    /// </summary>
    private readonly string _channelName;
    private readonly BriroVikFlags _flags;
    /// <summary>
    /// Only the array reference is kept, not a copy, so the creator and every handler share the
    /// same bytes. A change made by one is seen by the others.
    /// </summary>
    private readonly byte[] _message;

    /// <summary>
    /// The name of the channel the message was received on.
    /// </summary>
    public string ChannelName
    {
      get { return _channelName; }
    }

    /// <summary>
    /// Flags corresponding to the message received.
    /// </summary>
    public BriroVikFlags Flags
    {
      get { return _flags; }
    }

    /// <summary>
    /// The message received.
    /// </summary>
    public byte[] Message
    {
      get { return _message; }
    }

    /// <summary>
    /// Creates the object with a given data values.
    /// </summary>
    /// <param name="clientId">The id of the remote client. This can be used to filter messages coming from a specific client.</param>
    /// <param name="channelName">The channel the message was received on.</param>
    /// <param name="flags">The flags from the received message. </param>
    /// <param name="message">The received message.</param>
    public BriroVikChannelMessageReceivedEventArgs(string clientId, string channelName, BriroVikFlags flags, byte[] message)
      : base(clientId)
    {
      _channelName = channelName;
      _flags = flags;
      _message = message;
    }
  }
}
