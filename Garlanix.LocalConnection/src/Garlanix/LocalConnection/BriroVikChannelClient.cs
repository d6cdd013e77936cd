/*
 * Wraps a raw client so that each message carries a channel name and flags. Outgoing data is
 * packed with `PacketCodec` before it goes to the raw client, and incoming raw messages are
 * unpacked into channel, flags and payload. Connection state, server name and reconnect settings
 * are read straight from the raw client, so this class keeps only its disposed flag. The
 * constructor wires the raw events to private handlers and `Dispose` removes them; each handler
 * queues the subscriber call on one shared exclusive scheduler. Connect and disconnect each funnel
 * into one private routine, where a negative timeout selects the asynchronous raw call.
 */
namespace Garlanix.LocalConnection
{
    /// <summary>
    ///     A channel client class. This client works together with the channel server.
    /// </summary>
    public sealed class BriroVikChannelClient : BriroVikBase
    {
        #region "PRIVATE PROPERTIES"

        /// <summary>
        /// Guards `Dispose` so a second call does nothing. It is set only after the raw client is
        /// released, and it is read and written only under `m_syncLock`.
        /// </summary>
        private bool m_disposed;

        /// <summary>
        ///     A local private synchronization context
        /// </summary>
        private readonly object m_syncLock = new object();

        /// <summary>
        ///     A single async task queue - to handle .NET events.
        /// </summary>
        private readonly ConcurrentExclusiveSchedulerPair m_singleTaskQueue = new ConcurrentExclusiveSchedulerPair();

        #endregion

        #region "PUBLIC PROPERTIES"

        /// <summary>
        ///     This client server name
        /// </summary>
        public string ServerName => RawClient.ServerName;

        /// <summary>
        ///     Is this client connected.
        /// </summary>
        public bool IsConnected => RawClient.IsConnected;

        /// <summary>
        ///     Set this to reconnect if connection is lost
        /// </summary>
        public bool AutoReconnect
        {
            // Pass-through to the raw client; this class stores no copy, so the value always
            // reflects the raw client's current setting.
            get => RawClient.AutoReconnect;

            // Can be set before or after connecting, because the raw client owns the setting.
            set => RawClient.AutoReconnect = value;
        }

        /// <summary>
        ///     Automatic reconnect interval in milliseconds.
        /// </summary>
        public int AutoReconnectInterval
        {
            // Interval in milliseconds, held and interpreted by the raw client.
            get => RawClient.AutoReconnectInterval;

            // Stored directly on the raw client; no range check is done here.
            set => RawClient.AutoReconnectInterval = value;
        }

        #endregion

        #region "LOCAL PROPERTIES"

        /// <summary>
        ///     Our raw client instance
        /// </summary>
        private readonly BriroVikRawClient RawClient = new BriroVikRawClient();

        #endregion

        #region "CONSTRUCTOR, DISPOSE"

        /// <summary>
        ///     The constructor
        /// </summary>
        public BriroVikChannelClient()
            : base()
        {
            // Wire up our events
            RawClient.ClientConnected += OnClientConnected;
            // Disconnection and message events are wired the same way, so all three raw events
            // reach subscribers through this instance.
            RawClient.ClientDisconnected += OnClientDisconnected;
            // Raw payloads arrive here still packed; `OnMessageReceived` unpacks them before
            // raising the public event.
            RawClient.MessageReceived += OnMessageReceived;
        }

        /// <summary>
        ///     The disposable pattern
        /// </summary>
        public override void Dispose()
        {
            // Serialises concurrent `Dispose` calls. `Disconnect` takes this same lock again on
            // the same thread, which C# `lock` allows because it is reentrant.
            lock (m_syncLock)
            {
                // Handlers are removed before disconnecting, so any disconnection event the raw
                // client raises during this teardown is not forwarded to subscribers.
                if (!m_disposed)
                {
                    // Free our raw client subscriptions
                    RawClient.ClientConnected -= OnClientConnected;
                    // Each removal must match an addition in the constructor, or the raw client
                    // would keep a reference to this instance.
                    RawClient.ClientDisconnected -= OnClientDisconnected;
                    // After this, packed messages still in flight from the raw client are no
                    // longer unpacked or forwarded.
                    RawClient.MessageReceived -= OnMessageReceived;

                    // Disconnect
                    Disconnect();

                    // Release our raw instance
                    RawClient.Dispose();

                    // Set flag
                    m_disposed = true;
                }
            }
        }
        #endregion

        #region "CONNECT & DISCONNECT"
        /// <summary>
        ///     Synchronously connect this client to a server
        /// </summary>
        /// <param name="serverName">A local or remote server name</param>
        /// <returns>A boolean value: true = connected successfully</returns>
        /// See also <see cref="Disconnect()"/>
        public bool Connect(string serverName)
        {
            // Uses the base class's default wait as the timeout, so this call blocks until
            // connected or that wait runs out.
            return Connect(serverName, WaitForDefault);
        }

        /// <summary>
        ///     Synchronously connect this client to a server with timeout
        /// </summary>
        /// <param name="serverName">A local or remote server name</param>
        /// <param name="millisecondsTimeout">Timeout in milliseconds to wait for connection to succeed</param>
        /// <returns>A boolean value: true = connected successfully</returns>
        /// See also <see cref="Disconnect(int)"/>
        public bool Connect(string serverName, int millisecondsTimeout)
        {
            // A negative timeout passed here is treated as asynchronous by `ConnectAny`, just like
            // `ConnectAsync`.
            return ConnectAny(serverName, millisecondsTimeout);
        }

        /// <summary>
        ///     Asynchronously connect this client to a server
        /// </summary>
        /// <param name="serverName">A local or remote server name</param>
        /// <returns>A boolean value: true = connect issued successfully</returns>
        /// See also <see cref="DisconnectAsync"/>
        public bool ConnectAsync(string serverName)
        {
            // -1 is only a marker: any negative value makes `ConnectAny` call the raw asynchronous
            // connect. The result then only means the connect was issued.
            return ConnectAny(serverName, -1);
        }

        /// <summary>
        ///     Connect this client to a server. They can connect asynchronously
        /// </summary>
        /// <param name="serverName">A local or remote server name</param>
        /// <param name="millisecondsTimeout">Timeout, negative for asynchronous</param>
        /// <returns>A bool that says whether the operation was successful as expected</returns>
        private bool ConnectAny(string serverName, int millisecondsTimeout)
        {
            // For example, a timeout of 5000 gives a synchronous connect with a 5000 ms wait,
            // while -1 gives an asynchronous one.
            bool async = millisecondsTimeout < 0;

            // Aquire client lock
            lock (m_syncLock)
            {
                // The trace runs before validation, so rejected attempts are logged too; a null
                // name concatenates as an empty string.
                TraceInfo("Client to server [" + serverName + (async ? "] (async)" : "]"));

                // Both null and "" are rejected before the raw client is touched.
                if (string.IsNullOrEmpty(serverName))
                {
                    // The empty-name rejection is logged as an error, not as a warning.
                    TraceError("Empty server name is invalid");
                    // Returns false without contacting the raw client.
                    return false;
                }

                // Client connected?
                if (IsConnected)
                {
                    // An existing connection is not replaced; the current server name is logged
                    // instead of the requested one.
                    TraceWarning("Client to server [" + ServerName + "] already");
                    // Unlike `DisconnectAny`, which treats "already disconnected" as success, a
                    // duplicate connect reports false.
                    return false;
                }

                // Do the raw connect thing, still under the lock, so another connect or `Dispose`
                // cannot run between the check above and this call
                return async ?
                    RawClient.ConnectAsync(serverName) :
                    RawClient.Connect(serverName, millisecondsTimeout);
            }
        }
        #endregion
        #region "CONNECT & DISCONNECT"
        /// <summary>
        ///     Synchronously disconnect this client from the server
        /// </summary>
        /// <returns>A boolean value: true = disconnected successfully</returns>
        /// See also <see cref="Connect(string)"/>
        public bool Disconnect()
        {
            // Uses the same default wait as `Connect(string)`.
            return Disconnect(WaitForDefault);
        }

        /// <summary>
        ///     Synchronously disconnect this client from the server with timeout
        /// </summary>
        /// <param name="millisecondsTimeout">Timeout in milliseconds to wait for disconnection to succeed</param>
        /// <returns>A boolean value: true = disconnected successfully</returns>
        /// See also <see cref="Connect(string, int)"/>
        public bool Disconnect(int millisecondsTimeout)
        {
            // A negative value here behaves like `DisconnectAsync`.
            return DisconnectAny(millisecondsTimeout);
        }

        /// <summary>
        ///     Asynchronously disconnect this client from the server
        /// </summary>
        /// See also <see cref="ConnectAsync"/>
        public void DisconnectAsync()
        {
            // The result is discarded, so callers cannot tell whether the asynchronous disconnect
            // was issued.
            DisconnectAny(-1);
        }

        /// <summary>
        ///     Disconnect this client from a server. They can be done asynchronously
        /// </summary>
        /// <param name="millisecondsTimeout">Timeout, negative for asynchronous</param>
        /// <returns>A bool that says whether the operation was successful as expected</returns>
        private bool DisconnectAny(int millisecondsTimeout)
        {
            // The whole disconnect, including the raw call, runs under the lock, so it cannot
            // overlap another disconnect or `Dispose` on this instance.
            lock (m_syncLock)
            {
                // Same rule as connecting: any negative timeout selects the raw asynchronous
                // disconnect.
                bool async = millisecondsTimeout < 0;

                // The server name is read from the raw client, so it can be empty if no connection
                // was ever made.
                TraceInfo("Client from server [" + ServerName + (async ? "] (async)" : "]"));

                // Client connected?
                if (!IsConnected)
                {
                    // Disconnecting twice is not an error; it is only logged as a warning.
                    TraceWarning("Client to server already disconnected");
                    // Returns true because the goal, not being connected, already holds.
                    return true;
                }

                // Do the raw disconnect thing
                return async ?
                    RawClient.DisconnectAsync() :
                    RawClient.Disconnect(millisecondsTimeout);
            }
        }
        #endregion

        #region "PRIVATE METHODS"

        /// <summary>
        ///     Client connected, invoke the public event delegate.
        /// </summary>
        private void OnClientConnected(object? sender, BriroVikClientConnectedEventArgs eventArgs)
        {
            // `?.` skips queuing when nobody subscribes. Otherwise the handler call goes onto the
            // exclusive scheduler, with this instance as the sender instead of the raw client.
            ClientConnected?.InvokeAsync(this, eventArgs, m_singleTaskQueue.ExclusiveScheduler);
        }

        /// <summary>
        ///     Client disconnected, invoke the public event delegate
        /// </summary>
        private void OnClientDisconnected(object? sender, BriroVikClientDisconnectedEventArgs eventArgs)
        {
            // Uses the same exclusive scheduler as the other events, so a disconnection handler
            // never runs at the same time as a connect or message handler.
            ClientDisconnected?.InvokeAsync(this, eventArgs, m_singleTaskQueue.ExclusiveScheduler);
        }

        /// <summary>
        ///     Server message was received, invoke the public event delegate
        /// </summary>
        private void OnMessageReceived(object? sender, BriroVikRawMessageReceivedEventArgs eventArgs)
        {
            // Unpack the message and invoke any event (public API)
            if (PacketCodec.TryUnpack(eventArgs.Message, out string channelName, out BriroVikFlags flags, out byte[] message))
                MessageReceived?.InvokeAsync(this, new BriroVikChannelMessageReceivedEventArgs(eventArgs.ConnectionId, channelName, flags, message), m_singleTaskQueue.ExclusiveScheduler);
        }
        #endregion

        #region "PUBLIC EVENT"

        /// <summary>
        ///     Connect complete callback
        /// </summary>
        public event EventHandler<BriroVikClientConnectedEventArgs>? ClientConnected;

        /// <summary>
        ///     Disconnect complete callback
        /// </summary>
        public event EventHandler<BriroVikClientDisconnectedEventArgs>? ClientDisconnected;

        /// <summary>
        ///     A reply from the server
        /// </summary>
        public event EventHandler<BriroVikChannelMessageReceivedEventArgs>? MessageReceived;

        #endregion

        #region "PUBLIC METHODS"

        /// <summary>
        ///     Send a raw message to the server asynchronously.
        /// </summary>
        /// <param name="channelName">The message destination channel name</param>
        /// <param name="flags">The message communication flags</param>
        /// <param name="message">Data message</param>
        /// <returns>Returns true if message posted ok.</returns>
        public bool SendMessage(string channelName, BriroVikFlags flags, byte[] message)
        {
            // Despite the asynchronous wording, this call waits up to the base's default timeout.
            return SendMessage(channelName, flags, message, WaitForDefault);
        }

        /// <summary>
        ///     Send a raw message to the server with a timeout.
        /// </summary>
        /// <param name="channelName">The message destination channel name</param>
        /// <param name="flags">The message communication flags</param>
        /// <param name="message">Data message</param>
        /// <param name="millisecondsTimeout">Timeout.</param>
        /// <returns>Returns true if message posted ok.</returns>
        public bool SendMessage(string channelName, BriroVikFlags flags, byte[] message, int millisecondsTimeout)
        {
            // Format the message
            if (PacketCodec.TryPack(channelName, flags, message, out byte[] packed) &&
                RawClient.SendMessageAsync(packed, millisecondsTimeout))
                return true;

            // Reached if packing fails, in which case `&&` short-circuits and nothing is sent, or
            // if the raw send returns false. Both cases produce the same trace.
            TraceError(@"Send message to server failed.");
            // No exception is raised; failure is reported only through this value and the trace.
            return false;
        }

        #endregion

        #region "TRACING"

        /// <summary>
        /// Supplies the tag for this instance's trace output; the "C" distinguishes it from the
        /// server's "[SChannel:" prefix.
        /// </summary>
        protected override string GetTracePrefix()
        {
            // Built on each call from the raw client's current name, so for server "alpha" it is
            // "[CChannel:alpha]", and it follows any reconnection to another server.
            return "[CChannel:" + ServerName + "]";
        }

        #endregion
    }
}
