/*
 * Checks, in a headless view, that a direction filter excluding every loaded transfer hides the
 * general empty state and shows the filtered empty state, with the filter bar still visible. It
 * then checks that clearing the filter brings the row back.
 */
using System.Collections.ObjectModel;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using VellaTor.Launcher.Cross;
using VellaTor.Launcher.Cross.Controls;
using VellaTor.Launcher.Cross.Services;
using Xunit;

namespace VellaTor.Tests.Launcher.Views;

public class TransfersViewTests
{
    [AvaloniaFact]
    public void A_filter_that_matches_nothing_shows_the_filtered_empty_state_and_keeps_the_filter_bar()
    {
        // Points TransferSeenStore at a unique file under the temp folder, so each run uses its
        // own path.
        TransferSeenStore.PathOverride = Path.Combine(Path.GetTempPath(), $"seen-{Guid.NewGuid():N}.json");
        var view = new TransfersView();
        view.LoadTransfers(new ObservableCollection<TransferViewModel>
        {
            new() { Id = "t1", FileName = "report.pdf", Direction = TransferDirection.Received, ContentKind = TransferContentKind.File },
        });

        // The only transfer was received, so filtering to sent leaves nothing visible.
        view.SetDirectionFilter(TransferDirection.Sent);

        Assert.Empty(view.VisibleTransfers);
        Assert.True(view.FindControl<Border>("TransfersFilteredEmptyState")!.IsVisible);
        Assert.True(view.FindControl<Grid>("TransferFiltersPanel")!.IsVisible);
        Assert.False(view.FindControl<EmptyStateView>("TransfersEmptyState")!.IsVisible);

        // Passing null clears the direction filter.
        view.SetDirectionFilter(null);

        Assert.Single(view.VisibleTransfers);
        Assert.False(view.FindControl<Border>("TransfersFilteredEmptyState")!.IsVisible);
    }
}
