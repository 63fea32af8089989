using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Controls.Shapes;
using Avalonia.Media;
using Avalonia.VisualTree;
using System;
using System.Globalization;
using System.Linq;
using VellaTor.Core.Localization;
using VellaTor.Launcher.Cross.State;
using System.Collections.ObjectModel;
using System.Collections.Specialized;

namespace VellaTor.Launcher.Cross.Controls;

/// <summary>
/// This device plus the user's other devices in this Fold — presence and
/// per-device actions. Data arrives only through explicit calls from the
/// caller; actions are raised as events.
/// </summary>
public partial class DevicesView : UserControl
{
    /// <summary>
    /// True between "kick off a key check" and "command reported back".
    /// While true the column shows the Checking state.
    /// </summary>
    private bool _keyCheckBusy;

    /// <summary>The human-readable result of the last key check, or null.</summary>
    private string? _keyStatusMessage;

    /// <summary>The kind of the last key check result.</summary>
    private KeyStatusKind _keyStatusKind;

    /// <summary>Local time of the most recent successful key check.</summary>
    private DateTime? _keyCheckedAtLocal;

    /// <summary>
    /// The roster collection currently bound to the list; its changes keep the
    /// summary and empty panel in sync.
    /// </summary>
    private ObservableCollection<DeviceViewModel>? _boundDevices;
    /// <summary>
    /// Null until SetThisDeviceCoherence is called. While null, the caller's online flag alone
    /// decides availability.
    /// </summary>
    private DeviceStatusSummary? _thisDeviceSummary;

    /// <summary>
    /// Device events carry the target device id.
    /// </summary>
    public event EventHandler<string>? RenameRequested;
    public event EventHandler<string>? RevokeRequested;
    public event EventHandler<string>? RemoteConnectRequested;
    public event EventHandler<string>? RemoteDisconnectRequested;
    public event EventHandler<string>? RemoteCopySshCommandRequested;
    /// <summary>
    /// Page-level actions carry no payload.
    /// </summary>
    public event EventHandler? JoinRequested;
    public event EventHandler? AddDeviceRequested;

    /// <summary>
    /// The "Check keys" button was pressed. Main owns the actual check and
    /// reports back through <see cref="SetKeyRecoveryInFlight"/> and
    /// <see cref="SetKeyRecoveryStatus"/> — the view stays a dumb surface,
    /// exactly like every other Devices-page action.
    /// </summary>
    public event EventHandler? KeyRecoveryRequested;

    /// <summary>
    /// Main flips the row's busy state: <paramref name="busy"/> true disables
    /// the button and shows the indeterminate progress bar; false re-enables
    /// the button and hides the bar.
    /// </summary>
    public void SetKeyRecoveryInFlight(bool busy)
    {
        EncryptionKeysButton.IsEnabled = !busy;
        EncryptionKeysProgress.IsIndeterminate = busy;
        EncryptionKeysProgress.IsVisible = busy;
        // The flag is set before repainting, since the column reads it.
        _keyCheckBusy = busy;
        UpdateKeyStatusColumn();
    }

    /// <summary>
    /// Shows the outcome of the last key check, pushed by Main. An empty
    /// message clears the result. A Ready result records the check time.
    /// <paramref name="messageIsRedundant"/>: the headline already carries
    /// this fact — don't repeat Main's sentence in the small secondary text.
    /// </summary>
    public void SetKeyRecoveryStatus(
        string? message,
        KeyStatusKind kind = KeyStatusKind.Attention,
        bool messageIsRedundant = false)
    {
        // A null, empty or whitespace message resets the kind to None, whatever kind was passed,
        // so the column falls back to Not checked.
        if (string.IsNullOrWhiteSpace(message))
        {
            message = null;
            kind = KeyStatusKind.None;
        }
        _keyStatusMessage = message;
        _keyStatusKind = kind;
        // Only a Ready result stamps the time. Other kinds leave the old stamp in place, but only
        // the Ready branch displays it.
        if (kind == KeyStatusKind.Ready)
            _keyCheckedAtLocal = DateTime.Now;

        EncryptionKeysStatusText.Text = message;
        // The text is always stored, but it is shown only when there is a message and the headline
        // does not already say it.
        EncryptionKeysStatusText.IsVisible =
            message != null && !messageIsRedundant;
        UpdateKeyStatusColumn();
    }

    /// <summary>
    /// Test seam: the headline and detail of the "Encryption keys" status
    /// column, kept as separate lines.
    /// </summary>
    internal (string Headline, string Detail) KeyStatusColumnForTest() =>
        (EncryptionKeysHeadline.Text ?? string.Empty,
         EncryptionKeysDetail.Text ?? string.Empty);

    /// <summary>Test seam: whether the optional secondary message line is shown.</summary>
    internal bool KeyStatusMessageVisibleForTest => EncryptionKeysStatusText.IsVisible;

    /// <summary>
    /// Paints the "Encryption keys" column: headline (state), dot (tone),
    /// and a "Checked [time]" detail line after a ready result.
    /// </summary>
    private void UpdateKeyStatusColumn()
    {
        string headline;
        var detail = string.Empty;
        string toneKey;
        // Busy wins over any stored kind, so a result pushed while the check is still running
        // stays hidden until SetKeyRecoveryInFlight(false). A Progress kind also shows Checking
        // when not busy.
        if (_keyCheckBusy || _keyStatusKind == KeyStatusKind.Progress)
        {
            headline = Loc.T("KeyRecovery_Status_Checking");
            toneKey = "SignalBrush";
        }
        else if (_keyStatusKind == KeyStatusKind.Ready)
        {
            headline = Loc.T("KeyRecovery_Status_Ready");
            toneKey = "DeliveredBrush";
            if (_keyCheckedAtLocal is { } checkedAt)
                detail = Loc.TF(
                    "KeyRecovery_Status_CheckedAt",
                    checkedAt.ToString("t", UiCulture()));
        }
        else if (_keyStatusKind == KeyStatusKind.Attention)
        {
            headline = Loc.T("KeyRecovery_Status_Attention");
            toneKey = "WaitingBrush";
        }
        else if (_keyStatusKind == KeyStatusKind.Info)
        {
            headline = string.Empty; // never surfaced with text; column stays quiet
            toneKey = "Fg3Brush";
        }
        else
        {
            headline = Loc.T("KeyRecovery_Status_NotChecked");
            toneKey = "Fg3Brush";
        }

        // An empty headline, as the Info kind gives, hides both the headline and its dot, leaving
        // the column blank.
        var showHeadline = headline.Length > 0;
        EncryptionKeysHeadline.IsVisible = showHeadline;
        EncryptionKeysStatusDot.IsVisible = showHeadline;
        EncryptionKeysHeadline.Text = headline;

        EncryptionKeysDetail.Text = detail;
        EncryptionKeysDetail.IsVisible = detail.Length > 0;

        // If the brush key is missing or is not a brush, the dot keeps its previous fill.
        if (Brush(toneKey) is { } tone)
            EncryptionKeysStatusDot.Fill = tone;
    }

    /// <summary>Culture for the checked-at clock: the UI language, else the current culture.</summary>
    private static CultureInfo UiCulture()
    {
        try
        {
            // CurrentCode may not name a known culture, so this falls back instead of throwing.
            return CultureInfo.GetCultureInfo(Loc.Instance.CurrentCode);
        }
        catch (CultureNotFoundException)
        {
            return CultureInfo.CurrentCulture;
        }
    }

    private void EncryptionKeysClicked(object? sender, RoutedEventArgs e)
    {
        // Ignore clicks while the button is disabled.
        if (!EncryptionKeysButton.IsEnabled) return;
        KeyRecoveryRequested?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Starting as Populated means the roster counts as confirmed before the first SetScreenState
    /// call.
    /// </summary>
    private DevicesScreenState _screenState = DevicesScreenState.Populated;

    /// <summary>Id of this device, passed on when it is renamed.</summary>
    private string _thisDeviceId = string.Empty;

    /// <summary>
    /// Whether this device is online, as given by the caller.
    /// Updated on every LoadDevices call.
    /// </summary>
    private bool _thisDeviceOnlineForSummary = true;

    public DevicesView()
    {
        InitializeComponent();
        // Paints the column from the initial field values before Main pushes anything.
        UpdateKeyStatusColumn();
        AttachedToVisualTree += (_, _) =>
        {
            // Removing first keeps a re-attach from subscribing a second handler.
            Loc.Instance.CultureChanged -= RelocalizeRows;
            Loc.Instance.CultureChanged += RelocalizeRows;
        };
        // Unsubscribing on detach stops the shared Loc instance from calling into a view that is
        // no longer shown.
        DetachedFromVisualTree += (_, _) => Loc.Instance.CultureChanged -= RelocalizeRows;
    }

    /// <summary>
    /// Rebind loc.tr(...) text on rows after language change.
    /// </summary>
    private void RelocalizeRows()
    {
        // Posted so the repaint runs on the UI thread, whichever thread raised CultureChanged.
        Avalonia.Threading.Dispatcher.UIThread.Post(() =>
        {
            // Repainted before the null check so the key column is relocalized even when no roster
            // has been loaded.
            UpdateKeyStatusColumn();
            if (_boundDevices == null)
                return;
            foreach (var d in _boundDevices)
                d.RelocalizeText();
            SyncRosterDependentUi();
            UpdateThisDeviceStatus(IsThisDeviceAvailable);
            UpdateKeyStatusColumn();
        });
    }

    /// <summary>True when a Fold-level load/empty/error banner owns the page body.</summary>
    internal bool HasTerminalScreenState => _screenState != DevicesScreenState.Populated;

    /// <summary>
    /// Show loading / error / signed-out / revoked banner above the roster.
    /// Other states hide it so device rows are unobscured.
    /// </summary>
    public void SetScreenState(DevicesScreenState state)
    {
        _screenState = state;
        // If the banner is not found, the state is still stored and the roster UI is still
        // re-synced.
        var banner = this.FindControl<StateBannerView>("DevicesStateBanner");
        if (banner is not null)
        {
            var (kind, title, sub) = state switch
            {
                DevicesScreenState.Loading => ("loading", Loc.T("Devices_Banner_Loading_Title"),
                    Loc.T("Devices_Banner_Loading_Subtitle")),
                DevicesScreenState.Error => ("error", Loc.T("Devices_Banner_Error_Title"),
                    Loc.T("Devices_Banner_Error_Subtitle")),
                DevicesScreenState.NotSignedIn => ("info", Loc.T("Devices_Banner_SignedOut_Title"),
                    Loc.T("Devices_Banner_SignedOut_Subtitle")),
                DevicesScreenState.Revoked => ("info", Loc.T("Devices_Banner_Revoked_Title"),
                    Loc.T("Devices_Banner_Revoked_Subtitle")),
                _ => (null, null, null),
            };
            banner.BannerKind = kind;
            banner.Title = title;
            banner.Subtitle = sub;
        }
        // The state decides RosterConfirmed, so the summary and empty panel must be recomputed.
        SyncRosterDependentUi();
    }

    /// <summary>
    /// Caller-owned roster wiring for the Devices presentation. The collection
    /// instance is presentation data; item text is captured by DeviceViewModel
    /// for XAML.
    /// </summary>
    public void LoadDevices(
        ObservableCollection<DeviceViewModel> devices,
        string thisDeviceId,
        string thisDeviceName,
        string platformInfo,
        bool thisDeviceOnline)
    {
        _thisDeviceId = thisDeviceId;
        _thisDeviceOnlineForSummary = thisDeviceOnline;
        DevicesList.ItemsSource = devices;
        ThisDeviceNameText.Text = thisDeviceName;
        // A null platformInfo shows as an empty line.
        ThisDevicePlatformText.Text = (platformInfo ?? string.Empty).ToUpperInvariant();
        // The icon comes from the OS this process runs on, not from platformInfo.
        ThisDevicePlatformIcon.PlatformKind = OperatingSystem.IsWindows()
            ? Platform.Windows
            : OperatingSystem.IsMacOS()
                ? Platform.Mac
                : Platform.Linux;

        // Rewiring happens only for a new collection instance. Passing the same one again does not
        // double-subscribe, and the previous one is always unhooked.
        if (!ReferenceEquals(_boundDevices, devices))
        {
            if (_boundDevices != null)
                _boundDevices.CollectionChanged -= OnDevicesCollectionChanged;
            _boundDevices = devices;
            _boundDevices.CollectionChanged += OnDevicesCollectionChanged;
        }

        // Status and summary both derive from IsThisDeviceAvailable, so they agree after each
        // load.
        UpdateThisDeviceStatus(IsThisDeviceAvailable);
        SyncRosterDependentUi();
    }

    private void OnDevicesCollectionChanged(object? sender, NotifyCollectionChangedEventArgs e) =>
        SyncRosterDependentUi();

    private void SyncRosterDependentUi()
    {
        var devices = _boundDevices;
        if (devices == null)
            return;
        UpdateSummary(devices, IsThisDeviceAvailable);
        // The "no other devices" panel shows only once the roster is confirmed. An empty list
        // during Loading, Error, NotSignedIn or Revoked shows nothing.
        NoDevicesPanel.IsVisible = devices.Count == 0 && RosterConfirmed;
    }

    /// <summary>Main pushes the current this-device coherence result here.</summary>
    public void SetThisDeviceCoherence(DeviceStatusSummary summary)
    {
        _thisDeviceSummary = summary;
        UpdateThisDeviceStatus(IsThisDeviceAvailable);
        SyncRosterDependentUi();
    }

    /// <summary>
    /// This device is available when it is online and its coherence result is
    /// neither blocked nor unknown. Keeps the status line and summary counts
    /// from disagreeing when the local Fold is paused or stale.
    /// </summary>
    private bool IsThisDeviceAvailable
    {
        get
        {
            if (!_thisDeviceOnlineForSummary)
                return false;
            // An Offline coherence kind does not make the device unavailable here. Only the
            // caller's online flag, Blocked and Unknown do.
            if (_thisDeviceSummary is { } ds
                && ds.Kind is DeviceCoherenceKind.Blocked
                    or DeviceCoherenceKind.Unknown)
                return false;
            return true;
        }
    }

    /// <summary>
    /// Paints this device's status line, dot and tone. Blocked and offline
    /// coherence show the attention tone; otherwise online is green and
    /// offline neutral gray.
    /// </summary>
    private void UpdateThisDeviceStatus(bool online)
    {
        string labelText;
        // Blocked or Unknown coherence text takes priority even when the device is online.
        // Otherwise, online shows the summary text if there is one, else the plain Online label.
        if (_thisDeviceSummary is { Kind: DeviceCoherenceKind.Blocked or DeviceCoherenceKind.Unknown } dcoh)
        {
            labelText = dcoh.ToStatusText();
        }
        else if (online)
        {
            labelText = _thisDeviceSummary?.ToStatusText()
                ?? Loc.T("Devices_Status_Online");
        }
        else
        {
            labelText = Loc.T("Devices_Status_Offline");
        }

        var (headline, detail) = SplitStatus(labelText);
        ThisDeviceStatusText.Text = headline;
        ThisDeviceStatusDetail.Text = detail;
        ThisDeviceStatusDetail.IsVisible = detail.Length > 0;
        ToolTip.SetTip(ThisDeviceStatusText, labelText);

        // Unknown is not in this set. It makes IsThisDeviceAvailable false, so it gets the neutral
        // gray tone, while Blocked and Offline get the attention tone.
        var blocking = _thisDeviceSummary?.Kind
            is DeviceCoherenceKind.Blocked
            or DeviceCoherenceKind.Offline;
        var toneKey = blocking ? "WaitingBrush" : online ? "DeliveredBrush" : "Fg3Brush";

        if (Brush(toneKey) is { } tone)
        {
            ThisDeviceStatusDot.Fill = tone;
            ThisDeviceStatusTone.Fill = tone;
            ThisDeviceStatusText.Foreground = tone;
        }
    }

    /// <summary>
    /// Short line 1 + longer line 2 for the this-device column (never ellipsis).
    /// No sentence delimiter → everything stays on line 1.
    /// </summary>
    internal static (string Headline, string Detail) SplitStatus(string status)
    {
        const string delim = " · ";
        var s = status;
        var i = s.IndexOf(delim, StringComparison.Ordinal);
        if (i <= 0)
            return (s, string.Empty);
        var detail = s[(i + delim.Length)..].Trim();
        if (detail.Length > 0)
            detail = char.ToUpper(detail[0], CultureInfo.CurrentCulture) + detail[1..];
        return (s[..i].Trim(), detail);
    }

    private IBrush? Brush(string key) =>
        this.TryFindResource(key, ActualThemeVariant, out var value) && value is IBrush b
            ? b
            : null;

    /// <summary>
    /// Main calls this when another Fold's presence might have changed,
    /// to recompute the summary counts without a reload.
    /// </summary>
    internal void RefreshPresenceSummary()
    {
        // This does nothing until LoadDevices has bound a roster.
        if (_boundDevices is { } devices)
            UpdateSummary(devices, IsThisDeviceAvailable);
    }

    /// <summary>
    /// The roster has been confirmed, so an empty list may honestly say
    /// "you have no other devices". Before that it stays silent.
    /// Error does NOT flip this.
    /// </summary>
    private bool RosterConfirmed =>
        _screenState is DevicesScreenState.Populated
            or DevicesScreenState.Empty;

    /// <summary>
    /// Counts for the OTHER Folds this user owns (this Fold is its own row
    /// above, never counted among them). Suppressed until
    /// <see cref="RosterConfirmed"/>.
    /// Error + retained rows keeps the same counts plus a recency line.
    /// </summary>
    private void UpdateSummary(
        ObservableCollection<DeviceViewModel> devices,
        bool thisDeviceOnline)
    {
        // In Error with rows still listed, the counts stay visible but are wrapped in the
        // last-known format.
        var staleButVisible =
            _screenState == DevicesScreenState.Error && devices.Count > 0;

        if (!RosterConfirmed && !staleButVisible)
        {
            DeviceSummaryText.Text = string.Empty;
            return;
        }

        // With zero other devices the summary is blank, and NoDevicesPanel carries the message
        // instead.
        if (devices.Count == 0)
        {
            DeviceSummaryText.Text = string.Empty;
            return;
        }

        var online = 0;
        var offline = 0;
        foreach (var d in devices)
        {
            if (d.IsOnline)
                online++;
            else
                offline++;
        }

        // This is an ordinal match on the exact label. Any such row switches to the shorter
        // total/online format with no offline count.
        var hasUnknown = devices.Any(d => d.StatusLabel == "UNKNOWN");
        var core = hasUnknown
            ? Loc.TPF("Dash_DeviceSummary_Count", devices.Count, online)
            : Loc.TF(
                devices.Count == 1
                    ? "Devices_OtherSummary_Singular"
                    : "Devices_OtherSummary",
                devices.Count,
                online,
                offline);
        DeviceSummaryText.Text = staleButVisible
            ? Loc.TF("Invitations_LastKnownFmt", core)
            : core;
    }

    /// <summary>
    /// Toggles a row's detail panel on a left click on the row Border.
    /// Clicks on buttons, text boxes or inside the detail panel are ignored.
    /// Handled is set after toggling.
    /// </summary>
    private void DeviceRowPointerReleased(object? sender, PointerReleasedEventArgs e)
    {
        if (e.InitialPressMouseButton != MouseButton.Left)
            return;
        if (sender is not Border { DataContext: DeviceViewModel d })
            return;
        // This walks up from the clicked visual. Buttons and text boxes inside the row handle
        // their own clicks, and clicks inside the open details panel must not collapse it.
        if (e.Source is Visual source
            && source
                .GetSelfAndVisualAncestors()
                .Any(v =>
                    v is Button or TextBox
                    || (v is Border { Classes: var cls } && cls.Contains(
                        "devDetails"))))
            return;

        d.IsDetailsOpen = !d.IsDetailsOpen;
        // Marked handled so the release does not bubble past the row.
        e.Handled = true;
    }

    private void RenameThisDeviceClicked(object? sender, RoutedEventArgs e)
    {
        // Raised even before LoadDevices, in which case the id is empty.
        RenameRequested?.Invoke(this, _thisDeviceId);
    }

    private void RenameDeviceClicked(object? sender, RoutedEventArgs e)
    {
        // The button's Tag carries the device id. A missing or blank Tag raises no event.
        var id = (sender as Button)?.Tag?.ToString() ?? "";
        if (!string.IsNullOrWhiteSpace(id))
            RenameRequested?.Invoke(this, id);
    }

    private void RevokeDeviceClicked(object? sender, RoutedEventArgs e)
    {
        var id = (sender as Button)?.Tag?.ToString() ?? "";
        if (!string.IsNullOrWhiteSpace(id))
            RevokeRequested?.Invoke(this, id);
    }

    /// <summary>
    /// Forwards the row's device id to connect, or to disconnect when the
    /// row already has an open tunnel.
    /// </summary>
    private void ConnectSshClicked(object? sender, RoutedEventArgs e)
    {
        var id = (sender as Button)?.Tag?.ToString() ?? "";
        if (string.IsNullOrWhiteSpace(id)) return;
        // The same Button handles both directions, decided by the row's HasOpenTunnel.
        if ((sender as Button)?.DataContext is DeviceViewModel d && d.HasOpenTunnel)
            RemoteDisconnectRequested?.Invoke(this, id);
        else
            RemoteConnectRequested?.Invoke(this, id);
    }

    /// <summary>
    /// Asks for the ssh command of the row's device to be copied instead of opened.
    /// </summary>
    private void CopySshCommandClicked(object? sender, RoutedEventArgs e)
    {
        var id = (sender as Button)?.Tag?.ToString() ?? string.Empty;
        if (string.IsNullOrWhiteSpace(id)) return;
        RemoteCopySshCommandRequested?.Invoke(this, id);
    }

    private void JoinWithLinkClicked(object? sender, RoutedEventArgs e)
    {
        JoinRequested?.Invoke(this, EventArgs.Empty);
    }

    private void AddDeviceClicked(object? sender, RoutedEventArgs e)
    {
        AddDeviceRequested?.Invoke(this, EventArgs.Empty);
    }
}
