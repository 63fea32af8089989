using VellaTor.Launcher.Cross.Helpers;

namespace VellaTor.Launcher.Cross.Services;

/// <summary>Where received content lands: the configured received folder, or the default one when it is unset or unusable.</summary>
internal sealed class FolderContentDestinationResolver
{
    public static FolderContentDestinationResolver Instance { get; } = new();

    private FolderContentDestinationResolver()
    {
    }

    public ReceivedFolderFallback.Choice Resolve(string? configuredFolder)
        => ReceivedFolderFallback.Resolve(
            configuredFolder,
            LauncherHelpers.GetDefaultReceivedFolder(),
            Directory.Exists,
            LauncherRuntimeOptions.HasIsolatedQaStorage);
}
