using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

/// <summary>
/// Runs the handler for each enqueued item on one long-running task.
/// </summary>
internal sealed class WorkQueue<T>(Action<T> handler) : IDisposable {

	private readonly Action<T> action = handler ?? throw new ArgumentNullException(nameof(handler));
	private readonly ConcurrentQueue<T> queue = new();                                      // Built-in interlocked Queue
	private readonly EventWaitHandle[] events = [
		new EventWaitHandle(false, EventResetMode.ManualReset),     // 0 = quit event
		new EventWaitHandle(false, EventResetMode.ManualReset)      // 1 = enqueue event

		// IMPORTANT: Check Loop() for ordering
	];
	private Task task;

	private bool disposed;                                              // General disposal flag

	public void Dispose(){
		if (!disposed){
			// Stop runs first so the loop leaves before its wait handles are disposed.
			Stop();

			foreach (var handle in events){
				handle.Dispose();
			}
			disposed = true;
		}
	}

	public void Start() {
		// Clears a quit signal left by Stop so the new loop does not exit at once.
		events[0].Reset();
		events[1].Reset();
	
		// A task that outlived Stop's timeout is still running, so no second loop starts.
		if (null == task || task.IsCompleted) {
			task = Task.Factory.StartNew(Loop, CancellationToken.None, TaskCreationOptions.LongRunning, TaskScheduler.Default);
	
			task.ConfigureAwait(false);
		}
	}

	public void Stop() {
		if (null != task){
			try{
				queue.Clear();
				events[0].Set();

				// The task should end now. If it doesn't within a certain
				// time, we do nothing..lest the process gets unloaded

				if (task.Wait(2000))
					task = null;
				else TraceLog.TraceError("Task unresponsive to quit event");
			}
			catch { task = null; }
		}
	}

	public void Enqueue(T item) {
		queue.Enqueue(item);
		events[1].Set();
	}

	private void Loop() {
		var handles = events;

		try {
			do {
				// Reset before draining, so an Enqueue during the drain sets it again and the
				// outer wait wakes.
				events[1].Reset();

				handles = events;
				// WaitAny returns the lowest signaled index, so quit wins over pending items. With
				// timeout 0 it returns WaitTimeout when nothing is set.
				while (0 != WaitHandle.WaitAny(handles, 0) && queue.TryDequeue(out var item)) {
					try{ action(item); }
					catch (Exception e){
						TraceLog.TraceError(e, "queue item");
					}
				}

				handles = events;
			} while (0 != WaitHandle.WaitAny(handles));
		}
		catch (ObjectDisposedException){}                              // Some events were disposed while waiting?
	}
}
