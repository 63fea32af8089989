using System.Runtime.InteropServices;

namespace VellaTor.Core.Transfers;

/// <summary>
/// Opening a picked file for a transfer: a sequential, shared read; a bounded readability probe
/// (a file on a stalled network or cloud volume must not hang the picker); and the reason keys the
/// send view shows when a file cannot be read (Send_RejectReason_Permission | Gone | PathTooLong |
/// Unavailable).
/// </summary>
public static class TransferFileAccess
{
    /// <summary>Outcome of a readability probe: readable with its length, or the reason key.</summary>
    public readonly record struct ReadProbe(bool Readable, long Length, string? Reason);

    public static readonly TimeSpan DefaultProbeTimeout = TimeSpan.FromSeconds(5);

    /// <summary>Opens for one forward pass; other programs may keep reading and writing the file.</summary>
    public static FileStream OpenSequentialRead(string path)
        => new(path, new FileStreamOptions
        {
            Mode = FileMode.Open,
            Access = FileAccess.Read,
            Share = FileShare.ReadWrite | FileShare.Delete,
            Options = FileOptions.SequentialScan,
            BufferSize = 1,
        });

    /// <summary>Opens the file and reads its first byte within <paramref name="timeout"/>; a probe that does not finish counts as unavailable.</summary>
    public static ReadProbe ProbeWithin(string path, TimeSpan timeout)
    {
        var probe = Task.Run(() =>
        {
            try
            {
                using var stream = OpenSequentialRead(path);
                if (stream.Length > 0) stream.ReadByte();
                return new ReadProbe(true, stream.Length, null);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or NotSupportedException)
            {
                return new ReadProbe(false, 0, FailureReasonKey(ex));
            }
        });
        return probe.Wait(timeout) ? probe.Result : new ReadProbe(false, 0, "Send_RejectReason_Unavailable");
    }

    /// <summary>Another process holds the file open without sharing (Windows sharing or lock violation).</summary>
    public static bool IsSharingViolation(IOException ex)
    {
        const int sharingViolation = 32, lockViolation = 33;
        var code = ex.HResult & 0xFFFF;
        return RuntimeInformation.IsOSPlatform(OSPlatform.Windows) && code is sharingViolation or lockViolation;
    }

    /// <summary>The Send_RejectReason_ key for why a file could not be read.</summary>
    public static string FailureReasonKey(Exception ex) => ex switch
    {
        UnauthorizedAccessException => "Send_RejectReason_Permission",
        FileNotFoundException or DirectoryNotFoundException => "Send_RejectReason_Gone",
        PathTooLongException => "Send_RejectReason_PathTooLong",
        _ => "Send_RejectReason_Unavailable",
    };

    /// <summary>A one-line reason for logs and the "couldn't open file" message.</summary>
    public static string DescribeFailure(Exception ex) => ex switch
    {
        UnauthorizedAccessException => "access denied",
        FileNotFoundException or DirectoryNotFoundException => "the file is gone",
        PathTooLongException => "the path is too long",
        IOException io when IsSharingViolation(io) => "another program has the file open",
        _ => ex.Message,
    };
}
