/*
 * Small shared helpers: array null-or-empty checks, string equality that ignores case and treats
 * two nulls as equal, a seeded multiply-add hash over a byte range, event raising where each
 * subscriber runs as its own task, and a forced full garbage collection.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

internal static class CoreExtensions {
	public static bool IsNullOrEmpty<T>(this T[] array) => null == array || array.Length == 0;                                           // Catches null and Length == 0

	public static ulong GetKnuthHash(this byte[] bytes, int start, int count) {  
		// A null array or an out-of-range span is logged and yields 0.
		if (bytes == null || start < 0 || count < 0 || (start + count) > bytes.Length) {
			TraceLog.TraceError($"(GetKnuthHash) bytes/start/count(): {(bytes == null ? "null" : "good")}/{start}/{count}");
			return 0;
		}

		// With count 0 the loop never runs and this seed is returned unchanged.
		ulong hash = 0xcbf29ce484222325;		// 14695981039346656037ul
		for (int i = start, j = 0; j < count; i++, j++) {
			hash += bytes[i];
			hash *= 1099511628211;
		}

		return hash;
	}

	public static bool EqualsNoCase(this string @this, string other) {
		if (null == @this) return null == other;																	// @this == null, other == null
		if (null == other) return false;																			// @this != null, other == null
		return @this.Equals(other, StringComparison.InvariantCultureIgnoreCase);									// @this != null, other != null
	}

	public static void InvokeAsync<T>(this EventHandler<T> handler, object sender, T args, TaskScheduler scheduler) where T : EventArgs {
		var handlers = handler;																							// second reference ensures no null handler
		if (null == handlers) return;
		var subscribers = handlers.GetInvocationList();
		for (int i = 0; i < subscribers.Length; i++) {
			var entry = subscribers[i];
			var subscriber = entry as EventHandler<T>;
			if (null == subscriber) continue;

			// Each subscriber gets its own task on the given scheduler, so one that throws or
			// blocks does not hold up the rest; exceptions are only logged and the caller does not
			// wait.
			Task.Factory.StartNew(() => {
				try { subscriber(sender, args); }
				catch (Exception ex) { TraceLog.TraceError(ex, "EventHandler throw"); }
			}, CancellationToken.None, TaskCreationOptions.DenyChildAttach, scheduler);
		}
	}

	public static void ForceGarbageCollection() {
		GC.Collect();                               
		GC.WaitForPendingFinalizers();
		// This second, blocking forced collection reclaims objects whose finalizers ran during the
		// wait.
		GC.Collect(GC.MaxGeneration, GCCollectionMode.Forced, true);
	}
}
