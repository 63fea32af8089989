using System.Diagnostics;
using System.Reflection;
using System.Text.Json;
using Avalonia.Controls;
using Avalonia.Controls.Notifications;
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using VellaTor.Core.Sync;
using VellaTor.Launcher.Cross;
using VellaTor.Launcher.Cross.Services;
using Xunit;

namespace VellaTor.Tests.Launcher.Views;

[Collection("VELLATOR_APPDATA_DIR")]
public class AgentSignalsWindowTests
{
    private const BindingFlags Private = BindingFlags.Instance | BindingFlags.NonPublic;

    [AvaloniaFact]
    public void Agent_lines_through_the_runner_reach_the_footer_and_the_received_files_card()
    {
        string? folder = null;
        HeadlessWindow.WithWindow((window, _) =>
        {
            void Pump(int ms)
            {
                for (var end = DateTime.UtcNow.AddMilliseconds(ms); DateTime.UtcNow < end; Thread.Sleep(20))
                    Dispatcher.UIThread.RunJobs();
            }
            // The runner's own run of the saved folder and its stdout path (OnLine), as a started agent feeds it.
            var runner = (FolderRunnerService)typeof(MainWindow).GetField("_folderRunner", Private)!.GetValue(window)!;
            var generation = ((AccountGenerationGate)typeof(MainWindow).GetField("_accountGeneration", Private)!.GetValue(window)!).Capture();
            var run = Activator.CreateInstance(typeof(FolderRunnerService).GetNestedType("Run", BindingFlags.NonPublic)!,
                "f_saved", folder, new Process(), "run-1", generation)!;
            typeof(FolderRunnerService).GetMethod("Raise", Private)!.Invoke(runner, [run, AgentUiEventKind.Started, null, false]);
            void Line(string line) => typeof(FolderRunnerService).GetMethod("OnLine", Private)!
                .Invoke(runner, [run, line, false, (Action<string>)(_ => { })]);

            Line("[sync][METRICS] plan-add size=209715200 type=UPLOAD path=video.mp4");
            Line("[sync][METRICS] upload-progress path=video.mp4 done=104857600 total=209715200 wire-done=104857600 wire-total=209715200");
            Pump(1000);
            Assert.True(window.FindControl<StackPanel>("SyncProgressPanel")!.IsVisible);
            Assert.Equal("Uploading 50%", window.FindControl<TextBlock>("ProgressTextBlock")!.Text);

            Line(InboundFileNotice.Format("docs/report.pdf", 1, "laptop"));
            Pump(1500);
            Assert.True(window.FindControl<NotificationCard>("InAppNotificationCard")!.IsVisible);
            Assert.Equal("File received", window.FindControl<TextBlock>("InAppNotificationTitle")!.Text);
            Assert.Equal("report.pdf", window.FindControl<TextBlock>("InAppNotificationBody")!.Text);
        }, null, (dir, relay) =>
        {
            folder = Path.Combine(dir, "Sync", "Docs");
            Directory.CreateDirectory(folder);
            File.WriteAllText(Path.Combine(dir, "launcher-settings.json"), JsonSerializer.Serialize(new
            {
                ServerUrl = relay, UserId = "u_saved", DeviceId = "0123456789abcdef0123456789abcdef",
                DeviceName = "laptop", PollSeconds = 3, StartAtLoginEnabled = false,
                Folders = new[] { new { LocalPath = folder, FolderId = "f_saved", DisplayName = "Docs", RootEstablished = true } },
            }));
        });
    }
}
