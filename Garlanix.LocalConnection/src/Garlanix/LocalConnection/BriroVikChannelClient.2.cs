using System;
using System.Threading;
using System.Threading.Tasks;

namespace Garlanix.LocalConnection;

/// <summary>Client that connects to a channel-based server.</summary>
public sealed class BriroVikChannelClient : BriroVikBase
{
    /// <summary>
    /// Holds all connection state. This class adds validation, channel packing and event forwarding
    /// around it.
    /// </summary>
    private readonly BriroVikRawClient _client = new();

    /// <summary>
    /// Serializes the checks in connect and disconnect with the teardown in Dispose.
    /// </summary>
    private readonly object _connectLock = new();

    /// <summary>
    /// Events are raised on its exclusive scheduler, which runs at most one queued task at a time,
    /// so this client's handlers never run concurrently with one another.
    /// </summary>
    private readonly ConcurrentExclusiveSchedulerPair _schedulerPair = new();

    /// <summary>
    /// Read and written only under _connectLock.
    /// </summary>
    private bool _isDisposed;

    /// <summary>Gets the name of the server.</summary>
    public string ServerName => _client.ServerName;

    /// <summary>Gets a value indicating whether this client is connected to the server.</summary>
    public bool IsConnected => _client.IsConnected;

    /// <summary>Gets or sets whether this client automatically reconnects if the connection is lost.</summary>
    public bool AutoReconnect
    {
        // Reconnect settings live on the raw client, and this class keeps no copy of them.
        get => _client.AutoReconnect;
        set => _client.AutoReconnect = value;
    }

    /// <summary>Gets or sets the interval between automatic reconnection attempts, in milliseconds.</summary>
    public int AutoReconnectInterval
    {
        get => _client.AutoReconnectInterval;
        set => _client.AutoReconnectInterval = value;
    }

    /// <summary>Occurs when this client establishes a connection to the server.</summary>
    public event EventHandler<BriroVikClientConnectedEventArgs>? ClientConnected;

    /// <summary>Occurs when this client closes or loses the connection to the server.</summary>
    public event EventHandler<BriroVikClientDisconnectedEventArgs>? ClientDisconnected;

    /// <summary>Occurs when this client receives a valid channel-based message from the server.</summary>
    public event EventHandler<BriroVikChannelMessageReceivedEventArgs>? MessageReceived;

    /// <summary>Initializes a new instance of the <see cref="BriroVikChannelClient"/> class.</summary>
    public BriroVikChannelClient()
    {
        // The raw client's events reach the host only through these handlers. Dispose removes them
        // again.
        _client.ClientConnected += OnClientConnected;
        _client.ClientDisconnected += OnClientDisconnected;
        _client.MessageReceived += OnMessageReceived;
    }

    /// <inheritdoc/>
    public override void Dispose()
    {
        // Order matters here. Connect events are detached before disconnecting so none fire during
        // teardown. ClientDisconnected stays attached until after Disconnect so the host still
        // hears of the final disconnect.
        lock (_connectLock)
        {
            if (!_isDisposed)
            {
                _client.ClientConnected -= OnClientConnected;
                // This re-enters _connectLock through DisconnectAny, and Monitor locks are
                // reentrant on the owning thread, so it does not deadlock. It returns true when
                // not connected, so a client that never connected can be disposed too.
                Disconnect();
                _client.ClientDisconnected -= OnClientDisconnected;
                _client.Dispose();
                _client.MessageReceived -= OnMessageReceived;
                // Set only after teardown. A concurrent second Dispose waits on the lock, then
                // does nothing.
                _isDisposed = true; // Double dispose protection
            }
        }
    }

    /// <summary>Connects this client to a server, synchronously and with the default timeout.</summary>
    /// <param name="serverName">The name of the server to connect to.</param>
    /// <returns><see langword="true"/> if the operation is successful; otherwise, <see langword="false"/>.</returns>
    public bool Connect(string serverName) => Connect(serverName, ConnectTimeoutMilliseconds);

    /// <summary>Connects this client to a server, either synchronously or asynchronously.</summary>
    /// <param name="serverName">The name of the server to connect to.</param>
    /// <param name="millisecondsTimeout">Timeout in milliseconds. &lt; 0 for async.</param>
    /// <returns><see langword="true"/> if the operation is successful; otherwise, <see langword="false"/>.</returns>
    public bool Connect(string serverName, int millisecondsTimeout) => ConnectAny(serverName, millisecondsTimeout);

    /// <summary>Connects this client to a server, asynchronously.</summary>
    /// <param name="serverName">The name of the server to connect to.</param>
    /// <returns><see langword="true"/> if the operation is successful; otherwise, <see langword="false"/>.</returns>
    public bool ConnectAsync(string serverName) => ConnectAny(serverName, -1);

    private bool ConnectAny(string serverName, int millisecondsTimeout)
    {
        // Any negative timeout selects the async path, not just -1. Zero still takes the
        // synchronous path.
        var async = millisecondsTimeout < 0;

        lock (_connectLock)
        {
            TraceInfo($"Connect to \"{serverName}\" {(async ? "(async)" : "")}");

            // A bad name gives false and a trace entry rather than an exception.
            if (string.IsNullOrEmpty(serverName))
            {
                TraceError("Server name is null or empty");
                return false;
            }

            // A second connect is refused, not turned into a reconnect. Disconnect first to switch
            // servers.
            if (IsConnected)
            {
                TraceWarning($"Already connected to \"{ServerName}\"");
                return false;
            }

            // In the async case the timeout is not used, and the result is whatever the raw
            // client's ConnectAsync returns. It runs under _connectLock, so no other connect or
            // Dispose comes between the checks and this call.
            return async ? _client.ConnectAsync(serverName) : _client.Connect(serverName, millisecondsTimeout);
        }
    }

    /// <summary>Disconnects this client from its current server, synchronously and with the default timeout.</summary>
    /// <returns><see langword="true"/> if the operation is successful; otherwise, <see langword="false"/>.</returns>
    public bool Disconnect() => Disconnect(DisconnectTimeoutMilliseconds);

    /// <summary>Disconnects this client from its current server, either synchronously or asynchronously.</summary>
    /// <param name="millisecondsTimeout">Timeout in milliseconds. &lt; 0 for async.</param>
    /// <returns><see langword="true"/> if the operation is successful; otherwise, <see langword="false"/>.</returns>
    public bool Disconnect(int millisecondsTimeout) => DisconnectAny(millisecondsTimeout);

    /// <summary>Disconnects this client from its current server, asynchronously.</summary>
    public void DisconnectAsync() => DisconnectAny(-1);

    private bool DisconnectAny(int millisecondsTimeout)
    {
        lock (_connectLock)
        {
            var async = millisecondsTimeout < 0;
            TraceInfo($"Disconnect from \"{ServerName}\" {(async ? "(async)" : "")}");

            // Disconnecting a client that is not connected counts as success, unlike the server's
            // Stop.
            if (!IsConnected)
            {
                TraceWarning($"Not connected");
                return true;
            }

            // As in connect, the raw disconnect call runs while _connectLock is held.
            return async ? _client.DisconnectAsync() : _client.Disconnect(millisecondsTimeout);
        }
    }

    /// <summary>
    /// Re-raised with this wrapper as sender, so handlers never see the raw client.
    /// </summary>
    private void OnClientConnected(object? sender, BriroVikClientConnectedEventArgs e)
        => ClientConnected?.InvokeAsync(this, e, _schedulerPair.ExclusiveScheduler);

    private void OnClientDisconnected(object? sender, BriroVikClientDisconnectedEventArgs e)
        => ClientDisconnected?.InvokeAsync(this, e, _schedulerPair.ExclusiveScheduler);

    private void OnMessageReceived(object? sender, BriroVikRawMessageReceivedEventArgs e)
    {
        // A packet that fails to unpack is dropped with no event and no trace.
        if (PacketCodec.TryUnpack(e.Message, out var channelName, out var flags, out var message))
        {
            // Raise a "channel message received" event
            MessageReceived?.InvokeAsync(this, new BriroVikChannelMessageReceivedEventArgs(e.ConnectionId, channelName, flags, message), _schedulerPair.ExclusiveScheduler);
        }
    }

    /// <summary>Sends a raw message to the server.</summary>
    /// <param name="channelName">The name of the channel associated with the message.</param>
    /// <param name="flags">Custom flags for the message.</param>
    /// <param name="message">The raw content of the message.</param>
    /// <returns><see langword="true"/> if the operation is successful; otherwise, <see langword="false"/>.</returns>
    public bool SendMessage(string channelName, BriroVikFlags flags, byte[] message) => SendMessage(channelName, flags, message, BriroVikBase.SendTimeoutMilliseconds);

    /// <summary>Sends a raw message to the server.</summary>
    /// <param name="channelName">The name of the channel associated with the message.</param>
    /// <param name="flags">Custom flags for the message.</param>
    /// <param name="message">The raw content of the message.</param>
    /// <param name="millisecondsTimeout">Timeout in milliseconds.</param>
    /// <returns><see langword="true"/> if the operation is successful; otherwise, <see langword="false"/>.</returns>
    public bool SendMessage(string channelName, BriroVikFlags flags, byte[] message, int millisecondsTimeout)
    {
        // If packing fails the send is never attempted. Both failures return false with the same
        // trace, so callers cannot tell them apart.
        if (PacketCodec.TryPack(channelName, flags, message, out var fullMessage) && _client.SendMessageAsync(fullMessage, millisecondsTimeout))
        {
            return true;
        }

        TraceError($"Failed to pack and send channel message");
        return false;
    }

    /// <inheritdoc/>
    protected override string GetTracePrefix() => $"{{{ServerName}}}";
}
