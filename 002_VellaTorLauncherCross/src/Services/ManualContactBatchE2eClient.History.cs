using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;
using VellaTor.Core.Transfers;

namespace VellaTor.Launcher.Cross.Services;

// The sender's contact batch history: the account bearer this client reads it with, and one page.
internal sealed partial class ManualContactBatchE2eClient
{
    private (string Bearer, string Recipient)? _authentication;

    /// <summary>Records the account bearer history reads use, with the recipient it was fetched for.</summary>
    internal void UseAuthentication(string bearer, string? recipientUserId) => _authentication = (bearer, recipientUserId ?? string.Empty);

    /// <summary>The recorded bearer and recipient, while this client is still current; throws when none was recorded.</summary>
    public Task<(string Bearer, string Recipient)> LoadCheckedAuthenticationAsync()
    {
        CheckCurrent();
        return Task.FromResult(_authentication ?? throw new ManualTransferE2eException("manual_e2e_sign_in_required"));
    }

    /// <summary>
    /// One page of the sender's contact batches (to <paramref name="recipientUserId"/> when given),
    /// requested by path on the caller's relay-bound transport. A refusal throws with the relay's
    /// status and code; null when the relay has no history.
    /// </summary>
    public static async Task<ManualBatchRecoveryHistoryPage?> GetBatchRecoveryPageAsync(
        string? scopeUserId,
        string? recipientUserId,
        string? cursor,
        int pageSize,
        string bearer,
        Func<Func<HttpRequestMessage>, Task<HttpResponseMessage>> send)
    {
        var recipient = recipientUserId ?? scopeUserId;
        var path = Prefix + "/history?limit=" + Math.Clamp(pageSize, 1, 100)
            + (cursor is null ? "" : "&cursor=" + Uri.EscapeDataString(cursor))
            + (string.IsNullOrWhiteSpace(recipient) ? "" : "&recipientUserId=" + Uri.EscapeDataString(recipient));
        using var response = await send(() =>
        {
            var request = new HttpRequestMessage(HttpMethod.Get, new Uri(path, UriKind.Relative));
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", bearer);
            request.Headers.Add("X-VellaTor-Manual-E2E", "2");
            return request;
        });
        if (response.StatusCode is HttpStatusCode.NotFound or HttpStatusCode.NoContent) return null;
        var body = await response.Content.ReadAsStringAsync();
        if (!response.IsSuccessStatusCode)
        {
            string? code = null;
            try
            {
                using var error = JsonDocument.Parse(body);
                if (error.RootElement.ValueKind == JsonValueKind.Object && error.RootElement.TryGetProperty("code", out var value)) code = value.GetString();
            }
            catch (JsonException) { }
            throw new ManualTransferE2eHttpException(response.StatusCode, code ?? "relay_rejected");
        }
        var page = JsonSerializer.Deserialize<ManualBatchRecoveryHistoryPage>(body, ManualTransferE2eProtocol.Json)
                   ?? throw new InvalidDataException("Invalid contact history.");
        if (page.Batches is null || page.Batches.Count > 100 || page.Batches.Any(batch => batch?.Slots is null || batch.Slots.Count > 100))
            throw new InvalidDataException("Contact history limit exceeded.");
        return page;
    }
}
