/*
 * Holds one peer device's state for the clipboard sharing list, raising property-change
 * notifications through ObservableObject so a bound row can be refreshed in place from a newer
 * copy via UpdateFrom.
 */
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;

namespace VellaTor.Launcher.Cross.ViewModels;

/// <summary>One peer device row of the clipboard sharing list, with its on/off switch.</summary>
public sealed class ClipboardDeviceViewModel : ObservableObject
{
    private string _deviceName = string.Empty;
    private string _platformText = string.Empty;
    private bool _isOn;
    private bool _isOnline;
    private string _statusText = string.Empty;
    private IBrush _statusColor = Brushes.Gray;
    private long _lastSeenUtcMs;

    /// <summary>
    /// UpdateFrom never copies this, so a row keeps its id while its other values change.
    /// </summary>
    public required string DeviceId { get; init; }

    /// <summary>
    /// The string setters store an empty string in place of null, so bound text never sees null.
    /// </summary>
    public string DeviceName { get => _deviceName; set => SetProperty(ref _deviceName, value ?? string.Empty); }
    public string PlatformText { get => _platformText; set => SetProperty(ref _platformText, value ?? string.Empty); }
    public bool IsOn { get => _isOn; set => SetProperty(ref _isOn, value); }
    public bool IsOnline { get => _isOnline; set => SetProperty(ref _isOnline, value); }
    public string StatusText { get => _statusText; set => SetProperty(ref _statusText, value ?? string.Empty); }
    public IBrush StatusColor { get => _statusColor; set => SetProperty(ref _statusColor, value); }

    /// <summary>0 when the device was never seen.</summary>
    public long LastSeenUtcMs { get => _lastSeenUtcMs; set => SetProperty(ref _lastSeenUtcMs, value); }

    /// <summary>Takes a fresher row's values for the same device.</summary>
    public void UpdateFrom(ClipboardDeviceViewModel other)
    {
        // Each assignment goes through SetProperty, so only values that actually differ raise
        // PropertyChanged and the existing bound object stays in the list.
        DeviceName = other.DeviceName;
        PlatformText = other.PlatformText;
        IsOn = other.IsOn;
        IsOnline = other.IsOnline;
        StatusText = other.StatusText;
        StatusColor = other.StatusColor;
        LastSeenUtcMs = other.LastSeenUtcMs;
    }
}
