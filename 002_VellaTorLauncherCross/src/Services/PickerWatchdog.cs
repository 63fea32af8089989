using System;
using System.Threading.Tasks;

namespace VellaTor.Launcher.Cross.Services;

/// <summary>
/// Defends the Send files/folder pickers against the native panel going home without an
/// answer - the "dedicated Space" hangs that left a flow unrecoverable until relaunch.
/// </summary>
/// <remarks>
/// Keep responses bounded and user-driven: after the timeout we unlock and remind once,
/// and a second native request is only issued while the first one is unanswered after
/// the user has been warned.
/// </remarks>
internal static class PickerWatchdog
{
    /// <summary>How long a picker may stay unanswered before we un-busy and re-prompt once.</summary>
    internal static TimeSpan AddFolderTimeout { get; set; } = TimeSpan.FromMinutes(2);

    /// <summary>
    /// How long an unanswered picker may stay silent before the observers are told once
    /// that the system dialog may have opened on another macOS Space. The visible lock
    /// still clears at <see cref="AddFolderTimeout"/>; this notice never recalls the panel.
    /// </summary>
    internal static TimeSpan NoAnswerNoticeAfter { get; set; } = TimeSpan.FromMinutes(15);

    /// <summary>
    /// May a new native picker be opened over the one we still count in flight?
    /// Only when no request is pending, the pending one has completed, or the user has
    /// already been warned about it.
    /// </summary>
    public static bool MayOpenAnotherPicker(Task? unanswered, bool alreadyWarned)
        => unanswered is null || unanswered.IsCompleted || alreadyWarned;

    /// <summary>
    /// Waits for <paramref name="pick"/> or for <paramref name="timeout"/>, whichever
    /// comes first, and tells the caller which one won.
    /// </summary>
    /// <remarks>
    /// On timeout the caller releases ITS modal lock and abandons THIS wait - it may
    /// never release the lock a second time on the pick's behalf. The abandoned pick
    /// task stays observed (an unanswered request can still complete whenever the OS
    /// surfaces the panel), so a late fault is never an orphaned unobserved task.
    /// <paramref name="delay"/> is the injectable clock the regression test drives.
    /// </remarks>
    public static async Task<(bool Answered, T? FilePaths)> WaitAsync<T>(
        Task<T?> pick,
        TimeSpan timeout,
        Func<TimeSpan, Task>? delay = null)
    {
        // An injected delay replaces Task.Delay, so a test can decide when the timeout fires
        // without real waiting.
        var delayed = (delay ?? Task.Delay)(timeout);
        // This resumes on the captured context rather than the thread pool.
        var winner = await Task.WhenAny(pick, delayed).ConfigureAwait(true);
        if (!ReferenceEquals(winner, pick))
        {
            // The panel may still answer later; observe a late fault so it cannot
            // surface as an unobserved task exception.
            _ = pick.ContinueWith(
                static t => _ = t.Exception,
                TaskContinuationOptions.OnlyOnFaulted);
            // A timed-out wait reports Answered false with default paths. The caller must not read
            // this as the user cancelling.
            return (false, default);
        }

        // Answered true can still carry null paths. Awaiting here rethrows the pick's own fault to
        // the caller.
        return (true, await pick.ConfigureAwait(true));
    }
}
