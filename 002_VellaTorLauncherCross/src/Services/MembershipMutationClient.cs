using System.Net;
using System.Net.Http.Json;
using System.Text.Json.Serialization;
using VellaTor.Launcher.Cross.Models;
using VellaTor.Launcher.Cross.ViewModels;

namespace VellaTor.Launcher.Cross.Services;

public enum MembershipMutationOutcome
{
    Applied,
    AlreadySatisfied,
    Refused,
    Failed,
}

public enum AccessDismissMutationStatus
{
    Success,
    NotFound,
    Refused,
    Failed,
}

/// <summary>What the relay did with one operation of a save.</summary>
public sealed record MembershipMutationResult(
    MembershipChangeOperation Operation, MembershipMutationOutcome Outcome, string? ReasonCode)
{
    /// <summary>The access the operation asked for holds now, whether this save made it so or not.</summary>
    public bool IsSatisfied => Outcome is MembershipMutationOutcome.Applied or MembershipMutationOutcome.AlreadySatisfied;
}

/// <summary>One save's answer, one result per operation sent.</summary>
public sealed record MembershipMutationReport(IReadOnlyList<MembershipMutationResult> Results, bool WasRejectedAsConcurrent)
{
    public int SatisfiedCount => Results.Count(r => r.IsSatisfied);
    public bool AllSatisfied => !WasRejectedAsConcurrent && Results.All(r => r.IsSatisfied);
}

/// <summary>
/// Sends folder-access changes for contacts (POST /me/folder-access/mutations, asserting the
/// snapshot revision the picker was built from) and contributor access requests
/// (/folders/{id}/access-requests). Transport failures come back as failed results, never throws.
/// </summary>
internal sealed class MembershipMutationClient(
    Func<string, Task<string>> resolveAccessToken,
    Func<string, TimeSpan, HttpClient> buildBearerClient,
    Action<string> log)
{
    private static readonly TimeSpan RequestTimeout = TimeSpan.FromSeconds(20);
    private readonly object _gate = new();
    private CancellationTokenSource _inFlight = new();

    private sealed record OperationWire(string FolderId, string ContactUserId, string Operation, string? Role, long? IntentRevision);
    private sealed record BatchWire(long ExpectedRevision, IReadOnlyList<OperationWire> Operations);
    private sealed record ResultWire(string? Outcome, string? ReasonCode);
    private sealed record BatchAnswerWire([property: JsonPropertyName("results")] List<ResultWire>? Results);
    private sealed record StatusWire(string? Status);

    /// <summary>Abandons the calls under way (account switch, sign-out).</summary>
    public void CancelInFlight()
    {
        lock (_gate)
        {
            _inFlight.Cancel();
            _inFlight = new CancellationTokenSource();
        }
    }

    public async Task<MembershipMutationReport> ApplyAsync(
        string serverUrl, MembershipChangeRequest request, long snapshotRevision, CancellationToken cancellationToken = default)
    {
        MembershipMutationReport AllAs(MembershipMutationOutcome outcome, string reason) =>
            new(request.Operations.Select(op => new MembershipMutationResult(op, outcome, reason)).ToArray(), false);
        if (request.Operations.Count == 0) return new MembershipMutationReport([], false);
        var body = new BatchWire(snapshotRevision, request.Operations.Select(op => new OperationWire(
            op.FolderId, op.ContactUserId, OperationWireName(op.Operation),
            op.Operation == MembershipOperation.Grant ? ContactFolderVocabulary.ToShareableWireRole(op.GrantRole) : null,
            op.IntentRevision)).ToArray());
        try
        {
            using var linked = Link(cancellationToken);
            using var http = await ClientAsync(serverUrl).ConfigureAwait(true);
            if (http is null) return AllAs(MembershipMutationOutcome.Failed, "signed_out");
            using var response = await http.PostAsJsonAsync(
                RelayEndpointResolver.ResolveApiBaseUrl(serverUrl) + "/me/folder-access/mutations", body, linked.Token).ConfigureAwait(true);
            if (response.StatusCode == HttpStatusCode.Conflict)
                return new MembershipMutationReport([], true);
            if (!response.IsSuccessStatusCode)
            {
                log($"Folder access could not be saved: HTTP {(int)response.StatusCode}.");
                return AllAs(MembershipMutationOutcome.Failed, "http_" + (int)response.StatusCode);
            }
            var answer = await response.Content.ReadFromJsonAsync<BatchAnswerWire>(linked.Token).ConfigureAwait(true);
            var results = request.Operations.Select((op, i) =>
            {
                // An operation the answer does not cover is not known to have happened.
                var wire = answer?.Results is { } list && i < list.Count ? list[i] : null;
                return new MembershipMutationResult(op, ParseOutcome(wire?.Outcome), wire is null ? "missing_result" : wire.ReasonCode);
            }).ToArray();
            return new MembershipMutationReport(results, false);
        }
        catch (Exception ex) when (ex is HttpRequestException or OperationCanceledException or System.Text.Json.JsonException)
        {
            log($"Folder access could not be saved: {ex.Message}");
            return AllAs(MembershipMutationOutcome.Failed, ex is OperationCanceledException ? "cancelled" : "unreachable");
        }
    }

    public async Task<AccessRequestMutationStatus> RequestContributorAccessAsync(
        string serverUrl, string folderId, CancellationToken cancellationToken)
    {
        try
        {
            using var linked = Link(cancellationToken);
            using var http = await ClientAsync(serverUrl).ConfigureAwait(true);
            if (http is null) return AccessRequestMutationStatus.Refused;
            using var response = await http.PostAsync(
                RelayEndpointResolver.ResolveApiBaseUrl(serverUrl) + "/folders/" + Uri.EscapeDataString(folderId) + "/access-requests",
                null, linked.Token).ConfigureAwait(true);
            if (!response.IsSuccessStatusCode)
            {
                log($"Access request was refused: HTTP {(int)response.StatusCode}.");
                return AccessRequestMutationStatus.Refused;
            }
            var answer = await response.Content.ReadFromJsonAsync<StatusWire>(linked.Token).ConfigureAwait(true);
            return string.Equals(answer?.Status, "duplicate", StringComparison.OrdinalIgnoreCase)
                ? AccessRequestMutationStatus.DuplicateMutationNoOp
                : AccessRequestMutationStatus.Succeeded;
        }
        catch (Exception ex) when (ex is HttpRequestException or OperationCanceledException or System.Text.Json.JsonException)
        {
            log($"Access request could not be sent: {ex.Message}");
            return AccessRequestMutationStatus.Refused;
        }
    }

    public async Task<AccessDismissMutationStatus> DismissContributorAccessRequestAsync(
        string serverUrl, string folderId, string contactUserId, CancellationToken cancellationToken = default)
    {
        try
        {
            using var linked = Link(cancellationToken);
            using var http = await ClientAsync(serverUrl).ConfigureAwait(true);
            if (http is null) return AccessDismissMutationStatus.Refused;
            using var response = await http.DeleteAsync(
                RelayEndpointResolver.ResolveApiBaseUrl(serverUrl) + "/folders/" + Uri.EscapeDataString(folderId)
                + "/access-requests/" + Uri.EscapeDataString(contactUserId), linked.Token).ConfigureAwait(true);
            if (response.IsSuccessStatusCode) return AccessDismissMutationStatus.Success;
            log($"Access request could not be dismissed: HTTP {(int)response.StatusCode}.");
            return response.StatusCode switch
            {
                HttpStatusCode.NotFound => AccessDismissMutationStatus.NotFound,
                HttpStatusCode.Forbidden or HttpStatusCode.Unauthorized => AccessDismissMutationStatus.Refused,
                _ => AccessDismissMutationStatus.Failed,
            };
        }
        catch (Exception ex) when (ex is HttpRequestException or OperationCanceledException)
        {
            log($"Access request could not be dismissed: {ex.Message}");
            return AccessDismissMutationStatus.Failed;
        }
    }

    private CancellationTokenSource Link(CancellationToken cancellationToken)
    {
        lock (_gate) return CancellationTokenSource.CreateLinkedTokenSource(_inFlight.Token, cancellationToken);
    }

    private async Task<HttpClient?> ClientAsync(string serverUrl)
    {
        var token = await resolveAccessToken(serverUrl).ConfigureAwait(true);
        return string.IsNullOrWhiteSpace(token) ? null : buildBearerClient(token, RequestTimeout);
    }

    private static string OperationWireName(MembershipOperation operation) => operation switch
    {
        MembershipOperation.Grant => "grant",
        MembershipOperation.RevokeInvitation => "revoke_invitation",
        MembershipOperation.RevokeAccess => "revoke_access",
        _ => "none",
    };

    private static MembershipMutationOutcome ParseOutcome(string? outcome) => outcome switch
    {
        "applied" => MembershipMutationOutcome.Applied,
        "already_satisfied" => MembershipMutationOutcome.AlreadySatisfied,
        "refused" => MembershipMutationOutcome.Refused,
        _ => MembershipMutationOutcome.Failed,
    };
}
