/*
 * Wraps one native connection handle and routes its native callbacks back to this instance. It
 * registers itself in a static map keyed by that handle so that static read, write and log
 * callbacks can find it. Reads are chained one after another. Outgoing messages go through a queue
 * whose worker issues one native write at a time and waits for it to complete. Open must be called
 * first. Close, a failed read and a timed-out close all end in HandleDisconnected, which tears
 * down once per handle and then tells the parent. Dispose unregisters the handle and releases the
 * queue and events.
 */
using System.Collections.Concurrent;
using System.Threading;

using Garlanix.LocalConnection;
using Garlanix.LocalConnection.Shim;

/// <summary>
/// One lock guards Open, Close, Dispose and teardown. Code that runs outside it, such as
/// IsConnected and the send worker, reads the handle with Volatile.Read.
/// </summary>
internal sealed class ClientConnection : BriroVikRawBase
{
    #region Constants

    private const string debugCategory = "RR";

    #endregion

    #region Instance Variables

    /// <summary>
    /// Receives incoming messages and disconnect notifications. The same object is also passed to
    /// the base constructor.
    /// </summary>
    private readonly BriroVikRawBase parentConnection;
    private readonly WorkQueue<PendingMessage> sendQueue;
    /// <summary>
    /// Set by HandleDisconnected and awaited by Close. It is reset again on every Open.
    /// </summary>
    private readonly EventWaitHandle disconnectedEvent = new(false, EventResetMode.ManualReset);
    /// <summary>
    /// Set on stop or dispose so that a send worker waiting for a write completion wakes up early.
    /// </summary>
    private readonly EventWaitHandle stopMessageQueueEvent = new(false, EventResetMode.ManualReset);
    private readonly object @lock = new();
    private IntPtr connectionId = IntPtr.Zero;
    private bool disposed = false;
    /// <summary>
    /// Reset before each native write and set by the write callback, so the worker waits only for
    /// the write it issued.
    /// </summary>
    private readonly EventWaitHandle writeCompletedEvent = new(false, System.Threading.EventResetMode.ManualReset);
    private ErrorCode writeCompletedErrorCode;

    #endregion

    #region Static Variables

    /// <summary>
    /// Shared by all instances. It maps a native handle to its wrapper for the static callbacks.
    /// Removing a handle from it marks that handle as already torn down.
    /// </summary>
    private static readonly ConcurrentDictionary<IntPtr, ClientConnection> connectionsById = new();
    /// <summary>
    /// Delegates handed to native code are kept in static fields so the garbage collector cannot
    /// reclaim them while native code may still call them.
    /// </summary>
    private static readonly ReadCompletionDelegate readCompleted = ReadCompletedCallback;
    private static readonly WriteCompletionDelegate writeCompleted = WriteCompletedCallback;
    private static readonly LogMessageDelegate LogMessageCallbackDelegateInstance = LogMessageCallback;

    #endregion

    #region Properties

    /// <summary>
    /// True from Open until Dispose or HandleDisconnected clears the handle.
    /// </summary>
    public bool IsConnected => Volatile.Read(ref connectionId) != IntPtr.Zero;

    #endregion

    #region Constructors

    public ClientConnection(BriroVikRawBase parentConnection) : base(parentConnection)
    {
        this.parentConnection = parentConnection;
        sendQueue = new WorkQueue<PendingMessage>(SendMessageCallback);
    }

    #endregion

    #region Methods

    /// <summary>
    /// Unregisters the handle first, so late native callbacks find nothing. It then sets the stop
    /// event before disposing it, which releases a send worker blocked on it. The disposed flag
    /// makes later calls do nothing. The native handle itself is not closed here.
    /// </summary>
    public override void Dispose()
    {
        lock (@lock)
        {
            if (!disposed)
            {
                if (connectionId != IntPtr.Zero)
                {
                    _ = connectionsById.TryRemove(connectionId, out _);
                    connectionId = IntPtr.Zero;
                }

                stopMessageQueueEvent.Set();

                sendQueue.Dispose();
                disconnectedEvent.Dispose();
                writeCompletedEvent.Dispose();
                stopMessageQueueEvent.Dispose();

                disposed = true;
            }
        }
    }

    /// <summary>
    /// Fails if a handle is already held. The instance is registered and its events are reset
    /// before the first read is posted. That way a read callback that arrives at once finds this
    /// instance, and a connection reopened after a disconnect does not start out stopped.
    /// </summary>
    public bool Open(IntPtr connectionId)
    {
        bool returnValue;
        lock (@lock)
        {
            if (this.connectionId != IntPtr.Zero)
            {
                TraceWarning("The connection is already established.");
                returnValue = false;
            }
            else
            {
                this.connectionId = connectionId;
                _ = ConnectionInterop.SetLogCallback(connectionId, LogMessageCallbackDelegateInstance);
                _ = connectionsById[connectionId] = this;
                _ = stopMessageQueueEvent.Reset();
                sendQueue.Start();
                _ = disconnectedEvent.Reset();
                ReadAsync();
                returnValue = true;
            }
        }

        return returnValue;
    }

    /// <summary>
    /// Uses the timeout from ArrayResources.GetInt(3).
    /// </summary>
    public bool Close() => Close(ArrayResources.GetInt(3));

    /// <summary>
    /// Asks the native side to close, then waits for disconnectedEvent, which HandleDisconnected
    /// sets. The wait runs after the lock is released because HandleDisconnected takes the same
    /// lock before setting the event. Returns false if not connected or on timeout. A timeout runs
    /// HandleDisconnected directly so that teardown still happens.
    /// </summary>
    public bool Close(int millisecondsTimeout)
    {
        WaitHandle waitHandle;
        bool returnValue;
        IntPtr connectionId;
        lock (@lock)
        {
            if (IntPtr.Zero == this.connectionId)
            {
                TraceWarning($"The connection is not connected.");
                returnValue = false;
                return returnValue;
            }

            connectionId = this.connectionId;
            // The queue is stopped before the native close, so no new write is issued on the
            // closing handle.
            StopMessageQueue();
            _ = ConnectionInterop.Close(connectionId);

            waitHandle = disconnectedEvent;
        }

        bool result;
        try
        {
            result = waitHandle.WaitOne(millisecondsTimeout);
        }
        catch (ObjectDisposedException)
        {
            returnValue = true;
            return returnValue;
        }

        if (!result)
        {
            TraceWarning("Timed out waiting for the connection to close.");
            HandleDisconnected(connectionId);
        }

        return result;
    }

    /// <summary>
    /// The event is set before the queue is stopped, so a worker blocked in SendMessageCallback
    /// returns at once.
    /// </summary>
    private void StopMessageQueue()
    {
        _ = stopMessageQueueEvent.Set();
        sendQueue.Stop();
    }

    internal override void OnClientDisconnected(IntPtr connectionId)
    {
        parentConnection.OnClientDisconnected(connectionId);
    }

    /// <summary>
    /// Posts one native read, and OnReadCompleted posts the next, so reads are chained one at a
    /// time. If the read cannot be posted, the connection is torn down.
    /// </summary>
    private void ReadAsync()
    {
        bool callStatus = ConnectionInterop.AsyncRead(connectionId, readCompleted);
        if (!callStatus)
        {
            TraceError($"Call AsyncRead failed.");
            HandleDisconnected(connectionId);
        }
    }

    /// <summary>
    /// On success the native buffer is copied into a managed array before it is raised. The next
    /// read is requested only after RaiseMessageReceivedEvent returns. Any other code ends the
    /// connection.
    /// </summary>
    private void OnReadCompleted(ErrorCode errorCode, IntPtr data, uint dataLength)
    {
        switch (errorCode)
        {
            case ErrorCode.OK:
                byte[] message = GetBytes(data, dataLength);
                parentConnection.RaiseMessageReceivedEvent(connectionId, message);
                ReadAsync();
                break;
            default:
                TraceError(errorCode, $"The read failed.");
                HandleDisconnected(connectionId);
                break;
        }
    }

    /// <summary>
    /// TryRemove on the static map works as a once-only gate. If a timed-out Close and a failing
    /// read both report the same handle, only the first caller proceeds. The handle field is
    /// cleared only if it still matches. A disposed instance stops here without notifying the
    /// parent. The parent is notified after the lock is released.
    /// </summary>
    private void HandleDisconnected(IntPtr connectionId)
    {
        if (!connectionsById.TryRemove(connectionId, out _))
        {
            return;
        }

        lock (@lock)
        {
            if (disposed)
            {
                return;
            }

            if (this.connectionId == connectionId)
            {
                this.connectionId = IntPtr.Zero;
            }

            StopMessageQueue();
            _ = disconnectedEvent.Set();
        }

        OnClientDisconnected(connectionId);
    }

    /// <summary>
    /// Static entry point for native read completions. Handles that are no longer registered are
    /// ignored, and exceptions are logged rather than passed back into native code.
    /// </summary>
    private static void ReadCompletedCallback(IntPtr connectionId, ErrorCode errorCode, IntPtr data, uint dataLength)
    {
        try
        {
            if (TryGetConnectionByConnectionId(connectionId, out ClientConnection connection))
            {
                connection.OnReadCompleted(errorCode, data, dataLength);
            }
        }
        catch (Exception ex)
        {
            TraceError("Exception caught while processing ReadCompletedCallback()", $"{ex}");
        }
    }

    /// <summary>
    /// Rejects null or empty messages, messages longer than SendBufferSize, and calls made while
    /// disconnected. Otherwise it queues the array itself, not a copy, and returns true before
    /// anything is written. A true result only means the message was queued.
    /// </summary>
    public bool SendMessageAsync(byte[] message, int millisecondsTimeout)
    {
        if (message.IsNullOrEmpty())
        {
            TraceError($"The {nameof(message)} must not be null or empty.");
            return false;
        }

        if (message.Length > SendBufferSize)
        {
            TraceError($"The {nameof(message)} length ({message.Length}) must be smaller than the {nameof(SendBufferSize)} ({SendBufferSize}).");
            return false;
        }

        if (!IsConnected)
        {
            TraceWarning($"The client is not connected, connectionId = {connectionId}.");
            return false;
        }

        sendQueue.Enqueue(new PendingMessage(message, millisecondsTimeout));

        return true;
    }

    /// <summary>
    /// Runs for each queued message. Because it waits for the completion before returning, writes
    /// on one connection go out one at a time, each bounded by its own message's timeout.
    /// </summary>
    private void SendMessageCallback(PendingMessage message)
    {
        IntPtr connectionId;
        try
        {
            // Reset before the write so that a completion left over from the previous message
            // cannot satisfy this wait.
            _ = writeCompletedEvent.Reset();
            // A zero handle means Dispose or HandleDisconnected has already run, so the message is
            // discarded.
            connectionId = Volatile.Read(ref this.connectionId);
            if (IntPtr.Zero == connectionId)
            {
                TraceWarning($"Client not connected, dropping message.");
                return;
            }

            if (!ConnectionInterop.AsyncWrite(connectionId, message.Message, (uint)message.Message.Length, writeCompleted))
            {
                TraceError($"Calling AsyncWrite failed, retrying.");
                return;
            }

            // WaitAny returns the lowest signalled index. A completion that coincides with a stop
            // therefore counts as 0. Index 1 means a stop, and WaitHandle.WaitTimeout means a
            // timeout.
            WaitHandle[] waitHandles = [this.writeCompletedEvent, stopMessageQueueEvent];
            int waitResult = WaitHandle.WaitAny(waitHandles, message.MillisecondsTimeout);
            if (1 == waitResult)
            {
                // The wait was interrupted, do nothing.
                return;
            }

            if (0 != waitResult)
            {
                TraceError($"Timed out waiting for write completed after {message.MillisecondsTimeout} milliseconds.");
            }
        }
        catch (ObjectDisposedException)
        {
            // this.writeCompletedEvent has been disposed, nothing we can do
        }
    }

    /// <summary>
    /// Stores the code and wakes the worker. The completion can arrive after Dispose, so an already
    /// disposed event is ignored.
    /// </summary>
    private void OnWriteCompleted(ErrorCode errorCode)
    {
        writeCompletedErrorCode = errorCode;
        if (errorCode != ErrorCode.OK)
        {
            TraceError(errorCode, $"Got an error while writing.");
        }

        try
        {
            _ = writeCompletedEvent.Set();
        }
        catch (ObjectDisposedException)
        {
            // writeCompletedEvent has been disposed already
        }
    }

    /// <summary>
    /// Static entry point for native write completions, routed the same way as
    /// ReadCompletedCallback.
    /// </summary>
    private static void WriteCompletedCallback(IntPtr connectionId, ErrorCode errorCode)
    {
        try
        {
            if (TryGetConnectionByConnectionId(connectionId, out ClientConnection connection))
            {
                connection.OnWriteCompleted(errorCode);
            }
        }
        catch (Exception ex)
        {
            TraceError("Exception caught while processing InternalSendCallback()", $"{ex}");
        }
    }

    /// <summary>
    /// Forwards native log lines under this class's debug category.
    /// </summary>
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

    /// <summary>
    /// A null pointer or zero length gives an empty array. Otherwise dataLength bytes are copied;
    /// for example, 5 gives a new 5-byte array that is independent of the native buffer.
    /// </summary>
    private byte[] GetBytes(IntPtr data, uint dataLength)
    {
        if (IntPtr.Zero == data || 0 == dataLength)
        {
            return [];
        }

        byte[] messageBuffer = new byte[dataLength];
        System.Runtime.InteropServices.Marshal.Copy(data, messageBuffer, 0, (int)dataLength);

        return messageBuffer;
    }

    /// <summary>
    /// Misses are logged and return false. This is how callbacks for handles already removed by
    /// HandleDisconnected or Dispose get dropped.
    /// </summary>
    private static bool TryGetConnectionByConnectionId(IntPtr connectionId, out ClientConnection connection)
    {
        if (!connectionsById.TryGetValue(connectionId, out connection))
        {
            TraceError($"Failed to get connection object by connectionId", $"connectionId = {connectionId}");
            return false;
        }

        return true;
    }

    #endregion

    #region Nested Types

    /// <summary>
    /// Pairs a queued message with the timeout the send worker allows for its completion.
    /// </summary>
    private class PendingMessage
    {
        public byte[] Message { get; }

        public int MillisecondsTimeout { get; }

        public PendingMessage(byte[] message, int millisecondsTimeout)
        {
            Message = message;
            MillisecondsTimeout = millisecondsTimeout;
        }
    }

    #endregion
}
