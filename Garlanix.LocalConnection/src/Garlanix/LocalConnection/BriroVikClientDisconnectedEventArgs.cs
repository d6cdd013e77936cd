namespace Garlanix.LocalConnection
{
  /// <summary>
  /// The event args used when a client disconnects from a connection.
  /// </summary>
  public class BriroVikClientDisconnectedEventArgs 
    : BriroVikEventArgs
  {
    /// <summary>
    /// Creates the object with a given id for the remote client.
    /// </summary>
    /// <param name="connectionId">The id of the remote client. This can be used to filter messages coming from a specific client.</param>
    public BriroVikClientDisconnectedEventArgs(string connectionId)
      : base(connectionId)
    {
    }
  }
}
