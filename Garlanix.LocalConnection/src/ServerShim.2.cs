/*
 * Wrappers around the native Server calls: each method rejects a zero handle (or, in Create, an
 * empty name or an unloaded native library), forwards to Server, logs the outcome and turns any
 * exception into a false return. The nint that Create produces is the value every other method
 * takes, so callers pass it on to Start, IsListening, Stop, SetLogCallback and Dispose.
 */
using System;
using Garlanix.LocalConnection.Shim;

internal static class ServerShim {
	public static bool Create(string name, Config config, out nint handle) {
		// Set first so the out value is zero on every early return and on an exception thrown
		// before Server.Create returns.
		handle = IntPtr.Zero;

		try {
			if (string.IsNullOrEmpty(name)) {
				TraceLog.TraceError("Create: no server name");
				return false;
			}
			if (!NativeLibraryLoader.Instance.IsLoaded) {
				TraceLog.TraceError("Create: native library not loaded");
				return false;
			}

			handle = Server.Create(name, config);
			TraceLog.TraceInfo($"Create: handle {handle}");

			// A zero handle from the native side counts as failure, so callers need only check the
			// bool.
			if (handle == IntPtr.Zero) {
				TraceLog.TraceError("Create: no handle returned");
				return false;
			}
			return true;
		}
		catch (Exception ex) {
			TraceLog.TraceError(ex, "Create failed");
		}

		return false;
	}

	public static bool Start(nint handle, ConnectedDelegate connected) {
		try {
			if (IntPtr.Zero == handle) {
				TraceLog.TraceError("Start: no handle");
				return false;
			}

			// The native result is returned unchanged; the guard and the catch also return false,
			// so a false does not say which step failed.
			bool result = Server.Start(handle, connected);
			TraceLog.TraceInfo($"Start: {result}");
			return result;
		}
		catch (Exception ex) {
			TraceLog.TraceError(ex, "Start failed");
		}

		return false;
	}

	public static bool IsListening(nint handle) {
		try {
			if (IntPtr.Zero == handle) {
				TraceLog.TraceError("IsListening: no handle");
				return false;
			}

			bool result = Server.IsListening(handle);
			TraceLog.TraceInfo($"IsListening: {result}");
			return result;
		}
		catch (Exception ex) {
			TraceLog.TraceError(ex, "IsListening failed");
		}

		return false;
	}

	public static bool Stop(nint handle) {
		try {
			if (IntPtr.Zero == handle) {
				TraceLog.TraceError("Stop: no handle");
				return false;
			}

			bool result = Server.Stop(handle);
			TraceLog.TraceInfo($"Stop: {result}");
			return result;
		}
		catch (Exception ex) {
			TraceLog.TraceError(ex, "Stop failed");
		}

		return false;
	}

	public static bool Dispose(nint handle) {
		try {
			if (IntPtr.Zero == handle) {
				TraceLog.TraceError("Dispose: no handle");
				return false;
			}

			// Server.Dispose gives no result, so true means only that the call returned without
			// throwing.
			Server.Dispose(handle);
			TraceLog.TraceInfo("Dispose: done");
			return true;
		}
		catch (Exception ex) {
			TraceLog.TraceError(ex, "Dispose failed");
		}

		return false;
	}

	public static bool SetLogCallback(nint handle, LogMessageDelegate callback) {
		try {
			if (IntPtr.Zero == handle) {
				TraceLog.TraceError("SetLogCallback: no handle");
				return false;
			}
			// A null callback is rejected here rather than handed to the native sink.
			if (callback == null) {
				TraceLog.TraceError("SetLogCallback: no callback");
				return false;
			}

			bool result = Server.AddLogSink(handle, callback);
			TraceLog.TraceInfo($"SetLogCallback: {result}");
			return result;
		}
		catch (Exception ex) {
			TraceLog.TraceError(ex, "SetLogCallback failed");
		}

		return false;
	}
}
