using System.Runtime.Versioning;
using Microsoft.Win32;
using VellaTor.Core.Diagnostics;
using VellaTor.Launcher.Cross.Diagnostics;

namespace VellaTor.Launcher.Cross.Services;

/// <summary>
/// Applies and repairs the login item on every launch.
///
/// On Windows the <c>Run</c> entry is reconciled at startup, so an entry that is
/// stale, missing or still under the legacy value name is rewritten. On macOS the
/// login item is ensured or removed through <see cref="LoginItemManager"/>.
///
/// What this will and will not do, deliberately:
/// - never touches the login item when the policy says to leave it alone,
/// - never registers a launch target that is not a stable installed application path, and
/// - never reports a failure unless it could not be repaired.
/// </summary>
internal static class StartupRegistration
{
    // Value name of the Windows Run entry.
    internal const string WindowsRunName = "Pelverel";

    /// <summary>
    /// The legacy VellaTor value name some early Windows installs were registered
    /// under. It is deleted whenever the Run entry is applied, so two launchers
    /// never start at boot.
    /// </summary>
    internal const string LegacyWindowsRunName = "VellaTor";

    /// <summary>
    /// Repairs the current platform's login item according to the startup policy
    /// and returns the supervisor's give-up report, if there was one.
    /// </summary>
    public static string? Apply(bool userEnabled)
    {
        // Store-managed Windows builds return here, before any Run-key or login-item work, so they
        // never report a supervisor give-up.
        if (OperatingSystem.IsWindows() && LauncherRuntimeOptions.UsesStoreManagedUpdates)
        {
            DiagLog.Step("STARTUP", "Microsoft Store startup task is available only in a Store build");
            return null;
        }

        // Windows: reconcile the Run entry whenever the policy acts on the login item.
        if (OperatingSystem.IsWindows()
            && LoginItemPolicy.Decide(
                    userEnabled,
                    LauncherRuntimeOptions.IsIsolatedProfile,
                    LoginItemPolicy.IsSuppressedByEnvironment()).Action
                != LoginItemAction.Leave)
        {
            // This repair runs before the login-item path below. It catches its own exceptions, so
            // a registry failure never stops that path.
            RepairWindowsRunEntryAtStartup(userEnabled);
        }

        LoginItemPlatform platform = LoginItemManager.DetectPlatform();
        // An unresolved launch target is passed on as an empty string, not null.
        string target = LoginItemManager.ResolveLaunchTarget(platform, Environment.ProcessPath) ?? string.Empty;
        string home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);

        return ApplyLoginItem(
            userEnabled,
            LauncherRuntimeOptions.IsIsolatedProfile,
            LoginItemPolicy.IsSuppressedByEnvironment(),
            platform,
            home,
            target);
    }

    /// <summary>
    /// The decision is kept out of the platform lookups: the policy and the
    /// stability check (<see cref="LoginItemManager.IsStableInstallTarget"/>)
    /// get every input as a value.
    /// </summary>
    internal static string? ApplyLoginItem(
        bool userEnabled,
        bool isolatedProfile,
        bool suppressedByEnvironment,
        LoginItemPlatform platform,
        string? home,
        string? launchTarget)
    {
        // Every exception ends in null. A give-up report already consumed below is then not
        // returned, though it was already logged and sent.
        try
        {
            LoginItemDecision decision = LoginItemPolicy.Decide(
                userEnabled, isolatedProfile, suppressedByEnvironment);
            // Returning on Leave comes before the give-up report is read, so a left-alone login
            // item never consumes it.
            if (decision.Action == LoginItemAction.Leave)
            {
                DiagLog.Step("STARTUP", "login item untouched: " + decision.Reason);
                return null;
            }

            if (!LoginItemManager.IsStableInstallTarget(
                    platform, home, launchTarget, "/Applications"))
            {
                DiagLog.Step("STARTUP",
                    $"login item untouched: '{launchTarget}' is not a stable installed application path");
                return null;
            }

            var manager = new LoginItemManager(platform, home, launchTarget);
            // The report is read before branching, so it is returned whether the item is then
            // removed or ensured.
            string? supervisorGaveUp = ReportSupervisorGiveUp(manager);

            if (decision.Action == LoginItemAction.Remove)
            {
                bool removed = RemoveLoginItem(manager, platform);
                DiagLog.Step("STARTUP", removed ? $"login item removed ({manager.EntryPath})" : "login item already absent");
                return supervisorGaveUp;
            }

            // The state before Ensure is what tells apart a present, migrated, repaired or freshly
            // registered item in the log and telemetry.
            LoginItemStatus before = manager.Inspect();
            LoginItemStatus status = EnsureLoginItem(manager, platform);

            switch (status.State)
            {
            case LoginItemState.Registered:
                // The LegacyNonSupervised test must stay ahead of the plain Stale branch, or a
                // migration would be reported as a repair.
                if (before.State == LoginItemState.Registered)
                {
                    DiagLog.Ok("STARTUP", $"login item present ({status.EntryPath})");
                }
                else if (before.State == LoginItemState.Stale
                    && before.StaleKind == LoginItemStaleKind.LegacyNonSupervised)
                {
                    // Old entry replaced, not a broken one repaired: its launcher
                    // was never restarted after an unexpected exit, so a crash took
                    // every folder offline until the next boot.
                    DiagLog.Step("STARTUP", "login item migrated to the supervised form: " + status.Detail);
                    Telemetry.CaptureNotice(
                        "Start-at-login was migrated to the supervised form. Until this launch an "
                        + "unexpected launcher exit was never restarted, so a crash stopped every "
                        + "folder syncing.",
                        "startup", "login-item-supervisor-migrated");
                }
                else if (before.State == LoginItemState.Stale)
                {
                    DiagLog.Step("STARTUP", "login item repaired: " + status.Detail);
                    Telemetry.CaptureNotice(
                        $"Start-at-login entry was stale and has been repaired (was: {before.RegisteredTarget}; {before.Detail}).",
                        "startup", "login-item-stale-repaired");
                }
                else
                {
                    DiagLog.Ok("STARTUP", $"login item registered ({status.EntryPath})");
                }
                break;
            // This guarded case must precede the plain Unavailable case. Off macOS, Unavailable is
            // only logged and no notice is sent.
            case LoginItemState.Unavailable when platform == LoginItemPlatform.MacOS:
                // macOS could not offer a login item at all.
                DiagLog.Fail("STARTUP", "login item", status.Detail);
                Telemetry.CaptureNotice(
                    $"Start-at-login could not be registered on macOS: {status.Detail}. " +
                    "This device will not resume syncing after a reboot.",
                    "startup", "login-item-unsupported-macos");
                break;
            case LoginItemState.Unavailable:
                DiagLog.Step("STARTUP", $"login item not applicable: {status.Detail}");
                break;
            // Every state other than Registered and Unavailable lands here.
            default:
                // Registration failed; the cause is in Detail.
                DiagLog.Fail("STARTUP", "login item", "could not register: " + status.Detail);
                Telemetry.CaptureNotice(
                    $"Start-at-login could not be registered ({status.State}): {status.Detail}. " +
                    "This device will not resume syncing after a reboot.",
                    "startup", "login-item-register-failed");
                break;
            }

            return supervisorGaveUp;
        }
        catch (Exception ex)
        {
            DiagLog.Fail("STARTUP", "login item", "unexpected failure", ex);
            Telemetry.CaptureError("Start-at-login registration failed unexpectedly", ex);
            return null;
        }
    }

    /// <summary>
    /// Consumes the supervisor's give-up report. Once its retry budget is spent the
    /// supervisor stops relaunching the launcher; the report is logged, sent as a
    /// notice and returned to the caller.
    /// </summary>
    internal static string? ReportSupervisorGiveUp(LoginItemManager manager)
    {
        string? pid = manager.ConsumeSupervisorGiveUp();
        // Null and empty both mean no give-up happened.
        if (string.IsNullOrEmpty(pid))
        {
            return null;
        }

        DiagLog.Fail("STARTUP", "login supervisor", $"gave up restarting the launcher ({pid})");
        Telemetry.CaptureNotice(
            $"The login supervisor exhausted its restart budget and stopped relaunching Pelverel ({pid}). " +
            "Every folder on this device stopped syncing until this start.",
            "startup",
            "login-supervisor-gave-up");
        return pid;
    }

    /// <summary>
    /// Applies or removes start-at-login at runtime without restarting: the Windows
    /// Run registry value, or the macOS login item.
    ///
    /// Runs the registry and login-item work on a background thread, because it is
    /// synchronous I/O that must not freeze the UI thread, which awaits this from a
    /// settings toggle's handler.
    /// </summary>
    internal static async Task<bool> TryApplyAsync(bool enabled)
    {
        // Same stand-down as Apply: when the policy leaves the login item alone,
        // nothing is touched and the toggle is reported as applied.
        if (LoginItemPolicy.Decide(
                enabled,
                LauncherRuntimeOptions.IsIsolatedProfile,
                LoginItemPolicy.IsSuppressedByEnvironment()).Action == LoginItemAction.Leave)
        {
            // Leave reports success, so the settings toggle stays as the user set it.
            return true;
        }

        try
        {
            if (OperatingSystem.IsWindows())
            {
                if (LauncherRuntimeOptions.UsesStoreManagedUpdates)
                {
                    // Store-managed Windows builds report the toggle as not applied.
                    return false;
                }

                // The repeated platform check inside the lambda lets the platform analyzer accept
                // the Windows-only call.
                return await Task.Run(() =>
                    OperatingSystem.IsWindows() && ApplyWindowsRunEntry(enabled));
            }

            // Login item: same false-on-failure contract the UI relies on.
            return await Task.Run(() =>
            {
                LoginItemPlatform platform = LoginItemManager.DetectPlatform();
                string? target = LoginItemManager.ResolveLaunchTarget(platform, Environment.ProcessPath);
                string? home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);

                // The same stability rule Apply enforces. Without it toggling
                // start-at-login here would register a development checkout.
                if (string.IsNullOrWhiteSpace(target)
                    || !LoginItemManager.IsStableInstallTarget(
                        platform, home, target, "/Applications"))
                {
                    // Without a stable installed path the toggle fails, and nothing is registered
                    // or removed.
                    return false;
                }

                var manager = new LoginItemManager(platform, home, target);
                if (!manager.IsSupported)
                {
                    return false;
                }

                if (enabled)
                {
                    // Only Registered counts as success; Unavailable or a failed state returns
                    // false.
                    return EnsureLoginItem(manager, platform).State == LoginItemState.Registered;
                }

                // Remove's result is ignored. Success is judged by re-inspecting, so an item that
                // was already absent also counts.
                RemoveLoginItem(manager, platform);
                return manager.Inspect().State == LoginItemState.NotRegistered;
            });
        }
        catch
        {
            // This also covers the IOException thrown when the legacy macOS job cannot be retired.
            return false;
        }
    }

    // --- Seams: the cores below take their IO edge as a parameter so they can be
    // driven with fakes. ---

    /// <summary>
    /// Retires a legacy macOS relaunch job, then registers the login item.
    /// </summary>
    internal static LoginItemStatus EnsureLoginItem(
        LoginItemManager manager,
        LoginItemPlatform platform,
        Func<bool>? retireMacRelaunchJob = null)
    {
        // The legacy job is retired first. If that fails, an IOException is thrown and Ensure
        // never runs.
        RetireLegacyMacRelaunchJob(manager, platform, retireMacRelaunchJob);
        return manager.Ensure();
    }

    /// <summary>
    /// Retires a legacy macOS relaunch job, then removes the login item.
    /// </summary>
    internal static bool RemoveLoginItem(
        LoginItemManager manager,
        LoginItemPlatform platform,
        Func<bool>? retireMacRelaunchJob = null)
    {
        RetireLegacyMacRelaunchJob(manager, platform, retireMacRelaunchJob);
        return manager.Remove();
    }

    private static void RetireLegacyMacRelaunchJob(
        LoginItemManager manager,
        LoginItemPlatform platform,
        Func<bool>? retireMacRelaunchJob)
    {
        // Retiring happens only on macOS and only when the current item is the legacy launchctl
        // kind. This Inspect is separate from any the caller made.
        if (platform != LoginItemPlatform.MacOS
            || manager.Inspect().StaleKind != LoginItemStaleKind.LegacyMacosLaunchctl)
        {
            return;
        }

        // The parameter lets tests replace the launchctl call.
        Func<bool> retire = retireMacRelaunchJob ?? RetireMacRelaunchJob;
        if (!retire())
        {
            throw new IOException("The previous macOS relaunch job could not be retired.");
        }
    }

    #pragma warning disable CA1416 // guaranteed Windows guard before every runtime call below
    /// <summary>
    /// Removes the legacy launchd job. Exit code 3 is launchd's no-such-process
    /// answer and already satisfies the desired absent state.
    /// </summary>
    private static bool RetireMacRelaunchJob()
    {
        if (!OperatingSystem.IsMacOS())
        {
            // Off macOS this reports failure, so a MacOS platform value on another OS makes the
            // caller throw.
            return false;
        }

        try
        {
            var start = new System.Diagnostics.ProcessStartInfo("/bin/launchctl")
            {
                UseShellExecute = false,
                CreateNoWindow = true,
            };
            // ArgumentList passes each argument as a separate argument, with no shell quoting.
            start.ArgumentList.Add("remove");
            start.ArgumentList.Add("com.pelverel.launcher");
            using System.Diagnostics.Process? process = System.Diagnostics.Process.Start(start);
            if (process is null)
            {
                return false;
            }

            // The wait is 5 s, then a kill with 1 s to settle. A timeout counts as failure even if
            // the job was removed.
            if (!process.WaitForExit(5000))
            {
                process.Kill();
                process.WaitForExit(1000);
                return false;
            }

            return process.ExitCode is 0 or 3;
        }
        catch
        {
            return false;
        }
    }

    [SupportedOSPlatform("windows")]
    private static bool ApplyWindowsRunEntry(bool enabled)
    {
        // Absolute, quoted EXE path with no arguments.
        string? exe = Environment.ProcessPath;
        // Development runs are rejected before the registry is opened: no process path, not an
        // .exe, or the dotnet host.
        if (string.IsNullOrWhiteSpace(exe)
            || !string.Equals(Path.GetExtension(exe), ".exe", StringComparison.OrdinalIgnoreCase)
            || string.Equals(Path.GetFileName(exe), "dotnet.exe", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        using RegistryKey? run = Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run", writable: true);
        if (run is null)
        {
            return false;
        }

        return ApplyRunValues(new RegistryRunValues(run), exe, enabled);
    }

    [SupportedOSPlatform("windows")]
    private sealed class RegistryRunValues : IRunValues
    {
        private readonly RegistryKey key;

        public RegistryRunValues(RegistryKey key)
        {
            this.key = key;
        }

        /// <summary>
        /// Non-string values read as null, so such a value is treated as absent.
        /// </summary>
        public string? Get(string name) => key.GetValue(name) as string;
        public void Set(string name, string value) => key.SetValue(name, value, RegistryValueKind.String);
        /// <summary>
        /// Deleting a missing value is a no-op, so every delete here is safe to repeat.
        /// </summary>
        public void Delete(string name) => key.DeleteValue(name, throwOnMissingValue: false);
    }

    /// <summary>Access to the values of the Run key, so the cores below can be driven with a fake.</summary>
    internal interface IRunValues
    {
        string? Get(string name);
        void Set(string name, string value);
        void Delete(string name);
    }

    /// <summary>
    /// The Windows apply: sets or deletes the stable value name and always deletes
    /// the legacy VellaTor value, so two boot-time launchers never race.
    /// </summary>
    internal static bool ApplyRunValues(IRunValues run, string target, bool enabled)
    {
        // The quotes keep a path with spaces as one command. For example, C:\Apps\My App\app.exe
        // is stored as "C:\Apps\My App\app.exe" with its quotes.
        string quoted = "\"" + target + "\"";
        // The legacy value is deleted first, whether enabling or disabling.
        run.Delete(LegacyWindowsRunName);
        if (enabled)
        {
            run.Set(WindowsRunName, quoted);
        }
        else
        {
            run.Delete(WindowsRunName);
        }

        // The result is verified by reading back, and the match is exact: an unquoted value
        // pointing at the same exe fails.
        return enabled
            ? string.Equals(run.Get(WindowsRunName), quoted, StringComparison.Ordinal)
            : run.Get(WindowsRunName) is null;
    }

    /// <summary>
    /// Per-boot Windows reconciliation: runs on every normal launch so the Run
    /// entry is repaired, not only on the next toggle.
    /// </summary>
    internal static bool RepairRunValues(
        IRunValues run, string target, bool userEnabled, Func<string, bool> fileExists)
    {
        // Returns true when the key was changed. After a rewrite it returns the rewrite's
        // read-back result.
        string? legacy = run.Get(LegacyWindowsRunName);
        string? current = run.Get(WindowsRunName);
        if (legacy is null && current is null)
        {
            // With neither name present nothing is written, even when enabled. Only toggling
            // creates a fresh entry.
            return false;
        }

        // When opted out, only the legacy value is removed and the current value stays in place.
        if (!userEnabled)
        {
            // Startup opted out: a leftover legacy value is stale by definition.
            if (legacy is null)
            {
                return false;
            }

            run.Delete(LegacyWindowsRunName);
            return true;
        }

        // Trim strips the quotes ApplyRunValues adds, so "C:\Apps\app.exe" with quotes is checked
        // as C:\Apps\app.exe. A value with arguments after the quotes counts as unreachable.
        bool targetIsReachable = current is not null && fileExists(current.Trim('"'));
        if (legacy is null && targetIsReachable)
        {
            // Steady state: exactly one reachable value, so the key is left alone.
            return false;
        }

        // Instability is checked only after the steady state, so a reachable value is never
        // disturbed by a development run.
        if (!IsStableWindowsInstallPath(target))
        {
            // Not an installed exe: a legacy value is still stale, but a current
            // value must stay untouched so this run does not replace it.
            if (legacy is null)
            {
                return false;
            }

            run.Delete(LegacyWindowsRunName);
            return true;
        }

        // A reachable current value is kept even if it points at a different exe than this
        // process.
        if (legacy is not null && targetIsReachable)
        {
            run.Delete(LegacyWindowsRunName);
            return true;
        }

        // Reached when the current value is missing or unreachable. The notice is sent before the
        // rewrite, so it goes out even if the read-back fails.
        Telemetry.CaptureNotice(
            "windows start-at-login Run entry was stale or legacy; rewritten",
            "startup",
            "windows-run-entry-repaired");
        return ApplyRunValues(run, target, true);
    }

    /// <summary>
    /// Whether <paramref name="target"/> looks like an installed exe rather than a
    /// build output (inside a bin or obj directory) or the dotnet host.
    /// Pure string check.
    /// </summary>
    internal static bool IsStableWindowsInstallPath(string target)
    {
        // Forward slashes are normalised first. The loop skips the last segment, so only
        // directories count: C:\src\app\bin\Release\app.exe fails, C:\Apps\App\app.exe passes.
        string[] parts = target.Replace('/', '\\').Split('\\');
        for (int i = 0; i + 1 < parts.Length; i++)
        {
            if (parts[i].Equals("bin", StringComparison.OrdinalIgnoreCase)
                || parts[i].Equals("obj", StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }
        }

        return !parts[^1].Equals("dotnet.exe", StringComparison.OrdinalIgnoreCase);
    }
    #pragma warning restore CA1416

    /// <summary>
    /// Windows counterpart of the per-launch login-item repair. Never touches a
    /// development run (no ProcessPath, not an .exe, or the dotnet host). See
    /// <see cref="RepairRunValues"/> for the core.
    /// </summary>
    [SupportedOSPlatform("windows")]
    internal static void RepairWindowsRunEntryAtStartup(bool userEnabled)
    {
        // These are the same development-run rules as ApplyWindowsRunEntry; no registry access
        // happens for such runs.
        string? exe = Environment.ProcessPath;
        if (string.IsNullOrWhiteSpace(exe)
            || !string.Equals(Path.GetExtension(exe), ".exe", StringComparison.OrdinalIgnoreCase)
            || string.Equals(Path.GetFileName(exe), "dotnet.exe", StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        // Failures are only reported, so Apply always goes on to the login-item step.
        try
        {
            using RegistryKey? run = Registry.CurrentUser.CreateSubKey(
                @"Software\Microsoft\Windows\CurrentVersion\Run", writable: true);
            if (run is null)
            {
                return;
            }

            RepairRunValues(new RegistryRunValues(run), exe, userEnabled, System.IO.File.Exists);
        }
        catch (Exception ex)
        {
            Telemetry.CaptureError("windows Run entry repair failed", ex);
        }
    }
}
