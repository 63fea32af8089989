using System.Text.Json;

namespace VellaTor.Launcher.Cross.Services;

// Staging a generation in the profile's custody folder, ahead of its activation.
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
}
