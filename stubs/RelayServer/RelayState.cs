// Stand-in for the remote relay server, which is not part of this product: the in-memory store
// (accounts, devices, sessions, folders, file heads, change log, upload sessions) plus a data
// folder holding the uploaded blobs by their SHA-256.
using System.Security.Cryptography;

namespace RelayServer;

public sealed class User
{
    public required string Id { get; init; }
    public string? Email { get; set; }
    public string Name { get; set; } = "";
    public string Tier { get; set; } = "free";
    public DateTimeOffset CreatedAtUtc { get; init; } = DateTimeOffset.UtcNow;
}

public sealed class Device
{
    public required string Id { get; init; }
    public required string UserId { get; set; }
    public string Name { get; set; } = "";
    public string Platform { get; set; } = "";
    public bool IsAgent { get; set; }
    public bool Revoked { get; set; }
    /// <summary>The device's published E2E public key; each new key bumps <see cref="KeyRevision"/>.</summary>
    public string? E2ePublicKey
    {
        get => _e2ePublicKey;
        set { if (value != _e2ePublicKey) { _e2ePublicKey = value; KeyRevision++; } }
    }
    private string? _e2ePublicKey;
    public long KeyRevision { get; private set; }
    public bool ClipboardEnabled { get; set; }
    public bool KeyStoreBlocked { get; set; }
    public DateTimeOffset RegisteredAtUtc { get; init; } = DateTimeOffset.UtcNow;
    public DateTimeOffset LastSeenAtUtc { get; set; } = DateTimeOffset.UtcNow;
    /// <summary>When the set of folders this device syncs last changed.</summary>
    public DateTimeOffset? FoldersChangedAtUtc { get; set; }
}

public sealed record Session(string UserId, string DeviceId, DateTimeOffset ExpiresAtUtc);

public sealed record Member(string UserId, string Role, string InvitedByUserId, DateTimeOffset JoinedAtUtc)
{
    /// <summary>Joined through an invite but not yet accepted by the account.</summary>
    public bool Pending { get; set; }
    /// <summary>"all": every device of the member's account syncs the folder; "selected": only the enabled ones.</summary>
    public string Scope { get; set; } = "selected";
    /// <summary>The invite that offered or opened the membership, while it is pending.</summary>
    public string? SourceInvitationId { get; init; }
}

public sealed record FileEvent(string DeviceId, string DeviceName, string UserId, string RelativePath, string Type, DateTimeOffset AtUtc);

public sealed class Folder
{
    public required string Id { get; init; }
    public required string OwnerUserId { get; init; }
    public string Name { get; set; } = "";
    public DateTimeOffset CreatedAtUtc { get; init; } = DateTimeOffset.UtcNow;
    public bool E2eEnabled { get; set; }
    /// <summary>The device that turned encryption on: it minted the folder key, so it holds it.</summary>
    public string? E2eKeyMintedByDeviceId { get; set; }
    public Dictionary<string, Member> Members { get; } = new(StringComparer.Ordinal);
    public List<FileEvent> Events { get; } = [];
    /// <summary>Current head of each file lineage, by id.</summary>
    public Dictionary<string, FileRecord> Files { get; } = new(StringComparer.Ordinal);
    public HashSet<(string Old, string New)> RenameHints { get; } = [];
    /// <summary>The change-feed position when the owner last reset the folder; older rows no longer count.</summary>
    public long ResetAtCursor { get; set; }
}

/// <summary>The relay's file record, in the shape the agent reads (its ServerFileRecord).</summary>
public sealed record FileRecord(
    string Id, string RelativePath, string OriginalFileName, string StoredFileName, long Size, string ContentHash,
    int Version, DateTimeOffset UploadedAtUtc, bool IsDeleted, string? RenamedToRelativePath, int Operation,
    string? UploadOperationId, long? LogicalSizeBytes, string? LogicalContentHash, long? WireSizeBytes,
    string? WireContentHash, string FolderId, string? UploadedBy, string? UploadedByScope, string? ActedBy, string? ActedByScope);

/// <summary>A launcher funnel step as posted to <c>/funnel</c>.</summary>
public sealed record FunnelStep(string? E, string? Os, string? Src, string? App, string? T,
    [property: System.Text.Json.Serialization.JsonPropertyName("device_id")] string? DeviceId, DateTimeOffset? AtUtc = null);

/// <summary>A change-log row: a record as it was published, with its feed cursor.</summary>
public sealed record Change(long Cursor, FileRecord Record);

public sealed class UploadSession
{
    public required string SessionId { get; init; }
    public required string FolderId { get; init; }
    public required string UserId { get; init; }
    public required string DeviceId { get; init; }
    public required string OperationId { get; init; }
    public required string RelativePath { get; init; }
    public required string OriginalFileName { get; init; }
    public required string ContentHash { get; init; }
    public long SizeBytes { get; init; }
    public long ChunkSizeBytes { get; init; }
    public int TotalChunks { get; init; }
    public string TransferType { get; init; } = "full";
    /// <summary>A delta session's base: the blob its chunks (a FastRsync delta) are applied to.</summary>
    public string? BaseBlobHash { get; init; }
    public string? LogicalContentHash { get; init; }
    public long? LogicalSizeBytes { get; init; }
    public int? BaseVersion { get; set; }
    public SortedSet<int> UploadedChunkIndexes { get; } = [];
    public string State { get; set; } = "open";
    public string? CommittedFilePath { get; set; }
    public string? CommittedFileId { get; set; }
    public DateTimeOffset UpdatedAtUtc { get; set; } = DateTimeOffset.UtcNow;
}

/// <summary>A sign-in code and link; a device link (minted by a signed-in device) names its account.</summary>
public sealed record EmailCode(string Email, string Code, string AuthId, string Secret, DateTimeOffset ExpiresAtUtc, string? UserId = null);

/// <summary>
/// The whole relay state behind one lock. Blobs live under <c>DataDir/blobs</c>, upload-session
/// chunks under <c>DataDir/sessions/{id}</c>.
/// </summary>
public sealed class RelayState
{
    public static readonly TimeSpan AccessLifetime = TimeSpan.FromHours(1);
    public static readonly TimeSpan RefreshLifetime = TimeSpan.FromDays(30);
    /// <summary>The only plan this stand-in knows: free, unpaid; nothing changes it.</summary>
    public const long DefaultFreeRelayBytes = 10L * 1024 * 1024 * 1024;
    /// <summary>The free plan's relay allowance (<c>--FreeRelayBytes</c> lowers it, so a run can reach it).</summary>
    public long FreeRelayBytes { get; init; } = DefaultFreeRelayBytes;
    /// <summary>How long an access token is honoured (<c>--AccessTokenSeconds</c> shortens it below its stated hour,
    /// as a relay that drops sessions early does, so a running client meets a refused access token).</summary>
    public TimeSpan AccessTokenHonoured { get; init; } = AccessLifetime;
    public const long MaxUploadBytes = 2L * 1024 * 1024 * 1024;
    public const int FreeDevices = 3;
    public const int FreeShareLinks = 3;
    public const int FreeRetentionHours = 72;
    /// <summary>The longest a share link may live: seven days, the longest expiry the launcher offers.</summary>
    public const int ShareLinkMaxHours = 168;

    public object Gate { get; } = new();
    public string DataDir { get; }
    /// <summary>Bootstrap token for <c>X-Api-Token</c> calls; empty accepts any (dev relay).</summary>
    public string ApiToken { get; }
    public Dictionary<string, User> Users { get; } = new(StringComparer.Ordinal);
    public Dictionary<string, Device> Devices { get; } = new(StringComparer.Ordinal);
    public Dictionary<string, Session> AccessTokens { get; } = new(StringComparer.Ordinal);
    public Dictionary<string, Session> RefreshTokens { get; } = new(StringComparer.Ordinal);
    public Dictionary<string, EmailCode> EmailCodes { get; } = new(StringComparer.OrdinalIgnoreCase);
    public Dictionary<string, Folder> Folders { get; } = new(StringComparer.Ordinal);
    public List<Change> Changes { get; } = [];
    /// <summary>Versions each device acknowledged having downloaded, by (device, file id).</summary>
    public Dictionary<(string DeviceId, string FileId), int> Acks { get; } = [];
    /// <summary>Last change-feed cursor each device acknowledged, by (device, folder).</summary>
    public Dictionary<(string DeviceId, string FolderId), long> Cursors { get; } = [];
    public Dictionary<string, UploadSession> UploadSessions { get; } = new(StringComparer.Ordinal);
    /// <summary>Whether a device syncs a folder, by (folder, device).</summary>
    public Dictionary<(string FolderId, string DeviceId), bool> Subscriptions { get; } = [];
    public Dictionary<string, ContactBook> ContactBooks { get; } = new(StringComparer.Ordinal);
    public Dictionary<string, Invite> Invites { get; } = new(StringComparer.Ordinal);
    public Dictionary<string, JoinRequest> JoinRequestsById { get; } = new(StringComparer.Ordinal);
    public Dictionary<string, BrowseJob> Jobs { get; } = new(StringComparer.Ordinal);
    public Dictionary<string, AgentCommand> Commands { get; } = new(StringComparer.Ordinal);
    /// <summary>Devices that announced remote browsing off (until their agent polls again).</summary>
    public HashSet<string> BrowseOff { get; } = new(StringComparer.Ordinal);
    public Dictionary<(string Scope, string DeviceId), Envelope> Envelopes { get; } = [];
    /// <summary>Recipients that asked for a fresh envelope (until one is stored).</summary>
    public HashSet<(string Scope, string DeviceId)> Rearmed { get; } = [];
    public List<FunnelStep> FunnelSteps { get; } = [];
    public Dictionary<string, ShareLink> ShareLinks { get; } = new(StringComparer.Ordinal);
    /// <summary>Own-device manual transfer batches, by id.</summary>
    public Dictionary<string, TransferBatch> Batches { get; } = new(StringComparer.Ordinal);
    /// <summary>Contact batches (ContactBatchRoutes), which the sent list also names by transfer id.</summary>
    public Dictionary<string, ContactBatch> ContactBatches { get; } = new(StringComparer.Ordinal);
    public List<ClipboardEvent> ClipboardEvents { get; } = [];
    public Dictionary<string, ClipboardPolicy> ClipboardPolicies { get; } = new(StringComparer.Ordinal);
    /// <summary>What each device did with a clipboard event ("applied" or "skipped:reason").</summary>
    public Dictionary<(long EventId, string DeviceId), string> ClipboardReceipts { get; } = [];
    private TaskCompletionSource _changed = new(TaskCreationOptions.RunContinuationsAsynchronously);

    public RelayState(string dataDir, string apiToken)
    {
        DataDir = dataDir;
        ApiToken = apiToken;
        Directory.CreateDirectory(Path.Combine(dataDir, "blobs"));
        Directory.CreateDirectory(Path.Combine(dataDir, "sessions"));
    }

    public static string NewId() => Guid.NewGuid().ToString("N");
    /// <summary>A new account's user id: a GUID ("D"), the form the launcher reads as the account's participant id.</summary>
    public static string NewUserId() => Guid.NewGuid().ToString("D");
    public static string NewSecret() => Convert.ToBase64String(RandomNumberGenerator.GetBytes(32)).TrimEnd('=').Replace('+', '-').Replace('/', '_');
    public string BlobPath(string hash) => Path.Combine(DataDir, "blobs", hash.ToLowerInvariant());
    public string SessionDir(string sessionId) => Path.Combine(DataDir, "sessions", sessionId);

    /// <summary>Issues a fresh access/refresh pair for the device (caller holds the lock).</summary>
    public (string Access, DateTimeOffset AccessExp, string Refresh, DateTimeOffset RefreshExp) IssueTokens(string userId, string deviceId)
    {
        var now = DateTimeOffset.UtcNow;
        var access = "at_" + NewSecret();
        var refresh = "rt_" + NewSecret();
        AccessTokens[access] = new Session(userId, deviceId, now + (AccessTokenHonoured < AccessLifetime ? AccessTokenHonoured : AccessLifetime));
        RefreshTokens[refresh] = new Session(userId, deviceId, now + RefreshLifetime);
        return (access, now + AccessLifetime, refresh, now + RefreshLifetime);
    }

    /// <summary>Drops every token of a device (re-bind to another account, or a revoked device signing in again).</summary>
    public void DropTokens(string deviceId)
    {
        foreach (var key in AccessTokens.Where(p => p.Value.DeviceId == deviceId).Select(p => p.Key).ToList()) AccessTokens.Remove(key);
        foreach (var key in RefreshTokens.Where(p => p.Value.DeviceId == deviceId).Select(p => p.Key).ToList()) RefreshTokens.Remove(key);
    }

    public User EnsureUser(string id, string? email = null)
    {
        if (!Users.TryGetValue(id, out var user))
            Users[id] = user = new User { Id = id, Email = email, Name = email?.Split('@')[0] ?? "" };
        return user;
    }

    public Device UpsertDevice(string id, string userId, string? name, string? platform, bool isAgent)
    {
        if (!Devices.TryGetValue(id, out var device))
            Devices[id] = device = new Device { Id = id, UserId = userId };
        if (device.UserId != userId || device.Revoked) { DropTokens(id); device.UserId = userId; }
        device.Name = string.IsNullOrWhiteSpace(name) ? (device.Name.Length > 0 ? device.Name : id) : name.Trim();
        device.Platform = platform ?? device.Platform;
        device.IsAgent |= isAgent;
        device.Revoked = false;
        device.LastSeenAtUtc = DateTimeOffset.UtcNow;
        return device;
    }

    public Folder CreateFolder(string id, string ownerUserId, string name)
    {
        var folder = new Folder { Id = id, OwnerUserId = ownerUserId, Name = name };
        folder.Members[ownerUserId] = new Member(ownerUserId, "owner", ownerUserId, folder.CreatedAtUtc);
        Folders[id] = folder;
        return folder;
    }

    /// <summary>Sets a new head for a lineage and appends the change (caller holds the lock).</summary>
    public FileRecord Publish(Folder folder, FileRecord head, FileRecord? change = null)
    {
        // A live head retires other lineages' tombstones at its path, so each path lists once.
        if (!head.IsDeleted)
            foreach (var stale in folder.Files.Values.Where(f => f.IsDeleted && f.Id != head.Id && f.RelativePath == head.RelativePath).ToList())
                folder.Files.Remove(stale.Id);
        folder.Files[head.Id] = head;
        Changes.Add(new Change(Changes.Count + 1, change ?? head));
        SignalChange();
        return head;
    }

    /// <summary>Wakes every long poll waiting on <see cref="NextChange"/> (caller holds the lock).</summary>
    public void SignalChange()
    {
        var previous = _changed;
        _changed = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        previous.TrySetResult();
    }

    /// <summary>The folder's newest change-feed position since its last reset (0: none).</summary>
    public long LatestCursor(string folderId) =>
        Changes.LastOrDefault(c => c.Record.FolderId == folderId && c.Cursor > (Folders.GetValueOrDefault(folderId)?.ResetAtCursor ?? 0))?.Cursor ?? 0;

    /// <summary>Completes at the next published file change or clipboard event.</summary>
    public Task NextChange() { lock (Gate) return _changed.Task; }

    public FileRecord? HeadAt(Folder folder, string relativePath) =>
        folder.Files.Values.FirstOrDefault(f => !f.IsDeleted && string.Equals(f.RelativePath, relativePath, StringComparison.Ordinal))
        ?? folder.Files.Values.FirstOrDefault(f => string.Equals(f.RelativePath, relativePath, StringComparison.Ordinal));

    /// <summary>Bytes the user keeps on the relay: live heads they uploaded.</summary>
    public long StagedBytes(string userId) =>
        Folders.Values.SelectMany(f => f.Files.Values).Where(f => !f.IsDeleted && f.ActedBy == userId).Sum(f => f.Size);

    /// <summary>Bytes of the user's share links that are still live.</summary>
    public long ShareLinkBytes(string userId) => ActiveShareLinks(userId).Sum(l => l.SizeBytes);

    public IEnumerable<ShareLink> ActiveShareLinks(string userId) =>
        ShareLinks.Values.Where(l => l.OwnerUserId == userId && l.RevokedAtUtc is null && l.ExpiresAtUtc > DateTimeOffset.UtcNow);

    /// <summary>Whether the device syncs the folder: its account keeps the folder on every device, or this one is switched on.</summary>
    public bool Syncs(Folder folder, Device device) =>
        !device.Revoked && folder.Members.TryGetValue(device.UserId, out var m)
        && (m.Scope == "all" || Subscriptions.GetValueOrDefault((folder.Id, device.Id)));
}
