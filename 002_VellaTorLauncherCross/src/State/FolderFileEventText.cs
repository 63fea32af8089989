using VellaTor.Core.Localization;

namespace VellaTor.Launcher.Cross.State;

/// <summary>How the folder activity timeline words one file event.</summary>
public static class FolderFileEventText
{
    /// <summary>The event's kind as a label; an unknown kind is shown as the relay sent it.</summary>
    public static string Type(string? type) => (type ?? string.Empty).Trim().ToLowerInvariant() switch
    {
        "opened" => Loc.T("FileEvent_Opened"),
        "deleted" => Loc.T("Activity_Deleted"),
        "renamed" => Loc.T("Activity_Renamed"),
        "reporting_on" => Loc.T("FileEvent_ReportingOn"),
        "reporting_off" => Loc.T("FileEvent_ReportingOff"),
        var other => other,
    };

    /// <summary>The file the event is about; reporting switches name no file.</summary>
    public static string Detail(FolderFileEvent fileEvent) =>
        fileEvent.Type is "reporting_on" or "reporting_off" ? string.Empty : fileEvent.RelativePath ?? string.Empty;
}
