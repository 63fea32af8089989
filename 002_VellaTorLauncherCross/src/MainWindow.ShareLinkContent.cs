using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using VellaTor.Core.Localization;
using VellaTor.Launcher.Cross.Services;

namespace VellaTor.Launcher.Cross;

/// <summary>Share-link content this window may open, and clipboard history deletion.</summary>
public partial class MainWindow
{
    private readonly ClipboardHistoryDeletion _clipboardHistoryDeletion = new();

    /// <summary>The refresh generation of the Transfers screen, which a share-link refresh may be bound to.</summary>
    private long _transfersRefreshEpoch => _transfersRefreshGeneration.Latest;

    /// <summary>The window is still the live one for its account: not closing and not signing out.</summary>
    private bool HasOwnAppOpenContext() => !_isClosing && !_signOutInProgress;

    /// <summary>A live link created here whose content this device resolved can be opened in the app.</summary>
    private bool HasOwnAppOpenContext(ShareLinkSummary link)
        => HasOwnAppOpenContext()
           && link.CreatorEntry
           && link.RevokedAtUtc is null
           && link.OwnerCopy is { } content
           && !string.IsNullOrWhiteSpace(content.Url);

    /// <summary>Asks before a clipboard history item is deleted; the box skips the question next time.</summary>
    private async Task<ClipboardHistoryDeleteDecision> ConfirmClipboardHistoryDeleteAsync()
    {
        var remember = new CheckBox { Content = Loc.T("Transfers_DeleteConfirm_Remember") };
        var ok = new Button { Content = BuildModalButtonRow(Loc.T("Common_OK")), Padding = new Avalonia.Thickness(CommandOkButtonHorizontalPadding, 10) };
        var cancel = new Button { Content = BuildModalButtonRow(Loc.T("Common_Cancel")), Padding = new Avalonia.Thickness(CommandButtonHorizontalPadding, 10) };
        var modal = new Window
        {
            Title = Loc.T("Transfers_DeleteConfirm_Title"),
            Width = ContactConfirmModalWidth,
            SizeToContent = SizeToContent.Height,
            CanResize = false,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Content = new Border
            {
                Padding = new Avalonia.Thickness(18),
                Child = new StackPanel
                {
                    Spacing = 12,
                    Children =
                    {
                        new TextBlock { Text = Loc.T("Transfers_DeleteConfirm_Body"), TextWrapping = TextWrapping.Wrap, FontSize = ContactConfirmPrimaryFontSize },
                        remember,
                        new StackPanel { Orientation = Orientation.Horizontal, Spacing = 12, Children = { ok, cancel } },
                    },
                },
            },
        };
        // Closing the window counts as cancel.
        var decision = new TaskCompletionSource<ClipboardHistoryDeleteDecision>(TaskCreationOptions.RunContinuationsAsynchronously);
        ok.Click += (_, _) => { decision.TrySetResult(new(true, remember.IsChecked == true)); modal.Close(); };
        cancel.Click += (_, _) => { decision.TrySetResult(new(false, false)); modal.Close(); };
        modal.Closed += (_, _) => decision.TrySetResult(new(false, false));
        await modal.ShowDialog(this);
        return await decision.Task;
    }

    /// <summary>
    /// The delete step of an encrypted history row: writes the delete preference held for this
    /// operation's account, relay and device back to the settings file. It removes nothing itself.
    /// True when there is no such preference or the write succeeded.
    /// </summary>
    private async Task<bool> PersistEncryptedDeletePreferenceAsync(CancellationToken cancellationToken, TransferOperationContext context)
    {
        if (_settingsService.Raw is not { } raw
            || ClipboardHistoryDeletion.ForContext(raw.ClipboardHistoryDeletePreference, context) is not { } scoped)
            return true;
        cancellationToken.ThrowIfCancellationRequested();
        return await _settingsService.TrySaveRawAsync(raw with { ClipboardHistoryDeletePreference = scoped });
    }

    /// <summary>Stores "don't ask again" for the current account, relay and device; true once the settings hold it.</summary>
    private async Task<bool> PersistLocalDeletePreferenceAsync()
    {
        var context = CaptureTransferContext();
        if (_settingsService.Raw is not { } raw || context.OwnerAccountId is null || string.IsNullOrWhiteSpace(context.DeviceId))
            return false;
        var preference = new ClipboardHistoryDeletePreference(context.OwnerAccountId, context.OwnerRelay, context.DeviceId);
        await _settingsService.SaveRawAsync(raw with { ClipboardHistoryDeletePreference = preference });
        return _settingsService.Raw?.ClipboardHistoryDeletePreference == preference;
    }
}
