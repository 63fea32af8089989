using VellaTor.Core.Sync;
using VellaTor.Launcher.Cross.Services;
using VellaTor.Launcher.Cross.State;

namespace VellaTor.Launcher.Cross;

// The other call forms of ApplyCanonicalFolderDiagnosis: each one goes through the canonical overload.
public partial class MainWindow
{
    /// <summary>Painter form: the canonical diagnosis, with the row text and reason replaced when given;
    /// overrideActionState is the state the actions are chosen from.</summary>
    private FolderStatusDiagnosis ApplyCanonicalFolderDiagnosis(
        FolderViewModel vm,
        FolderRowKind rowKind,
        string? overrideMessage,
        string? overrideReason,
        FolderSyncState? overrideActionState,
        FolderStatusLocalCondition localCondition)
    {
        var diagnosis = ApplyCanonicalFolderDiagnosis(vm, rowKind, report: null, diagnosisState: overrideActionState,
            localCondition: localCondition);
        if (overrideMessage is null && overrideReason is null) return diagnosis;
        diagnosis = diagnosis with
        {
            RowText = overrideMessage ?? diagnosis.RowText,
            Tooltip = overrideReason ?? diagnosis.Tooltip,
            HomeReason = overrideReason ?? diagnosis.HomeReason,
        };
        vm.ApplyStatusDiagnosis(diagnosis);
        return diagnosis;
    }

    // Callers name every argument here; localCondition sits before adaptedState so the form does not
    // collide with the canonical signature.
    /// <summary>Adapter form: the surface text is the refinement evidence, the adapted state the
    /// diagnosis state. The report counts as observed no earlier than the later of the two minimums.</summary>
    private FolderStatusDiagnosis ApplyCanonicalFolderDiagnosis(
        FolderViewModel vm,
        FolderRowKind rowKind,
        SyncStatusReport? report,
        string? adaptedSurfaceText,
        FolderStatusLocalCondition localCondition,
        FolderSyncState? adaptedState,
        DateTimeOffset? sameInspectionMinUtc,
        DateTimeOffset? contactDataMinUtc)
    {
        DateTimeOffset? observed = sameInspectionMinUtc is { } a && contactDataMinUtc is { } b
            ? (a > b ? a : b)
            : sameInspectionMinUtc ?? contactDataMinUtc;
        return ApplyCanonicalFolderDiagnosis(vm, rowKind, report, adaptedSurfaceText, adaptedState, localCondition,
            reportObservedUtc: observed);
    }

    /// <summary>Event form: occurredUtc is the "now" of the diagnosis, forensicOccurredUtc when the
    /// reported evidence was observed.</summary>
    private FolderStatusDiagnosis ApplyCanonicalFolderDiagnosis(
        FolderViewModel vm,
        FolderRowKind rowKind,
        SyncStatusReport? report,
        DateTimeOffset occurredUtc,
        DateTimeOffset? forensicOccurredUtc) =>
        ApplyCanonicalFolderDiagnosis(vm, rowKind, report, nowUtc: occurredUtc, reportObservedUtc: forensicOccurredUtc);
}
