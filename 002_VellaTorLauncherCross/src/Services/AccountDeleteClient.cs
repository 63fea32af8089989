/*
 * Sends the two account-deletion requests to the relay API under the profile's stored bearer token
 * and turns each reply into an AccountDeleteOutcome. Both public methods go through SendAsync,
 * which reads the token from account-session.json, builds a new client, deadline and request for
 * each call, and sorts the reply first by the JSON body's "code" string, then by HTTP status. A
 * missing session, a bad URL, a timeout and a transport failure also come back as outcomes.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using VellaTor.Core;

namespace VellaTor.Launcher.Cross.Services;

/// <summary>How a step of account deletion ended.</summary>
public enum AccountDeleteOutcome
{
    Success,
    NoSession,
    Unauthorized,
    Unverified,
    AccountNotFound,
    InvalidCode,
    CodeExpired,
    ExpiredCode,
    TooManyAttempts,
    RateLimited,
    OwnershipTransferRequired,
    BillingCheckoutInProgress,
    ServerError,
    ServerUnreachable,
    TransportError,
    TimedOut,
}

/// <summary>
/// Deletes the signed-in account in two steps, both under the profile's account session
/// (account-session.json): POST /v1/account/delete/request-confirm {email} sends a code to the
/// account's e-mail, POST /v1/account/delete/confirm {email, code} deletes the account.
/// </summary>
public sealed class AccountDeleteClient(string serverUrl)
{
    private static readonly JsonSerializerOptions Web = new(JsonSerializerDefaults.Web);
    /// <summary>
    /// Resolved once per instance; each endpoint path is joined to it by plain string
    /// concatenation.
    /// </summary>
    private readonly string _apiBase = RelayEndpointResolver.ResolveApiBaseUrl(serverUrl);

    public Task<AccountDeleteOutcome> RequestOtpAsync(string email, TimeSpan timeout)
        => SendAsync("/v1/account/delete/request-confirm", new { email }, timeout);

    public Task<AccountDeleteOutcome> ConfirmAsync(string email, string code, TimeSpan timeout)
        => SendAsync("/v1/account/delete/confirm", new { email, code }, timeout);

    private async Task<AccountDeleteOutcome> SendAsync(string path, object body, TimeSpan timeout)
    {
        // Read on every call, so a session renewed between the request and confirm steps is picked
        // up; an expired or empty token gives NoSession with no network call.
        var token = ReadAccessToken();
        if (token is null) return AccountDeleteOutcome.NoSession;
        if (!Uri.TryCreate(_apiBase + path, UriKind.Absolute, out var uri)) return AccountDeleteOutcome.TransportError;
        using var http = ClientVersionInfo.CreateStrictPooledRelayClient();
        // One deadline covers both sending the request and reading the error body.
        using var deadline = new CancellationTokenSource(timeout);
        using var request = new HttpRequestMessage(HttpMethod.Post, uri) { Content = JsonContent.Create(body) };
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        try
        {
            using var response = await http.SendAsync(request, deadline.Token);
            if (response.IsSuccessStatusCode) return AccountDeleteOutcome.Success;
            // Stays null when the body is empty, is not JSON, is not an object or has no "code"
            // property; the reply is then sorted by HTTP status alone.
            string? code = null;
            try
            {
                using var doc = JsonDocument.Parse(await response.Content.ReadAsStringAsync(deadline.Token));
                if (doc.RootElement.ValueKind == JsonValueKind.Object && doc.RootElement.TryGetProperty("code", out var c))
                    code = c.GetString();
            }
            catch (JsonException) { }
            // Server codes win over status: a 400 with {"code":"invalid_code"} gives InvalidCode,
            // a 403 with no code gives Unverified, any 5xx gives ServerError, and an unlisted code
            // on a 400 gives TransportError.
            return code switch
            {
                "invalid_code" => AccountDeleteOutcome.InvalidCode,
                "code_expired" => AccountDeleteOutcome.CodeExpired,
                "too_many_attempts" => AccountDeleteOutcome.TooManyAttempts,
                "email_required" or "email_mismatch" => AccountDeleteOutcome.Unverified,
                "ownership_transfer_required" => AccountDeleteOutcome.OwnershipTransferRequired,
                "billing_checkout_in_progress" => AccountDeleteOutcome.BillingCheckoutInProgress,
                _ => response.StatusCode switch
                {
                    HttpStatusCode.Unauthorized => AccountDeleteOutcome.Unauthorized,
                    HttpStatusCode.Forbidden => AccountDeleteOutcome.Unverified,
                    HttpStatusCode.NotFound => AccountDeleteOutcome.AccountNotFound,
                    HttpStatusCode.TooManyRequests => AccountDeleteOutcome.RateLimited,
                    >= HttpStatusCode.InternalServerError => AccountDeleteOutcome.ServerError,
                    _ => AccountDeleteOutcome.TransportError,
                },
            };
        }
        catch (OperationCanceledException)
        {
            return AccountDeleteOutcome.TimedOut;
        }
        catch (HttpRequestException)
        {
            // Connection and name-resolution failures from HttpClient end up here.
            return AccountDeleteOutcome.ServerUnreachable;
        }
    }

    /// <summary>The profile's unexpired account access token, or null when there is no usable session.</summary>
    private static string? ReadAccessToken()
    {
        var path = Path.Combine(LauncherRuntimeOptions.GetAppDataFolder(), "account-session.json");
        try
        {
            if (!File.Exists(path)) return null;
            // A token counts only when it is non-empty and its expiry is strictly later than now.
            // A missing file, an unreadable file or malformed JSON gives null, which callers see
            // as NoSession.
            var session = JsonSerializer.Deserialize<AgentAuthSessionFile>(File.ReadAllText(path), Web);
            return session is { AccessToken.Length: > 0 } && session.AccessTokenExpiresAtUtc > DateTimeOffset.UtcNow
                ? session.AccessToken
                : null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            return null;
        }
    }
}
