using VellaTor.Core.Clipboard;

namespace VellaTor.Launcher.Cross.Services;

/// <summary>Which representation of a local copy is shared.</summary>
internal enum ClipboardSnapshotChoice
{
    Text,
    RichText,
    Image,
}

/// <summary>The decisions of clipboard sharing that depend on nothing but their inputs.</summary>
internal static class ClipboardSharingPolicy
{
    /// <summary>What the local "share this device's clipboard" switch does with the server's value for this device.</summary>
    internal enum SelfReconcileAction
    {
        None,
        AdoptEnableLocal,
        AdoptDisableLocal,
        ReassertLocalToServer,
    }

    /// <summary>What the local clipboard held when sharing was turned on; changes against it are new copies.</summary>
    internal sealed record PostEnableFingerprint(
        ClipboardRevision? Revision,
        string? Hash,
        string? PlainTextSha256,
        string? ImageHash);

    /// <summary>A text capture with nothing but whitespace has nothing to send.</summary>
    internal static bool IsBlankTextSnapshot(ClipboardBundle bundle)
    {
        bundle.ThrowIfCleared();
        return !bundle.IsImage && string.IsNullOrWhiteSpace(bundle.PlainText);
    }

    /// <summary>
    /// Only with a server stamp of our own (non-zero) can a changed value be told apart as another
    /// device's change rather than the first one this device learns.
    /// </summary>
    internal static bool CanAttributeToAnotherDevice(long selfServerStampMs) => selfServerStampMs > 0;

    /// <summary>
    /// The same value needs nothing but the stamp. A different value the server stamped later than the
    /// one we hold was set elsewhere and is adopted; one stamped no later is stale, so ours is written back.
    /// </summary>
    internal static SelfReconcileAction ResolveSelfMasterReconcile(
        bool localEnabled, bool serverEnabled, long serverStampMs, long selfServerStampMs)
    {
        if (localEnabled == serverEnabled)
            return SelfReconcileAction.None;
        if (serverStampMs > selfServerStampMs)
            return serverEnabled ? SelfReconcileAction.AdoptEnableLocal : SelfReconcileAction.AdoptDisableLocal;
        return SelfReconcileAction.ReassertLocalToServer;
    }

    /// <summary>
    /// Real text wins over an image copied with it (rich when it has HTML); text that is only the
    /// image's address gives way to the image. With neither, the (empty) text is used.
    /// </summary>
    internal static ClipboardSnapshotChoice ChooseSnapshot(bool hasImage, bool hasText, bool isRich, bool textIsBareUri)
    {
        if (hasImage && (!hasText || textIsBareUri))
            return ClipboardSnapshotChoice.Image;
        return hasText && isRich ? ClipboardSnapshotChoice.RichText : ClipboardSnapshotChoice.Text;
    }

    /// <summary>True when the text is one absolute URI and nothing else.</summary>
    internal static bool IsBareUri(string? text)
    {
        var trimmed = text?.Trim();
        return !string.IsNullOrEmpty(trimmed)
            && !trimmed.Any(char.IsWhiteSpace)
            && Uri.TryCreate(trimmed, UriKind.Absolute, out _)
            && trimmed.Contains(':');
    }
}
