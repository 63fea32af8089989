using VellaTor.Core.Transfers;
using VellaTor.Launcher.Cross.Services;
using VellaTor.Launcher.Cross.ViewModels;

namespace VellaTor.Launcher.Cross;

// The background run of a pending single collection: each file is read and fingerprinted, then sent.
public partial class MainWindow
{
    /// <summary>
    /// The file as it will be sent: the source is read whole and its content fingerprint pinned,
    /// so a file that changes before its upload is noticed instead of sent half-old.
    /// </summary>
    private async Task<FileSendRequest> CreatePreparedSingleTransferAsync(
        string serverUrl,
        string sourcePath,
        string fileName,
        ManualSendTarget recipient,
        string clientTransferId,
        CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        var (_, hash) = await ManualTransferOutbox.HashFileAsync(sourcePath, ct);
        return new FileSendRequest(sourcePath, fileName, recipient, clientTransferId, null, hash);
    }

    private static class SingleTransferCollectionRunner
    {
        /// <summary>
        /// Sends the collection's files not yet accepted, in order: each is prepared, then sent with
        /// the prepared fingerprint unless the draft already pinned one. Progress is reported before
        /// the run and after each accepted file; the run stops at the first file that fails.
        /// </summary>
        internal static async Task RunAsync(
            SingleTransferCollection plan,
            TransferOperationContext context,
            long generation,
            long draftRevision,
            Func<string, string, ManualSendTarget, string, CancellationToken, Task<FileSendRequest>> prepare,
            Func<FileSendRequest, CancellationToken, Task<FileSendOutcome>> send,
            Action<SingleTransferCollection> report,
            CancellationToken ct)
        {
            ct.ThrowIfCancellationRequested();
            report(plan);
            await plan.SendAsync(
                async (request, token) =>
                {
                    var prepared = await prepare(request.FilePath, request.FileName, request.Target, request.ClientTransferId, token);
                    return await send(
                        request with { ExpectedContentFingerprint = request.ExpectedContentFingerprint ?? prepared.ExpectedContentFingerprint },
                        token);
                },
                (_, _) => report(plan),
                ct);
        }
    }
}
