using System.Net;
using System.Net.Http;
using System.Text.Json;

namespace VellaTor.Core.Transfers;

/// <summary>Why the relay's daily transfer allowance refused a send before anything was uploaded.</summary>
public sealed record TransferAdmissionFailure(string Code);

/// <summary>
/// The daily transfer allowance check run before a send, read from the account's quota
/// (<c>GET /me/quota</c>, its <c>transferAllowance</c>); an account without one sends unmetered.
/// </summary>
public static class TransferSendAdmission
{
    public const string DailyLimitCode = "daily_transfer_limit";

    /// <summary>A refusal when fewer transfers are left today than <paramref name="count"/>, else null.</summary>
    public static async Task<TransferAdmissionFailure?> CheckAsync(ManualTransferControl control, string baseUrl, int count, CancellationToken ct)
    {
        using var response = await control.Invoke(() => new HttpRequestMessage(HttpMethod.Get, baseUrl.TrimEnd('/') + "/me/quota"), ct);
        if (!response.IsSuccessStatusCode) throw new ManualTransferE2eHttpException(response.StatusCode, "relay_quota_unavailable");
        using var doc = JsonDocument.Parse(await response.Content.ReadAsStringAsync(ct));
        if (!doc.RootElement.TryGetProperty("transferAllowance", out var allowance) || allowance.ValueKind != JsonValueKind.Object
            || !allowance.TryGetProperty("limit", out var limit) || limit.GetInt32() <= 0)
            return null;
        var remaining = allowance.TryGetProperty("remaining", out var left) ? left.GetInt32() : 0;
        return remaining < count ? new TransferAdmissionFailure(DailyLimitCode) : null;
    }

    /// <summary>The allowance refusal an exception carries (the 409 a client raises for it), if any.</summary>
    public static TransferAdmissionFailure? FailureOf(Exception exception) =>
        exception is ManualTransferE2eHttpException { Status: HttpStatusCode.Conflict, Code: DailyLimitCode }
            ? new TransferAdmissionFailure(DailyLimitCode)
            : null;

    /// <summary>True for HttpClient's own timeout: a cancellation the caller's token did not ask for.</summary>
    public static bool IsRequestTimeout(Exception exception, CancellationToken ct) =>
        exception is OperationCanceledException && !ct.IsCancellationRequested
        && (exception.InnerException is TimeoutException || exception is TaskCanceledException);
}
