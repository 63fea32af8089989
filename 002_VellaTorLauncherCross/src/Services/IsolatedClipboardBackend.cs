using VellaTor.Launcher.Cross.Diagnostics;

namespace VellaTor.Launcher.Cross.Services;

/// <summary>
/// QA substitution of the OS clipboard — opt-in, by environment variable, never a release path.
///
/// With the variable unset this type does nothing: <see cref="IsEnabled"/> is false and every caller
/// keeps its real-clipboard behaviour.
///
/// Why this exists: two QA profiles on one machine share the one system clipboard, so whichever app
/// copied last destroyed what the other had prepared. Setting the variable gives each profile a private
/// clipboard file. A refused text write is likewise isolated: falling through to the real clipboard
/// would defeat the one reason the substitution exists.
/// </summary>
internal static partial class IsolatedClipboardBackend
{
    /// <summary>The QA opt-in: a writable directory. Unset = real clipboard.</summary>
    internal const string DirectoryVariable = "VELLATOR_CLIPBOARD_ISOLATION_DIR";

    /// <summary>
    /// Root rereads the environment on every access, so isolation follows the variable's current
    /// value and needs no restart.
    /// </summary>
    internal static bool IsEnabled => Root is not null;

    /// <summary>
    /// The isolated clipboard's text file, or <c>null</c> when isolation is off. The single
    /// derivation point: every reader and writer uses it, so there is no second path to diverge.
    /// </summary>
    internal static string? TextPath => Root is { } root ? Path.Combine(root, "clipboard-text.txt") : null;

    private static string? Root
    {
        get
        {
            var value = Environment.GetEnvironmentVariable(DirectoryVariable);
            // A blank or whitespace-only value leaves isolation off. Surrounding spaces are
            // trimmed from the directory.
            return string.IsNullOrWhiteSpace(value) ? null : value.Trim();
        }
    }

    // Writes the text and reads it back under the one lock, so the result describes this write.
    internal static ClipboardCopyVerificationResult
        TrySetTextVerified(string text, bool appWritten)
    {
        // The lock spans the write and the read-back, so another write through this lock cannot
        // land between them.
        lock (Gate)
        {
            if (!TrySetText(text, appWritten))
            {
                return ClipboardCopyVerificationResult.WriteFailed;
            }

            var observed = TryGetText();
            // A failed read-back is reported apart from a mismatch. Equality is ordinal, so a case
            // or whitespace change counts as Mismatched.
            return observed is null ? ClipboardCopyVerificationResult.ReadbackUnavailable :
                string.Equals(observed, text, StringComparison.Ordinal)
                    ? ClipboardCopyVerificationResult.Copied
                    : ClipboardCopyVerificationResult.Mismatched;
        }
    }

    private static readonly object Gate = new();
    private static string? _announcedRoot;
    private static string? _appWrittenText;

    private static void AnnounceOnce()
    {
        var root = Root;
        if (root is null)
        {
            return;
        }

        // The announcement repeats once for each distinct root. Switching to a new directory logs
        // again, while the same root stays quiet. The log call sits outside the lock.
        lock (Gate)
        {
            if (string.Equals(_announcedRoot, root, StringComparison.Ordinal))
            {
                return;
            }

            _announcedRoot = root;
        }

        // Loud on purpose: a QA profile that believes it uses the real clipboard while it does
        // not is exactly the cross-contamination trap this mode exists to end, in the other direction.
        DiagLog.Warn("CLIP", $"QA clipboard isolation is ACTIVE ({DirectoryVariable}={root}) — this profile's text clipboard is a private file, not the OS clipboard");
    }

    // Whether the text is what this app itself last wrote to the isolated clipboard.
    internal static bool IsAppWritten(string? text)
    {
        lock (Gate)
        {
            // Null never matches, even before anything has been written.
            return text is not null && string.Equals(_appWrittenText, text, StringComparison.Ordinal);
        }
    }
}
