using Avalonia;
using Avalonia.Controls;

namespace VellaTor.Launcher.Cross.Controls;

/// <summary>
/// Lets the window's top banners share one slot. Each banner is still raised and lowered by its
/// own code through IsVisible; the slot shows only the first raised one (a mandatory update
/// first, then the order given), with a pager ("2 / 3", previous, next) while more are raised.
/// "More" unfolds every raised banner with its whole text. A banner waiting its turn keeps
/// IsVisible, so code that asks whether it is up still gets the truth; it is only folded away.
/// </summary>
internal sealed class BannerSlotController
{
    internal sealed class Entry(Control host, TextBlock text, Control card, Func<bool>? isMandatory = null)
    {
        internal Control Host { get; } = host;
        internal TextBlock Text { get; } = text;
        internal Control Card { get; } = card;
        internal bool IsMandatory => isMandatory?.Invoke() == true;
    }

    // A folded banner's text shows at most this many lines.
    private const int FoldedLines = 2;

    private readonly Control _chrome;
    private readonly Button _more;
    private readonly Control _pager;
    private readonly Button _prev;
    private readonly Button _next;
    private readonly TextBlock _pagerText;
    private readonly Entry[] _entries;
    private Entry? _current;
    private bool _expanded;

    internal BannerSlotController(
        Control slot, Control chrome, Button more, Control pager, Button prev, Button next, TextBlock pagerText,
        params Entry[] entries)
    {
        _chrome = chrome;
        _more = more;
        _pager = pager;
        _prev = prev;
        _next = next;
        _pagerText = pagerText;
        _entries = entries;
        slot.ClipToBounds = true;
        foreach (var entry in entries)
            entry.Host.PropertyChanged += (_, e) =>
            {
                if (e.Property == Visual.IsVisibleProperty) Apply();
            };
        prev.Click += (_, _) => Step(-1);
        next.Click += (_, _) => Step(1);
        more.Click += (_, _) =>
        {
            _expanded = !_expanded;
            Apply();
        };
        Apply();
    }

    /// <summary>Re-ranks the raised banners, e.g. when the update turns mandatory.</summary>
    internal void Reprioritize()
    {
        // A mandatory banner takes the slot over from whatever was on show.
        _current = null;
        Apply();
    }

    private List<Entry> Raised() =>
        _entries.Where(e => e.Host.IsVisible).OrderBy(e => e.IsMandatory ? 0 : 1).ToList();

    private void Step(int delta)
    {
        var raised = Raised();
        if (raised.Count == 0) return;
        var index = Math.Max(0, raised.IndexOf(_current!));
        _current = raised[(index + delta + raised.Count) % raised.Count];
        Apply();
    }

    private void Apply()
    {
        var raised = Raised();
        // The banner on show stays on show while it is raised; otherwise the first raised one
        // takes the slot.
        if (_current is null || !raised.Contains(_current)) _current = raised.FirstOrDefault();
        if (raised.Count < 2) _expanded = false;
        foreach (var entry in _entries)
        {
            var shown = _expanded || ReferenceEquals(entry, _current);
            entry.Host.MaxHeight = shown ? double.PositiveInfinity : 0;
            entry.Host.IsHitTestVisible = shown;
            entry.Text.MaxLines = _expanded ? 0 : FoldedLines;
            entry.Card.Classes.Set("slotCurrent", ReferenceEquals(entry, _current));
        }
        _chrome.IsVisible = raised.Count > 1;
        _pager.IsVisible = !_expanded;
        var position = _current is null ? 0 : raised.IndexOf(_current) + 1;
        _pagerText.Text = $"{position} / {raised.Count}";
        _prev.IsEnabled = _next.IsEnabled = raised.Count > 1;
        _more.Classes.Set("expanded", _expanded);
    }
}
