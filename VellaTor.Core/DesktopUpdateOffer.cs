namespace VellaTor.Core;

/// <summary>
/// Answer of the relay's (or the public site's) <c>/update/check</c>. Fields the relay leaves out
/// stay at their defaults, so a bare answer offers nothing.
/// </summary>
public sealed class UpdateCheckPayload
{
    public bool UpdateAvailable { get; init; }
    public bool Mandatory { get; init; }
    public string? LatestVersion { get; init; }
    public string? DownloadUrl { get; init; }
    /// <summary>The installer file itself, where DownloadUrl is a page.</summary>
    public string? ArtifactUrl { get; init; }
    /// <summary>A page for recovering by hand; never an installer download.</summary>
    public string? RecoveryUrl { get; init; }
    public string? ReleaseNotes { get; init; }
    public string? PlatformRid { get; init; }
    public string? InstallKind { get; init; }
    public bool MicrosoftStoreAvailable { get; init; }
    public string? MicrosoftStoreVersion { get; init; }
    public string? MicrosoftStoreUrl { get; init; }
    public bool MicrosoftStorePreferred { get; init; }
}

/// <summary>
/// The desktop update selected for this copy: the relay's answer read against the platform,
/// version and install kind this copy asked with. It can be installed in place only when it is
/// for this copy's platform and install kind, is newer than the running version, is not a Store
/// offer, and names a download.
/// </summary>
public sealed class DesktopUpdateOffer
{
    private static readonly Dictionary<string, string[]> InstallKindsByPlatform = new(StringComparer.OrdinalIgnoreCase)
    {
        ["osx-arm64"] = ["mac-dmg"],
        ["osx-x64"] = ["mac-dmg"],
        ["win-x64"] = ["windows-inno", "windows-store"],
        ["linux-x64"] = ["linux-deb", "linux-portable"],
        ["linux-arm64"] = ["linux-deb", "linux-portable"],
    };

    public bool UpdateAvailable { get; private init; }
    public bool Mandatory { get; private init; }
    public string TargetVersion { get; private init; } = string.Empty;
    public string PlatformRid { get; private init; } = string.Empty;
    public string InstallKind { get; private init; } = string.Empty;
    public string DownloadUrl { get; private init; } = string.Empty;
    public string? ArtifactUrl { get; private init; }
    public string? RecoveryUrl { get; private init; }
    public bool IsStoreOffer => string.Equals(InstallKind, "windows-store", StringComparison.OrdinalIgnoreCase);
    public bool CanInstall { get; private init; }

    /// <summary>A platform and install kind pair this product ships.</summary>
    public static bool IsSupportedSelection(string? platformRid, string? installKind)
        => platformRid is not null && installKind is not null
           && InstallKindsByPlatform.TryGetValue(platformRid, out var kinds)
           && kinds.Contains(installKind, StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// The payload's own platform and install kind win when it names them; otherwise the ones
    /// asked with are assumed.
    /// </summary>
    public static DesktopUpdateOffer FromPayload(UpdateCheckPayload payload, string platformRid, string currentVersion, string installKind)
    {
        var platform = string.IsNullOrWhiteSpace(payload.PlatformRid) ? platformRid : payload.PlatformRid.Trim();
        var kind = string.IsNullOrWhiteSpace(payload.InstallKind) ? installKind : payload.InstallKind.Trim();
        var target = payload.LatestVersion?.Trim() ?? string.Empty;
        var download = payload.DownloadUrl?.Trim() ?? string.Empty;
        var forThisCopy = string.Equals(platform, platformRid, StringComparison.OrdinalIgnoreCase)
                          && string.Equals(kind, installKind, StringComparison.OrdinalIgnoreCase);
        var newer = Version.TryParse(target.Split('-', '+')[0], out var targetVersion)
                    && Version.TryParse(currentVersion, out var running)
                    && targetVersion > running;
        var isStore = string.Equals(kind, "windows-store", StringComparison.OrdinalIgnoreCase);
        return new DesktopUpdateOffer
        {
            UpdateAvailable = payload.UpdateAvailable,
            Mandatory = payload.Mandatory,
            TargetVersion = target,
            PlatformRid = platform,
            InstallKind = kind,
            DownloadUrl = download,
            ArtifactUrl = payload.ArtifactUrl?.Trim(),
            RecoveryUrl = payload.RecoveryUrl?.Trim(),
            CanInstall = payload.UpdateAvailable && forThisCopy && newer && !isStore
                         && IsSupportedSelection(platform, kind)
                         && (download.Length > 0 || !string.IsNullOrWhiteSpace(payload.ArtifactUrl)),
        };
    }
}
