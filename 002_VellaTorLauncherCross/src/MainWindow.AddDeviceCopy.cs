/*
 * Copies the last add-device link to the clipboard, through a test override when one is set, and
 * shows copied or failed feedback on the button. A generation counter discards stale completions.
 * Each copy or reset bumps it, so only the latest attempt updates the label or arms the two-second
 * timer that later starts a clipboard revoke.
 */
using Avalonia.Controls;
using Avalonia.Threading;
using VellaTor.Core.Localization;
using VellaTor.Launcher.Cross.Services;

namespace VellaTor.Launcher.Cross;

partial class MainWindow
{
    internal Func<string, Task<bool>>? AddDeviceClipboardOverride { get; set; }
    internal Task? PendingAddDeviceCopy { get; private set; }

    async Task CopyAddDeviceLinkAsync()
    {
        string? link = _lastAddDeviceLink;
        if (string.IsNullOrEmpty(link)) return;

        // Bumping before the await lets a newer copy or ResetAddDeviceCopyFeedback invalidate this
        // one. For example, this call captures 3, a reset makes it 4, and the copy result is then
        // ignored.
        _addDeviceCopyGeneration++;
        int generation = _addDeviceCopyGeneration;
        bool copied = AddDeviceClipboardOverride is not null
            ? await AddDeviceClipboardOverride(link)
            : await CopyTextToClipboardAsync(link);
        if (_isClosing || generation != _addDeviceCopyGeneration) return;

        _addDeviceCopyFeedbackKey = copied ? "Main_Copied" : "Main_ClipboardCopyFailed";
        _addDeviceCopyFeedbackTimer?.Stop();
        _addDeviceCopyFeedbackTimer = null;
        RefreshAddDeviceCopyFeedback();

        if (!copied)
        {
            ShowLocalizedToast("Main_Copy", "Main_ClipboardCopyFailed",
                failure: true, userAction: true);
            return;
        }

        var revokeTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(2) };
        _addDeviceCopyFeedbackTimer = revokeTimer;
        revokeTimer.Tick += (_, _) =>
        {
            revokeTimer.Stop();
            // The revoke runs only if this timer is still the current one, no newer copy or reset
            // has happened, and the attention ledger records a clipboard write.
            if (!ReferenceEquals(_addDeviceCopyFeedbackTimer, revokeTimer)
                || generation != _addDeviceCopyGeneration
                || _attentionLedger?.HasAttention(AttentionJournalEntryKind.ClipboardWrite) != true)
            {
                return;
            }
            int revokeGeneration = BeginAttentionDestination(AttentionStage.ClipboardSend);
            _ = RevokeAddDeviceClipboardAsync(link, revokeGeneration);
        };
        revokeTimer.Start();
    }

    void ResetAddDeviceCopyFeedback()
    {
        _addDeviceCopyGeneration++;
        _addDeviceCopyFeedbackTimer?.Stop();
        _addDeviceCopyFeedbackKey = "Main_Copy";
        RefreshAddDeviceCopyFeedback();
    }

    void RefreshAddDeviceCopyFeedback()
    {
        if (!Dispatcher.UIThread.CheckAccess())
        {
            Dispatcher.UIThread.Post(RefreshAddDeviceCopyFeedback);
            return;
        }
        if (!_isClosing) AddDeviceCopyLinkButton.Content = Loc.T(_addDeviceCopyFeedbackKey);
    }
}
