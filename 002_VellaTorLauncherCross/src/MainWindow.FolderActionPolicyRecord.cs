using VellaTor.Launcher.Cross.Diagnostics;
using VellaTor.Launcher.Cross.Services;

namespace VellaTor.Launcher.Cross;

public partial class MainWindow
{
    private readonly Dictionary<string, FolderActionPolicyResult> _recordedFolderActionPolicies = new(StringComparer.Ordinal);

    /// <summary>Keeps the folder's resolved action policy; a change is written to the log once.</summary>
    private void RecordFolderActionPolicy(string? folderId, FolderActionPolicyResult policy)
    {
        if (string.IsNullOrWhiteSpace(folderId)) return;
        if (_recordedFolderActionPolicies.TryGetValue(folderId, out var previous) && previous == policy) return;
        _recordedFolderActionPolicies[folderId] = policy;
        DiagLog.Step("FOLDER", $"action policy folder={folderId} availability={policy.ManagementAvailability} " +
                               $"leave={policy.CanLeave} people={policy.CanManagePeople} delete={policy.CanDeleteEveryone}");
    }
}
