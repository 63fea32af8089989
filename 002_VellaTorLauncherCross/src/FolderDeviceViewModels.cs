/*
 * Two view models back a folder's device list: a read-only chip that shows a device's platform
 * icon, presence color and tooltip, and an editable row whose toggle is limited by whether the
 * device supports full folder sync. Both raise PropertyChanged by hand. Any change to a value that
 * other properties are computed from also raises those dependent names, so bindings refresh
 * together. Chip presence arrives through UpdatePresence, and RelocalizeText makes bound views
 * read the localized tooltip again. Icon geometries are parsed once per path string and kept in
 * one static cache that every chip uses.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using VellaTor.Core.Devices;
using VellaTor.Core.Localization;

namespace VellaTor.Launcher.Cross;

public sealed class FolderDeviceChipViewModel : INotifyPropertyChanged
{
    // One viewBox-14 geometry per OS; default is the monitor glyph. Parsed
    // geometry instances are shared across all chips.
    private const string PathWindows = "M2 3.4 L7.2 2.7 L7.2 7.4 L2 7.4 Z M8.1 2.6 L14 1.9 L14 7.4 L8.1 7.4 Z M2 8.3 L7.2 8.3 L7.2 13.1 L2 12.4 Z M8.1 8.3 L14 8.3 L14 14.1 L8.1 13.4 Z";
    private const string PathApple = "M8 6.2 C7.2 4.8 5.6 4.6 4.6 5.8 C3.6 7 3.6 9 4.3 10.8 C4.9 12.4 6.4 13.6 8 13 C9.6 13.6 11.1 12.4 11.7 10.8 C12.4 9 12.4 7 11.4 5.8 C10.4 4.6 8.8 4.8 8 6.2 Z M8.2 5.8 C8.4 4.4 9.6 3.5 10.9 3.4 C10.8 4.8 9.7 5.8 8.2 5.8 Z";
    private const string PathLinux = "M8 2.6 C6.4 2.6 5.4 4 5.4 5.7 C5.4 6.6 5.1 7 4.7 7.6 C4.1 8.5 3.8 9.8 3.8 10.8 C3.8 12.3 5.6 13.4 8 13.4 C10.4 13.4 12.2 12.3 12.2 10.8 C12.2 9.8 11.9 8.5 11.3 7.6 C10.9 7 10.6 6.6 10.6 5.7 C10.6 4 9.6 2.6 8 2.6 Z M7.4 6 L8.6 6 L8 6.9 Z M6.4 13.3 L5.4 14.2 M9.6 13.3 L10.6 14.2";
    private const string PathAndroid = "M4.6 8.2 A3.4 3.4 0 0 1 11.4 8.2 L11.4 11.6 L4.6 11.6 Z M6 5.6 L5.1 4.2 M10 5.6 L10.9 4.2 M6.7 7 L6.7 7.05 M9.3 7 L9.3 7.05";
    private const string PathPhone = "M5.4 2.4 L10.6 2.4 L10.6 13.6 L5.4 13.6 Z M7 12.4 L9 12.4";
    private const string PathServer = "M3 3.2 L13 3.2 L13 6.6 L3 6.6 Z M3 8 L13 8 L13 11.4 L3 11.4 Z M4.6 4.9 L5.7 4.9 M4.6 9.7 L5.7 9.7";
    private const string PathMonitor = "M2.4 3.2 L13.6 3.2 L13.6 10.6 L2.4 10.6 Z M6 13.2 L10 13.2 M8 10.6 L8 13.2";
    /// <summary>
    /// Keyed by the path string itself with ordinal comparison, so it never holds more entries than
    /// there are path constants.
    /// </summary>
    private static readonly Dictionary<string, Avalonia.Media.Geometry> _cache = new(StringComparer.Ordinal);

    private bool _isOnline;

    /// <summary>
    /// Has a backing field because the init accessor cannot run after construction, and
    /// UpdatePresence must still change the value.
    /// </summary>
    public bool IsOnline
    {
        get => _isOnline;
        init => _isOnline = value;
    }

    public bool IsPresenceKnown { get; private set; }
    public bool IsThisDevice { init; get; }

    public event PropertyChangedEventHandler? PropertyChanged;

    internal void RelocalizeText()
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Tooltip)));
    }

    /// <summary>
    /// Online means online and known, Unknown means offline and unknown, and any other value means
    /// offline but known. The early return means repeating the same presence raises nothing.
    /// Otherwise all four names are raised, because IconBrush and Tooltip are computed from the two
    /// flags.
    /// </summary>
    internal void UpdatePresence(DevicePresence presence)
    {
        bool isOnline = presence == DevicePresence.Online;
        bool knowsPresence = presence != DevicePresence.Unknown;
        if (IsOnline == isOnline && IsPresenceKnown == knowsPresence)
        {
            return;
        }

        _isOnline = isOnline;
        IsPresenceKnown = knowsPresence;
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsOnline)));
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsPresenceKnown)));
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IconBrush)));
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Tooltip)));
    }

    public Avalonia.Media.Geometry? PlatformIcon => ResolveIcon(Platform, DeviceName);

    /// <summary>
    /// Builds a new brush on every read. Unknown presence gets the offline color, since only
    /// IsOnline is checked.
    /// </summary>
    public Avalonia.Media.IBrush IconBrush =>
        new Avalonia.Media.SolidColorBrush(Avalonia.Media.Color.Parse(IsOnline ? "#5A3FD9" : "#AEB4BD"));

    /// <summary>
    /// Joins three parts with a middle dot. The first is the name, or the localized this-device
    /// format when IsThisDevice is set. The second is the platform, or the literal "device" when
    /// blank. The third is the status, where unknown is tested before online. Example: empty
    /// platform and presence never set gives "Name · device · &lt;unknown status text&gt;".
    /// </summary>
    public string Tooltip => $"{(IsThisDevice ? Loc.TF("Devices_ThisDeviceSuffix", DeviceName) : DeviceName)} · {(string.IsNullOrWhiteSpace(Platform) ? "device" : Platform)} · {Loc.T(!IsPresenceKnown ? "Devices_Status_Unknown" : IsOnline ? "Devices_Status_Connected" : "Devices_Status_Offline")}";

    private static Avalonia.Media.Geometry? ResolveIcon(string platform, string deviceName)
    {
        string p = (platform ?? "").ToLowerInvariant();
        string name = (deviceName ?? "").ToLowerInvariant();
        // The order of the tests decides the glyph. "server" in either the device name or the
        // platform wins first, so a device named "build-server" on "linux" gets the server glyph.
        string path =
            name.Contains("server") || p.Contains("server") ? PathServer
            : p.Contains("win") ? PathWindows
            : p.Contains("mac") || p.Contains("osx") || p.Contains("darwin") || p.Contains("apple") ? PathApple
            : p.Contains("android") ? PathAndroid
            : p.Contains("ios") || p.Contains("iphone") || p.Contains("ipad") ? PathPhone
            : p.Contains("linux") || p.Contains("debian") || p.Contains("ubuntu") || p.Contains("fedora") || p.Contains("arch") || p.Contains("unix") ? PathLinux
            : PathMonitor; // default fallback glyph
        // Parses only the first time each path is seen. Later chips reuse the cached Geometry
        // object.
        if (!_cache.TryGetValue(path, out var g))
        {
            g = Avalonia.Media.Geometry.Parse(path);
            _cache[path] = g;
        }
        return g;
    }
    public string DeviceId { init; get; } = "";
    public string DeviceName { init; get; } = "";
    public string Platform { init; get; } = "";
}

public sealed class FolderDeviceSubViewModel : INotifyPropertyChanged
{
    private bool _enabled;
    private bool _canToggle = true;
    private bool _supportsFullFolderSync = true;

    public event PropertyChangedEventHandler? PropertyChanged;

    public bool IsThisDevice { set; get; }
    public bool IsSource { set; get; }
    /// <summary>
    /// The effective value is the stored flag AND the capability. The setter compares the effective
    /// value before and after the change, so while full folder sync is off, the new flag is stored
    /// but no event fires. Example: with support off, setting true from false changes nothing a
    /// binding can see.
    /// </summary>
    public bool CanToggle
    {
        get => _canToggle && _supportsFullFolderSync;
        set
        {
            if (_canToggle == value)
            {
                return;
            }
            bool old = CanToggle;
            _canToggle = value;
            if (CanToggle == old)
            {
                return;
            }
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(CanToggle)));
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(ToggleHint)));
        }
    }
    /// <summary>
    /// Raises all five names computed from this flag. It leaves _enabled as it is, so a row that is
    /// already enabled stays enabled when support turns off.
    /// </summary>
    public bool SupportsFullFolderSync
    {
        get => _supportsFullFolderSync;
        set
        {
            if (_supportsFullFolderSync == value)
            {
                return;
            }
            _supportsFullFolderSync = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(SupportsFullFolderSync)));
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(CanToggle)));
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(ToggleHint)));
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(CapabilityNote)));
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(HasCapabilityNote)));
        }
    }
    public string? CapabilityNote => _supportsFullFolderSync ? null : Loc.T("Main_ScopeDeviceNoFolderSync");
    public bool HasCapabilityNote => !_supportsFullFolderSync;
    /// <summary>
    /// The no-folder-sync note takes precedence. The lock hint appears only when sync is supported
    /// but toggling is locked, and otherwise the result is null.
    /// </summary>
    public string? ToggleHint => _supportsFullFolderSync
        ? (_canToggle ? null : Loc.T("Main_ScopeToggleLockedHint"))
        : Loc.T("Main_ScopeDeviceNoFolderSync");
    public bool ShowToggle => true;
    public string DeviceId { set; get; } = "";
    public string DisplayName { set; get; } = "";
    public string Platform { set; get; } = "";
    /// <summary>
    /// A blank platform falls back to "device", the same wording the chip tooltip uses.
    /// </summary>
    public string PlatformText => string.IsNullOrWhiteSpace(Platform) ? "device" : Core.Devices.DevicePlatform.DisplayName(Platform);

    public bool Enabled
    {
        get => _enabled;
        set
        {
            // Turning on is silently refused without full folder sync, while turning off is always
            // accepted.
            if (value && !_supportsFullFolderSync)
            {
                return;
            }
            if (_enabled == value)
            {
                return;
            }
            _enabled = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Enabled)));
        }
    }

    /// <summary>
    /// Skips both the capability check and the notification, so bound views keep the old value
    /// until something else raises Enabled.
    /// </summary>
    public void SetEnabledSilently(bool value)
    {
        _enabled = value;
    }
}
