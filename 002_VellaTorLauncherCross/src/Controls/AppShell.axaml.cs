/*
 * AppShell is a sidebar shell that swaps registered views in ContentArea. Nav buttons carry route
 * keys in their Tag and set CurrentRoute; the property change runs ApplyRoute, which creates the
 * view on first use, shows only that child, marks the matching button and raises RouteChanged.
 * IsCollapsed drives rail width, tooltips, badge placement and footer layout, and is saved through
 * the UI state service once InitializeFromUiState has supplied it. Per-route attention counts feed
 * badges and accessible names. Relay health arguments are stored so culture and theme changes can
 * redraw the footer dot and text from the same inputs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Styling;
using Avalonia.Threading;
using Avalonia.VisualTree;
using VellaTor.Launcher.Cross.Services;

using Loc = VellaTor.Core.Localization.Loc;

namespace VellaTor.Launcher.Cross.Controls;

public partial class AppShell : UserControl
{
    /// <summary>
    /// Route key to view factory; a view is built only when its route is first applied, and
    /// RegisterRoute with an existing key replaces the factory.
    /// </summary>
    private readonly Dictionary<string, Lazy<Control>> _routes = new();
    /// <summary>
    /// Stays null until InitializeFromUiState runs, and PersistUiState does nothing while it is
    /// null.
    /// </summary>
    private IUiStateService? _uiState;
    /// <summary>
    /// Set while InitializeFromUiState applies stored values, so that applying them does not write
    /// the same values straight back.
    /// </summary>
    private bool _suppressUiStateSave;
    private readonly Dictionary<string, AttentionRow> _attentionRows;
    /// <summary>
    /// A route with no entry counts as zero.
    /// </summary>
    private readonly Dictionary<string, int> _attentionCounts = new(StringComparer.Ordinal);
    /// <summary>
    /// The last relay arguments, kept so that theme and culture changes can re-render the footer;
    /// the delegates are invoked again on each render, so their text follows the current culture.
    /// </summary>
    private bool? _relayHealthy;
    private bool _relayDegraded;
    private Func<string?>? _relayDetail;
    private Func<string?>? _relayHelpTitle;
    private Func<string?>? _relayHelpSummary;

    /// <summary>
    /// The toggle sits at the rail width minus the overhang: left margin 199 when expanded, 45 when
    /// collapsed.
    /// </summary>
    private const double RailWidthExpanded = 210;
    private const double RailWidthCollapsed = 56;
    private const double ToggleOverhang = 11;

    /// <summary>
    /// Raised at the end of every ApplyRoute, including a repeat NavigateTo to the current route.
    /// </summary>
    public event EventHandler<string>? RouteChanged;

    public string CurrentRoute
    {
        get => GetValue(CurrentRouteProperty);
        set => SetValue(CurrentRouteProperty, value);
    }

    public bool IsCollapsed
    {
        get => GetValue(IsCollapsedProperty);
        set => SetValue(IsCollapsedProperty, value);
    }

    public AppShell()
    {
        InitializeComponent();

        // With the flag off, People is hidden and left out of _navButtons, so highlighting,
        // tooltips and accessible names skip it; its attention row is still built below.
        if (!FeatureFlags.Contacts)
            NavPeople.IsVisible = false;

        _navButtons = FeatureFlags.Contacts
            ? new[] { NavHome, NavSend, NavTransfers, NavFolders, NavPeople, NavDevices, NavSettings }
            : new[] { NavHome, NavSend, NavTransfers, NavFolders, NavDevices, NavSettings };

        // StringComparer.Ordinal throughout this shell: these are machine route identifiers
        // matched against Tag values, never user-facing text.
        _attentionRows = new Dictionary<string, AttentionRow>(StringComparer.Ordinal)
        {
            ["transfers"] = new(
                NavTransfersBadge, NavTransfersBadgeText,
                NavTransfersBadgeCorner, NavTransfersBadgeCornerText,
                NavTransfersLabel, "Shell_NavTransfers",
                "Shell_NavAttentionItems"),
            ["people"] = new(
                NavPeopleBadge, NavPeopleBadgeText,
                NavPeopleBadgeCorner, NavPeopleBadgeCornerText,
                NavPeopleLabel, "Shell_NavContacts",
                "Shell_NavAttentionItems"),
            ["folders"] = new(
                NavFoldersBadge, NavFoldersBadgeText,
                NavFoldersBadgeCorner, NavFoldersBadgeCornerText,
                NavFoldersLabel, "Shell_NavFolders",
                "FolderUpdates_NavItems"),
        };

        VersionTextBlock.Text = $"v{GetDisplayVersion()}";
        RefreshNavigationLocalization();
        // Subscribing on attach and unsubscribing on detach keeps the shell from being held by Loc
        // while detached; removing first stops a second attach from adding a duplicate handler.
        AttachedToVisualTree += (_, _) =>
        {
            Loc.Instance.CultureChanged -= RelocalizeNavigation;
            Loc.Instance.CultureChanged += RelocalizeNavigation;
            RelocalizeNavigation();
        };
        DetachedFromVisualTree += (_, _) => Loc.Instance.CultureChanged -= RelocalizeNavigation;
        UpdateThemeIcon();
        // Starts the footer in the unknown state: grey dot, 'unknown' text, no help.
        SetRelayHealthStatus(null);

        // The dot colour and text brush are looked up for the current theme variant, so a theme
        // change replays the stored relay arguments to pick up the new resources.
        ActualThemeVariantChanged += (_, _) =>
        {
            UpdateThemeIcon();
            SetRelayHealthStatus(
                _relayHealthy,
                _relayDetail,
                _relayDegraded,
                _relayHelpTitle,
                _relayHelpSummary);
        };
    }

    /// <summary>
    /// CultureChanged may be raised off the UI thread, and touching controls there is not allowed,
    /// so the refresh is posted when needed.
    /// </summary>
    private void RelocalizeNavigation()
    {
        if (Dispatcher.UIThread.CheckAccess())
            RefreshNavigationLocalization();
        else
            Dispatcher.UIThread.Post(RefreshNavigationLocalization);
    }

    /// <summary>
    /// Tooltips are set only in the collapsed rail, where labels are hidden; expanded rows have
    /// them cleared.
    /// </summary>
    private void RefreshNavigationLocalization()
    {
        RenderRelayHealthText();

        foreach (var button in _navButtons)
        {
            if (button.Tag?.ToString() is { } route && NavLabelKeys.TryGetValue(route, out var key))
            {
                var text = Loc.T(key);
                AutomationProperties.SetName(button, text);
                ToolTip.SetTip(button, IsCollapsed ? text : null);
            }
        }

        // Badges are redrawn because their accessible names are built from localized strings.
        foreach (var route in _attentionRows.Keys)
            RefreshAttentionBadge(route);
    }

    /// <summary>Live badge count for a nav row (0 hides it).</summary>
    public void SetAttentionCount(string route, int count)
    {
        // Unknown routes are ignored and negative counts clamp to 0; an unchanged count returns
        // early, but a first 0 for a route with no entry is still stored and drawn.
        if (!_attentionRows.ContainsKey(route)) return;
        count = Math.Max(0, count);
        if (_attentionCounts.TryGetValue(route, out var old) && old == count) return;
        _attentionCounts[route] = count;
        RefreshAttentionBadge(route);
    }

    /// <summary>
    /// The pill shows in the expanded rail and the corner badge in the collapsed one, both with the
    /// same text; the label goes semi-bold only while the count is positive.
    /// </summary>
    private void RefreshAttentionBadge(string route)
    {
        if (!_attentionRows.TryGetValue(route, out var row)) return;
        var count = _attentionCounts.TryGetValue(route, out var n) ? n : 0;
        var lbl = RouteAttentionProjection.FormatBadge(count);
        var has = count > 0;

        row.PillText.Text = lbl;
        row.CornerText.Text = lbl;
        row.Pill.IsVisible = has && !IsCollapsed;
        row.Corner.IsVisible = has && IsCollapsed;
        if (has)
            row.Label.FontWeight = FontWeight.SemiBold;
        else
            row.Label.ClearValue(TextBlock.FontWeightProperty);

        var label = Loc.T(row.LabelKey);
        if (_navButtons.FirstOrDefault(b =>
            string.Equals(b.Tag?.ToString(), route, StringComparison.Ordinal)) is { } btn)
        {
            // With a positive count the name combines the label with a pluralized item count, e.g.
            // count 3 uses the plural form of ItemsKey for 3; at 0 it is just the label.
            AutomationProperties.SetName(btn, has
                ? Loc.TF("Shell_NavAttentionAccessible", label, Loc.TP(row.ItemsKey, count))
                : label);
        }
    }

    /// <summary>
    /// Show the relay connection state in the sidebar footer dot. false = offline, null = unknown, true = online.
    /// Optional callers can replace the visible status detail and provide focused help content.
    /// </summary>
    public void SetRelayHealthStatus(
        bool? healthy,
        Func<string?>? detail = null,
        bool degraded = false,
        Func<string?>? helpTitle = null,
        Func<string?>? helpSummary = null,
        bool compareSettings = false,
        string? logTitle = null,
        string? logDetail = null,
        Func<string?>? supportStatus = null)
    {
        // compareSettings: an update equal to what the footer shows is dropped.
        if (compareSettings && _relayHealthy == healthy && _relayDegraded == degraded && _relayDetail == detail)
            return;
        // Logging happens before the update is applied. Note that the compareSettings check above
        // ignores the help arguments, so a call that changes only help content is dropped under
        // that flag.
        if (logTitle is not null)
            VellaTor.Launcher.Cross.Diagnostics.DiagLog.Step("RELAY", logDetail is null ? logTitle : logTitle + ": " + logDetail);
        // A support status stands in for the help summary when the caller gives none.
        helpSummary ??= supportStatus;
        // Fields are stored before rendering because RenderRelayHealthText reads them rather than
        // the parameters.
        _relayHealthy = healthy;
        _relayDegraded = degraded;
        _relayDetail = detail;
        _relayHelpTitle = helpTitle;
        _relayHelpSummary = helpSummary;
        RenderRelayHealthText();

        // Degraded outranks health: healthy true with degraded true still gives WaitingColor;
        // otherwise true, false and null map to delivered, failed and neutral.
        var colorKey = degraded
            ? "WaitingColor"
            : healthy == true
            ? "DeliveredColor"
            : healthy == false
                ? "FailedColor"
                : "Fg2Color";

        var color = ThemeColor(colorKey);

        // A new brush is made only when the colour actually differs, so repeated identical calls
        // keep the existing brush.
        if (RelayHealthDot.Fill is not ISolidColorBrush fill || fill.Color != color)
            RelayHealthDot.Fill = new SolidColorBrush(color);

        if (RelayHealthDot.Effect is DropShadowEffect effect)
        {
            effect.Color = color;
            // The glow is dimmer, 0.35, only for the unknown, non-degraded state; every other
            // state uses 0.55.
            effect.Opacity = healthy is null && !degraded ? 0.35 : 0.55;
        }

        RelayHealthText.Foreground = degraded
            ? ThemeBrush("WaitingDeepBrush", "#8A5A00")
            : ThemeBrush("Fg3Brush", "#6B7280");
    }

    /// <summary>
    /// A non-blank detail string replaces the standard online, offline or unknown text. Help
    /// appears only when the summary is non-blank, and then the text is narrowed from 156 to 134 to
    /// make room for the help host.
    /// </summary>
    private void RenderRelayHealthText()
    {
        RelayHealthText.Text = _relayDetail?.Invoke() is { } detail && !string.IsNullOrWhiteSpace(detail)
            ? detail
            : _relayHealthy switch
            {
                true => Loc.T("Shell_RelayHealthy"),
                false => Loc.T("Shell_RelayOffline"),
                null => Loc.T("Shell_RelayUnknown"),
            };

        var summary = _relayHelpSummary?.Invoke();
        var hasHelp = !string.IsNullOrWhiteSpace(summary);
        RelayHealthHelpHint.HelpTitle = hasHelp ? _relayHelpTitle?.Invoke() : null;
        RelayHealthHelpHint.Summary = hasHelp ? summary : null;
        RelayHealthHelpHost.IsVisible = hasHelp;
        RelayHealthText.MaxWidth = hasHelp ? 134 : 156;
    }

    /// <summary>
    /// Falls back to parsing the given hex when the resource is missing or is not a brush.
    /// </summary>
    private IBrush ThemeBrush(string key, string fallback)
    {
        return this.TryFindResource(key, ActualThemeVariant, out var resource)
            && resource is IBrush brush
            ? brush
            : SolidColorBrush.Parse(fallback);
    }

    /// <summary>
    /// Gray is the fallback when the key is missing or does not hold a Color.
    /// </summary>
    private Color ThemeColor(string key)
    {
        return this.TryFindResource(key, ActualThemeVariant, out var resource) && resource is Color color
            ? color
            : Colors.Gray;
    }

    /// <summary>
    /// Any stored theme other than "light" applies Dark. Setting IsCollapsed runs
    /// ApplyCollapsedState, whose save is suppressed here; if the stored value equals the current
    /// one, no property change fires and the collapse layout is not reapplied.
    /// </summary>
    public void InitializeFromUiState(IUiStateService uiState)
    {
        _uiState = uiState;
        _suppressUiStateSave = true;
        try
        {
            IsCollapsed = uiState.SidebarCollapsed;
            ApplyTheme(uiState.Theme == "light"
                ? ThemeVariant.Light
                : ThemeVariant.Dark);
        }
        finally
        {
            _suppressUiStateSave = false;
        }
    }

    public void RegisterRoute(string key, Lazy<Control> view)
    {
        _routes[key] = view;
    }

    public void NavigateTo(string route)
    {
        // Setting CurrentRoute to its current value raises no property change, so a repeat
        // navigation calls ApplyRoute directly, which closes menus, re-shows the view and raises
        // RouteChanged again.
        if (route == CurrentRoute)
        {
            ApplyRoute(route);
            return;
        }

        CurrentRoute = route;
    }

    /// <summary>
    /// Never creates a view: returns null if the route is unknown, its view has not been built yet,
    /// or it is not a T.
    /// </summary>
    public T? GetRouteView<T>(string route) where T : Control
    {
        return _routes.TryGetValue(route, out var lazy) && lazy.IsValueCreated
            ? lazy.Value as T
            : null;
    }

    protected override void OnPropertyChanged(AvaloniaPropertyChangedEventArgs change)
    {
        base.OnPropertyChanged(change);

        if (change.Property == IsCollapsedProperty)
            ApplyCollapsedState((bool)change.NewValue!);
        else if (change.Property == CurrentRouteProperty)
            ApplyRoute((string)change.NewValue!);
    }

    /// <summary>
    /// Each collapse change also refreshes tooltips and badges and saves the state.
    /// </summary>
    private void ApplyCollapsedState(bool collapsed)
    {
        var width = collapsed ? RailWidthCollapsed : RailWidthExpanded;
        SidebarRail.Width = width;
        CollapseToggle.Margin = new Thickness(width - ToggleOverhang, 22, 0, 0);

        if (collapsed)
            Classes.Add("collapsed");
        else
            Classes.Remove("collapsed");

        var chevronKey = collapsed ? "IconChevronRight" : "IconChevronLeft";
        if (FindGeometry(chevronKey) is { } chevron)
            CollapseIcon.Data = chevron;

        foreach (var button in _navButtons)
        {
            if (button.Tag?.ToString() is string route && NavLabelKeys.TryGetValue(route, out var key))
                ToolTip.SetTip(button, collapsed ? Loc.T(key) : null);
        }

        // _attentionRows is assigned only after InitializeComponent in the constructor, so this
        // check covers a collapse change applied before then.
        if (_attentionRows is not null)
        {
            foreach (var route in _attentionRows.Keys)
                RefreshAttentionBadge(route);
        }

        // Both layouts keep the theme toggle in row 1; collapsed uses an Auto column and centres
        // it, expanded uses a Star column and right-aligns it.
        if (collapsed)
        {
            FooterGrid.ColumnDefinitions.Clear();
            FooterGrid.RowDefinitions.Clear();
            FooterGrid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));
            FooterGrid.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
            FooterGrid.RowDefinitions.Add(new RowDefinition(GridLength.Auto));

            Grid.SetColumn(ThemeToggleButton, 0);
            Grid.SetRow(ThemeToggleButton, 1);
            ThemeToggleButton.HorizontalAlignment = HorizontalAlignment.Center;
            ThemeToggleButton.Margin = new Thickness(0, 6, 0, 0);
        }
        else
        {
            FooterGrid.ColumnDefinitions.Clear();
            FooterGrid.RowDefinitions.Clear();
            FooterGrid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
            FooterGrid.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
            FooterGrid.RowDefinitions.Add(new RowDefinition(GridLength.Auto));

            Grid.SetColumn(ThemeToggleButton, 0);
            Grid.SetRow(ThemeToggleButton, 1);
            ThemeToggleButton.HorizontalAlignment = HorizontalAlignment.Right;
            ThemeToggleButton.Margin = new Thickness(0, 6, 0, 0);
        }

        PersistUiState();
    }

    private void ThemeToggleClicked(object? sender, RoutedEventArgs e)
    {
        var app = Application.Current;
        if (app is null) return;

        // Any actual variant other than Dark switches to Dark.
        var target = app.ActualThemeVariant == ThemeVariant.Dark
            ? ThemeVariant.Light
            : ThemeVariant.Dark;

        ApplyTheme(target);
        PersistUiState();
    }

    private void ApplyTheme(ThemeVariant theme)
    {
        var app = Application.Current;
        if (app is null) return;

        // Setting the requested variant raises ActualThemeVariantChanged, which also re-colours
        // the relay footer.
        app.RequestedThemeVariant = theme;
        UpdateThemeIcon();
    }

    private void UpdateThemeIcon()
    {
        var app = Application.Current;
        if (app is null) return;

        // The icon shows the sun while dark and the moon while light.
        var isDark = app.ActualThemeVariant == ThemeVariant.Dark;
        var iconKey = isDark ? "IconSun" : "IconMoon";
        if (FindGeometry(iconKey) is { } iconGeom)
            ThemeIcon.Data = iconGeom;
    }

    private Geometry? FindGeometry(string key)
    {
        // The lookup passes no theme variant, so theme-specific geometry resources are not
        // selected.
        return this.TryFindResource(key, null, out var resource) && resource is Geometry geom ? geom : null;
    }

    private void PersistUiState()
    {
        // Only Light is stored as "light"; any other variant, or no application, is stored as
        // "dark". SaveAsync is started and not awaited.
        if (_uiState is null || _suppressUiStateSave) return;

        _uiState.SidebarCollapsed = IsCollapsed;
        var app = Application.Current;
        _uiState.Theme = app?.ActualThemeVariant == ThemeVariant.Light
            ? "light"
            : "dark";

        _uiState.SaveAsync();
    }

    /// <summary>
    /// An unknown route leaves ContentArea as it is, but still updates button highlighting and
    /// raises RouteChanged.
    /// </summary>
    private void ApplyRoute(string route)
    {
        OverflowMenuGuard.CloseAll();

        if (_routes.TryGetValue(route, out var lazyView))
        {
            // Reading Value builds the view on first navigation to this route.
            var view = lazyView.Value;
            foreach (var child in ContentArea.Children)
            {
                // Help popups in a view about to be hidden are closed so they do not stay open
                // over the new view.
                if (child.IsVisible && !ReferenceEquals(child, view))
                {
                    foreach (var hint in child.GetVisualDescendants().OfType<HelpHint>())
                        hint.Close();
                }

                child.IsVisible = ReferenceEquals(child, view);
                if (!child.IsVisible)
                {
                    if (child is FolderMembersView folders) folders.CloseInlineActions();
                    else if (child is SyncDashboardView dashboard) dashboard.CloseInlineActions();
                }
            }

            // A newly built view is added after the loop, so the loop above never sees it on its
            // first display.
            if (!ContentArea.Children.Contains(view))
                ContentArea.Children.Add(view);

            view.IsVisible = true;
        }

        foreach (var navButton in _navButtons)
        {
            var isActive = string.Equals(navButton.Tag?.ToString(), route, StringComparison.Ordinal);
            if (isActive && !navButton.Classes.Contains("navItemActive"))
                navButton.Classes.Add("navItemActive");
            else if (!isActive)
                navButton.Classes.Remove("navItemActive");
        }

        // Keep keyboard focus on the nav button of the active route.
        if (TopLevel.GetTopLevel(this)?.FocusManager?.GetFocusedElement() is Button focusedNav
            && _navButtons.Contains(focusedNav))
        {
            var target = _navButtons.FirstOrDefault(btn =>
                string.Equals(btn.Tag?.ToString(), route, StringComparison.Ordinal));
            if (target is not null && !ReferenceEquals(focusedNav, target))
                target.Focus(Avalonia.Input.NavigationMethod.Tab);
        }

        RouteChanged?.Invoke(this, route);
    }

    private void NavItemClicked(object? sender, RoutedEventArgs e)
    {
        // Only buttons whose Tag is a string navigate.
        if (sender is Button { Tag: string route })
            CurrentRoute = route;
    }

    private void CollapseToggleClicked(object? sender, RoutedEventArgs e)
    {
        IsCollapsed = !IsCollapsed;
    }

    /// <summary>
    /// Version label for the sidebar footer: the informational version without build metadata,
    /// falling back to the assembly version.
    /// </summary>
    internal static string GetDisplayVersion()
    {
        var informational = System.Reflection.Assembly.GetExecutingAssembly()
            .GetCustomAttribute<System.Reflection.AssemblyInformationalVersionAttribute>()
            ?.InformationalVersion;
        if (!string.IsNullOrWhiteSpace(informational))
            return informational.Split('+', 2)[0];

        return System.Reflection.Assembly.GetExecutingAssembly().GetName().Version?.ToString(3)
            ?? "0.0.0";
    }
}
