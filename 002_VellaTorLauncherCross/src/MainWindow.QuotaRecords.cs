/*
 * Declares immutable records nested in the main window for quota limits, usage, subscription and
 * transfer-allowance values, plus a folder choice that pairs an id with a display label.
 */
using System;
using System.Collections.Generic;
using Avalonia.Controls;
using VellaTor.Launcher.Cross.ViewModels;

namespace VellaTor.Launcher.Cross;

public partial class MainWindow : Window, IFolderUpdatesActions, IIncomingChangeActions
{
    internal sealed record MeQuotaTransferAllowanceDto(int Limit, int Remaining, bool ExistingTransfer = false);
    private sealed record MeQuotaLimitsDto(int Devices, long RelayBytes, int RetentionHours, int ActiveShareLinks, int TransfersPerDay, int SavedClips, bool RemoteBrowse, int ActiveCollaborators = 2);
    /// <summary>
    /// Each count defaults to -1 when omitted, so an omitted count stays distinct from a real zero.
    /// </summary>
    private sealed record MeQuotaUsageDto(int Devices = -1, int ActiveShareLinks = -1, int ActiveCollaborators = -1);
    private sealed record MeQuotaSubscriptionDto(string Status, string ScheduledAction, DateTimeOffset? PeriodEndsAt);
    private sealed record InviteFolderChoice(string FolderId, string Label)
    {
        /// <summary>
        /// Returning Label makes controls without an item template show just the label rather than
        /// the record's generated text, while FolderId remains on the selected item.
        /// </summary>
        public override string ToString() => Label;
    }
}
