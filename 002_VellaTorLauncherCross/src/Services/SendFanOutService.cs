/*
 * Holds the immutable data for sending one content item to several recipients: a validated plan, a
 * per-recipient outcome and a progress report. The plan's constructor enforces the recipient and
 * file limits, and WithTargets builds through that constructor, so a changed recipient list is
 * checked again.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using VellaTor.Launcher.Cross.State;
using VellaTor.Launcher.Cross.ViewModels;

namespace VellaTor.Launcher.Cross.Services;

internal sealed record SendFanOutPlan
{
    public SendFanOutPlan(
        SendContentMode mode,
        IEnumerable<ManualSendTarget> targets,
        IEnumerable<SendFanOutFile> files,
        string note,
        SendFanOutTransferIds transferIds = null)
    {
        Mode = mode;
        // A null argument gets a new SendFanOutTransferIds, so TransferIds is never null.
        TransferIds = transferIds ?? new SendFanOutTransferIds();
        Targets = (targets ?? throw new ArgumentNullException(nameof(targets))).ToArray();
        // Null files become an empty list. Only File mode then rejects the plan, so other modes
        // may carry no files.
        Files = (files ?? Array.Empty<SendFanOutFile>()).ToArray();
        Note = note;
        if (Targets.Count == 0)
        {
            throw new ArgumentException("A send needs at least one recipient.", nameof(targets));
        }

        // Together with the check above, this allows one to ten recipients.
        if (Targets.Count > 10)
        {
            throw new ArgumentException("Too many recipients for one send.", nameof(targets));
        }

        if (mode == SendContentMode.File && Files.Count == 0)
        {
            throw new ArgumentException("A file send needs at least one file.", nameof(files));
        }
    }

    public SendContentMode Mode { get; }

    public IReadOnlyList<ManualSendTarget> Targets { get; }

    public IReadOnlyList<SendFanOutFile> Files { get; }

    public string Note { get; }

    public SendFanOutTransferIds TransferIds { get; }

    /// <summary>
    /// Negative sizes count as zero: sizes 100, -1 and 50 total 150.
    /// </summary>
    public long TotalFileBytes => Files.Sum(static file => Math.Max(0L, file.SizeBytes));

    public SendFanOutPlan WithTargets(IEnumerable<ManualSendTarget> targets)
    {
        return new SendFanOutPlan(Mode, targets, Files, Note, TransferIds);
    }
}

internal sealed record SendFanOutOutcome(
    ManualSendTarget Target,
    SendFanOutState State,
    string Detail = null,
    string Cause = null)
{
    public Func<string> DetailRender { get; init; }

    /// <summary>
    /// Accepted, Delivered and Received all count as delivered.
    /// </summary>
    public bool Delivered => State is SendFanOutState.Accepted or SendFanOutState.Delivered or SendFanOutState.Received;
}

internal sealed record SendFanOutProgress(
    int Index,
    int Total,
    ManualSendTarget Target,
    int GroupSize = 1);
