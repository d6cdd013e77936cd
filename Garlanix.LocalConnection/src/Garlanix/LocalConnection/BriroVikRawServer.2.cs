/*
 * Runs a named native server and keeps one ClientConnection per accepted native connection handle,
 * keyed by the handle's decimal string. A static map from server handle to instance lets the
 * static connect callback find the server. Start fills that map before the native start, so
 * callbacks during start-up can be routed. Connect callbacks create and open a connection, and
 * disconnects come back from each connection through OnClientDisconnected. Sends go to one client
 * or to a snapshot of all of them. Stop closes every connection and releases the native server,
 * and Dispose just calls Stop.
 */
namespace Garlanix.LocalConnection;

using System.Collections.Concurrent;
using Shim;

/// <summary>
/// A raw server.
/// </summary>
public class BriroVikRawServer : BriroVikRawBase
{
    #region Constants

    private const string debugCategory = "RS";

    #endregion

    #region Properties

    /// <summary>
    /// The underlying server id.
    /// </summary>
    public IntPtr ServerId { get; private set; } = IntPtr.Zero;

    /// <summary>
    /// Whether or not the server is listening for new connections.
    /// </summary>
    public bool IsListening { get; private set; } = false;

    #endregion

    #region Instance Variables

    private readonly object @lock = new();

    /// <summary>
    /// Records that a native server handle exists and is registered, so Cleanup knows to unregister
    /// and dispose it.
    /// </summary>
    private bool nativeServerCreated;

    /// <summary>
    /// Keys come from connectionId.ToString(). OnClientDisconnected derives its key the same way,
    /// so the two must stay in step.
    /// </summary>
    private readonly ConcurrentDictionary<string, ClientConnection> connectionsByClientId = [];

    #endregion

    #region Static Variables

    /// <summary>
    /// Held in static fields so the delegates passed to native code stay reachable.
    /// </summary>
    private static readonly ConnectedDelegate clientConnectedDelegateInstance = ClientConnectedCallback;
    private static readonly LogMessageDelegate LogMessageCallbackDelegate = LogMessageCallback;
    /// <summary>
    /// Keyed by native server handle and read by ClientConnectedCallback to route connect events.
    /// </summary>
    private static readonly ConcurrentDictionary<IntPtr, BriroVikRawServer> connectionsById = new();

    #endregion

    #region Constructors

    /// <summary>
    /// Constructs the raw server with <see cref="ClientConnection"/> connection type.
    /// </summary>
    public BriroVikRawServer() : base(nameof(ClientConnection)) { }

    #endregion

    #region Methods

    /// <summary>
    /// Dispose.
    /// </summary>
    public override void Dispose()
    {
        _ = Stop();
    }

    /// <summary>
    /// Starts the server.
    /// </summary>
    /// <param name="serverName">The server name.</param>
    /// <returns>The success.</returns>
    public bool Start(string serverName)
    {
        // Every failure path, including exceptions, goes through Cleanup, so a partial start
        // leaves no handle or registration behind.
        lock (@lock)
        {
            try
            {
                TraceInfo("Starting server " + serverName + " ...");
                if (!IsValidServerName(serverName))
                {
                    return false;
                }

                if (IsListening)
                {
                    TraceError("Already starting server " + ServerName + ".");
                    return false;
                }

                ServerName = serverName;

                nativeServerCreated = false;

                // The configuration is built from the value of ArrayResources.GetInt(3).
                Config config = GetConfig(ArrayResources.GetInt(3));

                bool serverCreated = ServerShim.Create(ServerName, config, out IntPtr serverId);
                if (!serverCreated)
                {
                    Cleanup();
                    TraceError("Failed to create server object.");

                    return false;
                }

                ServerId = serverId;

                SetInstanceId("activeServerId", serverId);

                // Registered before ServerShim.Start so that a connect callback arriving during
                // start-up can be routed here.
                _ = connectionsById[serverId] = this;

                _ = ServerShim.SetLogCallback(serverId, LogMessageCallbackDelegate);

                // Set only after registration, because Cleanup uses it to decide whether to
                // unregister and dispose the handle.
                nativeServerCreated = true;

                if (!ServerShim.Start(serverId, clientConnectedDelegateInstance))
                {
                    Cleanup();
                    TraceError("Failed to start server");
                    return false;
                }

                // Polls up to 40 times with 50 ms sleeps, about 2000 ms in all. The counter
                // reaches 41 on the 41st failed check, and the start is then abandoned.
                int timeoutCounter = 0;
                while (!ServerShim.IsListening(serverId))
                {
                    timeoutCounter++;
                    if (timeoutCounter > 40)
                    {
                        Cleanup();
                        TraceError("Start server timeout");
                        return false;
                    }

                    Thread.Sleep(50);
                }

                // Server started OK
                IsListening = true;

                TraceInfo("Started server " + ServerName + ". ");
                return true;
            }
            catch (Exception ex)
            {
                // Cleanup checks its own flags, so it undoes only the part of the start that
                // completed.
                Cleanup();

                TraceError(ex, "Starting server " + ServerName + " ...");
                return false;
            }
        }
    }

    /// <summary>
    /// Stops the server and disconnects all client connections.
    /// </summary>
    /// <returns>The success.</returns>
    public bool Stop()
    {
        // Captured before the lock and before Cleanup, because Cleanup sets ServerName to null.
        string oldServerName = ServerName;
        lock (@lock)
        {
            TraceInfo("Stopping server " + ServerName + " ...");
            try
            {
                // The second pass after Cleanup closes connections added by a connect callback
                // that ran during the first pass, since OnClientConnected does not take this lock.
                CloseAllConnections();

                Cleanup();

                CloseAllConnections();

                TraceInfo("Stopped server " + oldServerName + ". ");

                return true;
            }
            catch (Exception ex)
            {
                TraceError(ex, "Stopping server " + oldServerName + " ...");
                return false;
            }
        }
    }

    /// <summary>
    /// Works on a snapshot of the keys. TryRemove ensures a connection removed here is not also
    /// handled by OnClientDisconnected. Each Close waits up to its default timeout, so Stop can
    /// block for that long per connection.
    /// </summary>
    private void CloseAllConnections()
    {
        string[] clientIds = [.. connectionsByClientId.Keys];
        for (int i = 0; i < clientIds.Length; i++)
        {
            string clientId = clientIds[i];
            if (connectionsByClientId.TryRemove(clientId, out ClientConnection? connection))
            {
                connection.Close();
                connection.Dispose();
            }
        }
    }

    /// <summary>
    /// Stops listening before disposing the handle, and unregisters it so later connect callbacks
    /// are dropped. ServerName is always cleared. Each step is guarded by its flag, so repeated
    /// calls skip steps that are already done.
    /// </summary>
    private void Cleanup()
    {
        if (IsListening)
        {
            _ = ServerShim.Stop(ServerId);
            IsListening = false;
        }

        if (nativeServerCreated)
        {
            _ = connectionsById.TryRemove(ServerId, out BriroVikRawServer? _);
            ServerShim.Dispose(ServerId);
            ServerId = IntPtr.Zero;
            nativeServerCreated = false;
        }

        ServerName = null;
    }

    /// <summary>
    /// The connection is added to the map before Open because Open posts the first read. A failure
    /// there reaches OnClientDisconnected, which must find the entry. The result of Open is
    /// ignored, and the connected event is raised either way.
    /// </summary>
    private void OnClientConnected(IntPtr connectionId)
    {
        TraceInfo($"Client connected, connection ID = {connectionId}");
        string clientId;
        ClientConnection connection;

        clientId = connectionId.ToString();
        connection = new ClientConnection(this);
        _ = connectionsByClientId[clientId] = connection;
        _ = connection.Open(connectionId);
        RaiseClientConnectedEvent(connectionId);
    }

    /// <summary>
    /// Static native entry point. Unknown server handles are logged, and exceptions are kept from
    /// passing into native code.
    /// </summary>
    private static void ClientConnectedCallback(IntPtr serverId, IntPtr connectionId)
    {
        try
        {
            if (TryGetServer(serverId, out BriroVikRawServer server))
            {
                server.OnClientConnected(connectionId);
            }
        }
        catch (Exception ex)
        {
            TraceError("Exception caught while processing ConnectionCallback()", $"{ex}");
        }
    }

    /// <summary>
    /// Reached from a connection's HandleDisconnected. Only the caller that removes the entry
    /// closes and disposes it and raises the event. The disconnected event therefore fires once per
    /// connection, and never for connections that Stop already removed. Close is skipped when the
    /// handle has already been cleared.
    /// </summary>
    internal override void OnClientDisconnected(IntPtr connectionId)
    {
        TraceInfo($"Client disconnected, connection ID = {connectionId}");
        string clientId;
        ClientConnection? connection;

        clientId = connectionId.ToString();

        if (connectionsByClientId.TryRemove(clientId, out connection))
        {
            if (connection.IsConnected)
            {
                connection.Close();
            }
            connection.Dispose();

            RaiseClientDisconnectedEvent(connectionId);
        }
    }

    /// <summary>
    /// Sends asynchronously a message to all connected clients with default timeout.
    /// </summary>
    /// <param name="message">The message.</param>
    /// <returns>The success.</returns>
    public bool SendMessageAsync(byte[] message) => SendMessageAsync(message, DefaultTimeoutMilliseconds);

    /// <summary>
    /// Sends asynchronously a message to all connected clients with specified timeout.
    /// </summary>
    /// <param name="message">The message.</param>
    /// <param name="millisecondsTimeout">The timeout in milliseconds.</param>
    /// <returns>The success.</returns>
    public bool SendMessageAsync(byte[] message, int millisecondsTimeout)
    {
        // Tries every connection in a snapshot, even after a failure. Returns false if any
        // connection rejected the message, and true when there are no connections.
        ClientConnection[] connections = GetConnections();
        bool returnValue = true;
        foreach (ClientConnection connection in connections)
        {
            if (!connection.SendMessageAsync(message, millisecondsTimeout))
            {
                returnValue = false;
            }
        }
        return returnValue;
    }

    /// <summary>
    /// Sends asynchronously a message to a connected client with default timeout.
    /// </summary>
    /// <param name="clientId">The client ID.</param>
    /// <param name="message">The message.</param>
    /// <returns>The success.</returns>
    public bool SendMessageAsync(string clientId, byte[] message) => SendMessageAsync(clientId, message, DefaultTimeoutMilliseconds);

    /// <summary>
    /// Sends asynchronously a message to a connected client with specified timeout.
    /// </summary>
    /// <param name="clientId">The client ID.</param>
    /// <param name="message">The message.</param>
    /// <param name="millisecondsTimeout">The timeout in milliseconds.</param>
    /// <returns>The success.</returns>
    public bool SendMessageAsync(string clientId, byte[] message, int millisecondsTimeout)
    {
        // A null or empty clientId broadcasts to every client.
        if (string.IsNullOrEmpty(clientId))
        {
            return SendMessageAsync(message, millisecondsTimeout);
        }

        if (TryGetConnection(clientId, out ClientConnection connection))
        {
            return connection.SendMessageAsync(message, millisecondsTimeout);
        }
        return false;
    }

    private static void LogMessageCallback(LogLevel logLevel, string message)
    {
        try
        {
            Trace(debugCategory, logLevel, message);
        }
        catch (Exception ex)
        {
            TraceError(debugCategory, $"Exception caught while processing LogMessageCallback(): {ex}");
        }
    }

    private ClientConnection[] GetConnections()
    {
        return [.. connectionsByClientId.Values];
    }

    /// <summary>
    /// An empty id counts as a miss and is logged. On false, connection is null.
    /// </summary>
    private bool TryGetConnection(string clientId, out ClientConnection connection)
    {
        if (!string.IsNullOrEmpty(clientId) &&
            connectionsByClientId.TryGetValue(clientId, out connection))
        {
            return true;
        }

        TraceError(nameof(TryGetConnection), $"clientId={clientId}");
        connection = null;
        return false;
    }

    /// <summary>
    /// Misses are logged, which drops connect callbacks for servers that are already cleaned up.
    /// </summary>
    private static bool TryGetServer(IntPtr serverId, out BriroVikRawServer server)
    {
        if (connectionsById.TryGetValue(serverId, out server))
        {
            return true;
        }

        TraceError(nameof(TryGetServer), $"Server ID = {serverId}");
        return false;
    }
    #endregion
}
