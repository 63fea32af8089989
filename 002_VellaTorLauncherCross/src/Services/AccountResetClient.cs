/*
 * Posts an account reset under the bearer token and maps the reply to an outcome. Any success
 * status means Reset. A 409 whose JSON body carries code "ownership_transfer_required" means
 * OwnershipTransferRequired, and every other reply means Failed. The deadline running out gives
 * TimedOut, and a transport error gives ServerUnreachable. ReadCodeAsync parses the error body
 * only in the conflict case.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Text.Json;
using VellaTor.Core;

namespace VellaTor.Launcher.Cross.Services;

/// <summary>Start over: POST /v1/account/reset under the account's bearer token.</summary>
public sealed class AccountResetClient(string apiBase)
{
    public async Task<AccountResetOutcome> ResetAsync(string accessToken, TimeSpan timeout)
    {
        if (!Uri.TryCreate(apiBase.TrimEnd('/') + "/v1/account/reset", UriKind.Absolute, out var uri))
            return AccountResetOutcome.Failed;
        using var http = ClientVersionInfo.CreateStrictPooledRelayClient();
        // One token bounds both the send and the error-body read.
        using var deadline = new CancellationTokenSource(timeout);
        using var request = new HttpRequestMessage(HttpMethod.Post, uri);
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
        try
        {
            using var response = await http.SendAsync(request, deadline.Token);
            if (response.IsSuccessStatusCode) return AccountResetOutcome.Reset;
            if (response.StatusCode == HttpStatusCode.Conflict && await ReadCodeAsync(response, deadline.Token) == "ownership_transfer_required")
                return AccountResetOutcome.OwnershipTransferRequired;
            return AccountResetOutcome.Failed;
        }
        catch (OperationCanceledException)
        {
            return AccountResetOutcome.TimedOut;
        }
        catch (HttpRequestException)
        {
            return AccountResetOutcome.ServerUnreachable;
        }
    }

    private static async Task<string?> ReadCodeAsync(HttpResponseMessage response, CancellationToken ct)
    {
        try
        {
            using var doc = JsonDocument.Parse(await response.Content.ReadAsStringAsync(ct));
            return doc.RootElement.ValueKind == JsonValueKind.Object && doc.RootElement.TryGetProperty("code", out var c)
                ? c.GetString()
                : null;
        }
        catch (JsonException)
        {
            // A body that is not JSON yields no code, so the 409 ends as Failed.
            return null;
        }
    }
}
