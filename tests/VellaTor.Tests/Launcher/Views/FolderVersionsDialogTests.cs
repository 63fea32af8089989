using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Avalonia.VisualTree;
using VellaTor.Core.Trash;
using VellaTor.Launcher.Cross;
using VellaTor.Launcher.Cross.FolderVersions;
using VellaTor.Launcher.Cross.Models;
using Xunit;

namespace VellaTor.Tests.Launcher.Views;

public class FolderVersionsDialogTests
{
    /// <summary>
    /// The dialog on a folder whose notes.txt ("second") has an earlier version ("first") kept as the
    /// agent keeps a displaced one: copied into &lt;folder&gt;/.pelverel/trash, then replaced. The trash also
    /// holds the .vellator.dir marker of a folder deleted here, which is no file of the list.
    /// </summary>
    private static FolderVersionsDialog OpenOnNotes(string folder, bool agentRunning)
    {
        var file = Path.Combine(folder, "notes.txt");
        File.WriteAllText(file, "first\n");
        var trash = new LocalTrashStore(Path.Combine(folder, ".pelverel", "trash"));
        // Off the UI thread: the capture's awaits must not need the blocked dispatcher.
        Assert.NotNull(Task.Run(() => trash.CaptureFileAsync(file, "notes.txt", 1, TrashReason.RemoteReplace,
            "local-overwrite", CancellationToken.None, null)).GetAwaiter().GetResult());
        File.WriteAllText(file, "second\n");
        File.WriteAllText(Path.Combine(folder, "marker"), "");
        Assert.NotNull(Task.Run(() => trash.CaptureFileAsync(Path.Combine(folder, "marker"), "old/.vellator.dir", 1, TrashReason.LocalDelete,
            "watcher", CancellationToken.None, null)).GetAwaiter().GetResult());
        File.Delete(Path.Combine(folder, "marker"));
        return new FolderVersionsDialog(new FolderVersionsContext(
            folder, "Docs", "f1", "u1", Path.Combine(folder, "role"), () => FolderRole.Editor,
            () => false, () => agentRunning, (_, _) => Task.FromResult(0), () => "u1"));
    }

    [AvaloniaFact]
    public void Dialog_lists_a_file_with_the_versions_the_agent_kept_in_the_folder_trash()
    {
        var folder = Directory.CreateTempSubdirectory("fv-dialog-").FullName;
        try
        {
            var file = Path.Combine(folder, "notes.txt");
            var dialog = OpenOnNotes(folder, agentRunning: false);
            dialog.Show();
            for (var i = 0; i < 200 && dialog.ViewModel.SelectedVersions.Count == 0; i++)
            {
                Dispatcher.UIThread.RunJobs();
                Thread.Sleep(10);
            }

            var files = dialog.FindControl<ListBox>("FileList")!;
            Assert.Equal("notes.txt", Assert.IsType<FileRowViewModel>(Assert.Single(files.Items)).RelativePath);
            var versions = dialog.FindControl<ItemsControl>("VersionList")!.Items.Cast<VersionRowViewModel>().ToList();
            Assert.Equal(2, versions.Count);
            Assert.True(versions[0].IsCurrent);

            // The earlier version's row carries its own buttons: Restore this version writes it back.
            dialog.UpdateLayout();
            var revert = dialog.GetVisualDescendants().OfType<Button>()
                .Single(b => AutomationProperties.GetAutomationId(b) == "FolderVersionsRevert" && b.IsEffectivelyVisible);
            Assert.Same(versions[1], revert.DataContext);
            Assert.Contains(dialog.GetVisualDescendants().OfType<TextBlock>(), t => t.Text == "Version 1");
            revert.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            for (var i = 0; i < 200 && File.ReadAllText(file) != "first\n"; i++)
            {
                Dispatcher.UIThread.RunJobs();
                Thread.Sleep(10);
            }
            Assert.Equal("first\n", File.ReadAllText(file));
            dialog.Close();
        }
        finally
        {
            Directory.Delete(folder, true);
        }
    }

    [AvaloniaFact]
    public void After_a_restore_the_open_list_shows_the_version_the_running_agent_took_it_up_as()
    {
        var folder = Directory.CreateTempSubdirectory("fv-dialog-").FullName;
        try
        {
            var file = Path.Combine(folder, "notes.txt");
            var dialog = OpenOnNotes(folder, agentRunning: true);
            // The folder's agent runs: it keeps the live manifest while the view holds its lease; the
            // manifest holds every synced entry, subfolder dirV/sub's .vellator.dir marker too.
            var manifest = Path.Combine(folder, ".pelverel", "live-versions-manifest.json");
            void Live(int version) => File.WriteAllText(manifest,
                $"{{\"schemaVersion\":1,\"files\":[{{\"path\":\"dirV/sub/.vellator.dir\",\"version\":1,\"hash\":\"m\"}},"
                + $"{{\"path\":\"notes.txt\",\"version\":{version},\"hash\":\"h{version}\"}}]}}");
            Live(2);
            dialog.Show();
            bool Shows(string text)
            {
                dialog.UpdateLayout();
                return dialog.GetVisualDescendants().OfType<TextBlock>().Any(t => t.Text == text);
            }
            AccountSettingsWindowTests.Run.WaitFor(() => Shows("Current file · version 2"));
            Assert.Equal("notes.txt", Assert.IsType<FileRowViewModel>(Assert.Single(dialog.FindControl<ListBox>("FileList")!.Items)).RelativePath);

            dialog.GetVisualDescendants().OfType<Button>()
                .Single(b => AutomationProperties.GetAutomationId(b) == "FolderVersionsRevert" && b.IsEffectivelyVisible)
                .RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            AccountSettingsWindowTests.Run.WaitFor(() => File.ReadAllText(file) == "first\n");
            // The agent takes the restored file up as version 3 and rewrites the manifest.
            Live(3);
            AccountSettingsWindowTests.Run.WaitFor(() => Shows("Current file · version 3"));
            dialog.Close();
        }
        finally
        {
            Directory.Delete(folder, true);
        }
    }
}
