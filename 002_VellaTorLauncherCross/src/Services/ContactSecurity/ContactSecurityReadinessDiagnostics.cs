/*
 * Tracks each contact-security readiness check in the current async flow and keeps the first
 * storage failure seen during it. On dispose it writes at most one diagnostic line, holding only
 * the phase, failure kind, SQLite codes, outcome and refusal fingerprint. Begin pushes an
 * Operation, ObserveStorageFailure routes failures to it, and Complete or Failed sets its outcome
 * before Dispose pops it and decides whether to log. A clean ready run writes nothing and resets
 * the refusal throttle. A repeated identical refusal in the same data directory is logged at most
 * once per interval, under a shared lock.
 */
using System.Globalization;
using VellaTor.Core.Transfers;
using VellaTor.Launcher.Cross.Diagnostics;

namespace VellaTor.Launcher.Cross.Services.ContactSecurity;

/// <summary>
/// Contact-security diagnostic observation without any material sink. The operation scope is
/// counterexample-only, while the steady-state refusal record is bounded. Content cannot cross
/// this boundary: only taxonomy fields survive at write time.
/// </summary>
internal static class ContactSecurityReadinessDiagnostics
{
    /// <summary>
    /// Holds the innermost operation for this async flow; a nested Begin keeps the outer one as its
    /// previous so Dispose can restore it.
    /// </summary>
    private static readonly AsyncLocal<Operation?> Current = new();
    private static readonly object SteadyRefusalGate = new();
    /// <summary>
    /// These three fields are shared by every operation and are read or written only under
    /// SteadyRefusalGate.
    /// </summary>
    private static string? _lastLogScope;
    private static string? _lastSteadyRefusal;
    private static DateTimeOffset _lastSteadyRefusalLoggedUtc;
    private static long _nextOperation;

    internal static readonly TimeSpan SteadyRefusalLogInterval = TimeSpan.FromSeconds(60);

    internal static Operation Begin()
    {
        // Interlocked.Increment gives each operation a distinct id, starting at 1, even when Begin
        // runs concurrently.
        var operation = new Operation(Current.Value, Interlocked.Increment(ref _nextOperation));
        Current.Value = operation;
        return operation;
    }

    /// <summary>
    /// If no operation is active in this flow, the failure is dropped.
    /// </summary>
    internal static void ObserveStorageFailure(ContactSecurityStoragePhase phase, Exception exception) =>
        Current.Value?.Observe(phase, exception);

    private static void ResetSteadyRefusalIfHealthy(string scope)
    {
        lock (SteadyRefusalGate)
        {
            // A refusal in another store must not suppress the first refusal after recovery here.
            if (!string.Equals(_lastLogScope, scope, StringComparison.Ordinal))
                return;
            // With the stored refusal cleared, the next refusal in this scope no longer matches
            // and is written at once.
            _lastSteadyRefusal = null;
            _lastSteadyRefusalLoggedUtc = default;
        }
    }

    /// <summary>
    /// Example: same scope and same fingerprint 30 s after the last write returns false; at 60 s or
    /// later, or with a different fingerprint or scope, it returns true and records this write.
    /// </summary>
    private static bool ShouldWriteSteadyRefusal(string scope, string refusal, DateTimeOffset nowUtc)
    {
        lock (SteadyRefusalGate)
        {
            if (string.Equals(_lastLogScope, scope, StringComparison.Ordinal)
                && string.Equals(_lastSteadyRefusal, refusal, StringComparison.Ordinal)
                && nowUtc - _lastSteadyRefusalLoggedUtc < SteadyRefusalLogInterval)
            {
                return false;
            }

            // The scope is stored too, so a refusal in another directory replaces the throttle
            // record.
            _lastLogScope = scope;
            _lastSteadyRefusal = refusal;
            _lastSteadyRefusalLoggedUtc = nowUtc;
            return true;
        }
    }

    internal sealed class Operation : IDisposable
    {
        private readonly Operation? _previous;
        private readonly long _id;
        private StorageFailure? _firstFailure;
        /// <summary>
        /// Stays "Incomplete" if neither Complete nor Failed runs before Dispose, and such an
        /// operation is always logged.
        /// </summary>
        private string _outcome;
        private string _refusal;
        private int _disposed;

        public Operation(Operation? previous, long id)
        {
            _previous = previous;
            _id = id;
            _outcome = "Incomplete";
            _refusal = "none";
        }

        internal void Observe(ContactSecurityStoragePhase phase, Exception exception)
        {
            // Observations that arrive after Dispose are ignored.
            if (Volatile.Read(ref _disposed) != 0)
                return;
            // Any phase outside Initialize..Quarantine is logged as None, so only known phase
            // values reach the log.
            phase = phase is >= ContactSecurityStoragePhase.Initialize
                and <= ContactSecurityStoragePhase.Quarantine
                ? phase
                : ContactSecurityStoragePhase.None;
            // Only the exception type and SQLite numeric codes are kept, never the message; every
            // unmatched exception type is classed as Io.
            var failure = exception switch
            {
                Microsoft.Data.Sqlite.SqliteException sqlite => new StorageFailure(
                    phase, "Sqlite", sqlite.SqliteErrorCode, sqlite.SqliteExtendedErrorCode),
                ContactSecurityStorageUnavailableException => new StorageFailure(
                    phase, "StorageGuard", null, null),
                UnauthorizedAccessException => new StorageFailure(phase, "Access", null, null),
                _ => new StorageFailure(phase, "Io", null, null),
            };
            // Only the first failure is kept; later or concurrent ones are discarded.
            Interlocked.CompareExchange(ref _firstFailure, failure, null);
        }

        internal void Complete(bool ready, string? errorCode)
        {
            _outcome = ready ? "Ready" : "Refused";
            _refusal = ready
                ? "none"
                : ManualTransferE2eRefusal.FingerprintCode(
                    ManualTransferE2eRefusal.FromLocalKeySetError(errorCode));
        }

        internal void Failed(Exception exception)
        {
            // Only a ManualTransferE2eException contributes a refusal fingerprint; other
            // exceptions log refusal=none.
            _outcome = exception is OperationCanceledException ? "Cancelled" : "Threw";
            _refusal = exception is ManualTransferE2eException operational
                ? ManualTransferE2eRefusal.FingerprintCode(operational.Code)
                : "none";
        }

        public void Dispose()
        {
            // Exchange makes Dispose run its body only once, even with concurrent calls.
            if (Interlocked.Exchange(ref _disposed, 1) != 0)
                return;
            // If operations are disposed out of order, Current is left as it is.
            if (ReferenceEquals(Current.Value, this))
                Current.Value = _previous;

            StorageFailure? failure = Volatile.Read(ref _firstFailure);
            // An unset variable gives an empty scope, which every such run shares.
            string scope = Environment.GetEnvironmentVariable("VELLATOR_APPDATA_DIR") ?? string.Empty;
            if (failure is null && _outcome == "Ready")
            {
                ResetSteadyRefusalIfHealthy(scope);
                return;
            }
            // Only refusals with no storage failure are throttled; failures and Threw, Cancelled
            // or Incomplete outcomes are always written.
            if (failure is null && _outcome == "Refused"
                && !ShouldWriteSteadyRefusal(scope, _refusal, DateTimeOffset.UtcNow))
            {
                return;
            }
            // "none" is written when there is no failure or when the failure carries no SQLite
            // codes.
            string primary = failure?.Primary?.ToString(CultureInfo.InvariantCulture) ?? "none";
            string extended = failure?.Extended?.ToString(CultureInfo.InvariantCulture) ?? "none";
            DiagLog.Write(FormattableString.Invariant(
                $"[CONTACT-SECURITY-DIAG] operation={_id} phase={failure?.Phase.ToString() ?? "None"} kind={failure?.Kind ?? "None"} sqlite-primary={primary} sqlite-extended={extended} readiness={_outcome} refusal={_refusal}"));
        }

        private sealed record StorageFailure(
            ContactSecurityStoragePhase Phase,
            string Kind,
            int? Primary,
            int? Extended);
    }
}

/// <summary>Defensive load snapshot. Dispose also on every non-ready status.</summary>
internal sealed record ContactKeySetLoadResult(
    ContactSecurityLoadStatus Status,
    VellaTor.Core.Crypto.ContactClipboardKeySet? KeySet,
    long Revision)
{
    /// <summary>
    /// Safe to call when KeySet is null.
    /// </summary>
    public void DisposeKeySet() => KeySet?.Dispose();
}

internal sealed record ContactTrustLoadResult(
    ContactSecurityLoadStatus Status,
    VellaTor.Core.Crypto.ContactTrustRecord? Record);

internal sealed record ContactJournalLoadResult(
    ContactSecurityLoadStatus Status,
    VellaTor.Core.Crypto.ContactClipboardApplyJournalEntry? Entry);
