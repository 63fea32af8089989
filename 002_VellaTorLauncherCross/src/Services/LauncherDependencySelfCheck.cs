namespace VellaTor.Launcher.Cross.Services;

/// <summary>
/// Recognises a start-up failure caused by a native UI library that ships with the app
/// (Skia, HarfBuzz, the Avalonia native shell) being absent from the install.
/// </summary>
internal static class LauncherDependencySelfCheck
{
    private static readonly string[] BundledUiLibraries =
    [
        "libSkiaSharp",
        "libHarfBuzzSharp",
        "libAvaloniaNative",
        "av_libglesv2",
    ];

    /// <summary>
    /// True when <paramref name="ex"/> or any exception inside it is a failed load of one of the
    /// bundled UI libraries.
    /// </summary>
    internal static bool IsMissingBundledUiLibrary(Exception? ex)
    {
        for (var current = ex; current != null; current = current.InnerException)
        {
            if (current is AggregateException aggregate
                && aggregate.InnerExceptions.Any(IsMissingBundledUiLibrary))
            {
                return true;
            }

            if (current is DllNotFoundException or BadImageFormatException
                && BundledUiLibraries.Any(name => current.Message.Contains(name, StringComparison.OrdinalIgnoreCase)))
            {
                return true;
            }
        }

        return false;
    }
}
