namespace Garlanix.LocalConnection
{
  /// <summary>
  /// The event args used when a client connected to a connection.
  /// </summary>
  public class BriroVikClientConnectedEventArgs
    : BriroVikEventArgs
  {
    /// <summary>
    /// Creates the object with a given id for the remote client.
    /// </summary>
    /// <param name="connectionId">The id of the remote client. This can be used to filter messages coming from a specific client.</param>
    public BriroVikClientConnectedEventArgs(string connectionId)
      : base(connectionId)
    {
    }
  }
}
