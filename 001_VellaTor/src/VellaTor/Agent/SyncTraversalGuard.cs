namespace VellaTor.Agent;

/// <summary>
/// Keeps a folder scan from following symlinks and reparse points, which could lead outside the
/// synced folder or into a loop. A skipped directory is counted as pruned with reason
/// "reparse-point", a skipped file as excluded; an entry whose attributes cannot be read is
/// skipped as an enumeration error.
/// </summary>
internal static class SyncTraversalGuard
{
    public const string ReparsePointReason = "reparse-point";

    public static bool ShouldSkipReparsePoint(string path, ScanTraversalTelemetry telemetry)
    {
        FileSystemInfo info;
        try
        {
            info = Directory.Exists(path) ? new DirectoryInfo(path) : new FileInfo(path);
            if ((info.Attributes & FileAttributes.ReparsePoint) == 0 && info.LinkTarget is null)
                return false;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            telemetry.EnumerationErrors++;
            return true;
        }
        if (info is DirectoryInfo)
        {
            telemetry.AddPruned(ReparsePointReason);
        }
        else
        {
            telemetry.ExcludedFiles++;
            telemetry.AddExcluded(ReparsePointReason, info.Name);
        }
        return true;
    }
}
