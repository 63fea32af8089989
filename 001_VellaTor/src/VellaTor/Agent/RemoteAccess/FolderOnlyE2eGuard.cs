/*
 * Holds what per-folder end-to-end encryption checks need: an HTTP client, a server URL, a
 * replaceable clock and a verdict cache whose entries carry their own expiry time.
 */
namespace VellaTor.Agent.RemoteAccess;

// Per-folder end-to-end encryption verdicts; verdicts are cached per folder for CacheFor.
internal sealed class FolderOnlyE2eGuard {
	internal static readonly TimeSpan CacheFor = TimeSpan.FromSeconds(60);

	private readonly HttpClient _http;
	private readonly string _serverUrl;
	private readonly Func<DateTimeOffset> _now;
	/// <summary>
	/// Keys compare ordinally, so folder ids that differ only in case get separate cache entries.
	/// </summary>
	private readonly Dictionary<string, (FolderE2eVerdict Verdict, DateTimeOffset ExpiresAt)> _cache =
		new(StringComparer.Ordinal);

	public FolderOnlyE2eGuard(HttpClient http, string serverUrl, Func<DateTimeOffset>? now = null) {
		_http = http;
		// Trailing slashes are removed, so a URL ending in "//" keeps none.
		_serverUrl = serverUrl.TrimEnd('/');
		// Without an injected clock, expiry times are measured against the current UTC time.
		_now = now ?? (() => DateTimeOffset.UtcNow);
	}
}
