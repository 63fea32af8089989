using System.Text.Json;
using VellaTor.Launcher.Cross.Diagnostics;

namespace VellaTor.Launcher.Cross.Services;

/// <summary>
/// Tracks crypto-key recovery attempts per folder per key version.
/// This prevents repeated automatic recovery requests when a folder
/// key is already past its due date and the notification loop runs
/// multiple times.
/// 
/// Because the tracker also drives a stuck-or-not state that
/// the lock UI consults, it persists
/// to <c>%APPDATA%\VellaTor\folder-key-recovery.json</c> with an
/// atomic write-then-rename. The state is keyed on
/// <c>(folderId, keyVersion)</c> and remembers the team public key
/// fingerprint: the moment the folder's team-public-key fingerprint
/// changes we treat the folder as fresh (terminal flag and attempt
/// counter are reset) so a future admin recovery is always honored.
/// On write failure the state is logged and kept in-memory for the
/// current process; the next successful save will replace the file.
/// </summary>
internal sealed class FolderKeyRecoveryTracker
{
    /// <summary>
    /// Minimum cooldown before retrying recovery for the same folder + key version.
    /// </summary>
    private static readonly TimeSpan RecoveryCooldown = TimeSpan.FromMinutes(10);

    /// <summary>
    /// Maximum attempts per folder + key version per fingerprint before
    /// the folder transitions to terminal failure. The per-folder state
    /// is reset the moment a changed fingerprint is observed, so a
    /// rotated admin key gets a fresh allowance automatically.
    /// </summary>
    internal const int MaxAttemptsPerGeneration = 3;

    /// <summary>
    /// Minimum interval between polls for any given folder + key version.
    /// </summary>
    private static readonly TimeSpan PollCooldown = TimeSpan.FromSeconds(30);

    /// <summary>
    /// Maximum number of times a single recovery request may be refunded
    /// (see <see cref="RefundRecoveryAttempt"/>). A recovery attempt that
    /// fails before anything reaches the team — a network/server error, not
    /// a verdict the admin acted on — is charged against a separate budget
    /// here rather than the real <see cref="MaxAttemptsPerGeneration"/>
    /// budget, so a flaky network cannot exhaust a genuine account request
    /// without ever consuming the cap on attempts that were actually sent.
    /// </summary>
    internal const int MaxConsecutiveRefunds = 5;

    /// <summary>
    /// JSON options used when persisting the tracker state.
    /// </summary>
    private static readonly JsonSerializerOptions ReadOptions = new() { PropertyNameCaseInsensitive = true };

    private static readonly JsonSerializerOptions WriteOptions = new() { WriteIndented = true };

    /// <summary>
    /// Keys compare ordinally, so folder ids that differ only in case are tracked separately.
    /// </summary>
    private readonly Dictionary<string, FolderRecoveryState> _byFolder = new(StringComparer.Ordinal);

    private readonly string _statePath;

    private sealed class FolderRecoveryState
    {
        internal int Attempts;
        internal bool Terminal;
        internal DateTimeOffset NextRecoveryUtc;
        internal DateTimeOffset NextPollUtc;
        internal bool Reported;
        internal int Refunds;
        /// <summary>
        /// Null fingerprints are stored as empty, so the comparisons elsewhere never see null.
        /// </summary>
        internal string Fingerprint = string.Empty;
    }

    /// <summary>
    /// Plain DTO used for the JSON round trip. Kept distinct from
    /// <see cref="FolderRecoveryState"/> so the in-memory state never
    /// becomes part of the file format by accident.
    /// </summary>
    private sealed record PersistedEntry(
        string Key,
        string Fingerprint,
        int Attempts,
        bool Terminal,
        bool Reported,
        DateTimeOffset NextRecoveryUtc,
        DateTimeOffset NextPollUtc,
        int Refunds = 0);

    /// <summary>
    /// Jitter factor source, clamped to [0, 1]. Internal so the test
    /// harness can pin the random source for deterministic backoff
    /// assertions without mocking <see cref="Random.Shared"/> globally.
    /// </summary>
    internal Func<double>? JitterFactor { get; set; }

    /// <summary>
    /// Creates a tracker backed by the user's
    /// <c>folder-key-recovery.json</c> (via
    /// <see cref="LauncherRuntimeOptions.GetVellaTorPath"/>). The path
    /// is resolved at construction time.
    /// </summary>
    public FolderKeyRecoveryTracker()
        : this(LauncherRuntimeOptions.GetVellaTorPath("folder-key-recovery.json"))
    {
    }

    /// <summary>
    /// Per-test friendly constructor: points the tracker at an
    /// explicit state-file location.
    /// </summary>
    internal FolderKeyRecoveryTracker(string statePath)
    {
        _statePath = statePath;
        // This loads synchronously, so constructing the tracker reads the file. A missing or
        // unreadable file leaves the map empty.
        Load();
    }

    /// <summary>
    /// Loads prior state from <see cref="_statePath"/>. All failures
    /// are swallowed so a corrupt file falls back to a fresh state
    /// rather than preventing the launcher from booting.
    /// </summary>
    private void Load()
    {
        if (string.IsNullOrWhiteSpace(_statePath) || !File.Exists(_statePath))
        {
            return;
        }

        try
        {
            var json = File.ReadAllText(_statePath);
            // A file holding JSON null yields null here, and the tracker starts empty. Property
            // names match regardless of case.
            var list = JsonSerializer.Deserialize<List<PersistedEntry>>(json, ReadOptions);
            if (list == null)
            {
                return;
            }

            foreach (var entry in list)
            {
                // Entries with a blank key are dropped. The public methods never write a blank
                // folder id.
                if (string.IsNullOrWhiteSpace(entry.Key))
                {
                    continue;
                }

                // If the file holds duplicate keys, the last one wins. An entry with no Refunds
                // property loads with 0 because of the record default.
                _byFolder[entry.Key] = new FolderRecoveryState
                {
                    Fingerprint = entry.Fingerprint ?? string.Empty,
                    Attempts = entry.Attempts,
                    Terminal = entry.Terminal,
                    Reported = entry.Reported,
                    NextRecoveryUtc = entry.NextRecoveryUtc,
                    NextPollUtc = entry.NextPollUtc,
                    Refunds = entry.Refunds,
                };
            }
        }
        catch (Exception ex)
        {
            // A corrupt or unreadable state file must not break bootstrap.
            // Log and start from a blank slate so the next recovery
            // request is attempted normally.
            DiagLog.Warn("E2E", $"folder-key recovery state could not be read ({ex.GetType().Name}); starting fresh");
        }
    }

    /// <summary>
    /// Persists the current state with a write-then-rename so a
    /// partial write can never leave the file truncated. Any
    /// exception is logged and swallowed: the tracker is
    /// advisory-only, so losing the file is strictly better than
    /// blocking the recovery request.
    /// </summary>
    private void Save()
    {
        if (string.IsNullOrWhiteSpace(_statePath))
        {
            return;
        }

        try
        {
            string? dir = Path.GetDirectoryName(_statePath);
            if (!string.IsNullOrWhiteSpace(dir))
            {
                Directory.CreateDirectory(dir);
            }

            // Every save rewrites the whole map. An entry removed in memory therefore disappears
            // from the file on the next successful save.
            var entries = _byFolder
                .Select(kv => new PersistedEntry(
                    kv.Key,
                    kv.Value.Fingerprint,
                    kv.Value.Attempts,
                    kv.Value.Terminal,
                    kv.Value.Reported,
                    kv.Value.NextRecoveryUtc,
                    kv.Value.NextPollUtc,
                    kv.Value.Refunds))
                .ToList();

            // The temp file sits beside the target, so the rename stays in one directory. The GUID
            // suffix stops overlapping saves from writing to the same temp file.
            string tmp = $"{_statePath}.{Guid.NewGuid():N}.tmp";
            try
            {
                File.WriteAllText(tmp, JsonSerializer.Serialize(entries, WriteOptions));
                File.Move(tmp, _statePath, overwrite: true);
            }
            catch
            {
                // The half-written temp file is removed before rethrowing, so the outer catch
                // still logs the failure. The existing state file is left as it was.
                try { File.Delete(tmp); } catch { }
                throw;
            }
        }
        catch (Exception ex)
        {
            DiagLog.Warn("E2E", $"folder-key recovery state could not be saved ({ex.GetType().Name}); the budget is process-scoped this run");
        }
    }

    /// <summary>
    /// Key value used for the per-folder state map. Kept distinct
    /// from the persistence schema so we can change the DTO without
    /// also shifting the in-memory key format.
    /// </summary>
    private static string Key(string folderId, int keyVersion) => $"{folderId}\u001F{keyVersion}";

    /// <summary>
    /// Gets or creates the state record for a folder, resetting
    /// every per-fingerprint field when the team public key
    /// fingerprint changes. This is how we honor an admin's recovery
    /// after a fingerprint rotation: the prior terminal verdict
    /// applied to a key we no longer have, so there is no reason to
    /// keep poisoning the poller.
    /// </summary>
    private FolderRecoveryState StateFor(string folderId, int keyVersion, string fingerprint)
    {
        // The 0x1F separator keeps pairs distinct. Without it, folder "a1" version 2 and folder
        // "a" version 12 would share the key "a12".
        string k = Key(folderId, keyVersion);
        if (!_byFolder.TryGetValue(k, out var state))
        {
            state = new FolderRecoveryState { Fingerprint = fingerprint ?? string.Empty };
            _byFolder[k] = state;
            return state;
        }

        // Fingerprints match case-insensitively, and null counts as empty. The reset leaves
        // NextRecoveryUtc and NextPollUtc alone, but with Attempts at 0 the next recovery attempt
        // is not held back by the recovery cooldown.
        if (!string.Equals(state.Fingerprint, fingerprint ?? string.Empty, StringComparison.OrdinalIgnoreCase))
        {
            // A new fingerprint is an admin rotation. The terminal and
            // attempt-budget bits only make sense against the old key,
            // so start fresh.
            state.Fingerprint = fingerprint ?? string.Empty;
            state.Attempts = 0;
            state.Terminal = false;
            state.Reported = false;
            // A fresh fingerprint gets a fresh refund budget too: this is a
            // genuinely new recovery generation, not another attempt against
            // the same key an admin has already had a chance to respond to.
            state.Refunds = 0;
        }

        return state;
    }

    /// <summary>
    /// Signals that a folder's crypto key is due/overdue and may need
    /// a recovery request. This does NOT mean the admin has approved a
    /// replacement key yet. Returns true only the first time a folder is
    /// reported for the current fingerprint.
    /// </summary>
    public bool ShouldReport(string folderId, int keyVersion, string currentPublicKeyFingerprint)
    {
        if (string.IsNullOrWhiteSpace(folderId))
        {
            return false;
        }

        var state = StateFor(folderId, keyVersion, currentPublicKeyFingerprint);
        if (state.Reported)
        {
            return false;
        }

        // Reported survives restarts through the file. Only a fingerprint change or Clear lets the
        // same folder and key version be reported again.
        state.Reported = true;
        Save();
        return true;
    }

    /// <summary>
    /// Removes tracker state for a folder once the matching key is live (or
    /// the folder is gone). Also lets the same key version be re-evaluated
    /// for a possible recovery later.
    /// </summary>
    public void Clear(string folderId, int keyVersion)
    {
        if (string.IsNullOrWhiteSpace(folderId))
        {
            return;
        }

        // The file is written only when an entry actually existed.
        if (_byFolder.Remove(Key(folderId, keyVersion)))
        {
            Save();
        }
    }

    /// <summary>
    /// Whether a crypto-key recovery request should be attempted for
    /// the current fingerprint of a folder's team public key.
    /// Returns false if we have already reached the attempt budget
    /// for this folder and fingerprint, or if we are still inside
    /// the cooldown window.
    /// </summary>
    public bool ShouldAttemptRecovery(string folderId, int keyVersion, string fingerprint, DateTimeOffset nowUtc)
    {
        if (string.IsNullOrWhiteSpace(folderId))
        {
            return false;
        }

        var state = StateFor(folderId, keyVersion, fingerprint);

        if (state.Terminal)
        {
            return false;
        }

        // The first attempt for a given fingerprint goes out at once;
        // later ones wait for the recovery cooldown so the admin's
        // request queue does not fill with duplicates.
        if (state.Attempts > 0 && nowUtc < state.NextRecoveryUtc)
        {
            return false;
        }

        state.Attempts++;
        // The attempt that reaches the cap is still sent, because the method returns true below.
        // With a cap of 3, three requests go out and the fourth is refused.
        if (state.Attempts >= MaxAttemptsPerGeneration)
        {
            state.Terminal = true;
        }

        double jitter = JitterFactor?.Invoke() ?? Random.Shared.NextDouble();
        // The cooldown is 10 minutes stretched by up to half again, so it falls between 10 and 15
        // minutes. For example, a jitter of 0.4 gives 10 × (1 + 0.2) = 12 minutes, and values
        // outside [0, 1] are clamped first.
        TimeSpan cooldown = TimeSpan.FromTicks(
            (long)(RecoveryCooldown.Ticks * (1.0 + 0.5 * Math.Clamp(jitter, 0.0, 1.0))));
        state.NextRecoveryUtc = nowUtc + cooldown;
        state.NextPollUtc = nowUtc + PollCooldown;
        Save();
        return true;
    }

    /// <summary>
    /// Whether the folder has reached the terminal failure state for
    /// the given key version.
    /// </summary>
    public bool IsRecoveryTerminal(string folderId, int keyVersion)
    {
        // Unlike the mutating methods, this accepts any folder id and never creates state.
        return _byFolder.TryGetValue(Key(folderId, keyVersion), out var state) && state.Terminal;
    }

    /// <summary>
    /// Read-only view of the recovery attempt counter for a folder.
    /// Returns 0 when the folder has no recorded attempts (or the
    /// entry has been cleared).
    /// </summary>
    public int AttemptCount(string folderId, int keyVersion)
    {
        if (!_byFolder.TryGetValue(Key(folderId, keyVersion), out var state))
        {
            return 0;
        }
        return state.Attempts;
    }

    /// <summary>
    /// Whether the poller should check for an admin approval right
    /// now. Returns true if we have no prior state or the fingerprint
    /// has changed; otherwise true only when the folder is not terminal
    /// and the poll cooldown has elapsed.
    /// </summary>
    public bool ShouldAttemptPoll(string folderId, int keyVersion, string currentPublicKeyFingerprint, DateTimeOffset nowUtc)
    {
        // No state is created or reset here, and nothing is saved. An unknown key or a different
        // fingerprint always allows a poll, whatever the stored NextPollUtc says.
        if (_byFolder.TryGetValue(Key(folderId, keyVersion), out var state)
            && string.Equals(state.Fingerprint, currentPublicKeyFingerprint ?? string.Empty, StringComparison.OrdinalIgnoreCase))
        {
            return !state.Terminal && nowUtc >= state.NextPollUtc;
        }

        return true;
    }

    /// <summary>
    /// Resets the refund counter for a folder after a successful fetch, so
    /// two network failures separated by a healthy poll are never treated
    /// as sharing one budget.
    /// </summary>
    public void ResetRefunds(string folderId, int keyVersion)
    {
        // The save is skipped when there is nothing to reset, so each healthy poll doesn't rewrite
        // the file.
        if (string.IsNullOrWhiteSpace(folderId)
            || !_byFolder.TryGetValue(Key(folderId, keyVersion), out var state)
            || state.Refunds == 0)
        {
            return;
        }

        state.Refunds = 0;
        Save();
    }

    /// <summary>
    /// Refunds one burned recovery attempt when the request failed before a
    /// team admin could possibly have seen or acted on it — a genuine network
    /// or server error, as opposed to a server verdict.  Without this, a
    /// failed send would still consume a real
    /// <see cref="MaxAttemptsPerGeneration"/> slot, so a few
    /// disconnected-internet ticks could exhaust the folder's budget and mark
    /// it terminal with no request ever reaching the team.
    /// <para>
    /// It only returns a unit when a network/server error path explicitly
    /// asks for it, capped at <see cref="MaxConsecutiveRefunds"/> consecutive
    /// refunds; once that cap is reached, further errors are not refunded.
    /// </para>
    /// <para>
    /// Returns <c>true</c> when a unit was returned, <c>false</c> when nothing
    /// was charged to return (or the fingerprint no longer matches, meaning a
    /// different key generation owns that state entry now).
    /// </para>
    /// </summary>
    public bool RefundRecoveryAttempt(string folderId, int keyVersion, string fingerprint, DateTimeOffset nowUtc)
    {
        if (string.IsNullOrWhiteSpace(folderId)
            || !_byFolder.TryGetValue(Key(folderId, keyVersion), out var state))
        {
            return false;
        }

        // This compares fingerprints directly instead of calling StateFor, so a refund never
        // creates or resets an entry. With a stale fingerprint the call changes nothing.
        if (!string.Equals(state.Fingerprint, fingerprint ?? string.Empty, StringComparison.OrdinalIgnoreCase)
            || state.Attempts <= 0)
        {
            return false;
        }

        // Refunds go back to zero only through ResetRefunds, a fingerprint change or Clear. Until
        // one of those happens, the sixth error in a row keeps the attempt it burned.
        if (state.Refunds >= MaxConsecutiveRefunds)
        {
            return false;
        }

        state.Refunds++;
        // For example, a folder at 3 attempts and terminal drops back to 2 and becomes open again.
        // Its next sent attempt brings it to 3 and marks it terminal again.
        state.Attempts--;
        // A refund means the burned attempt never reached anyone, so clear
        // the terminal flag instead of leaving a folder locked behind a
        // request no human ever saw.
        state.Terminal = false;
        // Each refund doubles the post-refund cooldown (per-folder + key
        // version), so a flapping connection cannot respin recovery
        // attempts faster than the normal cadence between retries.
        TimeSpan refundCooldown = TimeSpan.FromTicks(PollCooldown.Ticks << (state.Refunds - 1));
        // The doubling starts from the 30-second poll cooldown, not from the recovery cooldown.
        // Refunds 1 to 5 give 30 s, 60 s, 2 min, 4 min and 8 min, and this replaces the jittered
        // recovery time set by the attempt.
        state.NextRecoveryUtc = nowUtc + refundCooldown;
        state.NextPollUtc = nowUtc + refundCooldown;
        Save();
        return true;
    }

    /// <summary>
    /// Count of folders that have been reported as needing (or past the due
    /// date for) crypto-key recovery.
    /// </summary>
    public int StuckFolderCount => _byFolder.Count(kv => kv.Value.Reported);

    /// <summary>
    /// Count of folders that have reached the terminal failure state.
    /// </summary>
    public int TerminalFolderCount => _byFolder.Count(kv => kv.Value.Terminal);
}
