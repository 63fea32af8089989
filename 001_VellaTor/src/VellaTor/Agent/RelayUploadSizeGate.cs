using System.Text.Json;
using VellaTor.Core.Crypto;
using VellaTor.Core.Transfers;

namespace VellaTor.Agent;

/// <summary>
/// All limits here are in bytes. The request ceiling is the smaller of the configured limit and the
/// per-server limit.
/// </summary>
internal static class RelayUploadSizeGate
{
    internal static long RequestCeiling(long configuredMaxUploadBytes, string serverUrl)
        => Math.Min(configuredMaxUploadBytes, RelayTransferLimits.MaxUploadBytesFor(serverUrl));

    internal static long MaxEncryptedSessionWireBytes(long requestCeiling)
    {
        // A ceiling of zero or less yields 0, so no encrypted session payload fits.
        if (requestCeiling <= 0)
        {
            return 0;
        }

        try
        {
            return PayloadCipher.MaxCiphertextLength(requestCeiling);
        }
        catch (OverflowException)
        {
            // If the ciphertext length cannot be computed without overflow, this check puts no
            // limit on the payload.
            return long.MaxValue;
        }
    }

    internal static bool Fits(
        long wireBytes,
        bool encrypted,
        bool sessionUpload,
        long requestCeiling,
        string relativePath)
    {
        if (!encrypted)
        {
            return wireBytes <= requestCeiling;
        }

        // An encrypted single upload shares the ceiling with its envelope, whose size depends on
        // the path.
        if (!sessionUpload)
        {
            return wireBytes
                <= requestCeiling - UploadAttemptTransport.SingleUploadEnvelopeBytes(relativePath);
        }

        return wireBytes <= MaxEncryptedSessionWireBytes(requestCeiling);
    }

    internal static bool TryReadRelaySizeRefusal(
        string? body,
        out long maxUploadBytes,
        out long? requestedBytes)
    {
        maxUploadBytes = 0;
        requestedBytes = null;
        // This substring test skips JSON parsing for bodies that cannot be a size refusal.
        if (string.IsNullOrWhiteSpace(body) ||
            !body.Contains("max_upload_size_exceeded", StringComparison.Ordinal))
        {
            return false;
        }

        try
        {
            using var document = JsonDocument.Parse(body);
            var root = document.RootElement;
            // A refusal counts only if it has the exact reason and a positive 64-bit
            // maxUploadBytes. On any failure, both outputs stay at their defaults.
            if (root.ValueKind != JsonValueKind.Object
                || !root.TryGetProperty("reason", out var reason)
                || reason.ValueKind != JsonValueKind.String
                || !string.Equals(
                    reason.GetString(),
                    "max_upload_size_exceeded",
                    StringComparison.Ordinal)
                || !root.TryGetProperty("maxUploadBytes", out var maxProp)
                || maxProp.ValueKind != JsonValueKind.Number
                || !maxProp.TryGetInt64(out maxUploadBytes)
                || maxUploadBytes <= 0)
            {
                maxUploadBytes = 0;
                return false;
            }

            // requestedBytes is optional. If it is missing or not an integer, it stays null.
            if (root.TryGetProperty("requestedBytes", out var requestedProp)
                && requestedProp.ValueKind == JsonValueKind.Number
                && requestedProp.TryGetInt64(out var requested))
            {
                requestedBytes = requested;
            }

            return true;
        }
        catch (JsonException)
        {
            maxUploadBytes = 0;
            return false;
        }
    }

    internal static bool IsRefusedAtStaging(
        string fullPath,
        long plaintextBytes,
        long configuredMaxUploadBytes,
        string serverUrl)
        => RelayUploadSizeRefusals.IsRefused(
            fullPath,
            plaintextBytes,
            RequestCeiling(configuredMaxUploadBytes, serverUrl));

    internal static bool IsRefusedAtStaging(
        string fullPath,
        long plaintextBytes,
        long configuredMaxUploadBytes,
        string serverUrl,
        Func<bool> isEncrypted,
        long chunkThresholdBytes,
        string relativePath)
    {
        if (!IsRefusedAtStaging(fullPath, plaintextBytes, configuredMaxUploadBytes, serverUrl))
        {
            return false;
        }

        // The refusal stands unless chunked encrypted sessions could carry the file. isEncrypted
        // is checked last, so it runs only when the other conditions pass.
        if (plaintextBytes < chunkThresholdBytes
            || !RelayServerCapabilities.SupportsEncryptedSessionUpload(serverUrl)
            || !RelayUploadSizeRefusals.IsRelayAttributed(fullPath)
            || !isEncrypted())
        {
            return true;
        }

        if (!FitsPlaintext(
            plaintextBytes,
            encrypted: true,
            chunkThresholdBytes,
            encryptedSessionUploads: true,
            RequestCeiling(configuredMaxUploadBytes, serverUrl),
            relativePath,
            out _))
        {
            return true;
        }

        // The file now fits, so the refusal is dropped.
        RelayUploadSizeRefusals.Clear(fullPath);
        return false;
    }

    internal static bool RecheckRefusals(
        string folderPath,
        Func<string, bool> isExcluded,
        long configuredMaxUploadBytes,
        string serverUrl,
        Action<string, long>? forgotten = null)
        => RelayUploadSizeRefusals.RecheckFolder(
            folderPath,
            isExcluded,
            RequestCeiling(configuredMaxUploadBytes, serverUrl),
            RelayTransferLimits.ProbeDue(serverUrl),
            serverUrl,
            forgotten) > 0;

    internal static bool RecordUnattributedRefusal(
        string relativePath,
        string? contentHash,
        DateTimeOffset now)
        => UnattributedUploadRefusalBackoff.Defer(relativePath, contentHash, now) >= 5;

    internal static bool FitsPlaintext(
        long plaintextBytes,
        bool encrypted,
        long chunkThresholdBytes,
        bool encryptedSessionUploads,
        long requestCeiling,
        string relativePath,
        out long wireBytes)
    {
        // Ciphertext is sized with 1 MiB chunks.
        wireBytes = encrypted
            ? PayloadCipher.CiphertextLength(plaintextBytes, 1024 * 1024)
            : plaintextBytes;
        var sessionUpload = plaintextBytes >= chunkThresholdBytes
            && (!encrypted || encryptedSessionUploads);
        // An encrypted session still cannot carry more plaintext than the ceiling, whatever its
        // wire size.
        if (encrypted && sessionUpload && plaintextBytes > requestCeiling)
        {
            return false;
        }

        return Fits(wireBytes, encrypted, sessionUpload, requestCeiling, relativePath);
    }
}
