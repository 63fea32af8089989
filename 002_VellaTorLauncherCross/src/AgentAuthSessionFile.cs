using System;
using System.Security.Cryptography;
using System.Text.Json;

namespace VellaTor.Launcher.Cross;

/// <summary>
/// Stored identity context of the agent clipboard-sync service: its access
/// and refresh tokens with their expiry times, plus the optional device,
/// owning account and server the session belongs to.
/// </summary>
/// <param name="OwnerUserId">
/// The account that owns this credential, or <c>null</c> when it is not known.
/// </param>
/// <param name="ServerUrl">The server the credential was issued by, or
/// <c>null</c> when it is not recorded.</param>
/// <param name="ServerFolderId">The relay folder a folder session was written for, when recorded.</param>
public sealed record AgentAuthSessionFile(
    string AccessToken,
    DateTimeOffset AccessTokenExpiresAtUtc,
    string RefreshToken,
    DateTimeOffset RefreshTokenExpiresAtUtc,
    string? DeviceId = null,
    string? OwnerUserId = null,
    string? ServerUrl = null,
    string? ServerFolderId = null)
{
    /// <summary>
    /// The folder id and path this session stands for when given <paramref name="folder"/>: the
    /// folder's own when the session names its relay folder (or none), else the named folder with no path.
    /// </summary>
    public (string FolderId, string Path) ResolvesFolder(FolderEntry folder)
        => string.IsNullOrWhiteSpace(ServerFolderId)
           || string.Equals(ServerFolderId.Trim(), folder.ServerFolderId, StringComparison.OrdinalIgnoreCase)
            ? (folder.FolderId, folder.LocalPath)
            : (ServerFolderId.Trim(), string.Empty);
}
