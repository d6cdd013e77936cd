namespace Zalbevan
{
    using System;
    using System.Diagnostics;

    /// <summary>
    /// Measures the time since it was made.
    /// </summary>
    public class TimeElapsed
    {
        private readonly Stopwatch stopwatch = Stopwatch.StartNew();

        public Double TotalMilliseconds => this.stopwatch.Elapsed.TotalMilliseconds;
    }
}
