using System.Net;
using Avalonia.Threading;
using VellaTor.Core.Diagnostics;
using VellaTor.Core.Localization;
using VellaTor.Core.Transfers;
using VellaTor.Launcher.Cross.Diagnostics;
using VellaTor.Launcher.Cross.Services;

namespace VellaTor.Launcher.Cross;

public partial class MainWindow
{
    /// <summary>
    /// Declines a contact's offer, under the same one-action-per-offer gate as accept; the row
    /// leaves at once on success, and the sources refresh either way.
    /// </summary>
    private async Task DeclineContactOfferAsync(string transferId)
    {
        if (!BeginOfferAction(transferId)) return;
        var actionContext = CaptureTransferContext();
        var actionCancellation = _contactOfferActionGate.Begin(transferId, actionContext);
        var serverUrl = RelayEndpointResolver.ResolveApiBaseUrl(
            (ServerUrlTextBox.Text ?? string.Empty).Trim().TrimEnd('/'));
        try
        {
            if (!IsCurrentTransferContext(actionContext)) return;
            var bearers = CreateManualTransferBearerProviders(serverUrl, actionCancellation.Token, true, default);
            var outcome = await ManualTransferReceiver.DeclineOfferAsync(
                serverUrl,
                transferId,
                () => bearers.Item1(),
                token => bearers.Item3(token, RelayRequestTimeout),
                actionCancellation.Token,
                null,
                bearers.Item2);
            if (!IsCurrentTransferContext(actionContext)) return;
            if (outcome.Ok)
            {
                DiagLog.Ok("RECV", "declined contact offer transfer=" + transferId);
                RetireHandledTransferAttention(transferId);
                if (ContactOfferListing.RemoveHandled(_contactOffers, transferId))
                    LoadAllContactOffers();
            }
            else
            {
                // A 409 names why the offer already ended; anything else is a plain failure.
                ShowToast(Loc.T("Main_ToastTitle_Send"), outcome.Status == HttpStatusCode.Conflict
                    ? ContactOfferPresentation.DescribeConflict(outcome.ErrorBody)
                    : Loc.T("Transfers_Offers_DeclineFailed"));
                if (outcome.Status != HttpStatusCode.Conflict)
                    DiagLog.Warn("RECV", outcome.NoSession
                        ? "contact offer decline: no session transfer=" + transferId
                        : $"contact offer decline failed transfer={transferId} status={(int)outcome.Status}");
            }
            if (IsCurrentTransferContext(actionContext)) await RefreshAllTransferSourcesAsync();
        }
        catch (Exception ex)
        {
            if (IsCurrentTransferContext(actionContext))
            {
                DiagLog.Fail("RECV", "offer-decline", "exception", ex);
                ShowToast(Loc.T("Main_ToastTitle_Send"), Loc.T("Transfers_Offers_DeclineFailed"));
            }
        }
        finally
        {
            EndOfferAction(transferId, () => IsCurrentTransferContext(actionContext), actionContext);
            actionCancellation.Dispose();
        }
    }

    /// <summary>
    /// A "session changed" refusal of the offer poll is a real failure only when the poll's
    /// account context is in fact still current: nothing changed, so the session itself no longer
    /// matches the account.
    /// </summary>
    private Task<bool> OfferSessionMismatchEscalatesAsync(TransferOperationContext pollContext)
        => Dispatcher.UIThread.InvokeAsync(() => !_isClosing && IsCurrentTransferContext(pollContext)).GetTask();
}
