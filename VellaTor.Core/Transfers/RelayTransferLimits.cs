using System.Globalization;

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
