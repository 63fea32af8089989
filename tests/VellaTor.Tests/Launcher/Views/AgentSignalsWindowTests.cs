using System.Diagnostics;
using System.Reflection;
using System.Text.Json;
using Avalonia.Controls;
using Avalonia.Controls.Notifications;
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using Avalonia.VisualTree;
using VellaTor.Core.Sync;
using VellaTor.Launcher.Cross;
using VellaTor.Launcher.Cross.Controls;
using VellaTor.Launcher.Cross.Services;
using Xunit;

namespace VellaTor.Tests.Launcher.Views;

[Collection("VELLATOR_APPDATA_DIR")]
public class AgentSignalsWindowTests
{
    /// <summary>
    /// Field and method lookups below use these flags; a member made static or public would not be
    /// found, and the ! dereference after the lookup would throw.
    /// </summary>
    private const BindingFlags Private = BindingFlags.Instance | BindingFlags.NonPublic;

    private static void Pump(int ms)
    {
        // Runs queued UI-thread jobs in rounds 20 ms apart until the time is up; Pump(1000) allows
        // roughly 50 rounds.
        for (var end = DateTime.UtcNow.AddMilliseconds(ms); DateTime.UtcNow < end; Thread.Sleep(20))
            Dispatcher.UIThread.RunJobs();
    }

    /// <summary>
    /// A window on a saved profile with the folder Docs (f_saved); the body gets the window, the profile, the
    /// folder, and the runner's own event (Raise) and stdout (OnLine) paths of a run of that folder, as a
    /// started agent feeds them.
    /// </summary>
    private static void WithRun(Action<MainWindow, string, string, Action<AgentUiEventKind, string?>, Action<string>> body)
    {
        // Set by the profile set-up passed last to WithWindow, then handed to both the Run and the
        // body.
        string? folder = null;
        HeadlessWindow.WithWindow((window, dir) =>
        {
            var runner = (FolderRunnerService)typeof(MainWindow).GetField("_folderRunner", Private)!.GetValue(window)!;
            var generation = ((AccountGenerationGate)typeof(MainWindow).GetField("_accountGeneration", Private)!.GetValue(window)!).Capture();
            // A Run of f_saved with id run-1, an unstarted Process and the account generation
            // captured just above.
            var run = Activator.CreateInstance(typeof(FolderRunnerService).GetNestedType("Run", BindingFlags.NonPublic)!,
                "f_saved", folder, new Process(), "run-1", generation)!;
            // Raise gets a trailing false, and OnLine a false and a callback that drops its line,
            // the same on every call the body makes.
            body(window, dir, folder!,
                (kind, line) => typeof(FolderRunnerService).GetMethod("Raise", Private)!.Invoke(runner, [run, kind, line, false]),
                line => typeof(FolderRunnerService).GetMethod("OnLine", Private)!
                    .Invoke(runner, [run, line, false, (Action<string>)(_ => { })]));
        }, null, (dir, relay) =>
        {
            folder = HeadlessWindow.SaveProfile(dir, relay, ("f_saved", "Docs"))[0];
        });
    }

    [AvaloniaFact]
    public void Agent_lines_through_the_runner_reach_the_footer_and_the_received_files_card() => WithRun((window, _, _, Raise, Line) =>
    {
        Raise(AgentUiEventKind.Started, null);
        Line("[sync][METRICS] plan-add size=209715200 type=UPLOAD path=video.mp4");
        // 104857600 of 209715200 bytes is exactly half, which Home shows as Uploading 50%.
        Line("[sync][METRICS] upload-progress path=video.mp4 done=104857600 total=209715200 wire-done=104857600 wire-total=209715200");
        Pump(1000);
        // Home shows the progress.
        Assert.True(window.GetVisualDescendants().OfType<StackPanel>().Single(c => c.Name == "SyncProgressPanel").IsVisible);
        Assert.Equal("Uploading 50%", window.GetVisualDescendants().OfType<TextBlock>().Single(c => c.Name == "ProgressTextBlock").Text);

        // The card's body is the file name alone, not the docs/ path the notice carries.
        Line(InboundFileNotice.Format("docs/report.pdf", 1, "laptop"));
        Pump(1500);
        Assert.True(window.FindControl<NotificationCard>("InAppNotificationCard")!.IsVisible);
        Assert.Equal("File received", window.FindControl<TextBlock>("InAppNotificationTitle")!.Text);
        Assert.Equal("report.pdf", window.FindControl<TextBlock>("InAppNotificationBody")!.Text);
    });

    [AvaloniaFact]
    public void A_root_moved_away_under_a_structured_agent_shows_folder_deleted_and_parks_it() => WithRun((window, dir, folder, Raise, Line) =>
    {
        var nav = window.GetVisualDescendants().OfType<Button>().First(b => b.Name == "NavFolders");
        nav.RaiseEvent(new Avalonia.Interactivity.RoutedEventArgs(Button.ClickEvent));
        var view = window.GetVisualDescendants().OfType<FolderMembersView>().Single();
        List<string?> Texts()
        {
            // Each read waits 300 ms and forces layout, so the visibility checked follows the last
            // line fed.
            Pump(300);
            window.UpdateLayout();
            return view.GetVisualDescendants().OfType<TextBlock>().Where(t => t.IsEffectivelyVisible).Select(t => t.Text).ToList();
        }

        // The agent's structured status (up to date), then the root moved away and its last lines.
        Raise(AgentUiEventKind.Started, null);
        // A synced, verified report in the agent's structured log-line form, which the view reads
        // as Up to date.
        Line(new SyncStatusReport { FolderId = "f_saved", ReportSequence = 1, ReportedAtUtc = DateTimeOffset.UtcNow,
            Phase = SyncPhase.Synced, Verified = true, LastVerifiedUtc = DateTimeOffset.UtcNow }.ToLogLine());
        Assert.Contains("Up to date", Texts());
        // The root really leaves the disk before the removal line and the exit reach the runner.
        Directory.Move(folder, folder + "-moved");
        Line($"[sync][REMOVED] reason=SYNC_FOLDER_REMOVED Sync folder was deleted ({folder}); stopping sync for this folder.");
        Raise(AgentUiEventKind.Exited, "exit code 143");

        var texts = Texts();
        Assert.Contains("Folder deleted", texts);
        Assert.Equal("1", view.GetVisualDescendants().OfType<TextBlock>().First(t => t.Name == "FilterNeedsAttentionCount").Text);
        // Spaces are stripped so the match holds however the settings file is indented.
        Assert.Contains("\"RootMissingParked\":true", File.ReadAllText(Path.Combine(dir, "launcher-settings.json")).Replace(" ", ""));
    });

    [AvaloniaFact]
    public void A_start_held_back_by_a_custody_park_is_made_once_the_hold_is_gone()
    {
        using var run = new AccountSettingsWindowTests.Run();
        var runner = (FolderRunnerService)typeof(MainWindow).GetField("_folderRunner", Private)!.GetValue(run.Window)!;
        AccountSettingsWindowTests.Run.WaitFor(() => runner.IsRunning);
        run.Click("StopButton");
        AccountSettingsWindowTests.Run.WaitFor(() => !runner.IsRunning);

        // Start while the account's local stores are held: the folder is held back.
        runner.HoldCustodyPark();
        run.Click("StartButton");
        // A fixed wait, not WaitFor: the check is that nothing starts within 3 s.
        AccountSettingsWindowTests.Run.Pump(3000);
        Assert.False(runner.IsRunning);

        runner.ReleaseCustodyParkHold();
        // No second Start click: releasing the hold alone lets the held-back start go ahead,
        // within 15 s.
        AccountSettingsWindowTests.Run.WaitFor(() => runner.IsRunning, 15);
    }

    [AvaloniaFact]
    public void A_killed_agent_starts_again_while_the_account_folder_list_is_unconfirmed()
    {
        using var run = new AccountSettingsWindowTests.Run();
        var runner = (FolderRunnerService)typeof(MainWindow).GetField("_folderRunner", Private)!.GetValue(run.Window)!;
        // The guest adds an e-mail: the sign-in lists the account's folders.
        run.AddEmail("rearm@example.com");
        AccountSettingsWindowTests.Run.Pump(2000);
        AccountSettingsWindowTests.Run.WaitFor(() => runner.IsRunning);

        // A folder list that failed (refused or timed out) leaves only local creations known live.
        typeof(MainWindow).GetMethod("ResetKnownLiveServerFolderIds", Private)!.Invoke(run.Window, null);
        // kill -9 of the folder's agent: a new one starts.
        var agent = runner.CaptureCustodyProcesses().Single().ProcessId;
        Process.GetProcessById(agent).Kill();
        AccountSettingsWindowTests.Run.WaitFor(() => runner.CaptureCustodyProcesses().Any(p => p.ProcessId != agent), 20);
    }
}
