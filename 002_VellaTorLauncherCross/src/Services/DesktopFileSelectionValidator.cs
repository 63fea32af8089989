using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using VellaTor.Core.Transfers;
using VellaTor.Launcher.Cross.State;

namespace VellaTor.Launcher.Cross.Services;

/// <summary>
/// Turns picked or restored (path, name) pairs into send draft rows: every pair goes through
/// <see cref="PickedFilePolicy"/> (links count as unreadable), and an accepted file is read once
/// for its content fingerprint, size and write stamp, the values a later send re-checks.
/// </summary>
internal sealed class DesktopFileSelectionValidator(Func<string?, string?, long, PickedFileVerdict>? evaluate = null)
{
    private readonly Func<string?, string?, long, PickedFileVerdict> _evaluate = evaluate ?? PickedFilePolicy.Evaluate;

    internal DesktopFileSelectionValidator() : this(null) { }

    /// <summary>A symbolic link (or junction) is never sent in place of its target.</summary>
    internal static bool IsLink(string path)
    {
        try { return new FileInfo(path).LinkTarget != null || new DirectoryInfo(path).LinkTarget != null; }
        catch (IOException) { return false; }
    }

    /// <summary>The Send_Reject_ key when a draft row's source is gone or changed since it was checked, else null.</summary>
    internal static string? RecheckSource(SendFileDraftItem item)
    {
        if (!item.IsValid) return null;
        if (Directory.Exists(item.SourcePath)) return "Send_Reject_Folder";
        var file = new FileInfo(item.SourcePath);
        if (!file.Exists) return "Send_Reject_Missing";
        if (IsLink(item.SourcePath)) return "Send_Reject_Unreadable";
        return file.Length != item.SizeBytes || file.LastWriteTimeUtc.Ticks != item.SourceStamp ? "Send_Reject_Unreadable" : null;
    }

    internal Task<IReadOnlyList<SendFileDraftItem>> ValidateAsync(IReadOnlyList<(string path, string name)> files, long maxUploadBytes, CancellationToken ct)
        => Task.Run<IReadOnlyList<SendFileDraftItem>>(async () =>
        {
            var rows = new List<SendFileDraftItem>(files.Count);
            foreach (var (path, name) in files)
            {
                ct.ThrowIfCancellationRequested();
                var verdict = IsLink(path) ? new PickedFileVerdict(PickedFileRejection.Unreadable, name) : _evaluate(path, name, maxUploadBytes);
                if (!verdict.Accepted)
                {
                    rows.Add(new SendFileDraftItem { SourcePath = path, FileName = name, SizeBytes = verdict.SizeBytes, Status = SendImportStatus.Rejected, ErrorCode = verdict.MessageKey, ErrorDetail = verdict.Detail });
                    continue;
                }
                try
                {
                    var info = new FileInfo(path);
                    var stamp = info.LastWriteTimeUtc.Ticks;
                    await using var stream = TransferFileAccess.OpenSequentialRead(path);
                    var hash = await SHA256.HashDataAsync(stream, ct);
                    rows.Add(new SendFileDraftItem
                    {
                        SourcePath = path, FileName = name, SizeBytes = stream.Length, Fingerprint = ManualTransferE2eProtocol.Hex(hash),
                        Status = SendImportStatus.Ready, SourceStamp = stamp,
                    });
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                    rows.Add(new SendFileDraftItem { SourcePath = path, FileName = name, Status = SendImportStatus.FailedBeforeUpload, ErrorCode = "Send_Reject_Unreadable", ErrorDetail = TransferFileAccess.FailureReasonKey(ex) });
                }
            }
            return rows;
        }, ct);
}
