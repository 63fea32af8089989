namespace VellaTor.Launcher.Cross.Models;

/// <summary>Counts of a running transfer. Percent follows bytes when their total is known, else files.</summary>
internal readonly record struct TransferProgress(int FilesDone, int FilesTotal, long BytesDone, long BytesTotal)
{
    public double Percent => BytesTotal > 0
        ? Math.Clamp(100.0 * BytesDone / BytesTotal, 0, 100)
        : FilesTotal > 0 ? Math.Clamp(100.0 * FilesDone / FilesTotal, 0, 100) : 0;
}
