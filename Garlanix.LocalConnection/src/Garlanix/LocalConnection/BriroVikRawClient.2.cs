/*
 * Wraps a native client handle in a managed client that connects to a named server, reports the
 * outcome through wait handles and events, and can reconnect on a timer. Connect and Disconnect
 * call their Async counterparts under mLock, then wait outside the lock on mConnectDoneEvent or
 * mDisconnectDoneEvent, which the native callbacks set. Native callbacks are static and reach the
 * instance through the static mClients map keyed by native client id, so an instance is reachable
 * from callbacks only between ReconnectAsync registering it and Cleanup removing it. A cancelled
 * mCancellationTokenSource marks a deliberate disconnect and blocks automatic reconnection until
 * ConnectAsync replaces it.
 */
using System;
using System.Collections.Concurrent;
using System.Threading;
using System.Timers;
using Garlanix.LocalConnection.Shim;
using Timer = System.Timers.Timer;

namespace Garlanix.LocalConnection
{
    /// <summary>
    /// Client that connects to a local connection server through the native Client
    /// and reconnects automatically when asked to.
    /// </summary>
    public sealed class BriroVikRawClient : BriroVikRawBase, IDisposable
    {
        /// <summary>
        /// Guards the flags, the token source swap and the native create, start, stop and dispose
        /// sequence; the callbacks OnClientConnected, OnFailedConnection and OnClientDisconnected
        /// run without it.
        /// </summary>
        private readonly object mLock = new object();
        private readonly ClientConnection mReadWriteSession;
        /// <summary>
        /// DisconnectAsync cancels it to mark an intentional disconnect; it is not readonly because
        /// ConnectAsync replaces a cancelled source with a fresh one.
        /// </summary>
        private CancellationTokenSource mCancellationTokenSource = new CancellationTokenSource();
        /// <summary>
        /// Manual reset, so a signal from the connected or failed callback stays set until the next
        /// Connect resets it, even if it arrives before the wait begins.
        /// </summary>
        private readonly EventWaitHandle mConnectDoneEvent = new EventWaitHandle(false, EventResetMode.ManualReset);
        private readonly EventWaitHandle mDisconnectDoneEvent = new EventWaitHandle(false, EventResetMode.ManualReset);
        private readonly Timer mReconnectTimer;
        /// <summary>
        /// This flag and the next are tracked separately so Cleanup can run after a failure at any
        /// step, or twice, without repeating native Stop or Dispose.
        /// </summary>
        private bool mClientCreated;
        private bool mClientStarted;
        private bool mDisposed;
        private bool mAutoReconnect;
        /// <summary>
        /// Milliseconds; passed to GetConfig for each new native client and used as the reconnect
        /// timer interval.
        /// </summary>
        private int mAutoReconnectInterval;
        private nint mClientId;
        private EventHandler<BriroVikClientConnectionFailedEventArgs> mClientConnectionFailed;

        public bool AutoReconnect
        {
            get { return mAutoReconnect; }
            set { mAutoReconnect = value; }
        }
        public int AutoReconnectInterval
        {
            get { return mAutoReconnectInterval; }
            set { mAutoReconnectInterval = value; }
        }
        public nint ClientId
        {
            get { return mClientId; }
            private set { mClientId = value; }
        }
        public bool IsConnected => mReadWriteSession.IsConnected;

        /// <summary>
        /// The base receives a fixed name joined from the two names: "BriroVikRawClient" followed
        /// by "Client".
        /// </summary>
        public BriroVikRawClient()
            : base($"{nameof(BriroVikRawClient)}{nameof(Shim.Client)}")
        {
            mReadWriteSession = new ClientConnection(this);

            mReconnectTimer = new Timer();
            // One-shot: each unintended disconnect arms it once, and OnReconnectTimerElapsed also
            // disables it before reconnecting.
            mReconnectTimer.AutoReset = false;
            mReconnectTimer.Enabled = false;
            mReconnectTimer.Elapsed += OnReconnectTimerElapsed;
        }

        /// <summary>
        /// Under the lock, stops the timer and runs DisconnectAsync, which cancels the token and
        /// tears down the native client, before disposing the handles. mDisposed is set only
        /// afterwards, so DisconnectAsync still sees false and disables the timer; repeat calls do
        /// nothing.
        /// </summary>
        public override void Dispose()
        {
            lock (mLock)
            {
                if (!mDisposed)
                {
                    mReconnectTimer.Stop();
                    DisconnectAsync();

                    mCancellationTokenSource.Dispose();
                    mConnectDoneEvent.Dispose();
                    mDisconnectDoneEvent.Dispose();
                    mReconnectTimer.Dispose();
                    mReadWriteSession.Dispose();

                    mDisposed = true;
                }
            }
        }

        public bool Connect(string serverName)
            => Connect(serverName, ArrayResources.GetInt(2));

        public bool Connect(string serverName, int millisecondsTimeout)
        {
            WaitHandle cancelWaitHandle;
            WaitHandle doneWaitHandle;

            lock (mLock)
            {
                // Reset before starting, so a signal left from an earlier attempt cannot end this
                // wait at once.
                mConnectDoneEvent.Reset();

                var isSucceededAsync = ConnectAsync(serverName);
                if (!isSucceededAsync)
                    return false;

                // Captured under the lock so the wait uses the handles of this attempt even if
                // ConnectAsync later swaps the token source.
                doneWaitHandle = mConnectDoneEvent;
                CancellationToken cancellationToken = mCancellationTokenSource.Token;
                cancelWaitHandle = cancellationToken.WaitHandle;
            }

            // Dispose may close the handles during the wait; that ObjectDisposedException is
            // treated as the wait ending, and the result still comes from IsConnected.
            try
            {
                // Index 0 means DisconnectAsync cancelled, 1 means the connected or failed
                // callback set the done event, WaitTimeout means neither; the index only drives
                // tracing, the return value is IsConnected read afterwards.
                var handleIndex = WaitHandle.WaitAny(
                    new[] { cancelWaitHandle, doneWaitHandle },
                    millisecondsTimeout);
                if (handleIndex == WaitHandle.WaitTimeout)
                    TraceWarning("ConnectAsync Wait is timed out.");
            }
            catch (ObjectDisposedException)
            {
            }

            TraceInfo($"ConnectAsync result is {IsConnected}.");

            return IsConnected;
        }

        /// <summary>
        /// Returns true once the native client is created and started, not when the link is up; the
        /// outcome arrives later through the connected or failed callback.
        /// </summary>
        public bool ConnectAsync(string serverName)
        {
            bool isSucceed = false;

            lock (mLock)
            {
                if (!IsValidServerName(serverName))
                    TraceInfo($"Server name '{serverName}' is invalid.");
                else if (IsConnected)
                    TraceError($"Server name '{ServerName}' is already connected, ConnectAsync call is invalid.");
                else
                {
                    // A source cancelled by an earlier disconnect would release Connect's wait at
                    // once and suppress auto-reconnect, so it is replaced.
                    if (mCancellationTokenSource.IsCancellationRequested)
                    {
                        ((IDisposable)mCancellationTokenSource).Dispose();
                        mCancellationTokenSource = new CancellationTokenSource();
                    }

                    ServerName = serverName;

                    isSucceed = ReconnectAsync();
                }
            }

            return isSucceed;
        }

        /// <summary>
        /// Shared by ConnectAsync and the reconnect timer: tears down any previous native client,
        /// then creates, registers and starts a new one for ServerName. Each failure path calls
        /// Cleanup so the flags match what native state is left.
        /// </summary>
        private bool ReconnectAsync()
        {
            lock (mLock)
            {
                if (mDisposed)
                    return false;

                Cleanup();

                mClientCreated = false;

                var config = GetConfig(AutoReconnectInterval);

                if (!ClientInterop.Create(ServerName, config, out var clientId))
                {
                    Cleanup();
                    TraceError("Failed to create Client object.");
                    return false;
                }

                ClientId = clientId;

                SetInstanceId(ClientId);

                // Registered before StartEx so callbacks fired during or right after start can
                // find this instance through TryGetClient.
                mClients[ClientId] = this;

                ClientInterop.SetLogCallback(ClientId, mLogMessageDelegate);

                mClientCreated = true;
                mClientStarted = false;

                if (!ClientInterop.StartEx(
                    ClientId,
                    mClientConnectedDelegate,
                    mFailedConnectionDelegate))
                {
                    Cleanup();
                    TraceError("Failed to start Client object.");
                    return false;
                }

                mClientStarted = true;

                TraceInfo($"ReconnectAsync result is {IsConnected}.");

                return true;
            }
        }

        public bool Disconnect()
            => Disconnect(ArrayResources.GetInt(3));

        /// <summary>
        /// Captures and resets the done event under the lock, then waits outside it for
        /// OnClientDisconnected to set it; the result is whether IsConnected is false afterwards,
        /// whether or not the wait timed out.
        /// </summary>
        public bool Disconnect(int millisecondsTimeout)
        {
            WaitHandle raiseClientDisconnectedEventWaitHandle;

            lock (mLock)
            {
                raiseClientDisconnectedEventWaitHandle = mDisconnectDoneEvent;
                mDisconnectDoneEvent.Reset();

                DisconnectAsync();
            }

            try
            {
                if (!raiseClientDisconnectedEventWaitHandle.WaitOne(millisecondsTimeout))
                    TraceWarning("DisconnectAsync Wait is timed out.");
            }
            catch (ObjectDisposedException)
            {
            }

            TraceInfo($"DisconnectAsync result is {IsConnected == false}.");

            return IsConnected == false;
        }

        /// <summary>
        /// Cancelling first marks the disconnect as intentional, so OnClientDisconnected will not
        /// arm the reconnect timer, and a Connect still waiting is released.
        /// </summary>
        public bool DisconnectAsync()
        {
            bool isSucceededAsync;

            lock (mLock)
            {
                if (!mDisposed)
                {
                    mReconnectTimer.Enabled = false;
                }

                mCancellationTokenSource.Cancel();

                Cleanup();

                // Cleared so a later connection needs a new name through ConnectAsync.
                ServerName = null;

                TraceInfo($"DisconnectAsync result is {IsConnected == false}.");

                isSucceededAsync = IsConnected == false;
            }

            return isSucceededAsync;
        }

        /// <summary>
        /// Callers hold mLock. Closes the session and stops the native client before unregistering
        /// from mClients and disposing the handle, then zeroes ClientId.
        /// </summary>
        private void Cleanup()
        {
            if (mClientStarted)
            {
                mReadWriteSession.Close();
                ClientInterop.Stop(ClientId);
                mClientStarted = false;
            }

            if (mClientCreated)
            {
                BriroVikRawClient client;
                mClients.TryRemove(ClientId, out client);

                ClientInterop.Dispose(ClientId);
                ClientId = IntPtr.Zero;
                mClientCreated = false;
            }
        }

        /// <summary>
        /// Opens the session with the native handle before raising the event and signalling the
        /// done event, so the session is open before Connect wakes and reads IsConnected.
        /// </summary>
        private void OnClientConnected(nint clientId)
        {
            TraceInfo($"ConnectedCallback, clientId={clientId}.");

            mReadWriteSession.Open(clientId);

            RaiseClientConnectedEvent(clientId);

            mConnectDoneEvent.Set();
        }

        /// <summary>
        /// Static entry for native code: the first argument selects the instance in mClients, the
        /// second is the handle passed to the session. Exceptions are traced rather than propagated
        /// into native code.
        /// </summary>
        private static void ClientConnectedCallback(nint clientId, nint nativeClient)
        {
            try
            {
                if (TryGetClient(clientId, out var client))
                    client.OnClientConnected(nativeClient);
            }
            catch (Exception e)
            {
                const string subject = nameof(ClientConnectedCallback);
                TraceError(subject, $"Callback is being stopped due to exception: {e}");
            }
        }

        /// <summary>
        /// Add and remove read the delegate, build the combined value, and retry CompareExchange
        /// until no other thread changed the field in between.
        /// </summary>
        public event EventHandler<BriroVikClientConnectionFailedEventArgs> ClientConnectionFailed
        {
            add
            {
                EventHandler<BriroVikClientConnectionFailedEventArgs> oldValue;
                var newValue = mClientConnectionFailed;
                do
                {
                    oldValue = newValue;
                    var combinedValue = oldValue + value;
                    newValue = Interlocked.CompareExchange(ref mClientConnectionFailed, combinedValue, oldValue);
                } while ((object)newValue != oldValue);
            }
            remove
            {
                EventHandler<BriroVikClientConnectionFailedEventArgs> oldValue;
                var newValue = mClientConnectionFailed;
                do
                {
                    oldValue = newValue;
                    var combinedValue = oldValue - value;
                    newValue = Interlocked.CompareExchange(ref mClientConnectionFailed, combinedValue, oldValue);
                } while ((object)newValue != oldValue);
            }
        }

        /// <summary>
        /// The error is traced in hex, so a code of 26 prints as 0x1A, and handed to handlers as
        /// its ushort value through InvokeAsync with the base's task scheduler. The done event is
        /// set in every case so Connect stops waiting.
        /// </summary>
        private void OnFailedConnection(ConnectionError connectionError)
        {
            TraceInfo($"Faild to connect to server with error code=0x{(ushort)connectionError:X}, reason={connectionError}.");

            EventHandler<BriroVikClientConnectionFailedEventArgs> handler = mClientConnectionFailed;
            if (handler != null)
                CoreExtensions.InvokeAsync(
                    handler,
                    this,
                    new BriroVikClientConnectionFailedEventArgs((ushort)connectionError),
                    GetTaskScheduler());

            mConnectDoneEvent.Set();
        }

        private static void FailedConnectionCallback(nint clientId, ConnectionError connectionError)
        {
            try
            {
                if (TryGetClient(clientId, out var client))
                    client.OnFailedConnection(connectionError);
            }
            catch (Exception e)
            {
                const string subject = nameof(FailedConnectionCallback);
                TraceError(subject, $"Callback is being stopped due to exception: {e}");
            }
        }

        /// <summary>
        /// Called for every disconnect, deliberate or not. Only when the token is not cancelled and
        /// AutoReconnect is on does it arm the timer; the done event is set either way so
        /// Disconnect returns.
        /// </summary>
        internal override void OnClientDisconnected(nint clientId)
        {
            TraceInfo("DisconnectedCallback.");

            RaiseClientDisconnectedEvent(clientId);

            try
            {
                if (!mCancellationTokenSource.IsCancellationRequested)
                {
                    if (AutoReconnect)
                    {
                        // The interval is in milliseconds. Timer.Interval rejects zero or negative
                        // values, so those wait the least it allows.
                        mReconnectTimer.Interval = Math.Max(1, AutoReconnectInterval);
                        mReconnectTimer.Enabled = true;
                    }
                }

                mDisconnectDoneEvent.Set();
            }
            catch (ObjectDisposedException)
            {
                // timer or mCancellationTokenSrc or mDisconnectDoneEvent got disposed by class
                // Dispose method while this function was accessing it.
            }
        }

        /// <summary>
        /// Rechecks disposal and cancellation under the lock, since Dispose or DisconnectAsync may
        /// run between the timer firing and this handler taking the lock. If ReconnectAsync returns
        /// false, nothing rearms the timer.
        /// </summary>
        private void OnReconnectTimerElapsed(object sender, ElapsedEventArgs e)
        {
            lock (mLock)
            {
                if (mDisposed)
                    return;

                mReconnectTimer.Enabled = false;

                if (mCancellationTokenSource.IsCancellationRequested)
                {
                    TraceInfo("OnReconnectTimerElapsed, cancelled.");
                    return;
                }

                ReconnectAsync();
            }
        }

        public bool SendMessageAsync(byte[] message)
            => SendMessageAsync(message, ArrayResources.GetInt(2));

        public bool SendMessageAsync(byte[] message, int millisecondsTimeout)
            => mReadWriteSession.SendMessageAsync(message, millisecondsTimeout);

        /// <summary>
        /// Forwards native log lines to the base tracing under this callback's name.
        /// </summary>
        private static void LogMessageCallback(LogLevel level, string message)
        {
            try
            {
                BriroVikRawBase.Trace(nameof(LogMessageCallback), level, message);
            }
            catch (Exception e)
            {
                const string subject = nameof(LogMessageCallback);
                TraceError(subject, $"Callback is being stopped due to exception: {e}");
            }
        }

        /// <summary>
        /// A miss, such as a callback arriving after Cleanup removed the id, is traced and the
        /// callback does nothing further.
        /// </summary>
        private static bool TryGetClient(nint clientId, out BriroVikRawClient client)
        {
            if (mClients.TryGetValue(clientId, out client))
                return true;

            const string subject = nameof(TryGetClient);
            TraceError(subject, $"Client not found, clientId={clientId}");

            return false;
        }

        /// <summary>
        /// Held in static fields so the delegates handed to native code stay reachable for as long
        /// as the type is loaded.
        /// </summary>
        private static readonly ConnectedDelegate mClientConnectedDelegate = ClientConnectedCallback;

        private static readonly Shim.Client.FailedConnectionDelegate mFailedConnectionDelegate
            = FailedConnectionCallback;

        private static readonly LogMessageDelegate mLogMessageDelegate = LogMessageCallback;

        /// <summary>
        /// Shared by all instances; maps each native client id to its owner so the static callbacks
        /// can find it, and is concurrent because callbacks read it outside mLock.
        /// </summary>
        private static readonly ConcurrentDictionary<nint, BriroVikRawClient> mClients
            = new ConcurrentDictionary<nint, BriroVikRawClient>();
    }
}
