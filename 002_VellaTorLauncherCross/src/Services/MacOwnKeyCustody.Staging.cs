using System.Text.Json;

namespace VellaTor.Launcher.Cross.Services;

// Staging a generation in the profile's custody folder, and the lease native-store operations hold.
internal static partial class MacOwnKeyCustody
{
    /// <summary>
    /// Writes <paramref name="state"/> and its journal into the custody folder under the held lease;
    /// nothing is active until the helper activates it. Throws when either cannot be written.
    /// </summary>
    internal static MacOwnKeyPreparedGeneration StageGeneration(
        ProfileEpochGuard.ProfileEpochLease lease,
        string deviceId,
        MacOwnKeyGenerationState state,
        CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var files = MacOwnKeyCustodyFiles.Open(lease.Profile)
            ?? throw new IOException("The custody folder cannot be opened.");
        var json = JsonSerializer.Serialize(state);
        var journal = new MacOwnKeyGenerationJournal(state.GenerationId, state.PreviousGenerationId, deviceId,
            MacOwnKeyActivation.Digest(json), DateTimeOffset.UtcNow);
        if (!files.Write(MacOwnKeyPreparedGeneration.StateAsset(state.GenerationId), json)
            || !files.Write(MacOwnKeyPreparedGeneration.JournalAsset, JsonSerializer.Serialize(journal)))
            throw new IOException("The generation could not be staged.");
        return new MacOwnKeyPreparedGeneration(lease.Profile, journal);
    }

    /// <summary>
    /// Holds the profile's epoch lease while a native-store operation runs, so custody cannot move
    /// under it; throws when this process no longer holds custody.
    /// </summary>
    internal static IDisposable AcquireCurrentProcessReadLease()
    {
        var lease = ProfileEpochGuard.AcquireAsync(LauncherRuntimeOptions.GetVellaTorPath(), CancellationToken.None)
            .GetAwaiter().GetResult();
        if (IsCurrentProcessCustody()) return lease;
        lease.Dispose();
        throw new SecureStoreException(SecureStoreState.Unavailable);
    }
}
