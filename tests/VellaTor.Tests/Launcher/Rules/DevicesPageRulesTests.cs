/*
 * Checks which roster entries the devices page lists and which can be manual transfer targets,
 * with me as the current device.
 */
using VellaTor.Launcher.Cross;
using Xunit;

namespace VellaTor.Tests.Launcher.Rules;

public class DevicesPageRulesTests
{
    [Fact]
    public void The_page_lists_the_accounts_other_live_devices_once_and_leaves_this_device_to_its_own_card()
    {
        var now = DateTimeOffset.UtcNow;
        // b and B differ only in case, so one device appears twice; the page lists it once and
        // keeps the first entry's name, Laptop.
        AccountDeviceInfo[] roster =
        [
            new("me", "Desk", "linux", now, false, false, true),
            new("b", "Laptop", "macos", now, false, false, false),
            new("B", "Laptop again", "macos", now, false, false, false),
            new("c", "Old phone", "ios", now, true, false, false),
            new("srv", "Server", "linux", now, false, false, false, IsServerAgent: true),
        ];

        // The page keeps the server agent srv while the transfer targets leave it out; neither
        // lists me or c.
        var page = ManualTransferTargetPolicy.ForDevicesPage(roster, "me", now);
        var targets = ManualTransferTargetPolicy.FromAccountDevices(roster, "me", now);

        Assert.Equal(["b", "srv"], page.Select(device => device.DeviceId));
        Assert.Equal("Laptop", page[0].DeviceName);
        Assert.True(page[0].IsOnline);
        Assert.Equal(["b"], targets.Select(device => device.DeviceId));
    }
}
