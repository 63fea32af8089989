using System.Collections.Concurrent;
using System.Collections.ObjectModel;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using VellaTor.Launcher.Cross.Services;
using VellaTor.Launcher.Cross.ViewModels;

namespace VellaTor.Launcher.Cross;

// Clipboard sharing rows per peer device and the writes of their on/off flags.
public partial class MainWindow
{
    private readonly ObservableCollection<ClipboardDeviceViewModel> _clipboardDevices = new();
    private readonly ClipboardFlagWriteCoordinator _clipboardFlagWrites = new();

    // One write at a time per device, so a device's flag writes reach the server in order.
    private readonly ConcurrentDictionary<string, SemaphoreSlim> _clipboardFlagWriteGates = new(StringComparer.OrdinalIgnoreCase);

    // Set once the "requester revoked" notice went out in this process.
    private int _revokedRequesterReported;

    // The footer's list shows the roster's rows: each device's on/off flag (ClipboardDeviceToggled writes it) and its status.
    private void WireClipboardDevicesList()
    {
        ClipboardDevicesList.ItemTemplate = new FuncDataTemplate<ClipboardDeviceViewModel>((_, _) =>
        {
            var toggle = new CheckBox();
            toggle.Bind(CheckBox.IsCheckedProperty, new Binding(nameof(ClipboardDeviceViewModel.IsOn)) { Mode = BindingMode.TwoWay });
            toggle.Bind(ContentControl.ContentProperty, new Binding(nameof(ClipboardDeviceViewModel.DeviceName)));
            var status = new TextBlock { VerticalAlignment = VerticalAlignment.Center };
            status.Bind(TextBlock.TextProperty, new Binding(nameof(ClipboardDeviceViewModel.StatusText)));
            status.Bind(TextBlock.ForegroundProperty, new Binding(nameof(ClipboardDeviceViewModel.StatusColor)));
            return new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6, Children = { toggle, status } };
        });
        ClipboardDevicesList.ItemsSource = _clipboardDevices;
    }
}
