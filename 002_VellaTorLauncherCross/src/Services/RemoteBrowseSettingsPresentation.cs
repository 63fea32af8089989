using System;
using System.Collections.Generic;
using System.Linq;
using VellaTor.Core.Localization;
using VellaTor.Core.RemoteAccess;

namespace VellaTor.Launcher.Cross.Services;

/// <summary>The Settings readout under the approved browse folders: listener state, root health, unsaved edits.</summary>
internal static class RemoteBrowseSettingsPresentation
{
    public static string Format(
        bool remoteAccessEnabled,
        string? committedRoots,
        string editedRoots,
        RemoteBrowseListenerStatus status,
        DateTimeOffset now,
        bool isMacOS,
        bool isWindows,
        bool? sharedFoldersServed)
    {
        var lines = new List<string>();
        var comparer = isWindows ? StringComparer.OrdinalIgnoreCase : StringComparer.Ordinal;
        if (!ApprovedBrowseRoots.Parse(committedRoots).SequenceEqual(ApprovedBrowseRoots.Parse(editedRoots), comparer))
            lines.Add(Loc.T("Settings_BrowseStatus_Unsaved"));
        if (!remoteAccessEnabled)
        {
            lines.Add(Loc.T("Settings_BrowseStatus_Off"));
            return string.Join(Environment.NewLine, lines);
        }

        switch (status.Phase)
        {
            case RemoteBrowseListenerPhase.WaitingForSession:
                lines.Add(Loc.T("Settings_BrowseStatus_WaitingForSession"));
                break;
            case RemoteBrowseListenerPhase.Starting:
                lines.Add(Loc.T("Settings_BrowseStatus_Starting"));
                break;
            case RemoteBrowseListenerPhase.Failed:
                lines.Add(Loc.TF("Settings_BrowseStatus_Failed", status.FailureCode ?? "?"));
                break;
            case RemoteBrowseListenerPhase.Running:
                // The roots the listener serves: the ones it was started for, else the saved ones.
                var roots = ApprovedBrowseRoots.Parse(status.BrowseRoots ?? committedRoots);
                if (roots.Count == 0)
                {
                    lines.Add(Loc.T("Settings_BrowseStatus_NoRoots"));
                    break;
                }
                var access = roots.Select(ApprovedBrowseRoots.Probe).ToList();
                lines.Add(Loc.TF("Settings_BrowseStatus_Running", access.Count(a => a == BrowseRootAccess.Ready), roots.Count));
                if (access.Contains(BrowseRootAccess.Missing))
                    lines.Add(ApprovedBrowseRoots.Error(BrowseRootAccess.Missing));
                if (access.Contains(BrowseRootAccess.Unreadable))
                    lines.Add(isMacOS ? Loc.T("Settings_Browse_AccessDeniedMac") : ApprovedBrowseRoots.Error(BrowseRootAccess.Unreadable));
                break;
            default:
                lines.Add(Loc.T("Settings_BrowseStatus_NotRunning"));
                break;
        }
        if (sharedFoldersServed == true)
            lines.Add(Loc.T("Settings_BrowseStatus_SharedFolders"));
        lines.Add(Loc.TF("Settings_BrowseStatus_CheckedAt", now.ToLocalTime().ToString("T")));
        return string.Join(Environment.NewLine, lines);
    }
}
