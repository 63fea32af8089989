namespace VellaTor.Launcher.Cross;

public partial class MainWindow
{
    // Join callers pass the relay URL (snapshot) before the joined session.
    private Task StartAgentsAfterJoin(
        string token,
        string? snapshot,
        AgentAuthSessionFile? joinedSession,
        bool allowAccountLinkRehome = false,
        IReadOnlySet<string>? accountLinkRehomeFolderIds = null) =>
        AgentStartAfterJoinAsync(token, joinedSession, snapshot, allowAccountLinkRehome, accountLinkRehomeFolderIds);
}
