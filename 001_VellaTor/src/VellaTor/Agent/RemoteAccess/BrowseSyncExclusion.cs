namespace VellaTor.Agent.RemoteAccess;

// The shared ignore gate only judges the path under inspection. Browsing inside a folder someone chose to exclude
// must still show nothing under it, so a path counts as excluded when any prefix of it along the requested relative
// path is excluded: Media excluded makes every request inside it excluded. The walk is based at the root itself.
internal static class BrowseSyncExclusion {
	public static bool IsExcluded(string root, string virtualPath, Func<string, bool> isExcludedFullPath) {
		// The virtual path's first segment names the root itself: it is dropped, and the rest is walked under the root.
		int slash = virtualPath.IndexOf('/');
		// A path with no slash, or only a trailing one ("Docs", "Docs/"), names the root itself
		// and is never excluded; "Docs/Media/a.jpg" checks root/Media, then root/Media/a.jpg.
		if (slash < 0 || slash == virtualPath.Length - 1) return false;
		var segments = virtualPath[(slash + 1)..].Split('/', StringSplitOptions.RemoveEmptyEntries);
		return AnyPrefixExcluded(root, segments, isExcludedFullPath);
	}

	// The preview/open gate for an already resolved path: a path outside the root counts as excluded, and each
	// segment is checked under its filesystem spelling where one is available (Windows), falling back to the
	// request's own segment.
	public static bool IsResolvedExcluded(
		string root,
		string resolvedFullPath,
		Func<string, bool> isExcludedFullPath,
		Func<string, string, string?>? longNameOf = null) {
		// Spelling lookup is the default only on Windows; elsewhere each segment is used exactly
		// as requested unless a lookup is passed in.
		longNameOf ??= OperatingSystem.IsWindows() ? FilesystemName : null;
		root = Path.TrimEndingDirectorySeparator(Path.GetFullPath(root));
		var relative = Path.GetRelativePath(root, Path.GetFullPath(resolvedFullPath));
		// The root itself is never excluded.
		if (relative == ".") return false;
		// A rooted result (another drive) or a leading ".." segment means the path lies outside
		// the root.
		if (Path.IsPathRooted(relative) || relative == ".." || relative.StartsWith(".." + Path.DirectorySeparatorChar, StringComparison.Ordinal))
			return true;
		var current = root;
		foreach (var segment in relative.Split(Path.DirectorySeparatorChar, StringSplitOptions.RemoveEmptyEntries)) {
			// The filesystem spelling is carried into current, so later segments are looked up and
			// judged under it.
			var name = longNameOf?.Invoke(current, segment) ?? segment;
			current = Path.Combine(current, name);
			if (isExcludedFullPath(current)) return true;
		}
		return false;
	}

	// The filesystem's own spelling for a segment: an entry whose name matches case-insensitively wins, otherwise
	// the first enumerated match (such as one found by a short name), otherwise the segment itself. A failure keeps
	// the request's own segment.
	private static string? FilesystemName(string parent, string segment) {
		try {
			string? fallback = null;
			foreach (var entry in new DirectoryInfo(parent).EnumerateFileSystemInfos(segment)) {
				if (string.Equals(entry.Name, segment, StringComparison.OrdinalIgnoreCase)) return entry.Name;
				fallback ??= entry.Name;
			}
			return fallback ?? segment;
		} catch (Exception e) when (e is IOException or UnauthorizedAccessException or ArgumentException) {
			return segment;
		}
	}

	private static bool AnyPrefixExcluded(string root, string[] segments, Func<string, bool> isExcludedFullPath) {
		var current = root;
		foreach (var segment in segments) {
			current = Path.Combine(current, segment);
			if (isExcludedFullPath(current)) return true;
		}
		return false;
	}
}
