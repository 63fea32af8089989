/*
 * Holds one device row's state for an Avalonia device list and raises INotifyPropertyChanged both
 * for stored properties and for the computed texts, brushes and flags that read them. Setters go
 * through SetField, which notifies only on a real change. Each setter then raises the computed
 * properties that depend on its field, and OnPropertyChanged adds the status and platform
 * dependents. FromServerDevice and FromAccountDevice build rows, derive presence through
 * FormatStatus and FormatPresence, and keep a delegate that reruns the factory; RelocalizeText and
 * UpdateFrom use it to refresh texts or carry new values into an existing row.
 * ResolveDistinctNames and ShortDeviceFingerprint label devices that share a name.
 */
using System.ComponentModel;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Inter = VellaTor.Core.Localization.Loc;
using PlatformKind = VellaTor.Launcher.Cross.Controls.Platform;

namespace VellaTor.Launcher.Cross;

/// <summary>
/// An instance built without a factory has no rebuild delegate, so RelocalizeText can only re-raise
/// notifications for it.
/// </summary>
public sealed class DeviceViewModel : INotifyPropertyChanged
{
    /// <summary>
    /// Shared by every row; FormatPresence returns one of the first three as the status color, and
    /// SelectionBackground uses the fourth.
    /// </summary>
    private static readonly IBrush OnlineBrush = new ImmutableSolidColorBrush(Color.Parse("#55E49A"));
    private static readonly IBrush OfflineBrush = new ImmutableSolidColorBrush(Color.Parse("#697684"));
    private static readonly IBrush UnknownBrush = new ImmutableSolidColorBrush(Color.Parse("#9CA3AF"));
    private static readonly IBrush SelectedTargetBrush = new ImmutableSolidColorBrush(Color.Parse("#3355E49A"));

    private bool _isOnline;
    private bool _isThisDevice;
    private bool _clipboardEnabled;
    private bool _clipboardE2eReady;
    private bool? _clipboardE2eSupported;
    private string _deviceId = string.Empty;
    private string _deviceName = string.Empty;
    private string _platform = string.Empty;
    private string _platformText = string.Empty;
    private string _statusText = string.Empty;
    private string _statusLabel = string.Empty;
    /// <summary>
    /// Stays gray until a factory or UpdateFrom assigns the brush computed by FormatPresence.
    /// </summary>
    private IBrush _statusColor = Brushes.Gray;
    private bool _isServerAgent;
    private bool _hasOpenTunnel;
    private int _tunnelPort;
    private string _tunnelSshCommand = string.Empty;
    private int _activeTunnelConnections;
    private bool _lastTunnelSessionDisconnected;
    private string? _tunnelSshUsername;
    /// <summary>
    /// Starts at the enum's default value; TunnelStatusText, StatusDetail, TunnelHint and
    /// CanCopySshCommand all branch on it.
    /// </summary>
    private VellaTor.Launcher.Cross.Services.RemoteTargetAvailability _tunnelAvailability;
    private bool _keyStoreBlocked;
    private int _folderCount;
    private bool _isDetailsOpen;
    private bool _isSelectedTarget;
    /// <summary>
    /// Closure over the factory's original input. RelocalizeText calls it to get a fresh copy, and
    /// UpdateFrom carries it across refreshes.
    /// </summary>
    private Func<DeviceViewModel>? _rebuild;

    public string DeviceId
    {
        get => _deviceId;
        set => SetField(ref _deviceId, value);
    }

    public string DeviceName
    {
        get => _deviceName;
        set => SetField(ref _deviceName, value);
    }

    public string Platform
    {
        get => _platform;
        set
        {
            // SetField has already raised Platform, and through OnPropertyChanged also
            // PlatformName and PlatformSummary; the icon and SSH dependents are raised only when
            // the value actually changed.
            if (!SetField(ref _platform, value))
                return;
            OnPropertyChanged(nameof(CanRemoteConnect));
            OnPropertyChanged(nameof(PlatformIconKind));
            OnPropertyChanged(nameof(HasPlatformIcon));
        }
    }

    /// <summary>
    /// Any normalized value other than the four listed, including "macos" and an empty platform,
    /// falls to Mac, so views pair this with HasPlatformIcon to hide the icon for unrecognized
    /// platforms.
    /// </summary>
    public PlatformKind PlatformIconKind => VellaTor.Core.Devices.DevicePlatform.Normalize(_platform) switch
    {
        "windows" => PlatformKind.Win,
        "linux" => PlatformKind.Linux,
        "android" => PlatformKind.Android,
        "ios" => PlatformKind.Ios,
        _ => PlatformKind.Mac,
    };

    /// <summary>
    /// True only for the five normalized names, which keeps the Mac fallback above from being shown
    /// for an unknown platform.
    /// </summary>
    public bool HasPlatformIcon => VellaTor.Core.Devices.DevicePlatform.Normalize(_platform)
        is "windows"
        or "linux"
        or "android"
        or "ios"
        or "macos";

    public string PlatformText
    {
        get => _platformText;
        set => SetField(ref _platformText, value);
    }

    public string StatusText
    {
        get => _statusText;
        set
        {
            // SendStatusText falls back to this text, so it is re-raised; OnPropertyChanged also
            // raises StatusHeadline and StatusDetail for this name.
            if (SetField(ref _statusText, value))
                OnPropertyChanged(nameof(SendStatusText));
        }
    }

    /// <summary>Cihaz anahtar deposunu okuyamıyor.</summary>
    public bool KeyStoreBlocked
    {
        get => _keyStoreBlocked;
        set
        {
            if (SetField(ref _keyStoreBlocked, value))
                OnPropertyChanged(nameof(SendStatusText));
        }
    }

    /// <summary>
    /// The blocked-keys message replaces the status only when the device is online or its presence
    /// is unknown. An offline device with blocked keys still shows its last-seen StatusText.
    /// </summary>
    public string SendStatusText => (KeyStoreBlocked && (IsOnline || StatusLabel == "UNKNOWN"))
        ? Inter.T("Send_DeviceKeysBlocked")
        : StatusText;

    public string StatusLabel
    {
        get => _statusLabel;
        set
        {
            if (SetField(ref _statusLabel, value))
                OnPropertyChanged(nameof(SendStatusText));
        }
    }

    public bool IsOnline
    {
        get => _isOnline;
        set
        {
            if (SetField(ref _isOnline, value))
                OnPropertyChanged(nameof(SendStatusText));
        }
    }

    public bool IsThisDevice
    {
        get => _isThisDevice;
        set
        {
            // Only CanRemoteConnect reads this flag, so it is the only extra notification.
            if (!SetField(ref _isThisDevice, value))
                return;
            OnPropertyChanged(nameof(CanRemoteConnect));
        }
    }

    public bool ClipboardEnabled
    {
        get => _clipboardEnabled;
        set => SetField(ref _clipboardEnabled, value);
    }

    public bool ClipboardE2eReady
    {
        get => _clipboardE2eReady;
        set => SetField(ref _clipboardE2eReady, value);
    }

    public bool? ClipboardE2eSupported
    {
        get => _clipboardE2eSupported;
        set => SetField(ref _clipboardE2eSupported, value);
    }

    public IBrush StatusColor
    {
        get => _statusColor;
        set => SetField(ref _statusColor, value);
    }

    public bool IsServerAgent
    {
        get => _isServerAgent;
        set => SetField(ref _isServerAgent, value);
    }

    /// <summary>Bu cihaz SSH tüneli açıp sekme başlatabilir mi? Sadece "ben değilim" cihazlar.</summary>
    public bool CanRemoteConnect => !IsThisDevice && SupportsSsh(Platform);

    public bool HasOpenTunnel
    {
        get => _hasOpenTunnel;
        set
        {
            if (!SetField(ref _hasOpenTunnel, value))
                return;
            // OnPropertyChanged additionally raises StatusHeadline and StatusDetail for this name,
            // because StatusDetail's first arm checks the open tunnel.
            OnPropertyChanged(nameof(RemoteConnectLabel));
            OnPropertyChanged(nameof(TunnelHint));
            OnPropertyChanged(nameof(TunnelStatusText));
            OnPropertyChanged(nameof(IsTunnelStatusVisible));
            OnPropertyChanged(nameof(CanCopySshCommand));
            OnPropertyChanged(nameof(TunnelConnectionDetailsText));
        }
    }

    public int TunnelPort
    {
        get => _tunnelPort;
        set
        {
            if (!SetField(ref _tunnelPort, value))
                return;
            OnPropertyChanged(nameof(TunnelHint));
            OnPropertyChanged(nameof(CanCopySshCommand));
            OnPropertyChanged(nameof(TunnelConnectionDetailsText));
        }
    }

    public string? TunnelSshUsername
    {
        get => _tunnelSshUsername;
        set
        {
            if (SetField(ref _tunnelSshUsername, value))
            {
                OnPropertyChanged(nameof(TunnelConnectionDetailsText));
                OnPropertyChanged(nameof(CanCopySshCommand));
            }
        }
    }

    public VellaTor.Launcher.Cross.Services.RemoteTargetAvailability TunnelAvailability
    {
        get => _tunnelAvailability;
        set
        {
            // Availability changes which arm TunnelStatusText and StatusDetail take, and an
            // Offline target disables copying and trims TunnelHint.
            if (!SetField(ref _tunnelAvailability, value))
                return;
            OnPropertyChanged(nameof(StatusDetail));
            OnPropertyChanged(nameof(TunnelStatusText));
            OnPropertyChanged(nameof(TunnelHint));
            OnPropertyChanged(nameof(TunnelConnectionDetailsText));
            OnPropertyChanged(nameof(CanCopySshCommand));
        }
    }

    /// <summary>Hedefe özel SSH komutu; kopyala düğmesi buna bakar.</summary>
    public string TunnelSshCommand
    {
        get => _tunnelSshCommand;
        set
        {
            // Null is stored as an empty string, so equality checks and the whitespace test in
            // CanCopySshCommand always see a string.
            if (!SetField(ref _tunnelSshCommand, value ?? string.Empty))
                return;
            OnPropertyChanged(nameof(CanCopySshCommand));
        }
    }

    public int ActiveTunnelConnections
    {
        get => _activeTunnelConnections;
        set
        {
            // Negative counts clamp to 0. Setting -3 while already at 0 makes SetField return
            // false, and nothing is raised.
            if (!SetField(ref _activeTunnelConnections, Math.Max(0, value)))
                return;
            OnPropertyChanged(nameof(TunnelStatusText));
            OnPropertyChanged(nameof(TunnelHint));
        }
    }

    public bool LastTunnelSessionDisconnected
    {
        get => _lastTunnelSessionDisconnected;
        set
        {
            if (!SetField(ref _lastTunnelSessionDisconnected, value))
                return;
            OnPropertyChanged(nameof(TunnelStatusText));
            OnPropertyChanged(nameof(TunnelHint));
        }
    }

    /// <summary>Satır aksiyon düğmesinin etiketi: açık tünel varken kapatmak gerektiğini söylesin diye.</summary>
    public string RemoteConnectLabel => _hasOpenTunnel
        ? Inter.T("Devices_DisconnectSsh")
        : Inter.T("Devices_ConnectSsh");

    /// <summary>
    /// Availability problems take priority over connection counts. An open tunnel with an Offline
    /// target shows the offline text even with active sessions. For any other availability, 2
    /// connections give the active-connections text with 2, zero connections with the disconnect
    /// flag give the last-session text, and otherwise the ready-and-waiting text is shown.
    /// </summary>
    public string TunnelStatusText
    {
        get
        {
            if (!_hasOpenTunnel)
                return string.Empty;
            return _tunnelAvailability switch
            {
                VellaTor.Launcher.Cross.Services.RemoteTargetAvailability.Offline => Inter.T("Devices_TunnelTargetOffline"),
                VellaTor.Launcher.Cross.Services.RemoteTargetAvailability.UsernameUnavailable => Inter.T("Devices_TunnelUsernameUnavailable"),
                VellaTor.Launcher.Cross.Services.RemoteTargetAvailability.Unverified => Inter.T("Devices_TunnelCheckingTarget"),
                _ when _activeTunnelConnections > 0 => Inter.TF("Devices_TunnelActiveConnections", _activeTunnelConnections),
                _ when _lastTunnelSessionDisconnected => Inter.T("Devices_TunnelLastSessionDisconnected"),
                _ => Inter.T("Devices_TunnelReadyWaiting")
            };
        }
    }

    /// <summary>
    /// Raised from the HasOpenTunnel setter, the only field it reads.
    /// </summary>
    public bool IsTunnelStatusVisible => _hasOpenTunnel;

    /// <summary>
    /// A blank platform gives the localized unknown text instead of calling DisplayName.
    /// </summary>
    public string PlatformName => !string.IsNullOrWhiteSpace(_platform)
        ? VellaTor.Core.Devices.DevicePlatform.DisplayName(_platform)
        : Inter.T("Devices_Platform_Unknown");

    public int FolderCount
    {
        get => _folderCount;
        set
        {
            // PlatformSummary is the only property that reads the folder count, so it is raised
            // directly.
            if (SetField(ref _folderCount, value))
            {
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(PlatformSummary)));
            }
        }
    }

    public string PlatformSummary
    {
        get
        {
            // Normalized "macos" is always shown as "macOS"; other platforms use PlatformName.
            // With 3 folders the result is that name, " · ", and the plural folder text for 3.
            // With 0 folders it is the name alone.
            var platform = VellaTor.Core.Devices.DevicePlatform.Normalize(_platform) == "macos" ? "macOS" : PlatformName;
            return _folderCount > 0 ? $"{platform} · {Inter.TP("Devices_FolderCount", _folderCount)}" : platform;
        }
    }

    /// <summary>
    /// Compares against the exact uppercase labels produced by FormatPresence; any other label,
    /// including an empty one, gets the short unknown headline.
    /// </summary>
    public string StatusHeadline => _statusLabel switch
    {
        "ONLINE" => Inter.T("Devices_Status_Online"),
        "OFFLINE" => Inter.T("Devices_Status_Offline"),
        _ => Inter.T("Devices_Status_UnknownShort")
    };

    /// <summary>
    /// The first arm is a guard that wins over every label: an open tunnel to a target not marked
    /// Offline shows the tunnel text. Otherwise ONLINE has no detail, OFFLINE repeats the last-seen
    /// StatusText, and anything else gets the unknown detail.
    /// </summary>
    public string StatusDetail => _statusLabel switch
    {
        _ when _hasOpenTunnel && !IsTunnelTargetOffline => Inter.T("Devices_Status_TunnelOpen"),
        "ONLINE" => string.Empty,
        "OFFLINE" => _statusText,
        _ => Inter.T("Devices_Status_UnknownDetail")
    };

    /// <summary>Gömülü ayrıntı alanı açık mı?</summary>
    public bool IsDetailsOpen
    {
        get => _isDetailsOpen;
        set => SetField(ref _isDetailsOpen, value);
    }

    /// <summary>Bağlantı bilgileri panelindeki "SSH komutunu kopyala" düğmesinin etkin olma koşulu.</summary>
    public bool CanCopySshCommand
        => _hasOpenTunnel && !IsTunnelTargetOffline && _tunnelPort > 0 && !string.IsNullOrWhiteSpace(_tunnelSshCommand);

    /// <summary>
    /// Needs a username as well as everything CanCopySshCommand checks, so the copy button can be
    /// enabled while this text is still empty.
    /// </summary>
    public string TunnelConnectionDetailsText
    {
        get
        {
            if (!CanCopySshCommand || string.IsNullOrWhiteSpace(_tunnelSshUsername))
                return string.Empty;

            // The port is formatted with the invariant culture so it reads the same in every
            // language.
            return Inter.T("Devices_SshCommandRunsHere") + " · " +
                Inter.TF("Devices_SshConnectionDetails", _tunnelPort.ToString(System.Globalization.CultureInfo.InvariantCulture), _tunnelSshUsername);
        }
    }

    /// <summary>
    /// Only the Offline availability counts here; any other value leaves copying and the tunnel
    /// detail available.
    /// </summary>
    private bool IsTunnelTargetOffline
        => _tunnelAvailability == VellaTor.Launcher.Cross.Services.RemoteTargetAvailability.Offline;

    /// <summary>
    /// Without an open tunnel or with a port of 0 or less, only the generic connect hint is shown.
    /// An offline target shows the status text alone; otherwise the port hint is appended, for
    /// example status text + " " + the hint for port 2222.
    /// </summary>
    public string TunnelHint
    {
        get
        {
            if (!_hasOpenTunnel || _tunnelPort <= 0)
                return Inter.T("Devices_ConnectSshHint");

            return IsTunnelTargetOffline
                ? TunnelStatusText
                : (TunnelStatusText + " " + Inter.TF("Devices_TunnelOpenHint", _tunnelPort.ToString(System.Globalization.CultureInfo.InvariantCulture)));
        }
    }

    /// <summary>
    /// Only the desktop platforms qualify, so android and ios devices never get CanRemoteConnect.
    /// </summary>
    internal static bool SupportsSsh(string platform)
        => VellaTor.Core.Devices.DevicePlatform.Normalize(platform) is "macos" or "windows" or "linux";

    public bool IsSelectedTarget
    {
        get => _isSelectedTarget;
        set
        {
            // Compared by hand rather than through SetField so that exactly these three
            // notifications are raised.
            if (_isSelectedTarget == value)
                return;

            _isSelectedTarget = value;
            OnPropertyChanged(nameof(IsSelectedTarget));
            OnPropertyChanged(nameof(SelectionGlyph));
            OnPropertyChanged(nameof(SelectionBackground));
        }
    }

    /// <summary>
    /// Empty when not selected, so the glyph column takes no visible space.
    /// </summary>
    public string SelectionGlyph => _isSelectedTarget ? "✓" : "";

    public IBrush SelectionBackground => _isSelectedTarget
        ? SelectedTargetBrush
        : Brushes.Transparent;

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// Every SetField call arrives here with the caller's property name. Status and tunnel names
    /// fan out to StatusHeadline and StatusDetail, and Platform fans out to PlatformName and
    /// PlatformSummary. Setters therefore raise only the dependents not covered here.
    /// </summary>
    private void OnPropertyChanged(string name)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        if (name is nameof(StatusLabel) or nameof(StatusText) or nameof(HasOpenTunnel))
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(StatusHeadline)));
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(StatusDetail)));
        }
        if (name == nameof(Platform))
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(PlatformName)));
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(PlatformSummary)));
        }
    }

    /// <summary>
    /// Uses the default equality comparer, so strings compare by value and a nullable bool
    /// distinguishes null from false. It returns true only when the field changed, which setters
    /// use to decide whether to raise their dependents.
    /// </summary>
    private bool SetField<T>(ref T field, T value, [System.Runtime.CompilerServices.CallerMemberName] string? propertyName = null)
    {
        if (System.Collections.Generic.EqualityComparer<T>.Default.Equals(field, value))
            return false;

        field = value;
        OnPropertyChanged(propertyName!);
        return true;
    }

    /// <summary>Dil değiştiğinde metinleri yeniden üretir.</summary>
    public void RelocalizeText()
    {
        // The delegate reruns the factory with the current UTC time under the active language, so
        // the copy carries freshly localized texts.
        var f = _rebuild?.Invoke();
        if (f != null)
        {
            DeviceName = f.DeviceName;
            PlatformText = f.PlatformText;
            // UNKNOWN and ONLINE have fixed texts that are simply re-translated. For other labels
            // the rebuilt text is taken only when the rebuilt label matches the current one. If
            // the row shows OFFLINE but the rebuild says ONLINE, the old text stays, because
            // StatusLabel is not updated here and the two would otherwise disagree.
            StatusText = StatusLabel switch
            {
                "UNKNOWN" => Inter.T("Devices_Status_Unknown"),
                "ONLINE" => Inter.T("Devices_Status_Connected"),
                _ when f.StatusLabel == StatusLabel => f.StatusText,
                _ => StatusText,
            };
        }

        // An empty property name tells bindings that every property changed, which refreshes all
        // computed localized texts at once.
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(string.Empty));
    }

    /// <summary>Cihaz listesi yenilendiğinde mevcut satır örneği korunsun diye yeni değerler mevcut nesneye aktarılıyor.</summary>
    internal void UpdateFrom(DeviceViewModel source)
    {
        // A source without a delegate keeps the existing one. DeviceId, tunnel, folder, details
        // and selection state are not copied, so they survive a list refresh on this instance.
        _rebuild = source._rebuild ?? _rebuild;
        DeviceName = source.DeviceName;
        Platform = source.Platform;
        PlatformText = source.PlatformText;
        StatusText = source.StatusText;
        StatusLabel = source.StatusLabel;
        IsOnline = source.IsOnline;
        IsThisDevice = source.IsThisDevice;
        ClipboardEnabled = source.ClipboardEnabled;
        ClipboardE2eReady = source.ClipboardE2eReady;
        ClipboardE2eSupported = source.ClipboardE2eSupported;
        KeyStoreBlocked = source.KeyStoreBlocked;
        StatusColor = source.StatusColor;
        IsServerAgent = source.IsServerAgent;
        LastSeenAtUtc = source.LastSeenAtUtc;
    }

    /// <summary>
    /// When presenceKnown is false, DateTimeOffset.MinValue is passed as the known-as-of time
    /// instead of now, and FormatPresence does the rest.
    /// </summary>
    public static (bool IsOnline, string StatusText, string Label, IBrush Color) FormatStatus(DateTimeOffset lastSeenUtc, DateTimeOffset now, TimeSpan onlineThreshold, bool presenceKnown = true)
        => FormatPresence(lastSeenUtc, presenceKnown ? now : DateTimeOffset.MinValue, now);

    public static (bool IsOnline, string StatusText, string Label, IBrush Color) FormatPresence(DateTimeOffset lastSeenUtc, DateTimeOffset knownAsOfUtc, DateTimeOffset now)
    {
        // The policy decides the presence; Unknown returns right away with its own label and brush
        // and no last-seen text.
        var presence = VellaTor.Core.Devices.DevicePresencePolicy.Resolve(lastSeenUtc, knownAsOfUtc, now);
        if (presence == VellaTor.Core.Devices.DevicePresence.Unknown)
            return (false, Inter.T("Devices_Status_Unknown"), "UNKNOWN", UnknownBrush);

        var isOnline = presence == VellaTor.Core.Devices.DevicePresence.Online;
        var label = isOnline ? "ONLINE" : "OFFLINE";
        var color = isOnline ? OnlineBrush : OfflineBrush;

        var diff = now - lastSeenUtc;
        string text;
        if (isOnline)
        {
            text = Inter.T("Devices_Status_Connected");
        }
        else
        {
            // Under an hour, minutes are truncated and clamped to 0, so a timestamp slightly in
            // the future shows 0 minutes, and 45.7 minutes shows 45.
            if (diff.TotalMinutes < 60)
            {
                text = Inter.TF("Devices_LastSeen_Minutes", Math.Max(0, (int)diff.TotalMinutes));
            }
            else
            {
                // Both times are moved to the machine's local zone so that calendarDays counts
                // local midnights crossed.
                var local = lastSeenUtc.ToLocalTime();
                var calendarDays = (now.ToLocalTime().Date - local.Date).Days;
                // Hours win whenever less than a day has passed, even across midnight. Seen at
                // 22:00 and now 21:00 the next day is 23 hours with calendarDays 1, which still
                // shows 23 hours rather than yesterday.
                if (diff.TotalHours < 24 || calendarDays <= 0)
                {
                    text = Inter.TF("Devices_LastSeen_Hours", (int)diff.TotalHours);
                }
                else if (calendarDays == 1)
                {
                    text = Inter.T("Devices_LastSeen_Yesterday");
                }
                else
                {
                    // From 2 to 29 calendar days the count is shown; from 30 onward, the local
                    // short date ("d" pattern) in the display culture.
                    text = calendarDays < 30
                        ? Inter.TF("Devices_LastSeen_Days", calendarDays)
                        : Inter.TF("Devices_LastSeen_Date", local.ToString("d", DisplayCulture()));
                }
            }
        }

        return (isOnline, text, label, color);
    }

    /// <summary>Aktif dile uygun kültür; bulunamadığında sabit kültür.</summary>
    private static System.Globalization.CultureInfo DisplayCulture()
    {
        // GetCultureInfo throws CultureNotFoundException for a code it does not know, and that
        // case falls back to the invariant culture.
        try
        {
            return System.Globalization.CultureInfo.GetCultureInfo(Inter.Instance.CurrentCode);
        }
        catch (System.Globalization.CultureNotFoundException)
        {
            return System.Globalization.CultureInfo.InvariantCulture;
        }
    }

    public static IReadOnlyDictionary<string, string> ResolveDistinctNames(IEnumerable<FolderDeviceInfo> devices)
        => ResolveDistinctNames(devices, d => d.DeviceId, d => d.DeviceName);

    public static IReadOnlyDictionary<string, string> ResolveDistinctNames<T>(
        IEnumerable<T> devices,
        Func<T, string> deviceId,
        Func<T, string> deviceName)
    {
        // Materialized once because the sequence is walked twice.
        var list = devices.ToList();
        // Counts trimmed names case-insensitively, so "Laptop" and " laptop " count as one name; a
        // null name counts as empty.
        var duplicates = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        foreach (var device in list)
        {
            var name = (deviceName(device) ?? string.Empty).Trim();
            duplicates[name] = duplicates.TryGetValue(name, out var n) ? n + 1 : 1;
        }

        var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var device in list)
        {
            var id = deviceId(device);
            var raw = deviceName(device) ?? string.Empty;
            var key = raw.Trim();
            // A shared name becomes the trimmed name plus " · " and a fingerprint of the id; a
            // unique name keeps its raw, untrimmed form. Ids "a1b2c3d4" and "ffee0011", both named
            // "Laptop", give "Laptop · a1b2c3" and "Laptop · ffee00". A repeated id overwrites the
            // earlier entry.
            result[id] = duplicates.TryGetValue(key, out var count) && count > 1
                ? $"{key} · {ShortDeviceFingerprint(id)}"
                : raw;
        }

        return result;
    }

    /// <summary>
    /// Null or blank ids give "?"; ids of six characters or fewer are returned whole after
    /// trimming, and longer ones are cut to their first six.
    /// </summary>
    public static string ShortDeviceFingerprint(string deviceId)
    {
        var trimmed = (deviceId ?? string.Empty).Trim();
        if (trimmed.Length == 0)
            return "?";
        return trimmed.Length <= 6 ? trimmed : trimmed[..6];
    }

    public static DeviceViewModel FromServerDevice(FolderDeviceInfo device, string localDeviceId, DateTimeOffset now, TimeSpan onlineThreshold, string? resolvedDisplayName = null)
    {
        // Ids are matched case-insensitively against the local device id.
        var isThisDevice = string.Equals(device.DeviceId, localDeviceId, StringComparison.OrdinalIgnoreCase);
        var (isOnline, statusText, statusLabel, statusColor) = FormatStatus(device.LastSeenAtUtc, now, onlineThreshold);
        var platformText = string.IsNullOrWhiteSpace(device.Platform) ? Inter.T("Devices_Platform_Unknown") : Inter.TF("Devices_Platform", VellaTor.Core.Devices.DevicePlatform.DisplayName(device.Platform));
        // A non-blank name from ResolveDistinctNames takes precedence over the raw device name.
        var baseName = string.IsNullOrWhiteSpace(resolvedDisplayName) ? device.DeviceName : resolvedDisplayName;
        var displayName = isThisDevice ? Inter.TF("Devices_ThisDeviceSuffix", baseName) : baseName;

        // The initializer runs the setters before anyone subscribes, so their notifications reach
        // no handler. The stored closure reruns this factory with the current UTC time on each
        // RelocalizeText call.
        return new DeviceViewModel
        {
            DeviceId = device.DeviceId,
            DeviceName = displayName,
            Platform = device.Platform,
            PlatformText = platformText,
            StatusText = statusText,
            StatusLabel = statusLabel,
            IsOnline = isOnline,
            IsThisDevice = isThisDevice,
            StatusColor = statusColor,
            IsServerAgent = device.IsServerAgent,
            LastSeenAtUtc = device.LastSeenAtUtc,
            _rebuild = () => FromServerDevice(device, localDeviceId, DateTimeOffset.UtcNow, onlineThreshold, resolvedDisplayName)
        };
    }

    public static DeviceViewModel FromAccountDevice(AccountDeviceInfo device, string fallbackLocalDeviceId, DateTimeOffset now, TimeSpan onlineThreshold, string? resolvedDisplayName = null)
    {
        // The device counts as this one if the account data says so or if its id matches the
        // fallback local id.
        var isThisDevice = device.IsThisDevice || string.Equals(device.DeviceId, fallbackLocalDeviceId, StringComparison.OrdinalIgnoreCase);
        var (isOnline, statusText, statusLabel, statusColor) = FormatStatus(device.LastSeenAtUtc, now, onlineThreshold);
        var platformText = string.IsNullOrWhiteSpace(device.Platform) ? Inter.T("Devices_Platform_Unknown") : Inter.TF("Devices_Platform", VellaTor.Core.Devices.DevicePlatform.DisplayName(device.Platform));
        var baseName = string.IsNullOrWhiteSpace(resolvedDisplayName) ? device.DeviceName : resolvedDisplayName;
        var displayName = isThisDevice ? Inter.TF("Devices_ThisDeviceSuffix", baseName) : baseName;

        // Unlike the server variant, this copies the clipboard flags, and KeyStoreBlocked is
        // forced false for a revoked device.
        return new DeviceViewModel
        {
            DeviceId = device.DeviceId,
            DeviceName = displayName,
            Platform = device.Platform,
            PlatformText = platformText,
            StatusText = statusText,
            StatusLabel = statusLabel,
            IsOnline = isOnline,
            IsThisDevice = isThisDevice,
            ClipboardEnabled = device.ClipboardEnabled,
            ClipboardE2eReady = device.ClipboardE2eReady,
            ClipboardE2eSupported = device.ClipboardE2eSupported,
            KeyStoreBlocked = device.KeyStoreBlocked && !device.IsRevoked,
            StatusColor = statusColor,
            _rebuild = () => FromAccountDevice(device, fallbackLocalDeviceId, DateTimeOffset.UtcNow, onlineThreshold, resolvedDisplayName),
            IsServerAgent = device.IsServerAgent,
            LastSeenAtUtc = device.LastSeenAtUtc,
        };
    }

    /// <summary>
    /// A plain auto-property that raises no notification; MinValue until a factory or UpdateFrom
    /// sets it.
    /// </summary>
    public DateTimeOffset LastSeenAtUtc { get; set; } = DateTimeOffset.MinValue;
}
