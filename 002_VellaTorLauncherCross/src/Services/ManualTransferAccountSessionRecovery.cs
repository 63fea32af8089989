using System.Net.Http.Headers;
using System.Security.Cryptography;
using VellaTor.Core.Crypto;
using VellaTor.Core.Transfers;
using VellaTor.Launcher.Cross.Diagnostics;

namespace VellaTor.Launcher.Cross.Services;

/// <summary>
/// The account-session side of encrypted manual transfers: the recovery-only device key read, the
/// check that a prepared client still belongs to the resolved session, and the session-bound
/// HTTP client.
/// </summary>
internal static class ManualTransferAccountSessionRecovery
{
    /// <summary>
    /// This device's key pair, or null when the protected store cannot give it right now. A failed
    /// read only yields null: nothing stored (pins, proofs) is changed because of it.
    /// </summary>
    public static DeviceKeyPair? ReadDeviceKey(Func<DeviceKeyPair> read)
    {
        try
        {
            return read();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or CryptographicException
                                       or InvalidOperationException or FormatException)
        {
            DiagLog.Warn("MANUAL-E2E", "device key read for recovery failed: " + ex.GetType().Name);
            return null;
        }
    }

    /// <summary>A payload transport failure, logged by kind only (no ids, no paths).</summary>
    public static void ObservePayloadFailure(Exception error)
        => DiagLog.Warn("MANUAL-E2E", "payload transport failed: " + error.GetType().Name);

    /// <summary>Throws unless the prepared client is current and built for this participant, device and server.</summary>
    public static void RequirePreparedClient(
        ManualTransferE2eClient prepared, Guid participantId, string deviceId, string server, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        prepared.CheckCurrent(ct);
        if (!string.Equals(prepared.Participant, participantId.ToString("D"), StringComparison.OrdinalIgnoreCase)
            || !string.Equals(prepared.DeviceId, deviceId, StringComparison.Ordinal)
            || !string.Equals(prepared.BaseUrl, server.TrimEnd('/'), StringComparison.Ordinal))
            throw new ManualTransferE2eException("manual_e2e_session_changed");
    }

    /// <summary>
    /// A client bound to <paramref name="client"/>'s session: every request re-runs
    /// <paramref name="check"/> against <paramref name="ct"/> and the client's currency, and
    /// carries the bearer and this device's id.
    /// </summary>
    public static HttpClient CreateBoundClient(
        ManualTransferE2eClient client, string? bearer, TimeSpan timeout, Action<CancellationToken> check, CancellationToken ct)
    {
        check(ct);
        client.CheckCurrent(ct);
        var http = TransferProgressDeadlineHandler.CreateGuardedClient(
            new ManualTransferE2eHttpHandler(client, ObservePayloadFailure, _ => check(ct)), timeout);
        // A missing bearer still sends the header, with an empty token.
        http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", bearer ?? "");
        http.DefaultRequestHeaders.Add("X-Device-Id", client.DeviceId);
        return http;
    }

    /// <summary>
    /// One history page under a bearer: none resolved means unauthorized. The page loads under a
    /// token this call owns (cancelled with <paramref name="ct"/>); a 401 renews the bearer once and
    /// loads again, and a second 401 or no renewed bearer is unauthorized. The page's own requests
    /// run on the caller's transport (<paramref name="createClient"/>, <paramref name="send"/>).
    /// </summary>
    public static async Task<ManualHistoryPageResult<TPage>> GetHistoryPageAsync<TState, TPage>(
        Func<Task<string?>> resolveBearer,
        Func<CancellationToken, Task<string?>> renewBearer,
        Func<string, HttpClient> createClient,
        TState state,
        Func<TState, CancellationToken, Task<TPage?>> load,
        Func<Func<HttpRequestMessage>, CancellationToken, Task<HttpResponseMessage>> send,
        Func<TPage, bool> isLastPage,
        CancellationToken ct) where TPage : class
    {
        ct.ThrowIfCancellationRequested();
        if (string.IsNullOrWhiteSpace(await resolveBearer()))
            return new ManualHistoryPageResult<TPage>(false, null);
        using var owned = CancellationTokenSource.CreateLinkedTokenSource(ct);
        for (var attempt = 0; ; attempt++)
        {
            try
            {
                var page = await load(state, owned.Token);
                if (page is not null && !isLastPage(page))
                    DiagLog.Step("MANUAL-E2E", "history page loaded; more pages follow");
                return new ManualHistoryPageResult<TPage>(true, page);
            }
            catch (ManualTransferE2eHttpException error) when (error.Status == System.Net.HttpStatusCode.Unauthorized && attempt == 0)
            {
                if (string.IsNullOrWhiteSpace(await renewBearer(ct)))
                    return new ManualHistoryPageResult<TPage>(false, null);
            }
            catch (ManualTransferE2eHttpException error) when (error.Status == System.Net.HttpStatusCode.Unauthorized)
            {
                return new ManualHistoryPageResult<TPage>(false, null);
            }
        }
    }
}
