namespace VellaTor.Agent;

/// <summary>
/// The folder's current state from a relay manifest that may list several versions of a path:
/// one record per exact path, the highest version (the later record on a tie). Paths that differ
/// only in letter case stay separate.
/// </summary>
internal static class AgentManifestSnapshot
{
    public static IReadOnlyList<ServerFileRecord> Build(IReadOnlyList<ServerFileRecord> manifest)
        => manifest
            .Select((record, index) => (record, index))
            .GroupBy(item => item.record.RelativePath, StringComparer.Ordinal)
            .Select(group => group.OrderBy(item => item.record.Version).ThenBy(item => item.index).Last().record)
            .ToList();
}
