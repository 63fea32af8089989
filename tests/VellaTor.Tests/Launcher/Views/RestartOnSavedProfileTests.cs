using System.Net;
using System.Net.Sockets;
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
            Environment.SetEnvironmentVariable("VELLATOR_APPDATA_DIR", null);
            LauncherCommandLine.Apply(LauncherCommandLine.Parse(["--profile", Path.Combine(Path.GetTempPath(), "vt-profile")]));
            var synced = VellaTor.Launcher.Cross.Helpers.LauncherHelpers.GetDefaultFolder() + Path.DirectorySeparatorChar;
            var appData = LauncherRuntimeOptions.GetVellaTorPath() + Path.DirectorySeparatorChar;

            Assert.False(synced.StartsWith(appData, StringComparison.Ordinal) || appData.StartsWith(synced, StringComparison.Ordinal));
        }
        finally
        {
            Environment.SetEnvironmentVariable("VELLATOR_APPDATA_DIR", previous);
        }
    }

    [AvaloniaFact]
    public void A_saved_profile_opens_signed_in_with_its_folders_and_takes_a_forwarded_link()
    {
        var dir = Path.Combine(Path.GetTempPath(), "vt-restart-" + Guid.NewGuid().ToString("N"));
        var folder = Path.Combine(dir, "Sync", "Docs");
        Directory.CreateDirectory(folder);
        // No relay listens on a port just freed: the window opens from what the profile saved.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var relay = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}";
        probe.Stop();
        File.WriteAllText(Path.Combine(dir, "launcher-settings.json"), JsonSerializer.Serialize(new
        {
            ServerUrl = relay, UserId = "u_saved", DeviceId = "0123456789abcdef0123456789abcdef",
            DeviceName = "laptop", AccountEmail = "saved@example.com", PollSeconds = 3, StartAtLoginEnabled = false,
            Folders = new[] { new { LocalPath = folder, FolderId = "f_saved", DisplayName = "Docs", RootEstablished = true } },
        }));
        string[] names = ["VELLATOR_APPDATA_DIR", "VELLATOR_SERVER_URL", "VELLATOR_WINDOW_TITLE"];
        var previous = names.Select(Environment.GetEnvironmentVariable).ToArray();
        try
        {
            foreach (var name in names) Environment.SetEnvironmentVariable(name, null);
            LauncherCommandLine.Apply(LauncherCommandLine.Parse(["--profile", dir, "--window-title", "Work"]));
            Environment.SetEnvironmentVariable("VELLATOR_SERVER_URL", relay);
            // The window App.StartDesktop makes, shown as the desktop lifetime shows it.
            var window = new MainWindow();
            window.Show();
            try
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

                Assert.Equal("Work", window.Title);
                Assert.False(window.FindControl<Grid>("OnboardingOverlay")!.IsVisible);
                Go("NavSettings");
                Assert.NotNull(Text("saved@example.com"));
                Go("NavFolders");
                Assert.NotNull(Text("Docs"));

                // A link a second start forwards reaches the open window: an invite opens the join card.
                App.DeliverInviteUrl("pelverel://join?id=inv_1&secret=s3cret");
                Pump(500);
                Assert.Null(App.PendingInviteUrl);
                Assert.True(window.FindControl<Grid>("JoinFolderOverlay")!.IsVisible);
            }
            finally
            {
                window.Close();
                Dispatcher.UIThread.RunJobs();
            }
        }
        finally
        {
            for (var i = 0; i < names.Length; i++) Environment.SetEnvironmentVariable(names[i], previous[i]);
            if (Directory.Exists(dir)) Directory.Delete(dir, true);
        }
    }
}
