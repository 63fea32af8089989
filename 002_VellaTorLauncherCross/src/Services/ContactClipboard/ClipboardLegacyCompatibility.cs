using VellaTor.Core.Clipboard;

namespace VellaTor.Launcher.Cross.Services.ContactClipboard;

/// <summary>What receivers that only know the first bundle format can open.</summary>
internal static class ClipboardLegacyCompatibility
{
    /// <summary>Older receivers open plain text only (format 1); rich text and images they refuse.</summary>
    public static bool OlderReceiversRefuse(ClipboardBundle bundle) => bundle.Version > 1;
}
