using System.Text.Json;
using VellaTor.Core.Transfers;

namespace VellaTor.Launcher.Cross.ManualTransfers;

/// <summary>
/// Stages in a folder's control directory which account and device its manual-transfer state
/// belongs to, so a recovery after a restart resumes it for the same owner only.
/// </summary>
internal static class ManualTransferLocalBootstrap
{
    internal const string FileName = "manual-transfer-owner.json";

    /// <summary>Writes the owner record when it is missing or names another owner; a folder that is gone throws.</summary>
    public static async Task StageForFolderAsync(string folderFullPath, ManualTransferOwner owner, CancellationToken cancellationToken)
    {
        if (!Directory.Exists(folderFullPath))
            throw new DirectoryNotFoundException("The folder to stage manual transfers for is gone.");
        var control = Path.Combine(folderFullPath, ".vellator");
        var path = Path.Combine(control, FileName);
        var json = JsonSerializer.Serialize(owner);
        if (File.Exists(path) && await File.ReadAllTextAsync(path, cancellationToken).ConfigureAwait(false) == json)
            return;
        Directory.CreateDirectory(control);
        var temp = path + ".tmp";
        await File.WriteAllTextAsync(temp, json, cancellationToken).ConfigureAwait(false);
        File.Move(temp, path, overwrite: true);
    }
}
