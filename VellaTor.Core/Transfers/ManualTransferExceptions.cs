using System.Net;

namespace VellaTor.Core.Transfers;

/// <summary>
/// An encrypted manual transfer refused locally or by the relay, with a stable snake_case code
/// (manual_e2e_session_changed, batch_contact_not_ready, ...). <see cref="AccountScoped"/> marks
/// refusals about the account's key set rather than one device.
/// </summary>
public class ManualTransferE2eException(string code, bool accountScoped = false) : Exception(code)
{
    public string Code { get; } = code;

    public bool AccountScoped { get; } = accountScoped;
}

/// <summary>The relay answered a manual-transfer request with a non-success status.</summary>
public class ManualTransferE2eHttpException : Exception
{
    public ManualTransferE2eHttpException(HttpStatusCode status, string? code)
        : this(status, code, null, null, null, null, null)
    {
    }

    public ManualTransferE2eHttpException(
        HttpStatusCode status, string? code, string? backpressureCode, string? offendingBatch,
        string? reason, uint? limit, string? serverTiming)
        : base($"Manual transfer request failed with HTTP {(int)status}{(code is null ? string.Empty : " (" + code + ")")}.")
    {
        Status = status;
        Code = code;
        BackpressureCode = backpressureCode;
        OffendingBatch = offendingBatch;
        Reason = reason;
        Limit = limit;
        ServerTiming = serverTiming;
    }

    public HttpStatusCode Status { get; }

    /// <summary>The relay's refusal code from the body ("relay_..."), when it sent one.</summary>
    public string? Code { get; }

    /// <summary>The 429 backpressure code, when the refusal was one.</summary>
    public string? BackpressureCode { get; }

    /// <summary>The admission or batch the relay named as the cause.</summary>
    public string? OffendingBatch { get; }

    public string? Reason { get; }

    public uint? Limit { get; }

    /// <summary>The relay's Server-Timing header, kept for diagnostics.</summary>
    public string? ServerTiming { get; }

    /// <summary>The backpressure code of a 429 body ("code", else "reasonCode"); empty when the body names none.</summary>
    public static string ReadRelayBackpressureCode(HttpStatusCode status, System.Text.Json.JsonElement body)
    {
        if (status != HttpStatusCode.TooManyRequests || body.ValueKind != System.Text.Json.JsonValueKind.Object) return "";
        foreach (var name in new[] { "code", "reasonCode" })
            if (body.TryGetProperty(name, out var value) && value.ValueKind == System.Text.Json.JsonValueKind.String) return value.GetString() ?? "";
        return "";
    }
}

/// <summary>Bytes of one upload sent so far.</summary>
public sealed record UploadByteProgress(long BytesSent, long TotalBytes)
{
    public int Percent => TotalBytes <= 0 ? 0 : (int)Math.Clamp(BytesSent * 100 / TotalBytes, 0, 100);
}

/// <summary>Why a manual transfer could not be prepared.</summary>
public enum ManualTransferPreparationCode
{
    E2eUnavailable,
}

/// <summary>Whether the send form can be submitted.</summary>
public enum SendValidityState
{
    NoDestinationSelected,
    /// <summary>A destination is chosen but content, note or their fit is not yet sendable.</summary>
    Incomplete,
    Ready,
}
