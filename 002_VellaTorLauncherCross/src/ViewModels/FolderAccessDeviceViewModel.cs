namespace VellaTor.Launcher.Cross.ViewModels;

/// <summary>
/// One of my own devices in the folder-access drawer, with whether it syncs the folder. The first
/// value given to IsEnabled is what the relay holds; a later different value is a staged change.
/// </summary>
public sealed class FolderAccessDeviceViewModel
{
    private bool _isEnabled;
    private bool? _savedEnabled;

    public FolderAccessDeviceViewModel()
    {
    }

    /// <summary>
    /// A row from the relay's subscription list: the distinct name (when two devices share a
    /// name) is shown, and the detail line is the platform with online or last-seen presence.
    /// </summary>
    [System.Diagnostics.CodeAnalysis.SetsRequiredMembers]
    public FolderAccessDeviceViewModel(
        string deviceId, string name, bool online, DateTimeOffset? lastSeenAt, PlatformViewModel platform,
        string? DistinctName = null, string AccountAccessState = "none")
    {
        DeviceId = deviceId;
        DisplayName = string.IsNullOrWhiteSpace(DistinctName) ? name : DistinctName;
        Initials = ContactCardViewModel.InitialsFor(DisplayName);
        Platform = platform;
        IsOnline = online;
        LastSeenAt = lastSeenAt;
        this.AccountAccessState = AccountAccessState;
        var presence = online
            ? VellaTor.Core.Localization.Loc.T("Devices_Status_Online")
            : lastSeenAt is { } seen
                ? VellaTor.Launcher.Cross.Helpers.LauncherHelpers.FormatTimeAgo(seen)
                : VellaTor.Core.Localization.Loc.T("Devices_Status_Offline");
        DetailText = string.IsNullOrWhiteSpace(platform.Label) ? presence : platform.Label + " · " + presence;
    }

    public PlatformViewModel? Platform { get; init; }
    public bool IsOnline { get; init; }
    public DateTimeOffset? LastSeenAt { get; init; }

    /// <summary>What the relay says about this device's access to the folder ("none" when it said nothing).</summary>
    public string AccountAccessState { get; init; } = "none";

    public required string DeviceId { get; init; }
    public required string DisplayName { get; init; }
    public string Initials { get; init; } = string.Empty;
    public string DetailText { get; init; } = string.Empty;

    public bool IsEnabled
    {
        get => _isEnabled;
        set
        {
            _savedEnabled ??= value;
            _isEnabled = value;
        }
    }

    public bool HasStagedChange => _savedEnabled is { } saved && saved != _isEnabled;
}
