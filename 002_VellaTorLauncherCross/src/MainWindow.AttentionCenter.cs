using Avalonia.Threading;
using VellaTor.Core.Localization;
using VellaTor.Launcher.Cross.Services;

namespace VellaTor.Launcher.Cross;

// Attention counters, the account's attention ledger and notification bursts.
public partial class MainWindow
{
    private readonly AttentionCenter _attention = new();
    private AccountAttentionLedger? _attentionLedger;
    private readonly DispatcherTimer _attentionViewTimer = new() { Interval = TimeSpan.FromSeconds(1) };
    private readonly Dictionary<NotificationCategory, NotificationBurst> _notificationBursts = new();

    /// <summary>A refused clipboard send: the card says what happened, and the pending copy is retired once it has been shown.</summary>
    private void ShowClipboardRefused(string message, Action retire)
    {
        ShowNotificationCard(NotificationCategory.ClipboardSendRefused, Loc.T("Notify_Label_Warning"), message);
        _ = Task.Delay(CardDuration).ContinueWith(
            _ => Dispatcher.UIThread.Post(retire),
            TaskScheduler.Default);
    }
}
