using System.Text;
using VellaTor.Core.Sync;

namespace VellaTor.Agent;

/// <summary>
/// A name that differs from a tracked name only in its Unicode normalization form (NFC vs NFD) is
/// the same file renamed by a normalizing tool, not a new file.
/// </summary>
internal static class NormalizationAliasRename
{
    /// <summary>
    /// True when <paramref name="relativePath"/> is the untracked other spelling of a tracked path
    /// and that tracked spelling is held or gone from disk: the destination then waits to be adopted
    /// as the tracked file's rename instead of being uploaded as a second file. Without current
    /// authority nothing is decided, and the path waits as well.
    /// </summary>
    internal static bool AwaitsDestinationAdoption(
        string rootFolder,
        string relativePath,
        LocalStateStore stateStore,
        Func<string, AuthorizationQuarantineEntry?> getMutationQuarantine,
        Func<string, bool> isTracked,
        Func<bool>? hasCurrentAuthority)
    {
        var composed = relativePath.Normalize(NormalizationForm.FormC);
        var alias = string.Equals(relativePath, composed, StringComparison.Ordinal)
            ? relativePath.Normalize(NormalizationForm.FormD)
            : composed;
        if (string.Equals(alias, relativePath, StringComparison.Ordinal) || isTracked(relativePath) || !isTracked(alias))
            return false;
        if (hasCurrentAuthority?.Invoke() == false) return true;
        // Names are compared exactly: a pattern match may itself fold normalization forms.
        var aliasOnDisk = Path.Combine(rootFolder, alias.Replace('/', Path.DirectorySeparatorChar));
        var directory = Path.GetDirectoryName(aliasOnDisk)!;
        var aliasName = Path.GetFileName(aliasOnDisk);
        var aliasPresent = Directory.Exists(directory) && Directory.EnumerateFileSystemEntries(directory)
            .Any(entry => string.Equals(Path.GetFileName(entry), aliasName, StringComparison.Ordinal));
        var awaiting = getMutationQuarantine(alias) is not null || !aliasPresent;
        if (awaiting)
            Console.WriteLine($"[sync][RENAME] {LogValue.Escape(relativePath)} is the other normalization of tracked {LogValue.Escape(stateStore.Get(alias)?.RelativePath ?? alias)}; waiting to adopt it as a rename.");
        return awaiting;
    }
}
