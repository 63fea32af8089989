using VellaTor.Launcher.Cross.Models;

namespace VellaTor.Launcher.Cross.Services;

/// <summary>
/// People who tried to accept an invitation to one of this account's folders while the workspace
/// had no free seat: each refusal is announced once, keyed by folder, person and refusal time.
/// </summary>
internal static class SeatRefusalAnnouncements
{
    public sealed record Refusal(string Key, string FolderId, string PersonName, string FolderName);

    public static IReadOnlyList<Refusal> Collect(ContactFolderSnapshot snapshot, Func<string, string, string> folderLabel)
    {
        var names = snapshot.Contacts.ToDictionary(c => c.ContactUserId, c => c.DisplayLabel, StringComparer.Ordinal);
        return Refused(snapshot)
            .Select(x => new Refusal(
                Key(x.Folder.FolderId, x.Person),
                x.Folder.FolderId,
                !string.IsNullOrWhiteSpace(x.Person.DisplayName) ? x.Person.DisplayName!
                    : names.TryGetValue(x.Person.ContactUserId, out var label) && !string.IsNullOrWhiteSpace(label) ? label
                    : x.Person.ContactUserId,
                folderLabel(x.Folder.FolderId, x.Folder.DisplayName)))
            .ToArray();
    }

    /// <summary>The refusal behind the key is still standing (same person, folder and refusal time).</summary>
    public static bool IsStillRelevant(ContactFolderSnapshot snapshot, string key) =>
        Refused(snapshot).Any(x => Key(x.Folder.FolderId, x.Person) == key);

    private static IEnumerable<(FolderAccessItem Folder, FolderPersonAccess Person)> Refused(ContactFolderSnapshot snapshot) =>
        snapshot.Folders
            .Where(folder => folder.IsOwner)
            .SelectMany(folder => folder.People
                .Where(person => person.TriedToAcceptWhenFull)
                .Select(person => (folder, person)));

    private static string Key(string folderId, FolderPersonAccess person) =>
        folderId + ":" + person.ContactUserId + ":" + person.SeatRefusedAtUtc;
}
