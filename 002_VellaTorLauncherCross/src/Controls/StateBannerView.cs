using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;

namespace VellaTor.Launcher.Cross.Controls;

/// <summary>
/// The screen-state banner of a page (loading, error, offline, info): a title, a subtitle and an
/// optional action button. Hidden while it has no kind or <see cref="Title"/> is empty: callers
/// clear it with a null kind. The kind is set as a style class ("loading", "error", ...) so the
/// theme colours it.
/// </summary>
public sealed class StateBannerView : UserControl
{
    private readonly TextBlock _title = new() { FontWeight = FontWeight.SemiBold, TextWrapping = TextWrapping.Wrap };
    private readonly TextBlock _subtitle = new() { TextWrapping = TextWrapping.Wrap, Opacity = 0.8 };
    private readonly Button _action = new() { VerticalAlignment = VerticalAlignment.Center, IsVisible = false };
    private string? _kind;

    public StateBannerView()
    {
        IsVisible = false;
        _action.Click += (_, _) => ActionClicked?.Invoke(this, EventArgs.Empty);
        var texts = new StackPanel { Spacing = 2, Children = { _title, _subtitle } };
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto"), ColumnSpacing = 12 };
        grid.Children.Add(texts);
        Grid.SetColumn(_action, 1);
        grid.Children.Add(_action);
        Content = new Border { Padding = new Thickness(12, 10), CornerRadius = new CornerRadius(8), Child = grid };
        Classes.Add("stateBanner");
    }

    /// <summary>Raised when the action button is clicked (retry and the like).</summary>
    public event EventHandler? ActionClicked;

    /// <summary>"loading", "error", "offline" or "info"; null clears it.</summary>
    public string? BannerKind
    {
        get => _kind;
        set
        {
            if (_kind is not null) Classes.Remove(_kind);
            _kind = string.IsNullOrWhiteSpace(value) ? null : value;
            if (_kind is not null) Classes.Add(_kind);
            IsVisible = _kind is not null && !string.IsNullOrWhiteSpace(_title.Text);
        }
    }

    public string? Title
    {
        get => _title.Text;
        set
        {
            _title.Text = value;
            IsVisible = _kind is not null && !string.IsNullOrWhiteSpace(value);
        }
    }

    public string? Subtitle
    {
        get => _subtitle.Text;
        set
        {
            _subtitle.Text = value;
            _subtitle.IsVisible = !string.IsNullOrWhiteSpace(value);
        }
    }

    /// <summary>The action button's label; no label, no button.</summary>
    public string? ActionText
    {
        get => _action.Content as string;
        set
        {
            _action.Content = value;
            _action.IsVisible = !string.IsNullOrWhiteSpace(value);
        }
    }
}
