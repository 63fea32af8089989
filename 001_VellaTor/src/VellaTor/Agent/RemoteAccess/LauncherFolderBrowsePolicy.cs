using System.Text.Json;

namespace VellaTor.Agent.RemoteAccess;

// The launcher's "deny remote folder browse" switch as the agent reads it, from the launcher settings file in the
// product app data directory the desktop launcher and the agent share. VELLATOR_APPDATA_DIR overrides the platform
// base (macOS's per-user Library/Application Support, elsewhere the application data folder); a non-absolute or
// absent base gives an unknown answer and no file read. VELLATOR_LAUNCHER_SETTINGS_PATH points at a caller-chosen
// settings file directly: set, it is the only thing the agent looks at.
internal sealed partial class LauncherFolderBrowsePolicy {
	private const long MaxSettingsBytes = 8 * 1024 * 1024;

	private readonly string _settingsPath;
	private (DateTime Time, long Length)? _stamp;
	private bool? _allowed;
	private readonly object _gate = new();

	public LauncherFolderBrowsePolicy(string settingsPath) => _settingsPath = settingsPath;

	// Null when no settings file is pinned by the environment.
	public static Func<bool?>? FromEnvironment() {
		var pinned = Environment.GetEnvironmentVariable("VELLATOR_LAUNCHER_SETTINGS_PATH")?.Trim();
		// Unlike ForThisComputer, nothing is derived from the platform here: no pinned path gives
		// no policy at all.
		return string.IsNullOrEmpty(pinned) ? null : new LauncherFolderBrowsePolicy(pinned).IsAllowed;
	}

	// The browse decision closure for ordinary sessions; a null answer means this computer cannot evaluate the policy.
	public static Func<bool?>? ForThisComputer() {
		string? pinned = Environment.GetEnvironmentVariable("VELLATOR_LAUNCHER_SETTINGS_PATH")?.Trim();
		if (string.IsNullOrEmpty(pinned)) {
			var appData = Environment.GetEnvironmentVariable("VELLATOR_APPDATA_DIR")?.Trim();
			if (string.IsNullOrEmpty(appData)) {
				appData = OperatingSystem.IsMacOS()
					? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Library", "Application Support")
					: Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
			}
			if (string.IsNullOrEmpty(appData) || !Path.IsPathRooted(appData))
				return () => null;
			pinned = VellaTor.Core.Paths.ProductAppDataPaths.ResolveProductDataPath(appData, "launcher-settings.json");
		}
		return new LauncherFolderBrowsePolicy(pinned).IsAllowed;
	}

	internal static bool Read(string json) {
		// Malformed JSON throws here; Read does not catch it.
		using var document = JsonDocument.Parse(json);
		// Only an explicit JSON false denies: a non-object root or a missing key allows browse.
		if (document.RootElement.ValueKind != JsonValueKind.Object) return true;
		foreach (var property in document.RootElement.EnumerateObject()) {
			if (!string.Equals(property.Name, "AllowSharedFolderBrowse", StringComparison.OrdinalIgnoreCase)) continue;
			// The first case-insensitive match decides, and any value but false (true, null,
			// "false") allows.
			return property.Value.ValueKind != JsonValueKind.False;
		}
		return true;
	}
}
