using System.Text.Json;
using VellaTor.Core.Diagnostics;

namespace VellaTor.Launcher.Cross.Services;

/// <summary>What the account-local store move did with the previous state root.</summary>
public sealed record AccountLocalStoreMoveReport(
    IReadOnlyList<string> Moved,
    IReadOnlyList<string> Failed,
    IReadOnlyList<string>? Kept = null,
    string? Location = null)
{
    /// <summary>False when any file/directory could not be moved or proven gone.</summary>
    public bool Complete => Failed.Count == 0;
}
