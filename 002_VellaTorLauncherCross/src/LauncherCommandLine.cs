/*
 * Turns launcher arguments into an options record and then copies those values into VELLATOR_*
 * environment variables. Parse reads the arguments once, moving left to right. TrySplit may move
 * the shared index past a value it has used. Arguments it does not know are skipped, and if a flag
 * is repeated, the last one wins. Parse returns on the first error with a record that has only
 * Error set, so Apply sets nothing for it.
 */
namespace VellaTor.Launcher.Cross;

/// <summary>
/// Launcher の起動引数の解析結果。値は VELLATOR_* 系の
/// 環境変数へそのまま流し込まれるため、string のまま扱う。
/// </summary>
public sealed record LauncherCommandLineOptions(
    string? ProfileDirectory,
    string? WindowTitle,
    string? DeviceName,
    string? Error)
{
    public bool HasError => Error != null;
}

/// <summary>
/// Pelverel Launcher の起動引数解析。
/// <c>--profile</c> / <c>--window-title</c> / <c>--device-name</c> を受け付け、
/// <c>--multi-instance</c> は <c>--profile</c> なしでは拒否する。
/// </summary>
public static class LauncherCommandLine
{
    public const string ProfileFlag = "--profile";
    /// <summary>
    /// 複数起動の指定。同じプロフィールディレクトリを共有しないよう、
    /// <c>--profile</c> と併用したときだけ受け付ける。環境変数には反映しない。
    /// </summary>
    public const string MultiInstanceFlag = "--multi-instance";
    public const string WindowTitleFlag = "--window-title";
    public const string DeviceNameFlag = "--device-name";

    public static LauncherCommandLineOptions Parse(IReadOnlyList<string> args)
    {
        string? profileDirectory = null;
        string? windowTitle = null;
        string? deviceName = null;
        var multiInstance = false;

        for (var index = 0; index < args.Count; index++)
        {
            // A null entry becomes an empty string, which matches no flag, so it is skipped.
            var arg = args[index] ?? string.Empty;

            if (Matches(arg, MultiInstanceFlag))
            {
                // --profile の有無は解析後にまとめて確認する。
                multiInstance = true;
                continue;
            }

            string? value;
            string flag;
            // These three calls are chained, so the first flag that matches decides both the value
            // and the flag name used in error messages.
            if (TrySplit(args, ref index, ProfileFlag, out value)) flag = ProfileFlag;
            else if (TrySplit(args, ref index, WindowTitleFlag, out value)) flag = WindowTitleFlag;
            else if (TrySplit(args, ref index, DeviceNameFlag, out value)) flag = DeviceNameFlag;
            else continue;

            // A null value means the flag was given without a usable value, for example
            // "--profile" as the last argument, "--profile=" or "--profile --device-name x".
            if (value == null)
            {
                return new LauncherCommandLineOptions(null, null, null, flag + " needs a value.");
            }

            // --profile にアプリのリンクが渡された場合はディレクトリとして扱わずに拒否する。
            if (value != null && ProfileFlag.Equals(flag, StringComparison.Ordinal))
            {
                var trimmed = value.TrimStart();
                if (trimmed.StartsWith("pelverel://", StringComparison.OrdinalIgnoreCase)
                    || trimmed.StartsWith("vellator://", StringComparison.OrdinalIgnoreCase))
                    return new LauncherCommandLineOptions(
                        null, null, null,
                        "--profile must be a directory path; Pelverel links cannot be used as profiles.");
                profileDirectory = value;
            }
            else if (WindowTitleFlag.Equals(flag, StringComparison.Ordinal)) windowTitle = value;
            else deviceName = value;
        }

        // TrySplit never returns a blank value, so profileDirectory is either null or non-blank at
        // this point.
        if (multiInstance && string.IsNullOrWhiteSpace(profileDirectory))
        {
            // 同じプロフィールディレクトリを複数のインスタンスで共有させない。
            return new LauncherCommandLineOptions(
                null,
                null,
                null,
                "--multi-instance needs --profile <directory>. "
                + "Two instances sharing one profile directory would overwrite each other's settings, "
                + "so Pelverel will not do it.");
        }

        // プロフィールディレクトリを絶対パス化する。解決できない値はエラーとして返す。
        if (profileDirectory != null)
        {
            try
            {
                // A relative path is resolved against the current directory, so "p1" run from
                // /home/u becomes /home/u/p1.
                profileDirectory = Path.GetFullPath(profileDirectory);
            }
            catch (Exception ex)
            {
                return new LauncherCommandLineOptions(
                    null, null, null,
                    "--profile is not a usable path: " + ex.Message);
            }
        }

        return new LauncherCommandLineOptions(profileDirectory, windowTitle, deviceName, null);
    }

    /// <summary>
    /// 解析済みの値を環境変数に反映する。VELLATOR_APPDATA_DIR /
    /// VELLATOR_WINDOW_TITLE / VELLATOR_DEVICE_NAME に既に値があれば上書きしない（環境変数が先勝ち）。
    /// </summary>
    public static void Apply(LauncherCommandLineOptions options)
    {
        SetIfAbsent("VELLATOR_APPDATA_DIR", options.ProfileDirectory);
        SetIfAbsent("VELLATOR_WINDOW_TITLE", options.WindowTitle);
        SetIfAbsent("VELLATOR_DEVICE_NAME", options.DeviceName);
    }

    private static void SetIfAbsent(string name, string? value)
    {
        // A null or blank value leaves the variable untouched.
        if (string.IsNullOrWhiteSpace(value)) return;
        // A variable that already holds a non-blank value wins over the command line.
        if (!string.IsNullOrWhiteSpace(Environment.GetEnvironmentVariable(name))) return;
        Environment.SetEnvironmentVariable(name, value);
    }

    private static bool Matches(string arg, string flag)
        => string.Equals(arg, flag, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// `--flag value` と `--flag=value` の両方を受け付ける。<paramref name="value"/> は
    /// 値が与えられなかった場合 null。
    /// </summary>
    private static bool TrySplit(IReadOnlyList<string> args, ref int index, string flag, out string? value)
    {
        var arg = args[index] ?? string.Empty;
        value = null;

        // The prefix is matched without regard to case, so "--Profile=C:\p" gives "C:\p".
        if (arg.StartsWith(flag + "=", StringComparison.OrdinalIgnoreCase))
        {
            var inner = arg[(flag.Length + 1)..];
            value = string.IsNullOrWhiteSpace(inner) ? null : inner;
            return true;
        }

        if (!Matches(arg, flag)) return false;

        // The next argument is taken as the value only if it is non-blank and does not start with
        // "--". A value that does begin with "--" can therefore only be given in the
        // "--flag=value" form.
        if (index + 1 < args.Count && !string.IsNullOrWhiteSpace(args[index + 1])
            && !args[index + 1].StartsWith("--", StringComparison.Ordinal))
            value = args[++index];

        return true;
    }
}
