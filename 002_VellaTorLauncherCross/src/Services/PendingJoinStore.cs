/*
 * Keeps at most one pending device-join record as JSON at a fixed path under the VellaTor
 * directory. Save serializes into a uniquely named temp file, flushes it to disk and moves it over
 * the store; on failure it returns false and logs. Load returns the record or null.
 * LoadForCancellation reports whether a validated record is absent, ready or unavailable. Save and
 * Load first sweep leftover temp files older than a day.
 */
using System.Text.Json;
using VellaTor.Launcher.Cross.Diagnostics;
using Core = VellaTor.Core;

namespace VellaTor.Launcher.Cross.Services;

/// <summary>
/// The three cancellation flags default to false, so records written without them still
/// deserialize.
/// </summary>
public sealed record PendingJoinRecord(
    string ServerUrl,
    string JoinRequestId,
    string PollToken,
    string FolderId,
    string JoinFolderInput,
    string WrapSecret,
    string JoiningDeviceName,
    DateTimeOffset CreatedAtUtc,
    bool CancellationRequested = false,
    bool CancellationApprovalWon = false,
    bool OldDeviceMayNeedRemoval = false);

// Thin durable store for an in-flight device-join poll, so a restart resumes it.
// The join request id, poll token, server URL, folder id, device name and wrap secret are kept
// as device-local plaintext JSON.
public static class PendingJoinStore
{
    // Temp file + atomic replace so a torn write never leaves half a JSON document; a garbled file
    // reads as "no pending join" in Load.
    private static readonly System.Text.Json.JsonSerializerOptions WriteOptions = new()
    {
        WriteIndented = true
    };

    /// <summary>
    /// Property names are matched regardless of case.
    /// </summary>
    private static readonly System.Text.Json.JsonSerializerOptions ReadOptions = new()
    {
        PropertyNameCaseInsensitive = true
    };

    private static string StorePath => LauncherRuntimeOptions.GetVellaTorPath("pending-join.json");

    public static bool Save(PendingJoinRecord record)
    {
        // A fresh GUID per call keeps concurrent saves from sharing a temp file. CreateNew fails
        // rather than overwrite an existing file.
        string tempPath = StorePath + ".tmp-" + Guid.NewGuid().ToString("N");
        try
        {
            SweepStaleTemporaryFiles(StorePath, DateTimeOffset.UtcNow);
            string? dir = Path.GetDirectoryName(StorePath);
            if (!string.IsNullOrEmpty(dir))
            {
                Directory.CreateDirectory(dir);
            }

            using (var fs = new FileStream(tempPath, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                JsonSerializer.Serialize(fs, record, WriteOptions);
                // Data is forced to disk before the move, so the replaced store holds complete
                // content.
                fs.Flush(flushToDisk: true);
            }

            NativeReceiveDurability.MoveReplaceDurably(tempPath, StorePath);
            return true;
        }
        catch (Exception ex)
        {
            try
            {
                // Temp cleanup is best effort, and its errors are swallowed so the original
                // failure is what gets reported.
                File.Delete(tempPath);
            }
            catch
            {
            }

            // Only the exception type name is logged, not its message.
            DiagLog.Warn("JOIN", "could not persist pending join (" + ex.GetType().Name + ")");
            Core.Diagnostics.Telemetry.CaptureNotice("A pending device join could not be saved locally; polling can continue only in this process.", "launcher-join", "pending-join-save-failed");
            return false;
        }
    }

    internal static void SweepStaleTemporaryFiles(string storePath, DateTimeOffset now)
    {
        try
        {
            string? directory = Path.GetDirectoryName(storePath);
            if (string.IsNullOrEmpty(directory) || !Directory.Exists(directory))
            {
                return;
            }

            string prefix = Path.GetFileName(storePath) + ".tmp-";
            foreach (string candidate in Directory.EnumerateFiles(
                directory, prefix + "*", SearchOption.TopDirectoryOnly))
            {
                // Only names ending in a 32-character "N" GUID, the form Save produces, are
                // candidates. Other files sharing the prefix are left alone.
                string suffix = Path.GetFileName(candidate)[prefix.Length..];
                if (suffix.Length != 32 || !Guid.TryParseExact(suffix, "N", out _))
                {
                    continue;
                }

                var attributes = File.GetAttributes(candidate);
                // Directories and reparse points are never deleted.
                if ((attributes & (FileAttributes.Directory | FileAttributes.ReparsePoint)) != 0)
                {
                    continue;
                }

                DateTime lastWriteUtc = File.GetLastWriteTimeUtc(candidate);
                // Example: a temp written 25 hours ago is deleted, one written 23 hours ago is
                // kept, and exactly 24 hours old counts as stale.
                if (lastWriteUtc <= now.UtcDateTime.AddDays(-1))
                {
                    File.Delete(candidate);
                }
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // An IO or access error stops the sweep at that file. Remaining candidates wait for
            // the next sweep.
            DiagLog.Warn("JOIN", "could not clean stale pending join temporary files (" + ex.GetType().Name + ")");
            Core.Diagnostics.Telemetry.CaptureNotice("Stale pending device join temporary files could not be removed.", "launcher-join", "pending-join-temporary-cleanup-failed");
        }
    }

    /// <summary>
    /// Absent means no file, Ready means a usable record, and Unavailable means the file exists but
    /// cannot be read or validated.
    /// </summary>
    internal enum CancellationLoadStatus
    {
        Absent,
        Ready,
        Unavailable
    }

    internal static (CancellationLoadStatus Status, PendingJoinRecord? Record) LoadForCancellation()
        => ReadForCancellation(StorePath);

    internal static (CancellationLoadStatus Status, PendingJoinRecord? Record) ReadForCancellation(
        string path)
    {
        try
        {
            // This throws for a missing file or directory, so absence maps to Absent before any
            // read.
            _ = File.GetAttributes(path);
            // Both ids must be non-blank and the server URL must yield a capability URI. A JSON
            // "null" deserializes to null and also fails the pattern, giving Unavailable.
            if (JsonSerializer.Deserialize<PendingJoinRecord>(File.ReadAllText(path), ReadOptions) is not
                    { JoinRequestId: { Length: > 0 } joinRequestId,
                      PollToken: { Length: > 0 } pollToken } record
                || string.IsNullOrWhiteSpace(joinRequestId)
                || string.IsNullOrWhiteSpace(pollToken)
                || !RelayEndpointResolver.TryCreateCapabilityUri(
                    record.ServerUrl, out _))
            {
                return (CancellationLoadStatus.Unavailable, null);
            }

            return (CancellationLoadStatus.Ready, record);
        }
        catch (FileNotFoundException)
        {
            return (CancellationLoadStatus.Absent, null);
        }
        catch (DirectoryNotFoundException)
        {
            return (CancellationLoadStatus.Absent, null);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException
            or NotSupportedException)
        {
            return (CancellationLoadStatus.Unavailable, null);
        }
    }

    public static PendingJoinRecord? Load()
    {
        // The sweep runs outside the try; it handles its own IO and access errors.
        SweepStaleTemporaryFiles(StorePath, DateTimeOffset.UtcNow);
        try
        {
            if (!File.Exists(StorePath))
            {
                return null;
            }

            string json = File.ReadAllText(StorePath);
            // Unlike ReadForCancellation, no field is validated here. A JSON "null" returns null.
            return JsonSerializer.Deserialize<PendingJoinRecord>(json, ReadOptions);
        }
        catch (Exception ex)
        {
            // Any failure, including malformed JSON, reads as no pending join.
            DiagLog.Warn("JOIN", "could not read pending join: " + ex.Message);
            return null;
        }
    }

    public static void Clear()
    {
        try
        {
            // A missing file is a no-op. Delete failures are only logged, so the record may
            // survive.
            if (File.Exists(StorePath))
            {
                File.Delete(StorePath);
            }
        }
        catch (Exception ex)
        {
            DiagLog.Warn("JOIN", "could not clear pending join: " + ex.Message);
        }
    }
}
