using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using VellaTor.Core.Localization;
using VellaTor.Core.Transfers;
using VellaTor.Launcher.Cross.State;

namespace VellaTor.Launcher.Cross.Services;

/// <summary>
/// The failure phrasing for Manual-Send drafts: what is wrong with each file,
/// and what the user can do about it.
/// </summary>
internal static class SendDraftRowText
{
    /// <summary>
    /// The most files one send batch may carry.
    /// </summary>
    internal const int MaxFiles = 100;

    /// <summary>
    /// The per-file error sentence: prepare's reason distinguished by cause.
    /// </summary>
    internal static string Error(SendFileDraftItem item)
    {
        // A null code means no error and yields an empty sentence.
        string? code = item.ErrorCode;
        return code switch
        {
            null => string.Empty,
            "Send_Reject_Unreadable" =>
                Unreadable(item.FileName, item.ErrorDetail),
            "Send_Reject_Folder"
                or "Send_Reject_Missing"
                or "Send_Reject_NoLocalPath" =>
                Loc.TF(code, item.FileName),
            _ => Loc.T(code),
        };
    }

    /// <summary>
    /// Why one file will not send, with what the USER can do: the remedy-less
    /// causes — path ceiling, vanished, unavailable — must not read like
    /// permission.
    /// </summary>
    internal static string Unreadable(string fileName, string? reason)
    {
        // Permission has its own sentence. Gone, path too long and unavailable share the no-remedy
        // sentence. Any other reason, null included, gets the generic one.
        string key = reason switch
        {
            "Send_RejectReason_Permission" =>
                "Send_Reject_UnreadablePermission",
            "Send_RejectReason_Gone"
                or "Send_RejectReason_PathTooLong"
                or "Send_RejectReason_Unavailable" =>
                "Send_Reject_UnreadableNoRemedy",
            _ => "Send_Reject_Unreadable",
        };
        // A reason key is localised; any other reason text is shown raw, and null becomes empty.
        return Loc.TF(key, fileName, reason?.StartsWith("Send_RejectReason_", StringComparison.Ordinal) == true
            ? Loc.T(reason) : reason ?? string.Empty);
    }

    /// <summary>The inline cause a batch composition problem surfaces under Send…</summary>
    internal static string? BlockingCause(IReadOnlyList<SendFileDraftItem> files)
    {
        // The first invalid file takes precedence, and the count limit is reported only when every
        // file is valid. For example, 101 valid files give Send_BatchTooMany, while 101 files with
        // one invalid give that file's error.
        SendFileDraftItem? invalid = files.FirstOrDefault(item => !item.IsValid);
        if (invalid is null)
        {
            return files.Count > MaxFiles ? Loc.T("Send_BatchTooMany") : null;
        }

        return NamedError(invalid);
    }

    private static string NamedError(SendFileDraftItem item)
    {
        // Global draft problems (too many files, no local path) are sentences in
        // themselves — prefixing the often-empty name would leave a dangling separator.
        if (item.ErrorCode is "Send_Reject_Unreadable"
            or "Send_Reject_Folder"
            or "Send_Reject_Missing"
            or "Send_Reject_NoLocalPath"
            or "Send_BatchTooMany")
        {
            return Error(item);
        }

        // For example, "a.txt · " followed by the localised sentence.
        return item.FileName + " · " + Error(item);
    }
}

/// <summary>
/// The failure classification that picks the banner sentence for a background
/// send failure and decides whether an item's Retry is shown.
/// </summary>
internal static class SendFailureText
{
    /// <summary>
    /// Values returned by CauseClass.
    /// </summary>
    internal const string CauseTooLarge = "too_large";
    internal const string CauseLocalUnreadable = "local_unreadable";
    internal const string CauseLocalDiskFull = "local_disk_full";
    internal const string CauseNetwork = "network";
    internal const string CauseUnexpected = "unexpected";

    /// <summary>
    /// Walks the whole InnerException chain, so a wrapped guard is found at any depth.
    /// </summary>
    internal static ManualTransferE2eFileTooLargeException? FindTooLarge(Exception ex)
    {
        for (Exception? cur = ex; cur is not null; cur = cur.InnerException)
        {
            if (cur is ManualTransferE2eFileTooLargeException guard)
            {
                return guard;
            }
        }

        return null;
    }

    /// <summary>
    /// An over-limit file hides Retry: sending the same file again only hits
    /// the same cap. Retry stays visible for every other failure class.
    /// </summary>
    internal static bool IsRetryable(Exception ex) => FindTooLarge(ex) is null;

    internal static string For(Exception ex, string fileName)
    {
        ManualTransferE2eFileTooLargeException? guard = FindTooLarge(ex);
        if (guard is not null)
        {
            // No measured figure riding the guard: the generic refusal,
            // never a fabricated cap.
            if (guard.Length <= 0)
            {
                return Loc.T("Send_TransferFailed");
            }

            // With no limit on the guard, the relay's effective upload maximum is shown as the
            // cap.
            long cap = guard.Limit > 0
                ? guard.Limit
                : RelayTransferLimits.EffectiveMaxUploadBytes;
            return Loc.TF(
                "Send_Reject_TooLarge",
                fileName,
                RelayTransferLimits.Describe(guard.Length),
                RelayTransferLimits.Describe(cap));
        }

        // The first disk-full or unreadable cause, outermost first, decides the sentence.
        for (Exception? cur = ex; cur is not null; cur = cur.InnerException)
        {
            if (cur is IOException disk && IsDiskFull(disk))
            {
                return Loc.TF(
                    "Send_RefusedWithCause",
                    Loc.T("Dash_State_DiskFull"));
            }

            if (cur is UnauthorizedAccessException or PathTooLongException
                or FileNotFoundException or DirectoryNotFoundException
                || (cur is IOException sharing && TransferFileAccess.IsSharingViolation(sharing)))
            {
                return SendDraftRowText.Unreadable(
                    fileName,
                    TransferFileAccess.FailureReasonKey(cur));
            }
        }

        // The network check looks only at the exception and its direct inner exception, unlike the
        // chain walks above.
        return Loc.T(IsNetwork(ex)
            ? "Main_CannotReachServer"
            : "Send_TransferFailed");
    }

    /// <summary>
    /// Uses the same order as For (too large, then disk-full or unreadable along the chain, then
    /// network), so the class matches the sentence shown.
    /// </summary>
    internal static string CauseClass(Exception ex)
    {
        if (FindTooLarge(ex) is not null)
        {
            return CauseTooLarge;
        }

        for (Exception? cur = ex; cur is not null; cur = cur.InnerException)
        {
            if (cur is IOException disk && IsDiskFull(disk))
            {
                return CauseLocalDiskFull;
            }

            if (cur is UnauthorizedAccessException or PathTooLongException
                or FileNotFoundException or DirectoryNotFoundException
                || (cur is IOException sharing && TransferFileAccess.IsSharingViolation(sharing)))
            {
                return CauseLocalUnreadable;
            }
        }

        return IsNetwork(ex) ? CauseNetwork : CauseUnexpected;
    }

    internal static bool IsDiskFull(IOException io) => LocalDiskSpace.IsDiskFull(io);

    /// <summary>The exception chain's types, outermost first.</summary>
    internal static string TypeChain(Exception ex)
    {
        List<string> names = new();
        // Capped at four names, e.g. "HttpRequestException<-IOException<-SocketException".
        for (Exception? cur = ex; cur is not null && names.Count < 4; cur = cur.InnerException)
        {
            names.Add(cur.GetType().Name);
        }

        return string.Join("<-", names);
    }

    internal static string PlainCause(Exception ex)
    {
        for (Exception? cur = ex; cur is not null; cur = cur.InnerException)
        {
            if (cur is ManualTransferLocalStorageException
                {
                    Failure: ManualTransferLocalStorageFailure.AlreadyRunning,
                })
            {
                return Loc.T("Receive_AlreadyDownloading");
            }

            if (cur is ManualTransferLocalStorageException
                {
                    Failure: ManualTransferLocalStorageFailure.DiskFull,
                }
                || (cur is IOException disk && IsDiskFull(disk)))
            {
                return Loc.T("Dash_State_DiskFull");
            }
        }

        return Loc.T(IsNetwork(ex)
            ? "Main_CannotReachServer"
            : "Main_UnexpectedError");
    }

    /// <summary>
    /// Cancellation and timeouts count as network failures.
    /// </summary>
    private static bool IsNetwork(Exception ex) =>
        ex is TaskCanceledException or OperationCanceledException or TimeoutException or HttpRequestException
        || ex.InnerException is TaskCanceledException or OperationCanceledException or TimeoutException
            or HttpRequestException;
}

/// <summary>
/// One file prepared from the OpenFileDialog/drop, carrying exactly what a send
/// revalidates and uploads: the path, a sanitized display name, and the size
/// checked at prepare.
/// </summary>
/// <param name="SourcePath">The absolute local path prepared from the desktop dialog/drop.</param>
/// <param name="FileName">The sanitized display/upload filename for that source.</param>
/// <param name="SizeBytes">The length read from the OS at prepare and revalidated at send.</param>
internal sealed record SendFanOutFile(string SourcePath, string FileName, long SizeBytes);
