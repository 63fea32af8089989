using VellaTor.Core.Localization;

namespace VellaTor.Launcher.Cross;

/// <summary>The user-facing name of a clipboard item's content type (MIME), as shown on transfer and offer rows.</summary>
internal static class ClipboardContentLabel
{
    internal static string For(string? contentType) => Loc.T(
        contentType?.Split(';')[0].Trim().ToLowerInvariant() switch
        {
            "image/png" => "Transfers_ClipboardFormat_Image",
            "text/html" or "text/rtf" or "application/rtf" => "Transfers_ClipboardFormat_Rich",
            _ => "Transfers_ClipboardFormat_Text",
        });
}
