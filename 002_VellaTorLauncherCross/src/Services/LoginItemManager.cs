using System.Globalization;

namespace VellaTor.Launcher.Cross.Services;

/// <summary>What the start-at-login policy does with the login item on this launch.</summary>
internal enum LoginItemAction
{
    Leave,
    Ensure,
    Remove,
}

internal sealed record LoginItemDecision(LoginItemAction Action, string Reason);

/// <summary>
/// Whether the login item is touched at all: an isolated (QA/automation) profile and an
/// environment opt-out leave it alone; otherwise the user's setting decides.
/// </summary>
internal static class LoginItemPolicy
{
    internal const string DisableEnvironmentVariable = "VELLATOR_LOGIN_ITEM_DISABLED";

    internal static LoginItemDecision Decide(bool userEnabled, bool isolatedProfile, bool suppressedByEnvironment)
    {
        if (isolatedProfile)
            return new LoginItemDecision(LoginItemAction.Leave, "isolated profile");
        if (suppressedByEnvironment)
            return new LoginItemDecision(LoginItemAction.Leave, DisableEnvironmentVariable + " is set");
        return userEnabled
            ? new LoginItemDecision(LoginItemAction.Ensure, "start at login is on")
            : new LoginItemDecision(LoginItemAction.Remove, "start at login is off");
    }

    /// <summary>Only "1" or "true" (any case) suppress it.</summary>
    internal static bool IsSuppressedByEnvironment()
    {
        var raw = Environment.GetEnvironmentVariable(DisableEnvironmentVariable);
        return raw == "1" || string.Equals(raw, "true", StringComparison.OrdinalIgnoreCase);
    }
}

internal enum LoginItemState
{
    NotRegistered,
    Registered,
    Stale,
    Failed,
    Unavailable,
}

internal enum LoginItemStaleKind
{
    None,
    /// <summary>The entry starts some other path than this installation.</summary>
    TargetMismatch,
    /// <summary>The entry exists but the desktop has it switched off.</summary>
    Disabled,
    /// <summary>An entry from before login items were supervised (restarted after a crash).</summary>
    LegacyNonSupervised,
    /// <summary>A relaunch job registered through launchctl by an old macOS build.</summary>
    LegacyMacosLaunchctl,
}

internal sealed record LoginItemStatus(
    LoginItemState State,
    string EntryPath,
    string? RegisteredTarget,
    string Detail,
    LoginItemStaleKind StaleKind = LoginItemStaleKind.None);

/// <summary>
/// The per-user login item. On Linux it is the XDG autostart entry
/// <c>~/.config/autostart/pelverel.desktop</c> whose Exec starts the installed launcher; other
/// platforms have no login item this manager can keep (Windows uses the Run key) and report
/// Unavailable. A login supervisor that stops relaunching leaves a give-up report next to the
/// entry, read once through <see cref="ConsumeSupervisorGiveUp"/>.
/// </summary>
internal sealed class LoginItemManager
{
    private const string EntryFileName = "pelverel.desktop";
    private const string GiveUpFileName = "pelverel-supervisor-gave-up";

    private readonly LoginItemPlatform _platform;
    private readonly string _launchTarget;
    private readonly string _autostartDir;

    public LoginItemManager(LoginItemPlatform platform, string? home, string? launchTarget)
    {
        _platform = platform;
        _launchTarget = launchTarget ?? string.Empty;
        _autostartDir = string.IsNullOrWhiteSpace(home) ? string.Empty : Path.Combine(home, ".config", "autostart");
        EntryPath = IsSupported ? Path.Combine(_autostartDir, EntryFileName) : string.Empty;
    }

    public string EntryPath { get; }

    public bool IsSupported => _platform == LoginItemPlatform.Linux && _autostartDir.Length > 0 && _launchTarget.Length > 0;

    public static LoginItemPlatform DetectPlatform()
        => OperatingSystem.IsMacOS() ? LoginItemPlatform.MacOS
            : OperatingSystem.IsLinux() ? LoginItemPlatform.Linux
            : OperatingSystem.IsWindows() ? LoginItemPlatform.Windows
            : LoginItemPlatform.Unsupported;

    /// <summary>
    /// What the login item should start: on Linux the AppImage file when running from one (the
    /// process path then points into a temporary mount), on macOS the enclosing .app bundle,
    /// otherwise the process path. Null without a process path.
    /// </summary>
    public static string? ResolveLaunchTarget(LoginItemPlatform platform, string? processPath)
    {
        if (string.IsNullOrWhiteSpace(processPath))
            return null;
        if (platform == LoginItemPlatform.Linux
            && Environment.GetEnvironmentVariable("APPIMAGE") is { Length: > 0 } appImage
            && Path.IsPathRooted(appImage))
            return appImage;
        if (platform == LoginItemPlatform.MacOS)
        {
            var bundle = processPath.IndexOf(".app/", StringComparison.Ordinal);
            if (bundle > 0)
                return processPath[..(bundle + 4)];
        }
        return processPath;
    }

    /// <summary>
    /// A stable target is an absolute path that is not a build output (a bin or obj directory)
    /// or the dotnet host; on macOS it must also sit in the system or the user's Applications folder.
    /// </summary>
    public static bool IsStableInstallTarget(LoginItemPlatform platform, string? home, string? target, string applicationsDir)
    {
        if (string.IsNullOrWhiteSpace(target) || !Path.IsPathRooted(target))
            return false;
        var parts = target.Replace('\\', '/').Split('/', StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length == 0
            || parts[..^1].Any(p => p.Equals("bin", StringComparison.OrdinalIgnoreCase) || p.Equals("obj", StringComparison.OrdinalIgnoreCase))
            || parts[^1] is "dotnet" or "dotnet.exe")
            return false;
        if (platform != LoginItemPlatform.MacOS)
            return true;
        var userApplications = string.IsNullOrWhiteSpace(home) ? null : Path.Combine(home, "Applications");
        return IsUnder(target, applicationsDir) || (userApplications is not null && IsUnder(target, userApplications));
    }

    private static bool IsUnder(string path, string dir)
        => path.StartsWith(dir.TrimEnd('/') + "/", StringComparison.Ordinal);

    public LoginItemStatus Inspect()
    {
        if (!IsSupported)
            return new LoginItemStatus(LoginItemState.Unavailable, EntryPath, null,
                $"no login item for platform {_platform}");
        if (!File.Exists(EntryPath))
            return new LoginItemStatus(LoginItemState.NotRegistered, EntryPath, null, "no autostart entry");
        string[] lines;
        try
        {
            lines = File.ReadAllLines(EntryPath);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return new LoginItemStatus(LoginItemState.Failed, EntryPath, null, "autostart entry unreadable: " + ex.Message);
        }
        var registered = ExecTarget(Value(lines, "Exec"));
        if (string.Equals(Value(lines, "Hidden"), "true", StringComparison.OrdinalIgnoreCase)
            || string.Equals(Value(lines, "X-GNOME-Autostart-enabled"), "false", StringComparison.OrdinalIgnoreCase))
            return new LoginItemStatus(LoginItemState.Stale, EntryPath, registered, "autostart entry is switched off", LoginItemStaleKind.Disabled);
        if (!string.Equals(registered, _launchTarget, StringComparison.Ordinal))
            return new LoginItemStatus(LoginItemState.Stale, EntryPath, registered,
                $"autostart entry starts '{registered}' instead of '{_launchTarget}'", LoginItemStaleKind.TargetMismatch);
        return new LoginItemStatus(LoginItemState.Registered, EntryPath, registered, "autostart entry starts " + registered);
    }

    /// <summary>Writes (or rewrites) the entry, then reports what a fresh inspection sees.</summary>
    public LoginItemStatus Ensure()
    {
        if (!IsSupported)
            return Inspect();
        var current = Inspect();
        if (current.State == LoginItemState.Registered)
            return current;
        try
        {
            Directory.CreateDirectory(_autostartDir);
            var temp = EntryPath + ".tmp";
            File.WriteAllText(temp,
                "[Desktop Entry]\n" +
                "Type=Application\n" +
                "Name=Pelverel\n" +
                "Exec=" + QuoteExec(_launchTarget) + "\n" +
                "Terminal=false\n" +
                "X-GNOME-Autostart-enabled=true\n");
            File.Move(temp, EntryPath, overwrite: true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return new LoginItemStatus(LoginItemState.Failed, EntryPath, null, "could not write the autostart entry: " + ex.Message);
        }
        return Inspect();
    }

    /// <summary>True when an entry was there and is now gone.</summary>
    public bool Remove()
    {
        if (!IsSupported || !File.Exists(EntryPath))
            return false;
        File.Delete(EntryPath);
        return true;
    }

    /// <summary>Reads and deletes the supervisor's give-up report; null when there is none.</summary>
    public string? ConsumeSupervisorGiveUp()
    {
        if (_autostartDir.Length == 0)
            return null;
        var path = Path.Combine(_autostartDir, GiveUpFileName);
        if (!File.Exists(path))
            return null;
        var text = File.ReadAllText(path).Trim();
        File.Delete(path);
        return text.Length == 0 ? null : text;
    }

    /// <summary>A give-up report carries <c>at=</c> and an ISO-8601 time among its fields.</summary>
    public static bool TryParseGiveUpAt(string? detail, out DateTimeOffset gaveUpAt)
    {
        gaveUpAt = default;
        var field = detail?.Split(' ', StringSplitOptions.RemoveEmptyEntries)
            .FirstOrDefault(part => part.StartsWith("at=", StringComparison.Ordinal));
        return field is not null
               && DateTimeOffset.TryParse(field[3..], CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out gaveUpAt);
    }

    private static string? Value(string[] lines, string key)
        => lines.Select(l => l.Trim())
            .Where(l => l.StartsWith(key + "=", StringComparison.Ordinal))
            .Select(l => l[(key.Length + 1)..].Trim())
            .FirstOrDefault();

    // Desktop-entry Exec quoting: the path in double quotes, with ", `, $ and \ escaped.
    private static string QuoteExec(string path)
        => "\"" + string.Concat(path.Select(c => c is '"' or '`' or '$' or '\\' ? "\\" + c : c.ToString())) + "\"";

    private static string? ExecTarget(string? exec)
    {
        if (string.IsNullOrWhiteSpace(exec))
            return null;
        if (!exec.StartsWith('"'))
            return exec.Split(' ', 2)[0];
        var target = new System.Text.StringBuilder();
        for (var i = 1; i < exec.Length; i++)
        {
            if (exec[i] == '\\' && i + 1 < exec.Length) { target.Append(exec[++i]); continue; }
            if (exec[i] == '"') break;
            target.Append(exec[i]);
        }
        return target.ToString();
    }
}
