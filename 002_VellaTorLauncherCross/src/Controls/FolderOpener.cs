using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using VellaTor.Core.Diagnostics;

namespace VellaTor.Launcher.Cross.Controls;

/// <summary>
/// Launches the platform file manager for a local folder, opens files with
/// their default application and reveals files in their containing folder.
/// </summary>
internal static class FolderOpener
{
    internal static Func<string, bool>? TryOpenOverride { get; set; }

    public static bool TryOpen(string folderPath)
    {
        if (string.IsNullOrWhiteSpace(folderPath) || !Directory.Exists(folderPath))
            return false;

        // The override runs only after the existence check, so missing paths are still rejected,
        // and it skips the launch and the usage event.
        if (TryOpenOverride != null) return TryOpenOverride(folderPath);

        if (!Launch(CreateStartInfo(folderPath), "open_folder")) return false;
        CaptureFeatureUsed("open_folder");
        return true;
    }

    /// <summary>
    /// Opens an existing file with the user's default application. When the
    /// launcher is <c>xdg-open</c>, its exit code is observed in the
    /// background and a failed open is reported through
    /// <paramref name="openFailed"/>.
    /// </summary>
    /// <param name="filePath">Full path to the existing file.</param>
    /// <param name="openFailed">
    /// Invoked on a background thread with the xdg-open exit code when the
    /// open demonstrably failed, so the caller can choose the wording.
    /// </param>
    public static bool TryOpenFile(string filePath, Action<int>? openFailed = null)
    {
        if (string.IsNullOrWhiteSpace(filePath) || !File.Exists(filePath))
        {
            CaptureMissingTarget("open_file");
            return false;
        }

        // The override bypasses launch, exit observation and the usage event; a missing file is
        // still reported first.
        if (TryOpenOverride != null) return TryOpenOverride(filePath);

        var startInfo = CreateStartInfo(filePath);
        if (!Launch(startInfo, "open_file", out var process)) return false;

        // HardenAgainstDeletedCwd may have replaced the name with an absolute path, so only the
        // file name is compared: "/usr/bin/xdg-open" still matches. Any other launcher's process
        // is released at once.
        if (process != null && Path.GetFileName(startInfo.FileName) == "xdg-open")
            ObserveOpenExitAsync(process, openFailed);
        else
            process?.Dispose();

        CaptureFeatureUsed("open_file");
        return true;
    }

    /// <summary>
    /// Whether an xdg-open exit code shows the open failed: exit 3 and 4.
    /// </summary>
    internal static bool OpenExitMeansFailure(int exitCode) =>
        exitCode is 3 or 4;

    /// <summary>
    /// Exit 3 means no application could open the file.
    /// </summary>
    internal static bool OpenExitMeansNoApplication(int exitCode) =>
        exitCode == 3;

    /// <summary>
    /// The banner message key for an open that failed with
    /// <paramref name="exitCode"/>. Exit 3 gets the definitive
    /// <i>no application can open</i> wording; exit 4 gets the same
    /// remedy presented as <i>maybe</i>.
    /// </summary>
    internal static string OpenFailureMessageKey(int exitCode) => exitCode switch
    {
        3 => "Main_FileOpenNoApplication",
        4 => "Main_FileOpenMaybeNoApplication",
        _ => "Main_FileOpenFailed"
    };

    /// <summary>
    /// Awaits xdg-open's exit and reports failure through
    /// <paramref name="openFailed"/>. The observation ends with the
    /// timeout; xdg-open itself is not killed.
    /// </summary>
    private static async Task ObserveOpenExitAsync(Process process, Action<int>? openFailed)
    {
        try
        {
            using var window = new CancellationTokenSource(OpenExitWindow);
            await process.WaitForExitAsync(window.Token).ConfigureAwait(false);

            if (!OpenExitMeansFailure(process.ExitCode)) return;

            Telemetry.CaptureNotice(
                $"FolderOpener: open_file could not open the file (xdg-open exit {process.ExitCode}).",
                "file_open",
                new[] { "open-file-no-handler", process.ExitCode.ToString(System.Globalization.CultureInfo.InvariantCulture) });
            // Runs after ConfigureAwait(false), so the callback can arrive off the UI thread and
            // UI callers must marshal. Only exit 3 and 4 reach it; other exit codes stay silent.
            openFailed?.Invoke(process.ExitCode);
        }
        catch (OperationCanceledException)
        {
            // xdg-open was still running when the window ended; nothing
            // showed a failure.
        }
        catch (InvalidOperationException)
        {
        }
        finally
        {
            // The process is owned here whether it exited, timed out or threw.
            process.Dispose();
        }
    }

    /// <summary>
    /// Reveals an existing file in its containing folder with the file
    /// highlighted when the platform can represent that. Directories ask the
    /// platform to open the directory itself. Missing paths fail without
    /// opening an unrelated default folder.
    /// </summary>
    public static bool TryRevealInFolder(string filePath)
    {
        if (string.IsNullOrWhiteSpace(filePath) ||
            (!File.Exists(filePath) && !Directory.Exists(filePath)))
        {
            CaptureMissingTarget("reveal_in_folder");
            return false;
        }

        if (TryRevealOverride != null) return TryRevealOverride(filePath);

        // Only existing Linux files take the D-Bus route; Linux directories and other platforms
        // use CreateRevealStartInfo.
        if (CurrentPlatform() == OSPlatform.Linux && File.Exists(filePath))
            return TryRevealLinuxFile(filePath);

        if (!Launch(CreateRevealStartInfo(filePath), "reveal_in_folder")) return false;
        CaptureFeatureUsed("reveal_in_folder");
        return true;
    }

    /// <summary>
    /// Reveals a Linux file through the FileManager1 D-Bus interface, which
    /// selects the exact item rather than just opening its parent directory.
    /// A timeout or a <c>NoReply</c> error counts as selected; any other
    /// failure opens the parent folder instead.
    /// </summary>
    internal static bool TryRevealLinuxFile(string filePath)
    {
        var showItems = CreateLinuxShowItemsStartInfo(filePath);
        HardenAgainstDeletedCwd(showItems, filePath);
        if (TryStartProcessQuietly(showItems, out var dbusProcess) &&
            dbusProcess != null)
        {
            // Not awaited: the caller gets true at once, and if D-Bus fails the parent folder is
            // opened later.
            CompleteLinuxShowItemsOrFallbackAsync(dbusProcess, filePath);
            CaptureFeatureUsed("reveal_in_folder");
            return true;
        }

        // Reached only when dbus-send could not be started at all; the fallback then runs
        // immediately.
        if (!Launch(CreateLinuxFallbackStartInfo(filePath), "reveal_in_folder")) return false;
        CaptureFeatureUsed("reveal_in_folder");
        return true;
    }

    private static ProcessStartInfo CreateLinuxFallbackStartInfo(string filePath)
    {
        var info = CreateRevealStartInfo(filePath, OSPlatform.Linux);
        HardenAgainstDeletedCwd(info, filePath);
        return info;
    }

    internal static ProcessStartInfo CreateLinuxShowItemsStartInfo(string filePath)
    {
        var info = new ProcessStartInfo("dbus-send")
        {
            UseShellExecute = false,
            RedirectStandardOutput = true,
            RedirectStandardError = true
        };
        info.ArgumentList.Add("--session");
        info.ArgumentList.Add("--print-reply");
        // dbus-send gives up after 2000 ms, before LinuxShowItemsTimeout (2500 ms by default)
        // ends, so a file manager that never answers usually shows up as a NoReply error rather
        // than a kill.
        info.ArgumentList.Add("--reply-timeout=2000");
        info.ArgumentList.Add("--dest=org.freedesktop.FileManager1");
        info.ArgumentList.Add("/org/freedesktop/FileManager1");
        info.ArgumentList.Add("org.freedesktop.FileManager1.ShowItems");
        // ShowItems takes an array of URIs; this sends a single element.
        info.ArgumentList.Add("array:string:" + FormatLinuxFileUri(filePath));
        // The method's second argument, sent as an empty string.
        info.ArgumentList.Add("string:");
        return info;
    }

    internal static string FormatLinuxFileUri(string filePath)
    {
        var absolutePath = OperatingSystem.IsLinux() && Path.IsPathRooted(filePath)
            ? Path.GetFullPath(filePath)
            : filePath;
        var segments = absolutePath.Split('/', StringSplitOptions.RemoveEmptyEntries);
        // "/" or an all-slash path has no segments and maps to the root URI.
        if (segments.Length == 0) return "file:///";

        var encoded = new string[segments.Length];
        for (int i = 0; i < segments.Length; i++)
            encoded[i] = Uri.EscapeDataString(segments[i]);
        return "file:///" + string.Join('/', encoded);
    }

    internal static async Task<bool> CompleteLinuxShowItemsOrFallbackAsync(
        Process dbusProcess,
        string filePath)
    {
        var selected = false;
        try
        {
            // Both pipes are read from the start so a full output buffer cannot keep dbus-send
            // from exiting; stdout is discarded.
            if (dbusProcess.StartInfo.RedirectStandardOutput)
                _ = dbusProcess.StandardOutput.ReadToEndAsync();
            var stderr = dbusProcess.StartInfo.RedirectStandardError
                ? dbusProcess.StandardError.ReadToEndAsync()
                : Task.FromResult(string.Empty);

            using var window = new CancellationTokenSource(LinuxShowItemsTimeout);
            await dbusProcess.WaitForExitAsync(window.Token).ConfigureAwait(false);
            // Exit 0 means dbus-send received a reply.
            selected = dbusProcess.ExitCode == 0;
            if (!selected)
            {
                // stderr gets at most 500 ms more; a TimeoutException leaves selected false, so
                // the parent folder is opened instead.
                var errors = await stderr.WaitAsync(TimeSpan.FromMilliseconds(500))
                    .ConfigureAwait(false);
                // NoReply means no answer came within the reply timeout; it counts as selected, so
                // the fallback opens no second window.
                selected = errors.Contains(
                    "org.freedesktop.DBus.Error.NoReply",
                    StringComparison.Ordinal);
            }
        }
        catch (OperationCanceledException)
        {
            // Our own window ended first: dbus-send and its children are killed, and the reveal
            // still counts as selected.
            TryKillProcess(dbusProcess);
            selected = true;
        }
        catch (TimeoutException)
        {
        }
        catch (InvalidOperationException)
        {
        }
        finally
        {
            dbusProcess.Dispose();
        }

        if (selected) return true;

        // The fallback's own result is ignored; false only says D-Bus did not select the item.
        Launch(CreateLinuxFallbackStartInfo(filePath), "reveal_in_folder");
        return false;
    }

    private static bool TryStartProcessQuietly(
        ProcessStartInfo startInfo,
        out Process? process)
    {
        // Start failures are swallowed without telemetry, unlike Launch, because the caller falls
        // back to another launch.
        process = null;
        try
        {
            process = StartProcess(startInfo);
            return process != null;
        }
        catch
        {
            return false;
        }
    }

    private static void TryKillProcess(Process process)
    {
        // Kill can throw once the process has already exited; that is ignored.
        try { process.Kill(entireProcessTree: true); }
        catch { }
    }

    /// <summary>
    /// Observe-only hook invoked with the action of a missing-target rejection.
    /// </summary>
    internal static Action<string>? OnMissingTargetCaptured { get; set; }

    /// <summary>
    /// Records a missing-target rejection after notifying the hook.
    /// </summary>
    private static void CaptureMissingTarget(string action)
    {
        // The hook sees the action before telemetry is recorded and cannot stop the rejection.
        OnMissingTargetCaptured?.Invoke(action);
        Telemetry.CaptureNotice(
            "FolderOpener: " + action + " target no longer exists.",
            "file_open",
            new[] { "folderopener-missing-target", action });
    }

    internal static Func<string, bool>? TryRevealOverride { get; set; }

    private static bool Launch(ProcessStartInfo startInfo, string action)
    {
        // Disposing the Process object only releases the handle; the launched program keeps
        // running.
        var launched = Launch(startInfo, action, out var process);
        process?.Dispose();
        return launched;
    }

    /// <summary>
    /// The deduplication key is per action, for example "shell_integration:open_file".
    /// </summary>
    private static void CaptureFeatureUsed(string action) =>
        ProductAnalytics.CaptureDeduplicated(
            "feature_used",
            "shell_integration:" + action,
            new Dictionary<string, object?>
            {
                ["feature"] = "shell_integration",
                ["action"] = action
            });

    private static bool Launch(
        ProcessStartInfo startInfo,
        string action,
        out Process? process)
    {
        process = null;
        // Success means no exception: a null process, which the seam or a shell-execute start can
        // return, still counts as launched and skips exit observation.
        try { process = StartProcess(startInfo); return true; }
        catch (Exception ex)
        {
            // Exception type only in the message, so no path leaves the process.
            Telemetry.CaptureError(
                $"FolderOpener could not launch file manager (action={action}, cause={ex.GetType().Name})",
                ex);
            return false;
        }
    }

    internal static ProcessStartInfo CreateRevealStartInfo(string filePath)
    {
        var info = CreateRevealStartInfo(filePath, CurrentPlatform());
        HardenAgainstDeletedCwd(info, filePath);
        return info;
    }

    internal static ProcessStartInfo CreateRevealStartInfo(string filePath, OSPlatform platform)
    {
        if (platform == OSPlatform.OSX)
        {
            var info = new ProcessStartInfo("open") { UseShellExecute = false };
            info.ArgumentList.Add("-R");
            info.ArgumentList.Add(filePath);
            return info;
        }

        if (platform == OSPlatform.Windows)
        {
            // UseShellExecute is true here, so HardenAgainstDeletedCwd leaves "explorer.exe"
            // unresolved; the path goes quoted inside one Arguments string after /select,.
            return new ProcessStartInfo("explorer.exe")
            {
                UseShellExecute = true,
                Arguments = "/select,\"" + filePath + "\""
            };
        }

        // On Linux xdg-open gets a directory itself, or a file's containing directory; the file
        // itself is not selected.
        var containingDirectory = Directory.Exists(filePath)
            ? filePath
            : GetUnixContainingDirectory(filePath);
        var linuxInfo = new ProcessStartInfo("xdg-open") { UseShellExecute = false };
        linuxInfo.ArgumentList.Add(containingDirectory);
        return linuxInfo;
    }

    /// <summary>
    /// xdg-open needs a containing directory. Works purely on the path text
    /// rather than System.IO.Path.
    /// </summary>
    private static string GetUnixContainingDirectory(string path)
    {
        // Text-only examples: "a.txt" gives "", "/a.txt" gives "/", "/home//u/a.txt" gives
        // "/home/u", "rel/x/a" gives "rel/x".
        var slash = path.LastIndexOf('/');
        if (slash < 0) return string.Empty;
        if (slash == 0) return "/";

        var segments = path[..slash].Split('/', StringSplitOptions.RemoveEmptyEntries);
        return (path.StartsWith("/", StringComparison.Ordinal) ? "/" : string.Empty) +
            string.Join('/', segments);
    }

    internal static ProcessStartInfo CreateStartInfo(string folderPath)
    {
        var info = CreateStartInfo(folderPath, CurrentPlatform());
        HardenAgainstDeletedCwd(info, folderPath);
        return info;
    }

    internal static ProcessStartInfo CreateStartInfo(string folderPath, OSPlatform platform)
    {
        // Anything not macOS or Windows uses xdg-open; all three receive the folder as one
        // argument.
        var executable = platform == OSPlatform.OSX
            ? "open"
            : platform == OSPlatform.Windows ? "explorer.exe" : "xdg-open";

        var startInfo = new ProcessStartInfo(executable) { UseShellExecute = false };
        startInfo.ArgumentList.Add(folderPath);
        return startInfo;
    }

    private static OSPlatform CurrentPlatform()
    {
        if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX)) return OSPlatform.OSX;
        if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows)) return OSPlatform.Windows;
        // Any platform other than macOS and Windows is treated as Linux.
        return OSPlatform.Linux;
    }

    /// <summary>
    /// Points the working directory at the target folder (or the file's
    /// folder) when it exists, so a deleted inherited cwd does not break the
    /// launch, and resolves a bare executable name against PATH.
    /// </summary>
    private static void HardenAgainstDeletedCwd(ProcessStartInfo info, string target)
    {
        // A directory is its own working directory; a file uses its parent. Only an existing
        // directory is applied, and errors while checking count as missing.
        var dir = Directory.Exists(target) ? target : Path.GetDirectoryName(target);
        if (!string.IsNullOrEmpty(dir) && SafeDirExists(dir)) info.WorkingDirectory = dir;

        // Only direct launches resolve the name; shell-execute launches keep it as given.
        if (!info.UseShellExecute)
            info.FileName = ResolveExecutable(info.FileName);
    }

    /// <summary>
    /// Resolves a bare command name to an absolute path by walking the
    /// inherited PATH in order. Anything already anchored (contains a
    /// separator, or absolute) is returned unchanged, as is the bare name
    /// when nothing on PATH holds the file. Empty or relative PATH segments
    /// are skipped.
    /// </summary>
    internal static string ResolveExecutable(string executable)
    {
        // Names containing a separator, or rooted, are taken as already anchored.
        if (string.IsNullOrEmpty(executable) ||
            executable.Contains(Path.DirectorySeparatorChar) ||
            Path.IsPathRooted(executable))
            return executable;

        var path = Environment.GetEnvironmentVariable("PATH");
        if (string.IsNullOrEmpty(path)) return executable;

        foreach (var segment in path.Split(Path.PathSeparator))
        {
            // With PATH "/usr/local/bin::bin:/usr/bin" the empty and relative "bin" segments are
            // skipped, so "xdg-open" becomes "/usr/bin/xdg-open" when only that directory holds
            // it.
            if (string.IsNullOrEmpty(segment) || !Path.IsPathRooted(segment)) continue;
            var candidate = Path.Combine(segment, executable);
            try { if (File.Exists(candidate)) return candidate; }
            catch { /* an unreadable segment never vetoes the rest */ }
        }

        // Returning the bare name leaves the lookup to Process.Start.
        return executable;
    }

    private static bool SafeDirExists(string dir)
    {
        try { return Directory.Exists(dir); }
        catch { return false; }
    }

    /// <summary>
    /// Seam for tests: returns the would-be Process rather than spawning a
    /// file manager.
    /// </summary>
    internal static Func<ProcessStartInfo, Process?> StartProcess { get; set; } =
        info => Process.Start(info);

    /// <summary>
    /// How long the launcher waits on an xdg-open process to report its
    /// exit code.
    /// </summary>
    internal static TimeSpan OpenExitWindow { get; set; } = TimeSpan.FromSeconds(15);

    /// <summary>
    /// How long the launcher waits on the D-Bus reveal request before
    /// treating it as selected.
    /// </summary>
    internal static TimeSpan LinuxShowItemsTimeout { get; set; } = TimeSpan.FromMilliseconds(2500);
}
