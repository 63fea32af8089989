using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.VisualTree;
using VellaTor.Core.Localization;
using VellaTor.Launcher.Cross.State;
using VellaTor.Launcher.Cross.Services;
using VellaTor.Launcher.Cross.ViewModels;
using Avalonia.Threading;

namespace VellaTor.Launcher.Cross.Controls;

/// <summary>
/// Transfers page: header + filter chips, transfer cards, detail view.
/// </summary>
public partial class TransfersView : UserControl
{
    // Action-area width breakpoints: below the compact one the card gives back
    // horizontal room to the message; at or above the wide one the page gets
    // the "wide" class.
    // Chrome allowance: the sizer falls back to window width when `Bounds` hasn't
    // landed, minus the shell chrome around the page.
    private const double CompactActionsBreakpoint = 560;
    private const double WideActionsBreakpoint = 1000;
    private const double ShellChromeAllowance = 210;

    private ObservableCollection<TransferViewModel>? _allTransfers;
    private readonly ObservableCollection<TransferViewModel> _visibleTransfers = new();
    private IReadOnlyList<ContactOfferViewModel> _contactOffers = Array.Empty<ContactOfferViewModel>();
    private TransferContentKind? _activeContentFilter;
    private TransferDirection? _activeDirectionFilter;

    private TransfersState _screenState = TransfersState.Loading;

    // Whether the account's transfer list (incl. history) has settled at
    // least once — preserved across screen switches; reset only on account change.
    private bool _screenStateReported;
    private bool _listSettledOnce;
    private bool _syncingChips;

    private IReadOnlySet<string> _mirroredHistoryIds = EmptyIds;
    private IReadOnlyList<TransferViewModel> _previewRows = Array.Empty<TransferViewModel>();

    public event EventHandler? RefreshRequested;
    public event EventHandler? SendFileRequested;
    public event EventHandler? HelpRequested;
    public event EventHandler<string>? OfferAcceptRequested;

    private void ArchiveOfferClicked(object? sender, RoutedEventArgs e)
    {
        if ((sender as Button)?.DataContext is ContactOfferViewModel offer
            && offer.CanArchive
            && offer.IsNotBusy)
        {
            OfferArchiveRequested?.Invoke(this, offer.Id);
        }
    }

    private void RetryContactClipboardAcknowledgementClicked(object? sender, RoutedEventArgs e)
    {
        if ((sender as Button)?.DataContext is TransferViewModel transfer
            && transfer.CanRetryContactClipboardAcknowledgement)
        {
            ContactClipboardAcknowledgementRequested?.Invoke(this, transfer.Id);
        }
    }

    public event EventHandler<string>? OfferArchiveRequested;
    public event EventHandler<string>? ContactClipboardAcknowledgementRequested;
    public event EventHandler<string>? OfferDeclineRequested;
    public event EventHandler<string>? OfferBlockSenderRequested;
    public event EventHandler<string>? TransferWithdrawRequested;
    public event EventHandler<TransferViewModel>? LinkCopyRequested;
    public event EventHandler<TransferViewModel>? LinkRevokeRequested;
    public event EventHandler<TransferViewModel>? ClipboardCopyAgainRequested;
    public event EventHandler<TransferViewModel>? ClipboardDeleteRequested;
    public event EventHandler<TransferDirection>? FileNoLongerAvailable;
    public event EventHandler<int>? FileOpenFailed;
    public event EventHandler<TransferViewModel>? ContactBatchAcceptRequested;
    public event EventHandler<TransferViewModel>? ContactBatchDeclineRequested;
    public event EventHandler<TransferViewModel>? BatchResumeRequested;
    public event EventHandler<TransferViewModel>? BatchStopRequested;
    public event EventHandler<TransferViewModel>? BatchRecallRequested;
    public event EventHandler<TransferViewModel>? BatchSecurityReviewRequested;
    public event EventHandler<TransferViewModel>? BatchSendAsNewRequested;

    public TransferContentKind? ActiveContentFilter => _activeContentFilter;

    public TransferDirection? ActiveDirectionFilter => _activeDirectionFilter;

    public IReadOnlyList<TransferViewModel> VisibleTransfers => _visibleTransfers;

    public TransfersView()
    {
        InitializeComponent(true);
        // The list binds once to this collection; filtering later changes its contents in place
        // and never swaps the source.
        TransfersList.ItemsSource = _visibleTransfers;

        // Chip events are ignored while `_syncingChips` is set. Only a chip turning on acts, so
        // the previous chip unchecking in the same group never clears the filter.
        ContentFilterAllButton.IsCheckedChanged += (_, _) => { if (!_syncingChips && ContentFilterAllButton.IsChecked == true) SetContentFilter(null); };
        ContentFilterFilesButton.IsCheckedChanged += (_, _) => { if (!_syncingChips && ContentFilterFilesButton.IsChecked == true) SetContentFilter(TransferContentKind.File); };
        ContentFilterClipboardButton.IsCheckedChanged += (_, _) => { if (!_syncingChips && ContentFilterClipboardButton.IsChecked == true) SetContentFilter(TransferContentKind.Clipboard); };
        ContentFilterLinksButton.IsCheckedChanged += (_, _) => { if (!_syncingChips && ContentFilterLinksButton.IsChecked == true) SetContentFilter(TransferContentKind.Link); };

        FilterAllButton.IsCheckedChanged += (_, _) => { if (!_syncingChips && FilterAllButton.IsChecked == true) SetDirectionFilter(null); };
        FilterSentButton.IsCheckedChanged += (_, _) => { if (!_syncingChips && FilterSentButton.IsChecked == true) SetDirectionFilter(TransferDirection.Sent); };
        FilterReceivedButton.IsCheckedChanged += (_, _) => { if (!_syncingChips && FilterReceivedButton.IsChecked == true) SetDirectionFilter(TransferDirection.Received); };

        TransfersEmptyState.PrimaryClicked += (_, _) => SendFileRequested?.Invoke(this, EventArgs.Empty);
        TransfersEmptyState.SecondaryClicked += (_, _) => HelpRequested?.Invoke(this, EventArgs.Empty);
        TransfersStateBanner.ActionClicked += (_, _) => RefreshRequested?.Invoke(this, EventArgs.Empty);

        AttachedToVisualTree += (_, _) =>
        {
            // Detach first so a second attach never leaves two handlers on the culture event.
            Loc.Instance.CultureChanged -= RelocalizeRows;
            Loc.Instance.CultureChanged += RelocalizeRows;
        };
        DetachedFromVisualTree += (_, _) =>
        {
            Loc.Instance.CultureChanged -= RelocalizeRows;
            // Leaving the visual tree collapses every row's details, so the page always opens with
            // them closed.
            foreach (var row in _previewRows) row.IsDetailsExpanded = false;
        };
    }

    /// <summary>
    /// Ids of the rows whose identity text is actually on screen: effectively visible,
    /// not inside a fully transparent ancestor, and overlapping every clipping ancestor
    /// (and this page) by a meaningful slice.
    /// </summary>
    internal IReadOnlyCollection<string> ActuallyVisibleItemIds()
    {
        // A hidden page reports no rows, whatever its descendants say.
        if (!IsEffectivelyVisible) return Array.Empty<string>();
        var visible = new HashSet<string>(StringComparer.Ordinal);
        foreach (var header in this.GetVisualDescendants().OfType<TextBlock>()
                     .Where(t => t.Classes.Contains("attentionIdentity")))
        {
            if (!header.IsEffectivelyVisible ||
                header.Bounds.Height <= 0 || header.Bounds.Width <= 0 ||
                header.TransformToVisual(this) is not { } transform)
            {
                continue;
            }

            // Header bounds are mapped into page coordinates as an axis-aligned box, then narrowed
            // by each clipping ancestor below.
            var rect = new Rect(header.Bounds.Size).TransformToAABB(transform);
            foreach (var ancestor in header.GetVisualAncestors())
            {
                // A fully transparent ancestor hides the row completely, so it counts as off
                // screen.
                if (ancestor.Opacity <= 0)
                {
                    rect = default;
                    break;
                }

                // Only clipping ancestors, scroll presenters and the page itself narrow the box;
                // other ancestors cannot hide any part of it.
                if (!ancestor.ClipToBounds &&
                    ancestor is not Avalonia.Controls.Presenters.ScrollContentPresenter &&
                    ancestor != this)
                {
                    continue;
                }

                // An ancestor that cannot be mapped to the page drops the row instead of leaving
                // its box unclipped.
                if (ancestor.TransformToVisual(this) is not { } clipTransform)
                {
                    rect = default;
                    break;
                }

                rect = rect.Intersect(new Rect(ancestor.Bounds.Size).TransformToAABB(clipTransform));
            }

            // A row counts once at least 12 px of it (or all of a shorter row) overlaps
            // the visible region.
            var overlapsVisibleRegion = rect.Height >= Math.Min(12, header.Bounds.Height) &&
                rect.Width >= 12;
            // Whitespace ids are skipped. The ordinal set removes duplicates when a row is matched
            // more than once.
            if (overlapsVisibleRegion)
                foreach (var id in AttentionIdsForVisibleRow(header.DataContext))
                    if (!string.IsNullOrWhiteSpace(id)) visible.Add(id);
        }
        return visible;
    }

    /// <summary>
    /// A received batch with children reports the parent id and each child id, so on-screen
    /// children count as seen. Other transfers and offers report their own id; any other data
    /// context reports none.
    /// </summary>
    internal static IEnumerable<string> AttentionIdsForVisibleRow(object? row) => row switch
    {
        TransferViewModel transfer when
            transfer.Direction == TransferDirection.Received && transfer.HasBatchChildren =>
            new[] { transfer.Id }.Concat(transfer.Children.Select(child => child.Id)),
        TransferViewModel transfer => new[] { transfer.Id },
        ContactOfferViewModel offer => new[] { offer.Id },
        _ => Array.Empty<string>()
    };

    private void RelocalizeRows()
    {
        // The work is posted to the UI thread because it changes bound row text and banner
        // controls. Re-running SetScreenState rebuilds the banner and notice text in the new
        // culture.
        Dispatcher.UIThread.Post(() =>
        {
            if (_allTransfers != null)
                foreach (var vm in _allTransfers) vm.RelocalizeDerivedText();
            SetScreenState(_screenState);
        });
    }

    /// <summary>
    /// Clears the once-per-account-visit memory so the next page entry shows
    /// the full progressive loading (called by the owning page on account change).
    /// </summary>
    public void ResetSettledForAccountChange()
    {
        _listSettledOnce = false;
    }

    /// <summary>
    /// Picks the failure subtitle key by state and by whether any history rows exist.
    /// </summary>
    internal static string FailureBannerSubtitleKey(TransfersState state, int historyRowCount)
        => state == TransfersState.Partial
            ? historyRowCount > 0 ? "Transfers_Banner_Partial_Subtitle" : "Transfers_Banner_PartialNoHistory_Subtitle"
            : historyRowCount > 0 ? "Transfers_Banner_Error_Subtitle" : "Transfers_Banner_LoadFailed_Subtitle";

    /// <summary>
    /// Named sources are used only for Partial with at least one source; every other case falls
    /// back to the keyed subtitle.
    /// </summary>
    internal static string FailureBannerSubtitle(TransfersState state, int historyRowCount, IReadOnlyList<string>? unavailableSources = null)
        => state == TransfersState.Partial && unavailableSources is { Count: > 0 }
            ? Loc.TF(historyRowCount > 0 ? "Transfers_Banner_PartialNamed_Subtitle" : "Transfers_Banner_PartialNamedNoHistory_Subtitle", string.Join(", ", unavailableSources))
            : Loc.T(FailureBannerSubtitleKey(state, historyRowCount));

    public void SetScreenState(TransfersState state, IReadOnlyList<string>? unavailableSources = null)
    {
        _screenState = state;

        // Any call marks the state as reported. The first state other than Loading marks the list
        // as settled until ResetSettledForAccountChange.
        _screenStateReported = true;
        if (state != TransfersState.Loading) _listSettledOnce = true;

        // Stale rows keep the cards and count; loading or a partial failure then
        // shows as a slim notice instead of the banner.
        var refreshing = state == TransfersState.Loading && _visibleTransfers.Count > 0;
        var partialStaleRows = state == TransfersState.Partial && _visibleTransfers.Count > 0;
        var refreshText = this.FindControl<TextBlock>("TransfersRefreshingText");
        if (refreshText != null)
        {
            refreshText.IsVisible = refreshing || partialStaleRows;
            var partialSources = partialStaleRows && unavailableSources is { Count: > 0 }
                ? string.Join(", ", unavailableSources) : null;
            refreshText.Text = partialStaleRows
                ? partialSources == null
                    ? Loc.T("Transfers_Banner_Partial_Title")
                    : $"{Loc.T("Transfers_Banner_Partial_Title")} ({partialSources})"
                : Loc.T("Transfers_Loading_Title");
            var partialTip = partialStaleRows
                ? FailureBannerSubtitle(state, _allTransfers?.Count ?? 0, unavailableSources)
                : null;
            // The compact title hides the body, so the tooltip carries the full statement.
            ToolTip.SetTip(refreshText, partialTip);
            // The accessible name joins the title and the tooltip body, so screen readers get the
            // full statement the tooltip shows.
            AutomationProperties.SetName(refreshText,
                partialTip == null ? refreshText.Text : refreshText.Text + " · " + partialTip);
        }

        var stateBanner = this.FindControl<StateBannerView>("TransfersStateBanner");
        if (stateBanner != null)
        {
            // While the slim notice is up, the banner is cleared by setting all four parts to
            // null.
            var content = refreshing || partialStaleRows ? (null, null, null, null) : state switch
            {
                TransfersState.Loading => ("loading",
                    Loc.T("Transfers_Loading_Title"), Loc.T("Transfers_Loading_Subtitle"), null),
                TransfersState.Unauthenticated => ("error",
                    Loc.T("Transfers_Banner_Unauthenticated_Title"), Loc.T("Transfers_Banner_Unauthenticated_Subtitle"), Loc.T("Main_Retry")),
                TransfersState.Partial => ("offline",
                    Loc.T("Transfers_Banner_Partial_Title"), FailureBannerSubtitle(state, _allTransfers?.Count ?? 0, unavailableSources), Loc.T("Main_Retry")),
                TransfersState.Error => ("error",
                    Loc.T("Transfers_Banner_Error_Title"), Loc.T(FailureBannerSubtitleKey(state, _allTransfers?.Count ?? 0)), Loc.T("Main_Retry")),
                _ => (null, null, null, null)
            };
            stateBanner.BannerKind = content.Item1;
            stateBanner.Title = content.Item2;
            stateBanner.Subtitle = content.Item3;
            stateBanner.ActionText = content.Item4;
        }

        // ApplyFilter drives both empty states and the filter bar from one place.
        ApplyFilter();
    }

    public void LoadTransfers(ObservableCollection<TransferViewModel> transfers)
    {
        // Rows that are no longer part of the list release their clipboard preview.
        foreach (var vm in _previewRows.Where(row => !transfers.Contains(row)))
            vm.ClipboardPreview.Retire();
        _previewRows = transfers.ToArray();
        _allTransfers = transfers;
        // A row is unread only if it is allowed to be unread and the seen store has not recorded
        // it.
        foreach (var vm in _previewRows)
            vm.IsUnread = TransferSeenStore.CanBeUnread(vm)
                && TransferSeenStore.IsUnread(vm.Id, vm.CreatedAtUtc);
        // Layout runs before filtering so incoming rows already carry the compact flag. It does
        // nothing while the width is still unknown.
        ApplyActionLayout(CurrentContentWidth());
        ApplyFilter();
    }

    protected override void OnSizeChanged(Avalonia.Controls.SizeChangedEventArgs e)
    {
        base.OnSizeChanged(e);
        ApplyActionLayout(e.NewSize.Width);
    }

    private double CurrentContentWidth()
    {
        // The fallback is used when Bounds has not been measured yet. For example, a 1200 px
        // window gives 1200 − 210 = 990. With no window width it returns 0, and layout is skipped.
        if (Bounds.Width > 0) return Bounds.Width;
        var top = TopLevel.GetTopLevel(this);
        var w = top?.Bounds.Width ?? 0;
        return w > 0 ? w - ShellChromeAllowance : 0;
    }

    private void ApplyActionLayout(double contentWidth)
    {
        if (contentWidth <= 0 || _allTransfers == null)
            return;
        // With the 560 and 1000 breakpoints: 559 is compact, 800 is neither compact nor wide, and
        // 1000 is wide.
        Classes.Set("wide", contentWidth >= WideActionsBreakpoint);
        var compact = contentWidth < CompactActionsBreakpoint;
        foreach (var vm in _allTransfers)
            vm.UseCompactActions = compact;
    }

    /// <summary>
    /// Loads the contact-offer strip above the history list. History rows whose ids are
    /// in <paramref name="mirroredHistoryIds"/> are left out of this page's list.
    /// </summary>
    public void LoadContactOffers(IReadOnlyList<ContactOfferViewModel> offers, IReadOnlySet<string>? mirroredHistoryIds = null)
    {
        // A null offer list is treated as empty.
        _contactOffers = offers ?? Array.Empty<ContactOfferViewModel>();
        var nextHistoryIds = mirroredHistoryIds ?? EmptyIds;
        // The list is filtered again only when the set of mirrored ids changes; the order of ids
        // does not matter. Before any transfers load there is nothing to filter.
        bool historyOwnershipChanged = !_mirroredHistoryIds.SetEquals(nextHistoryIds);
        _mirroredHistoryIds = nextHistoryIds;
        if (historyOwnershipChanged && _allTransfers != null)
            ApplyFilter();
        ContactOffersList.ItemsSource = _contactOffers;
        ContactOffersCountText.Text = _contactOffers.Count.ToString();
        UpdateContactOffersVisibility();
    }

    private void AcceptOfferClicked(object? sender, RoutedEventArgs e)
    {
        // Tag holds the offer id.
        if (sender is Button button && button.Tag is string offerId && !string.IsNullOrWhiteSpace(offerId))
            OfferAcceptRequested?.Invoke(this, offerId);
    }

    private void DeclineOfferClicked(object? sender, RoutedEventArgs e)
    {
        if (sender is Button button && button.Tag is string offerId && !string.IsNullOrWhiteSpace(offerId))
            OfferDeclineRequested?.Invoke(this, offerId);
    }

    /// <summary>
    /// Direct "review the sender's security code" entry for a pending offer.
    /// </summary>
    public event EventHandler<string>? OfferSecurityReviewRequested;

    private void OfferSecurityReviewClicked(object? sender, RoutedEventArgs e)
    {
        if (sender is Button button && button.Tag is string offerId && !string.IsNullOrWhiteSpace(offerId))
            OfferSecurityReviewRequested?.Invoke(this, offerId);
    }

    /// <summary>
    /// The overflow menu carries the block affordance. Any open overflow
    /// menu is closed first, then the block of the offer's sender is requested.
    /// </summary>
    private void BlockOfferSenderClicked(object? sender, RoutedEventArgs e)
    {
        // Open overflow menus close even when the Tag is unusable and no request is raised.
        OverflowMenuGuard.CloseAll();
        // Here Tag holds the sender's account id, not the offer id.
        if (sender is Button button && button.Tag is string senderAccountId && !string.IsNullOrWhiteSpace(senderAccountId))
            OfferBlockSenderRequested?.Invoke(this, senderAccountId);
    }

    private void ApplyFilter()
    {
        // Mirrored history ids are removed after the content and direction projection, so they
        // never show on this page under any filter.
        var filtered = _allTransfers == null
            ? Array.Empty<TransferViewModel>()
            : TransferActivityProjection.Filter(_allTransfers, _activeContentFilter, _activeDirectionFilter)
                .Where(row => !_mirroredHistoryIds.Contains(row.Id)).ToArray();

        // Expanded state belongs to the PAGE, not the rows: rows
        // are reused across filter changes, so without this reset an expanded
        // row that drops out of view reopens expanded later. Only rows leaving
        // this page collapse.
        foreach (var row in _previewRows.Where(row => !filtered.Contains(row)))
            row.IsDetailsExpanded = false;

        // The snapshot is applied onto the bound collection, so the list keeps its single
        // ItemsSource.
        TransferRows.ApplySnapshot(_visibleTransfers, filtered);
        // The count stays blank only during the first load after a reset, before any non-Loading
        // state has arrived. Later reloads keep showing the count.
        TransferCountText.Text = _screenStateReported && !_listSettledOnce && _screenState == TransfersState.Loading
            ? string.Empty
            : Loc.TP("Transfers_Count", VisibleTransfers.Count);
        UpdateFilterSummary();
        var listEmpty = VisibleTransfers.Count == 0;
        ApplyListStateVisibility(listEmpty);
        UpdateContactOffersVisibility();
    }

    private void ApplyListStateVisibility(bool empty)
    {
        // T1+T2: the filter bar is hidden in empty states (there is nothing to
        // filter) and the card border drops out of the layout when there are no
        // rows.
        var activeFilter = _activeContentFilter.HasValue || _activeDirectionFilter.HasValue;
        // The plain empty state needs state Empty. So an empty list while Loading or in error
        // shows neither empty view and leaves the banner to explain.
        TransfersFilteredEmptyState.IsVisible = empty && activeFilter;
        TransfersEmptyState.IsVisible = empty && !activeFilter && _screenState == TransfersState.Empty;
        // With an active filter the bar stays visible even when nothing matches, so the filter can
        // still be cleared.
        TransferFiltersPanel.IsVisible = !empty || activeFilter;
        TransferListCard.Classes.Set("transferCard", !empty);
        TransferHistoryHeader.IsVisible = !empty || activeFilter;
    }

    private void UpdateFilterSummary()
    {
        var parts = new System.Collections.Generic.List<string>();
        if (_activeContentFilter is { } content)
        {
            parts.Add(Loc.T(content == TransferContentKind.File ? "Transfers_Filter_Files" :
                content == TransferContentKind.Clipboard ? "Transfers_Filter_Clipboard" : "Transfers_Filter_Links"));
        }
        if (_activeDirectionFilter is { } direction)
        {
            parts.Add(Loc.T(direction == TransferDirection.Sent ? "Transfers_Filter_Sent" : "Transfers_Filter_Received"));
        }
        // The leading separator lets the summary follow the count text directly.
        TransferFilterSummaryText.Text = parts.Count == 0 ? "" : "· " + string.Join(" · ", parts);
        // Active filters show beside the count.
        TransferFilterSummaryText.IsVisible = parts.Count > 0;
    }
}
