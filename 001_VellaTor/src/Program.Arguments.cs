using System.Globalization;
using VellaTor.Core.Paths;

/// <summary>
/// Command-line rules of the folder daemon. A valued flag is "--name value"; a trailing flag with
/// no value is ignored and a repeated flag takes its last value. Boolean flags match without
/// regard to case. Values that do not parse (pids, timestamps) count as absent.
/// </summary>
internal partial class Program
{
    internal const string ServerUrlEnvVar = "VELLATOR_SERVER_URL";

    internal static string? Arg(string[] args, string name)
    {
        string? value = null;
        for (var i = 0; i < args.Length - 1; i++)
        {
            if (string.Equals(args[i], name, StringComparison.Ordinal)) value = args[i + 1];
        }
        return value;
    }

    internal static bool HasArg(string[] args, string name)
        => args.Any(a => string.Equals(a, name, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// "--server" wins, then VELLATOR_SERVER_URL (the launcher's own setting). Without either the
    /// agent cannot reach a relay, which is a usage error.
    /// </summary>
    internal static string ResolveServerUrl(string[] args)
    {
        var url = Arg(args, "--server");
        if (string.IsNullOrWhiteSpace(url)) url = Environment.GetEnvironmentVariable(ServerUrlEnvVar);
        if (string.IsNullOrWhiteSpace(url) || !Uri.TryCreate(url.Trim(), UriKind.Absolute, out var uri)
            || (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps))
            throw new ArgumentException($"The relay server URL is missing or invalid: pass --server URL or set {ServerUrlEnvVar}.", "--server");
        return uri.GetLeftPart(UriPartial.Path).TrimEnd('/');
    }

    /// <summary>
    /// "--auth-session-path" wins; otherwise the folder's own state/auth-session.json, which the
    /// launcher's sign-in writes. Null only when neither a path nor a folder was given.
    /// </summary>
    internal static string? ResolveAuthSessionPath(string[] args)
    {
        var path = Arg(args, "--auth-session-path");
        if (!string.IsNullOrWhiteSpace(path)) return Path.GetFullPath(path);
        var folder = Arg(args, "--folder");
        return string.IsNullOrWhiteSpace(folder)
            ? null
            : Path.Combine(SyncPathSafety.ResolveServiceDirectoryPath(Path.GetFullPath(folder)), "state", "auth-session.json");
    }

    internal static int? ResolveParentPid(string[] args) => PidArg(args, "--parent-pid");

    internal static DateTimeOffset? ResolveParentProcessCreatedAtUtc(string[] args) => UtcArg(args, "--parent-created-at");

    internal static string? ResolveAgentInstanceId(string[] args)
    {
        var id = Arg(args, "--agent-instance-id");
        return string.IsNullOrWhiteSpace(id) ? null : id.Trim();
    }

    internal static int? ResolveRemoteConnectLauncherPid(string[] args) => PidArg(args, "--remote-connect-launcher-pid");

    internal static int? ResolveOwnerPid(string[] args) => PidArg(args, "--owner-pid");

    internal static DateTimeOffset? ResolveOwnerProcessCreatedAtUtc(string[] args) => UtcArg(args, "--owner-created-at");

    private static int? PidArg(string[] args, string name)
        => int.TryParse(Arg(args, name), NumberStyles.None, CultureInfo.InvariantCulture, out var pid) && pid > 0 ? pid : null;

    private static DateTimeOffset? UtcArg(string[] args, string name)
        => DateTimeOffset.TryParse(Arg(args, name), CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var at)
            ? at.ToUniversalTime()
            : null;
}
