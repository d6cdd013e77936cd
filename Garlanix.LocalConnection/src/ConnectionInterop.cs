/*
 * Wraps the native connection calls in Shim.Connection in the same style as the client wrapper.
 * Each method rejects an IntPtr.Zero handle, forwards the call, and logs any exception, returning
 * false. AsyncRead and AsyncWrite only start the operation: their true means the request was
 * handed over without throwing, and the outcome arrives later through the completion callback.
 * SetLogCallback is the only method here that returns a result from native code.
 */
using System;
using Garlanix.LocalConnection.Shim;

internal static class ConnectionInterop
{

  /// <summary>
  /// The completion callback is forwarded as given and is not checked for null here, unlike in
  /// SetLogCallback.
  /// </summary>
  public static bool AsyncRead(IntPtr connectionPtr, ReadCompletionDelegate readCompletionCallback)
  {
    try
    {
      if (IntPtr.Zero == connectionPtr)
      {
        TraceLog.TraceError("Connection not created");
        return false;
      }

      // Returning from this call does not mean data was read. Results reach
      // readCompletionCallback.
      Garlanix.LocalConnection.Shim.Connection.AsyncRead(connectionPtr, readCompletionCallback);

      return true;
    }
    catch (Exception ex)
    {
      TraceLog.TraceError(ex, "Exception while attempting async read");
    }

    return false;
  }

  /// <summary>
  /// The buffer and its byte count are passed to native code unchanged. bufferLength is not
  /// compared with buffer.Length here.
  /// </summary>
  public static bool AsyncWrite(IntPtr connectionPtr, byte[] buffer, uint bufferLength, WriteCompletionDelegate writeCompletionCallback)
  {
    try
    {
      if (IntPtr.Zero == connectionPtr)
      {
        TraceLog.TraceError("Connection not created");
        return false;
      }

      Garlanix.LocalConnection.Shim.Connection.AsyncWrite(connectionPtr, buffer, bufferLength, writeCompletionCallback);

      return true;
    }
    catch (Exception ex)
    {
      TraceLog.TraceError(ex, "Exception while attempting async write");
    }

    return false;
  }

  public static bool Close(IntPtr connectionPtr)
  {
    try
    {
      if (IntPtr.Zero == connectionPtr)
      {
        TraceLog.TraceError("Connection not created");
        return false;
      }

      // Close returns nothing, so true after it only means no exception was thrown.
      Garlanix.LocalConnection.Shim.Connection.Close(connectionPtr);

      TraceLog.TraceInfo("Close connection");

      return true;
    }
    catch (Exception ex)
    {
      TraceLog.TraceError(ex, "Exception while closing the connection");
    }

    return false;
  }

  public static bool SetLogCallback(IntPtr connectionPtr, LogMessageDelegate logMessageCallback)
  {
    bool retVal = false;

    try
    {
      if (IntPtr.Zero == connectionPtr)
      {
        TraceLog.TraceError("Connection not created");
        return retVal;
      }

      if (null == logMessageCallback)
      {
        TraceLog.TraceError("Invalid callback given");
        return retVal;
      }

      // The sink is added to the connection through AddLogSink, and that bool becomes the return
      // value.
      retVal = Garlanix.LocalConnection.Shim.Connection.AddLogSink(connectionPtr, logMessageCallback);
      TraceLog.TraceInfo($"AddLogSink for connection -> {retVal}");
    }
    catch (Exception ex)
    {
      TraceLog.TraceError(ex, "Exception while adding log sink to connection");
      retVal = false;
    }

    return retVal;
  }

}
