using VellaTor.Core.Clipboard;

namespace VellaTor.Launcher.Cross.Services;

/// <summary>
/// Sends a clipboard bundle to chosen devices. Rich bundles travel as text: a marked base64 of
/// the bundle codec; a client event id carries a mark when the sender meant rich content.
/// </summary>
internal sealed partial class TargetedClipboardSendService
{
    // Text with this prefix is an encoded bundle, anything else is plain text.
    private const string RichBundlePrefix = "vellator-clipboard-bundle:v1:";
    // Appended to a client event id whose send started from rich content.
    private const string RichIntentSuffix = ".rich";

    private readonly Func<TargetedClipboardSendCommand, CancellationToken, Task<TargetedClipboardPublishResult>> _send;

    internal TargetedClipboardSendService(
        Func<TargetedClipboardSendCommand, CancellationToken, Task<TargetedClipboardPublishResult>> send)
        => _send = send;

    /// <summary>Marks the event id once; marking a marked id changes nothing.</summary>
    internal static string MarkRichIntent(string clientEventId)
        => HasRichIntent(clientEventId) ? clientEventId : clientEventId + RichIntentSuffix;

    internal static bool HasRichIntent(string? clientEventId)
        => clientEventId?.EndsWith(RichIntentSuffix, StringComparison.Ordinal) == true;

    internal static string EncodeRichBundle(ClipboardBundle bundle)
        => RichBundlePrefix + Convert.ToBase64String(ClipboardBundleCodec.Encode(bundle));

    /// <summary>
    /// False for plain text (no bundle mark). A marked value that does not decode throws
    /// <see cref="ClipboardBundleFormatException"/>.
    /// </summary>
    internal static bool TryDecodeBundle(string? text, out ClipboardBundle? bundle)
    {
        bundle = null;
        if (text is null || !text.StartsWith(RichBundlePrefix, StringComparison.Ordinal))
            return false;
        byte[] bytes;
        try { bytes = Convert.FromBase64String(text[RichBundlePrefix.Length..]); }
        catch (FormatException) { throw new ClipboardBundleFormatException("Clipboard bundle text is not base64."); }
        bundle = ClipboardBundleCodec.Decode(bytes);
        return true;
    }
}
