using System.Net.Http.Json;
using System.Text.Json;
using VellaTor.Core.Clipboard;
using VellaTor.Core.Crypto;

namespace VellaTor.Launcher.Cross.Services;

/// <summary>Normalizes the note a targeted clipboard send carries for its targets.</summary>
internal static class TargetedClipboardNoteText
{
    /// <summary>
    /// The trimmed note for every distinct target; no entries when the note is null or blank. An
    /// over-long note is kept as given, so the send itself refuses it as note_too_long.
    /// </summary>
    internal static Dictionary<string, string> NormalizeNullableWireNote(string? noteText, IEnumerable<string>? targets)
    {
        var notes = new Dictionary<string, string>(StringComparer.Ordinal);
        var trimmed = noteText?.Trim();
        if (string.IsNullOrEmpty(trimmed)) return notes;
        foreach (var target in targets ?? Array.Empty<string>())
            notes[target] = trimmed;
        return notes;
    }
}

public sealed partial class ClipboardSyncService
{
    /// <summary>
    /// A send seals with the account key, so the protected key store must answer first. The
    /// answer is reported like every other key store read; a missing store is not ready.
    /// </summary>
    private bool EstablishBackendSendReadiness()
    {
        if (_keyStore is null) return false;
        if (_deviceCustodyUnavailable || !_keyStore.IsSecureStoreAvailable)
        {
            ReportClipboardKeyStoreUnavailable("targeted send");
            return false;
        }
        NoteClipboardKeyStoreAnswered();
        return true;
    }

    /// <summary>The scope the publish began in is still current and the session generation has not moved.</summary>
    private bool IsStableBackgroundOperationCurrent(long publicationBaseline) =>
        _clipboardOperation.Value is { IsCurrent: true }
        && publicationBaseline == Interlocked.Read(ref _clipboardSessionGeneration);

    /// <summary>
    /// Publishes to the eligible targets, one send per distinct note (targets without a note share
    /// one). Returns the failures and the successes so far, the given ones included.
    /// </summary>
    private async Task<(Dictionary<string, TargetedClipboardPublishResult> Failures, Dictionary<string, TargetedClipboardPublishResult> Successes)>
        PublishEncryptedToDevicesAsync(
            ClipboardBundle bundle,
            IReadOnlyList<string> targets,
            string clientEventId,
            CancellationToken cancellationToken,
            IReadOnlyDictionary<string, TargetedClipboardPublishResult> successes,
            Func<bool> isCurrent,
            IReadOnlyDictionary<string, string> targetNotes)
    {
        var failures = new Dictionary<string, TargetedClipboardPublishResult>(StringComparer.Ordinal);
        var flushed = new Dictionary<string, TargetedClipboardPublishResult>(successes, StringComparer.Ordinal);
        foreach (var group in targets.GroupBy(target => targetNotes.TryGetValue(target, out var note) ? note : null))
        {
            if (!isCurrent())
            {
                foreach (var target in group)
                    failures[target] = TargetedClipboardPublishResult.Failure("clipboard_send_cancelled", expected: true);
                continue;
            }
            // Not an ending send: one that reaches every target closes the operation, nothing is left to retry.
            var results = await SendClipboardToDevicesAsync(
                bundle, group.ToArray(), clientEventId, group.Key, endsOperation: false, cancellationToken);
            foreach (var (target, result) in results)
            {
                if (result.Succeeded) flushed[target] = result;
                else failures[target] = result;
            }
        }
        return (failures, flushed);
    }

    /// <summary>
    /// The account key a targeted send seals with: ready only for the relay the policy was read
    /// from. The fourth value is the account id the key is bound to (the command's AccountId).
    /// </summary>
    private (bool Ready, AccountKey Key, int KeyVersion, string AccountId) ReadTargetedAccountKey(string serverUrl)
    {
        if (!string.Equals(serverUrl, ServerUrl, StringComparison.Ordinal)
            || !HasReadyClipboardKey()
            || !TryGetActiveAccountKey(out var key, out var keyVersion, out var accountId)
            || key is null)
            return (false, null!, 0, string.Empty);
        return (true, key, keyVersion, accountId);
    }

    /// <summary>POST /clipboard/targeted: the relay answers with the event id and the devices that will not show the note.</summary>
    private async Task<TargetedClipboardPublishResult> PublishTargetedClipboardAsync(
        HttpClient client, string serverUrl, AgentAuthSessionFile session, TargetedClipboardPublishBody body,
        CancellationToken cancellationToken)
    {
        await EnsureTargetedClipboardSessionAsync(serverUrl, session, cancellationToken);
        using var response = await client.PostAsJsonAsync(serverUrl + "/clipboard/targeted", body, cancellationToken);
        var text = await response.Content.ReadAsStringAsync(cancellationToken);
        if (!response.IsSuccessStatusCode)
        {
            var code = ReadRelayErrorCode(text);
            var reason = "http_" + (int)response.StatusCode + (code is null ? string.Empty : "_" + code);
            return TargetedClipboardPublishResult.Failure(reason, TargetedClipboardFailurePolicy.IsPermanentHttpRefusal(reason));
        }
        var dto = JsonSerializer.Deserialize<TargetedClipboardPublishDto>(text, new JsonSerializerOptions(JsonSerializerDefaults.Web));
        if (dto is null || dto.EventId <= 0)
            return TargetedClipboardPublishResult.Failure("clipboard_publish_failed");
        var notShown = dto.CommentNotShownDeviceIds ?? Array.Empty<string>();
        return TargetedClipboardPublishResult.Success(dto.EventId) with
        {
            CommentNotShown = body.Note is not null && notShown.Count > 0,
            CommentNotShownDeviceIds = notShown,
        };
    }

    private static string? ReadRelayErrorCode(string body)
    {
        try
        {
            using var doc = JsonDocument.Parse(body);
            return doc.RootElement.ValueKind == JsonValueKind.Object
                   && (doc.RootElement.TryGetProperty("reasonCode", out var code) || doc.RootElement.TryGetProperty("code", out code))
                   && code.ValueKind == JsonValueKind.String
                ? code.GetString()
                : null;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// Polls GET /clipboard/{id}/delivery for one target until it applied, skipped or the event
    /// expired. A target that is offline, or still silent when polling ends while it can fetch,
    /// counts as queued; a phone that fetched the clip has it for manual copy. A rich clip not
    /// applied as rich reads as format unconfirmed.
    /// </summary>
    private async Task<TargetedClipboardPublishResult> ConfirmTargetedDeliveryAsync(
        HttpClient client, string serverUrl, ClipboardTargetRoster roster, string targetId, long eventId,
        bool sourceWasRich, CancellationToken cancellationToken)
    {
        var queued = TargetedClipboardPublishResult.Success(eventId) with { QueuedWhileOffline = true };
        if (roster.OfflineDeviceIds.Contains(targetId))
            return queued;
        roster.EligiblePlatforms.TryGetValue(targetId, out var platform);
        TargetedClipboardDeliveryStatusDto? status = null;
        var deadline = DateTime.UtcNow + TargetedApplyTimeout;
        for (var attempt = 0; attempt == 0 || DateTime.UtcNow < deadline; attempt++)
        {
            if (attempt > 0) await Task.Delay(TargetedApplyPollDelay, cancellationToken);
            using var response = await client.GetAsync(
                $"{serverUrl}/clipboard/{eventId}/delivery?deviceId={Uri.EscapeDataString(targetId)}", cancellationToken);
            if (!response.IsSuccessStatusCode) continue;
            status = await response.Content.ReadFromJsonAsync<TargetedClipboardDeliveryStatusDto>(cancellationToken);
            if (status is null) continue;
            if (status.Applied)
                return TargetedClipboardPublishResult.Success(
                    eventId, wasFormatUnconfirmed: sourceWasRich && !string.Equals(status.AppliedFormat, "rich", StringComparison.Ordinal));
            if (status.Skipped) return TargetedClipboardPublishResult.Failure("target_skipped", true);
            if (status.Expired) return TargetedClipboardPublishResult.Failure("delivery_expired", true);
            if (status.Served == true && RequiresManualClipboardCopyOnTarget(platform))
                return TargetedClipboardPublishResult.Success(eventId) with { DeliveredForManualCopy = true };
            if (status.TargetRecentlySeen == false) return queued;
        }
        return status?.TargetCanFetch == false
            ? TargetedClipboardPublishResult.Failure("target_cannot_fetch", true)
            : queued;
    }
}
