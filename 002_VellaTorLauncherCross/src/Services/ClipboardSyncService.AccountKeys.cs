using System.Net.Http;
using System.Net.Http.Json;
using VellaTor.Core.Crypto;
using VellaTor.Launcher.Cross.Diagnostics;

namespace VellaTor.Launcher.Cross.Services;

public sealed partial class ClipboardSyncService
{
    /// <summary>What one mint-and-rotate did: the mutation outcome, the key minted for it, whether the relay refused, and its policy answer.</summary>
    private sealed record AccountKeyRotationAttempt(
        ClipboardPolicyMutationOutcome Outcome,
        AccountKey? MintedCandidate,
        bool RotateRefused,
        ClipboardE2ePolicyDto? Policy);

    /// <summary>
    /// Turns account clipboard encryption on. An enabled policy keeps its key; a disabled one first
    /// mints the key of the candidate version here. The relay's answer is handed to
    /// <paramref name="onAccepted"/>; a custody loss after it is rolled back.
    /// </summary>
    private async Task<ClipboardPolicyMutationOutcome> MutateAccountClipboardE2eAsync(
        HttpClient client,
        string serverUrl,
        ClipboardE2ePolicyDto currentPolicy,
        int candidateVersion,
        Action<ClipboardE2ePolicyDto> onAccepted)
    {
        var accountId = AccountId;
        using var cts = CreateMaintenanceRequestTimeout();
        ClipboardE2ePolicyDto? accepted = null;
        return await ExecutePolicyMutationWithCustodyAsync(
            () => currentPolicy.ClipboardE2eEnabled
                ? TryConfirmAccountKeyCustody(accountId, candidateVersion)
                : TryPrepareFreshAccountKeyCustody(accountId, candidateVersion, currentPolicy.KeyVersion),
            async () =>
            {
                using var response = await GuardClipboardOperationAsync(() =>
                    client.PostAsJsonAsync(serverUrl + "/me/clipboard-e2e", new { enabled = true }, cts.Token));
                if (!response.IsSuccessStatusCode)
                {
                    DiagLog.Warn("CLIPBOARD", $"clipboard E2E enable refused (HTTP {(int)response.StatusCode})");
                    return false;
                }
                accepted = await GuardClipboardOperationAsync(() =>
                    response.Content.ReadFromJsonAsync<ClipboardE2ePolicyDto>(cts.Token));
                if (accepted is null)
                    return false;
                onAccepted(accepted);
                return accepted.ClipboardE2eEnabled;
            },
            // The relay must report encryption on at the candidate version or later, and this
            // device must hold that version's key.
            () => accepted is { ClipboardE2eEnabled: true } policy
                  && policy.KeyVersion >= candidateVersion
                  && TryConfirmAccountKeyCustody(accountId, policy.KeyVersion),
            () => RollBackClipboardEnableAsync(client, serverUrl, cts.Token)).ConfigureAwait(false);
    }

    /// <summary>
    /// After a committed enable this device holds the only copy of the new key: it is sealed for
    /// every device the relay lists as waiting.
    /// </summary>
    private async Task CompleteAccountClipboardE2eEnableAsync(HttpClient client, string serverUrl, ClipboardE2ePolicyDto acceptedPolicy)
    {
        ClearEnableCandidateState();
        await FulfillPendingGrantsAsync(client, serverUrl);
        DiagLog.Step("CLIPBOARD", $"clipboard E2E v{acceptedPolicy.KeyVersion} handed to waiting devices");
    }

    /// <summary>
    /// Mints the candidate version's key, then asks the relay to rotate. A rotation cannot be
    /// undone, so a custody loss after the relay's answer is reported rather than rolled back.
    /// </summary>
    private async Task<AccountKeyRotationAttempt> MintAndRotateAccountKeyAsync(
        HttpClient client,
        string serverUrl,
        int staleVersion,
        int candidateVersion,
        CancellationToken cancellationToken)
    {
        var accountId = AccountId;
        AccountKey? minted = null;
        var refused = false;
        ClipboardE2ePolicyDto? policy = null;
        var outcome = await ExecutePolicyMutationWithCustodyAsync(
            () => TryPrepareFreshAccountKeyCustody(accountId, candidateVersion, staleVersion, key => minted = key),
            async () =>
            {
                using var response = await GuardClipboardOperationAsync(() =>
                    client.PostAsJsonAsync(serverUrl + "/me/clipboard-e2e/rotate", new { }, cancellationToken));
                // Only a refusal status counts as refused; a lost answer keeps the minted key.
                if (!response.IsSuccessStatusCode)
                {
                    refused = true;
                    return false;
                }
                policy = await GuardClipboardOperationAsync(() =>
                    response.Content.ReadFromJsonAsync<ClipboardE2ePolicyDto>(cancellationToken));
                return policy is not null;
            },
            () => policy is { ClipboardE2eEnabled: true } answered
                  && answered.KeyVersion >= candidateVersion
                  && TryConfirmAccountKeyCustody(accountId, answered.KeyVersion),
            () => Task.FromResult(false)).ConfigureAwait(false);
        return new AccountKeyRotationAttempt(outcome, minted, refused, policy);
    }

    private Task<HttpResponseMessage> GetPendingAccountKeyGrantsAsync(HttpClient client, string serverUrl, CancellationToken cancellationToken)
        => client.GetAsync(serverUrl + "/me/account-key/pending-grants", cancellationToken);

    private Task<HttpResponseMessage> PutAccountKeyGrantsAsync(
        HttpClient client, string serverUrl, int keyVersion, IReadOnlyList<object> envelopes, CancellationToken cancellationToken)
        => client.PutAsJsonAsync(serverUrl + "/me/account-key-envelopes", new { keyVersion, envelopes }, cancellationToken);
}
