/*
 * Appends scrubbed, single-line remote-access diagnostic entries to a log file. The path comes
 * from VELLATOR_REMOTE_ACCESS_LOG or the product data folder. Write never throws; failures go to
 * standard error.
 */
using System.Text;
using VellaTor.Core.Diagnostics;
using VellaTor.Core.Paths;

namespace VellaTor.Agent.RemoteAccess;

internal static class RemoteAccessDiagnosticLog
{
    internal const string PathEnvVar = "VELLATOR_REMOTE_ACCESS_LOG";

    public static string ResolvePath()
    {
        var overridePath = Environment.GetEnvironmentVariable(PathEnvVar)?.Trim();
        if (!string.IsNullOrWhiteSpace(overridePath))
        {
            return overridePath;
        }

        // If ApplicationData is empty, falls back to .config under the user profile before
        // resolving the product path.
        var appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
        if (string.IsNullOrWhiteSpace(appData))
        {
            appData = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".config");
        }

        return ProductAppDataPaths.ResolveProductDataPath(appData, "remote-access.log");
    }

    public static void Write(string role, string message) => Write(ResolvePath(), role, message);

    internal static void Write(string path, string role, string message)
    {
        try
        {
            var dir = Path.GetDirectoryName(path);
            if (!string.IsNullOrWhiteSpace(dir)) Directory.CreateDirectory(dir);
            // Line endings become spaces so each entry stays on one line; a two-line message is
            // written as one line.
            var safeRole = Telemetry.ScrubText(role).ReplaceLineEndings(" ");
            var safeMessage = Telemetry.ScrubText(message).ReplaceLineEndings(" ");
            var line = $"{DateTimeOffset.UtcNow:O} role={safeRole} {safeMessage}{Environment.NewLine}";
            var bytes = Encoding.UTF8.GetBytes(line);
            // Append mode with ReadWrite sharing lets other writers and readers keep the file
            // open; each call opens and closes it.
            using var fs = new FileStream(path, FileMode.Append, FileAccess.Write, FileShare.ReadWrite);
            fs.Write(bytes);
            fs.Flush();
        }
        catch (Exception ex)
        {
            // Only the exception type name and the scrubbed message are printed.
            Console.Error.WriteLine("remote-access diagnostic log write failed: " + ex.GetType().Name + ": " + Telemetry.ScrubText(ex.Message));
        }
    }
}
