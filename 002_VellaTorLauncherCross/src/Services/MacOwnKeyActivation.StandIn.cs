using System.Diagnostics;
using System.Text.Json;

namespace VellaTor.Launcher.Cross.Services;

// Stand-in for the macOS activation helper process: this build has no helper, so the helper's
// checks run here and its "ready" answer is a record in the profile's custody folder. The staged
// generation is promoted once the parent that armed it has exited (see MacOwnKeyCustody.StandIn).
internal static partial class MacOwnKeyActivation
{
    /// <summary>How long an armed restart stays valid.</summary>
    private static readonly TimeSpan RestartLifetime = TimeSpan.FromMinutes(5);

    /// <summary>
    /// True once the handoff on disk is this one, unexpired, armed by this process with the same
    /// apphost, settings and session, and its staged generation is intact; the ready record is then
    /// written. Any mismatch or cancellation is false.
    /// </summary>
    internal static async Task<bool> StartHelperAndAwaitReadyAsync(MacCustodyActivationHandoff handoff, CancellationToken cancellationToken)
    {
        try
        {
            using var lease = await ProfileEpochGuard.AcquireAsync(handoff.Prepared.Profile, cancellationToken).ConfigureAwait(false);
            var files = MacOwnKeyCustodyFiles.Open(lease.Profile);
            if (files is null) return false;
            var written = files.Read(MacCustodyActivationHandoff.Asset);
            var journal = files.Read(MacOwnKeyPreparedGeneration.JournalAsset);
            var state = files.Read(MacOwnKeyPreparedGeneration.StateAsset(handoff.Prepared.Journal.GenerationId));
            if (written.State != SecureStoreState.Found || journal.State != SecureStoreState.Found || state.State != SecureStoreState.Found)
                return false;
            var profile = handoff.Prepared.Profile;
            var ready = MacOwnKeyCustody.Parse<MacCustodyActivationHandoff>(written.Value!).HandoffId == handoff.HandoffId
                && handoff.ExpiresAtUtc > DateTimeOffset.UtcNow
                && IsCurrentParent(handoff.Parent)
                && FileDigest(handoff.HelperPath) == handoff.HelperSha256
                && FileDigest(Path.Combine(profile, "launcher-settings.json")) == handoff.SettingsSha256
                && FileDigest(Path.Combine(profile, "account-session.json")) == handoff.SessionSha256
                && MacOwnKeyCustody.Parse<MacOwnKeyGenerationJournal>(journal.Value!).GenerationId == handoff.Prepared.Journal.GenerationId
                && Digest(state.Value!) == handoff.Prepared.Journal.StateSha256;
            cancellationToken.ThrowIfCancellationRequested();
            return ready && files.Write(MacCustodyPendingRestart.ReadyAsset, handoff.HandoffId.ToString("D"));
        }
        catch (Exception ex) when (ex is IOException or JsonException or OperationCanceledException or UnauthorizedAccessException)
        {
            return false;
        }
    }

    /// <summary>Arms a restart of this process in the profile; null when the apphost or custody folder is unavailable.</summary>
    internal static async Task<MacCustodyPendingRestart?> PrepareRestartAsync(string profile, CancellationToken cancellationToken)
    {
        var helperPath = Environment.ProcessPath;
        if (string.IsNullOrEmpty(helperPath)) return null;
        using var lease = await ProfileEpochGuard.AcquireAsync(profile, cancellationToken).ConfigureAwait(false);
        var files = MacOwnKeyCustodyFiles.Open(lease.Profile);
        if (files is null) return null;
        using var process = Process.GetCurrentProcess();
        var restart = new MacCustodyPendingRestart(Guid.NewGuid(), CaptureProcess(process), helperPath,
            FileDigest(helperPath), DateTimeOffset.UtcNow.Add(RestartLifetime));
        if (!files.Write(MacCustodyPendingRestart.Asset, JsonSerializer.Serialize(restart)))
            throw new IOException("The restart handoff could not be written.");
        return restart;
    }

    /// <summary>True once the armed restart on disk is this one, unexpired and armed by this process; the ready record is then written.</summary>
    internal static async Task<bool> StartRestartAndAwaitReadyAsync(MacCustodyPendingRestart restart, CancellationToken cancellationToken)
    {
        using var lease = await ProfileEpochGuard.AcquireAsync(LauncherRuntimeOptions.GetVellaTorPath(), cancellationToken).ConfigureAwait(false);
        var files = MacOwnKeyCustodyFiles.Open(lease.Profile);
        var written = files?.Read(MacCustodyPendingRestart.Asset);
        if (files is null || written?.State != SecureStoreState.Found) return false;
        var ready = MacOwnKeyCustody.Parse<MacCustodyPendingRestart>(written.Value.Value!).RestartId == restart.RestartId
            && restart.ExpiresAtUtc > DateTimeOffset.UtcNow
            && IsCurrentParent(restart.Parent)
            && FileDigest(restart.HelperPath) == restart.HelperSha256;
        return ready && files.Write(MacCustodyPendingRestart.ReadyAsset, restart.RestartId.ToString("D"));
    }

    /// <summary>The restart this process armed earlier, or null when none is on disk or another process armed it.</summary>
    internal static async Task<MacCustodyPendingRestart?> FindCurrentParentRestartAsync(string profile)
    {
        using var lease = await ProfileEpochGuard.AcquireAsync(profile, CancellationToken.None).ConfigureAwait(false);
        var files = MacOwnKeyCustodyFiles.Open(lease.Profile)
            ?? throw new IOException("The custody folder cannot be opened.");
        var written = files.Read(MacCustodyPendingRestart.Asset);
        if (written.State == SecureStoreState.NotFound) return null;
        if (written.State != SecureStoreState.Found) throw new IOException("The restart handoff cannot be read.");
        var restart = MacOwnKeyCustody.Parse<MacCustodyPendingRestart>(written.Value!);
        return IsCurrentParent(restart.Parent) ? restart : null;
    }

    /// <summary>Removes the armed restart and its ready record on its own budget; throws when either stays.</summary>
    internal static async Task AbortRestartWithIndependentBudgetAsync(MacCustodyPendingRestart restart)
    {
        using var budget = new CancellationTokenSource(AbortBudget);
        using var lease = await ProfileEpochGuard.AcquireAsync(LauncherRuntimeOptions.GetVellaTorPath(), budget.Token).ConfigureAwait(false);
        var files = MacOwnKeyCustodyFiles.Open(lease.Profile)
            ?? throw new IOException("The custody folder cannot be opened.");
        var written = files.Read(MacCustodyPendingRestart.Asset);
        if (written.State == SecureStoreState.Found
            && NamesGeneration(written.Value!, json => MacOwnKeyCustody.Parse<MacCustodyPendingRestart>(json).RestartId.ToString("D"), restart.RestartId.ToString("D"))
            && !files.Delete(MacCustodyPendingRestart.Asset))
            throw new IOException("The restart handoff could not be removed.");
        var ready = files.Read(MacCustodyPendingRestart.ReadyAsset);
        if (ready.State == SecureStoreState.Found && ready.Value == restart.RestartId.ToString("D")
            && !files.Delete(MacCustodyPendingRestart.ReadyAsset))
            throw new IOException("The restart ready record could not be removed.");
    }

    private static bool IsCurrentParent(VellaTor.Core.StorageIdentity.MacCustodyProcessIdentity parent)
    {
        using var process = Process.GetCurrentProcess();
        return CaptureProcess(process) == parent;
    }
}
