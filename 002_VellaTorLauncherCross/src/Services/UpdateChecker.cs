using System;
using System.ComponentModel;
using System.IO;
using System.Net.Http;
using System.Net.Http.Json;
using System.Reflection;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using VellaTor.Core;
using VellaTor.Core.Diagnostics;

namespace VellaTor.Launcher.Cross.Services
{
    /// <summary>
    /// Polls the relay for client version updates after startup and then every
    /// interval (default 4 hours). Raises property change notifications so the
    /// UI can show a notice.
    /// </summary>
    public sealed class UpdateChecker : INotifyPropertyChanged, IDisposable
    {
        private static readonly Version CurrentVersion =
            Assembly.GetExecutingAssembly().GetName().Version ?? new Version(0, 0, 0);

        private readonly string _serverUrl;
        private readonly ClientBlockState _blockState;
        private readonly TimeSpan _checkInterval;
        private readonly bool _enabled;
        private readonly CancellationTokenSource _cts = new();
        private bool _updateAvailable;
        private bool _directUpdateAvailable;
        private bool _mandatory;
        private string _latestVersion = string.Empty;
        private string _downloadUrl = string.Empty;
        private string _releasePageUrl = string.Empty;
        private string _releaseNotes = string.Empty;
        private bool _microsoftStoreAvailable;
        private string _microsoftStoreVersion = string.Empty;
        private string _microsoftStoreUrl = string.Empty;
        private bool _microsoftStorePreferred;
        private DesktopUpdateOffer? _offer;

        private readonly VersionSkewTelemetryGate _versionSkewReport = new(null, null);

        /// <summary>
        /// The loop wakes this often to recheck a block, even though update checks are hours apart.
        /// </summary>
        private static readonly TimeSpan BlockCheckInterval = TimeSpan.FromSeconds(30);
        /// <summary>
        /// One shared client for public release lookups. Redirects are not followed, so a 3xx is
        /// not a success and the lookup fails. The 3 s timeout surfaces as an
        /// OperationCanceledException, which the caller catches and treats as "no release page".
        /// </summary>
        private static readonly HttpClient PublicReleaseClient = new(new HttpClientHandler
        {
            AllowAutoRedirect = false,
        })
        {
            Timeout = TimeSpan.FromSeconds(3),
        };

        public event PropertyChangedEventHandler? PropertyChanged;

        public bool UpdateAvailable
        {
            get => _updateAvailable;
            // Every setter raises PropertyChanged only on a real change. Strings compare
            // ordinally.
            private set
            {
                if (_updateAvailable == value) return;
                _updateAvailable = value;
                Notify(nameof(UpdateAvailable));
            }
        }

        public bool DirectUpdateAvailable
        {
            get => _directUpdateAvailable;
            private set
            {
                if (_directUpdateAvailable == value) return;
                _directUpdateAvailable = value;
                Notify(nameof(DirectUpdateAvailable));
            }
        }

        public string LatestVersion
        {
            get => _latestVersion;
            private set
            {
                if (string.Equals(_latestVersion, value, StringComparison.Ordinal)) return;
                _latestVersion = value;
                Notify(nameof(LatestVersion));
            }
        }

        /// <summary>The download selected for the local platform and install kind.</summary>
        public string DownloadUrl
        {
            get => _downloadUrl;
            private set
            {
                if (string.Equals(_downloadUrl, value, StringComparison.Ordinal)) return;
                _downloadUrl = value;
                Notify(nameof(DownloadUrl));
            }
        }

        /// <summary>
        /// Corresponding stable public release page, or empty when unavailable.
        /// </summary>
        public string ReleasePageUrl
        {
            get => _releasePageUrl;
            private set
            {
                if (string.Equals(_releasePageUrl, value, StringComparison.Ordinal)) return;
                _releasePageUrl = value;
                Notify(nameof(ReleasePageUrl));
            }
        }

        public string UpdatePageUrl =>
            UpdateDownloadUrlResolver.ForUpdateButton(ReleasePageUrl, DownloadUrl);

        public bool Mandatory
        {
            get => _mandatory;
            private set
            {
                if (_mandatory == value) return;
                _mandatory = value;
                Notify(nameof(Mandatory));
            }
        }

        /// <summary>
        /// Release body for this platform and install kind. When the relay sends
        /// none it stays empty, which the dialog treats as "nothing to show".
        /// </summary>
        public string ReleaseNotes
        {
            get => _releaseNotes;
            private set
            {
                if (string.Equals(_releaseNotes, value, StringComparison.Ordinal)) return;
                _releaseNotes = value;
                Notify(nameof(ReleaseNotes));
            }
        }

        /// <summary>True when the relay offers a Microsoft Store update the store policy accepts.</summary>
        public bool MicrosoftStoreAvailable
        {
            get => _microsoftStoreAvailable;
            private set
            {
                if (_microsoftStoreAvailable == value) return;
                _microsoftStoreAvailable = value;
                Notify(nameof(MicrosoftStoreAvailable));
            }
        }

        public string MicrosoftStoreVersion
        {
            get => _microsoftStoreVersion;
            private set
            {
                if (string.Equals(_microsoftStoreVersion, value, StringComparison.Ordinal)) return;
                _microsoftStoreVersion = value;
                Notify(nameof(MicrosoftStoreVersion));
            }
        }

        /// <summary>Store URL advertised by the update check.</summary>
        public string MicrosoftStoreUrl
        {
            get => _microsoftStoreUrl;
            private set
            {
                if (string.Equals(_microsoftStoreUrl, value, StringComparison.Ordinal)) return;
                _microsoftStoreUrl = value;
                Notify(nameof(MicrosoftStoreUrl));
            }
        }

        public bool MicrosoftStorePreferred
        {
            get => _microsoftStorePreferred;
            private set
            {
                if (_microsoftStorePreferred == value) return;
                _microsoftStorePreferred = value;
                Notify(nameof(MicrosoftStorePreferred));
            }
        }

        /// <summary>Canonical Desktop update selection from /update/check.</summary>
        public DesktopUpdateOffer? Offer
        {
            get => _offer;
            private set
            {
                // Compared by reference, so assigning a new instance always notifies, even with
                // equal content. InstallableUpdateAvailable is derived from Offer, so it is
                // notified with it.
                if (ReferenceEquals(_offer, value)) return;
                _offer = value;
                Notify(nameof(Offer));
                Notify(nameof(InstallableUpdateAvailable));
            }
        }

        /// <summary>
        /// True only when the current offer can be installed.
        /// </summary>
        public bool InstallableUpdateAvailable => Offer?.CanInstall == true;

        public UpdateChecker(string serverUrl)
            : this(serverUrl, ClientBlockState.Instance)
        {
        }

        internal UpdateChecker(string serverUrl, ClientBlockState blockState)
        {
            _serverUrl = RelayEndpointResolver.ResolveApiBaseUrl(serverUrl.TrimEnd('/'));
            _blockState = blockState;
            var hours = 4;
            var intervalEnv = Environment.GetEnvironmentVariable("VELLATOR_UPDATE_CHECK_INTERVAL_HOURS");
            // An unset, unparseable, zero or negative value keeps the 4-hour default.
            if (!string.IsNullOrWhiteSpace(intervalEnv) &&
                double.TryParse(intervalEnv, out var parsedHours) &&
                parsedHours > 0)
            {
                // Fractional hours round up to whole hours: 0.25 gives 1 hour and 2.5 gives 3.
                hours = (int)Math.Ceiling(parsedHours);
            }
            _checkInterval = TimeSpan.FromHours(hours);
            var enabledEnv = Environment.GetEnvironmentVariable("VELLATOR_UPDATE_CHECK_ENABLED");
            // Store-managed copies never poll. Only the exact text "false", in any case, disables
            // polling; any other value leaves it on.
            _enabled = !LauncherRuntimeOptions.UsesStoreManagedUpdates &&
                       !string.Equals(enabledEnv, "false", StringComparison.OrdinalIgnoreCase);
        }

        public void Start(bool relayChanged = false)
        {
            // Each call starts its own loop on the shared token. Dispose cancels all of them.
            _ = RunLoopAsync(relayChanged, _cts.Token);
        }

        private async Task RunLoopAsync(bool relayChanged, CancellationToken token)
        {
            // A relay change skips the 15 s startup delay so the new relay is checked at once.
            if (!relayChanged)
            {
                try { await Task.Delay(TimeSpan.FromSeconds(15), token); }
                catch (OperationCanceledException) { return; }
            }
            var nextUpdateCheck = DateTimeOffset.UtcNow;
            while (!token.IsCancellationRequested)
            {
                var blockConfirmed = _blockState.IsBlocked;
                if (blockConfirmed)
                {
                    blockConfirmed = await ClientVersionGuardHandler.RevalidateBlockAsync(
                        _serverUrl,
                        _blockState,
                        token);
                }

                // While a block is confirmed, Mandatory is cleared and the next check is due now.
                // With polling enabled, the update check then repeats on every 30 s pass until the
                // block lifts.
                if (blockConfirmed)
                {
                    Mandatory = false;
                    nextUpdateCheck = DateTimeOffset.UtcNow;
                }

                // Check on startup, again whenever the user changes relay, and
                // every interval while the app stays open.
                var shouldCheckUpdate = relayChanged ||
                    (_enabled && DateTimeOffset.UtcNow >= nextUpdateCheck);
                // relayChanged forces this pass even when polling is disabled. CheckForUpdateAsync
                // then fetches nothing and keeps the previous values.
                if (shouldCheckUpdate && !token.IsCancellationRequested)
                {
                    await CheckForUpdateAsync();
                    await CheckServerVersionSkewAsync();
                    // Only the first pass after a relay change is forced.
                    relayChanged = false;
                    nextUpdateCheck = DateTimeOffset.UtcNow + _checkInterval;
                }
                try { await Task.Delay(BlockCheckInterval, token); }
                catch (OperationCanceledException) { break; }
            }
        }

        public async Task CheckForUpdateAsync()
        {
            try
            {
                var platform = GetPlatformRid();
                var currentVersionStr = CurrentVersion.ToString(3);
                var installKind = GetInstallKind();
                var cancellation = _cts.Token;
                UpdateCheckPayload? payload = null;
                Uri? relay = null;
                if (_enabled)
                {
                    (payload, relay) = await TryGetJsonFromCandidatesAsync<UpdateCheckPayload>(baseUrl =>
                        $"{baseUrl}/update/check?platform={Uri.EscapeDataString(platform)}&version={Uri.EscapeDataString(currentVersionStr)}&installKind={Uri.EscapeDataString(installKind)}",
                        cancellation);
                }
                if (cancellation.IsCancellationRequested) return;
                // A mandatory offer needs the relay origin, because both the compatibility read
                // and the block record are tied to it.
                var mandatoryOffer = payload is { Mandatory: true, UpdateAvailable: true } && relay is not null;
                // null means the compatibility read gave no answer.
                bool? mandatoryCompatible = null;
                if (mandatoryOffer)
                {
                    mandatoryCompatible = await ClientVersionGuardHandler.ReadCompatibilityAsync(
                        relay!,
                        cancellation);
                }
                // No payload, from polling being disabled or every candidate failing, leaves all
                // properties as the last successful check set them.
                if (payload is null || cancellation.IsCancellationRequested) return;
                var offer = DesktopUpdateOffer.FromPayload(
                    payload,
                    platform,
                    currentVersionStr,
                    installKind);
                var downloadUrl = UpdateDownloadUrlResolver.ForOfferDownload(offer);
                Offer = offer;
                // If compatibility is unknown for a mandatory offer, Mandatory keeps its previous
                // value rather than flipping. A non-mandatory offer always clears it.
                if (!mandatoryOffer || mandatoryCompatible.HasValue)
                {
                    Mandatory = mandatoryOffer &&
                        mandatoryCompatible == false;
                }
                // An incompatible mandatory offer is recorded as a block for that relay, so the
                // loop revalidates it on its next pass.
                if (mandatoryOffer && mandatoryCompatible == false)
                {
                    _blockState.MarkBlocked(
                        payload.LatestVersion,
                        downloadUrl,
                        string.Empty,
                        false,
                        relay);
                }
                // The release page is awaited before any property below is published. The
                // cancellation check after it keeps a disposed checker from raising notifications.
                var releasePage = await ResolveReleasePageAsync(offer, cancellation);
                if (cancellation.IsCancellationRequested) return;
                LatestVersion = payload.LatestVersion ?? string.Empty;
                DownloadUrl = downloadUrl;
                ReleasePageUrl = releasePage;
                ReleaseNotes = payload.ReleaseNotes ?? string.Empty;
                var storeDecision = WindowsStoreUpdatePolicy.Evaluate(
                    platform,
                    currentVersionStr,
                    LatestVersion,
                    payload.MicrosoftStoreVersion);
                // The Store path needs both the relay's flag and the policy's acceptance. Its
                // version and URL are cleared otherwise so stale values do not linger.
                MicrosoftStoreAvailable = payload.MicrosoftStoreAvailable && storeDecision.OfferStore;
                MicrosoftStoreVersion = MicrosoftStoreAvailable
                    ? storeDecision.StoreVersion ?? string.Empty
                    : string.Empty;
                MicrosoftStoreUrl = MicrosoftStoreAvailable
                    ? payload.MicrosoftStoreUrl ?? string.Empty
                    : string.Empty;
                // The Store is preferred only if the relay prefers it, and then only when no
                // direct update exists or the policy prefers the Store.
                MicrosoftStorePreferred =
                    MicrosoftStoreAvailable &&
                    payload.MicrosoftStorePreferred &&
                    (!payload.UpdateAvailable || storeDecision.PreferStore);
                DirectUpdateAvailable = payload.UpdateAvailable;
                // Either a direct or a Store update counts as available.
                UpdateAvailable = DirectUpdateAvailable || MicrosoftStoreAvailable;
            }
            catch
            {
                /* ignore — don't disrupt the user */
            }
        }

        private static async Task<string> ResolveReleasePageAsync(
            DesktopUpdateOffer offer,
            CancellationToken cancellation)
        {
            // Resolve an exact public-download URL to the owning release.
            // Unmatched versions, other origins and failures leave the
            // UpdatePageUrl fallback in charge.
            var publicCheckUrl = UpdateDownloadUrlResolver.PublicReleaseCheckUrl(offer);
            // null means the offer is not an optional, supported, non-store download on the public
            // site.
            if (publicCheckUrl is null) return string.Empty;
            try
            {
                var release = await PublicReleaseClient.GetFromJsonAsync<UpdateCheckPayload>(
                    publicCheckUrl,
                    cancellation);
                // Exception types not listed in the filter below propagate to
                // CheckForUpdateAsync's catch-all.
                return UpdateDownloadUrlResolver.ForReleasePage(offer, release);
            }
            catch (Exception exception) when (
                exception is HttpRequestException or OperationCanceledException or
                             JsonException or InvalidOperationException or
                             NotSupportedException)
            {
                return string.Empty;
            }
        }

        public async Task CheckServerVersionSkewAsync()
        {
            if (!_enabled) return;

            try
            {
                await _versionSkewReport.CheckAsync(async () =>
                {
                    var versionInfo = await TryGetJsonFromCandidatesAsync<VersionResponse>(
                        baseUrl => $"{baseUrl}/version",
                        _cts.Token);
                    // A missing or unparseable server version yields null instead of a skew
                    // result.
                    return versionInfo.Payload is not null &&
                        Version.TryParse(versionInfo.Payload.Version, out var serverVersion)
                            ? VersionSkew.Evaluate(CurrentVersion, serverVersion)
                            : null;
                });
            }
            catch
            {
                // A diagnostic must never disrupt relay selection.
            }
        }

        /// <summary>Fetches JSON from each relay API candidate in turn and returns the first success with its origin.</summary>
        private async Task<(T? Payload, Uri? Relay)> TryGetJsonFromCandidatesAsync<T>(
            Func<string, string> buildUrl, CancellationToken cancellationToken)
        {
            // Candidates are tried in order and the first successful response ends the search,
            // even if its JSON body is null.
            foreach (var baseUrl in RelayEndpointResolver.GetApiCandidates(_serverUrl))
            {
                try
                {
                    // A fresh guarded client per attempt, disposed after it.
                    using var http = ClientVersionInfo.CreateGuardedClient();
                    http.Timeout = TimeSpan.FromSeconds(10);
                    using var response = await http.GetAsync(buildUrl(baseUrl), cancellationToken);
                    // Non-success statuses and deserialization errors both move on to the next
                    // candidate.
                    if (!response.IsSuccessStatusCode) continue;
                    var payload = await response.Content.ReadFromJsonAsync<T>(
                        new JsonSerializerOptions
                        {
                            PropertyNameCaseInsensitive = true
                        }, cancellationToken);
                    // The reported relay is the scheme, host and port of the request URI, with
                    // path and query dropped. It falls back to the candidate base URL when no
                    // request message is attached.
                    var responseUri = response.RequestMessage?.RequestUri ?? new Uri(baseUrl);
                    return (payload, new Uri(responseUri.GetLeftPart(UriPartial.Authority)));
                }
                catch
                {
                    // Try the next configured transport.
                }
            }
            // (null, null) when every candidate fails or there are none.
            return default;
        }

        private sealed record VersionResponse(string Version);

        private static string GetPlatformRid() => ClientVersionInfo.Platform;

        /// <summary>
        /// Identifies which install kind this copy was delivered as, so the
        /// offered update targets the same kind.
        /// </summary>
        private static string GetInstallKind()
        {
            // Unknown platforms send an empty install kind.
            return GetPlatformRid() switch
            {
                "osx-arm64" or "osx-x64" => "mac-dmg",
                // Store-managed copies update through their own managed lifecycle.
                "win-x64" => LauncherRuntimeOptions.UsesStoreManagedUpdates ? "windows-store" : "windows-inno",
                "linux-x64" or "linux-arm64" => ResolveLinuxInstallKind(
                    Environment.GetEnvironmentVariable("VELLATOR_INSTALL_KIND"),
                    AppContext.BaseDirectory,
                    static path => File.Exists(path)),
                _ => string.Empty,
            };
        }

        /// <summary>
        /// Classifies a Linux copy as the deb package or the portable tarball. The environment
        /// override can force the deb kind; otherwise a copy in the deb install directory that
        /// carries the marker file counts as deb, and anything else as portable.
        /// </summary>
        internal static string ResolveLinuxInstallKind(
            string? envOverride, string baseDirectory, Func<string, bool> fileExists)
        {
            // The override can only force deb. Any other value, including the portable kind, falls
            // through to detection.
            if (string.Equals(envOverride, "linux-deb", StringComparison.OrdinalIgnoreCase))
            {
                return "linux-deb";
            }

            try
            {
                // Backslashes become slashes and trailing slashes go, so ".../vellator/" matches.
                // Comparison is exact, so subdirectories of an install directory never count.
                var normalized = baseDirectory.Replace('\\', '/').TrimEnd('/');
                // Both the current and the legacy install directory count when the marker is present.
                if (string.Equals(normalized, "/opt/pelverel", StringComparison.Ordinal) ||
                    string.Equals(normalized, "/opt/vellator", StringComparison.Ordinal))
                {
                    // The marker is looked up under the unnormalized base directory.
                    if (fileExists(Path.Combine(baseDirectory, DebInstallMarkerFileName)))
                    {
                        return "linux-deb";
                    }
                }
            }
            catch (Exception error)
            {
                // A detection failure is reported, and the copy is then treated as portable.
                Telemetry.CaptureError("Linux install-kind detection failed", error);
            }

            return "linux-portable";
        }

        /// <summary>
        /// Marker file the Linux deb install creates in the runtime directory, so a
        /// running copy can tell it is the deb-managed channel.
        /// </summary>
        internal const string DebInstallMarkerFileName = "install-kind";

        private void Notify(string name)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }

        public void Dispose()
        {
            _cts.Cancel();
            _cts.Dispose();
        }
    }

    internal static class UpdateDownloadUrlResolver
    {
        internal const string PublicSite = "https://pelverel.com";

        /// <summary>
        /// Installer-script links open the site's download page instead;
        /// any other value is returned trimmed.
        /// </summary>
        internal static string ForBrowser(string? downloadUrl)
        {
            if (string.IsNullOrWhiteSpace(downloadUrl))
            {
                return string.Empty;
            }

            var trimmed = downloadUrl.Trim();
            // Relative or unparseable values are returned trimmed, unchanged.
            if (!Uri.TryCreate(trimmed, UriKind.Absolute, out var uri))
            {
                return trimmed;
            }

            if (!IsInstallerScript(uri.AbsolutePath))
            {
                return trimmed;
            }

            // An installer-script link becomes /download on the same scheme, host and port. The
            // query is dropped.
            return uri.GetLeftPart(UriPartial.Authority) + "/download";
        }

        /// <summary>
        /// Builds the public release check URL for an optional offer that points at
        /// the public download site, or null for anything else.
        /// </summary>
        internal static string? PublicReleaseCheckUrl(DesktopUpdateOffer offer) =>
            offer.UpdateAvailable &&
            !offer.Mandatory &&
            DesktopUpdateOffer.IsSupportedSelection(offer.PlatformRid, offer.InstallKind) &&
            !offer.IsStoreOffer &&
            ExternalUrlPolicy.IsStructurallySafeHttps(offer.DownloadUrl) &&
            Uri.TryCreate(offer.DownloadUrl, UriKind.Absolute, out var offeredUri) &&
            offeredUri.GetLeftPart(UriPartial.Authority) == PublicSite &&
            offeredUri.AbsolutePath.StartsWith("/downloads/", StringComparison.Ordinal)
            ? "https://pelverel.com/update/check?platform=" +
              Uri.EscapeDataString(offer.PlatformRid) +
              // A zero version asks for the published release regardless of the local version.
              "&version=0.0.0&installKind=" +
              Uri.EscapeDataString(offer.InstallKind)
            : null;

        /// <summary>
        /// Only promotes an exact match between the offer and the public release
        /// to a release page. Anything unmatched returns empty.
        /// </summary>
        internal static string ForReleasePage(
            DesktopUpdateOffer offer, UpdateCheckPayload? publicRelease) =>
            publicRelease is not null &&
            publicRelease.UpdateAvailable &&
            string.Equals(
                offer.TargetVersion, publicRelease.LatestVersion, StringComparison.Ordinal) &&
            string.Equals(
                offer.PlatformRid, publicRelease.PlatformRid, StringComparison.OrdinalIgnoreCase) &&
            string.Equals(
                offer.InstallKind, publicRelease.InstallKind, StringComparison.OrdinalIgnoreCase) &&
            string.Equals(
                offer.DownloadUrl, publicRelease.DownloadUrl, StringComparison.Ordinal)
            ? ExactDownload(offer) ?? string.Empty
            : string.Empty;

        /// <summary>
        /// Primary update affordance. A resolved release page wins; otherwise
        /// the download URL is opened in its browser form.
        /// </summary>
        internal static string ForUpdateButton(
            string? releasePageUrl, string? downloadUrl) =>
            !string.IsNullOrWhiteSpace(releasePageUrl)
                ? releasePageUrl.Trim()
                : ForBrowser(downloadUrl);

        /// <summary>The update file offered for this version.</summary>
        internal static string ForOfferDownload(DesktopUpdateOffer offer) =>
            ExactDownload(offer) ?? offer.DownloadUrl;

        internal static string ForBlockWall(
            DesktopUpdateOffer? offer, string? minVersion, string? blockUrl)
        {
            // The offer replaces the block link only when its target meets the block's minimum
            // version.
            if (offer is null ||
                !offer.UpdateAvailable ||
                !IsAtLeast(offer.TargetVersion, minVersion))
            {
                return ForBrowser(blockUrl);
            }

            // Even a qualifying offer falls back to the block link when it has no exact download.
            return ExactDownload(offer) ?? ForBrowser(blockUrl);
        }

        /// <summary>
        /// DownloadUrl is tried first, then ArtifactUrl.
        /// </summary>
        private static string? ExactDownload(DesktopUpdateOffer offer) =>
            ExactDownload(offer.DownloadUrl, offer.RecoveryUrl) ??
            ExactDownload(offer.ArtifactUrl, offer.RecoveryUrl);

        private static string? ExactDownload(string? url, string? recoveryUrl)
        {
            Uri? uri = null;
            // Accepts a trusted https URL or a loopback http URL.
            var hasExactUrl =
                (ExternalUrlPolicy.IsTrustedHttpsUrl(url) ||
                    ExternalUrlPolicy.IsLoopbackHttpUrl(url)) &&
                Uri.TryCreate(url, UriKind.Absolute, out uri) &&
                uri.Scheme is "https" or "http";
            // An absent or unparseable recovery URL is null. Uri.Equals(null) is false, so nothing
            // is excluded on that ground.
            var hasSecureRecovery =
                Uri.TryCreate(recoveryUrl, UriKind.Absolute, out var recoveryUri)
                    ? recoveryUri
                    : null;
            return hasExactUrl &&
                   url is not null &&
                   // The recovery page itself is never an exact artifact download.
                   !uri!.Equals(hasSecureRecovery) &&
                   !uri.AbsolutePath
                       .TrimEnd('/')
                       .Equals("/download", StringComparison.OrdinalIgnoreCase) &&
                   !IsInstallerScript(uri.AbsolutePath)
                ? url
                : null;
        }

        private static bool IsAtLeast(string? version, string? minimum)
        {
            var left = version?.Trim() ?? string.Empty;
            var right = minimum?.Trim() ?? string.Empty;
            // Both sides must be strict three-part release versions; otherwise the result is
            // false. Leading zeros such as "1.02.0" fail, and so does build metadata after '+'.
            if (!ReleaseVersion.IsMatch(left) || !ReleaseVersion.IsMatch(right) ||
                !Version.TryParse(left.Split('-')[0], out var leftCore) ||
                !Version.TryParse(right.Split('-')[0], out var rightCore))
            {
                return false;
            }

            var coreComparison = leftCore.CompareTo(rightCore);
            // Example: "1.4.0" against "1.3.9" is true.
            if (coreComparison != 0) return coreComparison > 0;
            var leftPrerelease = left.Contains('-');
            var rightPrerelease = right.Contains('-');
            // A release meets any prerelease or release with the same core, so "1.4.0" meets
            // "1.4.0-beta".
            if (!leftPrerelease) return true;
            // A prerelease meets only the identical prerelease, ignoring case. "1.4.0-beta" fails
            // against "1.4.0", and "1.4.0-beta.2" fails against "1.4.0-beta.1".
            return rightPrerelease &&
                   string.Equals(left, right, StringComparison.OrdinalIgnoreCase);
        }

        internal static string ForMicrosoftStore(string? storeUrl)
        {
            var trimmed = storeUrl?.Trim();
            return string.Equals(trimmed, "https://apps.microsoft.com/detail/YOUR_STORE_PRODUCT_ID", StringComparison.Ordinal) ||
                   string.Equals(trimmed, "ms-windows-store://pdp/?ProductId=YOUR_STORE_PRODUCT_ID", StringComparison.Ordinal)
                ? "ms-windows-store://pdp/?ProductId=YOUR_STORE_PRODUCT_ID"
                : string.Empty;
        }

        private static bool IsInstallerScript(string path)
        {
            return path.Equals("/get.sh", StringComparison.OrdinalIgnoreCase) ||
                   path.Equals("/get.ps1", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Core of a semantic version with an optional dotted prerelease and no build metadata.
        /// </summary>
        private static readonly Regex ReleaseVersion = new(
            @"^(0|[1-9]\d*)\.(0|[1-9]\d*)\.(0|[1-9]\d*)(?:-[0-9A-Za-z-]+(?:\.[0-9A-Za-z-]+)*)?$",
            RegexOptions.CultureInvariant);
    }

    /// <summary>
    /// Decides whether a second-instance conflict may escalate to an upgrade
    /// takeover of the running instance, and checks that a pid still belongs
    /// to the instance the marker recorded.
    /// </summary>
    public static class UpgradeTakeover
    {
        public static readonly TimeSpan DefaultStopTimeout = TimeSpan.FromSeconds(20);

        /// <summary>
        /// Outcome of matching a candidate pid's identity against the recorded
        /// marker, so a caller can distinguish "safe to escalate" from the
        /// reasons a graceful close must be preferred instead.
        /// </summary>
        public enum HolderMatch
        {
            /// <summary>Pid start time and executable name both match the marker.</summary>
            Match,
            /// <summary>The pid still exists but is some other image entirely.</summary>
            NotVellaTor,
            /// <summary>Same image name, but a different process start time (pid reuse).</summary>
            StartTimeMismatch,
        }

        /// <summary>
        /// Only a blocked newer build escalates, and only against a known positive pid.
        /// </summary>
        public static bool ShouldAttempt(SecondInstanceKind kind, RunningInstanceInfo? running) =>
            kind == SecondInstanceKind.NewerBuildBlocked && running is not null && running.Pid > 0;

        /// <summary>
        /// Returns whether the pid's identity can be trusted as the same running
        /// instance the marker recorded: the process or its command line must
        /// name the product, and its start time must match the marker within
        /// the tolerance.
        /// </summary>
        public static bool IsPlausibleHolder(
            string? processName,
            DateTimeOffset processStartUtc,
            DateTimeOffset markerStartUtc,
            TimeSpan tolerance,
            string? commandLine = null)
        {
            return ClassifyHolder(processName, processStartUtc, markerStartUtc, tolerance, commandLine) ==
                   HolderMatch.Match;
        }

        /// <summary>
        /// Classifies the candidate process against the marker. The process name
        /// or the command line must name the product; the start time must lie
        /// within the tolerance of the marker's.
        /// </summary>
        public static HolderMatch ClassifyHolder(
            string? processName,
            DateTimeOffset processStartUtc,
            DateTimeOffset markerStartUtc,
            TimeSpan tolerance,
            string? commandLine = null)
        {
            // The name check runs first, so a foreign image reports NotVellaTor even when its
            // start time matches. Either the process name or the command line is enough.
            if (!NamesVellaTor(processName) && !NamesVellaTor(commandLine))
            {
                return HolderMatch.NotVellaTor;
            }

            // The comparison is absolute. A start 1 s before or after the marker matches under a 2
            // s tolerance. A skew equal to the tolerance still matches.
            var skew = processStartUtc - markerStartUtc;
            if (skew < TimeSpan.Zero) skew = skew.Negate();
            if (skew > tolerance)
            {
                return HolderMatch.StartTimeMismatch;
            }

            return HolderMatch.Match;
        }

        /// <summary>
        /// Trust anchors for the holder process image name. Pelverel is the
        /// current product name; VellaTor remains accepted for binaries that
        /// were running before the product rename.
        /// </summary>
        private static bool NamesVellaTor(string? text)
        {
            // Case-insensitive substring match on either accepted name, so longer image names or
            // paths containing one also qualify.
            return !string.IsNullOrWhiteSpace(text) &&
                   (text.IndexOf("Pelverel", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    text.IndexOf("VellaTor", StringComparison.OrdinalIgnoreCase) >= 0);
        }
    }
}
