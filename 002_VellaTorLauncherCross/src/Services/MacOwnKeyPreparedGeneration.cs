namespace VellaTor.Launcher.Cross.Services;

/// <summary>The journal of a staged generation: which generation follows which, for which device, and its state's digest.</summary>
internal sealed record MacOwnKeyGenerationJournal(
    string GenerationId,
    string PreviousGenerationId,
    string DeviceId,
    string StateSha256,
    DateTimeOffset StagedAtUtc);

/// <summary>An own-key generation staged in the profile's custody folder and not yet activated.</summary>
internal sealed record MacOwnKeyPreparedGeneration(string Profile, MacOwnKeyGenerationJournal Journal)
{
    /// <summary>The custody asset naming the generation that is staged now.</summary>
    internal const string JournalAsset = "mac-own-key-staged-journal";

    /// <summary>The custody asset holding a staged generation's state.</summary>
    internal static string StateAsset(string generationId) => "mac-own-key-staged-" + generationId;
}
