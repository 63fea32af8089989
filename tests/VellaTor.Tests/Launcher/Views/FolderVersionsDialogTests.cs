using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using VellaTor.Core.Trash;
using VellaTor.Launcher.Cross;
using VellaTor.Launcher.Cross.FolderVersions;
using VellaTor.Launcher.Cross.Models;
using Xunit;

namespace VellaTor.Tests.Launcher.Views;

public class FolderVersionsDialogTests
{
    [AvaloniaFact]
    public void Dialog_lists_a_file_with_the_versions_the_agent_kept_in_the_folder_trash()
    {
        var folder = Directory.CreateTempSubdirectory("fv-dialog-").FullName;
        try
        {
            // As the agent keeps a displaced version: copied into <folder>/.pelverel/trash, then replaced.
            var file = Path.Combine(folder, "notes.txt");
            File.WriteAllText(file, "first\n");
            var trash = new LocalTrashStore(Path.Combine(folder, ".pelverel", "trash"));
            // Off the UI thread: the capture's awaits must not need the blocked dispatcher.
            Assert.NotNull(Task.Run(() => trash.CaptureFileAsync(file, "notes.txt", 1, TrashReason.RemoteReplace,
                "local-overwrite", CancellationToken.None, null)).GetAwaiter().GetResult());
            File.WriteAllText(file, "second\n");

            var dialog = new FolderVersionsDialog(new FolderVersionsContext(
                folder, "Docs", "f1", "u1", Path.Combine(folder, "role"), () => FolderRole.Editor,
                () => false, () => false, (_, _) => Task.FromResult(0), () => "u1"));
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
            Assert.True(versions[1].IsPrimaryActionVisible);
            dialog.Close();
        }
        finally
        {
            Directory.Delete(folder, true);
        }
    }
}
