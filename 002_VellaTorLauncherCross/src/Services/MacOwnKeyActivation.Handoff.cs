using System.Diagnostics;
using System.Security.Cryptography;
using System.Text.Json;
using VellaTor.Core.StorageIdentity;

namespace VellaTor.Launcher.Cross.Services;

// The launcher's half of an activation: what it binds the helper to, the handoff it writes, and
// the rollback of a staged generation.
internal static partial class MacOwnKeyActivation
{
    /// <summary>Time a rollback may take, whatever budget the caller had left.</summary>
    private static readonly TimeSpan AbortBudget = TimeSpan.FromSeconds(30);

    /// <summary>The process by pid, start time (a reused pid never matches) and its executable.</summary>
    internal static MacCustodyProcessIdentity CaptureProcess(Process process) =>
        new(process.Id, process.StartTime.ToUniversalTime(), Environment.ProcessPath ?? string.Empty);

    /// <summary>Lower-case hex SHA-256 of the file's bytes; "absent" when there is no such file.</summary>
    internal static string FileDigest(string path)
    {
        if (!File.Exists(path)) return "absent";
        using var stream = File.OpenRead(path);
        return Convert.ToHexString(SHA256.HashData(stream)).ToLowerInvariant();
    }

    /// <summary>Writes the handoff into the profile's custody folder under the held lease.</summary>
    internal static void WriteHandoff(ProfileEpochGuard.ProfileEpochLease lease, MacCustodyActivationHandoff handoff)
    {
        var files = MacOwnKeyCustodyFiles.Open(lease.Profile)
            ?? throw new IOException("The custody folder cannot be opened.");
        if (!files.Write(MacCustodyActivationHandoff.Asset, JsonSerializer.Serialize(handoff)))
            throw new IOException("The activation handoff could not be written.");
    }

    /// <summary>
    /// Rolls a staged generation back on its own budget, so a cancelled caller cannot cut it short:
    /// the handoff naming it goes first, then its journal and state. Throws when any of it stays.
    /// </summary>
    internal static async Task AbortWithIndependentBudgetAsync(MacOwnKeyPreparedGeneration prepared)
    {
        using var budget = new CancellationTokenSource(AbortBudget);
        using var lease = await ProfileEpochGuard.AcquireAsync(prepared.Profile, budget.Token).ConfigureAwait(false);
        var files = MacOwnKeyCustodyFiles.Open(prepared.Profile)
            ?? throw new IOException("The custody folder cannot be opened.");
        var generationId = prepared.Journal.GenerationId;
        var handoff = files.Read(MacCustodyActivationHandoff.Asset);
        if (handoff.State == SecureStoreState.Found
            && NamesGeneration(handoff.Value!, json => MacOwnKeyCustody.Parse<MacCustodyActivationHandoff>(json).Prepared.Journal.GenerationId, generationId)
            && !files.Delete(MacCustodyActivationHandoff.Asset))
            throw new IOException("The activation handoff could not be removed.");
        var journal = files.Read(MacOwnKeyPreparedGeneration.JournalAsset);
        if (journal.State == SecureStoreState.Found
            && NamesGeneration(journal.Value!, json => MacOwnKeyCustody.Parse<MacOwnKeyGenerationJournal>(json).GenerationId, generationId)
            && !files.Delete(MacOwnKeyPreparedGeneration.JournalAsset))
            throw new IOException("The staged journal could not be removed.");
        if (!files.Delete(MacOwnKeyPreparedGeneration.StateAsset(generationId)))
            throw new IOException("The staged generation could not be removed.");
    }

    // A record that cannot be parsed is treated as naming the generation, so it is removed rather
    // than left for a helper to misread.
    private static bool NamesGeneration(string json, Func<string, string> generationOf, string generationId)
    {
        try
        {
            return string.Equals(generationOf(json), generationId, StringComparison.Ordinal);
        }
        catch (JsonException)
        {
            return true;
        }
    }
}
