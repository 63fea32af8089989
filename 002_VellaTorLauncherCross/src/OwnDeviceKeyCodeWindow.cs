using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using VellaTor.Core.Localization;
using VellaTor.Launcher.Cross.Services.ContactClipboard;

namespace VellaTor.Launcher.Cross;

/// <summary>One of the account's other devices that may approve (hold the keys for) this one.</summary>
public sealed record OwnDeviceKeySourceCandidate(
    string DeviceId,
    string DeviceName,
    string? Platform,
    bool IsOnline,
    bool? HasContactKeyCustody);

/// <summary>
/// A small window that shows a device-key security code: either a plain notice (title, body,
/// code, hint) or the approval request of this device, with the devices that can approve it and
/// the actions to repair or ask again.
/// </summary>
public sealed class OwnDeviceKeyCodeWindow : Window, IOwnDeviceKeyCodeWindow
{
    private readonly string _code;
    private readonly TextBlock _body = new() { TextWrapping = TextWrapping.Wrap };
    private readonly StackPanel _sources = new() { Spacing = 2 };
    private readonly Func<IReadOnlyList<OwnDeviceKeySourceCandidate>>? _readSources;
    private string? _titleKey;
    private Func<string>? _localizedBody;

    /// <summary>Shown and not yet closed.</summary>
    public bool IsOpen { get; private set; }

    /// <summary>The code line; a notice without a code hides it.</summary>
    public TextBlock CodeText { get; } = new()
    {
        FontSize = 22,
        FontWeight = FontWeight.SemiBold,
        HorizontalAlignment = HorizontalAlignment.Center,
    };

    /// <summary>A plain code notice.</summary>
    public OwnDeviceKeyCodeWindow(Window owner, string title, string body, string code, string hint, string doneText)
        : this(owner, code)
    {
        Title = title;
        _body.Text = body;
        var done = new Button { Content = doneText, IsDefault = true, HorizontalAlignment = HorizontalAlignment.Right };
        done.Click += (_, _) => Close();
        Compose(hint, done);
    }

    /// <summary>This device's approval request: the code, the devices that can approve, repair and ask-again actions.</summary>
    public OwnDeviceKeyCodeWindow(
        Window owner,
        string code,
        Func<string> deviceName,
        Func<Task> recover,
        Func<IReadOnlyList<OwnDeviceKeySourceCandidate>> sources,
        Func<Task> requestApproval)
        : this(owner, code)
    {
        _readSources = sources;
        Title = Loc.T("OwnDeviceKey_Title");
        _body.Text = Loc.T("OwnDeviceKey_CodeHint", deviceName());
        var repair = new Button { Content = Loc.T("KeyRecovery_Repair") };
        var askAgain = new Button { Content = Loc.T("OwnDeviceKey_AskAgain") };
        var close = new Button { Content = Loc.T("Main_Close"), IsCancel = true };
        repair.Click += async (_, _) => { Close(); await recover(); };
        askAgain.Click += async (_, _) => { await requestApproval(); RefreshSources(); };
        close.Click += (_, _) => Close();
        Compose(null, new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            Spacing = 8,
            Children = { repair, askAgain, close },
        });
        RefreshSources();
    }

    private OwnDeviceKeyCodeWindow(Window owner, string code)
    {
        _code = code ?? string.Empty;
        CodeText.Text = _code;
        Width = 420;
        SizeToContent = SizeToContent.Height;
        CanResize = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Icon = owner.Icon;
        Loc.Instance.CultureChanged += OnCultureChanged;
        Opened += (_, _) => IsOpen = true;
        Closed += (_, _) =>
        {
            IsOpen = false;
            Loc.Instance.CultureChanged -= OnCultureChanged;
        };
    }

    private void Compose(string? hint, Control actions)
    {
        var panel = new StackPanel { Margin = new Avalonia.Thickness(16), Spacing = 10 };
        panel.Children.Add(_body);
        panel.Children.Add(CodeText);
        if (!string.IsNullOrWhiteSpace(hint))
            panel.Children.Add(new TextBlock { Text = hint, TextWrapping = TextWrapping.Wrap, Opacity = 0.8 });
        panel.Children.Add(_sources);
        panel.Children.Add(actions);
        Content = panel;
    }

    /// <summary>True when this window shows <paramref name="code"/> (ordinal, ignoring surrounding blanks).</summary>
    public bool MatchesCode(string? code) =>
        _code.Length > 0 && string.Equals(_code, code?.Trim(), StringComparison.Ordinal);

    /// <summary>Re-reads the devices that can approve this one.</summary>
    public void RefreshSources()
    {
        _sources.Children.Clear();
        if (_readSources is null) return;
        var sources = _readSources();
        _sources.Children.Add(new TextBlock
        {
            Text = Loc.T(sources.Count == 0 ? "OwnDeviceKey_NoSources" : "OwnDeviceKey_Sources"),
            TextWrapping = TextWrapping.Wrap,
        });
        foreach (var source in sources)
        {
            _sources.Children.Add(new TextBlock
            {
                Text = "• " + (string.IsNullOrWhiteSpace(source.DeviceName) ? source.DeviceId : source.DeviceName),
                Opacity = source.IsOnline ? 1 : 0.6,
            });
        }
    }

    /// <summary>Re-renders the title and body when the language changes.</summary>
    public void FollowLanguage(string titleKey, Func<string> localizedBody)
    {
        _titleKey = titleKey;
        _localizedBody = localizedBody;
        OnCultureChanged();
    }

    public void BringToFront()
    {
        if (WindowState == WindowState.Minimized) WindowState = WindowState.Normal;
        Activate();
    }

    private void OnCultureChanged()
    {
        if (_titleKey is not null) Title = Loc.T(_titleKey);
        if (_localizedBody is not null) _body.Text = _localizedBody();
    }
}
