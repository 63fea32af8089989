/*
 * Builds a fixed, in-memory set of contacts and shared folders and serves it as a
 * ContactFolderSnapshot at revision 44, with lookups by id and a per-folder list of own devices.
 * Each contact's folder accesses are derived from the Folders list rather than written separately,
 * so editing a folder's people changes the matching contact too. Folders must be initialized
 * before Contacts for that derivation to see any data.
 */
using VellaTor.Launcher.Cross.Models;
using VellaTor.Launcher.Cross.Services;

namespace VellaTor.Launcher.Cross.Diagnostics;

internal static class ContactFolderVisualFixture
{
    public const string Maria = "user-maria";
    public const string Boris = "user-boris";
    public const string Ilya = "user-ilya";
    public const string CurrentUser = "user-me";
    public const string DesignAssets = "folder-design";
    public const string Invoices = "folder-invoices";
    public const string FamilyArchive = "folder-family";
    public const string Photos = "folder-photos";
    public const string BrandLibrary = "folder-brand";
    public const long SnapshotRevision = 44;

    public static ContactFolderSnapshot Snapshot()
        => new(SnapshotRevision, Contacts, Folders, true);

    /// <summary>
    /// Uses First, so an id not in Folders throws InvalidOperationException instead of returning
    /// null.
    /// </summary>
    public static FolderAccessItem Folder(string folderId)
        => Folders.First(f => string.Equals(f.FolderId, folderId, StringComparison.Ordinal));

    /// <summary>
    /// Like Folder, an unknown contact id throws.
    /// </summary>
    public static ContactListItem Contact(string contactUserId)
        => Contacts.First(c => string.Equals(c.ContactUserId, contactUserId, StringComparison.Ordinal));

    public static IReadOnlyDictionary<string, string> ContactNames { get; } = new Dictionary<string, string>(StringComparer.Ordinal)
    {
        [Maria] = "Мария Котова",
        [Boris] = "Борис Серов",
        [Ilya] = "Илья Петров"
    };

    /// <summary>
    /// Static initializers run in textual order, so this list must stay above Contacts, whose
    /// AccessesFor calls read it.
    /// </summary>
    public static IReadOnlyList<FolderAccessItem> Folders { get; } =
    [
        new(DesignAssets, "Design Assets", "~/VellaTor/Design Assets",
            CurrentUser, "Вы", true, 3,
            [
                new FolderPersonAccess(DesignAssets, "Design Assets", Maria, FolderRole.Editor, MembershipState.Active),
                new FolderPersonAccess(DesignAssets, "Design Assets", Boris, FolderRole.Reader, MembershipState.Active)
            ]),
        new(Invoices, "Invoices 2026", "~/Documents/Invoices 2026", CurrentUser, "Вы", true, 2, []),
        new(FamilyArchive, "Family Archive", "/Volumes/Archive/Family", CurrentUser, "Вы", true, 1,
            [new FolderPersonAccess(FamilyArchive, "Family Archive", Maria, FolderRole.Reader, MembershipState.Active)]),
        new(Photos, "Photos 2025", "~/Pictures/Photos 2025", CurrentUser, "Вы", true, 2,
            [new FolderPersonAccess(Photos, "Photos 2025", Maria, FolderRole.Editor, MembershipState.Pending)]),
        new(BrandLibrary, "Brand Library", "~/VellaTor/Brand Library",
            Maria, "Мария Котова", false, 1,
            [new FolderPersonAccess(BrandLibrary, "Brand Library", Boris, FolderRole.Reader, MembershipState.Active)],
            FolderRole.Reader, MembershipState.Active)
    ];

    /// <summary>
    /// Accesses resolve at initialization: Maria gets three entries, including the pending Photos
    /// editor role, Boris two, and Ilya none.
    /// </summary>
    public static IReadOnlyList<ContactListItem> Contacts { get; } =
    [
        new(Maria,  "Мария Котова", null, ContactStatus.Active, ContactPresence.Unavailable, 7, AccessesFor(Maria), "maria.kotova@example.com"),
        new(Boris,  "Борис Серов",  null, ContactStatus.Active, ContactPresence.Unavailable, 4, AccessesFor(Boris), "boris@example.com"),
        new(Ilya,   "Илья Петров",  null, ContactStatus.Active, ContactPresence.Unavailable, 2, AccessesFor(Ilya), null)
    ];

    public static IReadOnlyList<(string DeviceId, string DisplayName, string TrustedStateText)> OwnDevices(string folderId)
    {
        (string, string, string)[] all =
        [
            ("dev-macbook", "MacBook Pro", "Это устройство · синхронизировано"),
            ("dev-windows", "Windows PC", "Синхронизировано"),
            ("dev-macmini", "Mac mini", "Синхронизировано")
        ];
        // The clamp keeps Take within the three devices; for example, Invoices has a count of 2
        // and yields the MacBook Pro and the Windows PC.
        var count = Math.Clamp(Folder(folderId).EnabledOwnDeviceCount, 0, all.Length);
        // Family Archive ignores its count and always returns only the Mac mini.
        return folderId == FamilyArchive ? [all[2]] : all.Take(count).ToArray();
    }

    /// <summary>
    /// Matching is ordinal and spans every folder, so a contact listed on no folder gets an empty
    /// list.
    /// </summary>
    private static IReadOnlyList<FolderPersonAccess> AccessesFor(string contactUserId)
        => Folders.SelectMany(f => f.People).Where(p => string.Equals(p.ContactUserId, contactUserId, StringComparison.Ordinal)).ToList();
}
