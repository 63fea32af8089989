using System.Diagnostics;

namespace VellaTor.Core.StorageIdentity;

/// <summary>
/// One agent process that held a folder when key custody moved: pid plus start time (a reused
/// pid never matches) and the folder it ran for.
/// </summary>
public sealed record MacCustodyProcessIdentity(int ProcessId, DateTime StartTimeUtc, string FolderPath)
{
    /// <summary>The same process is still alive.</summary>
    public bool IsAlive()
    {
        try
        {
            using var process = Process.GetProcessById(ProcessId);
            return !process.HasExited && process.StartTime.ToUniversalTime() == StartTimeUtc;
        }
        catch (Exception ex) when (ex is ArgumentException or InvalidOperationException or System.ComponentModel.Win32Exception)
        {
            return false;
        }
    }
}
