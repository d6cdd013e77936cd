using System;
using System.Threading;
using System.Threading.Tasks;

namespace Garlanix.LocalConnection;

/// <summary>Server that listens for connections and reads/writes channel-based messages.</summary>
public sealed class BriroVikChannelServer : BriroVikBase
{
    /// <summary>
    /// Holds the listener and all connections. This class adds the started flag, channel packing
    /// and event forwarding.
    /// </summary>
    private readonly BriroVikRawServer _server = new();

    private readonly object _startstopLock = new();

    /// <summary>
    /// Events are raised on its exclusive scheduler, which runs at most one queued task at a time,
    /// so this server's handlers never overlap.
    /// </summary>
    private readonly ConcurrentExclusiveSchedulerPair _schedulerPair = new();

    /// <summary>
    /// Tracks whether Start succeeded, separately from IsListening. Only this flag gates Start and
    /// Stop, and it is guarded by _startstopLock.
    /// </summary>
    private bool _started;

    private bool _isDisposed;

    /// <summary>Gets a value indicating whether this server is listening for connections.</summary>
    public bool IsListening => _server.IsListening;

    /// <summary>Gets the name of the server.</summary>
    public string ServerName => _server.ServerName;

    /// <summary>Occurs when a client establishes a connection with this server.</summary>
    public event EventHandler<BriroVikClientConnectedEventArgs>? ClientConnected;

    /// <summary>Occurs when a connection is closed or lost with this server.</summary>
    public event EventHandler<BriroVikClientDisconnectedEventArgs>? ClientDisconnected;

    /// <summary>Occurs when this server receives a valid channel-based message from a client.</summary>
    public event EventHandler<BriroVikChannelMessageReceivedEventArgs>? MessageReceived;

    /// <summary>Initializes a new instance of the <see cref="BriroVikChannelServer"/> class.</summary>
    public BriroVikChannelServer()
    {
        // The raw server's events reach the host only through these handlers. Dispose removes them
        // again.
        _server.ClientConnected += OnClientConnected;
        _server.MessageReceived += OnMessageReceived;
        _server.ClientDisconnected += OnClientDisconnected;
    }

    /// <inheritdoc/>
    public override void Dispose()
    {
        // Stop runs while every handler is still attached, so events raised as connections close
        // can still reach the host. Connect and disconnect handlers are detached only after the
        // raw server is disposed.
        lock (_startstopLock)
        {
            if (!_isDisposed)
            {
                // This returns false with an error trace when the server was never started. The
                // result is ignored here.
                Stop();
                _server.MessageReceived -= OnMessageReceived;
                _server.Dispose();
                _server.ClientConnected -= OnClientConnected;
                _server.ClientDisconnected -= OnClientDisconnected;
                _isDisposed = true; // Double dispose protection
            }
        }
    }

    /// <summary>Starts this server listening for connections.</summary>
    /// <param name="serverName">The name of the server.</param>
    /// <returns><see langword="true"/> if the operation is successful; otherwise, <see langword="false"/>.</returns>
    public bool Start(string serverName)
    {
        // _started is checked and set under one lock, so concurrent Start calls cannot both
        // succeed.
        lock (_startstopLock)
        {
            TraceInfo($"Start \"{serverName}\"");

            if (string.IsNullOrEmpty(serverName))
            {
                TraceError("Server name is null or empty");
                return false;
            }

            // Refused even for a different name. Stop must be called first.
            if (_started)
            {
                TraceError($"Already started \"{ServerName}\"");
                return false;
            }

            // On failure _started stays false, so Start can be retried.
            if (!_server.Start(serverName))
            {
                return false;
            }
            _started = true;

            TraceInfo($"Started \"{ServerName}\"");
            return true;
        }
    }

    /// <summary>Stops this server from listening for connections, and closes any open connections.</summary>
    /// <returns><see langword="true"/> if the operation is successful; otherwise, <see langword="false"/>.</returns>
    public bool Stop()
    {
        lock (_startstopLock)
        {
            TraceInfo($"Stop \"{ServerName}\"");

            // Unlike the client's Disconnect, stopping a server that is not started returns false.
            if (!_started)
            {
                TraceError($"Already stopped");
                return false;
            }

            _server.Stop();
            // Cleared once the raw stop call returns, so a later Start is allowed.
            _started = false;

            TraceInfo($"Stopped \"{ServerName}\"");
            return true;
        }
    }

    /// <summary>
    /// Re-raised with this wrapper as sender, so handlers never see the raw server.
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

    /// <summary>Sends a raw message to all connected clients.</summary>
    /// <param name="channelName">The name of the channel associated with the message.</param>
    /// <param name="flags">Custom flags for the message.</param>
    /// <param name="message">The raw content of the message.</param>
    /// <returns><see langword="true"/> if the operation is successful; otherwise, <see langword="false"/>.</returns>
    public bool SendMessage(string channelName, BriroVikFlags flags, byte[] message) => SendMessage(channelName, flags, message, SendTimeoutMilliseconds);

    /// <summary>Sends a raw message to all connected clients.</summary>
    /// <param name="channelName">The name of the channel associated with the message.</param>
    /// <param name="flags">Custom flags for the message.</param>
    /// <param name="message">The raw content of the message.</param>
    /// <param name="millisecondsTimeout">Timeout in milliseconds.</param>
    /// <returns><see langword="true"/> if the operation is successful; otherwise, <see langword="false"/>.</returns>
    public bool SendMessage(string channelName, BriroVikFlags flags, byte[] message, int millisecondsTimeout)
    {
        // Goes to every connection through the raw server. If packing fails the send is skipped,
        // and both failures share one trace.
        if (PacketCodec.TryPack(channelName, flags, message, out var fullMessage) && _server.SendMessageAsync(fullMessage, millisecondsTimeout))
        {
            return true;
        }

        TraceError($"Failed to pack and send channel message");
        return false;
    }

    /// <summary>Sends a raw message to a specific client.</summary>
    /// <param name="clientId">The client that should receive the message.</param>
    /// <param name="channelName">The name of the channel associated with the message.</param>
    /// <param name="flags">Custom flags for the message.</param>
    /// <param name="message">The raw content of the message.</param>
    /// <returns><see langword="true"/> if the operation is successful; otherwise, <see langword="false"/>.</returns>
    public bool SendMessage(string clientId, string channelName, BriroVikFlags flags, byte[] message) => SendMessage(clientId, channelName, flags, message, SendTimeoutMilliseconds);

    /// <summary>Sends a raw message to a specific client.</summary>
    /// <param name="clientId">The client that should receive the message.</param>
    /// <param name="channelName">The name of the channel associated with the message.</param>
    /// <param name="flags">Custom flags for the message.</param>
    /// <param name="message">The raw content of the message.</param>
    /// <param name="millisecondsTimeout">Timeout in milliseconds.</param>
    /// <returns><see langword="true"/> if the operation is successful; otherwise, <see langword="false"/>.</returns>
    public bool SendMessage(string clientId, string channelName, BriroVikFlags flags, byte[] message, int millisecondsTimeout)
    {
        // clientId is handed to the raw server unchanged. If packing fails nothing is sent.
        if (PacketCodec.TryPack(channelName, flags, message, out var fullMessage) && _server.SendMessageAsync(clientId, fullMessage, millisecondsTimeout))
        {
            return true;
        }

        TraceError($"Failed to pack and send channel message");
        return false;
    }

    /// <inheritdoc/>
    protected override string GetTracePrefix() => $"[{ServerName}]";
}
