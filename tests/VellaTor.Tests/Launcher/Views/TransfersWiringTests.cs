using System.Net;
using System.Net.Sockets;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using Avalonia.VisualTree;
using VellaTor.Launcher.Cross;
using VellaTor.Launcher.Cross.Controls;
using Xunit;

namespace VellaTor.Tests.Launcher.Views;

[Collection("VELLATOR_APPDATA_DIR")]
public class TransfersWiringTests
{
    [AvaloniaFact]
    public void The_transfers_page_send_a_file_button_opens_the_send_page_of_the_window()
    {
        var dir = Path.Combine(Path.GetTempPath(), "vt-wiring-" + Guid.NewGuid().ToString("N"));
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
                var shell = window.FindControl<AppShell>("Shell")!;
                shell.NavigateTo("transfers");
                Dispatcher.UIThread.RunJobs();
                var sendFile = window.GetVisualDescendants().OfType<Button>().First(button => button.Name == "TransfersSendFileButton");

                sendFile.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
                Dispatcher.UIThread.RunJobs();

                Assert.Equal("send", shell.CurrentRoute);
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
