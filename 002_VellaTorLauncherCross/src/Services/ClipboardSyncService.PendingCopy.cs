namespace VellaTor.Launcher.Cross.Services;

public sealed partial class ClipboardSyncService
{
    /// <summary>Drops the local copy still waiting to be published; true when there was one.</summary>
    internal bool ClearPendingLocalCopy()
    {
        lock (_automaticConsentGate)
        {
            var hadPending = _pendingLocalPublish is not null;
            _pendingLocalPublish = null;
            ClearHeldPublish();
            return hadPending;
        }
    }
}
