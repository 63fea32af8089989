using System.Collections.ObjectModel;
using System.Net;
using System.Net.Sockets;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Avalonia.VisualTree;
using VellaTor.Launcher.Cross;
using VellaTor.Launcher.Cross.Controls;
using Xunit;

namespace VellaTor.Tests.Launcher.Views;

[Collection("VELLATOR_APPDATA_DIR")]
public class FoldersPageViewTests
{
    [AvaloniaFact]
    public void The_folders_page_reaches_the_window_and_the_scope_drawer_lists_its_devices()
    {
        var dir = Path.Combine(Path.GetTempPath(), "vt-folders-page-" + Guid.NewGuid().ToString("N"));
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
                Click(window, "NavFolders");
                Click(window.GetVisualDescendants().OfType<FolderMembersView>().Single(), "JoinFolderButton");
                Assert.True(window.FindControl<Grid>("JoinFolderOverlay")!.IsVisible);

                var list = window.FindControl<ItemsControl>("FolderScopeDeviceList")!;
                var devices = Assert.IsType<ObservableCollection<FolderDeviceSubViewModel>>(list.ItemsSource);
                devices.Add(new FolderDeviceSubViewModel { DeviceId = "d1", DisplayName = "Laptop", Platform = "linux" });
                window.FindControl<Grid>("FolderScopeOverlay")!.IsVisible = true;
                Dispatcher.UIThread.RunJobs();
                window.UpdateLayout();
                Assert.Contains(list.GetVisualDescendants().OfType<TextBlock>(), text => text.Text == "Laptop");
                Assert.Contains(list.GetVisualDescendants().OfType<CheckBox>(), box => AutomationProperties.GetAutomationId(box) == "ScopeDevice_d1");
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

    private static void Click(Control scope, string id)
    {
        Dispatcher.UIThread.RunJobs();
        var button = scope.GetVisualDescendants().OfType<Button>()
            .First(b => (AutomationProperties.GetAutomationId(b) ?? b.Name) == id);
        button.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        Dispatcher.UIThread.RunJobs();
    }
}
