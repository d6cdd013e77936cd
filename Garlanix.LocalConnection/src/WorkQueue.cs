/// <summary>
/// Runs a handler on one long-running background task for each item put into a thread-safe queue.
/// Enqueue adds an item and sets a message signal. The loop drains the queue whenever that signal
/// fires and ends when the quit signal is set. Start launches the task, Stop drops pending items
/// and asks the task to quit, and Dispose stops it and releases both signals. Items are handled one
/// at a time in queue order.
/// </summary>
[global::System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Security", "CA2119:Seal methods that satisfy private interfaces", Justification = "<Pending>")]
internal sealed class WorkQueue<T> : global::System.IDisposable
{
    #region fields

    private readonly global::System.Action<T> requestHandler;
    private readonly global::System.Collections.Concurrent.ConcurrentQueue<T> requestQueue;
    /// <summary>
    /// Index 0 is the quit signal and index 1 the message signal. WaitAny reports the lowest
    /// signaled index, so quit wins when both are set.
    /// </summary>
    private readonly global::System.Threading.EventWaitHandle[] threadSignals;
    /// <summary>
    /// Null until Start. It is set back to null only when Stop sees the task end or its wait
    /// throws.
    /// </summary>
    private global::System.Threading.Tasks.Task readerTask;
    private bool disposed;

    #endregion fields

    #region constructors

    #region public

    [global::System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1062:ValidateArgumentsOfPublicMethods", MessageId = "0", Justification = "Validation performed in call")]
    [global::System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Reliability", "CA2000:DisposeObjectsBeforeLosingScope", Justification = "<Pending>")]
    public WorkQueue(global::System.Action<T> requestHandler)
    {
        this.requestQueue = new global::System.Collections.Concurrent.ConcurrentQueue<T>();

        // Checked here so that a missing handler fails at construction rather than later on the
        // worker thread.
        this.requestHandler = requestHandler ?? throw new global::System.ArgumentNullException(nameof(requestHandler));

        // Both signals are manual-reset, so each stays set until code resets it. Quit keeps the
        // loop exiting until the next Start, and a message signal set during a drain still wakes
        // the next wait.
        this.threadSignals = new[]
        {
            // Quit signal.
            new global::System.Threading.EventWaitHandle(false, global::System.Threading.EventResetMode.ManualReset),

            // Message signal.
            new global::System.Threading.EventWaitHandle(false, global::System.Threading.EventResetMode.ManualReset)
        };
    }

    /// <summary>
    /// Release any resources used by a WorkQueue instance.
    /// </summary>
    [global::System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1031:Do not catch general exception types", Justification = "<Pending>")]
    [global::System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Performance", "CA1806:DoNotIgnoreMethodResults", Justification = "<Pending> t")]
    [global::System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Reliability", "CA2000:DisposeObjectsBeforeLosingScope", Justification = "<Pending>")]
    public void Dispose()
    {
        // The flag makes a second Dispose a no-op. If the task outlives Stop, its next wait on the
        // released signals throws ObjectDisposedException, which ends the loop quietly.
        if (!this.disposed)
        {
            this.Stop();

            foreach (global::System.Threading.EventWaitHandle signal in this.threadSignals)
            {
                signal.Dispose();
            }

            this.disposed = true;
        }
    }

    /// <summary>
    /// Resets both signals, then starts a task only if none exists or the last one has finished. If
    /// a task from an earlier timed-out Stop is still running, clearing quit lets that same task go
    /// on serving. Items queued before Start are handled on the loop's first pass.
    /// </summary>
    public void Start()
    {
        // Reset quit signal.
        this.threadSignals[0].Reset();

        // Reset message signal.
        this.threadSignals[1].Reset();

        // Start only if not started.
        if (null == this.readerTask || this.readerTask.IsCompleted)
        {
            // Start new thread.
            this.readerTask = global::System.Threading.Tasks.Task.Factory.StartNew(
                this.Loop,
                cancellationToken: global::System.Threading.CancellationToken.None,
                creationOptions: global::System.Threading.Tasks.TaskCreationOptions.LongRunning,
                scheduler: global::System.Threading.Tasks.TaskScheduler.Default);
            this.readerTask.ConfigureAwait(continueOnCapturedContext: false);
        }
    }

    [global::System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1031:Do not catch general exception types", Justification = "<Pending>")]
    public void Stop()
    {
        if (this.readerTask != null)
        {
            try
            {
                // Pending items are dropped, not handled, before quit is requested.
                this.requestQueue.Clear();

                // Exit the thread and wait...
                this.threadSignals[0].Set();
                // Waits at most 100 ms. On timeout the task is kept, so a later Start will not
                // launch a second loop beside it.
                if (!this.readerTask.Wait(millisecondsTimeout: 100))
                {
                    // Not really nothing we can do about it...
                    TraceLogger.TraceError("Failed to stop GarlanixSharpConnection worker thread");
                }
                else
                {
                    this.readerTask = null;
                }
            }
            catch
            {
                // If the wait throws, for example because the task ended with an exception, the
                // task is dropped so that Start can create a new one.
                this.readerTask = null;
            }
        }
    }

    #endregion public

    #endregion constructors

    #region method

    #region public

    public void Enqueue(T obj)
    {
        this.requestQueue.Enqueue(obj);
        // Set after the enqueue, so when the loop wakes, the item is already there to dequeue.
        this.threadSignals[1].Set();
    }

    #endregion public

    #region private

    [global::System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1031:Do not catch general exception types", Justification = "<Pending>")]
    private void Loop()
    {
        try
        {
            // The message signal is reset before draining, so any item added after this point sets
            // it again and triggers another pass; no item is left waiting.
            do
            {
                // Reset processing signal.
                this.threadSignals[1].Reset();

                // Inner loop.
                while (true)
                {
                    // With a zero timeout this returns 0 only when quit is set. It returns 1 for a
                    // message, or WaitTimeout when nothing is set, and both of those go on to
                    // dequeue, so the queue is drained until empty even after the reset.
                    if (0 != global::System.Threading.WaitHandle.WaitAny(this.threadSignals, millisecondsTimeout: 0))
                    {
                        // Pull the next request from the queue (if any)
                        if (this.requestQueue.TryDequeue(out T obj))
                        {
                            try
                            {
                                this.requestHandler(obj);
                            }
                            catch (global::System.Exception ex)
                            {
                                // A failing item is traced and the next one is taken, so one bad
                                // item does not end the loop.
                                TraceLogger.TraceError(ex, "BriroVik EXCEPTION in worker thread");
                            }
                        }
                        else
                        {
                            // no more requests...
                            break;
                        }
                    }
                    else
                    {
                        // Stop here...
                        break;
                    }
                }
            }
            while (0 != global::System.Threading.WaitHandle.WaitAny(this.threadSignals)); // Wait for the next signal.
        }
        catch (global::System.ObjectDisposedException)
        {
            // Ignore...
        }
    }

    #endregion private

    #endregion method
}
