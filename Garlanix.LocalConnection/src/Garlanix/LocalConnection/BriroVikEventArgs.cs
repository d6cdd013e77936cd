using System;

namespace Garlanix.LocalConnection
{
  /// <summary>
  /// Base class for connection event arguments.
  /// </summary>
  public abstract class BriroVikEventArgs
    : EventArgs
  {
    /// <summary>
    /// The field initialiser runs before the constructor body. The time is taken in local time when
    /// the args are built, not when a handler reads them.
    /// </summary>
    private readonly DateTime _timestamp = DateTime.Now;
    private readonly string _connectionId;

    /// <summary>
    /// Timestamp for the event.
    /// </summary>
    public DateTime Timestamp
    {
      get { return _timestamp; }
    }

    /// <summary>
    /// The id of the conenction/client that fired the event.
    /// </summary>
    public string ConnectionId
    {
      get { return _connectionId; }
    }

    /// <summary>
    /// Creates the event args object with a given connection id.
    /// </summary>
    /// <param name="connectionId">The id of the remote client that fired this event.</param>
    protected BriroVikEventArgs(string connectionId)
    {
      _connectionId = connectionId;
    }
  }
}
