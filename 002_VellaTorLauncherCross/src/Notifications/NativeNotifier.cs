using System.Diagnostics;
using System.Runtime.InteropServices;
using Avalonia.Controls;
using VellaTor.Launcher.Cross.Services;

namespace VellaTor.Launcher.Cross;

/// <summary>
/// System notifications while the window is in the background: notify-send on Linux (with an
/// "Open" action that brings the window to the notification's route), osascript on macOS.
/// </summary>
internal static class NativeNotifier
{
    private static readonly NotificationActivationRegistry Activations = new();
    private static Window? _window;

    /// <summary>Raised with the activation token of a notification the user opened.</summary>
    public static event Action<string>? Activated;

    /// <summary>The unseen count last published for the dock or taskbar.</summary>
    public static int AttentionCount { get; private set; }

    public static void AttachWindow(Window window) => _window = window;

    public static void DetachWindow(Window window)
    {
        if (ReferenceEquals(_window, window)) _window = null;
    }

    public static void SetAttentionCount(int count) => AttentionCount = Math.Max(0, count);

    /// <summary>Tokens of the previous account's notifications no longer open anything.</summary>
    public static void ResetNotificationScope() => Activations.Clear();

    public static bool TryResolveActivation(string token, out string route) => Activations.TryResolve(token, out route);

    /// <summary>False when no system notification could be raised.</summary>
    public static bool TryNotify(string title, string body, string route, bool transient)
    {
        if (_window is null) return false;
        try
        {
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
                return NotifyLinux(title, body, Activations.Add(route), transient);
            if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
            {
                using var shown = Run("osascript", "-e", $"display notification {AppleScriptString(body)} with title {AppleScriptString(title)}");
                return shown is not null;
            }
        }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException or IOException)
        {
        }
        return false;
    }

    private static bool NotifyLinux(string title, string body, string token, bool transient)
    {
        var args = new List<string> { "--app-name=VellaTor", "--action=open=Open", "--wait" };
        if (transient) args.Add("--transient");
        args.Add(title);
        args.Add(body);
        var process = Run("notify-send", args.ToArray());
        if (process is null)
        {
            Activations.Remove(token);
            return false;
        }
        // notify-send prints the chosen action's name once the user picks it.
        _ = Task.Run(async () =>
        {
            using (process)
            {
                var chosen = (await process.StandardOutput.ReadToEndAsync()).Trim();
                await process.WaitForExitAsync();
                if (chosen == "open") Activated?.Invoke(token);
                else Activations.Remove(token);
            }
        });
        return true;
    }

    private static Process? Run(string fileName, params string[] arguments)
    {
        var start = new ProcessStartInfo(fileName) { UseShellExecute = false, RedirectStandardOutput = true, CreateNoWindow = true };
        foreach (var argument in arguments) start.ArgumentList.Add(argument);
        return Process.Start(start);
    }

    private static string AppleScriptString(string text) =>
        "\"" + text.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";
}
