namespace VellaTor.Launcher.Cross;

public partial class MainWindow
{
    /// <summary>Offer payload kinds folded into categories: clipboard content kinds become Clipboard.</summary>
    private static class PayloadCategory
    {
        public const string Clipboard = "clipboard";

        private static readonly HashSet<string> ClipboardKinds = new(StringComparer.OrdinalIgnoreCase)
        {
            "clipboard", "text", "rich_text", "image",
        };

        public static string Canonicalize(string kind) =>
            ClipboardKinds.Contains(kind.Trim()) ? Clipboard : kind.Trim().ToLowerInvariant();

        public static IReadOnlySet<string> CanonicalizeMany(IEnumerable<string> kinds) =>
            kinds.Where(kind => !string.IsNullOrWhiteSpace(kind)).Select(Canonicalize).ToHashSet(StringComparer.Ordinal);
    }
}
