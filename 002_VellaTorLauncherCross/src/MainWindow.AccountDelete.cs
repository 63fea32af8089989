using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using Avalonia.Controls;
using Avalonia.Media;
using VellaTor.Core;
using VellaTor.Core.Auth;
using VellaTor.Launcher.Cross.Services;

namespace VellaTor.Launcher.Cross;

// Account deletion by e-mail code (POST /v1/account/delete/request-confirm, then /confirm).
public partial class MainWindow
{
    private static readonly TimeSpan AccountDeleteRequestTimeout = TimeSpan.FromSeconds(30);

    private enum PostAccountDeleteAction
    {
        RequestConfirm,
        Confirm,
    }

    private enum PostAccountDeleteOutcome
    {
        Sent,
        Deleted,
        NoSession,
        Unauthorized,
        Unverified,
        AccountNotFound,
        InvalidCode,
        ExpiredCode,
        RateLimited,
        TransportError,
        ServerError,
    }

    private readonly record struct PostAccountDeleteResult(
        PostAccountDeleteOutcome Outcome,
        HttpStatusCode? StatusCode,
        string? ErrorText);

    /// <summary>The relay API base of the committed server URL.</summary>
    private string ResolveApiBaseUrl() =>
        RelayEndpointResolver.ResolveApiBaseUrl(_settingsView.CommittedServerUrl.Trim().TrimEnd('/'));

    private static bool LooksLikeAccountRecoveryEmail(string email) => EmailAuthValidation.IsValidEmail(email);

    /// <summary>A fresh account token is at hand for the deletion requests (refreshed when needed).</summary>
    private async Task<bool> EnsureDeleteAccountConfirmSessionAsync()
        => !string.IsNullOrEmpty(await _auth.ResolveFreshAccountAccessTokenAsync(ResolveApiBaseUrl(), BuildSessionCandidateFolders()));

    private async Task<PostAccountDeleteResult> PostAccountDeleteAsync(
        string email, PostAccountDeleteAction action, string? code)
    {
        var apiBase = ResolveApiBaseUrl();
        var token = await _auth.ResolveFreshAccountAccessTokenAsync(apiBase, BuildSessionCandidateFolders());
        if (string.IsNullOrEmpty(token))
            return new(PostAccountDeleteOutcome.NoSession, null, null);
        var path = action == PostAccountDeleteAction.Confirm
            ? "/v1/account/delete/confirm"
            : "/v1/account/delete/request-confirm";
        object body = action == PostAccountDeleteAction.Confirm ? new { email, code } : new { email };
        try
        {
            using var http = ClientVersionInfo.CreateStrictPooledRelayClient();
            using var deadline = new CancellationTokenSource(AccountDeleteRequestTimeout);
            using var request = new HttpRequestMessage(HttpMethod.Post, apiBase.TrimEnd('/') + path)
            {
                Content = JsonContent.Create(body),
            };
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            using var response = await http.SendAsync(request, deadline.Token);
            var text = await response.Content.ReadAsStringAsync(deadline.Token);
            if (response.IsSuccessStatusCode)
            {
                return new(action == PostAccountDeleteAction.Confirm
                    ? PostAccountDeleteOutcome.Deleted
                    : PostAccountDeleteOutcome.Sent, response.StatusCode, null);
            }
            var outcome = ReadErrorCode(text) switch
            {
                "invalid_code" => PostAccountDeleteOutcome.InvalidCode,
                "code_expired" => PostAccountDeleteOutcome.ExpiredCode,
                // On confirm a wrong address is a wrong input, never a reason to wipe locally; on
                // the code request it is an address that names no account.
                "email_required" or "email_mismatch" when action == PostAccountDeleteAction.Confirm => PostAccountDeleteOutcome.InvalidCode,
                "email_required" => PostAccountDeleteOutcome.Unverified,
                "email_mismatch" => PostAccountDeleteOutcome.AccountNotFound,
                _ => response.StatusCode switch
                {
                    HttpStatusCode.Unauthorized => PostAccountDeleteOutcome.Unauthorized,
                    HttpStatusCode.Forbidden when action == PostAccountDeleteAction.RequestConfirm => PostAccountDeleteOutcome.Unverified,
                    HttpStatusCode.NotFound => PostAccountDeleteOutcome.AccountNotFound,
                    HttpStatusCode.TooManyRequests => PostAccountDeleteOutcome.RateLimited,
                    >= HttpStatusCode.InternalServerError => PostAccountDeleteOutcome.ServerError,
                    _ => PostAccountDeleteOutcome.TransportError,
                },
            };
            return new(outcome, response.StatusCode, string.IsNullOrWhiteSpace(text) ? response.ReasonPhrase : text);
        }
        catch (Exception ex) when (ex is HttpRequestException or OperationCanceledException)
        {
            return new(PostAccountDeleteOutcome.TransportError, null, ex.Message);
        }
    }

    private static string? ReadErrorCode(string? body)
    {
        if (string.IsNullOrWhiteSpace(body)) return null;
        try
        {
            using var doc = JsonDocument.Parse(body);
            return doc.RootElement.ValueKind == JsonValueKind.Object
                && doc.RootElement.TryGetProperty("code", out var code) && code.ValueKind == JsonValueKind.String
                ? code.GetString()
                : null;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>Deletion needs a verified, bound e-mail: the steps give way to the prerequisite block.</summary>
    private void ShowAccountDeleteVerificationBlocked()
    {
        DeleteAccountStep1.IsVisible = false;
        DeleteAccountStep2.IsVisible = false;
        DeleteAccountEmailPrerequisite.IsVisible = true;
        FocusModalInitialControl(DeleteAccountOverlay, DeleteAccountPrerequisiteCancelButton);
    }

    /// <summary>Sending a code is offered only while the account has a bound e-mail.</summary>
    private void ApplyAccountDeleteVerificationEntitlement()
    {
        DeleteAccountSendCodeButton.IsEnabled &= IsEmailBound;
        if (!IsEmailBound && DeleteAccountStep1.IsVisible)
            ShowAccountDeleteVerificationBlocked();
    }

    /// <summary>The theme brush under <paramref name="key"/>, or <paramref name="fallback"/> when the theme has none.</summary>
    private IBrush ResolveBrush(string key, IBrush fallback) =>
        this.TryFindResource(key, ActualThemeVariant, out var value) && value is IBrush brush ? brush : fallback;

    /// <summary>Focuses <paramref name="control"/> as the initial control of the topmost open overlay.</summary>
    private void FocusInitialControl(Control control) =>
        FocusModalInitialControl(TopmostVisibleLayer()?.Host ?? control, control);
}
