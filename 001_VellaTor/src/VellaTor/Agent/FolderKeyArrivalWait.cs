namespace VellaTor.Agent;

/// <summary>
/// Waits for an end-to-end folder key to arrive (the launcher hands it over in a file) instead of
/// sleeping the whole retry interval, so held downloads resume as soon as the key is there.
/// </summary>
internal sealed class FolderKeyArrivalWait
{
    public static readonly TimeSpan ProbeInterval = TimeSpan.FromSeconds(2);

    /// <summary>True as soon as keyArrived reports the key, false when maxWait passes first.</summary>
    public static async Task<bool> WaitAsync(
        Func<bool> keyArrived, TimeSpan maxWait, TimeSpan probeInterval, CancellationToken cancellationToken, TimeProvider? timeProvider = null)
    {
        var clock = timeProvider ?? TimeProvider.System;
        var deadline = clock.GetUtcNow() + maxWait;
        while (true)
        {
            if (keyArrived()) return true;
            var remaining = deadline - clock.GetUtcNow();
            if (remaining <= TimeSpan.Zero) return false;
            await Task.Delay(remaining < probeInterval ? remaining : probeInterval, clock, cancellationToken);
        }
    }
}
