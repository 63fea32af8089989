using System.Text.Json;

namespace VellaTor.Agent.RemoteAccess;

internal sealed record BrowseFolderRoot(string Path, string? ExcludePatterns);

// The agent's read-only seam into the desktop launcher's persisted settings: the shared root behind a folder id,
// with its exclusion patterns. VELLATOR_LAUNCHER_SETTINGS_PATH points at a caller-chosen settings file directly.
// Every failure -- no file, an oversized file, malformed JSON, an unknown folder -- gives null, enough to refuse
// browse and never to fabricate a grant.
internal static class LauncherFolderRootLookup {
	private const long MaxSettingsBytes = 8 * 1024 * 1024;

	// A lookup of the shared root behind a launcher folder id, or null when no settings file is pinned.
	public static Func<string, BrowseFolderRoot?>? FromEnvironment() {
		var pinned = Environment.GetEnvironmentVariable("VELLATOR_LAUNCHER_SETTINGS_PATH")?.Trim();
		return string.IsNullOrEmpty(pinned) ? null : folderId => Find(pinned, folderId);
	}

	// The folders approved for remote browse in the launcher's Settings (BrowseRoots, ';'-separated); none when no
	// settings file is pinned or it cannot be read.
	public static IReadOnlyList<string> ApprovedRootsFromEnvironment() =>
		ApprovedRoots(Environment.GetEnvironmentVariable("VELLATOR_LAUNCHER_SETTINGS_PATH")?.Trim());

	public static IReadOnlyList<string> ApprovedRoots(string? settingsPath) {
		try {
			if (string.IsNullOrEmpty(settingsPath) || !File.Exists(settingsPath) || new FileInfo(settingsPath).Length > MaxSettingsBytes) return [];
			using var document = JsonDocument.Parse(File.ReadAllText(settingsPath));
			return document.RootElement.ValueKind == JsonValueKind.Object
				? VellaTor.Core.RemoteAccess.ApprovedBrowseRoots.Parse(StringProperty(document.RootElement, "BrowseRoots"))
				: [];
		} catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException or ArgumentException or NotSupportedException) {
			return [];
		}
	}

	public static BrowseFolderRoot? Find(string settingsPath, string folderId) {
		try {
			var info = new FileInfo(settingsPath);
			// The size is checked before reading, so a file over 8 MiB is never loaded.
			if (!info.Exists || info.Length > MaxSettingsBytes) return null;
			using var document = JsonDocument.Parse(File.ReadAllText(settingsPath));
			if (document.RootElement.ValueKind != JsonValueKind.Object) return null;
			// The global exclude patterns apply to every folder; a folder's own patterns are appended to them.
			var globalExcludePatterns = StringProperty(document.RootElement, "ExcludePatterns");
			if (!TryProperty(document.RootElement, "Folders", out var folders) || folders.ValueKind != JsonValueKind.Array)
				return null;
			// Non-object array items are skipped, both for matching and for the overlap check.
			var entries = folders.EnumerateArray().Where(f => f.ValueKind == JsonValueKind.Object).ToList();
			foreach (var entry in entries) {
				// Folder ids match case-sensitively, while property names match
				// case-insensitively.
				if (!string.Equals(StringProperty(entry, "FolderId"), folderId, StringComparison.Ordinal)) continue;
				// Any Paused value other than JSON false refuses, including null or a string.
				if (TryProperty(entry, "Paused", out var paused) && paused.ValueKind != JsonValueKind.False)
					return Refuse("paused", folderId);
				// Only the first entry with this id decides; a later duplicate is never reached,
				// because every path from here returns.
				if (IsRestingNotSynced(document.RootElement, folderId))
					return Refuse("not-synced-here", folderId);
				// Only an explicit true parks the folder.
				if (TryProperty(entry, "RootMissingParked", out var parked) && parked.ValueKind == JsonValueKind.True)
					return Refuse("root-missing-parked", folderId);
				if (TryProperty(entry, "AccessRemovalReason", out var removalReason) && !IsNoRemoval(removalReason))
					return Refuse("access-removed", folderId);
				var localPath = StringProperty(entry, "LocalPath");
				// A missing or blank path refuses silently, without a notice.
				if (string.IsNullOrWhiteSpace(localPath)) return null;
				if (OverlapsAnotherRoot(entries, entry, localPath))
					return Refuse("root-overlap", folderId);
				// Global "*.tmp" and folder "cache" give "*.tmp;cache"; when both are blank, the
				// patterns are null.
				var excludePatterns = string.Join(';', new[] { globalExcludePatterns, StringProperty(entry, "ExcludePatterns") }
					.Where(value => !string.IsNullOrWhiteSpace(value)));
				return new BrowseFolderRoot(localPath, excludePatterns.Length == 0 ? null : excludePatterns);
			}
			return null;
		} catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException or ArgumentException or NotSupportedException) {
			return null;
		}
	}

	// A coded note at the refusing boundary so the operator sees the cause, then no root.
	private static BrowseFolderRoot? Refuse(string cause, string folderId) {
		BrowseRefusalNotice.Once(cause, folderId);
		return null;
	}

	// The launcher parks a folder under FolderRestingStates; "not-synced-here" and "no-longer-shared" both refuse browse.
	private static bool IsRestingNotSynced(JsonElement settings, string folderId) {
		if (!TryProperty(settings, "FolderRestingStates", out var resting) || resting.ValueKind != JsonValueKind.Array)
			return false;
		foreach (var entry in resting.EnumerateArray()) {
			if (entry.ValueKind != JsonValueKind.Object) continue;
			if (!string.Equals(StringProperty(entry, "FolderId"), folderId, StringComparison.Ordinal)) continue;
			var state = StringProperty(entry, "State");
			if (string.Equals(state, "not-synced-here", StringComparison.Ordinal)
				|| string.Equals(state, "no-longer-shared", StringComparison.Ordinal))
				return true;
			// The first resting entry for this id decides; any other state allows.
			return false;
		}
		return false;
	}

	private static bool OverlapsAnotherRoot(List<JsonElement> entries, JsonElement self, string localPath) {
		var others = new List<string>();
		foreach (var other in entries) {
			if (other.Equals(self)) continue;
			var otherPath = StringProperty(other, "LocalPath");
			if (string.IsNullOrWhiteSpace(otherPath)) continue;
			// Another entry with the same id and the same path is a duplicate, not an overlap:
			// trailing separators are ignored, and case is ignored except on Linux.
			if (string.Equals(StringProperty(other, "FolderId"), StringProperty(self, "FolderId"), StringComparison.Ordinal)
				&& string.Equals(Path.TrimEndingDirectorySeparator(otherPath), Path.TrimEndingDirectorySeparator(localPath),
					OperatingSystem.IsLinux() ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase))
				continue;
			others.Add(otherPath);
		}
		return VellaTor.Core.Sync.SyncRootOverlapPolicy.FindConflict(localPath, others) != null;
	}

	// Null, zero or "None" mean no removal; any other value means access was removed.
	private static bool IsNoRemoval(JsonElement value) =>
		value.ValueKind switch {
			JsonValueKind.Null => true,
			JsonValueKind.Number => value.TryGetInt32(out var code) && code == 0,
			JsonValueKind.String => string.Equals(value.GetString(), "None", StringComparison.OrdinalIgnoreCase),
			_ => false
		};

	private static string? StringProperty(JsonElement element, string name) {
		if (!TryProperty(element, name, out var value) || value.ValueKind != JsonValueKind.String) return null;
		return value.GetString();
	}

	private static bool TryProperty(JsonElement element, string name, out JsonElement value) {
		foreach (var property in element.EnumerateObject()) {
			// On duplicate names the first case-insensitive match wins.
			if (!string.Equals(property.Name, name, StringComparison.OrdinalIgnoreCase)) continue;
			value = property.Value;
			return true;
		}
		value = default;
		return false;
	}
}
