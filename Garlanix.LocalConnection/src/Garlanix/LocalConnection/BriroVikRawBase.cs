/*
 * Serves as the abstract base for local connection endpoints. Each instance takes a number from a
 * process-wide counter once and builds a label from a prefix, and that label wraps every instance
 * trace line. Event handlers get the exclusive scheduler of a ConcurrentExclusiveSchedulerPair
 * owned by the instance, and that scheduler runs its tasks one at a time. The static helpers tag
 * shim-layer messages and carry no instance label.
 */
using Garlanix.LocalConnection.Shim;
using System;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace Garlanix.LocalConnection
{
    public abstract class BriroVikRawBase : IDisposable
	{
		public event EventHandler<BriroVikClientConnectedEventArgs> ClientConnected;
		public event EventHandler<BriroVikClientDisconnectedEventArgs> ClientDisconnected;
		public event EventHandler<BriroVikRawMessageReceivedEventArgs> MessageReceived;

		public string ServerName { get; protected set; }

		public string InstanceId { get; private set; }

		/// <summary>
		/// Each instance owns its pair, so ordering holds only within one instance, and an object
		/// built by the copy constructor gets a new pair.
		/// </summary>
		private readonly ConcurrentExclusiveSchedulerPair mTaskSchedulers = new ConcurrentExclusiveSchedulerPair();
		/// <summary>
		/// A value of -1 means no number has been taken yet. After the first SetInstanceId the
		/// number is kept, so a relabel changes only the prefix.
		/// </summary>
		private int mInstanceIdCount = -1;
		private readonly string instanceIdPrefix;

		const SecurityLevel securityLevel = SecurityLevel.High;

		public abstract void Dispose();

		internal abstract void OnClientDisconnected(IntPtr connectionId);

		protected BriroVikRawBase(string instanceIdPrefix)
		{
			this.instanceIdPrefix = instanceIdPrefix;

			SetInstanceId(IntPtr.Zero);
		}

		/// <summary>
		/// This copies the parent's label text but leaves mInstanceIdCount at -1, so a later
		/// SetInstanceId on this object takes a new number.
		/// </summary>
		protected BriroVikRawBase(BriroVikRawBase parent)
		{
			ServerName = parent.ServerName;
			instanceIdPrefix = parent.instanceIdPrefix;
			InstanceId = parent.InstanceId;
		}
		protected Config GetConfig(int connectionPollingInterval)
		{
			return new Config { connectionPollingInterval = (uint)connectionPollingInterval, maximumBufferSize = BriroVik.MaxMessageSize, securityLevel = securityLevel, everyoneAccess = false };
		}
		protected void RaiseClientConnectedEvent(IntPtr connectionId)
		{
			// The event is read into a local first, so an unsubscribe on another thread between
			// the null check and the call cannot leave a null delegate.
			EventHandler<BriroVikClientConnectedEventArgs> eventHandler = ClientConnected;
			if (eventHandler != null)
				eventHandler.InvokeAsync(this, new(connectionId.ToString()), GetTaskScheduler());
		}

		protected void RaiseClientDisconnectedEvent(IntPtr connectionId)
		{
			EventHandler<BriroVikClientDisconnectedEventArgs> eventHandler = ClientDisconnected;
			if (eventHandler != null)
				eventHandler.InvokeAsync(this, new(connectionId.ToString()), GetTaskScheduler());
		}

		internal void RaiseMessageReceivedEvent(IntPtr connectionId, byte[] message)
		{
			EventHandler<BriroVikRawMessageReceivedEventArgs> eventHandler = MessageReceived;
			if (eventHandler != null)
				eventHandler.InvokeAsync(this, new(connectionId.ToString(), message), GetTaskScheduler());
		}

		protected TaskScheduler GetTaskScheduler()
		{
			return mTaskSchedulers.ExclusiveScheduler;
		}

		/// <summary>
		/// The checks run in order, and the first failure is traced and returns false. An empty
		/// name never reaches the regex, whose * would accept it.
		/// </summary>
		protected bool IsValidServerName(string name)
		{
			if (string.IsNullOrWhiteSpace(name))
			{
				TraceError("Server name is null, empty, or whitespace");
				return false;
			}
			if (name.Length > MaxServerNameNumChars)
			{
				TraceError($"Server name is too long (> {MaxServerNameNumChars} characters)");
				return false;
			}
			if (!serverNameRegex.IsMatch(name))
			{
				TraceError("Server name has invalid characters");
				return false;
			}
			// The regex allows backslashes anywhere, so "a\b" passes but "\a" and "a\" fail here.
			if (name.StartsWith("\\") || name.EndsWith("\\"))
			{
				TraceError("Server name cannot start or end with backslash");
				return false;
			}
			return true;
		}

		protected void SetInstanceId(IntPtr instanceId)
		{
			SetInstanceId(instanceIdPrefix, instanceId);
		}

		protected void SetInstanceId(string prefix, IntPtr instanceId)
		{
			// Interlocked.Increment stops two instances built at the same time from sharing a
			// number. The first instance in the process gets 1.
			if (mInstanceIdCount < 0)
				mInstanceIdCount = Interlocked.Increment(ref sInstanceIdCount);

			// With prefix "Srv" and number 7 this gives "[Srv] #007", and FormatTrace wraps that
			// again as "[[Srv] #007] text". Numbers past 999 print all their digits.
			this.InstanceId = $"[{prefix}] #{mInstanceIdCount:D3}";

			if (IntPtr.Zero != instanceId)
				TraceInfo($"Wrapping native handle 0x{instanceId:X} for \"{ServerName}\"");
			else
				TraceInfo("No underlying native handle yet");
		}
		string FormatTrace(string message)
		{
			return $"[{InstanceId}] {message}";
		}
		protected void TraceVerbose(string message)
		{
			TraceLogger.TraceVerbose(FormatTrace(message));
		}

		protected void TraceInfo(string message)
		{
			TraceLogger.TraceInfo(FormatTrace(message));
		}

		protected void TraceWarning(string message)
		{
			TraceLogger.TraceWarning(FormatTrace(message));
		}

		protected void TraceError(string message)
		{
			TraceLogger.TraceError(FormatTrace(message));
		}
		protected void TraceError(Exception ex, string message)
		{
			TraceLogger.TraceError(ex, FormatTrace(message));
		}
		protected void TraceError(ErrorCode errorCode, string message)
		{
			// The code is written as its ushort value and also as its enum name.
			TraceLogger.TraceError(FormatTrace($"{message} Code: {(ushort)errorCode} ({errorCode})"));
		}

		/// <summary>
		/// Lines are tagged [ShimHub] plus the caller's prefix, and carry no instance label.
		/// </summary>
		static protected void TraceError(string prefix, string message)
		{
			TraceLogger.TraceError("[ShimHub] [" + prefix + "] " + message); 
		}

		protected static void Trace(string prefix, LogLevel level, string message)
		{
			message = "[Shim] [" + prefix + "] " + message;
			// Unknown and unmapped levels fall through to a warning that names the level, so no
			// message is dropped.
			switch (level)
			{
				case LogLevel.Error:
					TraceLogger.TraceError(message);
					break;
				case LogLevel.Warning:
					TraceLogger.TraceWarning(message);
					break;
				case LogLevel.Info:
					TraceLogger.TraceInfo(message);
					break;
				case LogLevel.Unknown:
				default:
					TraceLogger.TraceWarning($"{message} [Unknown Log Level = {level}]");
					break;
			}
		}

		const int MaxServerNameNumChars = 128;
		/// <summary>
		/// Allows letters, digits, backslash, underscore, space and hyphen.
		/// </summary>
		static readonly Regex serverNameRegex = new(@"^[A-Za-z0-9\\_ -]*$", RegexOptions.Compiled);
		private static int sInstanceIdCount = 0;
	}
}
