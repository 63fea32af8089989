using System.Collections.ObjectModel;
using Avalonia.Controls;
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
        view.LoadDevices(new ObservableCollection<DeviceViewModel>(), "this-device", "Laptop", "linux", thisDeviceOnline: true);
        var panel = view.FindControl<StackPanel>("NoDevicesPanel")!;

        Assert.False(panel.IsVisible);

        view.SetScreenState(DevicesScreenState.Empty);

        Assert.True(panel.IsVisible);
    }
}
