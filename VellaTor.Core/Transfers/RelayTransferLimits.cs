using System.Collections.Concurrent;
using System.Globalization;
using System.Text.Json;

namespace VellaTor.Core.Transfers;

/// <summary>
/// Per-upload size ceiling the launcher applies before it hands a file to the relay.
/// <c>VELLATOR_MAX_UPLOAD_BYTES</c> sets it (as the agent reads it); unset means no local ceiling,
/// and the relay's own refusal (max_upload_size_exceeded) reports its limit.
/// </summary>
public static class RelayTransferLimits
{
    /// <summary>Room the end-to-end envelope (header, nonce, tag per segment) takes in one upload.</summary>
    public const long E2eEnvelopeOverheadBytes = 64 * 1024;

    private static string? _currentRelay;

    /// <summary>The relay API base the limits were last noted for.</summary>
    public static string? CurrentRelay => Volatile.Read(ref _currentRelay);

    public static long EffectiveMaxUploadBytes
    {
        get
        {
            string? raw = Environment.GetEnvironmentVariable("VELLATOR_MAX_UPLOAD_BYTES");
            if (string.IsNullOrWhiteSpace(raw)) return long.MaxValue;
            return long.TryParse(raw.Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out long v) && v > 0
                ? v
                : 1024L * 1024 * 1024;
        }
    }

    /// <summary>Largest file a user can send: the upload ceiling less the encryption envelope.</summary>
    public static long EffectiveMaxUploadBytesForUserTransfer()
    {
        long max = EffectiveMaxUploadBytes;
        return max == long.MaxValue ? max : Math.Max(0, max - E2eEnvelopeOverheadBytes);
    }

    /// <summary>How long a learned relay limit holds before one refused file may be offered again as a probe.</summary>
    private static readonly TimeSpan ProbeInterval = TimeSpan.FromMinutes(30);

    private readonly record struct LearnedLimit(long MaxUploadBytes, DateTimeOffset ProbeArmedAt);

    /// <summary>Per-upload ceilings relays stated (max_upload_size_exceeded), by relay.</summary>
    private static readonly ConcurrentDictionary<string, LearnedLimit> Learned = new();

    private static string RelayKey(string? relayBaseUrl)
        => string.IsNullOrWhiteSpace(relayBaseUrl) ? string.Empty : relayBaseUrl.Trim().TrimEnd('/').ToLowerInvariant();

    /// <summary>Remembers the positive <c>maxUploadBytes</c> a relay stated in <paramref name="body"/>.</summary>
    public static void LearnFromRelayResponse(string body, string serverUrl)
    {
        try
        {
            using var document = JsonDocument.Parse(body);
            if (document.RootElement.ValueKind == JsonValueKind.Object
                && document.RootElement.TryGetProperty("maxUploadBytes", out var max)
                && max.ValueKind == JsonValueKind.Number
                && max.TryGetInt64(out long limit)
                && limit > 0)
            {
                Learned[RelayKey(serverUrl)] = new LearnedLimit(limit, DateTimeOffset.UtcNow);
            }
        }
        catch (JsonException)
        {
        }
    }

    /// <summary>The ceiling the relay stated for itself; unlimited while none was learned.</summary>
    public static long MaxUploadBytesFor(string serverUrl)
        => Learned.TryGetValue(RelayKey(serverUrl), out var learned) ? learned.MaxUploadBytes : long.MaxValue;

    /// <summary>True once a learned limit has stood a probe interval untested, so a refused file may be retried.</summary>
    public static bool ProbeDue(string serverUrl)
        => Learned.TryGetValue(RelayKey(serverUrl), out var learned)
           && DateTimeOffset.UtcNow - learned.ProbeArmedAt >= ProbeInterval;

    /// <summary>A probe was staked: the next one is due a full interval from now.</summary>
    public static void RearmProbe(string? relayBaseUrl)
    {
        string key = RelayKey(relayBaseUrl);
        if (Learned.TryGetValue(key, out var learned))
            Learned.TryUpdate(key, learned with { ProbeArmedAt = DateTimeOffset.UtcNow }, learned);
    }

    /// <summary>The relay carried a file over its learned limit: the limit no longer holds.</summary>
    public static void ForgetLearned(string? relayBaseUrl) => Learned.TryRemove(RelayKey(relayBaseUrl), out _);

    public static void NoteRelay(string? apiBase)
        => Volatile.Write(ref _currentRelay, string.IsNullOrWhiteSpace(apiBase) ? null : apiBase.Trim().TrimEnd('/'));

    /// <summary>A byte count for people: "512 B", "1.5 MB", "2 GB"; no ceiling reads "unlimited".</summary>
    public static string Describe(long bytes)
    {
        if (bytes == long.MaxValue) return "unlimited";
        if (bytes < 1024) return bytes.ToString(CultureInfo.CurrentCulture) + " B";
        string[] units = ["KB", "MB", "GB", "TB", "PB"];
        double value = bytes;
        int unit = -1;
        while (value >= 1024 && unit < units.Length - 1)
        {
            value /= 1024;
            unit++;
        }
        return value.ToString(value >= 100 ? "0" : "0.#", CultureInfo.CurrentCulture) + " " + units[unit];
    }
}
