/*
 * Passes a full server manifest between steps of the same async flow; Take returns it and clears
 * the slot, so a second Take returns null until Set is called again.
 */
namespace VellaTor.Agent;

internal static class StartupFullManifestCache
{
    private static readonly AsyncLocal<IReadOnlyList<ServerFileRecord>?> Pending = new();

    public static void Set(IReadOnlyList<ServerFileRecord> manifest)
    {
        Pending.Value = manifest;
    }

    public static IReadOnlyList<ServerFileRecord>? Take()
    {
        var manifest = Pending.Value;
        Pending.Value = null;
        return manifest;
    }

    public static void Clear()
    {
        Pending.Value = null;
    }
}
