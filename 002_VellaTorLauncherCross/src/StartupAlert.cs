using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;

namespace VellaTor.Launcher.Cross;

/// <summary>
/// Surfaces a launcher startup failure where an attended end user can actually see it.
/// </summary>
internal static class StartupAlert
{
    // Bounds how long a shown alert may hold up startup.
    private static readonly TimeSpan Budget = TimeSpan.FromSeconds(20);

    // Environment variables that signal an automated run with nobody watching.
    private static readonly string[] HarnessVariables =
    {
        "CI",
        "GITHUB_ACTIONS",
        "TF_BUILD",
        "BUILD_BUILDID",
        "JENKINS_URL",
        "TEAMCITY_VERSION",
        "VSTEST_HOST_DEBUG",
        "VSTEST_RUNNER_DEBUG",
        "TESTINGPLATFORM_HOTRELOAD_ENABLED",
        "VELLATOR_TEST_MODE",
    };

    /// <summary>
    /// Windows only; it is reached only through ShowWindows.
    /// </summary>
    [DllImport("user32.dll", EntryPoint = "MessageBoxW", CharSet = CharSet.Unicode)]
    private static extern int MessageBoxW(nint hWnd, string text, string caption, uint type);

    /// <summary>
    /// Records <paramref name="message"/> on standard error and — when there is plausibly a
    /// person and a screen — also raises a native alert naming the same text.
    /// </summary>
    public static void Show(string message)
    {
        ShowCore(message, Console.Error, CurrentFacts(), ShowPlatformAlert);
    }

    internal static void ShowCore(
        string message,
        TextWriter errorWriter,
        WindowedLaunchFacts facts,
        Action<string> showPlatformAlert)
    {
        try
        {
            // A null writer is tolerated and simply skips the log line.
            errorWriter?.WriteLine(message);
        }
        catch
        {
            // The log line is best-effort; the alert below is a separate delivery.
        }

        // The stderr line is always attempted first; the alert is only an extra delivery.
        if (!LooksWindowed(facts))
        {
            return;
        }

        try
        {
            // This runs synchronously. The Windows message box blocks until it is dismissed, and
            // Budget bounds only the tool-based alerts.
            showPlatformAlert(message);
        }
        catch
        {
            // An alert that cannot be shown is not itself a startup error worth surfacing.
        }
    }

    private static void ShowPlatformAlert(string message)
    {
        if (OperatingSystem.IsMacOS())
        {
            ShowMac(message);
            return;
        }

        if (OperatingSystem.IsWindows())
        {
            ShowWindows(message);
            return;
        }

        // Every platform other than macOS and Windows gets the Linux tools.
        ShowLinux(message);
    }

    /// <summary>
    /// The facts we ask, kept as plain values so the policy is testable without a display.
    /// </summary>
    internal readonly record struct WindowedLaunchFacts(
        bool IsMacOS,
        bool OutputRedirected,
        bool UiAutomationMode,
        bool UnderHarness,
        string BaseDirectory,
        int? ConsoleWindowWidth);

    internal static bool LooksWindowed(WindowedLaunchFacts facts)
    {
        // Harness transports must never receive a native popup — they assert on stderr and a
        // modal window would sit, invisible, for the rest of the run.
        if (facts.UiAutomationMode || facts.UnderHarness)
        {
            return false;
        }

        // Inside a bundle the rule flips: redirected output or no console width both call for the
        // alert.
        if (facts.IsMacOS && IsInsideAppBundle(facts.BaseDirectory))
        {
            // A bundle launch has no console, so redirected streams mean nobody reads them.
            return facts.OutputRedirected || facts.ConsoleWindowWidth is not > 0;
        }

        // Outside a bundle, the alert shows only when nothing is redirected and there is no
        // positive console width. Width 120 gives no alert; a null width does.
        return !facts.OutputRedirected && facts.ConsoleWindowWidth is not > 0;
    }

    /// <summary>macOS app bundles launch from
    /// <c>.../Contents/MacOS</c>; a direct console binary does not.</summary>
    internal static bool IsInsideAppBundle(string baseDirectory)
    {
        // Backslashes are normalised and trailing slashes trimmed, so "/A.app/Contents/MacOS/"
        // matches. The comparison is case-sensitive.
        return baseDirectory.Replace('\\', '/').TrimEnd('/')
            .EndsWith(".app/Contents/MacOS", StringComparison.Ordinal);
    }

    internal static bool IsUnderHarness(Func<string, string?> getVariable)
    {
        foreach (var variable in HarnessVariables)
        {
            var value = getVariable(variable);
            // Any value except blank, "false" in any case, or "0" counts: CI=1 and CI=true count,
            // CI=0 does not.
            if (!string.IsNullOrWhiteSpace(value)
                && !value.Equals("false", StringComparison.OrdinalIgnoreCase)
                && value != "0")
            {
                return true;
            }
        }

        return false;
    }

    // Reading the console width throws where there is no console; that reads as no width.
    private static WindowedLaunchFacts CurrentFacts()
    {
        int? width;
        try
        {
            width = Console.WindowWidth;
        }
        catch
        {
            width = null;
        }

        return new WindowedLaunchFacts(
            IsMacOS: OperatingSystem.IsMacOS(),
            OutputRedirected: Console.IsErrorRedirected || Console.IsOutputRedirected,
            UiAutomationMode: LauncherRuntimeOptions.UiAutomationMode,
            UnderHarness: IsUnderHarness(Environment.GetEnvironmentVariable),
            BaseDirectory: AppContext.BaseDirectory,
            ConsoleWindowWidth: width);
    }

    private static void ShowMac(string message)
    {
        // The message sits inside an AppleScript string literal, so it must be escaped.
        RunDetached("/usr/bin/osascript", [
            "-e", $"display alert \"Pelverel\" message \"{Escape(message)}\" as critical",
        ]);
    }

    private static void ShowLinux(string message)
    {
        // Desktop-environment dependent, so best-effort: use the first tool that runs.
        foreach (var (tool, args) in new (string Tool, string[] Args)[]
        {
            ("zenity", ["--error", "--title=Pelverel", $"--text={message}"]),
            ("kdialog", ["--error", message]),
            ("notify-send", ["-u", "critical", "Pelverel", message]),
        })
        {
            // Success means the tool started, so a tool that runs but shows nothing still ends the
            // search.
            if (RunDetached(tool, args))
            {
                return;
            }
        }
    }

    private static void ShowWindows(string message)
    {
        const uint MbOk = 0x0, MbIconError = 0x10, MbSetForeground = 0x10000, MbTopmost = 0x40000;
        // There is no owner window; topmost and foreground keep the box from opening behind other
        // windows.
        MessageBoxW(IntPtr.Zero, message, "Pelverel", MbOk | MbIconError | MbSetForeground | MbTopmost);
    }

    /// <returns>Whether the tool was found and ran — not whether the user saw it.</returns>
    private static bool RunDetached(string fileName, string[] arguments)
    {
        try
        {
            // With UseShellExecute off, each ArgumentList entry reaches the tool as one argument
            // with no shell parsing.
            var info = new ProcessStartInfo(fileName) { UseShellExecute = false };
            foreach (var argument in arguments)
            {
                info.ArgumentList.Add(argument);
            }

            // A modal dialog blocks until dismissed, and on an unattended host nothing
            // will ever dismiss it — so never `WaitForExit()` without a bound.
            using var process = Process.Start(info);
            if (process is null)
            {
                return false;
            }

            // The bound is 20 000 ms, after which the alert process tree is killed.
            if (!process.WaitForExit((int)Budget.TotalMilliseconds))
            {
                try
                {
                    process.Kill(entireProcessTree: true);
                }
                catch
                {
                    // Already gone — the dismissal race this bound exists for.
                }
            }

            // True even after a kill, because the tool did start.
            return true;
        }
        catch
        {
            // A tool that is not installed fails to start and lands here, so the next tool is
            // tried.
            return false;
        }
    }

    private static string Escape(string message)
    {
        // Backslashes are doubled first so that the ones added for quotes are not doubled again:
        // a"b\c becomes a\"b\\c.
        return message.Replace("\\", "\\\\").Replace("\"", "\\\"");
    }
}
