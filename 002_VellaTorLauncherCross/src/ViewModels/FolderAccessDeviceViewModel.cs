namespace VellaTor.Launcher.Cross.ViewModels;

/// <summary>
/// One of my own devices in the folder-access drawer, with whether it syncs the folder. The first
/// value given to IsEnabled is what the relay holds; a later different value is a staged change.
/// </summary>
public sealed class FolderAccessDeviceViewModel
{
    private bool _isEnabled;
    private bool? _savedEnabled;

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
