using System.Reflection;

namespace VellaTor.Launcher.Cross;

internal static class LauncherRuntimeOptions
{
    public static bool UsesStoreManagedUpdates
        => IsStoreManagedDistribution(ResolveDistributionChannel());

    /// <summary>
    /// Microsoft Store 配布ビルド判定。EntryAssembly の
    /// AssemblyMetadata("VellaTorDistributionChannel") = "MicrosoftStore" のみが
    /// True。
    /// </summary>
    internal static bool IsStoreManagedDistribution(string? channel)
        => string.Equals(channel, "MicrosoftStore", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Only "1" or "true" in any case enables it; "yes" does not.
    /// </summary>
    public static bool UiAutomationMode =>
        string.Equals(Environment.GetEnvironmentVariable("VELLATOR_UI_AUTOMATION"), "1", StringComparison.Ordinal) ||
        string.Equals(Environment.GetEnvironmentVariable("VELLATOR_UI_AUTOMATION"), "true", StringComparison.OrdinalIgnoreCase);

    public static int? QaControlPort
    {
        get
        {
            var raw = Environment.GetEnvironmentVariable("VELLATOR_QA_CONTROL_PORT");
            if (string.IsNullOrWhiteSpace(raw))
            {
                return null;
            }

            // Non-numeric, zero, negative or above 65535 values give null, as if unset.
            return int.TryParse(raw, out var port) && port is > 0 and < 65536 ? port : null;
        }
    }

    /// <summary>
    /// クリップボードの E2E 動作を有効にするか（<c>VELLATOR_CLIPBOARD_E2E_ENABLED</c>）。
    /// 未設定は既定で有効。<c>0</c>/<c>false</c> で無効。
    /// </summary>
    public static bool ClipboardE2eEnabled
    {
        get
        {
            var raw = Environment.GetEnvironmentVariable("VELLATOR_CLIPBOARD_E2E_ENABLED");
            // Anything but exact "0" or "false" in any case leaves it enabled, including unset,
            // empty or "no".
            if (string.Equals(raw, "0", StringComparison.Ordinal) ||
                string.Equals(raw, "false", StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            return true;
        }
    }

    /// <summary>
    /// 専用プロフィールで動いているか。UI 自動化モード、または
    /// <c>VELLATOR_APPDATA_DIR</c> が指定されているときに true。
    /// </summary>
    public static bool IsIsolatedProfile =>
        UiAutomationMode || !string.IsNullOrWhiteSpace(Environment.GetEnvironmentVariable("VELLATOR_APPDATA_DIR"));

    /// <summary>
    /// A QA profile started with <c>VELLATOR_FORCE_SIGNED_OUT=1</c> behaves as signed out: no
    /// account poll runs. Only an isolated profile honours it.
    /// </summary>
    internal static bool ForceSignedOutProfile =>
        IsIsolatedProfile && Environment.GetEnvironmentVariable("VELLATOR_FORCE_SIGNED_OUT") == "1";

    /// <summary>QA 用の保存先として安全な専用プロフィールが指定されているか。</summary>
    internal static bool HasIsolatedQaStorage =>
        ResolveSafeQaStorageProfile(
            Environment.GetEnvironmentVariable("VELLATOR_APPDATA_DIR"),
            GetDefaultAppDataFolder()) != null;

    /// <summary>
    /// Gives the full path only when it is fully qualified, already exists as a directory, has no
    /// reparse point in it or any ancestor, and is neither the default AppData folder nor under its
    /// Pelverel or VellaTor roots. Every other case gives null.
    /// </summary>
    internal static string? ResolveSafeQaStorageProfile(string? configured, string defaultAppData)
    {
        if (string.IsNullOrWhiteSpace(configured) || !Path.IsPathFullyQualified(configured))
            return null;
        try
        {
            // Both paths are normalized the same way before being compared.
            var appData = NormalizeMacSystemRootAlias(Path.GetFullPath(defaultAppData));
            if (!HasPhysicalExistingPathComponents(appData))
                return null;
            // 既定のデータディレクトリとその配下は QA 用に指定できない。
            return ResolveLocalizationSettingsDirectory(
                NormalizeMacSystemRootAlias(Path.GetFullPath(configured)),
                appData);
        }
        catch (Exception ex) when (
            ex is System.ArgumentException or System.IO.IOException
            or System.UnauthorizedAccessException or System.NotSupportedException)
        {
            return null;
        }
    }

    /// <summary>
    /// A missing component is skipped and its parent checked, so a folder not yet created passes
    /// when no existing ancestor is a reparse point.
    /// </summary>
    private static bool HasPhysicalExistingPathComponents(string fullPath)
    {
        for (var candidate = fullPath;
             !string.IsNullOrEmpty(candidate);
             candidate = Path.GetDirectoryName(candidate))
        {
            try
            {
                if ((File.GetAttributes(candidate) & FileAttributes.ReparsePoint) != 0)
                    return false;
            }
            catch (FileNotFoundException) { /* 存在しない要素は親をたどって確認する。 */ }
            catch (DirectoryNotFoundException) { /* 同上。 */ }

            if (string.Equals(
                    Path.GetDirectoryName(candidate), candidate, StringComparison.Ordinal))
                break;
        }
        return true;
    }

    /// <summary>
    /// Ignores case on every platform. The separator is appended so "/a/VellaTor2" is not taken as
    /// under "/a/VellaTor".
    /// </summary>
    private static bool IsSamePathOrDescendant(string path, string root)
    {
        if (string.Equals(path, root, StringComparison.OrdinalIgnoreCase))
            return true;
        var prefix = root.EndsWith(Path.DirectorySeparatorChar)
            ? root
            : root + Path.DirectorySeparatorChar;
        return path.StartsWith(prefix, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// パスとその祖先のいずれにもリパースポイント（シンボリックリンク等）が
    /// 含まれないことを確認する。
    /// </summary>
    internal static bool HasPhysicalPathComponents(string fullPath)
    {
        // A missing component makes File.GetAttributes throw; the caller passes a directory known
        // to exist and catches IO errors.
        for (var candidate = fullPath;
             !string.IsNullOrEmpty(candidate);
             candidate = Path.GetDirectoryName(candidate))
        {
            if ((File.GetAttributes(candidate) & FileAttributes.ReparsePoint) != 0)
                return false;

            if (string.Equals(
                    Path.GetDirectoryName(candidate), candidate, StringComparison.Ordinal))
                break;
        }
        return true;
    }

    public static string GetAppDataFolder()
    {
        var overridePath = Environment.GetEnvironmentVariable("VELLATOR_APPDATA_DIR");
        if (!string.IsNullOrWhiteSpace(overridePath))
        {
            // Returned as given, without qualifying, resolving or normalizing, unlike the
            // localization and QA paths.
            return overridePath;
        }

        return GetDefaultAppDataFolder();
    }

    /// <summary>
    /// 言語設定／端末表示名の保存先ディレクトリを決める。専用プロフィールが
    /// 指定されていれば、まだ存在しない場合も含めてそこを使い、未指定なら既定の
    /// AppData フォルダを使う。不正な指定では null を返す。
    /// </summary>
    internal static string GetLocalizationSettingsDirectory()
    {
        var overridePath = Environment.GetEnvironmentVariable("VELLATOR_APPDATA_DIR");
        var defaultAppData = GetDefaultAppDataFolder();
        return ResolveLocalizationSettingsDirectory(
            overridePath,
            defaultAppData,
            allowMissing: true);
    }

    internal static string? ResolveLocalizationSettingsDirectory(
        string? overridePath, string defaultAppData, bool allowMissing = false)
    {
        // A blank override means the default folder, returned without checks.
        if (string.IsNullOrWhiteSpace(overridePath))
            return defaultAppData;
        try
        {
            // Relative paths are refused rather than resolved against the working directory.
            if (!Path.IsPathFullyQualified(overridePath))
                return null;
            var fullPath = Path.GetFullPath(overridePath);
            var existingBoundary = fullPath;
            // Walks up to the nearest existing directory. Without allowMissing any missing part
            // fails; with it, a file or link in its place still fails. E.g. /p/new/sub with only
            // /p present checks /p.
            while (!Directory.Exists(existingBoundary))
            {
                if (!allowMissing || File.Exists(existingBoundary) ||
                    new FileInfo(existingBoundary).LinkTarget != null)
                {
                    return null;
                }
                var parent = Path.GetDirectoryName(existingBoundary);
                if (string.IsNullOrEmpty(parent) ||
                    string.Equals(parent, existingBoundary, StringComparison.Ordinal))
                {
                    return null;
                }
                existingBoundary = parent;
            }

            if (!HasPhysicalPathComponents(existingBoundary))
                return null;

            // Only the AppData folder itself is refused, not every folder under it, while the
            // Pelverel and VellaTor roots refuse themselves and all descendants. E.g.
            // AppData\Other is accepted, AppData\VellaTor\p is refused. Comparison ignores case.
            var appDataFull = Path.GetFullPath(defaultAppData);
            var pelverelRoot = Path.GetFullPath(Path.Combine(
                appDataFull,
                "Pelverel"));
            var vellaTorRoot = Path.GetFullPath(
                Path.Combine(appDataFull, "VellaTor"));

            // 既定の AppData そのものと、共有のデータルート配下は専用プロフィールとして扱わない。
            return string.Equals(fullPath, appDataFull, StringComparison.OrdinalIgnoreCase) ||
                   IsSamePathOrDescendant(fullPath, pelverelRoot) ||
                   IsSamePathOrDescendant(fullPath, vellaTorRoot)
                ? null
                : fullPath;
        }
        catch (Exception ex) when (
            ex is ArgumentException or IOException
            or UnauthorizedAccessException or NotSupportedException)
        {
            return null;
        }
    }

    private static string GetDefaultAppDataFolder()
    {
        if (System.Runtime.InteropServices.RuntimeInformation.IsOSPlatform(System.Runtime.InteropServices.OSPlatform.OSX))
        {
            // Shared Pelverel／VellaTor root. ProductAppDataPaths decides
            // whether this shared root or a product-specific namespace is visible.
            return Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
                "Library",
                "Application Support");
        }

        return Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
    }

    /// <summary>
    /// The native tester identity is configured when <c>VELLATOR_NATIVE_TESTER_PROFILE</c> names a
    /// fully qualified profile path; the QA control port and UI automation flag come with it.
    /// </summary>
    public static bool TryGetNativeTesterIdentityConfiguration(out string profilePath, out int? controlPort, out bool uiAutomation)
    {
        profilePath = Environment.GetEnvironmentVariable("VELLATOR_NATIVE_TESTER_PROFILE")?.Trim() ?? string.Empty;
        controlPort = QaControlPort;
        uiAutomation = UiAutomationMode;
        return profilePath.Length > 0 && Path.IsPathFullyQualified(profilePath);
    }

    /// <summary>
    /// True while the profile holds the account encryption transition marker
    /// (<c>account-e2e-transition.pending</c>): account-bound folder changes then wait for it.
    /// </summary>
    public static bool IsAccountEncryptionTransitionPending()
        => File.Exists(GetVellaTorPath("account-e2e-transition.pending"));

    public static string GetVellaTorPath(params string[] segments)
        => VellaTor.Core.Paths.ProductAppDataPaths.ResolveProductDataPath(
            GetAppDataFolder(), segments);

    /// <summary>
    /// Contact のデータフォルダ（<c>contact-security-v2</c>）の絶対パスを返す。
    /// 専用プロフィールで保存先が完全修飾パスとして指定されていない場合や、
    /// パスを解決できない場合は null。
    /// </summary>
    internal static string? TryGetContactSecurityRoot()
    {
        var overridePath = Environment.GetEnvironmentVariable("VELLATOR_APPDATA_DIR");

        // In an isolated profile a missing or relative override gives null instead of falling back
        // to the shared default folder.
        if (IsIsolatedProfile)
        {
            if (string.IsNullOrWhiteSpace(overridePath) ||
                !Path.IsPathFullyQualified(overridePath))
            {
                return null;
            }
        }

        try
        {
            var root = string.IsNullOrWhiteSpace(overridePath)
                ? GetAppDataFolder()
                : overridePath;
            if (string.IsNullOrWhiteSpace(root) || !Path.IsPathFullyQualified(root))
                return null;

            return NormalizeMacSystemRootAlias(Path.GetFullPath(
                VellaTor.Core.Paths.ProductAppDataPaths.ResolveProductDataPath(
                    root, "contact-security-v2")));
        }
        catch
        {
            // Any exception, not only IO errors, gives null here.
            return null;
        }
    }

    internal static string NormalizeMacSystemRootAlias(string fullPath)
        => VellaTor.Core.Paths.MacSystemRootAlias.Normalize(fullPath);

    private static string? ResolveDistributionChannel()
    {
        var entryAssembly = System.Reflection.Assembly.GetEntryAssembly();
        // With no entry assembly there is no channel, so the build is not treated as a store
        // install.
        if (entryAssembly is null)
        {
            return null;
        }

        // The key must match exactly, case included; the value is compared ignoring case.
        return entryAssembly.GetCustomAttributes<System.Reflection.AssemblyMetadataAttribute>()
            .FirstOrDefault(attribute => string.Equals(attribute.Key, "VellaTorDistributionChannel", StringComparison.Ordinal))
            ?.Value;
    }
}
