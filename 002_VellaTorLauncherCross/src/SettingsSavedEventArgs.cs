/*
 * Carries the saved settings values, mostly as text (even the poll interval), plus three switches:
 * remote access defaults off, error reporting and start at login default on.
 */
namespace VellaTor.Launcher.Cross;

public sealed record SettingsSavedEventArgs(
    string ServerUrl,
    string Token,
    string PollSeconds,
    string ExcludePatterns,
    string DeviceName,
    string BrowseRoots,
    string ReceivedFolder,
    bool RemoteAccessEnabled = false,
    bool ErrorReportingEnabled = true,
    bool StartAtLoginEnabled = true);
