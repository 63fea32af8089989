using System.Threading.Tasks;
using VellaTor.Launcher.Cross.Diagnostics;

namespace VellaTor.Launcher.Cross.Services;

/// <summary>
/// Sign-in waits for the critical part of follow-up work, then at most a budget for the rest;
/// what is still running after that continues in the background.
/// </summary>
internal static class SignInBoundedWait
{
    internal static readonly TimeSpan KeyMaintenanceBudget = TimeSpan.FromSeconds(10);

    /// <summary>
    /// Starts the work with a signal it completes when its critical part is done. The wait ends
    /// when the work ends, or the budget after the signal. A detached work's failure is logged,
    /// and onDetached (when given) hears the work name.
    /// </summary>
    internal static async Task AwaitCriticalThenBoundedAsync(
        Func<TaskCompletionSource, Task> work,
        TimeSpan budget,
        string workName,
        Action<string>? onDetached)
    {
        var criticalDone = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        var running = work(criticalDone);
        // A work that ends without signalling still ends the critical wait.
        await Task.WhenAny(criticalDone.Task, running).ConfigureAwait(true);
        if (running.IsCompleted)
        {
            await running.ConfigureAwait(true);
            return;
        }
        if (await Task.WhenAny(running, Task.Delay(budget)).ConfigureAwait(true) == running)
        {
            await running.ConfigureAwait(true);
            return;
        }
        DiagLog.Step("SIGN-IN", $"{workName} continues in the background after {budget.TotalSeconds:0} s");
        onDetached?.Invoke(workName);
        _ = running.ContinueWith(
            finished => DiagLog.Warn("SIGN-IN", $"{workName} failed in the background: {finished.Exception?.GetBaseException().GetType().Name}"),
            TaskContinuationOptions.OnlyOnFaulted);
    }
}
