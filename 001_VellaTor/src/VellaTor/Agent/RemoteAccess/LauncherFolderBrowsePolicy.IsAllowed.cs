using System.Text.Json;

namespace VellaTor.Agent.RemoteAccess;

internal sealed partial class LauncherFolderBrowsePolicy {
	// The current answer: true or false from the settings file, true when the launcher has written none (its
	// default allows browse), null when the file cannot be read or parsed. The file is read again only when its
	// write time or length changed.
	public bool? IsAllowed() {
		lock (_gate) {
			try {
				var info = new FileInfo(_settingsPath);
				if (!info.Exists) {
					_stamp = null;
					_allowed = null;
					return true;
				}
				if (info.Length > MaxSettingsBytes) return null;
				var stamp = (info.LastWriteTimeUtc, info.Length);
				if (_stamp == stamp && _allowed is { } cached) return cached;
				var allowed = Read(File.ReadAllText(_settingsPath));
				_stamp = stamp;
				_allowed = allowed;
				return allowed;
			} catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException) {
				return null;
			}
		}
	}
}
