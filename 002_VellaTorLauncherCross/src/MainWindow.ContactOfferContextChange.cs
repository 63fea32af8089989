namespace VellaTor.Launcher.Cross;

// Contact offer actions across an account or context change.
public partial class MainWindow
{
    /// <summary>Every accept/decline still running for a contact offer belongs to the old context: cancel them all.</summary>
    private void CancelContactOfferActionsForContextChange() => _contactOfferActionGate.CancelAll();
}
