/*
 * Defines shared size and timeout constants, plus an abstract base for raw local-connection
 * endpoints. The base builds the Shim configuration, checks server names, gives each instance a
 * numbered id for tracing, and raises connect, disconnect and message events. Every event is
 * passed to InvokeAsync with the exclusive scheduler of this instance's
 * ConcurrentExclusiveSchedulerPair, so tasks queued on that scheduler run one at a time. The trace
 * helpers put the instance id in front of each message and forward it to TraceLog.
 */
using System;
using System.Collections.Concurrent;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using static System.Diagnostics.Debug;
using Shim = Garlanix.LocalConnection.Shim;

namespace Garlanix.LocalConnection;
public class BriroVik
{
    /// <summary>
    /// Evaluates to 8,388,305 bytes, which is 8 MiB less 303; GetConfig adds 64 to this for the
    /// buffer size.
    /// </summary>
    public const uint MaxMessageSize = 1024 * 1024 * 8 - 303;

    public const int DefaultConnectionTimeout = 5000;
    public const int DefaultDisconnectionTimeout = 1000;
    public const int DefaultSendMessageTimeout = 5000;
}

public abstract class BriroVikRawBase : IDisposable
{
    public string ServerName { get; protected set; }
    public string? InstanceId { get; private set; }

    public event EventHandler<BriroVikClientConnectedEventArgs>? ClientConnected;

    public event EventHandler<BriroVikClientDisconnectedEventArgs>? ClientDisconnected;

    public event EventHandler<BriroVikRawMessageReceivedEventArgs>? MessageReceived;

    /// <summary>
    /// Matches a whole name made of word characters, dashes and periods; in .NET, \w also accepts
    /// non-ASCII letters and digits.
    /// </summary>
    private static readonly Regex serverNameRegex = new(@"^[\w\-\.]+$", RegexOptions.Compiled);

    private const Shim.SecurityLevel securityLevel = Shim.SecurityLevel.High;
    private readonly ConcurrentExclusiveSchedulerPair schedulerPair = new();
    private readonly string prefix;
    /// <summary>
    /// Shared by all instances; Interlocked.Increment hands out 1, 2, 3 and so on, so no two
    /// instances get the same number even when created on different threads.
    /// </summary>
    private static int lastIndex = 0;
    /// <summary>
    /// ~0 is -1 and marks "no number yet"; the first SetInstanceId call replaces it, and later
    /// calls keep it.
    /// </summary>
    private int myIndex = ~0;

    protected BriroVikRawBase(string instanceIdPrefix)
    {
        prefix = instanceIdPrefix;
        // Gives InstanceId its value during construction so that trace lines are prefixed from the
        // start; ServerName is not yet set here.
        SetInstanceId(IntPtr.Zero);
    }

    /// <summary>
    /// Copies the parent's id string, but myIndex stays ~0, so a later SetInstanceId on this object
    /// draws a new number instead of reusing the parent's.
    /// </summary>
    protected BriroVikRawBase(BriroVikRawBase parent)
    {
        ServerName = parent.ServerName;
        InstanceId = parent.InstanceId;
        prefix = parent.prefix;
    }

    public abstract void Dispose();

    internal abstract void OnClientDisconnected(IntPtr connectionId);

    protected Shim.Config GetConfig(int connectionPollingInterval)
    {
        Shim.Config config = new()
        {
            connectionPollingInterval = (uint)connectionPollingInterval,
            securityLevel = (Shim.SecurityLevel)securityLevel,
            everyoneAccess = false,
            maximumBufferSize = BriroVik.MaxMessageSize + 64 // this is a little more than necessary
        };
        return config;
    }

    protected void RaiseClientConnectedEvent(IntPtr connectionId)
    {
        ClientConnected?.InvokeAsync(this, new BriroVikClientConnectedEventArgs(connectionId.ToString()), GetTaskScheduler());
    }

    protected void RaiseClientDisconnectedEvent(IntPtr connectionId)
    {
        ClientDisconnected?.InvokeAsync(this, new BriroVikClientDisconnectedEventArgs(connectionId.ToString()), GetTaskScheduler());
    }

    internal void RaiseMessageReceivedEvent(IntPtr connectionId, byte[] message)
    {
        MessageReceived?.InvokeAsync(this, new BriroVikRawMessageReceivedEventArgs(connectionId.ToString(), message), GetTaskScheduler());
    }

    protected TaskScheduler GetTaskScheduler()
    {
        return schedulerPair.ExclusiveScheduler;
    }

    /// <summary>
    /// Checks run in order and the first failure is traced and returns false: "" fails the empty
    /// check, "a b" fails the regex, and "-a.b" passes the regex but fails the dash check.
    /// </summary>
    protected bool IsValidServerName(string name)
    {
        if (string.IsNullOrWhiteSpace(name))
        {
            TraceError("Invalid server name: Must not be empty");
            return false;
        }
        if (name.Length > Shim.Limits.MaximumNameSize)
        {
            TraceError($"Invalid server name: Must not exceed maximum name size of {Shim.Limits.MaximumNameSize}");
            return false;
        }
        if (false == serverNameRegex.IsMatch(name))
        {
            TraceError("Invalid server name: Must contain only alphanumeric characters, underscores, periods, and dashes");
            return false;
        }
        if (name.StartsWith('-') || name.EndsWith('-'))
        {
            TraceError("Invalid server name: Must not begin or end with a dash");
            return false;
        }

        return true;
    }

    protected void SetInstanceId(IntPtr instanceId)
    {
        SetInstanceId(prefix, instanceId);
    }

    protected void SetInstanceId(string prefix, IntPtr instanceId)
    {
        // Only the number is fixed once; InstanceId is rebuilt on each call, so calling with a
        // different prefix changes the text but not the number.
        if (myIndex < 0)
            myIndex = Interlocked.Increment(ref lastIndex);

        // D4 pads to four digits, so prefix "srv" with number 7 gives "srv-0007"; numbers above
        // 9999 simply get wider.
        InstanceId = $"{prefix}-{myIndex:D4}";

        if (instanceId == IntPtr.Zero)
        {
            TraceInfo($"Cleared local ConnectionId");
            return;
        }

        TraceInfo($"Set local ConnectionId to {instanceId} for server {ServerName}");
    }

    private string FormatTrace(string message)
    {
        return $"[{InstanceId}] {message}";
    }

    protected void TraceVerbose(string message)
    {
        TraceLog.TraceVerbose(FormatTrace(message));
    }

    protected void TraceInfo(string message)
    {
        TraceLog.TraceInfo(FormatTrace(message));
    }

    protected void TraceWarning(string message)
    {
        TraceLog.TraceWarning(FormatTrace(message));
    }

    protected void TraceError(string message)
    {
        TraceLog.TraceError(FormatTrace(message));
    }

    protected void TraceError(Exception ex, string message)
    {
        TraceLog.TraceError(ex, FormatTrace(message));
    }

    protected void TraceError(Shim.ErrorCode errorCode, string message)
    {
        TraceLog.TraceError(FormatTrace($"{message} - Error Code: {(int)errorCode} ({errorCode})"));
    }

    /// <summary>
    /// Static, so it uses the prefix passed in rather than InstanceId and can be called with no
    /// instance.
    /// </summary>
    protected static void TraceError(string prefix, string message)
    {
        TraceLog.TraceError($"[{prefix}]: {message}");
    }

    protected static void Trace(string prefix, Shim.LogLevel level, string message)
    {
        message = $"[{prefix}]: {message}";
        switch (level)
        {
            case Shim.LogLevel.Error:
                TraceLog.TraceError(message);
                break;

            case Shim.LogLevel.Warning:
                TraceLog.TraceWarning(message);
                break;

            case Shim.LogLevel.Info:
                TraceLog.TraceInfo(message);
                break;

            // Levels other than Error, Warning and Info are not dropped; they are logged as
            // warnings with the unexpected level added.
            default:
                TraceLog.TraceWarning($"{message} (Got BriroVik Log event with unexpected LogLevel {level})");
                break;
        }
    }
} // class BriroVikRawBase
