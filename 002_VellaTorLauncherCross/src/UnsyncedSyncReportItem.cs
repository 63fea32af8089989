using System;
using System.IO;
using System.Text.Json;

namespace VellaTor.Launcher.Cross
{
    /// <summary>
    /// ONE item in the "Unsynced" report. Drivers:
    ///     DRV-CONF-019  Unsynced sync report doit tenir UN ou PLUSIEURS
    ///                   fichiers (pas uniquement le plus gros blocage)...
    /// Field names are fixed by REQ-CONF-020 + UX:
    ///     Columns(default): Path | Octets réseau (RelayBufferSize) | Octets fichier (FileSize)
    ///     Used | Available | Cause
    /// </summary>
    internal sealed record UnsyncedSyncReportItem(
        string Path,
        string RelayBufferSize,
        string FileSize,
        string Used,
        string Available,
        string Cause,
        DateTimeOffset ReportedAt);
}
