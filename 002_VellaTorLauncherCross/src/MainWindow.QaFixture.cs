namespace VellaTor.Launcher.Cross;

// Visual QA fixture painting.
public partial class MainWindow
{
    /// <summary>
    /// Records fixture updates for one folder in the update ledger: each file arrived Age ago, a
    /// new file as version 1 and a changed one as version 2. The caller refreshes the rows.
    /// </summary>
    private void PaintV3Members(string folderId, params (string RelativePath, TimeSpan Age, bool IsNewFile)[] updates)
    {
        _folderUpdates.MarkBaseline(folderId);
        var now = DateTimeOffset.UtcNow;
        // Oldest first, so the ledger keeps them in arrival order.
        foreach (var (path, age, isNew) in updates.OrderByDescending(update => update.Age))
            _folderUpdates.Record(folderId, path, isNew ? 1 : 2, now - age);
    }
}
