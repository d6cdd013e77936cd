/*
 * Abstract disposable base whose protected helpers send messages to TraceLog at four levels, each
 * wrapped as "[prefix]:message" with the prefix from an overridable hook.
 */
using System;

namespace Garlanix.LocalConnection {
	public abstract class BriroVikBase : IDisposable {
		public abstract void Dispose();															// Ensure disconnected & resources disposed

		internal BriroVikBase() { }														// Assembly-local constructor

		/// <summary>
		/// Adds the exception type name and message, then takes the prefixed error path.
		/// </summary>
		protected void TraceError(Exception ex, string message) => TraceError($"{message}: ({ex.GetType().Name}): {ex.Message}");
		protected void TraceError(string message) => TraceLog.TraceError(GetTraceText(message));
		protected void TraceWarning(string message) => TraceLog.TraceWarning(GetTraceText(message));
		protected void TraceInfo(string message) => TraceLog.TraceInfo(GetTraceText(message));
		protected void TraceVerbose(string message) => TraceLog.TraceVerbose(GetTraceText(message));
		private string GetTraceText(string text) => $"[{GetTracePrefix()}]:{text}";
		/// <summary>
		/// Empty by default, so messages come out as "[]:text" unless a subclass overrides this.
		/// </summary>
		protected virtual string GetTracePrefix() => "";		
	}
}
