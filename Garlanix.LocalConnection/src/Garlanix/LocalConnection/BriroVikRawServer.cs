/*
 * Runs a native server and keeps one ClientConnection per accepted connection, keyed by the
 * handle's string form. Start creates the native server, registers it in a static map and sets its
 * log callback before starting it, so the static connected callback can find this instance, then
 * polls until the native side reports listening. Each connection callback opens a new
 * ClientConnection and raises a connected event; disconnects remove and dispose it. Sends go to
 * all connections or to one by id, and Stop closes every connection around releasing the native
 * server.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using Garlanix.LocalConnection.Shim;

namespace Garlanix.LocalConnection;

public class BriroVikRawServer : BriroVikRawBase
{
    private const string LOG_PREFIX = "RS"; // Server
    /// <summary>
    /// Static fields keep these delegates reachable for as long as native code may call them
    /// through function pointers.
    /// </summary>
    private static readonly ConnectedDelegate Connected = ClientConnectedCallback;
    private static readonly LogMessageDelegate LogMessage = LogMessageCallback;
    /// <summary>
    /// Maps native server handles to instances for the static connected callback.
    /// </summary>
    private static readonly ConcurrentDictionary<IntPtr, BriroVikRawServer> Servers = new();

    /// <summary>
    /// True once the native handle has been created and registered; Cleanup uses it to decide
    /// whether to unregister and dispose the handle, so a failed Create leaves nothing to release.
    /// </summary>
    private bool nativeServerCreated;

    private bool isListening;

    private readonly object syncLock = new();

    // Thread safe access to the connection list
    private readonly ConcurrentDictionary<string, ClientConnection> outgoingConnections = new();

    /// <summary>
    /// Identifies the local connection server.
    /// </summary>
    public IntPtr ServerId { get; private set; }

    /// <summary>
    /// Indicates whether the connection is open
    /// </summary>
    public bool IsListening
    {
        get => isListening;
        private set => isListening = value;
    }

    public BriroVikRawServer() : base(LOG_PREFIX)
    {
    }

    public override void Dispose() => Stop();

    /// <summary>
    /// Returns false on an invalid name, when already listening, or on any native failure or
    /// exception; every failure past those two checks goes through Cleanup so no partial
    /// registration stays behind.
    /// </summary>
    public bool Start(string serverName)
    {
        lock (this.syncLock)
        {
            try
            {
                TraceInfo("Starting LocalConnection using Shim implementation -  " + serverName + " .NET Core 10.");

                if (!IsValidServerName(serverName)) { return false; }

                if (IsListening == true)
                {
                    TraceError("Cannot call Start() when local connection is already listening on RoomHub: " + ServerName + " .NET Core 10.");
                    return false;
                }

                ServerName = serverName;
                nativeServerCreated = false;

                // Create the server
                if (ServerShim.Create(ServerName, GetConfig(3_000), out var newServerId) == false)
                {
                    Cleanup();
                    TraceError("Failed to create server.");
                    return false;
                }

                ServerId = newServerId;

                // Server Config
                SetInstanceId("SERVER", ServerId);
                // Registered before the native Start so a connection arriving right away finds
                // this instance.
                Servers[ServerId] = this;
                ServerShim.SetLogCallback(ServerId, LogMessage);
                nativeServerCreated = true;

                if (ServerShim.Start(ServerId, Connected) == false)
                {
                    Cleanup();
                    TraceError("Failed to start server.");
                    return false;
                }

                // Wait for the connection to finish intializing
                const uint maxWaitTimeout = 1_000;
                var loopCount = 0u;
                // Polls up to 1,000 times with a 1 ms sleep, so the wait is at least about a
                // second, since Sleep(1) can take longer. Example: listening on the fifth poll
                // returns true; still not listening after 1,000 sleeps calls Cleanup and fails.
                while (ServerShim.IsListening(ServerId) == false)
                {
                    ++loopCount;
                    if (loopCount > maxWaitTimeout) // 1 Second
                    {
                        // Timed out waiting.
                        Cleanup();
                        TraceError($"Failed to start; timed out.");
                        return false;
                    }

                    // Sleep for 1 millisecond
                    Thread.Sleep(1);
                }

                IsListening = true;
                TraceInfo("Local Connection started successfully in RoomHub: " + ServerName + " .NET Core 10.");

                return true;
            }
            catch (Exception ex)
            {
                Cleanup();
                TraceError(ex, "ERROR during Start() of Local Connection on RoomHub: " + ServerName + " .NET Core 10.");
                return false;
            }
        }
    }

    /// <summary>
    /// Connections are closed twice, once before the native server stops and once after, to catch
    /// any that the connected callback added in between. Each Close can wait up to 3,000 ms, and
    /// any exception makes the result false.
    /// </summary>
    public bool Stop()
    {
        bool retval;
        var serverName = this.ServerName;           // Cache ServerName for trace statements since ServerName is volatile
        lock (this.syncLock)
        {
            TraceInfo($"Stopping Local Connection using Shim implementation - {ServerName} .NET Core 10.");

            try
            {
                // Close each of the connections first (OnClientDisconnected events may still be coming in)
                CloseAllConnections();

                // Clean the rest up
                Cleanup();
                CloseAllConnections();

                retval = true;
                TraceInfo($"Local Connection Stopped Successfully. - {serverName} .NET Core 10.");
            }
            catch (Exception ex)
            {
                TraceError(ex, $"ERROR during Local Connection Stop of Server {serverName} .NET Core 10.");
                retval = false;
            }
        }

        return retval;
    }

    /// <summary>
    /// Sends async a message to all clients connected to the servers
    /// </summary>
    public bool SendMessageAsync(byte[] message) => SendMessageAsync(message, BriroVik.DefaultSendMessageTimeout);

    /// <summary>
    /// Tries every connection even after one fails and returns false if any did. Example: with no
    /// connections the loop doesn't run and the result is true. The array is a snapshot, so
    /// concurrent connects or disconnects don't disturb the loop.
    /// </summary>
    public bool SendMessageAsync(byte[] message, int millisecondsTimeout)
    {
        var retval = true;

        foreach (var conn in GetConnections())
        {
            if (conn.SendMessageAsync(message, millisecondsTimeout) == false) { retval = false; }
        }

        return retval;
    }

    public bool SendMessageAsync(string clientId, byte[] message) => SendMessageAsync(clientId, message, BriroVik.DefaultSendMessageTimeout);
    /// <summary>
    /// A null or empty clientId broadcasts to all; an unknown id returns false. Ids are the decimal
    /// string of the connection handle, as built in OnClientConnected.
    /// </summary>
    public bool SendMessageAsync(string clientId, byte[] message, int millisecondsTimeout)
    {
        if (string.IsNullOrEmpty(clientId)) { return SendMessageAsync(message, millisecondsTimeout); }
        if (TryGetConnection(clientId, out var conn)) { return conn.SendMessageAsync(message, millisecondsTimeout); }
        return false;
    }

    /// <summary>
    /// Closes all open connections and disposes of them
    /// </summary>
    private void CloseAllConnections()
    {
        // Works on a copy of the keys; TryRemove decides whether this loop or OnClientDisconnected
        // owns a connection, so each is closed and disposed once. Close leads to the disconnect
        // path, whose OnClientDisconnected finds the key gone and returns.
        var keys = outgoingConnections.Keys.ToArray();
        for (var i = 0; i < keys.Length; ++i)
        {
            var clientId = keys[i];
            if (outgoingConnections.TryRemove(clientId, out var item) == false) { continue; }
            item.Close();
            item.Dispose();
        }
    }

    /// <summary>
    /// The native server is stopped first, then the instance is removed from Servers before its
    /// handle is disposed, so a late connected callback finds no server. ServerId and ServerName
    /// are cleared so Start can run again.
    /// </summary>
    private void Cleanup()
    {
        if (this.IsListening)
        {
            ServerShim.Stop(this.ServerId);
            this.IsListening = false;
        }

        if (this.nativeServerCreated) { Servers.TryRemove(this.ServerId, out _); }
        if (this.nativeServerCreated) { ServerShim.Dispose(this.ServerId); this.ServerId = IntPtr.Zero; this.nativeServerCreated = false; }

        this.ServerName = null;
    }

    /// <summary>
    /// The connection is stored before Open so a disconnect reported during or right after Open
    /// finds it; the connected event is raised only after reads have begun.
    /// </summary>
    private void OnClientConnected(IntPtr connectionId)
    {
        TraceInfo($"Client has connected. connectionId = {connectionId}.");
        var clientId = connectionId.ToString();
        var item = new ClientConnection(this);
        outgoingConnections[clientId] = item;
        item.Open(connectionId);
        RaiseClientConnectedEvent(connectionId);
    }

    /// <summary>
    /// Exceptions are caught so none escape into the native caller; unknown server handles are
    /// dropped.
    /// </summary>
    private static void ClientConnectedCallback(IntPtr serverId, IntPtr connectionId)
    {
        try
        {
            if (TryGetServer(serverId, out var server) == false) { return; }
            server.OnClientConnected(connectionId);
        }
        catch (Exception ex)
        {
            TraceError(nameof(ClientConnectedCallback), $"ERROR: {ex}");
        }
    }

    /// <summary>
    /// Called from a ClientConnection's disconnect path. TryRemove makes the caller the sole owner
    /// of the connection, so a second report or a racing CloseAllConnections does nothing, and the
    /// disconnected event is raised only by the one that removed it.
    /// </summary>
    internal override void OnClientDisconnected(IntPtr connectionId)
    {
        TraceInfo($"Client has disconnected. connectionId = {connectionId}");
        var clientId = connectionId.ToString();

        // Remove the client which has disconnected
        if (outgoingConnections.TryRemove(clientId, out var connection) == false) { return; }
        if (connection.IsConnected) { connection.Close(); }
        connection.Dispose();
        RaiseClientDisconnectedEvent(connectionId);
    }

    private static void LogMessageCallback(LogLevel logLevel, string message)
    {
        try
        {
            Trace(LOG_PREFIX, logLevel, message);
        }
        catch (Exception ex)
        {
            TraceError(LOG_PREFIX, $"ERROR: {ex}");
        }
    }

    private ClientConnection[] GetConnections() => outgoingConnections.Values.ToArray();

    /// <summary>
    /// On failure, including a null or empty id, connection is set to null and the miss is logged.
    /// </summary>
    private bool TryGetConnection(string clientId, out ClientConnection connection)
    {
        if (string.IsNullOrEmpty(clientId) == false && outgoingConnections.TryGetValue(clientId, out connection)) { return true; }
        TraceError(LOG_PREFIX, $"No connection for clientId {clientId}");
        connection = null;
        return false;
    }

    private static bool TryGetServer(IntPtr serverId, out BriroVikRawServer server)
    {
        if (Servers.TryGetValue(serverId, out server)) { return true; }
        TraceError(LOG_PREFIX, $"Failed getting connection for serverId {serverId}");
        return false;
    }
}
