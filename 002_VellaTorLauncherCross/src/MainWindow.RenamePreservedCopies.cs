/*
 * Shows the retained rename-preserved copies of the folder whose detail is open. Each render
 * starts a background load stamped with a new generation, and only the newest load's result is
 * applied. Applying builds a text signature of the rows and rebuilds them only when it differs
 * from the last one. Each row's Open and Dismiss buttons carry their entry in Tag, and the click
 * handlers resolve the open folder's root again before acting. A dismiss refreshes the whole
 * folder detail.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using VellaTor.Core.Diagnostics;
using VellaTor.Core.Localization;
using VellaTor.Core.Sync;
using VellaTor.Launcher.Cross.State;
using VellaTor.Launcher.Cross.Controls;

namespace VellaTor.Launcher.Cross;

// Folder detail's retained rename-preserved copies. Enumeration (a service
// read over local state files) goes off the UI thread under a generation gate,
// so overlapping detail opens and service actions cannot render stale rows.
public partial class MainWindow
{
    // True while the panel has not yet decided visibility.
    internal bool RenamePreservedLoadPending =>
        !_renamePreservedLoad.IsCompleted;

    /// <summary>
    /// operationBusy is stored rather than applied here, because section visibility is decided when
    /// the load completes.
    /// </summary>
    private void RenderRenamePreservedCopies(string? folderRoot, bool operationBusy)
    {
        int generation = ++_renamePreservedGeneration;
        _renamePreservedBusy = operationBusy;
        // Resetting the signature forces the next apply to rebuild, even if the new folder's rows
        // happen to read the same.
        if (folderRoot != _renamePreservedRoot)
        {
            _renamePreservedRoot = folderRoot;
            _renamePreservedSignature = null;
            // Never render one folder's copies under another folder's actions.
            FolderDetailRenamePreservedList.Children.Clear();
            FolderDetailRenamePreservedSection.IsVisible = false;
        }
        // RenamePreservedLoadPending reads this stored task.
        _renamePreservedLoad = LoadRenamePreservedCopiesAsync(generation, folderRoot!);
    }

    private async Task LoadRenamePreservedCopiesAsync(int generation, string folderRoot)
    {
        var listed = await Task.Run(() => RenamePreservedNotices.Load(folderRoot));
        // Example: render 3 starts, render 4 starts before load 3 finishes, and load 3 then
        // returns with 3 != 4, so it is dropped.
        if (generation != _renamePreservedGeneration) return;
        ApplyRenamePreservedCopies(folderRoot, listed);
    }

    // Rows are stable widgets: same content keeps them, so an open keyboard
    // focus inside them survives refreshes. Only rebuilt on a real change.
    private void ApplyRenamePreservedCopies(
        string folderRoot,
        IReadOnlyList<(RenamePreservedCopyEntry Entry, bool Dismissible, bool ParentMismatch)> listed)
    {
        var entries = listed.Select(item => item.Entry).ToList();
        var texts = listed.Select(item => RenamePreservedNotices.Describe(item.Entry, item.ParentMismatch)).ToList();
        // The signature covers the folder root, both localized button labels (so a language change
        // rebuilds the rows) and each entry's dismiss key, path, dismissibility and text,
        // separated by tabs within a row and by newlines between rows.
        var signature = string.Join("\n", new[] { folderRoot ?? string.Empty, Loc.T("FolderDetail_RenamePreserved_Open"), Loc.T("FolderDetail_RenamePreserved_Dismiss") }
            .Concat(listed.Select((item, index) => $"{item.Entry.DismissKey()}\t{item.Entry.PreservedRelativePath}\t{item.Dismissible}\t{texts[index]}")));
        // Visibility is set before the signature check so that a change in the busy flag still
        // hides or shows unchanged rows.
        FolderDetailRenamePreservedSection.IsVisible = entries.Count > 0 && !_renamePreservedBusy;
        if (signature == _renamePreservedSignature) return;
        _renamePreservedSignature = signature;
        FolderDetailRenamePreservedList.Children.Clear();
        for (var index = 0; index < entries.Count; index++)
        {
            var entry = entries[index];
            var text = texts[index];
            var textBlock = new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap };
            // Names and automation ids use the row position, so the same index identifies a
            // different entry after a rebuild.
            textBlock.Name = $"FolderDetailRenamePreservedText_{index}";
            AutomationProperties.SetAutomationId(textBlock, textBlock.Name);
            var open = new Button
            {
                Content = Loc.T("FolderDetail_RenamePreserved_Open"),
                Tag = entry,
                Margin = new Thickness(0, 0, 8, 0)
            };
            open.Name = $"FolderDetailRenamePreservedOpen_{index}";
            AutomationProperties.SetAutomationId(open, open.Name);
            open.Click += RenamePreservedOpenClicked;
            var dismiss = new Button
            {
                Content = Loc.T("FolderDetail_RenamePreserved_Dismiss"),
                Tag = entry
            };
            dismiss.Name = $"FolderDetailRenamePreservedDismiss_{index}";
            AutomationProperties.SetAutomationId(dismiss, dismiss.Name);
            dismiss.Click += RenamePreservedDismissClicked;
            var actions = new WrapPanel { Orientation = Orientation.Horizontal };
            actions.Children.Add(open);
            // The dismiss button is built for every row but only added when the entry is
            // dismissible.
            if (listed[index].Dismissible) actions.Children.Add(dismiss);
            var panel = new StackPanel { Spacing = 6 };
            panel.Children.Add(textBlock);
            panel.Children.Add(actions);
            FolderDetailRenamePreservedList.Children.Add(panel);
        }
    }

    /// <summary>
    /// Null when no detail is open or no view model has the open id.
    /// </summary>
    private string? OpenFolderDetailRoot() =>
        _folderDetailOpenFolderId is null ? null :
        _folderViewModels.FirstOrDefault(folder =>
            folder.FolderId == _folderDetailOpenFolderId)?.LocalPath;

    private void RenamePreservedOpenClicked(object? sender, RoutedEventArgs e)
    {
        if (sender is not Button { Tag: RenamePreservedCopyEntry entry }) return;
        var folderRoot = OpenFolderDetailRoot();
        if (folderRoot is null) return;
        // An active preserved file must be revealed as a FILE (it may sit in
        // a folder that itself conflicts, so opening its folder alone could
        // not show it); parked copies reveal the folder they preserve under.
        var actionTarget = RenamePreservedNotices.RevealTarget(folderRoot, entry);
        // A conditional binds looser than ||, so the fallback to the folder root applies only to
        // the non-file branch. A missing target opens its parent directory, or the root when it
        // has none.
        var opened = File.Exists(actionTarget)
            ? FolderOpener.TryRevealInFolder(actionTarget)
            : FolderOpener.TryOpen(Directory.Exists(actionTarget)
                ? actionTarget
                : Path.GetDirectoryName(actionTarget) ?? folderRoot)
                || FolderOpener.TryOpen(folderRoot);
        // On failure the target is sent as a telemetry notice and a toast is shown.
        if (opened) return;
        Telemetry.CaptureNotice(
            $"Could not open the folder of a rename-preserved copy: {actionTarget}",
            "folder-open-ui", new[] { "folder-open-failed-rename-preserved" });
        ShowToast(Loc.T("Main_ToastTitle_Folders"), Loc.T("Folders_OpenFolderFailed"));
    }

    private void RenamePreservedDismissClicked(object? sender, RoutedEventArgs e)
    {
        if (sender is not Button { Tag: RenamePreservedCopyEntry entry }) return;
        var folderRoot = OpenFolderDetailRoot();
        if (folderRoot is null) return;
        var openFolderId = _folderDetailOpenFolderId;
        if (openFolderId is null) return;
        // A failed dismissal shows a toast, but the detail is repopulated either way.
        if (!RenamePreservedCopiesListing.Dismiss(
                RenamePreservedNotices.ServiceRoot(folderRoot), entry.DismissKey()))
        {
            ShowToast(Loc.T("Main_ToastTitle_Folders"), Loc.T("FolderDetail_RenamePreserved_DismissFailed"));
        }
        PopulateFolderDetail(openFolderId);
    }
}
