/*
 * Holds the data for a backup nudge probe: a request made of account generation, user-data flag
 * and folder paths, plus the probe's result and plan as value types.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using VellaTor.Core;
using VellaTor.Core.Paths;
using VellaTor.Launcher.Cross.Diagnostics;
using VellaTor.Launcher.Cross.Services;

namespace VellaTor.Launcher.Cross.Services;

internal sealed record BackupNudgeProbeRequest(
    long AccountGeneration,
    bool IncludeUserData,
    IReadOnlyList<string> FolderPaths)
{
    /// <summary>
    /// ToArray copies the paths, so later edits to the caller's list leave the snapshot unchanged.
    /// </summary>
    public BackupNudgeProbeRequest Snapshot() =>
        new(
            AccountGeneration,
            IncludeUserData,
            FolderPaths.ToArray());

    /// <summary>
    /// Paths are compared ordinally and in order, so the same paths reordered or in a different
    /// case do not match.
    /// </summary>
    public bool Matches(BackupNudgeProbeRequest other) =>
        AccountGeneration == other.AccountGeneration &&
        IncludeUserData == other.IncludeUserData &&
        FolderPaths.SequenceEqual(other.FolderPaths, StringComparer.Ordinal);
}

internal readonly record struct BackupNudgeProbeResult(
    bool HasUserData,
    bool HasPendingStaging)
{
}

internal readonly record struct BackupNudgeProbePlan(
    bool Required,
    bool IncludeUserData)
{
}
