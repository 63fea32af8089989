using VellaTor.Launcher.Cross.Services;

namespace VellaTor.Launcher.Cross;

// Membership accepts, role-upgrade announcements, renames and contact hydration bookkeeping.
public partial class MainWindow
{
    // "account\nfolder\nuser" keys of membership accepts under way.
    private readonly HashSet<string> _acceptMembershipInFlight = new(StringComparer.Ordinal);

    // "folder:user" keys of reader role-upgrade requests already announced.
    private readonly HashSet<string> _seenRoleUpgradeRequests = new(StringComparer.Ordinal);

    // Unknown contact ids the Transfers page already asked the relay about, per account generation.
    private readonly HashSet<string> _hydratedUnknownContactIds = new(StringComparer.Ordinal);
    private long _transfersContactHydrationGeneration = -1;

    private readonly FolderRenameOperations _folderRenameOperations = new();

    // Reads the account's contacts and folder memberships; built once the contact surfaces exist.
    private ContactFolderProjectionClient? _contactProjection;

    /// <summary>Starts follow-up work without waiting for it; a failure is logged, never thrown.</summary>
    private void Run(Func<Task> work) => _ = RunLoggedAsync(work);

    private static async Task RunLoggedAsync(Func<Task> work)
    {
        try
        {
            await work();
        }
        catch (Exception ex)
        {
            VellaTor.Launcher.Cross.Diagnostics.DiagLog.Warn("FOLLOW-UP", $"background follow-up failed ({ex.GetType().Name}): {ex.Message}");
        }
    }
}
