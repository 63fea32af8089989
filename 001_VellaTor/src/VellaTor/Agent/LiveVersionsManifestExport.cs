/*
 * Runs the one-shot export. A command-line check selects it. Run then takes the folder lock using
 * the shared one-shot command settings, reads every local-state entry if the state database
 * exists, and writes the live versions manifest under the service root. Any exception after the
 * lock is taken goes to the lock handle's Fail, and its return value becomes the exit code.
 */
using VellaTor.Core.Diagnostics;
using VellaTor.Core.Sync;

namespace VellaTor.Agent;

/// <summary>
/// The <c>--export-live-versions-manifest</c> one-shot: rebuilds the live versions manifest from
/// the folder's local state, then returns.
/// </summary>
internal static class LiveVersionsManifestExport
{
    public const int ExitOk = 0;
    public const int ExitUsage = 64;
    public const int ExitNotBound = 66;
    public const int ExitIoError = 74;
    public const int ExitLeaseHeld = 75;

    private static readonly OneShotFolderCommand Command = new(
        InvalidFolderMessage: "[sync] Live versions export needs an existing --folder path.",
        NotBoundMessage: "[sync] Live versions export refused: this is not a synced Pelverel folder.",
        ResidentMessage: "[sync] Live versions export skipped: the folder agent is running and serves the lease itself.",
        FailureMessagePrefix: "[sync] Live versions export failed",
        FailureSummary: "Live versions manifest export failed",
        TelemetryDomain: "agent",
        TelemetryFingerprint: LiveVersionsManifest.WriteFailedFingerprint,
        ProcessFingerprint: "export");

    public static bool IsExportInvocation(string[] args)
        => args.Length > 0
           && args.Contains("--export-live-versions-manifest", StringComparer.Ordinal);

    public static int Run(string[] args, TextWriter output)
    {
        // TryAcquire produces its own exit code. A null handle means the lock was not taken, and
        // that code is returned unchanged.
        var locked = OneShotFolderLock.TryAcquire(args, output, Command, out var lockHandle);
        if (lockHandle is null)
        {
            return locked;
        }

        using (lockHandle)
        {
            try
            {
                var databasePath = Path.Combine(lockHandle.StateRoot, "local-state.db");
                // With no database file the entries stay empty, so the manifest is still written,
                // with an empty files array.
                IReadOnlyList<LocalStateEntry> entries = Array.Empty<LocalStateEntry>();
                if (File.Exists(databasePath))
                {
                    using var store = new LocalStateStore(databasePath);
                    entries = store.ListAll();
                }

                LiveVersionsManifest.Write(lockHandle.ServiceRoot, entries, DateTimeOffset.UtcNow);
                output.WriteLine("[sync] Live versions manifest exported.");
                // Waits up to three seconds for pending telemetry before the process exits and
                // returns success.
                Telemetry.Flush(timeoutMs: 3000);
                return ExitOk;
            }
            catch (Exception ex)
            {
                return lockHandle.Fail(output, ex);
            }
        }
    }

    /// <summary>Exists only to test the folder-busy classification.</summary>
    internal static bool IsSharingViolation(IOException ex)
        => OneShotFolderLock.IsSharingViolation(ex);
}
