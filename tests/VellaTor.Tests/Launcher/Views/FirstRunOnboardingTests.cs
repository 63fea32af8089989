using System.Net;
using System.Net.Sockets;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using VellaTor.Launcher.Cross;
using VellaTor.Launcher.Cross.Controls;
using Xunit;

namespace VellaTor.Tests.Launcher.Views;

[Collection("VELLATOR_APPDATA_DIR")]
public class FirstRunOnboardingTests
{
    [AvaloniaFact]
    public void A_fresh_profile_starts_on_the_onboarding_email_step()
    {
        var dir = Path.Combine(Path.GetTempPath(), "vt-first-run-" + Guid.NewGuid().ToString("N"));
        // No relay listens on a port just freed, so the first-run mint fails and retries.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var relay = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}";
        probe.Stop();
        string[] names = ["VELLATOR_APPDATA_DIR", "VELLATOR_SERVER_URL"];
        var previous = names.Select(Environment.GetEnvironmentVariable).ToArray();
        try
        {
            // As Program.Main applies --profile; the environment wins, so it is cleared first.
            Environment.SetEnvironmentVariable("VELLATOR_APPDATA_DIR", null);
            LauncherCommandLine.Apply(LauncherCommandLine.Parse(["--profile", dir]));
            Environment.SetEnvironmentVariable("VELLATOR_SERVER_URL", relay);
            // The headless app has no desktop lifetime: the window App.StartDesktop makes, shown as
            // the lifetime shows its main window.
            var window = new MainWindow();
            window.Show();
            try
            {
                var overlay = window.FindControl<Grid>("OnboardingOverlay")!;
                var deadline = DateTime.UtcNow.AddSeconds(30);
                while (!overlay.IsVisible && DateTime.UtcNow < deadline)
                {
                    Dispatcher.UIThread.RunJobs();
                    Thread.Sleep(20);
                }

                var view = window.FindControl<EmailSignInView>("OnboardingSignInView")!;
                Assert.True(overlay.IsVisible);
                Assert.True(view.IsEffectivelyVisible);
                Assert.True(view.FindControl<StackPanel>("EmailPanel")!.IsEffectivelyVisible);
                Assert.Equal("Send code", view.FindControl<Button>("SendCodeButton")!.Content);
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
