using System.Net.Http.Json;

namespace VellaTor.Launcher.Cross.Services;

public sealed partial class ClipboardSyncService
{
    /// <summary>
    /// The state one E2E readiness preparation carries between its steps: the relay, the account
    /// session as it is loaded, recovered or refreshed, and the device-list request.
    /// </summary>
    private sealed class E2eReadinessScope
    {
        public ClipboardSyncService service = null!;
        public string serverUrl = string.Empty;
        public AgentAuthSessionFile? session;
        public CancellationTokenSource cts = null!;
        public HttpResponseMessage response = null!;

        internal Task<AgentAuthSessionFile?> LoadSessionAsync() => service.ResolveClipboardAccountSessionAsync(serverUrl);

        /// <summary>No usable token: a full session registration.</summary>
        internal Task<bool> RecoverSessionAsync() => service.RegisterClipboardSessionAsync(serverUrl);

        internal Task<bool> RefreshSessionAsync() => service.TryRefreshClipboardAccountTokenAsync(serverUrl);

        internal Task<AgentAuthSessionFile?> ReloadSessionAsync() => service.ResolveClipboardAccountSessionAsync(serverUrl);

        internal string ResolveDeviceId() => service.ResolveSessionDeviceId(session);

        internal Task LoadAccountPrincipalAsync() => service.EnsureAccountUserIdAsync(service._httpClient, serverUrl);

        internal AuthTokenService.AccountSessionPersistRefusal PersistSession() =>
            service.PersistCurrentClipboardAccountSession(session!);

        internal Task<HttpResponseMessage> RequestDevicesAsync() =>
            service._httpClient.GetAsync(serverUrl + "/me/devices", cts.Token);

        internal Task<MeDevicesDto?> ReadDevicesAsync() => response.Content.ReadFromJsonAsync<MeDevicesDto>(cts.Token);
    }
}
