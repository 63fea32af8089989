using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using VellaTor.Core.NetworkFallback;

namespace VellaTor.Launcher.Cross.Services;

public enum BillingCheckoutOutcome
{
    Success,
    Unauthorized,
    /// <summary>The relay sells nothing right now (payments disabled, sales not live).</summary>
    NotLive,
    Failed,
}

public sealed record BillingCheckoutResult(BillingCheckoutOutcome Outcome, Uri? Url);

public sealed record BillingPlanChangePreviewResult(BillingPlanChangeOutcome Outcome, bool Deferred, DateTimeOffset? EffectiveAt);

public sealed record BillingPlanChangeResult(BillingPlanChangeOutcome Outcome, DateTimeOffset? EffectiveAt);

/// <summary>
/// Shared reading of the relay's billing answers: 2xx carries JSON; 401 means the session is
/// gone; other refusals carry a machine code (<c>code</c> or <c>reasonCode</c>).
/// </summary>
internal static class BillingRelay
{
    internal static string Endpoint(string rawServerUrl, string path)
        => RelayFallbackEndpoints.ResolvePrimaryApiBaseUrl(rawServerUrl.Trim()).TrimEnd('/') + path;

    internal static async Task<(HttpStatusCode Status, JsonElement Body)> PostAsync(
        HttpClient http, string url, object payload, string? idempotencyKey = null)
    {
        using var request = new HttpRequestMessage(HttpMethod.Post, url) { Content = JsonContent.Create(payload) };
        if (!string.IsNullOrWhiteSpace(idempotencyKey))
            request.Headers.TryAddWithoutValidation("Idempotency-Key", idempotencyKey);
        using var response = await http.SendAsync(request).ConfigureAwait(false);
        var text = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
        JsonElement body = default;
        try
        {
            if (!string.IsNullOrWhiteSpace(text))
                body = JsonDocument.Parse(text).RootElement.Clone();
        }
        catch (JsonException)
        {
        }
        return (response.StatusCode, body);
    }

    internal static string? Text(JsonElement body, string name)
        => body.ValueKind == JsonValueKind.Object && body.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String
            ? value.GetString()
            : null;

    internal static string? Code(JsonElement body) => Text(body, "code") ?? Text(body, "reasonCode");

    internal static Uri? HttpsOrLoopbackUrl(JsonElement body)
        => Uri.TryCreate(Text(body, "url"), UriKind.Absolute, out var url)
           && (url.Scheme == Uri.UriSchemeHttps || (url.Scheme == Uri.UriSchemeHttp && url.IsLoopback))
            ? url
            : null;

    internal static bool IsNotLive(string? code) => code is "payments_disabled" or "sales_not_live";
}

/// <summary>Asks the relay for a hosted checkout page for a plan and billing period.</summary>
public sealed class BillingCheckoutClient(string serverUrl)
{
    public async Task<BillingCheckoutResult> CreateAsync(HttpClient http, string plan, string period, string? moment, string? idempotencyKey)
    {
        try
        {
            var (status, body) = await BillingRelay.PostAsync(http, BillingRelay.Endpoint(serverUrl, "/billing/checkout"),
                new { plan, period, moment }, idempotencyKey).ConfigureAwait(false);
            if ((int)status is >= 200 and < 300)
                return new BillingCheckoutResult(BillingCheckoutOutcome.Success, BillingRelay.HttpsOrLoopbackUrl(body));
            if (status == HttpStatusCode.Unauthorized)
                return new BillingCheckoutResult(BillingCheckoutOutcome.Unauthorized, null);
            return new BillingCheckoutResult(
                BillingRelay.IsNotLive(BillingRelay.Code(body)) ? BillingCheckoutOutcome.NotLive : BillingCheckoutOutcome.Failed, null);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            return new BillingCheckoutResult(BillingCheckoutOutcome.Failed, null);
        }
    }
}

/// <summary>Asks the relay for a billing-portal session for the signed-in account.</summary>
public sealed class BillingPortalClient(string serverUrl)
{
    /// <summary>Status and machine code of the last refused or failed request, for the diagnostic line.</summary>
    public string? LastFailureDetail { get; private set; }

    public async Task<(BillingPortalOutcome Outcome, Uri? Url)> CreateSessionAsync(HttpClient http)
    {
        LastFailureDetail = null;
        try
        {
            var (status, body) = await BillingRelay.PostAsync(http, BillingRelay.Endpoint(serverUrl, "/billing/portal"), new { })
                .ConfigureAwait(false);
            if ((int)status is >= 200 and < 300)
                return (BillingPortalOutcome.Ok, BillingRelay.HttpsOrLoopbackUrl(body));
            var code = BillingRelay.Code(body);
            LastFailureDetail = $"http={(int)status} code={code ?? "none"}";
            return status switch
            {
                HttpStatusCode.Unauthorized => (BillingPortalOutcome.Unauthorized, null),
                _ when code == "customer_not_found" => (BillingPortalOutcome.CustomerNotFound, null),
                _ => (BillingPortalOutcome.Unavailable, null),
            };
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            LastFailureDetail = ex.GetType().Name;
            return (BillingPortalOutcome.Unavailable, null);
        }
    }
}

/// <summary>
/// Changes an existing subscription's plan in place: first a preview of when the change would
/// take effect, then the change itself.
/// </summary>
public sealed class BillingPlanChangeClient(string serverUrl)
{
    public async Task<BillingPlanChangePreviewResult> PreviewAsync(HttpClient http, string plan, string period)
    {
        var (outcome, body) = await SendAsync(http, plan, period, preview: true).ConfigureAwait(false);
        return new BillingPlanChangePreviewResult(
            outcome,
            body.ValueKind == JsonValueKind.Object && body.TryGetProperty("deferred", out var deferred) && deferred.ValueKind == JsonValueKind.True,
            EffectiveAt(body));
    }

    public async Task<BillingPlanChangeResult> ApplyAsync(HttpClient http, string plan, string period)
    {
        var (outcome, body) = await SendAsync(http, plan, period, preview: false).ConfigureAwait(false);
        return new BillingPlanChangeResult(outcome, EffectiveAt(body));
    }

    private async Task<(BillingPlanChangeOutcome, JsonElement)> SendAsync(HttpClient http, string plan, string period, bool preview)
    {
        try
        {
            var (status, body) = await BillingRelay.PostAsync(http, BillingRelay.Endpoint(serverUrl, "/billing/plan-change"),
                new { plan, period, preview }).ConfigureAwait(false);
            if ((int)status is >= 200 and < 300)
                return (BillingRelay.Text(body, "outcome") == "scheduled" ? BillingPlanChangeOutcome.Scheduled : BillingPlanChangeOutcome.Applied, body);
            if (status == HttpStatusCode.Unauthorized)
                return (BillingPlanChangeOutcome.Unauthorized, body);
            return (BillingRelay.Code(body) switch
            {
                "capacity_exceeded" => BillingPlanChangeOutcome.CapacityExceeded,
                "plan_change_in_progress" or "conflict" => BillingPlanChangeOutcome.Conflict,
                // A relay that takes no payments has no subscription to change.
                "no_active_subscription" or "payments_disabled" or "sales_not_live" => BillingPlanChangeOutcome.NoActiveSubscription,
                _ => BillingPlanChangeOutcome.Unavailable,
            }, body);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            return (BillingPlanChangeOutcome.Unavailable, default);
        }
    }

    private static DateTimeOffset? EffectiveAt(JsonElement body)
        => DateTimeOffset.TryParse(BillingRelay.Text(body, "effectiveAt"), out var at) ? at : null;
}
