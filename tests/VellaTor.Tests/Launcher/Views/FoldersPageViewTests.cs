using System.Collections.ObjectModel;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Avalonia.VisualTree;
using VellaTor.Launcher.Cross;
using VellaTor.Launcher.Cross.Controls;
using VellaTor.Launcher.Cross.State;
using VellaTor.Launcher.Cross.ViewModels;
using Xunit;

namespace VellaTor.Tests.Launcher.Views;

[Collection("VELLATOR_APPDATA_DIR")]
public class FoldersPageViewTests
{
    [AvaloniaFact]
    public void The_folders_page_reaches_the_window_and_the_scope_drawer_lists_its_devices() => HeadlessWindow.WithWindow((window, _) =>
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
    });

    [AvaloniaFact]
    public void A_folder_updates_strip_stays_hidden_without_updates_and_lists_a_received_file()
    {
        var updates = new FolderUpdatesViewModel();
        var strip = new FolderUpdatesStrip { DataContext = updates };
        var window = new Window { Content = strip };
        window.Show();
        Dispatcher.UIThread.RunJobs();
        Assert.False(strip.IsVisible);

        updates.Apply([new FolderUpdateEntry("docs/a.txt", 2, DateTimeOffset.UtcNow, false, "Laptop")]);
        Click(strip, "FolderUpdatesToggle");
        window.UpdateLayout();
        Assert.True(strip.IsVisible);
        var texts = strip.GetVisualDescendants().OfType<TextBlock>().Where(t => t.IsEffectivelyVisible).Select(t => t.Text).ToList();
        Assert.Contains("a.txt", texts);
        Assert.Contains("Laptop", texts);
        window.Close();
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
