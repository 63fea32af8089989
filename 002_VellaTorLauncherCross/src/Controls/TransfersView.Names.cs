using System;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;

namespace VellaTor.Launcher.Cross.Controls;

// The page is built in code (Populate); its named controls are read back from its scope.
public partial class TransfersView
{
    private void InitializeComponent(bool loadXaml = true)
    {
        if (loadXaml) Populate(NoServices.Instance, this);
    }

    private ItemsControl TransfersList => this.Get<ItemsControl>(nameof(TransfersList));
    private StateBannerView TransfersStateBanner => this.Get<StateBannerView>(nameof(TransfersStateBanner));
    private Border ContactOffersCard => this.Get<Border>(nameof(ContactOffersCard));
    private TextBlock ContactOffersCountText => this.Get<TextBlock>(nameof(ContactOffersCountText));
    private ItemsControl ContactOffersList => this.Get<ItemsControl>(nameof(ContactOffersList));
    private Border ContactClipboardProcessedCard => this.Get<Border>(nameof(ContactClipboardProcessedCard));
    private ItemsControl ContactClipboardProcessedList => this.Get<ItemsControl>(nameof(ContactClipboardProcessedList));
    private Border TransferHistoryHeader => this.Get<Border>(nameof(TransferHistoryHeader));
    private TextBlock TransferCountText => this.Get<TextBlock>(nameof(TransferCountText));
    private TextBlock TransferFilterSummaryText => this.Get<TextBlock>(nameof(TransferFilterSummaryText));
    private Grid TransferFiltersPanel => this.Get<Grid>(nameof(TransferFiltersPanel));
    private Border TransferListCard => this.Get<Border>(nameof(TransferListCard));
    private EmptyStateView TransfersEmptyState => this.Get<EmptyStateView>(nameof(TransfersEmptyState));
    private Border TransfersFilteredEmptyState => this.Get<Border>(nameof(TransfersFilteredEmptyState));
    private ToggleButton ContentFilterAllButton => this.Get<ToggleButton>(nameof(ContentFilterAllButton));
    private ToggleButton ContentFilterFilesButton => this.Get<ToggleButton>(nameof(ContentFilterFilesButton));
    private ToggleButton ContentFilterClipboardButton => this.Get<ToggleButton>(nameof(ContentFilterClipboardButton));
    private ToggleButton ContentFilterLinksButton => this.Get<ToggleButton>(nameof(ContentFilterLinksButton));
    private ToggleButton FilterAllButton => this.Get<ToggleButton>(nameof(FilterAllButton));
    private ToggleButton FilterSentButton => this.Get<ToggleButton>(nameof(FilterSentButton));
    private ToggleButton FilterReceivedButton => this.Get<ToggleButton>(nameof(FilterReceivedButton));

    private sealed class NoServices : IServiceProvider
    {
        public static readonly NoServices Instance = new();
        public object? GetService(Type serviceType) => null;
    }
}
