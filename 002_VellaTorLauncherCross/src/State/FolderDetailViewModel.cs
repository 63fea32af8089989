using VellaTor.Core.Localization;
using VellaTor.Core.Sync;
using VellaTor.Launcher.Cross.Helpers;

namespace VellaTor.Launcher.Cross.State;

/// <summary>The folder detail pane's text, taken from a diagnosis and the folder's last report.</summary>
public sealed class FolderDetailViewModel
{
    private FolderDetailViewModel(FolderStatusDiagnosis diagnosis) => Diagnosis = diagnosis;

    public FolderStatusDiagnosis Diagnosis { get; }
    public string Title { get; private init; } = string.Empty;
    public string SeverityText { get; private init; } = string.Empty;
    public string Headline => Diagnosis.Headline;
    public string WhatHappened => Diagnosis.WhatHappened;
    public string Why => Diagnosis.Why;
    public string DataSafety => Diagnosis.DataSafety;
    public string AutomaticRecovery => Diagnosis.AutomaticRecovery;
    public string ResolvedWhen => Diagnosis.ResolvedWhen;
    public string TechnicalDetails => Diagnosis.TechnicalDetails;
    public string Evidence { get; private init; } = string.Empty;
    public string SecondaryIssues { get; private init; } = string.Empty;
    public string AffectedItems { get; private init; } = string.Empty;
    public string NowTransferring { get; private init; } = string.Empty;
    public string Remaining { get; private init; } = string.Empty;
    public string Completed { get; private init; } = string.Empty;
    public IReadOnlyList<FolderStatusAction> Actions { get; private init; } = [];

    public bool HasEvidence => Evidence.Length > 0;
    public bool HasSecondaryIssues => SecondaryIssues.Length > 0;
    public bool HasAffectedItems => AffectedItems.Length > 0;
    public bool HasNowTransferring => NowTransferring.Length > 0;
    public bool HasRemaining => Remaining.Length > 0;
    public bool HasCompleted => Completed.Length > 0;

    /// <summary>The report with the figures the folder row is showing in place of the reported ones.</summary>
    public static SyncStatusReport WithDisplayedProgress(SyncStatusReport report, FolderTransferProgress progress) =>
        report with
        {
            FilesDone = progress.FilesDone,
            FilesTotal = progress.FilesPlanned,
            BytesDone = progress.BytesDone,
            BytesTotal = progress.BytesPlanned,
        };

    public static FolderDetailViewModel FromDiagnosis(string displayName, SyncStatusReport report, FolderStatusDiagnosis diagnosis)
    {
        var actions = new List<FolderStatusAction>();
        if (diagnosis.PrimaryAction is { } primary) actions.Add(primary);
        actions.AddRange(diagnosis.SecondaryActions.Where(a => !actions.Any(b => b.Id == a.Id)));
        int filesLeft = Math.Max(0, report.FilesTotal - report.FilesDone);
        long bytesLeft = Math.Max(0L, report.BytesTotal - report.BytesDone);
        bool transferring = filesLeft > 0 || bytesLeft > 0;
        return new FolderDetailViewModel(diagnosis)
        {
            Title = displayName,
            SeverityText = Loc.T(diagnosis.Severity switch
            {
                FolderStatusSeverity.Healthy => "Notify_Label_Success",
                FolderStatusSeverity.Attention or FolderStatusSeverity.Choice or FolderStatusSeverity.Error => "Notify_Label_Warning",
                _ => "Notify_Label_Information",
            }),
            Evidence = string.Join("\n", diagnosis.EvidenceRows.Select(row => row.Label + ": " + row.Value)),
            SecondaryIssues = string.Join("\n", diagnosis.SecondaryIssues.Select(issue => issue.Text)),
            AffectedItems = string.Join("\n", diagnosis.AffectedItems),
            NowTransferring = transferring ? report.CurrentFile?.Trim() ?? string.Empty : string.Empty,
            Remaining = transferring
                ? $"{filesLeft:N0} · {LauncherHelpers.FormatBytes(bytesLeft)}"
                : string.Empty,
            Completed = report.FilesDone > 0 ? Loc.TF("Main_TransfersCompletedSession", report.FilesDone) : string.Empty,
            Actions = actions,
        };
    }
}
