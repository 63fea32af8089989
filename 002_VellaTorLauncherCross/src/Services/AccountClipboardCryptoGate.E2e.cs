using System.Security.Cryptography;
using System.Text;
using VellaTor.Core.Crypto;
using VellaTor.Core.Transfers;

namespace VellaTor.Launcher.Cross.Services;

/// <summary>
/// Pure decision and sealing helpers with no state of their own; every input comes from the caller,
/// including the timing and the current key.
/// </summary>
internal static class ClipboardE2e
{
    internal const string ContentTypeText = "text/plain";
    internal const string ContentTypeImagePng = "image/png";
    internal const string Purpose = "account-clipboard-sync-v1";
    internal const string RichTextPurpose = "account-clipboard-rich-v1";
    // Peer-encrypted text comments reuse the text clip envelope with a
    // comment-specific purpose. This binds the transfer identity, origin, and
    // comment plane so ciphertext cannot be replayed as a clipboard clip.
    internal const string NotePurpose = "account-clipboard-note-v1";
    // Standalone clipboard notes: 4096 characters at up to three UTF-8 bytes
    // each, plus the 32 bytes of envelope overhead.
    internal const int MaxEncryptedNoteBytes = 4096 * 3 + 32;
    internal const int MaxEncryptedTextBytes = 2 * 1024 * 1024 + 32;
    internal const int MaxEncryptedImageBytes = 512 * 1024 * 1024 + 32;
    public const int ConflictStaggerSlots = 4;

    // Clips are only ever published encrypted; without the E2e mode or the
    // current key they are held.
    public static PublishMode DecidePublishMode(bool accountIsE2eMode, bool holdsCurrentKey)
    {
        if (!accountIsE2eMode) return PublishMode.Hold;
        return holdsCurrentKey ? PublishMode.Encrypt : PublishMode.Hold;
    }

    // The deterministic first-rekeyer borrowed from vault rotation: the
    // rank-0 candidate goes immediately, each further rank adds a stagger
    // slot, and the side-channel result keeps the group converged.
    public static bool ShouldDriveAccountRekey(
        bool accountIsE2eMode,
        bool holdsCurrentKey,
        int rankAmongKeylessCandidates,
        TimeSpan keylessFor,
        TimeSpan sinceLastRekeyAttempt,
        RekeyTiming timing)
    {
        // A negative rank means this device is not a candidate. The required wait grows with rank;
        // for example, a 10s grace plus a 5s stagger at rank 2 means 20s.
        if (!accountIsE2eMode || holdsCurrentKey || rankAmongKeylessCandidates < 0) return false;
        if (sinceLastRekeyAttempt < timing.Cooldown) return false;

        var required = timing.BaseGrace + timing.RankStagger * rankAmongKeylessCandidates;
        return keylessFor >= required;
    }

    // After an account-key conflict, each device waits the grace plus its own
    // stagger slot and honours the rekey cooldown.
    public static bool ShouldRekeyOnAccountKeyConflict(
        TimeSpan conflictFor,
        TimeSpan sinceLastRekeyAttempt,
        int staggerSlot,
        RekeyTiming timing)
        => sinceLastRekeyAttempt >= timing.Cooldown
           && conflictFor >= timing.BaseGrace + timing.RankStagger * Math.Max(0, staggerSlot);

    // A Mint that still succeeded but for another candidate means another
    // rekeyer won concurrently; searching again would mint a third epoch;
    // the settings SSE delivers the winner while we wait on the busy flag.
    // A refused Rotate is a platform rejection, not another active rekeyer:
    // waiting for SSE there waits forever, so let the sweep converge to the
    // lowest required key. A disposable Mint candidate must not survive.
    public static bool ShouldDiscardRotationCandidate(
        bool mintedThisAttempt,
        bool rotateRefused,
        int? resultingVersion,
        int candidateVersion)
        => mintedThisAttempt
           && (rotateRefused || (resultingVersion is { } version && version != candidateVersion));

    // Deterministic per-device stagger (SHA-256 first byte mod
    // ConflictStaggerSlots) so two clients that lost the same CAS retry at
    // different instants instead of storming the platform; no RNG so the
    // order is stable across restarts and tests.
    public static int ConflictStaggerSlot(string deviceId)
        => string.IsNullOrEmpty(deviceId) ? 0 : SHA256.HashData(Encoding.UTF8.GetBytes(deviceId))[0] % ConflictStaggerSlots;

    // An account-wide enablement: the rank-0 candidate becomes the
    // deterministic minter after a grace so brief moments do not race, and
    // the settings side-channel delivers the winner to the rest of the
    // account. Never fires while the account is already in E2e mode.
    public static bool ShouldDriveAccountEnable(
        bool gateOn,
        bool allDevicesSupport,
        bool accountAlreadyE2eMode,
        int rankAmongCandidates,
        TimeSpan candidateFor,
        TimeSpan sinceLastEnableAttempt,
        RekeyTiming timing)
    {
        // This has the same rank-and-cooldown shape as the rekey driver, so both are tuned by one
        // RekeyTiming.
        if (!gateOn || !allDevicesSupport || accountAlreadyE2eMode || rankAmongCandidates < 0)
            return false;
        if (sinceLastEnableAttempt < timing.Cooldown)
            return false;
        var required = timing.BaseGrace + timing.RankStagger * rankAmongCandidates;
        return candidateFor >= required;
    }

    /// <summary>
    /// Returns ciphertext only. Plaintext buffers are zeroed on both success and failure, while the
    /// caller's text and Base64 strings are left untouched.
    /// </summary>
    public static SealedClip Seal(
        string contentType,
        string? text,
        string? imageBase64,
        AccountKey key,
        int keyVersion,
        string accountId,
        string clientEventId,
        string? originPlatform = null,
        string? originDeviceId = null,
        string? purpose = null)
    {
        ArgumentNullException.ThrowIfNull(key);
        ArgumentException.ThrowIfNullOrWhiteSpace(accountId);
        ArgumentException.ThrowIfNullOrWhiteSpace(clientEventId);
        var supplied = !string.IsNullOrWhiteSpace(originPlatform) ||
                       !string.IsNullOrWhiteSpace(originDeviceId) ||
                       !string.IsNullOrWhiteSpace(purpose);
        var hasAllMetadata = !string.IsNullOrWhiteSpace(originPlatform) &&
                             !string.IsNullOrWhiteSpace(originDeviceId) &&
                             !string.IsNullOrWhiteSpace(purpose);
        // Origin and purpose must be all present or all absent. A partial set would otherwise fall
        // silently into the legacy envelope without metadata.
        if (supplied && !hasAllMetadata)
            throw new ArgumentException("origin and purpose metadata must be supplied together.");

        // With full metadata the content type is also bound, so a clip cannot be reopened under
        // another content type.
        byte[] EncryptBytes(ReadOnlySpan<byte> bytes) => hasAllMetadata
            ? ClipboardCipher.Encrypt(bytes, key, accountId, clientEventId, contentType, originPlatform!, originDeviceId!, purpose!)
            : ClipboardCipher.Encrypt(bytes, key, accountId, clientEventId);

        if (contentType == ContentTypeImagePng)
        {
            // A null image becomes an empty plaintext. Malformed Base64 throws here before
            // anything is encrypted.
            var plain = Convert.FromBase64String(imageBase64 ?? string.Empty);
            try
            {
                var encrypted = EncryptBytes(plain);
                return new SealedClip(ContentTypeImagePng, null, Convert.ToBase64String(encrypted), clientEventId, keyVersion);
            }
            finally { CryptographicOperations.ZeroMemory(plain); }
        }

        // Anything other than text or PNG throws before any text bytes are produced.
        if (contentType != ContentTypeText)
            throw new ArgumentException("Unsupported clipboard content type.", nameof(contentType));

        // No BOM is written, and a lone surrogate throws rather than being encrypted as a
        // replacement character.
        var plainBytes = new UTF8Encoding(false, true).GetBytes(text ?? string.Empty);
        try
        {
            var encryptedBytes = EncryptBytes(plainBytes);
            return new SealedClip(ContentTypeText, Convert.ToBase64String(encryptedBytes), null, clientEventId, keyVersion);
        }
        finally { CryptographicOperations.ZeroMemory(plainBytes); }
    }

    // `Convert.FromBase64String` accepts fail-open spellings; encoding again
    // and comparing catches padding bits, embedded whitespace, and characters
    // outside the platform alphabet without a peer-controlled allocation.
    // Each chunk of 3072 bytes encodes into the fixed 4096-char stack buffer.
    internal static bool MatchesCanonicalBase64(ReadOnlySpan<byte> bytes, string value)
    {
        // Canonical padded Base64 is always 4 chars per started 3-byte group, so the length must
        // match exactly; for example, 4 bytes need (4+2)/3*4 = 8 chars. The long cast keeps the
        // arithmetic from overflowing on very large spans.
        if (value is null || ((long)bytes.Length + 2) / 3 * 4 != value.Length)
            return false;

        Span<char> decoded = stackalloc char[4096];
        try
        {
            var consumed = 0;
            var offset = 0;
            while (consumed < bytes.Length)
            {
                // 3072 is a multiple of 3, so every chunk except the last encodes with no '='
                // padding and chunks join into one continuous string. 3072 bytes encode to exactly
                // 4096 chars, which fills the stack buffer.
                var size = Math.Min(3072, bytes.Length - consumed);
                if (!Convert.TryToBase64Chars(bytes.Slice(consumed, size), decoded, out var written, Base64FormattingOptions.None) ||
                    !decoded[..written].SequenceEqual(value.AsSpan(offset, written)))
                    return false;
                consumed += size;
                offset += written;
            }
            return true;
        }
        finally { CryptographicOperations.ZeroMemory(System.Runtime.InteropServices.MemoryMarshal.AsBytes(decoded)); }
    }

    // Inbound text and image envelopes arrive as base64. Validate canonical
    // fail-closed base64 and its size first so malformed data never reaches
    // the cipher.
    public static (string? Text, string? ImageBase64) Open(ClipboardEventPayload payload, AccountKey key, string accountId)
    {
        ArgumentNullException.ThrowIfNull(payload);
        ArgumentNullException.ThrowIfNull(key);
        ArgumentException.ThrowIfNullOrWhiteSpace(accountId);
        // The AAD event id this client recorded for the media, i.e. exactly
        // what encryption bound above. An empty one could not have been
        // produced by Seal.
        var eventId = payload.ClientEventId ?? string.Empty;

        byte[] DecryptCiphertext(byte[] blob, string type)
        {
            if (ClipboardCipher.IsMetadataAuthenticated(blob))
            {
                if (string.IsNullOrWhiteSpace(payload.ContentType) ||
                    string.IsNullOrWhiteSpace(payload.OriginPlatform) ||
                    string.IsNullOrWhiteSpace(payload.OriginDeviceId))
                {
                    throw new CryptographicException("TBC2 clipboard event is missing authenticated metadata.");
                }
                // Open always binds Purpose, not NotePurpose or RichTextPurpose, so the purpose
                // here must match the one used when the clip was sealed.
                return ClipboardCipher.Decrypt(blob, key, accountId, eventId,
                    type, payload.OriginPlatform!, payload.OriginDeviceId!, Purpose);
            }
            // Legacy envelopes are bound only to the account and event id.
            return ClipboardCipher.Decrypt(blob, key, accountId, eventId);
        }

        // Without an event id there is no record to bind, so opening one
        // under the account key would be exactly the downgrade the mode
        // forbids. Fail closed.
        if (string.IsNullOrWhiteSpace(eventId))
            throw new CryptographicException("Encrypted clipboard event is missing its clientEventId (AAD binding).");

        // A missing ContentType falls back to text only for legacy envelopes. A
        // metadata-authenticated envelope with no ContentType is rejected inside
        // DecryptCiphertext.
        var contentType = string.IsNullOrWhiteSpace(payload.ContentType) ? ContentTypeText : payload.ContentType;

        if (contentType == ContentTypeImagePng)
        {
            // A null PayloadBase64 reaches the IsNullOrWhiteSpace check and fails as a
            // FormatException.
            var raw = DecodeCanonicalBase64(payload.PayloadBase64!, MaxEncryptedImageBytes, "image");
            try
            {
                var plain = DecryptCiphertext(raw, contentType);
                // The plaintext is scrubbed first, then the ciphertext. The returned Base64 string
                // is immutable and cannot be scrubbed.
                try { return (null, Convert.ToBase64String(plain)); }
                finally { CryptographicOperations.ZeroMemory(plain); }
            }
            finally { CryptographicOperations.ZeroMemory(raw); }
        }

        if (contentType != ContentTypeText)
            throw new CryptographicException("Unsupported encrypted clipboard content type.");

        var blob = DecodeCanonicalBase64(payload.Text!, MaxEncryptedTextBytes, "text");
        try
        {
            var plain = DecryptCiphertext(blob, contentType);
            // Strict UTF-8 decoding throws on invalid bytes instead of substituting U+FFFD.
            try { return (new UTF8Encoding(false, true).GetString(plain), null); }
            finally { CryptographicOperations.ZeroMemory(plain); }
        }
        finally { CryptographicOperations.ZeroMemory(blob); }
    }

    internal static string SealNote(
        string note,
        AccountKey key,
        int keyVersion,
        string accountId,
        string clientEventId,
        string originPlatform,
        string originDeviceId)
    {
        ArgumentException.ThrowIfNullOrEmpty(note);
        // The text branch of Seal always sets Text, and empty notes are already rejected above.
        return Seal(ContentTypeText, note, null, key, keyVersion, accountId,
            clientEventId, originPlatform, originDeviceId, NotePurpose).Text!;
    }

    // Returns one canonical note. Invalid, empty, or peer-oversized input
    // fails before allocating the declared plaintext buffer.
    internal static string OpenNote(
        string noteCiphertext,
        AccountKey key,
        string accountId,
        string clientEventId,
        string originPlatform,
        string originDeviceId)
    {
        ArgumentNullException.ThrowIfNull(key);
        ArgumentException.ThrowIfNullOrWhiteSpace(accountId);
        if (string.IsNullOrWhiteSpace(clientEventId) ||
            string.IsNullOrWhiteSpace(originPlatform) ||
            string.IsNullOrWhiteSpace(originDeviceId))
        {
            throw new CryptographicException("Encrypted clipboard comment is missing its event binding.");
        }
        // The note char ceiling is (12320+2)/3*4 = 16428. The length and padding rules run before
        // FromBase64String allocates anything.
        if (string.IsNullOrEmpty(noteCiphertext) || noteCiphertext.Length % 4 != 0 ||
            noteCiphertext.Length > (MaxEncryptedNoteBytes + 2) / 3 * 4)
        {
            throw new FormatException("Encrypted clipboard comment is not canonical base64.");
        }

        byte[]? envelope = null;
        byte[]? plain = null;
        try
        {
            // The length check above bounds the decoded length. Verify the
            // canonical spelling before decrypting the envelope.
            envelope = Convert.FromBase64String(noteCiphertext);
            // The decoded length is capped separately because a string at the char ceiling can
            // decode to up to two bytes over MaxEncryptedNoteBytes.
            if (envelope.Length > MaxEncryptedNoteBytes ||
                !MatchesCanonicalBase64(envelope, noteCiphertext) ||
                !ClipboardCipher.IsMetadataAuthenticated(envelope))
            {
                throw new FormatException("Encrypted clipboard comment must be a canonical TBC2 envelope.");
            }

            plain = ClipboardCipher.Decrypt(envelope, key, accountId, clientEventId,
                ContentTypeText, originPlatform, originDeviceId, NotePurpose);
            // The returned note is the validated text, not the raw decrypted string.
            var validation = TransferNoteText.Validate(new UTF8Encoding(false, true).GetString(plain));
            if (validation.Status != TransferNoteStatus.Valid)
                throw new FormatException("Encrypted clipboard comment is empty or over the limit.");
            return validation.Text;
        }
        finally
        {
            if (plain is not null) CryptographicOperations.ZeroMemory(plain);
            if (envelope is not null) CryptographicOperations.ZeroMemory(envelope);
        }
    }

    // Only encrypted text may carry a Rich extension; image clips are never
    // authority for extension trailers.
    internal static string OpenRichTextExtension(
        ClipboardEventPayload payload,
        AccountKey key,
        string accountId)
    {
        ArgumentNullException.ThrowIfNull(payload);
        ArgumentNullException.ThrowIfNull(key);
        ArgumentException.ThrowIfNullOrWhiteSpace(accountId);
        if (!string.Equals(payload.ContentType, ContentTypeText, StringComparison.Ordinal) ||
            string.IsNullOrWhiteSpace(payload.ClientEventId) ||
            string.IsNullOrWhiteSpace(payload.OriginPlatform) ||
            string.IsNullOrWhiteSpace(payload.OriginDeviceId) ||
            string.IsNullOrWhiteSpace(payload.PayloadBase64))
        {
            throw new CryptographicException("Encrypted Rich clipboard extension is missing its text-event binding.");
        }

        byte[]? envelope = null;
        byte[]? plain = null;
        try
        {
            // PayloadBase64 is known non-blank here because of the binding check above.
            if (payload.PayloadBase64.Length % 4 != 0 ||
                payload.PayloadBase64.Length > (MaxEncryptedTextBytes + 2) / 3 * 4)
            {
                throw new FormatException("Encrypted Rich clipboard extension is not canonical base64.");
            }

            // Fail-open Base64 spellings are rejected before decryption. The
            // explicit metadata check is defense in depth against a malformed
            // non-envelope inside an otherwise authenticated text-event trailer.
            envelope = Convert.FromBase64String(payload.PayloadBase64);
            if (envelope.Length > MaxEncryptedTextBytes ||
                !MatchesCanonicalBase64(envelope, payload.PayloadBase64) ||
                !ClipboardCipher.IsMetadataAuthenticated(envelope))
            {
                throw new FormatException("Encrypted Rich clipboard extension must be a canonical TBC2 envelope.");
            }

            plain = ClipboardCipher.Decrypt(envelope, key, accountId, payload.ClientEventId,
                ContentTypeText, payload.OriginPlatform, payload.OriginDeviceId, RichTextPurpose);
            return new UTF8Encoding(false, true).GetString(plain);
        }
        finally
        {
            if (plain is not null) CryptographicOperations.ZeroMemory(plain);
            if (envelope is not null) CryptographicOperations.ZeroMemory(envelope);
        }
    }

    // Bounds peer-controlled DTO strings before crypto and Base64 decoding.
    // A whitespace or alphabet spelling fails closed even when its length and
    // decoded bytes would otherwise look plausible.
    internal static byte[] DecodeCanonicalBase64(string value, int maxBytes, string label)
    {
        // The length rule is applied before decoding, so unpadded or ragged input is rejected
        // without allocating.
        if (string.IsNullOrWhiteSpace(value) || value.Length % 4 != 0)
            throw new FormatException($"Encrypted clipboard {label} is not canonical base64.");

        // For the image limit this is (536870944+2)/3*4 = 715827928, which still fits in an int.
        // The checked block turns a larger maxBytes into an exception instead of a wrapped
        // negative limit.
        var maxChars = checked((maxBytes + 2) / 3 * 4);
        if (value.Length > maxChars)
            throw new FormatException($"Encrypted clipboard {label} exceeds its byte limit.");

        byte[] decoded;
        try { decoded = Convert.FromBase64String(value); }
        catch (FormatException exception) { throw new FormatException($"Encrypted clipboard {label} is not canonical base64.", exception); }

        // Reject padding bits and fail-open charsets before callers use the
        // bytes. On failure, scrub the discarded decode.
        if (decoded.Length > maxBytes || !MatchesCanonicalBase64(decoded, value))
        {
            CryptographicOperations.ZeroMemory(decoded);
            throw new FormatException($"Encrypted clipboard {label} is not canonical or exceeds its byte limit.");
        }

        return decoded;
    }

    // The sealed output of one clip, with the key version it was sealed under.
    internal sealed record SealedClip(string ContentType, string? Text, string? PayloadBase64, string ClientEventId, int KeyVersion);

    // The rekey timing knobs, injectable so the arbitration tests stay off
    // the clock.
    internal readonly record struct RekeyTiming(TimeSpan BaseGrace, TimeSpan RankStagger, TimeSpan Cooldown);

    internal enum PublishMode { Plaintext, Encrypt, Hold }
}

// Caches the signed relay receipt after one import so first observation and
// each verification deadline remain separate from device freshness: the same
// still-held envelope does not redecrypt itself every liveness beat, while a
// silently detached thumbnail stream is always re-proven relay-live.
internal sealed class ClipboardEnvelopeAcknowledgementCache
{
    // Short enough for relay retention and a background thumbnail detach,
    // long enough not to sign a relay preflight from every liveness beat.
    internal static readonly TimeSpan VerificationInterval = TimeSpan.FromMinutes(5);

    /// <summary>
    /// A single lock guards both _entry and _failure, so readers never see them half-updated.
    /// </summary>
    readonly object _gate = new();
    // The latest import/receipt. Its acknowledged flag decides whether the
    // relay-live pointer may advance to this generation. It intentionally
    // holds no clip bytes.
    (string Scope, int Version, string DeviceKey, string AccountKey,
        string Envelope, bool Acknowledged, DateTimeOffset NextVerification)? _entry;
    string? _failure;

    /// <summary>
    /// An empty device or account key never matches, so such an entry can never count as imported
    /// or fresh.
    /// </summary>
    bool Matches(string scope, int version, string deviceKey, string accountKey)
        => _entry is { } entry &&
           entry.Scope == scope &&
           entry.Version == version &&
           !string.IsNullOrEmpty(deviceKey) &&
           entry.DeviceKey == deviceKey &&
           !string.IsNullOrEmpty(accountKey) &&
           entry.AccountKey == accountKey;

    internal bool IsFresh(
        string scope, int version, string deviceKey, string accountKey, DateTimeOffset now)
    {
        lock (_gate)
        {
            // Freshness needs a signed acknowledgement and an unexpired deadline. Imported resets
            // both.
            return Matches(scope, version, deviceKey, accountKey) &&
                   _entry is { Acknowledged: true } entry && now < entry.NextVerification;
        }
    }

    // The same wire envelope/key version is already imported; a newer event
    // changes Envelope and supersedes the old attempt.
    internal bool IsImported(
        string scope, int version, string deviceKey, string accountKey, string envelope)
    {
        lock (_gate)
        {
            // Matches returned true, so _entry has a value. The lock is reentrant, so calling this
            // from other locked members is allowed.
            return Matches(scope, version, deviceKey, accountKey) &&
                   _entry!.Value.Envelope == envelope;
        }
    }

    // Signed acknowledgement is stricter: the same generation may retry after
    // an unsigned or misbound receipt, but cannot satisfy freshness yet.
    internal bool IsAcknowledged(
        string scope, int version, string deviceKey, string accountKey, string envelope)
    {
        lock (_gate)
        {
            return IsImported(scope, version, deviceKey, accountKey, envelope) &&
                   _entry!.Value.Acknowledged;
        }
    }

    internal void Imported(
        string scope, int version, string deviceKey, string accountKey, string envelope)
    {
        lock (_gate)
        {
            // A failure is cleared only for a new generation or envelope. Re-importing the same
            // envelope keeps it, so it is not reported again.
            if (!IsImported(scope, version, deviceKey, accountKey, envelope))
                _failure = null;
            // Every import drops any earlier acknowledgement, forcing a fresh signed receipt
            // before IsFresh can pass.
            _entry = (scope, version, deviceKey, accountKey, envelope, false, DateTimeOffset.MinValue);
        }
    }

    internal void Acknowledged(
        string scope, int version, string deviceKey, string accountKey, string envelope, DateTimeOffset now)
    {
        lock (_gate)
        {
            _failure = null;
            // This overwrites the entry even without a prior matching import, and sets the next
            // verification 5 minutes from now.
            _entry = (scope, version, deviceKey, accountKey, envelope, true, now + VerificationInterval);
        }
    }

    // Each distinct failure reason is reported once until an import or
    // acknowledgement clears it; repeated liveness beats do not report again.
    internal bool ShouldReportFailure(string reason)
    {
        lock (_gate)
        {
            // Comparison is ordinal. A null reason equals the cleared state, so it returns false
            // while nothing else is pending.
            if (_failure == reason)
                return false;

            _failure = reason;
            return true;
        }
    }

    internal void Clear()
    {
        lock (_gate)
        {
            // Both the receipt and the failure are dropped, so the next failure of any reason is
            // reported again.
            _entry = null;
            _failure = null;
        }
    }
}
