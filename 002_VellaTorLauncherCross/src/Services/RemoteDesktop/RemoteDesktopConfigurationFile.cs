using System.Text.Json;
using VellaTor.Core.RemoteAccess;

namespace VellaTor.Launcher.Cross.Services.RemoteDesktop;

/// <summary>remote-desktop.json in the profile: the managed Remote Desktop setup of this installation.</summary>
internal static class RemoteDesktopConfigurationFile
{
    private static string FilePath => LauncherRuntimeOptions.GetVellaTorPath("remote-desktop.json");

    /// <summary>A missing, empty or malformed file reads as the default (disabled) setup.</summary>
    public static RemoteDesktopBackendConfiguration Read()
    {
        try
        {
            if (!File.Exists(FilePath)) return RemoteDesktopBackendConfiguration.Default;
            return JsonSerializer.Deserialize<RemoteDesktopBackendConfiguration>(File.ReadAllText(FilePath))
                ?? RemoteDesktopBackendConfiguration.Default;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            return RemoteDesktopBackendConfiguration.Default;
        }
    }

    /// <summary>Replaces the file atomically; throws IOException when it cannot.</summary>
    public static void Write(RemoteDesktopBackendConfiguration configuration)
    {
        var path = FilePath;
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var temp = path + ".tmp";
        File.WriteAllText(temp, JsonSerializer.Serialize(configuration));
        File.Move(temp, path, overwrite: true);
    }
}
