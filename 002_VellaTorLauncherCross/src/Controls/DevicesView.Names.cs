using System;
using System.Collections.Generic;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Markup.Xaml.XamlIl.Runtime;
using Avalonia.Styling;

namespace VellaTor.Launcher.Cross.Controls;

// The page is built in code (PopulateLayout); its named controls are read back from its scope.
public partial class DevicesView
{
    private void InitializeComponent() => PopulateLayout(new LayoutServices(this));

    private static Styles CreateBaseStyles(IServiceProvider services) => ViewBaseStyles.CreateBase();
    private static Styles CreateOverrideStyles(IServiceProvider services) => ViewBaseStyles.CreateOverrides();

    private PlatformIcon ThisDevicePlatformIcon => this.Get<PlatformIcon>(nameof(ThisDevicePlatformIcon));
    private Ellipse ThisDeviceStatusDot => this.Get<Ellipse>(nameof(ThisDeviceStatusDot));
    private TextBlock ThisDeviceNameText => this.Get<TextBlock>(nameof(ThisDeviceNameText));
    private TextBlock ThisDevicePlatformText => this.Get<TextBlock>(nameof(ThisDevicePlatformText));
    private Ellipse ThisDeviceStatusTone => this.Get<Ellipse>(nameof(ThisDeviceStatusTone));
    private TextBlock ThisDeviceStatusText => this.Get<TextBlock>(nameof(ThisDeviceStatusText));
    private TextBlock ThisDeviceStatusDetail => this.Get<TextBlock>(nameof(ThisDeviceStatusDetail));
    private TextBlock DeviceSummaryText => this.Get<TextBlock>(nameof(DeviceSummaryText));
    private ItemsControl DevicesList => this.Get<ItemsControl>(nameof(DevicesList));
    private StackPanel NoDevicesPanel => this.Get<StackPanel>(nameof(NoDevicesPanel));
    private Ellipse EncryptionKeysStatusDot => this.Get<Ellipse>(nameof(EncryptionKeysStatusDot));
    private TextBlock EncryptionKeysHeadline => this.Get<TextBlock>(nameof(EncryptionKeysHeadline));
    private TextBlock EncryptionKeysDetail => this.Get<TextBlock>(nameof(EncryptionKeysDetail));
    private Button EncryptionKeysButton => this.Get<Button>(nameof(EncryptionKeysButton));
    private ProgressBar EncryptionKeysProgress => this.Get<ProgressBar>(nameof(EncryptionKeysProgress));
    private TextBlock EncryptionKeysStatusText => this.Get<TextBlock>(nameof(EncryptionKeysStatusText));

    /// <summary>What the layout's markup extensions ask for: {StaticResource} looks in this view, then in the app.</summary>
    private sealed class LayoutServices(DevicesView view) : IServiceProvider, IAvaloniaXamlIlParentStackProvider
    {
        public IEnumerable<object> Parents =>
            Avalonia.Application.Current is { } app ? [view, app] : [view];

        public object? GetService(Type serviceType) => serviceType.IsInstanceOfType(this) ? this : null;
    }
}
