/*
 * Builds a diagnostic proof of the most recent manual send for a native tester. It first obtains
 * an identity proof, then requires the stored account session and the captured transfer context to
 * match that identity. When the last manual send targets a contact or device, it hashes the file
 * and asks the relay's lookup endpoint about the client transfer id, then asks the sent endpoint
 * about the returned activity id. Each relay answer is kept only when its fields agree with what
 * was sent. After each await, CanUseNativeTesterAccountSession is checked again against the values
 * captured at the start, so an account or endpoint change mid-call yields null.
 */
using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Net.NetworkInformation;
using System.Net.WebSockets;
using System.Security;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using QRCoder;
using VellaTor.Launcher.Cross.Models;
using VellaTor.Launcher.Cross.Services;
using VellaTor.Launcher.Cross.ViewModels;

namespace VellaTor.Launcher.Cross;

public partial class MainWindow : Window, IFolderUpdatesActions, IIncomingChangeActions
{
    /// <summary>
    /// Returns null instead of a partial proof when identity, session or context disagree, when the
    /// session changes during any await, or on any exception; missing relay data only leaves parts
    /// of the product null.
    /// </summary>
    internal async Task<NativeTesterManualProof?> GetNativeTesterManualProofAsync(
        string challenge,
        string? profilePath,
        DateTimeOffset processStartedAtUtc,
        string? transferId
    )
    {
        var identity = await GetNativeTesterIdentityProofAsync(challenge, profilePath, processStartedAtUtc);
        if (identity is null)
        {
            return null;
        }
        // Captured before any await so that later rechecks can detect an account switch that
        // happened while this method was suspended.
        var generation = _accountGeneration.Capture();
        var rawEndpoint = (ServerUrlTextBox.Text ?? string.Empty).Trim().TrimEnd('/');
        var session = _auth.ReadAccountSession();
        var context = CaptureTransferContext();
        // The access token must be present and not yet expired, and the context's owner account,
        // relay and device id, plus the session's device id, must equal the identity's values
        // under exact ordinal comparison.
        if (
            session is null ||
            string.IsNullOrWhiteSpace(session.AccessToken) ||
            session.AccessTokenExpiresAtUtc <= DateTimeOffset.UtcNow ||
            !string.Equals(context.OwnerAccountId, identity.AccountId, StringComparison.Ordinal) ||
            !string.Equals(context.OwnerRelay, identity.Endpoint, StringComparison.Ordinal) ||
            !string.Equals(context.DeviceId, identity.DeviceId, StringComparison.Ordinal) ||
            !string.Equals(session.DeviceId, identity.DeviceId, StringComparison.Ordinal)
        )
        {
            return null;
        }

        try
        {
            NativeTesterManualOperation? operation = null;
            // The field is read once so that the ReferenceEquals test after hashing can tell
            // whether a newer send request replaced it meanwhile.
            var request = _lastManualSendRequest;
            // Only a set contact or device target with a valid client transfer id produces an
            // operation; otherwise operation stays null, no relay query runs, and the proof is
            // still returned with null operation, lookup and sent.
            if (
                request is not null &&
                request.Target.IsSet &&
                (request.Target.Kind == ManualSendTargetKind.Contact ||
                 request.Target.Kind == ManualSendTargetKind.Device) &&
                Diagnostics.NativeTesterIdentityServer.IsValidTransferId(request.ClientTransferId)
            )
            {
                var hash = await NativeTesterIdentityService.HashSmallFileAsync(
                    request.FilePath,
                    CancellationToken.None
                );
                if (!CanUseNativeTesterAccountSession(generation, rawEndpoint, session, context))
                {
                    return null;
                }

                // No operation is recorded when hashing gives no value or when
                // _lastManualSendRequest now holds a different request.
                if (
                    hash is not null &&
                    ReferenceEquals(
                        request,
                        _lastManualSendRequest
                    )
                )
                {
                    // The receiver device id is kept only for device targets; a contact target
                    // stores null there.
                    operation = new NativeTesterManualOperation(
                        request.ClientTransferId,
                        request.FileName,
                        hash.Value.Hash,
                        hash.Value.Size,
                        request.Target.IsContact ? "contact" : "device",
                        request.Target.RecipientUserId,
                        request.Target.IsContact ? null : request.Target.ReceiverDeviceId
                    );
                }
            }

            NativeTesterManualLookup? lookup = null;
            NativeTesterManualSent? sent = null;
            if (operation is not null)
            {
                using var client = NativeTesterIdentityService.CreateClient(
                    session.AccessToken
                );
                // A single 12-second token covers both relay fetches, so a slow lookup leaves less
                // time for the sent query.
                using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(12));
                // The lookup call passes the identity's device id, while the later sent call
                // passes null.
                using var json = await NativeTesterIdentityService.FetchJsonAsync(
                    client,
                    new Uri(
                        $"{identity.Endpoint}/manual-transfers/lookup?clientTransferId={Uri.EscapeDataString(operation.ClientTransferId)}"
                    ),
                    cts.Token,
                    identity.DeviceId
                );
                if (!CanUseNativeTesterAccountSession(generation, rawEndpoint, session, context))
                {
                    return null;
                }

                if (json is not null)
                {
                    var root = json.RootElement;
                    var document = NativeTesterIdentityService.OptionalString(root, "operationId");
                    var status = NativeTesterIdentityService.OptionalString(root, "status");
                    // The lookup is accepted only if the relay echoes our client transfer id as
                    // operationId and reports a status.
                    if (
                        string.Equals(document, operation.ClientTransferId, StringComparison.Ordinal) &&
                        status is not null
                    )
                    {
                        lookup = new NativeTesterManualLookup(
                            true,
                            DateTimeOffset.UtcNow,
                            document,
                            status,
                            NativeTesterIdentityService.OptionalString(root, "activityId"),
                            NativeTesterIdentityService.OptionalInt64(root, "sizeBytes"),
                            NativeTesterIdentityService.OptionalString(root, "contentHash")
                        );
                    }
                }

                var activityId = lookup?.ActivityId;
                // The sent query runs only for a valid activity id that also equals transferId
                // when one was given; for example, transferId "abc" with activity "xyz" skips it.
                if (
                    activityId is not null &&
                    Diagnostics.NativeTesterIdentityServer.IsValidTransferId(activityId) &&
                    (transferId is null ||
                     string.Equals(activityId, transferId, StringComparison.Ordinal))
                )
                {
                    using var sentJson = await NativeTesterIdentityService.FetchJsonAsync(
                        client,
                        new Uri(
                            $"{identity.Endpoint}/manual-transfers/sent?ids={Uri.EscapeDataString(activityId)}"
                        ),
                        cts.Token,
                        null
                    );
                    if (!CanUseNativeTesterAccountSession(generation, rawEndpoint, session, context))
                    {
                        return null;
                    }

                    // Exactly one array element is required; an empty or longer array leaves sent
                    // null.
                    if (
                        sentJson is not null &&
                        sentJson.RootElement.ValueKind == JsonValueKind.Array &&
                        sentJson.RootElement.GetArrayLength() == 1
                    )
                    {
                        var item = sentJson.RootElement[0];
                        var id = NativeTesterIdentityService.OptionalString(item, "id");
                        var status = NativeTesterIdentityService.OptionalString(item, "status");
                        var size = NativeTesterIdentityService.OptionalInt64(
                            item,
                            "sizeBytes"
                        );
                        var hash = NativeTesterIdentityService.OptionalString(
                            item,
                            "contentHash"
                        );
                        var senderDeviceId = NativeTesterIdentityService.OptionalString(
                            item,
                            "senderDeviceId"
                        );
                        // The pattern "size is >= 0" rejects both a missing and a negative size,
                        // and the sender device must be this identity's device.
                        if (
                            string.Equals(id, activityId, StringComparison.Ordinal) &&
                            status is not null &&
                            size is >= 0 &&
                            hash is not null &&
                            string.Equals(
                                senderDeviceId,
                                identity.DeviceId,
                                StringComparison.Ordinal
                            )
                        )
                        {
                            // size.Value cannot throw here because the pattern above has already
                            // excluded null.
                            sent = new NativeTesterManualSent(
                                true,
                                DateTimeOffset.UtcNow,
                                id,
                                status,
                                size.Value,
                                hash,
                                NativeTesterIdentityService.OptionalString(
                                    item,
                                    "downloadedAtUtc"
                                ),
                                NativeTesterIdentityService.OptionalString(
                                    item,
                                    "counterpartUserId"
                                ),
                                NativeTesterIdentityService.OptionalString(
                                    item,
                                    "receiverDeviceId"
                                )
                            );
                        }
                    }
                }
            }

            // Checked again even when no operation was built, because the identity await happened
            // before the values were captured.
            if (!CanUseNativeTesterAccountSession(generation, rawEndpoint, session, context))
            {
                return null;
            }

            // The recipient journal is read for the captured context and transfer id whether or
            // not the relay queries ran.
            var recipientJournal = await ReadNativeTesterJournalAsync(context, transferId);
            if (!CanUseNativeTesterAccountSession(generation, rawEndpoint, session, context))
            {
                return null;
            }

            return new NativeTesterManualProof(
                identity,
                new NativeTesterManualProduct(
                    DateTimeOffset.UtcNow,
                    operation,
                    lookup,
                    sent,
                    recipientJournal
                )
            );
        }
        catch
        {
            // Any failure, whether in hashing, fetching, URI building or JSON parsing, is reported
            // as no proof rather than thrown.
            return null;
        }
    }
}
