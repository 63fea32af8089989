using System.Collections.Generic;

namespace VellaTor.Launcher.Cross.FolderVersions;

/// <summary>One line of a diff. <see cref="Kind"/> decides which of the two line numbers exist.</summary>
public sealed record DiffLine(DiffLineKind Kind, int? OldNumber, int? NewNumber, string Text)
{
    public bool IsAdded => Kind == DiffLineKind.Added;

    public bool IsRemoved => Kind == DiffLineKind.Removed;

    /// <summary>
    /// For a gap, DisplayText ignores Text entirely.
    /// </summary>
    public bool IsGap => Kind == DiffLineKind.Gap;

    /// <summary>
    /// The text with a two-column marker in front: "+ " for an added line, "- " for a removed one,
    /// two spaces for an unchanged one. A gap shows as a single ellipsis.
    /// </summary>
    public string DisplayText => Kind switch
    {
        DiffLineKind.Added => "+ " + Text,
        DiffLineKind.Removed => "- " + Text,
        DiffLineKind.Gap => "⋯",
        _ => "  " + Text,
    };
}

/// <summary>
/// Added and Removed are line counts. A TooManyChanges result has both at zero, so HasChanges is
/// false for it too. Check TooManyChanges before reading false as identical.
/// </summary>
public sealed record TextDiffResult(
    IReadOnlyList<DiffLine> Lines,
    int Added,
    int Removed,
    int HiddenChangedLines)
{
    /// <summary>True when local context was used and the unchanged middle of one or more runs is not in <see cref="Lines"/>.</summary>
    public bool Truncated => HiddenChangedLines > 0;

    /// <summary>
    /// True when <see cref="Lines"/> is a short head + tail and the change count is unknown: a re-indent
    /// or a whole-file rewrite usually means the two versions share few complete lines, and the
    /// line-count guard does not bound the work a diff then does. <see cref="Added"/> and
    /// <see cref="Removed"/> are zero here and the panes must not show percentages derived from them.
    /// </summary>
    public bool TooManyChanges { get; init; }

    /// <summary>
    /// True when at least one line changed. False means identical — and for same-name/different-id
    /// rows that is the point of the check, since it means the name collision is coincidence.
    /// </summary>
    public bool HasChanges => Added + Removed > 0;
}
