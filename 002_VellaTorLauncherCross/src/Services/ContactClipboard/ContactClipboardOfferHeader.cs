using VellaTor.Core.Clipboard;

namespace VellaTor.Launcher.Cross.Services.ContactClipboard;

/// <summary>Checks on the plain header fields of a contact clipboard offer.</summary>
internal static class ContactClipboardOfferHeader
{
    /// <summary>
    /// The bundle wire formats this build can open (<see cref="ClipboardBundle.Version"/>):
    /// 1 plain text, 2 rich text, 3 image/png.
    /// </summary>
    public static bool IsSupportedFormat(uint format) => format is >= 1 and <= 3;
}
