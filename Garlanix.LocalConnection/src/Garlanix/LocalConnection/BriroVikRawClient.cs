/*
 * Wraps a client handle of type IntPtr, obtained through ClientInterop, in a managed client that
 * connects to a named local server, learns the outcome through callbacks and sends byte messages
 * through a ClientConnection channel. Connect and ConnectAsync check the name, renew cancellation
 * if needed and call ReconnectAsync, which creates the handle, registers the instance in a static
 * map keyed by that handle and starts it with static callbacks. Those callbacks find the instance
 * through the map and forward to OnClientConnected or OnFailedConnection, which signal the wait
 * handle that Connect blocks on. When a drop is reported, OnClientDisconnected arms a one-shot
 * timer that calls ReconnectAsync again unless a disconnect has cancelled the token. Connect,
 * disconnect, reconnect and dispose steps all run under one lock.
 */
using System;
using System.Threading;
using System.Collections.Concurrent;
using Garlanix.LocalConnection.Shim;

namespace Garlanix.LocalConnection
{
    /// <summary>
    /// Represents a local connection client. The client waits for the server to start, then
    /// reads and sends messages over the connection.
    /// </summary>
    /// <remarks>
    /// <para>
    /// The <c>Connect</c> and related methods are used to connect to a server and wait until the connection is
    /// made. The <c>ConnectAsync</c> and related methods are used to initiate an asynchronous connection to the
    /// server. The connection is made in the background and the <c>IsConnected</c> property can be used to check
    /// whether the connection has been made.
    /// </para>
    /// <para>
    /// If <c>AutoReconnect</c> is <see langword="true"/> the client will automatically try to reconnect if
    /// the connection was lost (see <c>OnClientDisconnected</c>). The <c>AutoReconnectInterval</c>
    /// can be used to specify the interval in milliseconds for checking the connection status and trying to
    /// reconnect.
    /// </para>
    /// </remarks>
    public sealed class BriroVikRawClient : BriroVikRawBase, IDisposable
    {
        /// <summary>
        /// Passed to the base constructor as this class's trace source.
        /// </summary>
        private const string TraceSource = "RC";

        /// <summary>
        /// The callbacks are static and kept in static fields, so the same delegate objects stay
        /// referenced and are reused for every client handle; the instance is found through
        /// s_clients.
        /// </summary>
        private static readonly ConnectedDelegate OnClientConnectedCallback = new ConnectedDelegate(ClientConnectedCallback);
        private static readonly global::Garlanix.LocalConnection.Shim.Client.FailedConnectionDelegate OnFailedConnectionCallback = new global::Garlanix.LocalConnection.Shim.Client.FailedConnectionDelegate(FailedConnectionCallback);
        private static readonly LogMessageDelegate OnLogMessageCallback = new LogMessageDelegate(LogMessageCallback);
        /// <summary>
        /// Maps each live client handle to its instance. ReconnectAsync adds the entry and Cleanup
        /// removes it. The static callbacks read it without taking _clientLock, which is why it is
        /// concurrent.
        /// </summary>
        private static readonly ConcurrentDictionary<IntPtr, BriroVikRawClient> s_clients = new ConcurrentDictionary<IntPtr, BriroVikRawClient>();

        /// <summary>
        /// Taken by every public connect, disconnect and dispose path and by the timer handler.
        /// Monitor locks are reentrant, so ConnectAsync can call ReconnectAsync while holding it.
        /// </summary>
        private readonly object _clientLock = new object();
        private readonly ClientConnection _messageChannel;

        /// <summary>
        /// DisconnectAsync cancels this source. Its cancelled state stops automatic reconnects, and
        /// its wait handle ends a blocked Connect. ConnectAsync replaces it once it has been
        /// cancelled, so the field is not readonly.
        /// </summary>
        private CancellationTokenSource _cancellationTokenSource = new CancellationTokenSource();
        /// <summary>
        /// Manual reset. Connect resets it, and it is set on success and on failure, so Connect
        /// wakes either way and then reads IsConnected.
        /// </summary>
        private readonly EventWaitHandle _connectionEstablished = new EventWaitHandle(false, EventResetMode.ManualReset);
        /// <summary>
        /// Reset by Disconnect and set by OnClientDisconnected when the drop is reported.
        /// </summary>
        private readonly EventWaitHandle _connectionTerminated = new EventWaitHandle(false, EventResetMode.ManualReset);
        /// <summary>
        /// One-shot: AutoReset is false, so each reported drop arms it for a single reconnect
        /// attempt.
        /// </summary>
        private readonly global::System.Timers.Timer _reconnectTimer;

        private EventHandler<BriroVikClientConnectionFailedEventArgs> _clientConnectionFailedEvent;
        private IntPtr _clientId;
        /// <summary>
        /// These flags record which setup steps succeeded, so Cleanup undoes only those steps.
        /// </summary>
        private bool _clientCreated;
        private bool _autoReconnect;
        private int _autoReconnectInterval;
        private bool _disposed;
        private bool _started;


        /// <summary>
        /// Occurs whenever the client failed to connect to the server.
        /// </summary>
        public event EventHandler<BriroVikClientConnectionFailedEventArgs> ClientConnectionFailed
        {
            // Lock-free add. The handler is combined into a snapshot, and the result is swapped in
            // only if the field still holds that snapshot. If another thread changed the field in
            // between, CompareExchange returns the newer value and the loop retries with it, so no
            // concurrent subscription is lost.
            add
            {
                var originalHandler = _clientConnectionFailedEvent;
                while (true)
                {
                    var valueToAssign = (EventHandler<BriroVikClientConnectionFailedEventArgs>)Delegate.Combine(originalHandler, value);
#pragma warning disable CS0420
                    var originatedValue = Interlocked.CompareExchange(ref _clientConnectionFailedEvent, valueToAssign, originalHandler);
#pragma warning restore CS0420
                    if (originalHandler == originatedValue)
                        break;
                    originalHandler = originatedValue;
                }
            }
            // Same retry loop using Delegate.Remove. Removing a handler that is not subscribed
            // leaves the delegate unchanged, so the first compare succeeds and the loop exits.
            remove
            {
                var originalHandler = _clientConnectionFailedEvent;
                while (true)
                {
                    var valueToAssign = (EventHandler<BriroVikClientConnectionFailedEventArgs>)Delegate.Remove(originalHandler, value);
#pragma warning disable CS0420
                    var originatedValue = Interlocked.CompareExchange(ref _clientConnectionFailedEvent, valueToAssign, originalHandler);
#pragma warning restore CS0420
                    if (originalHandler == originatedValue)
                        break;
                    originalHandler = originatedValue;
                }
            }
        }

        /// <summary>
        /// Specifies whether to automatically reconnect when the connection has been lost.
        /// </summary>
        public bool AutoReconnect
        {
            get
            {
                return _autoReconnect;
            }
            // Read only when a drop is reported, so a change takes effect at the next drop.
            set
            {
                _autoReconnect = value;
            }
        }

        /// <summary>
        /// The interval in milliseconds between checking the connection status and trying to reconnect.
        /// </summary>
        public int AutoReconnectInterval
        {
            get
            {
                return _autoReconnectInterval;
            }
            // Used twice: passed to GetConfig each time a handle is created, and copied into the
            // timer interval at each reported drop.
            set
            {
                _autoReconnectInterval = value;
            }
        }

        /// <summary>
        /// Returns the unique client ID.
        /// </summary>
        public IntPtr ClientId
        {
            get
            {
                return _clientId;
            }
            // Set only by ReconnectAsync after a successful Create, and reset to IntPtr.Zero by
            // Cleanup.
            private set
            {
                _clientId = value;
            }
        }

        /// <summary>
        /// Returns <see langword="true"/> if the client is connected, else returns <see langword="false"/>.
        /// </summary>
        public bool IsConnected
        {
            // Follows the channel, which OnClientConnected opens and Cleanup closes.
            get { return _messageChannel.IsConnected; }
        }


        /// <summary>
        /// Initializes a new local connection client instance.
        /// </summary>
        public BriroVikRawClient()
            : base(TraceSource)
        {
            // Created once per instance and reused across reconnects; each new handle reopens it.
            _messageChannel = new ClientConnection(this);

            // Starts disabled. Only OnClientDisconnected enables it, and the Elapsed handler
            // disables it again.
            _reconnectTimer = new global::System.Timers.Timer
            {
                AutoReset = false,
                Enabled = false
            };
            _reconnectTimer.Elapsed += OnReconnectTimerElapsed;
        }

        /// <summary>
        /// Releases all resources used by the current instance of the <see cref="BriroVikRawClient"/> class.
        /// </summary>
        public override void Dispose()
        {
            // The _disposed check makes a second call do nothing. The timer is stopped first so no
            // reconnect starts during teardown. DisconnectAsync runs while _disposed is still
            // false and the handles are still alive, so it can disable the timer, cancel and run
            // Cleanup before everything is disposed.
            lock (_clientLock)
            {
                if (!_disposed)
                {
                    _reconnectTimer.Stop();
                    DisconnectAsync();
                    _cancellationTokenSource.Dispose();
                    _connectionEstablished.Dispose();
                    _connectionTerminated.Dispose();
                    _reconnectTimer.Dispose();
                    _messageChannel.Dispose();

                    _disposed = true;
                }
            }
        }


        /// <summary>
        /// Initiates a connection to the server and blocks until the connection is made.
        /// </summary>
        /// <param name="serverName">
        /// The name of the server to connect to. The name is used as the unique identifier of the
        /// server and is not altered in any way. Refer to <see cref="BriroVikRawBase"/> for more information.
        /// </param>
        /// <returns><see langword="true"/> on success, otherwise <see langword="false"/>.</returns>
        public bool Connect(string serverName)
        {
            return Connect(serverName, BriroVik.DefaultConnectionTimeout);
        }

        /// <summary>
        /// Initiates a connection to the server and blocks until the connection is made.
        /// </summary>
        /// <param name="serverName">
        /// The name of the server to connect to. The name is used as the unique identifier of the
        /// server and is not altered in any way. Refer to <see cref="BriroVikRawBase"/> for more information.
        /// </param>
        /// <param name="millisecondsTimeout">
        /// The number of milliseconds to wait before consider the connection as failed. The actual connection
        /// may be in progress after this timeout.
        /// </param>
        /// <returns><see langword="true"/> on success, otherwise <see langword="false"/>.</returns>
        public bool Connect(string serverName, int millisecondsTimeout)
        {
            // The signal is reset and the attempt started under the lock. The two handles are then
            // copied to locals and the wait happens outside the lock, so Disconnect, Dispose and
            // the timer handler are not blocked while this thread waits.
            WaitHandle cancelWaitHandle;
            WaitHandle connectionEstablished;
            lock (_clientLock)
            {
                // Reset before starting, so a signal left over from an earlier attempt cannot end
                // this wait at once.
                _connectionEstablished.Reset();
                if (!ConnectAsync(serverName))
                {
                    return false;
                }
                connectionEstablished = _connectionEstablished;
                cancelWaitHandle = _cancellationTokenSource.Token.WaitHandle;
            }

            // WaitAny ends when a disconnect cancels the token, when either callback sets the
            // event, or at the timeout. A timeout is only logged. If Dispose closes the handles
            // mid-wait, the ObjectDisposedException is swallowed. In every case the result comes
            // from IsConnected.
            try
            {
                // block until connection is established
                if (WaitHandle.WaitAny(new[] { cancelWaitHandle, connectionEstablished }, millisecondsTimeout) == WaitHandle.WaitTimeout)
                {
                    TraceWarning("Connection timed out.");
                }
            }
            catch (ObjectDisposedException)
            {
            }

            TraceInfo($"Connect completed. IsConnected: {IsConnected}");

            // After a failed-connection callback the event is set but the channel was never
            // opened, so this returns false.
            return IsConnected;
        }

        /// <summary>
        /// Initiates a connection to the server and returns immediately. The connection is made in the background.
        /// </summary>
        /// <param name="serverName">
        /// The name of the server to connect to. The name is used as the unique identifier of the
        /// server and is not altered in any way. Refer to <see cref="BriroVikRawBase"/> for more information.
        /// </param>
        /// <returns><see langword="true"/> on success, otherwise <see langword="false"/>.</returns>
        public bool ConnectAsync(string serverName)
        {
            // Returns false for an invalid name or an existing connection. Returns true once the
            // start call succeeds, before any connection exists.
            lock (_clientLock)
            {
                TraceInfo("Connecting to '" + serverName + "'.");

                if (!IsValidServerName(serverName))
                {
                    return false;
                }

                if (IsConnected)
                {
                    TraceError("Client is already connected to '" + ServerName + "'.");
                    return false;
                }

                // A token cancelled by an earlier disconnect would make OnClientDisconnected skip
                // reconnecting and the timer handler return early, so it is replaced with a fresh
                // one.
                if (_cancellationTokenSource.IsCancellationRequested)
                {
                    _cancellationTokenSource.Dispose();
                    _cancellationTokenSource = new CancellationTokenSource();
                }

                // Stored before ReconnectAsync because ReconnectAsync reads ServerName, and so do
                // later timer-driven reconnects.
                ServerName = serverName;
                return ReconnectAsync();
            }
        }

        /// <summary>
        /// Builds a fresh handle on every call: Cleanup first tears down any previous one, then
        /// Create, register, set the log callback and StartEx follow. Any failing step runs
        /// Cleanup, which undoes only the steps whose flags are already set.
        /// </summary>
        private bool ReconnectAsync()
        {
            lock (_clientLock)
            {
                if (_disposed)
                {
                    return false;
                }

                Cleanup();

                _clientCreated = false;
                var config = GetConfig(AutoReconnectInterval);

                if (!ClientInterop.Create(ServerName, config, out var clientId))
                {
                    Cleanup();
                    TraceError("Failed to create client.");
                    return false;
                }
                ClientId = clientId;

                SetInstanceId(ClientId);
                // Registered before StartEx, so a callback that arrives as soon as the client
                // starts can already find this instance.
                s_clients[ClientId] = this;
                ClientInterop.SetLogCallback(ClientId, OnLogMessageCallback);
                _clientCreated = true;

                // Cleared before StartEx so that, if StartEx fails, Cleanup skips Stop and only
                // disposes the handle.
                _started = false;
                if (!ClientInterop.StartEx(ClientId, OnClientConnectedCallback, OnFailedConnectionCallback))
                {
                    Cleanup();
                    TraceError("Failed to start client.");
                    return false;
                }
                _started = true;

                TraceInfo($"ReconnectAsync complete. IsConnected: {IsConnected}");
                return true;
            }
        }

        /// <summary>
        /// Terminates the connection to the server and blocks until the connection is closed.
        /// </summary>
        /// <returns><see langword="true"/> on success, otherwise <see langword="false"/>.</returns>
        public bool Disconnect()
        {
            return Disconnect(BriroVik.DefaultConnectionTimeout);
        }

        /// <summary>
        /// Terminates the connection to the server and blocks until the connection is closed.
        /// </summary>
        /// <param name="millisecondsTimeout">The number of milliseconds to wait before consider the connection as closed.</param>
        /// <returns><see langword="true"/> on success, otherwise <see langword="false"/>.</returns>
        public bool Disconnect(int millisecondsTimeout)
        {
            // Same pattern as Connect: reset under the lock, then wait outside it. The wait ends
            // only when OnClientDisconnected sets the event, or at the timeout. The result is read
            // from IsConnected afterwards.
            WaitHandle connectionTerminated;
            lock (_clientLock)
            {
                _connectionTerminated.Reset();
                DisconnectAsync();
                connectionTerminated = _connectionTerminated;
            }

            // block until connection is closed
            try
            {
                if (!connectionTerminated.WaitOne(millisecondsTimeout))
                {
                    TraceWarning("Disconnection timed out.");
                }
            }
            catch (ObjectDisposedException)
            {
            }

            TraceInfo($"Disconnect completed. IsDisconnected: {!IsConnected}");
            return (!IsConnected);
        }

        /// <summary>
        /// Terminates the connection to the server and returns immediately.
        /// </summary>
        /// <returns><see langword="true"/> on success, otherwise <see langword="false"/>.</returns>
        public bool DisconnectAsync()
        {
            // Disables the timer so a pending reconnect does not fire. Cancelling the token stops
            // OnClientDisconnected from rearming the timer, makes the timer handler return, and
            // wakes a Connect that is waiting. Clearing ServerName drops the target of any later
            // reconnect.
            lock (_clientLock)
            {
                if (!_disposed)
                {
                    _reconnectTimer.Enabled = false;
                }
                _cancellationTokenSource.Cancel();

                Cleanup();
                ServerName = null;
                TraceInfo($"DisconnectAsync complete. IsDisconnected: {!IsConnected}");
                return !IsConnected;
            }
        }

        /// <summary>
        /// Closes the channel before Stop. The map entry is removed before the handle is disposed,
        /// so a late callback for that handle misses in TryGetClient and is only logged. A repeat
        /// call does nothing because each block clears its own flag.
        /// </summary>
        private void Cleanup()
        {
            if (_started)
            {
                _messageChannel.Close();
                ClientInterop.Stop(ClientId);
                _started = false;
            }

            if (_clientCreated)
            {
                s_clients.TryRemove(ClientId, out _);
                ClientInterop.Dispose(ClientId);
                ClientId = IntPtr.Zero;
                _clientCreated = false;
            }
        }


        /// <summary>
        /// Runs the disconnected event first, then arms the timer only if no disconnect was
        /// requested and AutoReconnect is on. For example, with AutoReconnectInterval 2000,
        /// ReconnectAsync runs about two seconds after the drop. The terminated event is set last
        /// so a waiting Disconnect wakes.
        /// </summary>
        internal override void OnClientDisconnected(IntPtr clientId)
        {
            TraceInfo(nameof(OnClientDisconnected));
            RaiseClientDisconnectedEvent(clientId);

            // start reconnecting
            try
            {
                if (!_cancellationTokenSource.IsCancellationRequested)
                {
                    if (AutoReconnect)
                    {
                        // Timer.Interval rejects zero (the default), so zero waits the shortest time it allows
                        _reconnectTimer.Interval = Math.Max(1, AutoReconnectInterval);
                        _reconnectTimer.Enabled = true;
                    }
                }
                _connectionTerminated.Set();
            }
            catch (ObjectDisposedException)
            {
                // _connectionTerminated might be disposed in the meanwhile due to `BriroVikRawClient.Dispose()` is executed.
            }
        }

        /// <summary>
        /// Runs on a pool thread and takes the lock, so it cannot interleave with Connect,
        /// Disconnect or Dispose. A System.Timers.Timer can raise Elapsed after it was stopped,
        /// hence the _disposed check. The result of ReconnectAsync is not used, and nothing here
        /// rearms the timer, so after a failed attempt no further retry happens until another drop
        /// is reported.
        /// </summary>
        private void OnReconnectTimerElapsed(object sender, global::System.Timers.ElapsedEventArgs e)
        {
            lock (_clientLock)
            {
                if (_disposed)
                {
                    return;
                }

                _reconnectTimer.Enabled = false;

                if (_cancellationTokenSource.IsCancellationRequested)
                {
                    TraceInfo("Reconnecting...");
                    return;
                }

                ReconnectAsync();
            }
        }

        /// <summary>
        /// The channel is opened before the event is raised and the wait handle set, so IsConnected
        /// is already true when Connect wakes and when handlers run.
        /// </summary>
        private void OnClientConnected(IntPtr clientId)
        {
            TraceInfo($"Connection established. ClientId: {clientId}");

            _messageChannel.Open(clientId);
            RaiseClientConnectedEvent(clientId);
            _connectionEstablished.Set();
        }

        /// <summary>
        /// Static entry point for connection callbacks. The instance handle is mapped back to its
        /// client, and every exception is caught and logged so none escapes to the caller of the
        /// callback.
        /// </summary>
        private static void ClientConnectedCallback(IntPtr instance, IntPtr clientId)
        {
            try
            {
                if (TryGetClient(instance, out var client))
                {
                    client.OnClientConnected(clientId);
                }
            }
            catch (Exception ex)
            {
                TraceError(nameof(ClientConnectedCallback), $"Unhandled Exception: {ex}");
            }
        }

        /// <summary>
        /// Same lookup and exception guard as ClientConnectedCallback, forwarding the error to
        /// OnFailedConnection.
        /// </summary>
        private static void FailedConnectionCallback(IntPtr instance, ConnectionError error)
        {
            try
            {
                if (TryGetClient(instance, out var client))
                {
                    client.OnFailedConnection(error);
                }
            }
            catch (Exception ex)
            {
                TraceError(nameof(FailedConnectionCallback), $"Unhandled Exception: {ex}");
            }
        }

        /// <summary>
        /// The handler field is read once into a local, so a concurrent unsubscribe cannot null it
        /// between the check and the call. Subscribers are invoked through
        /// CoreExtensions.InvokeAsync on the scheduler from GetTaskScheduler, with the error passed
        /// as a ushort code. Setting the established event lets Connect return early with a false
        /// result.
        /// </summary>
        private void OnFailedConnection(ConnectionError error)
        {
            TraceInfo($"Connection failed. (ClientConnectionFaileEventArgs.ErrorCode: {(ushort)error} (ClientConnectionFaileEventArgs.ErrorType: {error}))");
            var connectionFailedEvent = _clientConnectionFailedEvent;
            if (connectionFailedEvent != null)
            {
                CoreExtensions.InvokeAsync(connectionFailedEvent, this, new BriroVikClientConnectionFailedEventArgs((ushort)error), GetTaskScheduler());
            }
            _connectionEstablished.Set();
        }

        /// <summary>
        /// Sends a message to the server and returns immediately.
        /// </summary>
        /// <param name="message">The bytes that make up the message.</param>
        /// <returns><see langword="true"/> on success, otherwise <see langword="false"/>.</returns>
        public bool SendMessageAsync(byte[] message)
        {
            // Uses the default wait time, like the other overloads.
            return SendMessageAsync(message, BriroVik.DefaultConnectionTimeout);
        }

        /// <summary>
        /// Sends a message to the server and returns immediately.
        /// </summary>
        /// <param name="message">The bytes that make up the message.</param>
        /// <param name="millisecondsTimeout">The number of milliseconds to wait before consider the send as failed.</param>
        /// <returns><see langword="true"/> on success, otherwise <see langword="false"/>.</returns>
        public bool SendMessageAsync(byte[] message, int millisecondsTimeout)
            => _messageChannel.SendMessageAsync(message, millisecondsTimeout);

        /// <summary>
        /// Shared by all clients, since the log callback carries no instance; any exception from
        /// tracing is caught and logged.
        /// </summary>
        private static void LogMessageCallback(LogLevel logLevel, string message)
        {
            try
            {
                Trace(nameof(LogMessageCallback), logLevel, message);
            }
            catch (Exception ex)
            {
                TraceError(nameof(LogMessageCallback), $"Unhandled Exception: {ex}");
            }
        }

        /// <summary>
        /// A miss happens when a callback arrives for a handle that Cleanup has already removed. It
        /// is logged and the callback is then ignored.
        /// </summary>
        private static bool TryGetClient(IntPtr instance, out BriroVikRawClient client)
        {
            if (s_clients.TryGetValue(instance, out client))
            {
                return true;
            }
            TraceError(nameof(TryGetClient), $"Client not found. InstanceId: {instance}");
            return false;
        }
    }
}
