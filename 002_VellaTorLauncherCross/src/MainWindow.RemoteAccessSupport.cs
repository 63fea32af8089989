using VellaTor.Core.Diagnostics;
using VellaTor.Launcher.Cross.Diagnostics;
using VellaTor.Launcher.Cross.Services;

namespace VellaTor.Launcher.Cross;

// Small facts the remote access and remote desktop buttons show or report.
public partial class MainWindow
{
    private static class Support
    {
        /// <summary>The viewer this platform opens a remote desktop with.</summary>
        public static string RemoteDesktopProgramName() =>
            RemoteDesktopBridgeCommand.GetDefaultViewer(OperatingSystem.IsMacOS()) == RemoteDesktopViewerKind.ScreenSharing
                ? "Screen Sharing"
                : "TigerVNC";

        /// <summary>
        /// A fresh one-time token for a command copied to another machine, naming the folder it
        /// was drawn for (or none); never the same twice.
        /// </summary>
        public static string DrawTokenFor(string folderId)
        {
            var secret = Convert.ToHexString(System.Security.Cryptography.RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();
            return string.IsNullOrWhiteSpace(folderId) ? secret : folderId.Trim() + "." + secret;
        }
    }

    /// <summary>The command that runs <paramref name="mode"/> through this installed launcher, with its token.</summary>
    private static string BuildInstalledCommand(string mode, string token)
    {
        var executable = Environment.ProcessPath ?? "vellator";
        var quoted = executable.Contains(' ') ? "\"" + executable + "\"" : executable;
        return string.IsNullOrEmpty(token) ? $"{quoted} --{mode}" : $"{quoted} --{mode} --token {token}";
    }

    private static class RemoteAccessSupport
    {
        /// <summary>The name another device reaches this one by: its device name, else the machine name.</summary>
        public static string FriendlyMachineLabel(string? deviceName) =>
            string.IsNullOrWhiteSpace(deviceName) ? Environment.MachineName : deviceName.Trim();
    }

    /// <summary>Reports a viewer that would not open: the program and the failure's type, never a path.</summary>
    private static void TrySubmitOpenFailureTelemetry(string program, string message, string exceptionType)
    {
        try
        {
            Telemetry.CaptureNotice($"{program} could not be opened: {exceptionType}", "launcher-remote-desktop",
                "remote-desktop-viewer-open-failed", exceptionType);
        }
        catch (Exception ex)
        {
            DiagLog.Warn("RDESK", $"open failure not reported ({message.Length} chars): " + ex.GetType().Name);
        }
    }
}
