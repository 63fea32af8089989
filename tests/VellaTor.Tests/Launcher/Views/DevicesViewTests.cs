/*
 * Tests DevicesView without a launcher. Screen state decides when the empty-roster panel appears.
 * A row built from an AccountDeviceInfo shows its name and platform, and its Rename and Revoke
 * buttons report that device's id through the view's events.
 */
using System.Collections.ObjectModel;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.VisualTree;
using Avalonia.Headless.XUnit;
using VellaTor.Launcher.Cross;
using VellaTor.Launcher.Cross.Controls;
using VellaTor.Launcher.Cross.State;
using Xunit;

namespace VellaTor.Tests.Launcher.Views;

public class DevicesViewTests
{
    [AvaloniaFact]
    public void The_no_other_devices_panel_waits_until_the_roster_is_confirmed()
    {
        var view = new DevicesView();
        view.SetScreenState(DevicesScreenState.Loading);
        // An empty list while still Loading must not yet read as having no other devices.
        view.LoadDevices(new ObservableCollection<DeviceViewModel>(), "this-device", "Laptop", "linux", thisDeviceOnline: true);
        var panel = view.FindControl<StackPanel>("NoDevicesPanel")!;

        Assert.False(panel.IsVisible);

        view.SetScreenState(DevicesScreenState.Empty);

        Assert.True(panel.IsVisible);
    }
    [AvaloniaFact]
    public void A_device_row_shows_the_models_name_and_platform_and_its_actions_carry_the_device_id()
    {
        var view = new DevicesView();
        var window = new Window { Content = view };
        window.Show();
        var renamed = new List<string>();
        var removed = new List<string>();
        view.RenameRequested += (_, id) => renamed.Add(id);
        view.RevokeRequested += (_, id) => removed.Add(id);
        var laptop = DeviceViewModel.FromAccountDevice(
            new AccountDeviceInfo("dev-b", "Bea's laptop", "linux", DateTimeOffset.UtcNow, false, false, false),
            "dev-a", DateTimeOffset.UtcNow, TimeSpan.FromMinutes(3));

        view.LoadDevices(new ObservableCollection<DeviceViewModel> { laptop }, "dev-a", "My desktop", "linux", thisDeviceOnline: true);
        // Details are opened before layout so the action buttons are in the tree when searched.
        laptop.IsDetailsOpen = true;
        window.UpdateLayout();
        // Texts are collected before the clicks, from effectively visible TextBlocks only.
        var texts = view.GetVisualDescendants().OfType<TextBlock>().Where(text => text.IsEffectivelyVisible).Select(text => text.Text).ToList();
        // First throws if no button has the automation id, so a missing action fails the test
        // here.
        Button Named(string id) => view.GetVisualDescendants().OfType<Button>().First(button => AutomationProperties.GetAutomationId(button) == id);
        Named("DeviceRenameButton").RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        Named("DeviceRevokeButton").RaiseEvent(new RoutedEventArgs(Button.ClickEvent));

        Assert.Contains("Bea's laptop", texts);
        // The platform value "linux" is shown as "Linux".
        Assert.Contains("Linux", texts);
        Assert.DoesNotContain(view.GetVisualDescendants().OfType<TextBlock>(), text => text.IsEffectivelyVisible && text.Text == "Server");
        Assert.Equal(["dev-b"], renamed);
        Assert.Equal(["dev-b"], removed);
    }
}
