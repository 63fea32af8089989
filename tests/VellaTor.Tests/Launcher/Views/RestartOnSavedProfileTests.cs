/*
 * Tests of how a profile starts again. The first test needs no window: it checks that a profile's
 * default sync folder and its app data lie apart. The others open a window on a saved profile, or
 * close and reopen a Run on the same profile, and check what survives. They cover the window
 * title, sign-in state, saved folders, a forwarded invite link, the Transfers sign-in and the log
 * panel's open state.
 */
using System.Text.Json;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Avalonia.VisualTree;
using VellaTor.Launcher.Cross;
using Xunit;

namespace VellaTor.Tests.Launcher.Views;

[Collection("VELLATOR_APPDATA_DIR")]
public class RestartOnSavedProfileTests
{
    [Fact]
    public void A_profile_keeps_its_starter_folder_apart_from_its_app_data()
    {
        var previous = Environment.GetEnvironmentVariable("VELLATOR_APPDATA_DIR");
        try
        {
            // The variable is cleared because the environment wins over --profile; its earlier
            // value is put back in finally.
            Environment.SetEnvironmentVariable("VELLATOR_APPDATA_DIR", null);
            LauncherCommandLine.Apply(LauncherCommandLine.Parse(["--profile", Path.Combine(Path.GetTempPath(), "vt-profile")]));
            // A trailing separator is added to both paths so the prefix test compares whole folder
            // names: a folder named vt-profileX is not counted as inside vt-profile.
            var synced = VellaTor.Launcher.Cross.Helpers.LauncherHelpers.GetDefaultFolder() + Path.DirectorySeparatorChar;
            var appData = LauncherRuntimeOptions.GetVellaTorPath() + Path.DirectorySeparatorChar;

            // Neither path may contain the other, in either direction.
            Assert.False(synced.StartsWith(appData, StringComparison.Ordinal) || appData.StartsWith(synced, StringComparison.Ordinal));
        }
        finally
        {
            Environment.SetEnvironmentVariable("VELLATOR_APPDATA_DIR", previous);
        }
    }

    [AvaloniaFact]
    public void A_saved_profile_opens_signed_in_with_its_folders_and_takes_a_forwarded_link() => HeadlessWindow.WithWindow((window, _) =>
    {
        void Pump(int ms)
        {
            for (var end = DateTime.UtcNow.AddMilliseconds(ms); DateTime.UtcNow < end; Thread.Sleep(20))
                Dispatcher.UIThread.RunJobs();
        }
        void Go(string nav)
        {
            window.GetVisualDescendants().OfType<Button>().First(b => b.Name == nav)
                .RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            Pump(300);
        }
        TextBlock? Text(string text) =>
            window.GetVisualDescendants().OfType<TextBlock>().FirstOrDefault(t => t.Text == text && t.IsEffectivelyVisible);
        Pump(1000);

        // The title comes from the --window-title argument passed below.
        Assert.Equal("Work", window.Title);
        Assert.False(window.FindControl<Grid>("OnboardingOverlay")!.IsVisible);
        Go("NavSettings");
        Assert.NotNull(Text("saved@example.com"));
        Go("NavFolders");
        Assert.NotNull(Text("Docs"));

        // A link a second start forwards reaches the open window: an invite opens the join card.
        App.DeliverInviteUrl("pelverel://join?id=inv_1&secret=s3cret");
        Pump(500);
        // A cleared pending URL shows the open window took the link instead of leaving it for
        // later.
        Assert.Null(App.PendingInviteUrl);
        Assert.True(window.FindControl<Grid>("JoinFolderOverlay")!.IsVisible);
    }, ["--window-title", "Work"], (dir, relay) =>
    {
        // No relay listens: the window opens from what the profile saved.
        HeadlessWindow.SaveProfile(dir, relay, ("f_saved", "Docs"));
    });

    [AvaloniaFact]
    public void A_restart_on_a_signed_in_profile_keeps_Transfers_signed_in()
    {
        using var run = new AccountSettingsWindowTests.Run();
        // Closing and opening the same Run acts as a restart on the same profile.
        run.Close();
        // The second start reads the saved session: its account participant is bound again.
        run.Open();
        run.Click("NavTransfers");
        // Transfers gets three seconds to settle before no visible Signed out text is required.
        AccountSettingsWindowTests.Run.Pump(3000);
        Assert.DoesNotContain(run.Window.GetVisualDescendants().OfType<TextBlock>(), t => t.IsEffectivelyVisible && t.Text == "Signed out");
    }

    [AvaloniaFact]
    public void The_log_panel_opens_at_a_restart_as_it_was_left()
    {
        using var run = new AccountSettingsWindowTests.Run();
        // Each call toggles the panel and restarts, then expects the toggle to name its next
        // action and the panel body to match the saved state.
        void ClickThenRestart(string toggle, bool open)
        {
            run.Click("ToggleLogsButton");
            run.Close();
            run.Open();
            // The buttons read their text from the start, the toggle naming what it does next.
            AccountSettingsWindowTests.Run.WaitFor(() => run.Get<Button>("ToggleLogsButton").Content as string == toggle);
            Assert.Equal("Raw", run.Get<Button>("RawLogsButton").Content);
            Assert.Equal(open, run.Get<Border>("LogBodyBorder").IsVisible);
        }
        // A fresh profile starts with the panel closed.
        ClickThenRestart("Hide logs", open: true);
        ClickThenRestart("Show logs", open: false);
    }
}
