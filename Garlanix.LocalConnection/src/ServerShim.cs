/// <summary>
/// Forwards each server operation to the native server API through a guard layer. Every method
/// checks its arguments, calls one native function, writes the outcome to the trace log and turns
/// any exception into a false return, so callers only ever see a bool. Create produces the handle
/// that every other method takes. The other methods check only that the handle is nonzero, so they
/// cannot tell a released handle from a live one, and the caller must stop using a handle once
/// Dispose has run. No state is kept here between calls; it all sits behind the native handle.
/// </summary>
internal static class ServerShim
{
    /// <summary>
    /// Refuses an empty name or a library the loader reports as not loaded before any native call.
    /// Returns true only when the native call hands back a nonzero handle.
    /// </summary>
    [global::System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Security", "CA2119:Seal methods that satisfy private interfaces", Justification = "<Pending>")]
    [global::System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1031:Do not catch general exception types", Justification = "<Pending>")]
    public static bool Create(string endpointName, Garlanix.LocalConnection.Shim.Config config, out global::System.IntPtr outHandle)
    {
        // Assigned first so that every early return leaves the caller holding Zero.
        outHandle = global::System.IntPtr.Zero;
        try
        {
            if (global::System.String.IsNullOrEmpty(endpointName))
            {
                global::TraceLogger.TraceError("BriroVik ERROR GarlanixLocalConnectionServer.Create: invalid argument");
                return false;
            }
            if (!global::NativeLibraryLoader.Instance.IsLoaded)
            {
                global::TraceLogger.TraceError("BriroVik ERROR GarlanixLocalConnectionServer.Create: library not loaded");
                return false;
            }

            // The native call reports failure with a zero handle rather than an exception. The
            // value is traced before it is checked, so both outcomes show in the log.
            outHandle = global::Garlanix.LocalConnection.Shim.Server.Create(endpointName, config);

            global::TraceLogger.TraceInfo($"BriroVik INFO GarlanixLocalConnectionServer.Create = {outHandle}");
            if (outHandle == global::System.IntPtr.Zero)
            {
                global::TraceLogger.TraceError("BriroVik ERROR GarlanixLocalConnectionServer.Create: invalid handle");
                return false;
            }
        }
        catch (global::System.Exception e)
        {
            global::TraceLogger.TraceError(e, "BriroVik EXCEPTION GarlanixLocalConnectionServer.Create");
            return false;
        }

        return true;
    }

    /// <summary>
    /// Starts the server on a handle from Create and passes the connect callback through as given.
    /// The result is the native bool, or false on a zero handle or an exception.
    /// </summary>
    [global::System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Security", "CA2119:Seal methods that satisfy private interfaces", Justification = "<Pending>")]
    [global::System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1031:Do not catch general exception types", Justification = "<Pending>")]
    public static bool Start(global::System.IntPtr handle, Garlanix.LocalConnection.Shim.ConnectedDelegate connectCb)
    {
        global::System.Boolean result;

        try
        {
            if (global::System.IntPtr.Zero == handle)
            {
                global::TraceLogger.TraceError("BriroVik ERROR GarlanixLocalConnectionServer.Start: invalid handle");
                return false;
            }
            result = global::Garlanix.LocalConnection.Shim.Server.Start(handle, connectCb);

            global::TraceLogger.TraceInfo($"BriroVik INFO GarlanixLocalConnectionServer.Start = {result}");
        }
        catch (global::System.Exception e)
        {
            global::TraceLogger.TraceError(e, "BriroVik EXCEPTION GarlanixLocalConnectionServer.Start");
            return false;
        }
        return result;
    }

    /// <summary>
    /// A false result can mean not listening, a zero handle or an exception; only the trace log
    /// tells these apart.
    /// </summary>
    [global::System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Security", "CA2119:Seal methods that satisfy private interfaces", Justification = "<Pending>")]
    [global::System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1031:Do not catch general exception types", Justification = "<Pending>")]
    public static bool IsListening(global::System.IntPtr handle)
    {
        global::System.Boolean result;

        try
        {
            if (global::System.IntPtr.Zero == handle)
            {
                global::TraceLogger.TraceError("BriroVik ERROR GarlanixLocalConnectionServer.Listening: invalid handle");
                return false;
            }
            result = global::Garlanix.LocalConnection.Shim.Server.IsListening(handle);

            global::TraceLogger.TraceInfo($"BriroVik INFO GarlanixLocalConnectionServer.Listening = {result}");
        }
        catch (global::System.Exception e)
        {
            global::TraceLogger.TraceError(e, "BriroVik EXCEPTION GarlanixLocalConnectionServer.Listening");
            return false;
        }
        return result;
    }

    /// <summary>
    /// Follows the same pattern: a zero handle, a native false and an exception all give false, and
    /// only the trace log distinguishes them.
    /// </summary>
    [global::System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Security", "CA2119:Seal methods that satisfy private interfaces", Justification = "<Pending>")]
    [global::System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1031:Do not catch general exception types", Justification = "<Pending>")]
    public static bool Stop(global::System.IntPtr handle)
    {
        global::System.Boolean result;

        try
        {
            if (global::System.IntPtr.Zero == handle)
            {
                global::TraceLogger.TraceError("BriroVik ERROR GarlanixLocalConnectionServer.Stop: invalid handle");
                return false;
            }
            result = global::Garlanix.LocalConnection.Shim.Server.Stop(handle);

            global::TraceLogger.TraceInfo($"BriroVik INFO GarlanixLocalConnectionServer.Stop = {result}");
        }
        catch (global::System.Exception e)
        {
            global::TraceLogger.TraceError(e, "BriroVik EXCEPTION GarlanixLocalConnectionServer.Stop");
            return false;
        }
        return result;
    }

    /// <summary>
    /// Returns true whenever the native dispose call completes without throwing, since that call
    /// gives no status of its own. The handle is passed by value, so the caller's copy is not
    /// cleared here.
    /// </summary>
    [global::System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Security", "CA2119:Seal methods that satisfy private interfaces", Justification = "<Pending>")]
    [global::System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1031:Do not catch general exception types", Justification = "<Pending>")]
    public static bool Dispose(global::System.IntPtr handle)
    {
        try
        {
            if (global::System.IntPtr.Zero == handle)
            {
                global::TraceLogger.TraceError("BriroVik ERROR GarlanixLocalConnectionServer.Dispose: invalid handle");
                return false;
            }
            global::Garlanix.LocalConnection.Shim.Server.Dispose(handle);

            global::TraceLogger.TraceInfo("BriroVik INFO GarlanixLocalConnectionServer.Dispose");
        }
        catch (global::System.Exception e)
        {
            global::TraceLogger.TraceError(e, "BriroVik EXCEPTION GarlanixLocalConnectionServer.Dispose");
            return false;
        }
        return true;
    }

    /// <summary>
    /// Unlike Start, this rejects a null delegate as well as a zero handle before registering it as
    /// a log sink.
    /// </summary>
    [global::System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Security", "CA2119:Seal methods that satisfy private interfaces", Justification = "<Pending>")]
    [global::System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1031:Do not catch general exception types", Justification = "<Pending>")]
    public static bool SetLogCallback(global::System.IntPtr handle, Garlanix.LocalConnection.Shim.LogMessageDelegate logCallback)
    {
        global::System.Boolean result;

        try
        {
            if (global::System.IntPtr.Zero == handle)
            {
                global::TraceLogger.TraceError("BriroVik ERROR GarlanixLocalConnectionServer.SetLogCallback: invalid handle");
                return false;
            }
            if (null == logCallback)
            {
                global::TraceLogger.TraceError("BriroVik ERROR GarlanixLocalConnectionServer.SetLogCallback: invalid argument");
                return false;
            }
            result = global::Garlanix.LocalConnection.Shim.Server.AddLogSink(handle, logCallback);

            global::TraceLogger.TraceInfo($"BriroVik INFO GarlanixLocalConnectionServer.AddLogSink = {result}");
        }
        catch (global::System.Exception e)
        {
            global::TraceLogger.TraceError(e, "BriroVik EXCEPTION GarlanixLocalConnectionServer.AddLogSink");
            return false;
        }
        return result;
    }
}
