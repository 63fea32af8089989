/*
 * Builds the whole sidebar shell in code rather than markup. A two-column grid holds an animated
 * rail (brand, navigation list, footer) on the left, an empty content host on the right, and a
 * floating collapse button laid over both. Every named control is registered in one NameScope, and
 * that scope is attached to the control only after the full tree exists, so lookups by name work
 * once construction ends. Looks and state changes come from styles on the control's own Styles,
 * keyed on classes such as navItem, navItemActive and collapsed, with colours pulled as dynamic
 * resources and text through the localization extension.
 */
using System;
using Avalonia;
using Avalonia.Animation;
using Avalonia.Animation.Easings;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Styling;
using VellaTor.Launcher.Cross.Localization;
using VellaTor.Launcher.Cross.ViewModels;

namespace VellaTor.Launcher.Cross.Controls;

/// <summary>
/// Sidebar shell.
///   Brand row (mark + Pelverel wordmark + version pill)
///   Nav items + hairline divider, active item styled with Ink3 bg
///   Footer: relay health, public IP mini-row + Ink2 theme toggle, hairline above
/// </summary>
public partial class AppShell : UserControl
{
    /// <summary>
    /// Styles are added before any child is built. Each builder registers its named parts into the
    /// shared scope. The scope is then attached and sealed with Complete, after which NameScope
    /// rejects further Register calls, so this method must run once.
    /// </summary>
    private void InitializeComponent()
    {
        var names = new NameScope();

        AddShellStyles();

        var root = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*") };
        Content = root;

        var rail = new Border
        {
            Name = "SidebarRail",
            Width = RailWidthExpanded,
            BorderThickness = new Thickness(0, 0, 1, 0),
            ClipToBounds = false,
            Transitions = new Transitions
            {
                new DoubleTransition
                {
                    Property = Layoutable.WidthProperty,
                    Duration = TimeSpan.FromMilliseconds(220),
                    Easing = new CubicEaseInOut(),
                },
            },
        };
        names.Register("SidebarRail", rail);
        Grid.SetColumn(rail, 0);
        BindResource(rail, Border.BackgroundProperty, "Ink1Brush");
        BindResource(rail, Border.BorderBrushProperty, "LineBrush");
        root.Children.Add(rail);

        var railGrid = new Grid { RowDefinitions = new RowDefinitions("Auto,*,Auto") };
        rail.Child = railGrid;
        railGrid.Children.Add(CreateBrandArea(names));
        railGrid.Children.Add(CreateNavList(names));
        railGrid.Children.Add(CreateFooter(names));

        var contentArea = new Grid { Name = "ContentArea" };
        names.Register("ContentArea", contentArea);
        Grid.SetColumn(contentArea, 1);
        root.Children.Add(contentArea);

        root.Children.Add(CreateCollapseToggle(names));

        NameScope.SetNameScope(this, names);
        names.Complete();
    }

    /// <summary>
    /// The styles live in this control's own Styles, so they reach only its descendants. Order
    /// matters: when two matching styles set the same property, the later one in the collection
    /// wins, which is how the navItemActive block below overrides the navItem block for the active
    /// button.
    /// </summary>
    private void AddShellStyles()
    {
        // The base nav button is transparent, borderless and full-width, with left-aligned content
        // and a hand cursor. The state styles below decide any fill.
        Styles.Add(new Style(x => x.OfType<Button>().Class("navItem"))
        {
            Setters =
            {
                new Setter(TemplatedControl.BackgroundProperty, Brushes.Transparent),
                new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(0)),
                new Setter(TemplatedControl.PaddingProperty, new Thickness(10, 8)),
                new Setter(Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Stretch),
                new Setter(ContentControl.HorizontalContentAlignmentProperty, HorizontalAlignment.Left),
                new Setter(TemplatedControl.CornerRadiusProperty, new CornerRadius(8)),
                new Setter(InputElement.CursorProperty, new Cursor(StandardCursorType.Hand)),
            },
        });
        // Hover and press colour the template's PART_ContentPresenter rather than the Button,
        // since that presenter is the element the theme's own state styles paint.
        Styles.Add(new Style(x => x.OfType<Button>().Class("navItem").Class(":pointerover").Template().OfType<ContentPresenter>().Name("PART_ContentPresenter"))
        {
            Setters = { ResourceSetter(ContentPresenter.BackgroundProperty, "Ink2Brush") },
        });
        Styles.Add(new Style(x => x.OfType<Button>().Class("navItem").Class(":pressed").Template().OfType<ContentPresenter>().Name("PART_ContentPresenter"))
        {
            Setters = { ResourceSetter(ContentPresenter.BackgroundProperty, "Ink3Brush") },
        });
        // These are the idle icon and label colours. The pointerover variants that follow brighten
        // them, Fg3 to Fg1 for the icon and Fg2 to Fg0 for the label.
        Styles.Add(new Style(x => x.OfType<Button>().Class("navItem").Descendant().OfType<StrokeIcon>())
        {
            Setters = { ResourceSetter(TemplatedControl.ForegroundProperty, "Fg3Brush") },
        });
        Styles.Add(new Style(x => x.OfType<Button>().Class("navItem").Class(":pointerover").Descendant().OfType<StrokeIcon>())
        {
            Setters = { ResourceSetter(TemplatedControl.ForegroundProperty, "Fg1Brush") },
        });
        Styles.Add(new Style(x => x.OfType<Button>().Class("navItem").Descendant().OfType<TextBlock>().Class("navLabel"))
        {
            Setters = { ResourceSetter(TextBlock.ForegroundProperty, "Fg2Brush") },
        });
        Styles.Add(new Style(x => x.OfType<Button>().Class("navItem").Class(":pointerover").Descendant().OfType<TextBlock>().Class("navLabel"))
        {
            Setters = { ResourceSetter(TextBlock.ForegroundProperty, "Fg0Brush") },
        });
        // The active item gets Ink3 on both the button and its presenter. It is repeated for
        // :pointerover so that hovering the current entry does not swap in the Ink2 hover fill
        // defined earlier.
        Styles.Add(new Style(x => x.OfType<Button>().Class("navItemActive"))
        {
            Setters = { ResourceSetter(TemplatedControl.BackgroundProperty, "Ink3Brush") },
        });
        Styles.Add(new Style(x => x.OfType<Button>().Class("navItemActive").Template().OfType<ContentPresenter>().Name("PART_ContentPresenter"))
        {
            Setters = { ResourceSetter(ContentPresenter.BackgroundProperty, "Ink3Brush") },
        });
        Styles.Add(new Style(x => x.OfType<Button>().Class("navItemActive").Class(":pointerover").Template().OfType<ContentPresenter>().Name("PART_ContentPresenter"))
        {
            Setters = { ResourceSetter(ContentPresenter.BackgroundProperty, "Ink3Brush") },
        });
        // The active icon takes TetherBrush. Because this style comes after the
        // navItem:pointerover icon style, hovering the active item keeps TetherBrush instead of
        // Fg1.
        Styles.Add(new Style(x => x.OfType<Button>().Class("navItemActive").Descendant().OfType<StrokeIcon>())
        {
            Setters = { ResourceSetter(TemplatedControl.ForegroundProperty, "TetherBrush") },
        });
        Styles.Add(new Style(x => x.OfType<Button>().Class("navItemActive").Descendant().OfType<TextBlock>().Class("navLabel"))
        {
            Setters =
            {
                ResourceSetter(TextBlock.ForegroundProperty, "Fg0Brush"),
                new Setter(TextBlock.FontWeightProperty, FontWeight.SemiBold),
            },
        });
        Styles.Add(new Style(x => x.OfType<Button>().Class("navItemActive").Class(":pointerover").Descendant().OfType<TextBlock>().Class("navLabel"))
        {
            Setters = { ResourceSetter(TextBlock.ForegroundProperty, "Fg0Brush") },
        });
        // A height of 18 with corner radius 9 gives fully round ends. MinWidth 18 makes a
        // one-character count a circle, while longer text widens the pill sideways.
        Styles.Add(new Style(x => x.OfType<Border>().Class("navBadge"))
        {
            Setters =
            {
                ResourceSetter(Border.BackgroundProperty, "AttentionBadgeBgBrush"),
                new Setter(Border.CornerRadiusProperty, new CornerRadius(9)),
                new Setter(Layoutable.MinWidthProperty, 18d),
                new Setter(Layoutable.HeightProperty, 18d),
                new Setter(Decorator.PaddingProperty, new Thickness(5, 0)),
                new Setter(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center),
            },
        });
        Styles.Add(new Style(x => x.OfType<Border>().Class("navBadge").Child().OfType<TextBlock>())
        {
            Setters =
            {
                ResourceSetter(TextBlock.ForegroundProperty, "AttentionBadgeFgBrush"),
                new Setter(TextBlock.FontSizeProperty, ToggleOverhang),
                new Setter(TextBlock.FontWeightProperty, FontWeight.Bold),
                new Setter(Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Center),
                new Setter(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center),
            },
        });
        // Corner badges also carry navBadge, so this later style overrides its height, min width,
        // radius and padding to give a 14-high pill, with radius 7 keeping the ends round. Pinned
        // top-right of the icon host, the margin of -6 top and -9 right lifts the badge above and
        // past the 18-wide icon.
        Styles.Add(new Style(x => x.OfType<Border>().Class("navBadgeCorner"))
        {
            Setters =
            {
                new Setter(Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Right),
                new Setter(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Top),
                new Setter(Layoutable.HeightProperty, 14d),
                new Setter(Layoutable.MinWidthProperty, 15d),
                new Setter(Border.CornerRadiusProperty, new CornerRadius(7)),
                new Setter(Decorator.PaddingProperty, new Thickness(4, 0)),
                new Setter(Layoutable.MarginProperty, new Thickness(0, -6, -9, 0)),
            },
        });
        // Corner badge text drops to 9 so it fits the 14-high pill, overriding the navBadge text
        // size set above.
        Styles.Add(new Style(x => x.OfType<Border>().Class("navBadgeCorner").Child().OfType<TextBlock>())
        {
            Setters = { new Setter(TextBlock.FontSizeProperty, 9d) },
        });
        // When the AppShell itself carries the collapsed class, these styles hide the rail's text
        // parts: nav labels, wordmark, version pill, health text, health help and public IP host.
        // Icons, the health dot and the theme toggle stay visible, nav content spacing becomes 0,
        // and the logo row is centred.
        Styles.Add(new Style(x => x.OfType<AppShell>().Class("collapsed").Descendant().OfType<TextBlock>().Class("navLabel"))
        {
            Setters = { new Setter(Visual.IsVisibleProperty, false) },
        });
        Styles.Add(new Style(x => x.OfType<AppShell>().Class("collapsed").Descendant().OfType<StackPanel>().Class("navItemContent"))
        {
            Setters = { new Setter(StackPanel.SpacingProperty, 0d) },
        });
        Styles.Add(new Style(x => x.OfType<AppShell>().Class("collapsed").Descendant().OfType<TextBlock>().Class("logoWordmark"))
        {
            Setters = { new Setter(Visual.IsVisibleProperty, false) },
        });
        Styles.Add(new Style(x => x.OfType<AppShell>().Class("collapsed").Descendant().OfType<Border>().Class("versionPill"))
        {
            Setters = { new Setter(Visual.IsVisibleProperty, false) },
        });
        Styles.Add(new Style(x => x.OfType<AppShell>().Class("collapsed").Descendant().OfType<StackPanel>().Class("logoArea"))
        {
            Setters = { new Setter(Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Center) },
        });
        Styles.Add(new Style(x => x.OfType<AppShell>().Class("collapsed").Descendant().OfType<TextBlock>().Class("healthText"))
        {
            Setters = { new Setter(Visual.IsVisibleProperty, false) },
        });
        Styles.Add(new Style(x => x.OfType<AppShell>().Class("collapsed").Descendant().OfType<Border>().Class("healthHelpHost"))
        {
            Setters = { new Setter(Visual.IsVisibleProperty, false) },
        });
        Styles.Add(new Style(x => x.OfType<AppShell>().Class("collapsed").Descendant().OfType<Border>().Class("publicIpHost"))
        {
            Setters = { new Setter(Visual.IsVisibleProperty, false) },
        });
        // In collapsed mode the divider loses its horizontal inset of 4 and keeps 6 above and
        // below.
        Styles.Add(new Style(x => x.OfType<AppShell>().Class("collapsed").Descendant().OfType<Border>().Class("navDivider"))
        {
            Setters = { new Setter(Layoutable.MarginProperty, new Thickness(0, 6)) },
        });
        Styles.Add(new Style(x => x.OfType<Button>().Class("collapseToggle"))
        {
            Setters =
            {
                ResourceSetter(TemplatedControl.BackgroundProperty, "Ink2Brush"),
                ResourceSetter(TemplatedControl.BorderBrushProperty, "Line2Brush"),
                new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(1)),
                new Setter(TemplatedControl.PaddingProperty, new Thickness(0)),
                new Setter(Layoutable.WidthProperty, 22d),
                new Setter(Layoutable.HeightProperty, 22d),
                new Setter(TemplatedControl.CornerRadiusProperty, new CornerRadius(ToggleOverhang)),
                new Setter(InputElement.CursorProperty, new Cursor(StandardCursorType.Hand)),
            },
        });
        Styles.Add(new Style(x => x.OfType<Button>().Class("collapseToggle").Class(":pointerover").Template().OfType<ContentPresenter>().Name("PART_ContentPresenter"))
        {
            Setters = { ResourceSetter(ContentPresenter.BackgroundProperty, "Ink3Brush") },
        });
        Styles.Add(new Style(x => x.OfType<Button>().Class("themeToggle"))
        {
            Setters =
            {
                ResourceSetter(TemplatedControl.BackgroundProperty, "Ink2Brush"),
                ResourceSetter(TemplatedControl.BorderBrushProperty, "Line2Brush"),
                new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(1)),
                new Setter(Layoutable.WidthProperty, 24d),
                new Setter(Layoutable.HeightProperty, 24d),
                new Setter(TemplatedControl.CornerRadiusProperty, new CornerRadius(6)),
                new Setter(TemplatedControl.PaddingProperty, new Thickness(0)),
                new Setter(InputElement.CursorProperty, new Cursor(StandardCursorType.Hand)),
            },
        });
        Styles.Add(new Style(x => x.OfType<Button>().Class("themeToggle").Class(":pointerover").Template().OfType<ContentPresenter>().Name("PART_ContentPresenter"))
        {
            Setters = { ResourceSetter(ContentPresenter.BackgroundProperty, "Ink3Brush") },
        });
    }

    /// <summary>
    /// Builds rail row 0: the logo image and localized wordmark side by side, then the version pill
    /// beneath. It is static because it touches only its argument and static helpers.
    /// </summary>
    private static StackPanel CreateBrandArea(NameScope names)
    {
        var brand = new StackPanel { Margin = new Thickness(14, 14, 14, 6) };
        Grid.SetRow(brand, 0);

        var logoArea = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 10,
            Margin = new Thickness(4, 0, 0, 0),
        };
        logoArea.Classes.Add("logoArea");
        // The bitmap is decoded from an embedded avares asset while the tree is built.
        // AssetLoader.Open throws when the resource is absent, which would stop the whole shell
        // construction.
        logoArea.Children.Add(new Image
        {
            Source = new Bitmap(AssetLoader.Open(new Uri("avares://Pelverel/Assets/Brand/AppIcon-macos.png"))),
            Width = 26,
            Height = 26,
            VerticalAlignment = VerticalAlignment.Center,
        });

        var wordmark = new TextBlock
        {
            FontWeight = FontWeight.SemiBold,
            FontSize = 16,
            VerticalAlignment = VerticalAlignment.Center,
        };
        wordmark.Classes.Add("logoWordmark");
        SetLocalized(wordmark, TextBlock.TextProperty, "Brand_Wordmark");
        BindResource(wordmark, TextBlock.ForegroundProperty, "Fg0Brush");
        logoArea.Children.Add(wordmark);
        brand.Children.Add(logoArea);

        var versionPill = new Border
        {
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(4),
            Padding = new Thickness(6, 2),
            Margin = new Thickness(4, 8, 0, 0),
            HorizontalAlignment = HorizontalAlignment.Left,
        };
        versionPill.Classes.Add("versionPill");
        BindResource(versionPill, Border.BackgroundProperty, "Ink3Brush");
        BindResource(versionPill, Border.BorderBrushProperty, "Line2Brush");

        // The text starts as the bare "v". Its Name and automation id share the string
        // VersionTextBlock, so both name lookup and UI automation find it under that string.
        var versionText = new TextBlock { Name = "VersionTextBlock", Text = "v" };
        names.Register("VersionTextBlock", versionText);
        AutomationProperties.SetAutomationId(versionText, "VersionTextBlock");
        BindResource(versionText, TextBlock.FontFamilyProperty, "FontMono");
        BindResource(versionText, TextBlock.FontSizeProperty, "FontSizeXs");
        BindResource(versionText, TextBlock.ForegroundProperty, "Fg3Brush");
        versionPill.Child = versionText;
        brand.Children.Add(versionPill);

        return brand;
    }

    /// <summary>
    /// Fills rail row 1 with seven nav buttons in fixed order, with a hairline divider before
    /// Settings. Home alone starts with navItemActive, so it is the highlighted entry at
    /// construction.
    /// </summary>
    private StackPanel CreateNavList(NameScope names)
    {
        var nav = new StackPanel { Spacing = 2, Margin = new Thickness(8) };
        Grid.SetRow(nav, 1);

        // Each button gets a Name used for lookup and automation, plus a lowercase Tag, and all of
        // them share the NavItemClicked handler. Transfers, Folders and People use the badged
        // layout, so they also register label and badge names. For example, NavFolders yields
        // NavFoldersLabel, NavFoldersBadge, NavFoldersBadgeText, NavFoldersBadgeCorner and
        // NavFoldersBadgeCornerText.
        var home = CreateNavButton(names, "NavHome", "home");
        home.Classes.Add("navItemActive");
        home.Content = CreateNavContent("IconHome", "Shell_NavHome");
        nav.Children.Add(home);

        var send = CreateNavButton(names, "NavSend", "send");
        send.Content = CreateNavContent("IconSend", "Shell_NavSend");
        nav.Children.Add(send);

        var transfers = CreateNavButton(names, "NavTransfers", "transfers");
        transfers.Content = CreateBadgedNavContent(names, "NavTransfers", "IconTransfers", "Shell_NavTransfers");
        nav.Children.Add(transfers);

        var folders = CreateNavButton(names, "NavFolders", "folders");
        folders.Content = CreateBadgedNavContent(names, "NavFolders", "IconFolder", "Shell_NavFolders");
        nav.Children.Add(folders);

        var people = CreateNavButton(names, "NavPeople", "people");
        people.Content = CreateBadgedNavContent(names, "NavPeople", "IconPeople", "Shell_NavContacts");
        nav.Children.Add(people);

        var devices = CreateNavButton(names, "NavDevices", "devices");
        devices.Content = CreateNavContent("IconDevices", "Shell_NavDevices");
        nav.Children.Add(devices);

        // The divider is a 1-high LineBrush hairline. Its navDivider class is what the collapsed
        // style hooks to change its margin.
        var divider = new Border { Height = 1, Margin = new Thickness(4, 6) };
        divider.Classes.Add("navDivider");
        BindResource(divider, Border.BackgroundProperty, "LineBrush");
        nav.Children.Add(divider);

        var settings = CreateNavButton(names, "NavSettings", "settings");
        settings.Content = CreateNavContent("IconSettings", "Shell_NavSettings");
        nav.Children.Add(settings);

        return nav;
    }

    /// <summary>
    /// Every button name is registered in the one scope shared by the whole shell, and NameScope
    /// throws when a different element already holds that name. Names must therefore be unique
    /// shell-wide. The Click subscription to an instance handler is why this method is not static
    /// like the content builders.
    /// </summary>
    private Button CreateNavButton(NameScope names, string name, string tag)
    {
        var button = new Button { Name = name };
        names.Register(name, button);
        button.Classes.Add("navItem");
        button.Tag = tag;
        button.Click += NavItemClicked;
        AutomationProperties.SetAutomationId(button, name);
        return button;
    }

    /// <summary>
    /// A plain nav row is an 18-wide icon and a localized label in a horizontal stack with 10
    /// between them. The navItemContent and navLabel classes are the hooks for the collapsed
    /// styles.
    /// </summary>
    private static StackPanel CreateNavContent(string iconKey, string labelKey)
    {
        var content = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10 };
        content.Classes.Add("navItemContent");
        content.Children.Add(CreateNavIcon(iconKey));

        var label = new TextBlock { FontSize = 14, VerticalAlignment = VerticalAlignment.Center };
        label.Classes.Add("navLabel");
        SetLocalized(label, TextBlock.TextProperty, labelKey);
        content.Children.Add(label);

        return content;
    }

    /// <summary>
    /// A badged row is a three-column grid: the icon host with its corner badge, the label in the
    /// star column, and a trailing badge after it. The label's left margin of 10 matches the
    /// spacing of plain rows, so icons and text line up across both kinds. All names derive from
    /// the prefix, e.g. "NavTransfers" gives NavTransfersLabel, NavTransfersBadge and
    /// NavTransfersBadgeCorner.
    /// </summary>
    private static Grid CreateBadgedNavContent(NameScope names, string name, string iconKey, string labelKey)
    {
        var content = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto") };

        // ClipToBounds false lets the corner badge's negative margin draw outside this host.
        var iconHost = new Panel { ClipToBounds = false, VerticalAlignment = VerticalAlignment.Center };
        Grid.SetColumn(iconHost, 0);
        iconHost.Children.Add(CreateNavIcon(iconKey));
        var cornerBadge = CreateBadge(names, name + "BadgeCorner");
        cornerBadge.Classes.Add("navBadgeCorner");
        iconHost.Children.Add(cornerBadge);
        content.Children.Add(iconHost);

        var label = new TextBlock
        {
            Name = name + "Label",
            FontSize = 14,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(10, 0, 0, 0),
        };
        Grid.SetColumn(label, 1);
        names.Register(name + "Label", label);
        label.Classes.Add("navLabel");
        SetLocalized(label, TextBlock.TextProperty, labelKey);
        content.Children.Add(label);

        var badge = CreateBadge(names, name + "Badge");
        Grid.SetColumn(badge, 2);
        badge.Margin = new Thickness(6, 0, 0, 0);
        content.Children.Add(badge);

        return content;
    }

    /// <summary>
    /// Creates a hidden pill with empty text and registers both under name and name + "Text".
    /// Showing the pill and filling in a count are done by finding those names.
    /// </summary>
    private static Border CreateBadge(NameScope names, string name)
    {
        var badge = new Border { Name = name, IsVisible = false };
        names.Register(name, badge);
        badge.Classes.Add("navBadge");

        var text = new TextBlock { Name = name + "Text", Text = "" };
        names.Register(name + "Text", text);
        badge.Child = text;

        return badge;
    }

    /// <summary>
    /// The icon geometry is read once from application resources by key and stored as a plain
    /// value. Unlike the BindResource colours, it does not follow later resource changes, and with
    /// no current Application the lookup yields null.
    /// </summary>
    private static StrokeIcon CreateNavIcon(string iconKey)
    {
        var icon = new StrokeIcon { Width = 18, Height = 18 };
        icon.SetValue(StrokeIcon.DataProperty, FindAppResource(iconKey));
        return icon;
    }

    /// <summary>
    /// Builds rail row 2 under a top hairline. The footer grid has one column and two rows: row 0
    /// is the relay health strip (dot, text, help hint), and row 1 holds the public IP button and
    /// the theme toggle in the same cell, kept apart by alignment and margin.
    /// </summary>
    private Border CreateFooter(NameScope names)
    {
        var footer = new Border
        {
            BorderThickness = new Thickness(0, 1, 0, 0),
            Margin = new Thickness(8, 0, 8, 10),
            Padding = new Thickness(0, 10, 0, 0),
        };
        Grid.SetRow(footer, 2);
        BindResource(footer, Border.BorderBrushProperty, "LineBrush");

        var footerGrid = new Grid
        {
            Name = "FooterGrid",
            ColumnDefinitions = new ColumnDefinitions("*"),
            RowDefinitions = new RowDefinitions("Auto,Auto"),
        };
        names.Register("FooterGrid", footerGrid);
        footer.Child = footerGrid;

        var health = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,Auto,Auto"),
            ColumnSpacing = 6,
            Margin = new Thickness(6, 0, 2, 0),
            VerticalAlignment = VerticalAlignment.Center,
        };
        Grid.SetColumn(health, 0);
        Grid.SetRow(health, 0);
        footerGrid.Children.Add(health);

        // Only size and a soft glow are set here. The ellipse has no Fill, so it draws nothing
        // until a fill is assigned through its RelayHealthDot name.
        var healthDot = new Ellipse
        {
            Name = "RelayHealthDot",
            Width = 6,
            Height = 6,
            VerticalAlignment = VerticalAlignment.Center,
            Effect = new DropShadowEffect { OffsetX = 0, OffsetY = 0, BlurRadius = 8, Opacity = 0.35 },
        };
        names.Register("RelayHealthDot", healthDot);
        health.Children.Add(healthDot);

        // Width is capped at 156 with a character ellipsis. The tooltip is bound to the block's
        // own Text, so the full message stays readable when trimmed.
        var healthText = new TextBlock
        {
            Name = "RelayHealthText",
            MaxWidth = 156,
            TextTrimming = TextTrimming.CharacterEllipsis,
            VerticalAlignment = VerticalAlignment.Center,
        };
        names.Register("RelayHealthText", healthText);
        Grid.SetColumn(healthText, 1);
        healthText.Classes.Add("healthText");
        healthText.Bind(ToolTip.TipProperty, new Binding(nameof(TextBlock.Text)) { Source = healthText });
        BindResource(healthText, TextBlock.FontFamilyProperty, "FontMono");
        BindResource(healthText, TextBlock.FontSizeProperty, "FontSizeXs");
        BindResource(healthText, TextBlock.ForegroundProperty, "Fg3Brush");
        health.Children.Add(healthText);

        // The help host starts hidden, and the collapsed style hides it as well. Its popup opens
        // against the top edge, aligned left and lifted a further 6.
        var helpHost = new Border
        {
            Name = "RelayHealthHelpHost",
            IsVisible = false,
            VerticalAlignment = VerticalAlignment.Center,
        };
        names.Register("RelayHealthHelpHost", helpHost);
        Grid.SetColumn(helpHost, 2);
        helpHost.Classes.Add("healthHelpHost");
        var helpHint = new HelpHint
        {
            Name = "RelayHealthHelpHint",
            PopupPlacement = PlacementMode.TopEdgeAlignedLeft,
            PopupVerticalOffset = -6,
        };
        names.Register("RelayHealthHelpHint", helpHint);
        AutomationProperties.SetAutomationId(helpHint, "RelayHealthHelpHint");
        helpHost.Child = helpHint;
        health.Children.Add(helpHost);

        // The host stretches across row 1 but keeps 30 clear on the right for the 24-wide theme
        // toggle in the same cell, leaving 6 as a gap. The button inside starts hidden and uses
        // the ghost class.
        var publicIpHost = new Border
        {
            Name = "PublicIpHost",
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 6, 30, 0),
        };
        names.Register("PublicIpHost", publicIpHost);
        publicIpHost.Classes.Add("publicIpHost");
        Grid.SetColumn(publicIpHost, 0);
        Grid.SetRow(publicIpHost, 1);
        footerGrid.Children.Add(publicIpHost);

        var publicIpButton = new Button
        {
            Name = "PublicIpFooterButton",
            HorizontalAlignment = HorizontalAlignment.Left,
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            Padding = new Thickness(6, 2),
            Cursor = new Cursor(StandardCursorType.Hand),
            IsVisible = false,
        };
        names.Register("PublicIpFooterButton", publicIpButton);
        AutomationProperties.SetAutomationId(publicIpButton, "PublicIpFooterButton");
        publicIpButton.Classes.Add("ghost");
        publicIpHost.Child = publicIpButton;

        var publicIpText = new TextBlock
        {
            Name = "PublicIpFooterText",
            VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis,
        };
        names.Register("PublicIpFooterText", publicIpText);
        BindResource(publicIpText, TextBlock.FontFamilyProperty, "FontMono");
        BindResource(publicIpText, TextBlock.FontSizeProperty, "FontSizeXs");
        BindResource(publicIpText, TextBlock.ForegroundProperty, "Fg3Brush");
        publicIpButton.Content = publicIpText;

        // The theme toggle is right-aligned in the IP host's cell and raises ThemeToggleClicked.
        // Its icon starts as IconSun from a one-time lookup, so changing the symbol means setting
        // Data again through the ThemeIcon name.
        var themeToggle = new Button
        {
            Name = "ThemeToggleButton",
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 6, 0, 0),
        };
        names.Register("ThemeToggleButton", themeToggle);
        AutomationProperties.SetAutomationId(themeToggle, "ThemeToggleButton");
        Grid.SetColumn(themeToggle, 0);
        Grid.SetRow(themeToggle, 1);
        themeToggle.Classes.Add("themeToggle");
        themeToggle.Click += ThemeToggleClicked;
        SetLocalized(themeToggle, ToolTip.TipProperty, "Shell_ToggleTheme");

        var themeIcon = new StrokeIcon { Name = "ThemeIcon", Width = 13, Height = 13 };
        names.Register("ThemeIcon", themeIcon);
        themeIcon.SetValue(StrokeIcon.DataProperty, FindAppResource("IconSun"));
        BindResource(themeIcon, TemplatedControl.ForegroundProperty, "Fg2Brush");
        themeToggle.Content = themeIcon;
        footerGrid.Children.Add(themeToggle);

        return footer;
    }

    /// <summary>
    /// The collapse button floats at ZIndex 10, above the rail and the content. Spanning both
    /// columns with left alignment makes its left margin of 199 count from the shell's left edge.
    /// The margin animates over 220 ms with the same cubic easing as the rail width, so when both
    /// change together the button moves with the rail edge.
    /// </summary>
    private Button CreateCollapseToggle(NameScope names)
    {
        var toggle = new Button
        {
            Name = "CollapseToggle",
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(199, 22, 0, 0),
            ZIndex = 10,
        };
        names.Register("CollapseToggle", toggle);
        AutomationProperties.SetAutomationId(toggle, "CollapseToggle");
        Grid.SetColumn(toggle, 0);
        Grid.SetColumnSpan(toggle, 2);
        toggle.Classes.Add("collapseToggle");
        toggle.Click += CollapseToggleClicked;
        SetLocalized(toggle, ToolTip.TipProperty, "Shell_ToggleSidebar");
        toggle.Transitions = new Transitions
        {
            new ThicknessTransition
            {
                Property = Layoutable.MarginProperty,
                Duration = TimeSpan.FromMilliseconds(220),
                Easing = new CubicEaseInOut(),
            },
        };

        var collapseIcon = new StrokeIcon { Name = "CollapseIcon", Width = 12, Height = 12, StrokeThickness = 1.6 };
        names.Register("CollapseIcon", collapseIcon);
        collapseIcon.SetValue(StrokeIcon.DataProperty, FindAppResource("IconChevronLeft"));
        BindResource(collapseIcon, TemplatedControl.ForegroundProperty, "Fg2Brush");
        toggle.Content = collapseIcon;

        return toggle;
    }

    /// <summary>
    /// The setter's value is a dynamic resource reference, so styled colours re-resolve when the
    /// resource in scope changes, for example on a theme variant switch.
    /// </summary>
    private static Setter ResourceSetter(AvaloniaProperty property, string key) =>
        new(property, new DynamicResourceExtension(key));

    /// <summary>
    /// Binds one control's property to a resource key, so it follows resource changes instead of
    /// being read once the way FindAppResource values are.
    /// </summary>
    private static void BindResource(AvaloniaObject target, AvaloniaProperty property, string key) =>
        target.Bind(property, new DynamicResourceExtension(key));

    private static object? FindAppResource(string key) => Application.Current?.FindResource(key);

    /// <summary>
    /// Asks the localization extension for a value outside XAML, passing a provider that supplies
    /// no services. A binding result is attached so the value can update later; any other result is
    /// set once as a fixed value.
    /// </summary>
    private static void SetLocalized(AvaloniaObject target, AvaloniaProperty property, string key)
    {
        var value = new TrExtension(key).ProvideValue(NoServices.Instance);
        if (value is IBinding binding)
        {
            target.Bind(property, binding);
        }
        else
        {
            target.SetValue(property, value);
        }
    }

    /// <summary>
    /// GetService returns null for every type. A single shared Instance suffices because the class
    /// holds no state.
    /// </summary>
    private sealed class NoServices : IServiceProvider
    {
        public static readonly NoServices Instance = new();

        public object? GetService(Type serviceType) => null;
    }
}
