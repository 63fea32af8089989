using VellaTor.Core.Paths;
using VellaTor.Launcher.Cross.Diagnostics;

namespace VellaTor.Launcher.Cross.Services;

// Reads the window makes of the account session for presence, profile currentness and startup.
public sealed partial class AuthTokenService
{
    /// <summary>The live account access token; false when there is none.</summary>
    internal bool TryGetAccessToken(out string? accessToken)
    {
        var token = GetAccountAccessToken();
        accessToken = string.IsNullOrWhiteSpace(token) ? null : token;
        return accessToken is not null;
    }

    /// <summary>The account e-mail of the configured profile, only while its account session is live.</summary>
    internal bool TryGetCurrentVerifiedEmail(out string? email)
    {
        var configured = _settings.Raw?.AccountEmail?.Trim();
        email = !string.IsNullOrEmpty(configured) && HasLiveAccountSession() ? configured : null;
        return email is not null;
    }

    /// <summary>Relay, device and account owner together; any change marks work captured earlier as stale.</summary>
    internal string CurrentProfileKey
        => string.Join('|', ServerUrl, DeviceId,
            ReadAccountSession()?.OwnerUserId?.Trim() ?? _settings.Raw?.UserId?.Trim() ?? string.Empty);

    /// <summary>Drops what UI-thread reads remember about the folder, so the next read probes it afresh.</summary>
    internal void InvalidateUiFolderRead(string folderPath)
    {
        FolderAccessProbe.Invalidate(folderPath);
        _uiFolderReadIssues.TryRemove(FolderPathAccessProbe.NormalizePathKey(folderPath), out _);
    }

    /// <summary>True when the folder's stored session could stand in for the account on that relay.</summary>
    internal bool FolderSessionCouldRestoreAccount(string folderPath, string serverUrl)
    {
        if (string.IsNullOrWhiteSpace(folderPath)) return false;
        var session = ReadAgentAuthSession(folderPath);
        return session is not null
               && !string.IsNullOrWhiteSpace(session.RefreshToken)
               && session.RefreshTokenExpiresAtUtc > DateTimeOffset.UtcNow
               && SessionAllowsRelay(session, serverUrl)
               && IsFolderSessionUsableForAccount(session);
    }

    /// <summary>
    /// Startup read of one folder: the account session of this owner and relay, written for the
    /// folder's agent. No usable account session gives no session; a refused path is reported.
    /// A folder another account holds rejoins unless the relay lists it for this account
    /// (<paramref name="member"/>), as the seed's ownership gate decides; it gets no session.
    /// </summary>
    internal StartupFolderSessionRead PrepareStartupFolderSession(
        FolderEntry folder, string owner, string device, string relay, bool member, Func<bool> current)
    {
        var rejoin = false;
        var account = ReadAccountSession();
        if (account is null
            || string.IsNullOrWhiteSpace(account.RefreshToken)
            || account.RefreshTokenExpiresAtUtc <= DateTimeOffset.UtcNow
            || !string.Equals(account.OwnerUserId?.Trim(), owner?.Trim(), StringComparison.Ordinal)
            || !SessionAllowsRelay(account, relay))
            return new StartupFolderSessionRead(null, null, rejoin);
        if (ProbeFolderSessionAccess(folder.LocalPath, out var note) != FolderSessionPathRefusal.None)
        {
            DiagLog.Step("AUTH", "startup folder session refused by the folder path" + (note is null ? string.Empty : " (" + note + ")"));
            return new StartupFolderSessionRead(account, null, rejoin, PermissionBlocked: true);
        }
        if (!current()) return new StartupFolderSessionRead(account, null, rejoin);
        var folderSession = ReadAgentAuthSession(folder.LocalPath);
        rejoin = FolderSessionOwnership.Decide(folderSession?.OwnerUserId, owner, member) == FolderSessionAction.RejoinRequired;
        if (rejoin) return new StartupFolderSessionRead(account, null, rejoin);
        if (PromoteNewerFolderSession(folderSession, account))
            account = ReadAccountSession() ?? account;
        var written = WriteAgentAuthSession(
            account.AccessToken, account.AccessTokenExpiresAtUtc,
            account.RefreshToken, account.RefreshTokenExpiresAtUtc,
            explicitFolderPath: folder.LocalPath, deviceId: device, ownerUserId: owner,
            persistAsAccountPrincipal: false, serverUrl: relay);
        return new StartupFolderSessionRead(account,
            written ? account with { DeviceId = device, OwnerUserId = owner, ServerUrl = relay } : null,
            rejoin);
    }
}
