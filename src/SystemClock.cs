using System;
using System.Diagnostics;

namespace ObvaRen.Data.Authorization
{
    /// <summary>
    /// Monotonic UTC clock: a wall-clock anchor plus <see cref="Stopwatch"/> elapsed time, so cache expiry
    /// and hint-budget windows cannot jump on a wall-clock step (NTP adjustment, operator change) — a step
    /// backwards could otherwise stretch a snapshot's validity past its intended bound.
    /// </summary>
    public sealed class SystemClock : IClock
    {
        /// <summary>
        /// One shared instance keeps a single anchor, so all default users agree on time.
        /// </summary>
        public static SystemClock Instance { get; } = new SystemClock();

        private readonly DateTime _anchorUtc = DateTime.UtcNow;
        private readonly Stopwatch _watch = Stopwatch.StartNew();

        /// <summary>
        /// Only the anchor comes from the wall clock; later readings advance by Stopwatch elapsed
        /// time and so never move backwards, but drift from wall time over the process lifetime.
        /// </summary>
        public DateTime UtcNow => _anchorUtc + _watch.Elapsed;
    }
}
