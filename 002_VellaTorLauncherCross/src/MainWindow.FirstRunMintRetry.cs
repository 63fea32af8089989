using VellaTor.Launcher.Cross.Services;

namespace VellaTor.Launcher.Cross;

public partial class MainWindow
{
    private readonly FirstRunMintRetry _firstRunMintRetry = new();
    private readonly Func<int, FirstRunMintAttempt, TimeSpan> _firstRunMintDelay = FirstRunMintRetry.DefaultDelay;

    // The client-block episode a first-run refusal already lifted the wall for (passed by ref).
    private long _firstRunImmediateLiftEpisode = -1;

    /// <summary>How a first-run anonymous mint retry loop ended.</summary>
    private enum FirstRunMintRetryResult
    {
        Succeeded,
        Refused,
        Cancelled,
    }

    /// <summary>One first-run mint attempt: its outcome, the account when one was minted, and the relay's refusal details.</summary>
    private sealed record FirstRunMintAttempt(
        EmailAuthOutcome Outcome,
        EmailVerifyOutcome? Value,
        int? HttpStatus,
        TimeSpan? RetryAfter,
        string? ErrorCode,
        bool Shared);

    /// <summary>
    /// Retries the first-run anonymous mint in the background while the relay is unreachable or
    /// busy. One loop at a time; it ends on a minted account, a refusal, or <see cref="Cancel"/>.
    /// </summary>
    private sealed class FirstRunMintRetry
    {
        // After this many failed attempts the loop reports that it keeps failing (once).
        private const int PersistentAfterAttempts = 5;
        private static readonly TimeSpan MaxDelay = TimeSpan.FromSeconds(60);

        // Refusal codes the relay sends on purpose; anything else is logged as an error.
        private static readonly HashSet<string> ExpectedRefusalCodes = new(StringComparer.Ordinal)
        {
            "client_too_old", "anonymous_signup_disabled", "device_limit", "plan_device_limit", "existing_device",
        };

        private readonly object _gate = new();
        private CancellationTokenSource? _cts;

        public bool IsRunning
        {
            get { lock (_gate) return _cts is not null; }
        }

        public void Cancel()
        {
            lock (_gate) _cts?.Cancel();
        }

        internal static bool IsCapturedAsError(string? errorCode)
            => errorCode is null || !ExpectedRefusalCodes.Contains(errorCode);

        /// <summary>The relay's Retry-After when given, else 2, 4, 8 ... seconds, at most a minute.</summary>
        internal static TimeSpan DefaultDelay(int attempts, FirstRunMintAttempt last)
        {
            if (last.RetryAfter is { } retryAfter && retryAfter > TimeSpan.Zero)
                return retryAfter < MaxDelay ? retryAfter : MaxDelay;
            var seconds = Math.Pow(2, Math.Clamp(attempts, 1, 6));
            return TimeSpan.FromSeconds(Math.Min(seconds, MaxDelay.TotalSeconds));
        }

        /// <summary>Null when a loop is already running; otherwise the loop's end and its last attempt.</summary>
        public Task<(FirstRunMintRetryResult Result, FirstRunMintAttempt Final)>? TryStart(
            EmailVerifyDeviceInfo device,
            Func<EmailVerifyDeviceInfo, Task<FirstRunMintAttempt>> attempt,
            Func<int, FirstRunMintAttempt, TimeSpan> delay,
            Action<FirstRunMintAttempt, TimeSpan> onRetry,
            Action<int, FirstRunMintAttempt> onPersistent)
        {
            CancellationTokenSource cts;
            lock (_gate)
            {
                if (_cts is not null) return null;
                _cts = cts = new CancellationTokenSource();
            }
            return RunAsync(cts, device, attempt, delay, onRetry, onPersistent);
        }

        private async Task<(FirstRunMintRetryResult, FirstRunMintAttempt)> RunAsync(
            CancellationTokenSource cts,
            EmailVerifyDeviceInfo device,
            Func<EmailVerifyDeviceInfo, Task<FirstRunMintAttempt>> attempt,
            Func<int, FirstRunMintAttempt, TimeSpan> delay,
            Action<FirstRunMintAttempt, TimeSpan> onRetry,
            Action<int, FirstRunMintAttempt> onPersistent)
        {
            try
            {
                for (var attempts = 1; ; attempts++)
                {
                    var last = await attempt(device);
                    if (cts.IsCancellationRequested) return (FirstRunMintRetryResult.Cancelled, last);
                    if (last.Value is not null) return (FirstRunMintRetryResult.Succeeded, last);
                    if (!IsTransient(last)) return (FirstRunMintRetryResult.Refused, last);
                    var wait = delay(attempts, last);
                    onRetry(last, wait);
                    if (attempts == PersistentAfterAttempts) onPersistent(attempts, last);
                    try
                    {
                        await Task.Delay(wait, cts.Token);
                    }
                    catch (OperationCanceledException)
                    {
                        return (FirstRunMintRetryResult.Cancelled, last);
                    }
                }
            }
            finally
            {
                lock (_gate)
                {
                    if (ReferenceEquals(_cts, cts)) _cts = null;
                }
                cts.Dispose();
            }
        }

        // Unreachable, busy or failing relays are retried; an explicit refusal is not.
        private static bool IsTransient(FirstRunMintAttempt last)
        {
            if (last.ErrorCode is { } code && ExpectedRefusalCodes.Contains(code)) return false;
            if (last.HttpStatus is { } status)
                return status is 408 or 429 or >= 500;
            return last.Outcome is EmailAuthOutcome.Error or EmailAuthOutcome.ServerBusy or EmailAuthOutcome.ServerError
                or EmailAuthOutcome.ServerUnreachable or EmailAuthOutcome.TimedOut or EmailAuthOutcome.TooManyAttempts;
        }
    }
}
