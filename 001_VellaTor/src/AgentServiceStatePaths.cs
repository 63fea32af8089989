/// <summary>
/// Durable Agent service-state paths that must be covered by the pairing prepare
/// snapshot. Container directories are included so restoring state also restores an
/// empty directory marker, not only files that existed before prepare.
/// </summary>
internal static class AgentServiceStatePaths {
    internal static IReadOnlyList<string> Build(
        string folderPath,
        string serviceRoot,
        string stateRoot,
        string queueRoot,
        string logsRoot,
        string? configuredFolderKeyPath) {
        // Entries may not exist yet. Both the .pelverel and .vellator state databases are listed.
        var paths = new List<string> {
            serviceRoot,
            stateRoot,
            logsRoot,
            queueRoot,
            Path.Combine(stateRoot, "agent.lock"),
            Path.Combine(stateRoot, "auth-session.json"),
            Path.Combine(stateRoot, "device-id"),
            Path.Combine(logsRoot, "agent.log"),
            Path.Combine(folderPath, ".pelverel-state.db"),
            Path.Combine(folderPath, ".vellator-state.db"),
            Path.Combine(serviceRoot, "agent-queue.db"),
        };
        // A null, empty or whitespace key path falls back to state/folder-key.
        paths.Add(string.IsNullOrWhiteSpace(configuredFolderKeyPath)
            ? Path.Combine(stateRoot, "folder-key")
            : configuredFolderKeyPath);

        // Each database's -wal, -shm and -journal sidecars are listed so a restore keeps
        // uncommitted state consistent with the main file.
        foreach (var db in new[] {
            Path.Combine(stateRoot, "local-state.db"),
            Path.Combine(queueRoot, "upload-queue.db"),
            Path.Combine(serviceRoot, "trash", "index.db"),
        }) {
            paths.Add(db);
            paths.Add(db + "-wal");
            paths.Add(db + "-shm");
            paths.Add(db + "-journal");
        }

        // Rotated logs agent.log.1 through agent.log.20. The list totals 11 + 1 + 12 + 20 = 44
        // paths.
        for (int i = 1; i <= 20; i++)
            paths.Add(Path.Combine(logsRoot, $"agent.log.{i}"));
        return paths;
    }
}
