/// <summary>
/// Gathers stateless helpers used across the connection code: a null-or-empty array test, a rolling
/// hash over a byte slice, a case-insensitive ordinal string match, fire-and-forget raising of an
/// event on a chosen scheduler, and a full blocking garbage collection. Each works only on its
/// arguments.
/// </summary>
internal static class CoreExtensions
{
    #region methods

    #region public

    /// <summary>
    /// True for both a null array and a zero-length one.
    /// </summary>
    public static bool IsNullOrEmpty<T>(this T[] values) => null == values || 0 == values.Length;

    /// <summary>
    /// Hashes data[offset .. offset+count). It starts at 5381 and, for each byte, adds the byte and
    /// then multiplies by 33 through (h &lt;&lt; 5) + h. For example, count 0 gives 5381, and a
    /// single byte of value 1 gives (5381 + 1) * 33 = 177606. Invalid arguments are traced and give
    /// 0.
    /// </summary>
    [global::System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Security", "CA2119:Seal methods that satisfy private interfaces", Justification = "<Pending>")]
    public static ulong GetKnuthHash(this byte[] data, int offset, int count)
    {
        if (null == data || offset < 0 || count < 0 || offset + count > data.Length)
        {
            TraceLogger.TraceError($"BriroVik ERROR GarlanixSharpConnectionExtensions.GetKnuthHash: Invalid argument: data={(null == data ? "null" : "not null")}, offset={offset}, count={count}");
            return 0;
        }

        // Wrapping keeps the result defined for long inputs even if the build turns on overflow
        // checking.
        unchecked
        {
            ulong knuthHash = 5381;
            int index = offset;

            for (int i = 0; i < count; ++i)
            {
                knuthHash += data[index];
                knuthHash = (knuthHash << 5) + knuthHash;
                ++index;
            }

            return knuthHash;
        }
    }

    /// <summary>
    /// Two nulls count as equal. A null and any string, even an empty one, do not. "ABC" matches
    /// "abc".
    /// </summary>
    [global::System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Security", "CA2119:Seal methods that satisfy private interfaces", Justification = "<Pending>")]
    public static bool EqualsNoCase(this string s, string s2) =>
        s is null ? s2 is null : s.Equals(s2, global::System.StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Invokes the event asynchronously on the next available thread.
    /// </summary>
    /// <typeparam name="T">The event arguments type.</typeparam>
    /// <param name="handler">The handler.</param>
    /// <param name="sender">The event sender.</param>
    /// <param name="e">The <see cref="System.EventArgs"/> instance containing the event data.</param>
    [global::System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Security", "CA2119:Seal methods that satisfy private interfaces", Justification = "<Pending>")]
    [global::System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1031:Do not catch general exception types", Justification = "<Pending>")]
    [global::System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1068:CancellationToken parameters must come last", Justification = "<Pending>")]
    public static void InvokeAsync<T>(this global::System.EventHandler<T> handler, object sender, T e, global::System.Threading.Tasks.TaskScheduler taskScheduler)
        where T : global::System.EventArgs
    {
        // A null handler means there are no subscribers, so nothing is scheduled.
        if (null == handler)
        {
            return;
        }
        // Each subscriber gets its own task, so a slow or throwing handler neither delays nor
        // stops the others. Handlers run in no set order, and this method returns before any of
        // them has run.
        foreach (global::System.Delegate d in handler.GetInvocationList())
        {
            global::System.EventHandler<T> handlerCopy = d as global::System.EventHandler<T>;

            if (null == handlerCopy)
            {
                continue;
            }
            _ = global::System.Threading.Tasks.Task.Factory.StartNew(
                () =>
                {
                    try
                    {
                        handlerCopy(sender, e);
                    }
                    catch (global::System.Exception ex)
                    {
                        // Exceptions are traced and swallowed inside each task, so none reach the
                        // caller.
                        TraceLogger.TraceError(ex, "GarlanixSharpConnectionExtensions.InvokeAsync");
                    }
                },
                cancellationToken: global::System.Threading.CancellationToken.None,
                creationOptions: global::System.Threading.Tasks.TaskCreationOptions.DenyChildAttach,
                scheduler: taskScheduler);
        }
    }

    /// <summary>
    /// Collects, lets pending finalizers run, then forces a blocking collection of every
    /// generation, so objects released by those finalizers are reclaimed as well.
    /// </summary>
    public static void ForceGarbageCollection()
    {
        global::System.GC.Collect();
        global::System.GC.WaitForPendingFinalizers();
        global::System.GC.Collect(global::System.GC.MaxGeneration, global::System.GCCollectionMode.Forced, blocking: true);
    }

    #endregion public

    #endregion methods
}
