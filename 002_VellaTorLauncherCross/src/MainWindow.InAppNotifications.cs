/*
 * Builds Avalonia notification cards for the shell, all with CardDuration. Refusals, attention and
 * failed shell actions become warnings; received files, sync downloads and finished actions become
 * successes; everything else is informational.
 */
using Avalonia.Controls;
using Avalonia.Controls.Notifications;
using VellaTor.Core.Localization;
using VellaTor.Launcher.Cross.Services;

namespace VellaTor.Launcher.Cross;

/// Shell-owned notification cards.  They are separate from the status banner:
/// notifications are additive events, not a replaceable operation indicator.
partial class MainWindow
{
    internal static Notification BuildCard(NotificationCategory category, string title, string body) =>
        new Notification(title, body, CardType(category), CardDuration);

    static NotificationType CardType(NotificationCategory category) => category switch
    {
        NotificationCategory.ClipboardSendRefused or NotificationCategory.Attention
            or NotificationCategory.ShellActionFailed => NotificationType.Warning,
        NotificationCategory.FileReceived or NotificationCategory.SyncDownload
            or NotificationCategory.ShellActionDone => NotificationType.Success,
        _ => NotificationType.Information
    };

    /// <summary>
    /// Requires both a QA control port and an isolated profile. The kind is trimmed and lowercased,
    /// so Success maps to SyncDownload. An unknown or null kind returns an error tuple.
    /// </summary>
    internal (bool Handled, string? Error) QaShowNotificationCard(string kind)
    {
        // Memory-only QA hook: build/show a typed card without relay, account,
        // network, or history side effects.
        if (LauncherRuntimeOptions.QaControlPort is null || !LauncherRuntimeOptions.IsIsolatedProfile)
            return (false, "notification probe requires an isolated profile and a QA control port");
        NotificationCategory? category = kind?.Trim().ToLowerInvariant() switch
        {
            "info" => NotificationCategory.Info,
            "success" => NotificationCategory.SyncDownload,
            "warning" => NotificationCategory.Attention,
            "invitation" => NotificationCategory.FolderInvitation,
            "clipboard" => NotificationCategory.ClipboardReceived,
            _ => null
        };
        if (category is null) return (false, "unsupported notification kind");
        // The card goes through ShowNotificationCard, so coalescing categories are batched just
        // like real events.
        ShowNotificationCard(category.Value, $"QA {kind} notification title", $"QA {kind} notification body");
        return (true, null);
    }
}
