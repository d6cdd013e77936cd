/*
 * Wraps a raw server so that each message carries a channel name and flags. Payloads are packed
 * with `PacketCodec` before the raw server sends them, and raw client messages are unpacked into
 * channel, flags and payload. Raw events are relayed to public events through handlers wired in
 * the constructor and removed in `Dispose`; each relayed call is queued on one shared exclusive
 * scheduler. `Start` and `Stop` keep an own started flag under a private lock, separate from the
 * raw server's listening state. Messages can go to every connected client or to one client id.
 */
namespace Garlanix.LocalConnection
{
    /// <summary>
    ///     A channel server class. This server works together with the channel client.
    /// </summary>
    public sealed class BriroVikChannelServer : BriroVikBase
    {
        #region "PRIVATE PROPERTIES"

        /// <summary>
        ///     State variable
        /// </summary>
        private bool m_started = false;

        /// <summary>
        ///     State variable
        /// </summary>
        private bool m_disposed = false;

        /// <summary>
        ///     A local private synchronization context.
        /// </summary>
        private readonly object m_syncLock = new object();

        /// <summary>
        ///     A single async task queue - to handle .NET events.
        /// </summary>
        private readonly ConcurrentExclusiveSchedulerPair m_singleTaskQueue = new ConcurrentExclusiveSchedulerPair();

        #endregion

        #region "PUBLIC PROPERTIES"

        /// <summary>
        ///     Is this server listening for incoming connections?
        /// </summary>
        public bool IsListening => RawServer.IsListening;

        /// <summary>
        ///     This server name
        /// </summary>
        public string ServerName => RawServer.ServerName;

        #endregion

        #region "LOCAL PROPERTIES"

        /// <summary>
        ///     Our raw server instance
        /// </summary>
        private readonly BriroVikRawServer RawServer = new BriroVikRawServer();

        #endregion

        #region "CONSTRUCTOR, DISPOSE"

        /// <summary>
        ///     The constructor
        /// </summary>
        public BriroVikChannelServer()
            : base()
        {
            // Wire up our events
            RawServer.ClientConnected += OnClientConnected;
            // Disconnection and message events are relayed the same way as connections.
            RawServer.ClientDisconnected += OnClientDisconnected;
            // Raw client payloads arrive packed; `OnMessageReceived` unpacks them before raising
            // the public event.
            RawServer.MessageReceived += OnMessageReceived;
        }

        /// <summary>
        ///     The disposable pattern
        /// </summary>
        public override void Dispose()
        {
            // `Stop` takes this same lock again on the same thread, which is allowed because C#
            // `lock` is reentrant.
            lock (m_syncLock)
            {
                // `Stop` runs before the handlers are removed, so disconnection events raised
                // during `Stop` can still be relayed. On a server that was never started, `Stop`
                // just logs an error and returns false, which is ignored here.
                if (!m_disposed)
                {
                    // Stop the server
                    Stop();

                    // Free our raw server subscriptions
                    RawServer.ClientConnected -= OnClientConnected;
                    // Each removal matches an addition in the constructor, so the raw server holds
                    // no reference to this instance afterwards.
                    RawServer.ClientDisconnected -= OnClientDisconnected;
                    // Message events raised after this point are no longer unpacked or relayed.
                    RawServer.MessageReceived -= OnMessageReceived;

                    // Release raw server
                    RawServer.Dispose();

                    // Set flag
                    m_disposed = true;
                }
            }
        }

        #endregion
        #region "START & STOP"

        /// <summary>
        ///     Start listening for incoming client connections
        /// </summary>
        /// <param name="serverName">A local server name. May NOT be a remote server name.</param>
        /// <returns>A boolean value: true = server started successfully</returns>
        /// See also <see cref="Stop"/>
        public bool Start(string serverName)
        {
            // Aquire server lock
            lock (m_syncLock)
            {
                // Logged before validation, so rejected starts are also traced.
                TraceInfo("Start server [" + serverName + "]");

                // Both null and "" are rejected.
                if (string.IsNullOrEmpty(serverName))
                {
                    // A bad name is logged and the raw server is never touched.
                    TraceError("Bad server name");
                    // Returns false and leaves the started flag unchanged.
                    return false;
                }

                // Already started?
                if (m_started)
                {
                    // A second `Start` is rejected even with a different name; call `Stop` first
                    // to switch names.
                    TraceError("Server already started");
                    // Returns false and keeps the running server as it is.
                    return false;
                }

                // Start raw server
                if (!RawServer.Start(serverName))
                    return false;

                // Set state
                m_started = true;

                // Notify
                TraceInfo("Server [" + ServerName + "] started");

                // True only when `RawServer.Start` succeeded and `m_started` was set. A failed raw
                // start leaves the flag false, so `Start` can be retried.
                return true;
            }
        }

        /// <summary>
        ///     Stop listening for incoming client connections
        /// </summary>
        /// <returns>A bool that says whether the operation was successful as expected</returns>
        /// See also <see cref="Start"/>
        public bool Stop()
        {
            // Aquire server lock
            lock (m_syncLock)
            {
                // The name is read from the raw server before stopping, so the trace shows the
                // name being stopped.
                TraceInfo("Stop server [" + ServerName + "]");

                // Server started?
                if (!m_started)
                {
                    // Stopping twice, or stopping before any start, is logged as an error.
                    TraceError("Server start missing");
                    // Returns false with no call to the raw server.
                    return false;
                }

                // Stop our raw server. `m_started` is cleared right after, regardless of any result
                // the raw server reports.
                RawServer.Stop();

                // Set state
                m_started = false;

                // Notify
                TraceInfo("Server [" + ServerName + "] stopped");

                // True means this wrapper moved from started to stopped; a later `Start` is allowed
                // again.
                return true;
            }
        }
        #endregion

        #region "PRIVATE METHODS"

        /// <summary>
        ///     Client connected, invoke the public event delegate.
        /// </summary>
        private void OnClientConnected(object? sender, BriroVikClientConnectedEventArgs eventArgs)
        {
            // `?.` skips queuing when nobody subscribes. Otherwise the call is queued on the
            // exclusive scheduler with this instance as the sender.
            ClientConnected?.InvokeAsync(this, eventArgs, m_singleTaskQueue.ExclusiveScheduler);
        }

        /// <summary>
        ///     Client disconnected, invoke the public event delegate
        /// </summary>
        private void OnClientDisconnected(object? sender, BriroVikClientDisconnectedEventArgs eventArgs)
        {
            // Shares the exclusive scheduler with the other events, so a disconnection handler
            // never overlaps a connect or message handler.
            ClientDisconnected?.InvokeAsync(this, eventArgs, m_singleTaskQueue.ExclusiveScheduler);
        }

        /// <summary>
        ///     Client message was received, invoke the public event delegate
        /// </summary>
        private void OnMessageReceived(object? sender, BriroVikRawMessageReceivedEventArgs eventArgs)
        {
            // Unpack the message and invoke any event (public API)
            if (PacketCodec.TryUnpack(eventArgs.Message, out string channelName, out BriroVikFlags flags, out byte[] message))
                MessageReceived?.InvokeAsync(this, new BriroVikChannelMessageReceivedEventArgs(eventArgs.ConnectionId, channelName, flags, message), m_singleTaskQueue.ExclusiveScheduler);
        }

        #endregion

        #region "PUBLIC EVENTS"

        /// <summary>
        ///     A connection was established from a client
        /// </summary>
        public event EventHandler<BriroVikClientConnectedEventArgs>? ClientConnected;

        /// <summary>
        ///     A client connection was disconnected
        /// </summary>
        public event EventHandler<BriroVikClientDisconnectedEventArgs>? ClientDisconnected;

        /// <summary>
        ///     Client message was received
        /// </summary>
        public event EventHandler<BriroVikChannelMessageReceivedEventArgs>? MessageReceived;

        #endregion

        #region "PUBLIC METHODS"

        /// <summary>
        ///     Send a message to all connected clients asynchronously.
        /// </summary>
        /// <param name="channelName">The message destination channel name</param>
        /// <param name="flags">The message communication flags</param>
        /// <param name="message">The raw data message</param>
        /// <returns>True if message was posted successfully</returns>
        public bool SendMessage(string channelName, BriroVikFlags flags, byte[] message)
        {
            // Waits up to the base's default timeout, even though the summary says asynchronous.
            return SendMessage(channelName, flags, message, WaitForDefault);
        }

        /// <summary>
        ///     Send a message to all connected clients with a timeout.
        /// </summary>
        /// <param name="channelName">The message destination channel name</param>
        /// <param name="flags">The message communication flags</param>
        /// <param name="message">The raw data message</param>
        /// <param name="millisecondsTimeout">Timeout in ms to wait</param>
        /// <returns>True if message was posted successfully</returns>
        public bool SendMessage(string channelName, BriroVikFlags flags, byte[] message, int millisecondsTimeout)
        {
            // Format the message
            if (PacketCodec.TryPack(channelName, flags, message, out byte[] packed) &&
                RawServer.SendMessageAsync(packed, millisecondsTimeout))
                return true;

            // Reached if packing fails, in which case `&&` short-circuits and nothing is sent, or
            // if the raw broadcast returns false.
            TraceError(@"Send message to all clients failed.");
            // No exception is raised; failure is reported only through this value and the trace.
            return false;
        }

        /// <summary>
        ///     Send a message to a specific client by clientId asynchronously.
        /// </summary>
        /// <param name="clientId">The client id to get the message</param>
        /// <param name="channelName">The message destination channel name</param>
        /// <param name="flags">The message communication flags</param>
        /// <param name="message">The raw data message</param>
        /// <returns>True if message was posted successfully</returns>
        public bool SendMessage(string clientId, string channelName, BriroVikFlags flags, byte[] message)
        {
            // The leading `clientId` string makes this overload different from the broadcast
            // overload with the timeout: a string in second position selects this one, flags
            // select the broadcast.
            return SendMessage(clientId, channelName, flags, message, WaitForDefault);
        }

        /// <summary>
        ///     Send a message to a specific client by clientId with a timeout.
        /// </summary>
        /// <param name="clientId">The client id to get the message</param>
        /// <param name="channelName">The message destination channel name</param>
        /// <param name="flags">The message communication flags</param>
        /// <param name="message">The raw data message</param>
        /// <param name="millisecondsTimeout">Timeout in ms to wait</param>
        /// <returns>True if message was posted successfully</returns>
        public bool SendMessage(string clientId, string channelName, BriroVikFlags flags, byte[] message, int millisecondsTimeout)
        {
            // Format the message
            if (PacketCodec.TryPack(channelName, flags, message, out byte[] packed) &&
                RawServer.SendMessageAsync(clientId, packed, millisecondsTimeout))
                return true;

            // Reached if packing fails or if the raw server rejects the send to that client id.
            TraceError(@"Send message to client failed.");
            // Callers cannot tell a packing failure from a delivery failure by this value alone.
            return false;
        }

        #endregion

        #region "TRACING"

        /// <summary>
        /// Supplies the tag for this server's trace output; the "S" distinguishes it from the
        /// client's "[CChannel:" prefix.
        /// </summary>
        protected override string GetTracePrefix()
        {
            // Built on each call from the raw server's current name, so for server "alpha" it is
            // "[SChannel:alpha]".
            return "[SChannel:" + ServerName + "]";
        }

        #endregion
    }
}
