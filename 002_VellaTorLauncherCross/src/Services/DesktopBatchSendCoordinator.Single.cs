using VellaTor.Core.Transfers;
using VellaTor.Launcher.Cross.State;

namespace VellaTor.Launcher.Cross.Services;

internal sealed partial class DesktopBatchSendCoordinator
{
    /// <summary>
    /// A single-file send: a one-item batch on the same journal, executor and relay routes as a
    /// collection, keeping the caller's client transfer id for its one item so a retry resumes it.
    /// </summary>
    internal async Task<BatchSendOperationSnapshot> SubmitOneAsync(BatchSendOwner owner, long generation, SendFileDraftItem file, string clientTransferId, BatchSendDestination destination, string? note, Action<string>? planned = null, CancellationToken ct = default)
    {
        var checkedNote = TransferNoteText.Validate(note);
        if (!checkedNote.CanSubmit || !file.IsValid || destination.Kind is not ("ownDevice" or "contactAccount"))
            throw new InvalidOperationException("The file is not ready to send.");
        var route = destination.Kind == "ownDevice" ? "own-device" : "contact-account";
        if (!_admission(route))
            throw new InvalidOperationException("New batch admission is disabled.");
        var operationId = Guid.NewGuid().ToString("N");
        var operation = new BatchSendOperationSnapshot(1, 0, operationId, operationId, route,
            destination.Kind == "ownDevice" ? 1 : 2, owner, destination, generation, 0, DateTimeOffset.UtcNow,
            [new BatchSendItem(0, clientTransferId, file.FileName, file.SizeBytes, file.SourceIdentity, file.SourcePath, file.SourceStamp,
                null, null, null, null, null, null, null, "missing", "reserved", "none", null)],
            file.SizeBytes, checkedNote.Text is null ? null : "e2e-items", checkedNote.Text is not null, "Initial");
        lock (_gate) _plannedOperations.Add(operationId);
        try
        {
            planned?.Invoke(operationId);
            return await Task.Run(() => ExecuteAsync(operation, generation, checkedNote.Text, true, null, ct), ct);
        }
        finally
        {
            lock (_gate) { _plannedOperations.Remove(operationId); _pendingCancellation.Remove(operationId); }
        }
    }
}
