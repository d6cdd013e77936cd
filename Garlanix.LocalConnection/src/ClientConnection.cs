/*
 * Wraps one native connection: Open registers its handle in a static map, starts the outgoing
 * queue and begins a chain of native reads whose callbacks find the instance through that map.
 * Each good read raises a message event and issues the next read. A failed read, or a Close that
 * times out, runs the disconnect path, which unregisters the handle once, stops the queue and
 * tells the owning server. Each queued message is written and then waits for completion, for
 * closing or for its own timeout.
 */
using System;
using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using System.Threading;
using Garlanix.LocalConnection;
using Garlanix.LocalConnection.Shim;
using ErrorCode = Garlanix.LocalConnection.Shim.ErrorCode;

internal sealed class ClientConnection : BriroVikRawBase
{
    private const string LOG_PREFIX = "RR"; // Request
    /// <summary>
    /// Lets the static native callbacks find the instance for a handle; entries live from Open
    /// until Dispose or the disconnect path removes them.
    /// </summary>
    private static readonly ConcurrentDictionary<IntPtr, ClientConnection> Connections = new();
    /// <summary>
    /// Delegates passed to native code as function pointers must stay reachable while native code
    /// may call them, so these three are held in static fields.
    /// </summary>
    private static readonly ReadCompletionDelegate ReadCompleted = ReadCompletedCallback;
    private static readonly WriteCompletionDelegate WriteCompleted = WriteCompletedCallback;
    private static readonly LogMessageDelegate LogMessage = LogMessageCallback;

    private class QueuedMessage(byte[] message, int millisecondsTimeout)
    {
        public byte[] Message => message;
        public int MillisecondsTimeout => millisecondsTimeout;
    }

    private readonly BriroVikRawBase parentConnection;
    private readonly WorkQueue<QueuedMessage> outgoingMessages;
    private readonly EventWaitHandle disconnectedEvent = new(false, EventResetMode.ManualReset); // Waiting for Disconnect
    private readonly EventWaitHandle closingConnections = new(false, EventResetMode.ManualReset); // Closing down all connections
    private readonly object syncLock = new();
    private IntPtr connectionId = IntPtr.Zero; // Handle of the outgoing connection
    private bool isDisposed;
    /// <summary>
    /// Reset before each write so a signal left over from an earlier write can't end the next wait
    /// early.
    /// </summary>
    private readonly EventWaitHandle outgoingMessageSent = new(false, EventResetMode.ManualReset);
    private ErrorCode lastWriteResult;

    /// <summary>
    /// Indicates whether the connection is opened.
    /// </summary>
    /// <returns>True if the connection is opened.</returns>
    public bool IsConnected => Volatile.Read(ref connectionId) != IntPtr.Zero;

    public ClientConnection(BriroVikRawBase parentConnection)
        : base(parentConnection)
    {
        this.parentConnection = parentConnection;
        outgoingMessages = new WorkQueue<QueuedMessage>(SendMessageCallback);
    }

    /// <summary>
    /// Runs once under syncLock. closingConnections is set before the queue is disposed so a
    /// waiting send wakes at once; later Set or WaitOne calls on the disposed handles throw
    /// ObjectDisposedException, which the callbacks and Close catch.
    /// </summary>
    public override void Dispose()
    {
        lock (this.syncLock)
        {
            if (this.isDisposed == false)
            {
                if (this.connectionId != IntPtr.Zero) { Connections.TryRemove(this.connectionId, out _); }
                this.connectionId = IntPtr.Zero;
                closingConnections.Set();
                outgoingMessages.Dispose();
                this.disconnectedEvent.Dispose();
                outgoingMessageSent.Dispose();
                closingConnections.Dispose();
                this.isDisposed = true;
            }
        }
    }

    /// <summary>
    /// The handle is registered before the first read so its completion callback can find this
    /// instance; both events are reset so the new connection doesn't start out preempted or marked
    /// disconnected.
    /// </summary>
    public bool Open(IntPtr connectionId)
    {
        lock (this.syncLock)
        {
            if (IsConnected)
            {
                TraceWarning("Already connected.");
                return false;
            }

            this.connectionId = connectionId;
            ConnectionInterop.SetLogCallback(connectionId, LogMessage);
            Connections[connectionId] = this;
            closingConnections.Reset();
            outgoingMessages.Start();
            disconnectedEvent.Reset();
            ReadAsync();
            return true;
        }
    }

    public bool Close() => Close(3_000);

    public bool Close(int millisecondsTimeout)
    {
        WaitHandle waitHandle;
        IntPtr connectionId;         // Cache before ending connection and message queue

        bool retval;
        lock (this.syncLock)
        {
            if (IntPtr.Zero == this.connectionId)
            {
                TraceWarning("Not connected.");
                return false;
            }

            connectionId = this.connectionId;
            StopMessageQueue();
            ConnectionInterop.Close(connectionId);
            waitHandle = disconnectedEvent;
        }

        // Waits outside the lock because the disconnect path takes syncLock before setting
        // disconnectedEvent. A disposed handle means the connection is already gone, so that
        // counts as closed.
        try { retval = waitHandle.WaitOne(millisecondsTimeout); }
        catch (ObjectDisposedException) { return true; }
        // On timeout the disconnect path runs here with the cached handle, since only that path
        // clears connectionId.
        if (retval == false)
        {
            TraceWarning("Did not receive disconnected event.");
            // Unlikely but if it happens, closes the connection as if disconnected.
            HandleDisconnected(connectionId);
        }

        return retval;
    }

    private void StopMessageQueue()
    {
        // Preempt outgoing queue thread and close thread
        closingConnections.Set();
        outgoingMessages.Stop();
    }

    internal override void OnClientDisconnected(IntPtr connectionId) => parentConnection.OnClientDisconnected(connectionId);

    /// <summary>
    /// Read a message from the end point asynchronously.
    /// </summary>
    private void ReadAsync()
    {
        // Only one read is outstanding at a time; the next is issued from OnReadCompleted after a
        // success. If a read can't start, the disconnect path runs as for a failed read.
        if (ConnectionInterop.AsyncRead(connectionId, ReadCompleted) == false)
        {
            TraceError("Failed reading.");
            HandleDisconnected(connectionId);
        }
    }

    private void OnReadCompleted(ErrorCode result, IntPtr message, uint messageLength)
    {
        switch (result)
        {
            case ErrorCode.OK:
            {
                var buffer = GetBytes(message, messageLength);
                parentConnection.RaiseMessageReceivedEvent(connectionId, buffer);
                ReadAsync();
                return;
            }
            default:
                TraceError(result, "Failed reading.");
                break;
        }

        // Last read failed.
        HandleDisconnected(connectionId);
    }

    /// <summary>
    /// A failed read and a Close timeout can both land here; removing the handle from Connections
    /// acts as a once-only gate, so the server is notified at most once per Open.
    /// </summary>
    private void HandleDisconnected(IntPtr connectionId)
    {
        if (Connections.TryRemove(connectionId, out _) == false) { return; }
        lock (this.syncLock)
        {
            if (this.isDisposed) { return; }
            if (this.connectionId == connectionId) { this.connectionId = IntPtr.Zero; }
            StopMessageQueue();
            this.disconnectedEvent.Set();
        }

        // Normally connectionId is already zero here, so the server sees IsConnected false, skips
        // Close and only disposes this instance.
        OnClientDisconnected(connectionId);
    }

    /// <summary>
    /// Exceptions are caught so none escape into the native caller; completions for unregistered
    /// handles are dropped.
    /// </summary>
    private static void ReadCompletedCallback(IntPtr connectionId, ErrorCode result, IntPtr message, uint messageLength)
    {
        try
        {
            if (TryGetConnectionByConnectionId(connectionId, out var connection) == false) { return; }
            connection.OnReadCompleted(result, message, messageLength);
        }
        catch (Exception ex)
        {
            TraceError(nameof(ReadCompletedCallback), $"ERROR: {ex}");
        }
    }

    /// <summary>
    /// True means queued, not written. Example: an empty array, or one longer than
    /// BriroVik.MaxMessageSize, returns false before the connection is checked.
    /// </summary>
    public bool SendMessageAsync(byte[] message, int millisecondsTimeout)
    {
        switch (message)
        {
            case null:
            case { Length: 0 }:
                TraceError("Message can't be null or empty.");
                return false;
            case { Length: > (int)BriroVik.MaxMessageSize }:
                TraceError($"Message length exceeds maximum; message.Length = {message.Length}, maximum = {BriroVik.MaxMessageSize}.");
                return false;
        }

        if (IsConnected == false)
        {
            TraceWarning($"Not connected. Can't send message since connectionId == {this.connectionId}");
            return false;
        }

        outgoingMessages.Enqueue(new QueuedMessage(message, millisecondsTimeout));
        return true;
    }

    /// <summary>
    /// Each outcome leaves the do/while(false) with break; there is no retry, so a failed or
    /// timed-out write drops the message.
    /// </summary>
    private void SendMessageCallback(QueuedMessage outgoing)
    {
        try
        {
            outgoingMessageSent.Reset();
            IntPtr connId;
            do
            {
                connId = Volatile.Read(ref connectionId);
                if (IntPtr.Zero == connId) { TraceWarning("Lost connection. Dropping message."); break; }
                var result = ConnectionInterop.AsyncWrite(connId, outgoing.Message, (uint)outgoing.Message.Length, WriteCompleted);
                if (result == false) { TraceError("Failed writing."); break; }
                // Index 0 means the write completed and 1 means closing; any other value is
                // WaitHandle.WaitTimeout. Example: with a timeout of 500 and no completion within
                // 500 ms, the timeout is logged and the message dropped.
                var waitHandleIndex = WaitHandle.WaitAny([outgoingMessageSent, closingConnections], outgoing.MillisecondsTimeout);
                if (waitHandleIndex == 1) { break; }     // Preempt thread responds to closingConnections
                if (waitHandleIndex == 0) { break; }     // Message sent
                TraceError($"Send timeout; millisecondsTimeout = {outgoing.MillisecondsTimeout}.");
            } while (false);

        }
        catch (ObjectDisposedException) { /* Ignore */ }
    }

    /// <summary>
    /// Signals even on failure so the waiting sender is released rather than running to its
    /// timeout.
    /// </summary>
    private void OnWriteCompleted(ErrorCode result)
    {
        this.lastWriteResult = result;
        if (result != ErrorCode.OK) { TraceError(result, "Failed writing."); }

        try { this.outgoingMessageSent.Set(); }
        catch (ObjectDisposedException) { /* Ignore */ }
    }

    private static void WriteCompletedCallback(IntPtr connectionId, ErrorCode result)
    {
        try
        {
            if (TryGetConnectionByConnectionId(connectionId, out var connection) == false) { return; }
            connection.OnWriteCompleted(result);
        }
        catch (Exception ex)
        {
            TraceError(nameof(WriteCompletedCallback), $"ERROR: {ex}");
        }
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

    /// <summary>
    /// A null pointer or zero length yields an empty array; otherwise the bytes are copied into a
    /// new managed array.
    /// </summary>
    private byte[] GetBytes(IntPtr buffer, uint bufferLen)
    {
        if (IntPtr.Zero == buffer || bufferLen == 0) { return []; }
        var retval = new byte[bufferLen];
        Marshal.Copy(buffer, retval, 0, (int)bufferLen);
        return retval;
    }

    private static bool TryGetConnectionByConnectionId(IntPtr connectionId, out ClientConnection connection)
    {
        if (Connections.TryGetValue(connectionId, out connection)) { return true; }
        TraceError(LOG_PREFIX, $"connectionId {connectionId} not found.");
        return false;
    }
}
