using System.Text.Json;
using VellaTor.Core.Transfers;
using VellaTor.Launcher.Cross.State;

namespace VellaTor.Launcher.Cross.Services;

/// <summary>
/// A manual-transfer list poll the relay or the local key checks refused, with a stable code.
/// The session-changed code marks a poll that belongs to a previous session (superseded); the
/// sign-in code one that needs sign-in; every other code a failed source.
/// </summary>
public sealed class ManualTransferPollRefusal(string code, bool accountScoped = false)
{
    private const int MaxFingerprintLength = 64;

    public string Code { get; } = code;

    /// <summary>The code reduced to [a-z0-9_-], at most 64 characters: safe as a telemetry fingerprint.</summary>
    public string Fingerprint { get; } = Bound(code);

    /// <summary>"account" when the refusal is about the account's key set, otherwise "device".</summary>
    public string Scope { get; } = accountScoped ? "account" : "device";

    /// <summary>The refusal is about the account's key set rather than this device's.</summary>
    public bool AccountScope { get; } = accountScoped;

    public TransferSourceRefreshState State => Code switch
    {
        "manual_e2e_session_changed" => TransferSourceRefreshState.Superseded,
        "manual_e2e_sign_in_required" => TransferSourceRefreshState.Unauthenticated,
        _ => TransferSourceRefreshState.Failed,
    };

    /// <summary>The refusal an exception carries, or null when it is no refusal (an unreachable relay, a bug).</summary>
    public static ManualTransferPollRefusal? FromException(Exception exception) => exception switch
    {
        ManualTransferE2eException e2e => new(e2e.Code, e2e.AccountScoped),
        ManualTransferE2eHttpException { Code: { Length: > 0 } code } => new(code),
        ManualTransferE2eHttpException http => new("manual-transfer-http-" + (int)http.Status),
        _ => null,
    };

    /// <summary>The refusal named by a response body {"code": ...}, or null when the body names none.</summary>
    public static async Task<ManualTransferPollRefusal?> ReadAsync(HttpResponseMessage response)
    {
        try
        {
            using var doc = JsonDocument.Parse(await response.Content.ReadAsStringAsync());
            return doc.RootElement.ValueKind == JsonValueKind.Object
                   && doc.RootElement.TryGetProperty("code", out var c) && c.ValueKind == JsonValueKind.String
                   && !string.IsNullOrWhiteSpace(c.GetString())
                ? new ManualTransferPollRefusal(c.GetString()!.Trim())
                : null;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    private static string Bound(string code)
    {
        var chars = code.Trim().ToLowerInvariant().Select(ch => char.IsAsciiLetterOrDigit(ch) || ch is '_' or '-' ? ch : '_').ToArray();
        var text = new string(chars);
        return text.Length == 0 ? "unknown" : text.Length > MaxFingerprintLength ? text[..MaxFingerprintLength] : text;
    }
}
