using VellaTor.Launcher.Cross.State;

namespace VellaTor.Launcher.Cross.Services;

/// <summary>Why a picked file cannot go into a collection send.</summary>
internal enum DesktopBatchInputRejection
{
    // A folder or app bundle: it needs the archive picker.
    ArchivePortal,
    TooLarge,
    MissingPath,
    Invalid,
}

internal sealed partial class DesktopBatchSendCoordinator
{
    /// <summary>
    /// Submits like the plain overload, handing every saved frame of this operation to observeFrame
    /// and its id, once planned, to planned.
    /// A collection with a file that cannot be sent is not planned: the first such file's reason
    /// goes to inputError and the submit ends as cancelled.
    /// </summary>
    internal async Task<BatchSendOperationSnapshot> SubmitAsync(
        BatchSendOwner owner,
        long generation,
        long draftRevision,
        IReadOnlyList<SendFileDraftItem> files,
        BatchSendDestination destination,
        string? note,
        Action<BatchSendOperationSnapshot> observeFrame,
        Action<DesktopBatchInputRejection> inputError,
        CancellationToken ct = default,
        Action<string>? planned = null)
    {
        if (files.FirstOrDefault(file => !file.IsValid) is { } invalid)
        {
            inputError(Classify(invalid.ErrorCode));
            throw new OperationCanceledException("The collection holds a file that cannot be sent.");
        }
        string? operationId = null;
        void OnUpdated(BatchSendOperationSnapshot row)
        {
            if (row.OperationId == Volatile.Read(ref operationId)) observeFrame(row);
        }
        Updated += OnUpdated;
        try
        {
            return await SubmitAsync(owner, generation, draftRevision, files, destination, note,
                fingerprinted: observeFrame, ct: ct, planned: id =>
                {
                    Volatile.Write(ref operationId, id);
                    planned?.Invoke(id);
                });
        }
        finally
        {
            Updated -= OnUpdated;
        }
    }

    private static DesktopBatchInputRejection Classify(string? errorCode) => errorCode switch
    {
        "Send_Reject_Folder" or "Send_Reject_AppBundle" => DesktopBatchInputRejection.ArchivePortal,
        "Send_Reject_TooLarge" or "Send_Reject_RelayLimitTooSmall" => DesktopBatchInputRejection.TooLarge,
        "Send_Reject_Missing" or "Send_Reject_NoLocalPath" => DesktopBatchInputRejection.MissingPath,
        _ => DesktopBatchInputRejection.Invalid,
    };
}
