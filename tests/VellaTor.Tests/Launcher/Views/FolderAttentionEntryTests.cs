using System.Text.Json;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Avalonia.VisualTree;
using RelayServer;
using VellaTor.Launcher.Cross;
using Xunit;

namespace VellaTor.Tests.Launcher.Views;

/// <summary>The window's ways into one folder: Home's Review button and the folder detail's Versions.</summary>
[Collection("VELLATOR_APPDATA_DIR")]
public class FolderAttentionEntryTests
{
    private static void Pump(int ms)
    {
        for (var end = DateTime.UtcNow.AddMilliseconds(ms); DateTime.UtcNow < end; Thread.Sleep(20))
            Dispatcher.UIThread.RunJobs();
    }

    private static void Click(Control button)
    {
        button.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        Pump(300);
    }

    private static T Named<T>(MainWindow window, string name) where T : Control =>
        window.GetVisualDescendants().OfType<T>().First(c => (Avalonia.Automation.AutomationProperties.GetAutomationId(c) ?? c.Name) == name);

    [AvaloniaFact]
    public void Review_on_Home_opens_the_detail_of_the_folder_that_needs_attention()
    {
        // A file over the relay's upload ceiling (a sparse one) is held back, which Home names with Review.
        using var run = new AccountSettingsWindowTests.Run();
        AccountSettingsWindowTests.Run.WaitFor(() => JsonDocument.Parse(run.Saved("Folders")).RootElement.GetArrayLength() > 0);
        var folder = JsonDocument.Parse(run.Saved("Folders")).RootElement[0];
        using (var big = File.Create(Path.Combine(folder.GetProperty("LocalPath").GetString()!, "big.bin")))
            big.SetLength(RelayState.MaxUploadBytes + 1);

        var review = run.Get<Button>("SyncAttentionActionButton");
        // The agent reads the file and keeps a copy in its object store before it names the refusal:
        // beside the suite's other writers with every core kept busy that took over a minute.
        AccountSettingsWindowTests.Run.WaitFor(() => review.IsVisible, 180);
        Click(review);

        Assert.True(run.Get<Grid>("FolderDetailOverlay").IsVisible);
        Assert.StartsWith(folder.GetProperty("DisplayName").GetString()!, run.Get<TextBlock>("FolderDetailTitle").Text);
    }

    [Fact]
    public void Home_names_a_running_folder_in_conflict_whose_report_gives_no_cause()
    {
        var now = DateTimeOffset.UtcNow;
        var folder = new FolderViewModel { FolderId = "f_docs", DisplayName = "Docs", AttentionReason = "1 conflict to resolve" };
        var report = new VellaTor.Core.Sync.SyncStatusReport
        {
            FolderId = "f_docs", ReportSequence = 1, Phase = VellaTor.Core.Sync.SyncPhase.Conflict, ConflictDecisionsRequired = 1,
        };

        var target = MainWindow.SelectSyncAttentionTarget([folder],
            [new VellaTor.Launcher.Cross.State.StructuredFolderStatusObservation("f_docs", true, report, now, false, false, false, false)], now);

        Assert.Equal("f_docs", target?.FolderId);
    }

    [AvaloniaFact]
    public void The_folder_detail_on_the_Folders_page_opens_the_folders_versions() => HeadlessWindow.WithWindow((window, _) =>
    {
        Pump(1000);
        Click(Named<Button>(window, "NavFolders"));
        Click(Named<Button>(window, "FolderDetails_f_saved"));
        Assert.True(Named<Grid>(window, "FolderDetailOverlay").IsVisible);

        Click(Named<Button>(window, "FolderDetailVersionsButton"));
        FolderVersionsDialog? dialog = null;
        for (var end = DateTime.UtcNow.AddSeconds(10); dialog is null && DateTime.UtcNow < end; Pump(100))
            dialog = window.OwnedWindows.OfType<FolderVersionsDialog>().FirstOrDefault();

        Assert.NotNull(dialog);
        // The dialog is the folder's own: it is headed with the folder's name.
        Assert.Contains(dialog!.GetVisualDescendants().OfType<TextBlock>(), t => t.Text == "Docs" && t.IsEffectivelyVisible);
        dialog.Close();
    }, prepare: (dir, relay) =>
    {
        HeadlessWindow.SaveProfile(dir, relay, ("f_saved", "Docs"));
    });
}
