using System.Text.Json;

namespace VellaTor.Launcher.Cross.Services;

/// <summary>Which launcher process holds the own-key custody, and the strict JSON reads of custody records.</summary>
internal static partial class MacOwnKeyCustody
{
    private static readonly JsonSerializerOptions StrictJson = new()
    {
        MaxDepth = 32,
        AllowTrailingCommas = false,
        ReadCommentHandling = JsonCommentHandling.Disallow,
    };

    /// <summary>Only macOS keeps the own keys in a per-process activated custody partition.</summary>
    internal static bool UsesActivatedProcessCustody() => OperatingSystem.IsMacOS();

    /// <summary>
    /// Off macOS the OS key store serves every launcher process, so each one is its custodian. On
    /// macOS the process holds custody only while its custody folder still opens as the owner-only
    /// folder it was bound to.
    /// </summary>
    internal static bool IsCurrentProcessCustody()
    {
        if (!UsesActivatedProcessCustody()) return true;
        var files = MacOwnKeyCustodyFiles.Open(LauncherRuntimeOptions.GetVellaTorPath());
        return files is not null && files.IsCurrent();
    }

    /// <summary>Parses JSON with comments, trailing commas and deep nesting refused; a null result throws.</summary>
    internal static T Parse<T>(string json) =>
        JsonSerializer.Deserialize<T>(json, StrictJson) ?? throw new JsonException("Custody record is empty.");
}
