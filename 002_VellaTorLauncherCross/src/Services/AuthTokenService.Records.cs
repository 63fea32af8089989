using System.Diagnostics;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text.Json;
using VellaTor.Core;
using VellaTor.Core.Paths;
using Process = System.Diagnostics.Process;

namespace VellaTor.Launcher.Cross.Services;

/// <summary>
/// Authentica el device contra VellaTor.Relay y mantiene access token vigente en background.
/// Sirve tanto el TunnelService (desktop) como el AgentStartupService (CLI); ninguno vuelve a parsear
/// el account.json por su cuenta. Secretos del device (account.json, access_token) viven bajo
/// AgentConfigDirectory (%APPDATA%/VellaTor/), separados del estado per-folder; el framework cliente
/// (server.pid, state.env, control tokens, agent.env) se resuelve por carpeta con
/// ClientRuntimeFiles.TryResolveCreatedFile (ver CreateClientFrameworkFiles).
/// </summary>
public sealed partial class AuthTokenService
{
    internal readonly partial record struct AccountAccessTokenAttempt : IEquatable<AccountAccessTokenAttempt>
    {
        public void Deconstruct(out string? AccessToken, out InviteFailureReason? Failure)
        {
            AccessToken = this.AccessToken;
            Failure = this.Failure;
        }
    }

    // Relay /api/agent/auth/refresh distinctions. Keep this cross-platform/client-facing so executable
    // self-update does not depend on store.desktop's legacy refresh surface.
    internal sealed record RelayRefreshRefusal(string? ReasonCode)
    {
        /// <summary>
        /// Only the exact ordinal code "device_revoked" counts; a null reason code or any other
        /// code is treated as not revoked.
        /// </summary>
        public bool DeviceRevoked => string.Equals(ReasonCode, "device_revoked", StringComparison.Ordinal);
    }

    private sealed record StartupFolderPrecheck(
        FolderSessionPathRefusal Refusal,
        string PreReadOwner,
        RootSpawnDecision RootDecision,
        bool CreateDenied);

    // `Unreadable` separates "needs refresh" from "device is signed out"; IoFailure catches denied
    // reads that stay anchored and therefore must not block the valid-startup latch.
    private sealed record StoreRead<T>(StoreReadState State, T? Value, bool IoFailure = false)
        where T : class;

    private sealed record AccountStoreSnapshot(
        StoreRead<AgentAuthSessionFile> Session,
        StoreRead<string> OwnerAnchor)
    {
        /// <summary>
        /// A session whose non-blank OwnerUserId differs from the owner anchor counts as
        /// unreadable, just like a failed read. A blank owner or a missing anchor skips the
        /// comparison. The comparison is ordinal, so owner ids that differ only in case count as a
        /// mismatch.
        /// </summary>
        public bool Unreadable =>
            Session.State == StoreReadState.Unreadable
            || OwnerAnchor.State == StoreReadState.Unreadable
            || (
                NullIfBlank(Session.Value?.OwnerUserId) is string owner
                && OwnerAnchor.Value is string anchor
                && !string.Equals(owner, anchor, StringComparison.Ordinal)
            );

        /// <summary>
        /// True if either read hit an IO failure.
        /// </summary>
        public bool IoFailure => Session.IoFailure || OwnerAnchor.IoFailure;

        /// <summary>
        /// A session value that is present is still withheld whenever Unreadable is true, so
        /// callers never use a session that belongs to a different owner.
        /// </summary>
        public AgentAuthSessionFile? UsableSession => Unreadable ? null : Session.Value;

        /// <summary>
        /// A folder session may stand in for the account only while the store is readable, the
        /// session fits the stored account and its owner agrees with the owner anchor.
        /// </summary>
        public bool TryMatchSession(string folderPath, AgentAuthSessionFile session, string? apiServerUrl,
            [System.Diagnostics.CodeAnalysis.NotNullWhen(true)] out AccountSessionCandidate? candidate)
        {
            candidate = null;
            if (Unreadable || !IsCandidateCompatibleWithAccount(session, UsableSession))
                return false;
            if (NullIfBlank(session.OwnerUserId) is string owner && OwnerAnchor.Value is string anchor
                && !string.Equals(owner, anchor, StringComparison.Ordinal))
                return false;
            candidate = new AccountSessionCandidate(folderPath, session);
            return true;
        }
    }

    internal sealed record AccountSessionCandidate(string FolderPath, AgentAuthSessionFile Session);

    private readonly record struct RefreshContext(
        CancellationToken CancellationToken,
        Func<Func<bool>, bool> MutationGuard);

    // Snapshot config off the UI thread; refresh inputs never change during one attempt.
    private readonly record struct RefreshRequestContext(string ServerUrl, string DeviceId, string UserId);

    internal sealed record PendingFolderSessionRemoval(
        string Path, FolderSessionRemovalKind Kind, DateTimeOffset RequestedUtc);
}
