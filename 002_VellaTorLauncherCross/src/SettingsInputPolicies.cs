namespace VellaTor.Launcher.Cross;

/// <summary>Which relay URL the launcher uses, and what counts as a usable one.</summary>
public static class ServerUrlResolution
{
    /// <summary>An absolute http(s) URL, trimmed and without a trailing slash.</summary>
    public static bool TryNormalizeBaseUrl(string? url, out string normalized)
    {
        normalized = (url ?? string.Empty).Trim().TrimEnd('/');
        return Uri.TryCreate(normalized, UriKind.Absolute, out var uri)
            && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps)
            && !string.IsNullOrEmpty(uri.Host);
    }

    /// <summary>
    /// The environment override counts only in an isolated (QA) profile; otherwise the saved URL,
    /// and the default when neither is usable.
    /// </summary>
    public static string Resolve(string? environmentUrl, string? savedUrl, bool isolatedProfile, string defaultUrl)
    {
        if (isolatedProfile && TryNormalizeBaseUrl(environmentUrl, out var fromEnvironment)) return fromEnvironment;
        if (TryNormalizeBaseUrl(savedUrl, out var saved)) return saved;
        return TryNormalizeBaseUrl(defaultUrl, out var fallback) ? fallback : defaultUrl;
    }
}

/// <summary>The agents' poll interval in seconds, 1 to <see cref="MaxSeconds"/>.</summary>
public static class PollIntervalPolicy
{
    public const int MinSeconds = 1;
    public const int MaxSeconds = 3600;
    public const int DefaultSeconds = 3;

    public static bool TryParse(string? text, out int seconds) =>
        int.TryParse((text ?? string.Empty).Trim(), out seconds) && seconds is >= MinSeconds and <= MaxSeconds;

    /// <summary>A stored value from an older version: clamped into range, or the default when it is not a number.</summary>
    public static int ClampLegacy(string? text) =>
        int.TryParse((text ?? string.Empty).Trim(), out var seconds)
            ? Math.Clamp(seconds, MinSeconds, MaxSeconds)
            : DefaultSeconds;
}

/// <summary>Where received files may be saved.</summary>
public static class ReceivedFolderSafety
{
    /// <summary>
    /// A fully qualified folder that is not a drive or filesystem root and, unless an isolated QA
    /// profile allows it, not inside the temporary folder (which the system empties).
    /// </summary>
    public static bool IsAllowed(string? path, bool allowTemporary)
    {
        if (string.IsNullOrWhiteSpace(path) || !Path.IsPathFullyQualified(path)) return false;
        string full;
        try
        {
            full = Path.TrimEndingDirectorySeparator(Path.GetFullPath(path));
        }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException)
        {
            return false;
        }
        if (string.Equals(Path.GetPathRoot(full)?.TrimEnd(Path.DirectorySeparatorChar), full.TrimEnd(Path.DirectorySeparatorChar), StringComparison.OrdinalIgnoreCase))
            return false;
        if (allowTemporary) return true;
        var temp = Path.TrimEndingDirectorySeparator(Path.GetFullPath(Path.GetTempPath()));
        return !string.Equals(full, temp, StringComparison.OrdinalIgnoreCase)
            && !full.StartsWith(temp + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>Whether the folder exists; null when the check did not finish in time (a hung network drive).</summary>
    public static async Task<bool?> ExistsAsync(string path, TimeSpan timeout, CancellationToken cancellationToken)
    {
        var check = Task.Run(() => Directory.Exists(path), CancellationToken.None);
        var finished = await Task.WhenAny(check, Task.Delay(timeout, cancellationToken)).ConfigureAwait(false);
        return finished == check ? await check.ConfigureAwait(false) : null;
    }
}

public enum ReceivedFolderInputKind
{
    Unchanged,
    Commit,
    Rejected,
}

/// <summary>What a received-folder value typed into Settings asks for.</summary>
public sealed record ReceivedFolderInput(ReceivedFolderInputKind Kind, string Path)
{
    /// <summary>
    /// Blank means the default folder and "~" the user's profile. A value equal to the committed one
    /// changes nothing; a relative path or one <paramref name="isAcceptable"/> refuses is rejected.
    /// </summary>
    public static ReceivedFolderInput Evaluate(string? requested, string? committed, string defaultFolder,
        string userProfile, Func<string, bool> isAcceptable)
    {
        var text = (requested ?? string.Empty).Trim();
        if (text.Length == 0) text = defaultFolder;
        if (text == "~") text = userProfile;
        else if (text.StartsWith("~/", StringComparison.Ordinal) || text.StartsWith("~\\", StringComparison.Ordinal))
            text = System.IO.Path.Combine(userProfile, text[2..]);
        if (string.Equals(text, (committed ?? string.Empty).Trim(), StringComparison.Ordinal))
            return new ReceivedFolderInput(ReceivedFolderInputKind.Unchanged, text);
        if (!System.IO.Path.IsPathFullyQualified(text) || !isAcceptable(text))
            return new ReceivedFolderInput(ReceivedFolderInputKind.Rejected, text);
        return new ReceivedFolderInput(ReceivedFolderInputKind.Commit, System.IO.Path.GetFullPath(text));
    }

    /// <summary>Creates the folder when missing; false when it cannot be created or written to.</summary>
    public static Task<bool> TryEnsureDirectoryAsync(string path) =>
        Task.Run(() =>
        {
            try
            {
                Directory.CreateDirectory(path);
                var probe = System.IO.Path.Combine(path, ".vellator-write-check-" + Guid.NewGuid().ToString("N"));
                File.WriteAllText(probe, string.Empty);
                File.Delete(probe);
                return true;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
            {
                return false;
            }
        });
}
