using System.Text.Json;
using VellaTor.Core.Crypto;
using VellaTor.Launcher.Cross.Services;

namespace VellaTor.Launcher.Cross.Services.ContactClipboard;

/// <summary>
/// Durable local record of this device's own pending key join request, stored as a small JSON file.
/// </summary>
internal sealed record OwnDeviceKeyRequestRecord(
    string Relay,
    string OwnerUserId,
    string DeviceId,
    string E2ePublicKey,
    string JoinRequestId,
    DateTimeOffset? LastAutoCreatedUtc = null,
    DateTimeOffset? LastGoneUtc = null,
    // Whether this device itself created the pending request; null when that was not recorded.
    bool? CreatedByThisDevice = null)
{
    private const string FileName = "own-device-key-request-v1.json";

    /// <summary>The key a grant for this request is sealed to: the E2E key the request was made with.</summary>
    public string GrantPublicKey => E2ePublicKey;

    /// <summary>
    /// What withdrawing this request tells the relay: the request, the owner and the key it was made
    /// with; null when the id is not a request id, there is no session, or the binding names
    /// another owner.
    /// </summary>
    public static OwnKeyRequestWithdrawal? BuildWithdrawalDenialAsync(string owner, string? joinRequestId, string humanAccessToken,
        string? grantPublicKey, MacOwnKeyBinding? binding)
    {
        if (OwnDeviceKeyApprovalRequest.NormalizeRequestId(joinRequestId) is null || string.IsNullOrWhiteSpace(humanAccessToken)
            || string.IsNullOrWhiteSpace(grantPublicKey))
            return null;
        if (binding is not null && !string.Equals(binding.AccountId, owner.Trim(), StringComparison.OrdinalIgnoreCase)) return null;
        return new OwnKeyRequestWithdrawal(joinRequestId!, owner, grantPublicKey, binding?.DeviceId);
    }

    /// <summary>
    /// All four fields must agree. The relay is compared after origin normalization, and the owner
    /// as a GUID when both sides parse as one. Device id and key must match exactly.
    /// </summary>
    public bool Matches(string relay, string owner, string deviceId, string e2eKey) =>
        SameRelay(Relay, relay) && SameOwner(OwnerUserId, owner) &&
        string.Equals(DeviceId, deviceId, StringComparison.Ordinal) &&
        string.Equals(E2ePublicKey, e2eKey, StringComparison.Ordinal);

    public string OwnJoinRequestIdFor(string relay, string owner, string deviceId, string e2eKey)
    {
        // A null CreatedByThisDevice counts as this device's own request; only an explicit false
        // excludes it. A blank owner skips the owner check, but a blank key never matches.
        if (JoinRequestId is not null && CreatedByThisDevice != false &&
            !string.IsNullOrWhiteSpace(e2eKey) &&
            string.Equals(DeviceId, deviceId, StringComparison.Ordinal) &&
            string.Equals(E2ePublicKey, e2eKey, StringComparison.Ordinal) &&
            SameRelay(Relay, relay) && (string.IsNullOrWhiteSpace(owner) || SameOwner(OwnerUserId, owner)))
            return JoinRequestId;
        return null;
    }

    /// <summary>
    /// Compares a server-side pending request with the stored one. Keys are compared after
    /// trimming, and request ids through SameRequestId. A blank owner skips the owner check, as in
    /// OwnJoinRequestIdFor.
    /// </summary>
    public bool MatchesUnreadableOwnKeyRequest(
        PendingJoinRequest request, string relay, string owner, string deviceId) =>
        JoinRequestId is not null && CreatedByThisDevice != false &&
        !string.IsNullOrWhiteSpace(E2ePublicKey) &&
        string.Equals(DeviceId, deviceId, StringComparison.Ordinal) &&
        string.Equals(request.JoiningDeviceId, deviceId, StringComparison.Ordinal) &&
        OwnDeviceKeyApprovalRequest.SameRequestId(request.JoinRequestId, JoinRequestId) &&
        string.Equals(request.JoiningE2ePublicKey?.Trim(), E2ePublicKey.Trim(), StringComparison.Ordinal) &&
        SameRelay(Relay, relay) && (string.IsNullOrWhiteSpace(owner) || SameOwner(OwnerUserId, owner));

    /// <summary>
    /// Returns the stored id when relay, owner and device match but the key differs, so the request
    /// was made for another key.
    /// </summary>
    public string RetiredJoinRequestIdFor(
        string relay, string owner, string deviceId, string e2eKey) =>
        JoinRequestId is not null && SameRelay(Relay, relay) && SameOwner(OwnerUserId, owner) &&
        string.Equals(DeviceId, deviceId, StringComparison.Ordinal) &&
        !string.Equals(E2ePublicKey, e2eKey, StringComparison.Ordinal)
            ? JoinRequestId
            : null;

    /// <summary>
    /// Parsing as GUIDs lets the same id in braces or other letter case compare equal.
    /// </summary>
    private static bool SameOwner(string left, string right) =>
        Guid.TryParse(left, out Guid l) && Guid.TryParse(right, out Guid r)
            ? l == r
            : string.Equals(left, right, StringComparison.OrdinalIgnoreCase);

    private static bool SameRelay(string left, string right)
    {
        try
        {
            return string.Equals(
                ContactClipboardCanonical.NormalizeRelayOrigin(left),
                ContactClipboardCanonical.NormalizeRelayOrigin(right), StringComparison.Ordinal);
        }
        catch (Exception ex) when (ex is ArgumentException or FormatException)
        {
            // A value the normalizer rejects still equals an identical value, ignoring case.
            return string.Equals(left, right, StringComparison.OrdinalIgnoreCase);
        }
    }

    /// <summary>
    /// True only when the store still names the exact same pending attempt *and* its id is a strict GUID the server issued.
    /// </summary>
    public static bool IsStillCurrent(string directory, OwnDeviceKeyRequestRecord expected) =>
        OwnDeviceKeyApprovalRequest.NormalizeRequestId(expected.JoinRequestId) is not null &&
        TryLoad(directory, out var current) && current is not null &&
        current.Matches(
            expected.Relay, expected.OwnerUserId, expected.DeviceId, expected.E2ePublicKey) &&
        OwnDeviceKeyApprovalRequest.SameRequestId(current.JoinRequestId, expected.JoinRequestId);

    public static OwnDeviceKeyRequestRecord Load(string directory) =>
        TryLoad(directory, out var record) ? record : null;

    internal static bool TryLoad(string directory, out OwnDeviceKeyRequestRecord record)
    {
        record = null;
        // A missing file or directory is success with a null record, meaning nothing is stored.
        // Any other read or parse failure returns false, so callers can tell "none" from
        // "unknown".
        try
        {
            OwnDeviceKeyRequestRecord loaded = JsonSerializer.Deserialize<OwnDeviceKeyRequestRecord>(
                File.ReadAllText(Path.Combine(directory, FileName)));
            // A file holding the JSON literal null counts as unreadable, not as empty.
            if (loaded is null) return false;
            // A stored id that fails strict normalization is loaded as null; the rest of the
            // record is kept.
            record = loaded with { JoinRequestId = OwnDeviceKeyApprovalRequest.NormalizeRequestId(loaded.JoinRequestId) };
            return true;
        }
        catch (FileNotFoundException) { return true; }
        catch (DirectoryNotFoundException) { return true; }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException) { return false; }
    }

    /// <summary>
    /// Writes the record atomically through a temporary file. The request id is normalized first, so only a strict GUID is stored.
    /// </summary>
    public static bool Save(string directory, OwnDeviceKeyRequestRecord record)
    {
        // Do not trust a caller to have parsed it: an unstrict id could otherwise enter the durable store untouched.
        if (record.JoinRequestId is not null)
        {
            string normalizedId = OwnDeviceKeyApprovalRequest.NormalizeRequestId(record.JoinRequestId);
            // Refuses the whole save rather than silently dropping a bad id.
            if (normalizedId is null) return false;
            record = record with { JoinRequestId = normalizedId };
        }

        try
        {
            Directory.CreateDirectory(directory);
            string path = Path.Combine(directory, FileName);
            // Writing to a side file and then replacing the target means a reader never sees a
            // half-written record. A .tmp file left by a crash is overwritten on the next save.
            string temporary = path + ".tmp";
            File.WriteAllText(temporary, JsonSerializer.Serialize(record));
            File.Move(temporary, path, true);
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return false; }
    }
}

/// <summary>This device's withdrawal of its own key request: the request and the key (and device) it was made with.</summary>
internal sealed record OwnKeyRequestWithdrawal(string JoinRequestId, string OwnerUserId, string E2ePublicKey, string? DeviceId);
