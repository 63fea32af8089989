using System.Text.Json;
using System.Text.Json.Nodes;

namespace VellaTor.Launcher.Cross.Services.ContactClipboard;

/// <summary>
/// Route locks kept per participant identity in one JSON object file: each property is a
/// participant identity and its value the locked route.
/// </summary>
internal static class ContactClipboardRouteLockStore
{
    /// <summary>
    /// Removes every lock of the participant; identities are compared ignoring case, since
    /// presence casing can vary. Returns how many were removed; a missing file removes none.
    /// </summary>
    public static int RemoveAll(string path, string participantIdentity)
    {
        if (!File.Exists(path)) return 0;
        if (JsonNode.Parse(File.ReadAllText(path)) is not JsonObject locks) return 0;
        var stale = locks.Select(pair => pair.Key)
            .Where(key => string.Equals(key, participantIdentity, StringComparison.OrdinalIgnoreCase))
            .ToArray();
        if (stale.Length == 0) return 0;
        foreach (var key in stale) locks.Remove(key);
        var temp = path + ".tmp";
        File.WriteAllText(temp, locks.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
        File.Move(temp, path, overwrite: true);
        return stale.Length;
    }
}
