/*
 * Tracks the still-active incoming-change notices for one folder, newest first, and exposes the
 * first as the banner. Apply reconciles the reported list against the active one using Clock and
 * the tracker's retention window, skips ids recorded in the shared Dismissals, and raises change
 * events only when the set changed. Dismiss records the current id and drops it; Show passes its
 * paths to Actions, which is held weakly so the target can still be collected.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using VellaTor.Core.Sync;
using Loc = VellaTor.Core.Localization.Loc;
using VellaTor.Launcher.Cross.State;

namespace VellaTor.Launcher.Cross.ViewModels;

/// <summary>
/// Banner for one folder showing the newest incoming-change notice that is still active. Dismissals are shared
/// through <see cref="Dismissals"/>.
/// </summary>
public sealed class IncomingChangeBannerViewModel : INotifyPropertyChanged
{
    private Func<string> _folderName;
    private readonly List<IncomingChangeNotice> _active = new();
    private IncomingChangeDismissals? _dismissals;

    private System.WeakReference<IIncomingChangeActions>? _actions;

    public IncomingChangeBannerViewModel(Func<string> folderName)
    {
        _folderName = folderName;
        Clock = () => DateTimeOffset.UtcNow;
        FolderId = "";
    }

    internal Func<DateTimeOffset> Clock { get; set; }
    internal string FolderId { get; set; }
    internal IIncomingChangeActions? Actions
    {
        get => _actions is not null && _actions.TryGetTarget(out var a) ? a : null;
        set => _actions = value is null ? null : new WeakReference<IIncomingChangeActions>(value);
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    internal IncomingChangeDismissals? Dismissals
    {
        get => _dismissals;
        set => _dismissals = value;
    }

    internal IncomingChangeNotice? Current => _active.Count == 0 ? null : _active[0];

    public bool HasBanner => Current != null;
    public string CurrentId => Current?.Id ?? "";
    public string MessageText
    {
        get
        {
            var notice = Current;
            return notice is null ? "" : Format(notice);
        }
    }
    public string ShowText => Loc.T("IncomingChangeBanner_Show");
    public string DismissText => Loc.T("IncomingChangeBanner_Dismiss");

    internal void Apply(IReadOnlyList<IncomingChangeNotice> notices)
    {
        var now = Clock();
        // Notices without an id or older than the retention window, measured from Clock, are
        // ignored.
        var reported = (notices ?? Array.Empty<IncomingChangeNotice>())
            .Where(n => !string.IsNullOrEmpty(n.Id) && now - n.ObservedUtc <= IncomingChangeNoticeTracker.Retention)
            .ToList();

        // Active notices that are no longer reported or have aged out are removed; any removal
        // counts as a change.
        var changed = _active.RemoveAll(a =>
                reported.All(n => n.Id != a.Id)
                || now - a.ObservedUtc > IncomingChangeNoticeTracker.Retention) > 0;

        foreach (var notice in reported)
        {
            if (_dismissals?.Contains(notice.Id) == true)
            {
                continue;
            }
            // A notice already active by id is kept as it was, not replaced by the newly reported
            // copy.
            if (!_active.Any(n => n.Id == notice.Id))
            {
                _active.Add(notice);
                changed = true;
            }
        }

        if (!changed)
        {
            return;
        }

        // Newest ObservedUtc first; at equal times Kind is compared ordinally in reverse, so kind
        // "b" comes before "a".
        _active.Sort((a, b) =>
        {
            var time = b.ObservedUtc.CompareTo(a.ObservedUtc);
            return time != 0 ? time : -string.CompareOrdinal(a.Kind, b.Kind);
        });
        RaiseAll();
    }

    internal void Dismiss()
    {
        var notice = Current;
        if (notice is null)
        {
            return;
        }
        // The id goes into the shared set so later Apply calls do not bring the same notice back.
        _dismissals?.Add(notice.Id);
        _active.RemoveAt(0);
        RaiseAll();
    }

    internal void Show()
    {
        var notice = Current;
        if (notice is not null)
        {
            Actions?.ShowIncomingChangeFiles(FolderId, notice.Paths);
        }
    }

    /// <summary>
    /// Raising every property makes bindings read the localized texts again.
    /// </summary>
    public void Relocalize() => RaiseAll();

    private string Format(IncomingChangeNotice notice)
    {
        var folder = _folderName();
        if (notice.Kind == "truncated")
        {
            if (notice.Paths.Count == 0)
            {
                return Loc.TF("IncomingChangeBanner_TruncatedCountFmt", notice.Count, folder);
            }
            var first = notice.Paths[0];
            // LastIndexOf returns -1 when there is no slash, so adding 1 starts at 0 and keeps the
            // whole path; Paths[0] "x/y.txt" with Count 3 gives the label "y.txt (+2)".
            var slash = notice.Paths[0].LastIndexOf('/') + 1;
            var name = first[slash..];
            var label = notice.Count > 1 ? $"{name} (+{notice.Count - 1})" : name;
            return Loc.TF("IncomingChangeBanner_TruncatedFmt", label, folder);
        }
        return Loc.TF("IncomingChangeBanner_BulkOverwriteFmt", notice.Count, folder);
    }

    private void RaiseAll()
    {
        foreach (var name in new[] { "HasBanner", "CurrentId", "MessageText", "ShowText", "DismissText" })
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }
    }
}
