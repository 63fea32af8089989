using VellaTor.Launcher.Cross.Diagnostics;

namespace VellaTor.Launcher.Cross;

public partial class MainWindow
{
    /// <summary>
    /// The relay named another owner than the stored account session: the session is rewritten to
    /// that owner and the window adopts the verified identity and its local stores.
    /// </summary>
    private void ApplyServerVerifiedIdentity(AgentAuthSessionFile current, AgentAuthSessionFile owned, string userId)
    {
        DiagLog.Step("AUTH", "account session owner rewritten to the relay-verified account");
        _auth.PersistAccountSession(owned);
        _verifiedUserId = userId;
        PreviousAccountFolderIds();
        AdoptAuthoritativeAccountLocalStoreOwner(userId, current.OwnerUserId);
    }
}
