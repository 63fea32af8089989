using VellaTor.Core.Clipboard;

namespace VellaTor.Launcher.Cross.Controls;

/// <summary>
/// Mandat d'envoi du clipboard vers un appareil cible explicite.
/// </summary>
public sealed record TargetedClipboardSendRequest(
    ClipboardBundle Bundle,
    string TargetDeviceId,
    string? TargetDisplayName,
    bool RichWasDiscarded = false,
    string? Comment = null);
