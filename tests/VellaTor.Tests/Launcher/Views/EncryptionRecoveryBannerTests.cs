using System.Net;
using System.Net.Sockets;
using System.Reflection;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using VellaTor.Launcher.Cross;
using VellaTor.Launcher.Cross.Controls;
using Xunit;

namespace VellaTor.Tests.Launcher.Views;

[Collection("VELLATOR_APPDATA_DIR")]
public class EncryptionRecoveryBannerTests
{
    [AvaloniaFact]
    public void The_recovery_banner_shows_only_while_a_recovery_need_is_set()
    {
        var dir = Path.Combine(Path.GetTempPath(), "vt-recovery-banner-" + Guid.NewGuid().ToString("N"));
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var relay = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}";
        probe.Stop();
        string[] names = ["VELLATOR_APPDATA_DIR", "VELLATOR_SERVER_URL"];
        var previous = names.Select(Environment.GetEnvironmentVariable).ToArray();
        try
        {
            Environment.SetEnvironmentVariable("VELLATOR_APPDATA_DIR", null);
            LauncherCommandLine.Apply(LauncherCommandLine.Parse(["--profile", dir]));
            Environment.SetEnvironmentVariable("VELLATOR_SERVER_URL", relay);
            var window = new MainWindow();
            window.Show();
            try
            {
                const BindingFlags Private = BindingFlags.Instance | BindingFlags.NonPublic;
                var banners = new[] { "_dashboard", "_manualSendView", "_transfersView" }
                    .Select(f => ((Control)typeof(MainWindow).GetField(f, Private)!.GetValue(window)!)
                        .FindControl<StateBannerView>("EncryptionRecoveryBanner")!)
                    .ToArray();
                void Pump()
                {
                    for (var i = 0; i < 10; i++) { Dispatcher.UIThread.RunJobs(); Thread.Sleep(20); }
                }
                Pump();
                Assert.All(banners, b => Assert.False(b.IsVisible));

                // A signed-in owner: the recovery need belongs to the account's transfer context.
                typeof(MainWindow).GetField("_verifiedUserId", Private)!.SetValue(window, "u-recovery");
                var owner = typeof(MainWindow).GetMethod("CaptureTransferContext", Private)!.Invoke(window, null);
                typeof(MainWindow).GetMethod("SetEncryptionRecoveryRequired", Private)!
                    .Invoke(window, ["manual_e2e_local_rekey_required", owner]);
                Pump();
                Assert.All(banners, b =>
                {
                    Assert.True(b.IsVisible);
                    Assert.Equal("Check", b.ActionText);
                });

                typeof(MainWindow).GetMethod("ClearEncryptionRecoveryRequired", Private)!.Invoke(window, null);
                Pump();
                Assert.All(banners, b => Assert.False(b.IsVisible));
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
