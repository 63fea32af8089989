using System.Text;

namespace VellaTor.Agent;

/// <summary>
/// Names that differ only in their Unicode normalization ("Cafe" + combining acute versus the
/// precomposed "Café") name the same file on macOS and to users everywhere. A remote rename between
/// such spellings is applied by respelling the file in place rather than as a move.
/// </summary>
internal static class CaseAliasRespelling
{
    /// <summary>Different spellings that are equal after NFC.</summary>
    public static bool AreNormalizationSpellings(string first, string second)
        => !string.Equals(first, second, StringComparison.Ordinal)
           && string.Equals(first.Normalize(NormalizationForm.FormC), second.Normalize(NormalizationForm.FormC), StringComparison.Ordinal);

    /// <summary>
    /// True when the destination spelling now stands on disk and the source spelling no longer
    /// does, i.e. the respelling was applied (compares the parent directory's actual entry names).
    /// </summary>
    public static Func<string, string, bool> HasAppliedNormalizationSpelling { get; } = (source, destination) =>
    {
        if (!AreNormalizationSpellings(Path.GetFileName(source), Path.GetFileName(destination))
            || Path.GetDirectoryName(destination) is not { } parent)
            return false;
        var names = Directory.EnumerateFileSystemEntries(parent).Select(Path.GetFileName).ToHashSet(StringComparer.Ordinal);
        return names.Contains(Path.GetFileName(destination)) && !names.Contains(Path.GetFileName(source));
    };

    /// <summary>
    /// Respells source to target (full paths in one directory). The move goes through a temporary
    /// name, so file systems that treat both spellings as one name still take the new spelling.
    /// </summary>
    public static void Apply(string source, string target, string root)
    {
        var relativeSource = Path.GetRelativePath(root, source);
        var relativeTarget = Path.GetRelativePath(root, target);
        if (relativeSource.StartsWith("..", StringComparison.Ordinal) || relativeTarget.StartsWith("..", StringComparison.Ordinal)
            || !string.Equals(Path.GetDirectoryName(source), Path.GetDirectoryName(target), StringComparison.Ordinal))
            throw new UnsafeInboundMutationPathException(relativeTarget);
        var temporary = Path.Combine(Path.GetDirectoryName(source)!, $".{Guid.NewGuid():N}.respell");
        File.Move(source, temporary);
        try
        {
            File.Move(temporary, target);
        }
        catch
        {
            File.Move(temporary, source);
            throw;
        }
    }
}
