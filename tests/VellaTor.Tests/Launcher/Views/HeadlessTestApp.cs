using Avalonia;
using System.Reflection;
using Avalonia.Headless;
using Avalonia.Threading;

[assembly: Avalonia.Headless.AvaloniaTestApplication(typeof(VellaTor.Tests.Launcher.Views.HeadlessTestApp))]

namespace VellaTor.Tests.Launcher.Views;

/// <summary>The launcher's own App (theme and resources of App.axaml) on the headless platform.</summary>
public static class HeadlessTestApp
{
    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<VellaTor.Launcher.Cross.App>().UseHeadless(new AvaloniaHeadlessPlatformOptions())
            .AfterSetup(_ => KeepTheSessionDispatcher());

    /// <summary>
    /// The session of each test resets Dispatcher.UIThread and makes it again at its first read, with
    /// no guard between threads. A launcher thread left from an earlier test that reads it at that
    /// moment makes one of its own with no platform behind it (seen: a closed window's agent exit,
    /// Services/FolderRunnerService.cs:250 to MainWindow.OnAgentUiEventReceived,
    /// MainWindow.SendAndFolderHandlers.cs:306; AuthTokenService.IsUiThread, Services/AuthTokenService.Members.cs:141,
    /// under a test of another collection). That one could stay as Dispatcher.UIThread while the
    /// session's context posted to the session's own, so the window's awaits never resumed (its
    /// first-run sign-in did not finish) and nothing was laid out. The session's dispatcher is put back.
    /// </summary>
    private static void KeepTheSessionDispatcher()
    {
        const BindingFlags Private = BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static;
        if (!Dispatcher.UIThread.SupportsRunLoops
            && SynchronizationContext.Current is AvaloniaSynchronizationContext context
            && typeof(AvaloniaSynchronizationContext).GetField("_dispatcher", Private)?.GetValue(context) is Dispatcher { SupportsRunLoops: true } session)
            typeof(Dispatcher).GetField("s_uiThread", Private)!.SetValue(null, session);
    }
}

/// <summary>
/// The launcher's window on a fresh --profile, as Program.Main applies the command line and
/// App.StartDesktop shows the window, with no relay listening (a port just freed). The body gets the
/// window and the profile folder; <paramref name="prepare"/> writes into the profile (given the
/// profile and the relay URL) before the window opens.
/// </summary>
internal static class HeadlessWindow
{
    internal static void WithWindow(Action<VellaTor.Launcher.Cross.MainWindow, string> body,
        string[]? args = null, Action<string, string>? prepare = null)
    {
        var dir = Path.Combine(Path.GetTempPath(), "vt-window-" + Guid.NewGuid().ToString("N"));
        var probe = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
        probe.Start();
        var relay = $"http://127.0.0.1:{((System.Net.IPEndPoint)probe.LocalEndpoint).Port}";
        probe.Stop();
        string[] names = ["VELLATOR_APPDATA_DIR", "VELLATOR_SERVER_URL", "VELLATOR_WINDOW_TITLE"];
        var previous = names.Select(Environment.GetEnvironmentVariable).ToArray();
        try
        {
            if (prepare is not null)
            {
                Directory.CreateDirectory(dir);
                prepare(dir, relay);
            }
            // The environment wins over --profile, so it is cleared first.
            foreach (var name in names) Environment.SetEnvironmentVariable(name, null);
            VellaTor.Launcher.Cross.LauncherCommandLine.Apply(
                VellaTor.Launcher.Cross.LauncherCommandLine.Parse(["--profile", dir, .. args ?? []]));
            Environment.SetEnvironmentVariable("VELLATOR_SERVER_URL", relay);
            var window = new VellaTor.Launcher.Cross.MainWindow();
            window.Show();
            try
            {
                Avalonia.Threading.Dispatcher.UIThread.RunJobs();
                body(window, dir);
            }
            finally
            {
                window.Close();
                Avalonia.Threading.Dispatcher.UIThread.RunJobs();
            }
        }
        finally
        {
            for (var i = 0; i < names.Length; i++) Environment.SetEnvironmentVariable(names[i], previous[i]);
            if (Directory.Exists(dir)) Directory.Delete(dir, true);
        }
    }

    /// <summary>
    /// Writes a saved signed-in profile (saved@example.com on the given relay) syncing the named folders,
    /// each under <c>dir/Sync/NAME</c>, made here; gives their paths.
    /// </summary>
    internal static string[] SaveProfile(string dir, string relay, params (string Id, string Name)[] folders)
    {
        var saved = folders.Select(f => new
        {
            LocalPath = Directory.CreateDirectory(Path.Combine(dir, "Sync", f.Name)).FullName, FolderId = f.Id, DisplayName = f.Name,
            RootEstablished = true,
        }).ToArray();
        File.WriteAllText(Path.Combine(dir, "launcher-settings.json"), System.Text.Json.JsonSerializer.Serialize(new
        {
            ServerUrl = relay, UserId = "u_saved", DeviceId = "0123456789abcdef0123456789abcdef",
            DeviceName = "laptop", AccountEmail = "saved@example.com", PollSeconds = 3, StartAtLoginEnabled = false, Folders = saved,
        }));
        return saved.Select(f => f.LocalPath).ToArray();
    }
}
