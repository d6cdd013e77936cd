/*
 * Defines an abstract disposable base whose derived types trace through the shared trace logger in
 * one format: a fixed tag, the per-type prefix from GetTracePrefix, then " :: " and the message.
 */
namespace Garlanix
{
    namespace LocalConnection
    {
        public abstract class BriroVikBase : global::System.IDisposable
        {
            #region methods

            #region public

            public abstract void Dispose();

            #endregion public

            #endregion methods

            #region constructors

            #region internal

            /// <summary>
            /// Internal, so only types in this assembly can derive from it.
            /// </summary>
            internal BriroVikBase()
            {
            }

            #endregion internal

            #endregion constructors

            #region methods

            #region protected

            /// <summary>
            /// The default wait, in milliseconds, of the derived classes' connect, disconnect and
            /// send calls.
            /// </summary>
            protected const int WaitForDefault = global::Garlanix.LocalConnection.BriroVik.DefaultConnectionTimeout;

            /// <summary>
            /// Logs only the exception's type name and message, not its stack trace. For example,
            /// "open" with an IOException saying "denied" becomes "open EXCEPTION IOException:
            /// denied" before the usual formatting.
            /// </summary>
            protected void TraceError(global::System.Exception ex, string message) =>
                TraceError($"{message} EXCEPTION {ex.GetType().Name}: {ex.Message}");

            protected void TraceError(string message) =>
                global::TraceLogger.TraceError(GetTraceText(message));

            protected void TraceWarning(string message) =>
                global::TraceLogger.TraceWarning(GetTraceText(message));

            protected void TraceInfo(string message) =>
                global::TraceLogger.TraceInfo(GetTraceText(message));

            protected void TraceVerbose(string message) =>
                global::TraceLogger.TraceVerbose(GetTraceText(message));

            private string GetTraceText(string message) =>
                $"BriroVik {GetTracePrefix()} :: {message}";

            /// <summary>
            /// Empty by default, which leaves nothing between the tag and " :: ". Override it to
            /// identify the instance in its traces.
            /// </summary>
            protected virtual string GetTracePrefix() => "";

            #endregion protected

            #endregion methods
        }
    }
}
