using Avalonia.Controls;
using VellaTor.Core.Localization;
using VellaTor.Launcher.Cross.Controls;

namespace VellaTor.Launcher.Cross;

// The status and failure reporting of one own-account key recovery run.
public partial class MainWindow
{
    /// <summary>The run's captured account generation, send-status revision and whether the send panel shows its status.</summary>
    private (long Generation, long SendRevision, bool UpdateSendStatus) _accountKeyRecoveryRun;

    private Window? _accountKeyRecoveryDialog;

    /// <summary>The Devices page shows RefreshEncryptionRecoveryStatus's notice, not a key check's own result.</summary>
    private bool _devicesRecoveryNoticeShown;

    private readonly OwnDeviceKeyOperationGate _ownDeviceKeyGate = new();

    /// <summary>When the relay allows an orphaned own key set to be replaced (null: unknown or now).</summary>
    private DateTimeOffset? _orphanRekeyAvailableAtUtc;

    /// <summary>The recovery outcome code when the member declined (or outlived) the orphan rekey offer.</summary>
    private const string OrphanRekeyDeclined = "orphan_rekey_declined";

    /// <summary>The recovery run still belongs to the current account and window.</summary>
    private bool IsCurrent() => !_isClosing && _accountGeneration.IsCurrent(_accountKeyRecoveryRun.Generation);

    /// <summary>
    /// Shows the run's status on the Devices page, and on the send panel while that still shows
    /// this run's status; true when the send panel took it (so its recovery action may be offered).
    /// </summary>
    private bool SetStatus(string message, bool ready, DevicesView.KeyStatusKind kind, bool messageIsRedundant)
    {
        if (!IsCurrent()) return false;
        _devicesView.SetKeyRecoveryStatus(message, kind, messageIsRedundant);
        _devicesRecoveryNoticeShown = false;
        var run = _accountKeyRecoveryRun;
        if (!run.UpdateSendStatus || _manualSendView.StatusRevision != run.SendRevision) return false;
        if (ready)
            _manualSendView.SetSendCompleted(message);
        else if (kind == DevicesView.KeyStatusKind.Progress)
            _manualSendView.SetSendInProgress(message);
        else
            _manualSendView.SetSendStatusFailure(message, canRetry: true);
        // The panel's revision moved with this write; later writes of the run follow it.
        _accountKeyRecoveryRun = run with { SendRevision = _manualSendView.StatusRevision };
        return true;
    }

    /// <summary>Reports a failed recovery in the words its error code calls for.</summary>
    private void ShowFailure(string? errorCode)
    {
        var message = Loc.T(errorCode switch
        {
            "device_key_approval_required" or "device_key_needs_approval" => "KeyRecovery_NeedsKeyApproval",
            "device_key_proof_required" => "KeyRecovery_NeedsKeyProof",
            "state_conflict" => "KeyRecovery_StateChanged",
            "unauthorized" => "KeyRecovery_AccessNotConfirmed",
            "orphan_rekey_cooldown" => "KeyRecovery_OrphanAvailableAfter",
            _ => "KeyRecovery_Failed",
        });
        if (!IsCurrent()) return;
        SetStatus(message, false, DevicesView.KeyStatusKind.Attention, false);
        ShowToast(Loc.T("KeyRecovery_Title"), message);
    }
}
