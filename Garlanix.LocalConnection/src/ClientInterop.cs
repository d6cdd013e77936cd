/*
 * Wraps the native client calls in Shim.Client so that callers get a bool instead of an exception.
 * Each method checks its inputs, forwards the call, traces the result, and turns any exception
 * into false. Create produces the IntPtr handle that every other method needs, and those methods
 * reject IntPtr.Zero before they touch native code. Create also refuses to go further unless
 * NativeLibraryLoader has loaded the core library.
 */
using System;
using Garlanix.LocalConnection.Shim;

internal static class ClientInterop
{
  public static bool Create(String hubName, Config config, out IntPtr client)
        {
            bool retVal = false;
            // Set to Zero first, so the early returns below leave the out value as Zero.
            client = IntPtr.Zero;

            try
            {
                // Null and "" are both rejected before any native work is done.
                if (String.IsNullOrEmpty(hubName))
                {
                    TraceLog.TraceError("The hub name is empty");
                    return retVal;
                }

                // Reading Instance starts the one-time lazy load on first use. If the load failed,
                // the native Create call is never attempted.
                if (!NativeLibraryLoader.Instance.IsLoaded)
                {
                    TraceLog.TraceError("Cannot load native library");
                    return retVal;
                }

                client = Garlanix.LocalConnection.Shim.Client.Create(hubName, config);

                TraceLog.TraceInfo($"Create Client {client}");

                // Success rests only on the handle. Any non-zero pointer counts as created, and
                // Zero is traced and returned as false.
                if (IntPtr.Zero != client)
                    retVal = true;
                else
                    TraceLog.TraceError("Failed to create client");
            }
            catch (Exception ex)
            {
                TraceLog.TraceError(ex, "Exception while creating client");
                retVal = false;
            }

            return retVal;
        }

  public static bool Start(IntPtr clientPtr, ConnectedDelegate connectedCallback)
  {
    try
    {
      // Zero is the "not created" value that Create leaves behind on failure.
      if (IntPtr.Zero == clientPtr)
      {
        TraceLog.TraceError("Client not created");
        return false;
      }

      if (null == connectedCallback)
      {
        TraceLog.TraceError("Invalid callback given");
        return false;
      }

      // The returned bool is passed back unchanged.
      bool success = Garlanix.LocalConnection.Shim.Client.Start(clientPtr, connectedCallback);

      TraceLog.TraceInfo($"Start Client -> {success}");

      return success;

    }
    catch(Exception ex)
    {
      TraceLog.TraceError(ex, "Exception while starting client");
      return false;
    }
  }

  /// <summary>
  /// Works like Start, but also needs a callback for failed connections. Both callbacks must be
  /// non-null, and the same error text is traced for either.
  /// </summary>
  public static bool StartEx(IntPtr clientPtr, ConnectedDelegate connectedCallback, Garlanix.LocalConnection.Shim.Client.FailedConnectionDelegate failedConnectionCallback)
  {
    try
    {
      if (IntPtr.Zero == clientPtr)
      {
        TraceLog.TraceError("Client not created");
        return false;
      }

      if (null == connectedCallback)
      {
        TraceLog.TraceError("Invalid callback given");
        return false;
      }

      if (null == failedConnectionCallback)
      {
        TraceLog.TraceError("Invalid callback given");
        return false;
      }

      bool retVal = Garlanix.LocalConnection.Shim.Client.StartEx(clientPtr, connectedCallback, failedConnectionCallback);

      TraceLog.TraceInfo($"StartEx Client -> {retVal}");

      return retVal;

    }
    catch (Exception ex)
    {
      TraceLog.TraceError(ex, "Exception while starting client");
      return false;
    }
  }

  public static bool Stop(IntPtr clientPtr)
  {
    try
    {
      if (IntPtr.Zero == clientPtr)
      {
        TraceLog.TraceError("Client not created");
        return false;
      }

      bool stopSuccess = Garlanix.LocalConnection.Shim.Client.Stop(clientPtr);

      TraceLog.TraceInfo($"Stop Client -> {stopSuccess}");

      return stopSuccess;

    }
    catch (Exception ex)
    {
      TraceLog.TraceError(ex, "Exception while stopping client");
      return false;
    }
  }

  /// <summary>
  /// Shim.Client.Dispose returns nothing, so true here only means the call did not throw. Any
  /// exception reaches the final return false.
  /// </summary>
  public static bool Dispose(IntPtr clientPtr)
  {
    try
    {
      if (IntPtr.Zero == clientPtr)
      {
        TraceLog.TraceError("Client not created");
        return false;
      }

      Garlanix.LocalConnection.Shim.Client.Dispose(clientPtr);

      TraceLog.TraceInfo("Dispose Client");

      return true;
    }
    catch (Exception ex)
    {
      TraceLog.TraceError(ex, "Exception while disposing client");
    }

    return false;
  }

  public static bool SetLogCallback(IntPtr clientPtr, LogMessageDelegate logCallback)
  {
    bool retVal = false;

    try
    {
      if (IntPtr.Zero == clientPtr)
      {
        TraceLog.TraceError("Client not created");
        return retVal;
      }

      if (null == logCallback)
      {
        TraceLog.TraceError("Invalid callback given");
        return retVal;
      }

      // The sink is added to the client through AddLogSink, and its bool result becomes this
      // method's result.
      retVal = Garlanix.LocalConnection.Shim.Client.AddLogSink(clientPtr, logCallback);
      TraceLog.TraceInfo($"AddLogSink Client -> {retVal}");
    }
    catch (Exception ex)
    {
      TraceLog.TraceError(ex, "Exception while adding log sink to client");
      retVal = false;
    }

    return retVal;
  }
}
