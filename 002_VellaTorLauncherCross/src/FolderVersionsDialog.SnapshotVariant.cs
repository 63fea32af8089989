using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using VellaTor.Launcher.Cross.Compression.Diff;
using VellaTor.Launcher.Cross.FolderVersions;
using VellaTor.Launcher.Cross.Localization;

namespace VellaTor.Launcher.Cross;

/// <summary>
/// Modal browser for past snapshots of one destination folder, with
/// Compare / Revert / Restore / Open / Save as / Delete actions. Reads go
/// through the shared <see cref="FolderVersionService"/> instance.
/// </summary>
public partial class FolderVersionsDialog : Window
{
/// <summary>
/// Render the diff result into the "changed files" section. An unchanged
/// diff gets the "same snapshot" line; otherwise the service summarises the
/// diff. Drift is counted against the files currently on disk.</summary>
private void ApplyDiffState(FolderVersionDiff? diff)
{
    // Ids must be unique, because SingleOrDefault throws on duplicates. With no match it falls
    // back to the first row, and with no list it stays null.
    var snap = _snapshots?.SingleOrDefault(s => s.Row.Id == SelectedId)
        ?? _snapshots?.FirstOrDefault();

    // Only a non-null diff without changes gets the "same" line. A null diff still goes to
    // SummarizeDiff.
    DiffSummaryText = diff is { HasAnyChange: false }
        ? FolderVersionLocalization.TrFv("FolderVersions_Diff_Same", "The snapshot matches the live folder — no file changed.")
        : FolderVersionService.SummarizeDiff(diff);

    // With no snapshot row there is nothing to compare against, so drift counts as zero.
    int drifted = snap is null
        ? 0
        : FolderVersionService.CountDriftedPaths(destinationFolder, snap.Row, diff);

    // How many rows the user would see if we expanded the diff right now.
    int expandable = diff is null
        ? 0
        : FolderVersionService.ExpandedLines(destinationFolder, snap?.Row, diff, includeUnchanged: true).Count;

    // The repair lines are filled before the visibility flags, so the block never shows stale
    // counts.
    BuildRepairPlanSummary(diff, snap, drifted);

    // Show the diff when something drifted or the diff still has per-file
    // lines to show. If the folder is unchanged AND the diff is empty, hide
    // the block.
    bool showDiffBlock = drifted > 0 || expandable > 0;
    ShowDiffBlock = showDiffBlock;

    // The summary line and Show all / Hide buttons only make sense while the
    // whole drift section is on screen.
    bool showDriftControls = showDiffBlock && (drifted > 0 || expandable > 0);
    ShowDiffControls = showDriftControls;
    ToggleDiffButtonText = LT(ShowAllDiffLines
        ? "FolderVersions_Diff_Hide"
        : "FolderVersions_Diff_Show");

    // Revert is useful whenever any live file still disagrees with the
    // snapshot, or the current diff has changes and was built for another
    // row than the selected one.
    RevertEnabled = drifted > 0
        || (diff?.HasAnyChange ?? false) && _selectedDiffSourceId != SelectedId;

    RefreshDeleteAvailability();
}

/// <summary>Fills the create / remove / change repair lines from the diff's
/// per-kind counts.</summary>
private void BuildRepairPlanSummary(FolderVersionDiff? diff, SnapshotView? snap, int liveDriftedPaths)
{
    // Each line shows the diff's own count for its kind. For example, Added 2, Removed 0,
    // Modified 1 gives 2/0/1.
    int? added = diff?.AddedCount;
    int? removed = diff?.RemovedCount;
    int? modified = diff?.ModifiedCount;

    // These accents match the pill backgrounds in the XAML. Change both together.
    RepairAdded = BuildRepairLine(
        "#FFFF8A3D",
        FolderVersionLocalization.TrFv("FolderVersions_RepairCreate", "Create"),
        "‹",
        added,
        FolderVersionLocalization.TrFv("FolderVersions_RepairCreateScope", "files missing from the folder"));
    RepairRemoved = BuildRepairLine(
        "#FFE05C73",
        FolderVersionLocalization.TrFv("FolderVersions_RepairRemove", "Remove"),
        "×",
        removed,
        FolderVersionLocalization.TrFv("FolderVersions_RepairRemoveScope", "extra files added later"));
    RepairModified = BuildRepairLine(
        "#FFF3B34D",
        FolderVersionLocalization.TrFv("FolderVersions_RepairChange", "Change"),
        "›",
        modified,
        FolderVersionLocalization.TrFv("FolderVersions_RepairChangeScope", "files whose content differs"));
}

private static RepairLineView BuildRepairLine(
    string accent,
    string title,
    string marker,
    int? count,
    string scope)
{
    // A null or negative count becomes 0. For example, -2 gives "No file in this direction" and "0
    // files".
    int value = Math.Max(0, count ?? 0);
    string description = value > 0
        ? string.Format(
            CultureInfo.InvariantCulture,
            FolderVersionLocalization.TrFv("FolderVersions_RepairLine", "{0} {1} · requires {2} source"),
            value,
            scope,
            value == 1 ? "1" : value.ToString(CultureInfo.InvariantCulture))
        : FolderVersionLocalization.TrFv(
            "FolderVersions_RepairNone",
            "No file in this direction");

    // RepairLineView takes marker before title, which is the reverse of this method's parameter
    // order.
    return new RepairLineView(
        accent,
        marker,
        title,
        description,
        value > 0
            ? string.Format(CultureInfo.InvariantCulture,
                FolderVersionLocalization.TrFv("FolderVersions_RepairCount", "{0} files"),
                value)
            : FolderVersionLocalization.TrFv("FolderVersions_RepairCountNone", "0 files"));
}

/// <summary>Pick snapshot → resolve folder identity → load the previews →
/// publish them.</summary>
private async Task LoadAsync(long? preferredSelection = null)
{
    var svc = FolderVersionService.Shared;

    FolderVersioningUnsupported = NodeVersioningPolicy.IsDestinationCompareUnsupported(svc.NodeKind);
    WindowSubtitle = FolderVersioningUnsupported
        ? LT("FolderVersions_Subtitle_Node3")
        : LT("FolderVersions_Subtitle");

    // The counter value after this call chooses the not-found message below: 1 gives the plain
    // text and later loads give the folder text.
    var serialized = Interlocked.Increment(ref _diffSerial);
    // ConfigureAwait(true) resumes on the UI thread, which the bound properties set after each
    // await require.
    var resolvedDetail = await svc.ResolveDestinationAsync(sourceId, destinationFolder).ConfigureAwait(true);

    // An unresolved destination skips the page read and shows an empty list.
    var all = resolvedDetail is null
        ? new List<SnapshotView>()
        : await ReadVersionPageAsync(0).ConfigureAwait(true);

    Snapshots = all;

    // Pick the starting selection. Preference order:
    //   1. caller-supplied preference (used right after a revert to keep
    //      the user's row highlighted);
    //   2. keep whatever row is already selected, if it still exists;
    //   3. the current (newest) snapshot, falling back to the first row.
    long? pick = preferredSelection ?? SelectedId;
    if (pick is null || _snapshots.All(s => s.Row.Id != pick))
    {
        // Among current rows the newest CreatedAtUtcMs wins. An empty list leaves pick null, which
        // leads into the not-found branch.
        pick = _snapshots
                   .Where(s => s.Row.IsCurrent)
                   .OrderByDescending(s => s.Row.CreatedAtUtcMs)
                   .FirstOrDefault()?.Row.Id
              ?? _snapshots.FirstOrDefault()?.Row.Id;
    }
    SelectedId = pick;

    VisibleVersionCount = Versions.Count;

    // Reached when the destination did not resolve or no row could be selected.
    if (resolvedDetail is null || !SelectedId.HasValue)
    {
        _destinationDetail = null;
        _createdUtc = DateTime.UtcNow;
        Reason = LT(serialized == 1
            ? "FolderVersions_NotFound"
            : "FolderVersions_NotFound_Folder");
        FileCount = FormatNumber(0);
        Size = FormatBytes(0);
        CreatedUtc = FormatUtc(_createdUtc);
        Author = LT("Column_User");
        ApplyFolderIdentityState(null, null);
        // Diff state is cleared before the redraw so nothing from a previous row survives.
        _selectedDiffSourceId = null;
        _currentDiff = null;
        ApplyDiffState(null);
        ReloadSelectionState();
        return;
    }

    await ShowSelectedSnapshotAsync().ConfigureAwait(true);
}

/// <summary>Folder diff preview for one snapshot. The full diff is kept in a
/// private field and the <see cref="DiffLines"/> collection gets the rows
/// chosen by the display rule. The keepRepairSummary flag keeps the current
/// repair summary instead of resetting it.</summary>
private async Task LoadDiffsAsync(SnapshotView snapshot, bool keepRepairSummary = false)
{
    var svc = FolderVersionService.Shared;
    // The cached detail is reused and is only stored after a diff was built.
    var detail = _destinationDetail
        ?? await svc.ResolveDestinationAsync(sourceId, destinationFolder).ConfigureAwait(true);
    if (detail is null)
    {
        _currentDiff = null;
        ApplyFolderIdentityState(null, null);
        ApplyDiffState(null);
        DiffLines = Array.Empty<FolderVersions.DiffLine>();
        return;
    }

    // Read only the selected snapshot and the live files' metadata.
    var fromSet = snapshot.Row.IsCurrent
        ? (await ReadVersionPageAsync(0).ConfigureAwait(true))
        .First(s => s.Row.IsCurrent)
        : await svc.LoadSnapshotAsync(snapshot.Row.Id).ConfigureAwait(true);
    var built = await svc.BuildFolderDiffAsync(detail.Row.DestinationFolderPath, fromSet, null).ConfigureAwait(true);
    // A failed build clears the view the same way as an unresolved destination.
    if (built is null)
    {
        _currentDiff = null;
        ApplyFolderIdentityState(null, null);
        ApplyDiffState(null);
        DiffLines = Array.Empty<FolderVersions.DiffLine>();
        return;
    }
    // A failed build is not cached, so the next call resolves the destination again.
    _destinationDetail = detail;

    var primaryManifest = await FolderVersionService.LoadPrimaryStoreAsync().ConfigureAwait(true);

    _currentDiff = built;
    ApplyFolderIdentityState(detail, primaryManifest);
    // This must be set before ApplyDiffState, which compares it with SelectedId to decide whether
    // Revert is enabled.
    _selectedDiffSourceId = snapshot.Row.Id;
    ApplyDiffState(built);
    if (!keepRepairSummary) RepairSummary.Reset();
    // The drift refresh counts only changed lines, whatever ShowAllDiffLines says.
    await RefreshRepairDriftCountAsync(
            snapshot,
            primaryManifest,
            FolderVersionService.ExpandedLines(
                detail.Row.DestinationFolderPath,
                snapshot.Row,
                built,
                includeUnchanged: false).Count)
        .ConfigureAwait(true);

    // Rows are published last, after the drift count finished, and honour the Show all toggle.
    DiffLines = ApplyDiffDisplayRule(
        FolderVersionService.ExpandedLines(
            detail.Row.DestinationFolderPath,
            snapshot.Row,
            built,
            includeUnchanged: ShowAllDiffLines),
        snapshot.Row,
        GetRemembering(snapshot.Row),
        built,
        ShowAllDiffLines);
}
}
