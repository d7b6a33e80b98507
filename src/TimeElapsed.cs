namespace Zalbevan
{
    using System;
    using System.Diagnostics;

    /// <summary>The time since it was created.</summary>
    public class TimeElapsed
    {
        private readonly Stopwatch _stopwatch = Stopwatch.StartNew();

        public Double TotalMilliseconds => this._stopwatch.Elapsed.TotalMilliseconds;
    }
}
