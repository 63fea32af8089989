/*
 * Turns clicks, taps, chip toggles and layout changes in the transfers list into request events
 * for the host and into local view-model and filter state. Most row buttons first check a
 * capability flag on the bound TransferViewModel, then raise the matching event carrying that row.
 * Filter changes go through SetContentFilter and SetDirectionFilter, which update the active
 * filter fields and re-sync the chips while _syncingChips is set. They then reapply filtering and
 * scroll back to the top when the filter changed. Opening a row, a file or a clipboard item marks
 * it seen, and attaching to the visual tree keeps one culture-change subscription alive until
 * detach.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media.TextFormatting;
using Avalonia.Threading;
using Avalonia.VisualTree;
using VellaTor.Core.Localization;
using VellaTor.Launcher.Cross.Services;
using VellaTor.Launcher.Cross.ViewModels;

namespace VellaTor.Launcher.Cross.Controls;

public partial class TransfersView : UserControl
{
    /// <summary>
    /// One shared empty set with ordinal comparison; the IReadOnlySet type gives holders no way to
    /// add to it.
    /// </summary>
    private static readonly IReadOnlySet<string> EmptyIds = new HashSet<string>(StringComparer.Ordinal);

    /// <summary>
    /// Splits the offers that pass the content filter into pending and processed lists for two
    /// cards. Both cards show only when their list is non-empty and the direction filter is null or
    /// Received, so a Sent filter hides them even though the lists and pending count are still
    /// filled. Example: filter Link with only Clipboard offers gives contentMatches false, so both
    /// lists are empty and both cards hide.
    /// </summary>
    private void UpdateContactOffersVisibility()
    {
        var contentMatches = _activeContentFilter is null
            || _contactOffers.Any(offer => offer.ContentKind == _activeContentFilter.Value);
        var directionAllowsOffers = _activeDirectionFilter is null
            || _activeDirectionFilter == TransferDirection.Received;
        var visibleOffers = contentMatches
            ? _contactOffers.Where(offer => _activeContentFilter is null || offer.ContentKind == _activeContentFilter.Value).ToList()
            : new List<ContactOfferViewModel>();
        var pendingOffers = visibleOffers.Where(offer => offer.IsAwaitingDecision).ToList();
        var processedOffers = visibleOffers.Where(offer => !offer.IsAwaitingDecision).ToList();
        ContactOffersList.ItemsSource = pendingOffers;
        ContactOffersCountText.Text = pendingOffers.Count.ToString();
        ContactOffersCard.IsVisible = pendingOffers.Count > 0 && directionAllowsOffers;
        ContactClipboardProcessedList.ItemsSource = processedOffers;
        ContactClipboardProcessedCard.IsVisible = processedOffers.Count > 0 && directionAllowsOffers;
    }

    /// <summary>
    /// Does nothing unless the sender is a Button bound to a TransferViewModel whose matching Can
    /// flag is true; the handlers below follow the same pattern.
    /// </summary>
    private void AcceptContactBatchClicked(object? sender, RoutedEventArgs e)
    {
        if (sender is Button { DataContext: TransferViewModel view } && view.CanAcceptContactBatch)
        {
            ContactBatchAcceptRequested?.Invoke(this, view);
        }
    }

    private void DeclineContactBatchClicked(object? sender, RoutedEventArgs e)
    {
        if (sender is Button { DataContext: TransferViewModel view } && view.CanDeclineContactBatch)
        {
            ContactBatchDeclineRequested?.Invoke(this, view);
        }
    }

    private void ResumeBatchClicked(object? sender, RoutedEventArgs e)
    {
        if (sender is Button { DataContext: TransferViewModel view } && view.CanResumeBatch)
        {
            BatchResumeRequested?.Invoke(this, view);
        }
    }

    private void StopBatchClicked(object? sender, RoutedEventArgs e)
    {
        if (sender is Button { DataContext: TransferViewModel view } && view.CanStopBatch)
        {
            BatchStopRequested?.Invoke(this, view);
        }
    }

    private void ReviewBatchSecurityClicked(object? sender, RoutedEventArgs e)
    {
        if (sender is Button { DataContext: TransferViewModel view } && view.CanReviewBatchSecurity)
        {
            BatchSecurityReviewRequested?.Invoke(this, view);
        }
    }

    private void RecallBatchClicked(object? sender, RoutedEventArgs e)
    {
        // The capability flag is tested inside the property pattern, so a row whose CanRecallBatch
        // is false fails the match and raises nothing.
        if (sender is Button { DataContext: TransferViewModel { CanRecallBatch: true } view })
            BatchRecallRequested?.Invoke(this, view);
    }

    private void SendBatchAsNewClicked(object? sender, RoutedEventArgs e)
    {
        if (sender is Button { DataContext: TransferViewModel { CanSendBatchAsNew: true } view })
            BatchSendAsNewRequested?.Invoke(this, view);
    }

    /// <summary>
    /// Acts only on unread rows, so reopening a seen row never touches the store again; the
    /// in-memory flag is cleared before the id is persisted.
    /// </summary>
    private static void MarkSeen(object? source)
    {
        if (source is not Control { DataContext: TransferViewModel { IsUnread: true } view })
            return;
        view.IsUnread = false;
        TransferSeenStore.MarkOpened(view.Id);
    }

    private void OpenFileClicked(object? sender, RoutedEventArgs e)
    {
        // The row is marked seen even when the path turns out to be missing.
        MarkSeen(sender);
        // A false return from TryOpenFile raises FileNoLongerAvailable. A failing exit code
        // reported later comes through the callback, which is posted to the UI thread so the event
        // always runs there whatever thread invokes it.
        if ((sender as Button)?.Tag is string path && !string.IsNullOrWhiteSpace(path)
            && !FolderOpener.TryOpenFile(path,
                exitCode => Avalonia.Threading.Dispatcher.UIThread.Post(() => FileOpenFailed?.Invoke(this, exitCode))))
        {
            FileNoLongerAvailable?.Invoke(this, RowDirection(sender));
        }
    }

    private void RevealFileClicked(object? sender, RoutedEventArgs e)
    {
        // Closes open overflow menus first, since this action can be launched from inside one.
        OverflowMenuGuard.CloseAll();
        if ((sender as Button)?.Tag is string path && !string.IsNullOrWhiteSpace(path)
            && !FolderOpener.TryRevealInFolder(path))
        {
            FileNoLongerAvailable?.Invoke(this, RowDirection(sender));
        }
    }

    /// <summary>
    /// Falls back to Sent when the sender is not a control bound to a TransferViewModel.
    /// </summary>
    private static TransferDirection RowDirection(object? sender)
        => (sender as Control)?.DataContext is TransferViewModel view ? view.Direction : TransferDirection.Sent;

    private void CopyLinkClicked(object? sender, RoutedEventArgs e)
    {
        if (sender is Button { DataContext: TransferViewModel view } && view.ShowCopyLink)
        {
            LinkCopyRequested?.Invoke(this, view);
        }
    }

    private void RevokeLinkClicked(object? sender, RoutedEventArgs e)
    {
        OverflowMenuGuard.CloseAll();
        // Unlike the gated handlers, this one raises for any bound row without checking a
        // capability flag.
        if ((sender as Button)?.DataContext is TransferViewModel view)
        {
            LinkRevokeRequested?.Invoke(this, view);
        }
    }

    private void CopyClipboardAgainClicked(object? sender, RoutedEventArgs e)
    {
        MarkSeen(sender);
        if ((sender as Button)?.DataContext is TransferViewModel view)
        {
            ClipboardCopyAgainRequested?.Invoke(this, view);
        }
    }

    private void DeleteClipboardClicked(object? sender, RoutedEventArgs e)
    {
        OverflowMenuGuard.CloseAll();
        if ((sender as Button)?.DataContext is TransferViewModel view)
        {
            ClipboardDeleteRequested?.Invoke(this, view);
        }
    }

    private void WithdrawTransferClicked(object? sender, RoutedEventArgs e)
    {
        // The transfer id comes from the button's Tag rather than the view model, and both a
        // non-blank Tag and CanWithdraw are required.
        if (sender is Button { Tag: string transferId, DataContext: TransferViewModel view }
            && view.CanWithdraw && !string.IsNullOrWhiteSpace(transferId))
        {
            TransferWithdrawRequested?.Invoke(this, transferId);
        }
    }

    public void SetContentFilter(TransferContentKind? filter)
    {
        // Computed before the field is overwritten; it gates only the scroll reset below.
        var changed = _activeContentFilter != filter;
        _activeContentFilter = filter;
        // While this flag is set, the Checked handlers ignore the IsChecked changes made here, so
        // they do not call back into this method; finally clears it even if a setter throws.
        _syncingChips = true;
        try
        {
            ContentFilterAllButton.IsChecked = filter is null;
            ContentFilterFilesButton.IsChecked = filter == TransferContentKind.File;
            ContentFilterClipboardButton.IsChecked = filter == TransferContentKind.Clipboard;
            ContentFilterLinksButton.IsChecked = filter == TransferContentKind.Link;
        }
        finally
        {
            _syncingChips = false;
        }
        // Filtering is reapplied even when the filter did not change, so choosing the active chip
        // again refreshes the list without moving the scroll position.
        ApplyFilter();
        if (changed)
            ResetScrollToTop();
    }

    public void SetDirectionFilter(TransferDirection? filter)
    {
        var changed = _activeDirectionFilter != filter;
        _activeDirectionFilter = filter;
        _syncingChips = true;
        try
        {
            FilterAllButton.IsChecked = filter is null;
            FilterSentButton.IsChecked = filter == TransferDirection.Sent;
            FilterReceivedButton.IsChecked = filter == TransferDirection.Received;
        }
        finally
        {
            _syncingChips = false;
        }
        ApplyFilter();
        if (changed)
            ResetScrollToTop();
    }

    private void ResetScrollToTop()
    {
        // Looked up by name; if the scroll viewer is absent the reset is skipped.
        var scroller = this.FindControl<ScrollViewer>("TransfersScrollViewer");
        if (scroller is not null) { scroller.Offset = new Avalonia.Vector(0, 0); }
    }
    private void ContentFilterAllClicked(object? sender, RoutedEventArgs e) => SetContentFilter(null);
    private void ContentFilterFilesClicked(object? sender, RoutedEventArgs e) => SetContentFilter(TransferContentKind.File);
    private void ContentFilterClipboardClicked(object? sender, RoutedEventArgs e) => SetContentFilter(TransferContentKind.Clipboard);
    private void ContentFilterLinksClicked(object? sender, RoutedEventArgs e) => SetContentFilter(TransferContentKind.Link);
    private void FilterAllClicked(object? sender, RoutedEventArgs e) => SetDirectionFilter(null);
    private void FilterSentClicked(object? sender, RoutedEventArgs e) => SetDirectionFilter(TransferDirection.Sent);
    private void FilterReceivedClicked(object? sender, RoutedEventArgs e) => SetDirectionFilter(TransferDirection.Received);
    /// <summary>
    /// Runs two full filter passes, one per setter, and may reset the scroll position twice.
    /// </summary>
    private void ClearFiltersClicked(object? sender, RoutedEventArgs e)
    {
        SetContentFilter(null);
        SetDirectionFilter(null);
    }

    private void SendFileClicked(object? sender, RoutedEventArgs e) => SendFileRequested?.Invoke(this, EventArgs.Empty);
    private void RefreshClicked(object? sender, RoutedEventArgs e)
    {
        // The filter is reapplied right after the refresh event so the current list stays
        // filtered.
        RefreshRequested?.Invoke(this, EventArgs.Empty);
        ApplyFilter();
    }

    private void TransferMoreClicked(object? sender, RoutedEventArgs e)
    {
        if (sender is Button button)
            OverflowMenuGuard.HandleAnchorClick(button, e);
    }

    private static void TransferOverflowOpened(object? sender, EventArgs e)
    {
        if (sender is PopupFlyoutBase flyout)
            OverflowMenuGuard.TrackOpened(flyout);
    }

    private void TransferRowTapped(object? sender, TappedEventArgs e)
    {
        if (sender is not Control control || control.DataContext is not TransferViewModel view)
            return;
        if (!TapOpensRow(e.Source as Visual, control))
            return;
        // Toggles details open or closed, and the row is marked seen either way.
        view.IsDetailsExpanded = !view.IsDetailsExpanded;
        MarkSeen(control);
    }

    /// <summary>
    /// Walks up the visual tree from the tap source toward the row and refuses the tap if it passes
    /// a button, text box, comment view, scroll viewer or a Border with the transferDetails class.
    /// Example: a tap on text inside a button reaches the Button first and returns false. A tap on
    /// plain row text reaches the row and returns true. A source outside the row walks past the
    /// root to null and returns false.
    /// </summary>
    internal static bool TapOpensRow(Visual? source, Visual row)
    {
        var current = source;
        for (; current is not null && !ReferenceEquals(current, row); current = current.GetVisualParent())
        {
            if (current is Button or global::Avalonia.Controls.TextBox or TransferCommentView or ScrollViewer)
                return false;
            if (current is Border { Classes: var classes } && classes.Contains("transferDetails"))
                return false;
        }
        return current is not null;
    }

    private static void TransferDetailsMoreClicked(object? sender, RoutedEventArgs e)
        => OverflowMenuGuard.CloseAll();

    private void ToggleTransferNoteClicked(object? sender, RoutedEventArgs e)
    {
        if ((sender as Button)?.DataContext is TransferViewModel view)
            view.NoteExpanded = !view.NoteExpanded;
    }

    private void TransferNoteSizeChanged(object? sender, SizeChangedEventArgs e)
    {
        if (sender is not TextBlock block || block.DataContext is not TransferViewModel view)
            return;
        // Measured only while collapsed, because an expanded note has no line limit to compare
        // against.
        if (view.NoteExpanded)
            return;
        var maxLines = block.MaxLines;
        // A MaxLines of zero or less means no limit is set, so there is nothing to test.
        if (maxLines <= 0)
            return;
        var lines = block.TextLayout.TextLines;
        if (lines.Count == 0)
            return;
        // Based on the result, the view can show or hide its expand toggle.
        view.NoteFullyRendered = FitsWithoutTrimming(lines, maxLines);
    }

    private static bool FitsWithoutTrimming(IReadOnlyList<TextLine> lines, int maxLines)
    {
        // Reaching the limit counts as not fitting: with maxLines 3, a note that lays out as
        // exactly 3 lines returns false. Any collapsed or overflowed line also returns false.
        if (lines.Count >= maxLines)
            return false;
        foreach (var line in lines)
            if (line.HasCollapsed || line.HasOverflowed)
                return false;
        return true;
    }

    /// <summary>
    /// Reacts only to user-driven checks; unchecks and programmatic changes made while
    /// _syncingChips is set are ignored. When a Click handler also fires, the second
    /// SetContentFilter call sees no change and only reapplies the filter.
    /// </summary>
    private void ContentFilterAllChecked(object? _, RoutedEventArgs __)
    {
        if (!_syncingChips && ContentFilterAllButton.IsChecked == true)
            SetContentFilter(null);
    }

    private void ContentFilterFilesChecked(object? _, RoutedEventArgs __)
    {
        if (!_syncingChips && ContentFilterFilesButton.IsChecked == true)
            SetContentFilter(TransferContentKind.File);
    }

    private void ContentFilterClipboardChecked(object? _, RoutedEventArgs __)
    {
        if (!_syncingChips && ContentFilterClipboardButton.IsChecked == true)
            SetContentFilter(TransferContentKind.Clipboard);
    }

    private void ContentFilterLinksChecked(object? _, RoutedEventArgs __)
    {
        if (!_syncingChips && ContentFilterLinksButton.IsChecked == true)
            SetContentFilter(TransferContentKind.Link);
    }

    private void FilterAllChecked(object? _, RoutedEventArgs __)
    {
        if (!_syncingChips && FilterAllButton.IsChecked == true)
            SetDirectionFilter(null);
    }

    private void FilterSentChecked(object? _, RoutedEventArgs __)
    {
        if (!_syncingChips && FilterSentButton.IsChecked == true)
            SetDirectionFilter(TransferDirection.Sent);
    }

    private void FilterReceivedChecked(object? _, RoutedEventArgs __)
    {
        if (!_syncingChips && FilterReceivedButton.IsChecked == true)
            SetDirectionFilter(TransferDirection.Received);
    }

    private void SendFileActionClicked(object? _, RoutedEventArgs __) => SendFileRequested?.Invoke(this, EventArgs.Empty);

    private void HelpClicked(object? _, RoutedEventArgs __) => HelpRequested?.Invoke(this, EventArgs.Empty);

    private void RefreshActionClicked(object? _, RoutedEventArgs __) => RefreshRequested?.Invoke(this, EventArgs.Empty);

    /// <summary>
    /// Removing before adding keeps repeated attaches from stacking duplicate RelocalizeRows
    /// handlers on the shared Loc instance.
    /// </summary>
    private void ViewAttachedToVisualTree(object? _, Avalonia.VisualTreeAttachmentEventArgs __)
    {
        Loc.Instance.CultureChanged -= RelocalizeRows;
        Loc.Instance.CultureChanged += RelocalizeRows;
    }

    /// <summary>
    /// Unsubscribes so the culture event no longer reaches a detached view, and collapses every
    /// preview row so details start closed next time.
    /// </summary>
    private void ViewDetachedFromVisualTree(object? _, Avalonia.VisualTreeAttachmentEventArgs __)
    {
        Loc.Instance.CultureChanged -= RelocalizeRows;
        foreach (var row in _previewRows)
            row.IsDetailsExpanded = false;
    }

    /// <summary>
    /// Posts to the UI thread so FileOpenFailed subscribers run there even when the exit code
    /// arrives from another thread.
    /// </summary>
    private void ReportFileOpenFailed(int exitCode)
    {
        Avalonia.Threading.Dispatcher.UIThread.Post(() => FileOpenFailed?.Invoke(this, exitCode));
    }
}
