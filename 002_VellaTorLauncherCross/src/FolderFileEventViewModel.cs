/*
 * Holds the four display strings for one folder file event row, each set once through init
 * accessors.
 */
namespace VellaTor.Launcher.Cross;

internal sealed class FolderFileEventViewModel
{
    public string TypeText { get; init; } = string.Empty;
    public string DeviceText { get; init; } = string.Empty;
    public string RelativePath { get; init; } = string.Empty;
    public string TimeText { get; init; } = string.Empty;
}
