/*
 * Turns a folder's list of update entries into bindable text: a one-line summary split into lead,
 * sender name and tail, and, when expanded, up to MaxListedFiles rows in Files. Apply stores a new
 * list, and Render rebuilds every derived value before the change events go out, so bound views
 * read consistent text. The summary takes its time and sender from the first entry only.
 * Relocalize reruns Apply on the same list so the localized strings are fetched again.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using VellaTor.Core.Sync;
using Loc = VellaTor.Core.Localization.Loc;
using VellaTor.Launcher.Cross.Helpers;
using VellaTor.Launcher.Cross.State;

namespace VellaTor.Launcher.Cross.ViewModels;

public sealed class FolderUpdatesViewModel : INotifyPropertyChanged
{
    public const int MaxListedFiles = 8;

    private IReadOnlyList<FolderUpdateEntry> _entries = Array.Empty<FolderUpdateEntry>();
    private bool _isExpanded;

    /// <summary>
    /// Held weakly so this view model does not keep the actions target alive; Actions returns null
    /// once that target has been collected.
    /// </summary>
    private System.WeakReference<IFolderUpdatesActions>? _actions;

    internal string FolderId { get; set; } = "";
    internal IFolderUpdatesActions? Actions
    {
        get => _actions is not null && _actions.TryGetTarget(out var a) ? a : null;
        set => _actions = value is null ? null : new WeakReference<IFolderUpdatesActions>(value);
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    public int Count => _entries.Count;
    public bool HasUpdates => _entries.Count > 0;
    public string SummaryText { get; private set; } = "";
    /// <summary>The part of <see cref="SummaryText"/> before the sender's name.</summary>
    public string SummaryLead { get; private set; } = "";
    /// <summary>
    /// The sender's name (device or contact) of <see cref="SummaryText"/>, alone, so it can be bound and styled separately.
    /// Empty when nobody is known.
    /// </summary>
    public string SummaryBy { get; private set; } = "";
    /// <summary>The part of <see cref="SummaryText"/> after the sender's name.</summary>
    public string SummaryTail { get; private set; } = "";
    public bool HasSummaryBy => SummaryBy.Length > 0;
    public bool HasSummaryTail => SummaryTail.Length > 0;
    public string ToggleText => Loc.T(_isExpanded ? "FolderUpdates_Hide" : "FolderUpdates_Show");
    /// <summary>
    /// With 11 entries while expanded, 8 rows appear and MoreText formats the remaining 3.
    /// </summary>
    public bool HasMore => _isExpanded && _entries.Count > MaxListedFiles;
    public string MoreText => HasMore ? Loc.TF("FolderUpdates_More", _entries.Count - MaxListedFiles) : "";
    public System.Collections.ObjectModel.ObservableCollection<FolderUpdateFileItem> Files { get; } = new();

    public bool IsExpanded
    {
        get => _isExpanded;
        set
        {
            if (_isExpanded == value)
            {
                return;
            }
            _isExpanded = value;
            Render();
            Raise(nameof(IsExpanded));
            Raise(nameof(ToggleText));
            Raise(nameof(HasMore));
            Raise(nameof(MoreText));
        }
    }

    internal void Apply(IReadOnlyList<FolderUpdateEntry> entries)
    {
        _entries = entries;
        // An empty list forces the collapsed state, so the next non-empty list starts collapsed
        // with Files empty.
        if (_entries.Count == 0)
        {
            _isExpanded = false;
        }
        Render();
        Raise(nameof(Count));
        Raise(nameof(HasUpdates));
        // Raised even when unchanged, because an empty list may have reset the field directly
        // without going through the setter.
        Raise(nameof(IsExpanded));
        Raise(nameof(ToggleText));
        Raise(nameof(HasMore));
        Raise(nameof(MoreText));
    }

    public void Relocalize() => Apply(_entries);

    internal static string FormatSummary(int count, DateTimeOffset? latestUtc, string? latestBy = null)
    {
        var (lead, by, tail) = FormatSummaryParts(count, latestUtc, latestBy);
        return lead + by + tail;
    }

    /// <summary>
    /// <see cref="FormatSummary"/> with the sender's name held out on its own in the middle, so a caller can bind or style
    /// that name separately. <c>By</c> is empty when nobody is known; the time part is left out when there is no time.
    /// </summary>
    internal static (string Lead, string By, string Tail) FormatSummaryParts(int count, DateTimeOffset? latestUtc, string? latestBy = null)
    {
        var lead = Loc.TP("FolderUpdates_Count", count);
        var ago = LauncherHelpers.FormatTimeAgo(latestUtc);
        var by = InboundFileNotice.CleanDisplayName(latestBy) ?? "";
        // With count text L, sender name N and age text A: both known gives (L + " · ", N, ", " +
        // A); only N gives (L + " · ", N, ""); only A gives (L + " · " + A, "", ""); neither gives
        // (L, "", "").
        if (by.Length > 0 && ago.Length > 0)
        {
            return (lead + " · ", by, ", " + ago);
        }
        if (by.Length > 0)
        {
            return (lead + " · ", by, "");
        }
        return (ago.Length == 0 ? lead : lead + " · " + ago, "", "");
    }

    private void Render()
    {
        if (_entries.Count == 0)
        {
            SummaryLead = "";
            SummaryBy = "";
            SummaryTail = "";
            SummaryText = "";
        }
        else
        {
            // Time and sender come from the first entry alone, while the count covers the whole
            // list.
            var parts = FormatSummaryParts(_entries.Count, _entries[0].ArrivedUtc, _entries[0].By);
            SummaryLead = parts.Lead;
            SummaryBy = parts.By;
            SummaryTail = parts.Tail;
            SummaryText = SummaryLead + SummaryBy + SummaryTail;
        }
        Raise(nameof(SummaryText));
        Raise(nameof(SummaryLead));
        Raise(nameof(SummaryBy));
        Raise(nameof(SummaryTail));
        Raise(nameof(HasSummaryBy));
        Raise(nameof(HasSummaryTail));

        // Skipping Clear on an already empty collection avoids a needless reset notification to
        // bound views.
        if (Files.Count > 0)
        {
            Files.Clear();
        }
        if (!_isExpanded)
        {
            return;
        }
        foreach (var entry in _entries.Take(MaxListedFiles))
        {
            var kind = Loc.T(entry.IsNewFile ? "FolderUpdates_New" : "FolderUpdates_Updated");
            var parent = ParentOf(entry.RelativePath);
            var ago = LauncherHelpers.FormatTimeAgo(entry.ArrivedUtc);
            var by = InboundFileNotice.CleanDisplayName(entry.By) ?? "";
            // For "docs/a.txt" with kind text K the prefix is "docs · K"; a root-level file gets
            // just K.
            var prefix = parent.Length > 0 ? parent + " · " + kind : kind;
            if (by.Length > 0)
            {
                // Same split as the summary: prefix, sender's name and suffix are passed apart so the name can be styled.
                var scope = prefix + " · ";
                // Rows put " · " before the age where the summary uses ", "; with sender N and age
                // A the example row reads "docs · K · N · A".
                var suffix = ago.Length > 0 ? " · " + ago : "";
                Files.Add(new FolderUpdateFileItem(entry.RelativePath, NameOf(entry.RelativePath), scope + by + suffix, scope, by, suffix));
            }
            else
            {
                var line = ago.Length > 0 ? prefix + " · " + ago : prefix;
                Files.Add(new FolderUpdateFileItem(entry.RelativePath, NameOf(entry.RelativePath), line, line, "", ""));
            }
        }
    }

    private static string NameOf(string relativePath)
    {
        var slash = relativePath.LastIndexOf('/');
        // "a/b/c.txt" gives "c.txt", a path without a slash is returned whole, and a trailing
        // slash gives an empty name.
        return slash < 0 ? relativePath : relativePath[(slash + 1)..];
    }

    private static string ParentOf(string relativePath)
    {
        var slash = relativePath.LastIndexOf('/');
        // "a/b/c.txt" gives "a/b"; no slash, or a slash only at index 0 as in "/c.txt", gives an
        // empty parent.
        return slash <= 0 ? "" : relativePath[..slash];
    }

    private void Raise(string name) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}
