using System.Threading;
using System.Threading.Tasks;

namespace VellaTor.Launcher.Cross.Services
{
    /// <summary>Press guard: only the newest of N overlapping presses may
    /// settle - an older press's transient label (Copying / Copied) can never
    /// outlive a newer press, and a failed copy never settles.
    /// Interlocked, not lock: both callers run on the UI thread, so the reads only
    /// buy the required memory barrier.</summary>
    internal sealed class CopyLabelGate
    {
        private long _latest;

        /// <summary>
        /// Each press gets the next number, starting at 1. A later Begin makes every earlier press
        /// stale.
        /// </summary>
        internal long Begin() => Interlocked.Increment(ref _latest);

        /// <summary>
        /// In CompleteAsync the &amp;&amp; short-circuits, so a failed copy returns false without
        /// this check.
        /// </summary>
        internal bool IsCurrent(long press) => Interlocked.Read(ref _latest) == press;

        /// <summary>Copy, then re-check newest-ness BEFORE any settle write. Any
        /// false makes the caller skip its success-side settle; exceptions are the
        /// caller's business.</summary>
        internal async Task<bool> CompleteAsync(long press, System.Func<Task<bool>> copy)
            => await copy() && IsCurrent(press);
    }
}
