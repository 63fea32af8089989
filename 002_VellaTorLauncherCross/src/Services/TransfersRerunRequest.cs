using System.Threading;

namespace VellaTor.Launcher.Cross.Services;

/// <summary>
/// Single pending-rerun slot for the transfers refresh pass.
///
/// Requests escalate TransfersOnly->AllSources and never downgrade, so a
/// pending transfers-only request arriving after the user clicked "Check for
/// updates" cannot turn that manual check into a transfers-only pass.
/// </summary>
internal sealed class TransfersRerunRequest
{
    internal const int None = 0;
    internal const int TransfersOnly = 1;
    internal const int AllSources = 2;

    private int _pending;

    internal int Peek() => Volatile.Read(ref _pending);

    internal void Request(int level)
    {
        while (true)
        {
            var current = Volatile.Read(ref _pending);
            if (current >= level) return;
            if (Interlocked.CompareExchange(ref _pending, level, current) == current) return;
        }
    }

    internal int Take() => Interlocked.Exchange(ref _pending, None);

    /// <summary>Release the gate FIRST, then read the slot; returns None when nothing is pending.</summary>
    internal int ReleaseAndTake(SemaphoreSlim gate)
    {
        gate.Release();
        return Take();
    }
}
