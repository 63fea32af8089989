/*
 * Builds, in code, the control tree for one device entry in DevicesView. The tree has a header
 * grid with an icon, name, status, SSH button and menu toggle, an optional SSH tunnel line, and a
 * collapsible details panel with facts and rename and revoke actions. Every data value comes from
 * a binding with a relative path, so the tree shows whichever device object becomes its
 * DataContext. IsDetailsOpen ties the parts together: the toggle writes it, and the row class,
 * chevron class and details visibility all read it. Two static helpers attach theme resources and
 * localized strings.
 */
using System;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Layout;
using Avalonia.Media;
using VellaTor.Launcher.Cross.Localization;

namespace VellaTor.Launcher.Cross.Controls;

public partial class DevicesView : UserControl
{
    /// <summary>
    /// Returns a new Border on each call, with no data of its own until it gets a DataContext
    /// holding the bound properties. serviceProvider is passed only to SetTranslated, to resolve
    /// localized strings.
    /// </summary>
    private Control BuildDeviceRow(IServiceProvider serviceProvider)
    {
        var row = new Border();
        row.Classes.Add("devRow");
        // The "open" class follows IsDetailsOpen. The chevron at 212 uses the same class, so styles
        // can key the expanded look off both.
        row.BindClass("open", new Binding("IsDetailsOpen"), null);
        row.BorderThickness = new Thickness(0, 0, 0, 1);
        // The same handler is attached to every row built here, and the row Border is the sender
        // it receives.
        row.PointerReleased += DeviceRowPointerReleased;

        var rowStack = new StackPanel();
        row.Child = rowStack;

        var header = new Grid
        {
            RowDefinitions = new RowDefinitions
            {
                new RowDefinition(GridLength.Auto),
                new RowDefinition(GridLength.Auto),
            },
            ColumnSpacing = 12,
            RowSpacing = 6,
        };
        // Six header columns: icon 36 px, name as one star share, status as an equal star share
        // clamped to 170–230 px, connect button auto, menu toggle 28 px, chevron 10 px. For
        // example, if 600 px is left for the two star columns, status stops at its 230 px cap and
        // name takes the other 370.
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(36, GridUnitType.Pixel) });
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star), MinWidth = 170, MaxWidth = 230 });
        // MinWidth reserves 104 px for this column whether or not the connect button is visible.
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto, MinWidth = 104 });
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(28, GridUnitType.Pixel) });
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(10, GridUnitType.Pixel) });
        rowStack.Children.Add(header);

        // Device icon with the online indicator in its corner.
        var iconHost = new Panel
        {
            VerticalAlignment = VerticalAlignment.Center,
            ClipToBounds = false,
        };
        header.Children.Add(iconHost);

        var iconBox = new Border();
        iconBox.Classes.Add("rowIcon");
        // The ! prefix negates the bound bool, so the neutral class applies while IsOnline is
        // false.
        iconBox.BindClass("neutral", new Binding("!IsOnline"), null);
        iconHost.Children.Add(iconBox);

        var iconPanel = new Panel();
        iconBox.Child = iconPanel;

        var platformIcon = new PlatformIcon
        {
            Width = 18,
            Height = 18,
        };
        // The platform icon and monitor icon bind to HasPlatformIcon and its negation, so exactly one
        // of them shows.
        platformIcon.Bind(IsVisibleProperty, new Binding("HasPlatformIcon"));
        platformIcon.Bind(PlatformIcon.PlatformKindProperty, new Binding("PlatformIconKind"));
        BindResource(platformIcon, PlatformIcon.IconBrushProperty, "TetherBrush");
        platformIcon.HorizontalAlignment = HorizontalAlignment.Center;
        platformIcon.VerticalAlignment = VerticalAlignment.Center;
        iconPanel.Children.Add(platformIcon);

        var monitorIcon = new StrokeIcon();
        // The resource is looked up once, from the view itself, because monitorIcon has no parent
        // yet. Unlike BindResource, this sets a fixed value.
        monitorIcon.SetValue(StrokeIcon.DataProperty, this.FindResource("IconMonitor"));
        monitorIcon.Width = 17;
        monitorIcon.Height = 17;
        monitorIcon.Bind(IsVisibleProperty, new Binding("!HasPlatformIcon"));
        monitorIcon.HorizontalAlignment = HorizontalAlignment.Center;
        monitorIcon.VerticalAlignment = VerticalAlignment.Center;
        iconPanel.Children.Add(monitorIcon);

        var onlineDot = new Ellipse
        {
            Width = 11,
            Height = 11,
        };
        // This uses the same StatusColor binding as the dot in the status column, so the two dots
        // show the same color.
        onlineDot.Bind(Shape.FillProperty, new Binding("StatusColor"));
        onlineDot.StrokeThickness = 2;
        // The 2 px stroke draws a ring around the dot where it overlaps the icon box.
        BindResource(onlineDot, Shape.StrokeProperty, "Ink2Brush");
        onlineDot.HorizontalAlignment = HorizontalAlignment.Right;
        onlineDot.VerticalAlignment = VerticalAlignment.Bottom;
        // The negative margins push the dot 3 px past the icon's bottom-right corner. Because
        // ClipToBounds is off on iconHost, that overhang is still drawn.
        onlineDot.Margin = new Thickness(0, 0, -3, -3);
        iconHost.Children.Add(onlineDot);

        // Name, server badge and subtitle.
        var nameColumn = new StackPanel();
        Grid.SetColumn(nameColumn, 1);
        nameColumn.Spacing = 3;
        nameColumn.VerticalAlignment = VerticalAlignment.Center;
        nameColumn.MinWidth = 0;
        header.Children.Add(nameColumn);

        // Wrapping lets the server badge drop under the name when the name column is too narrow
        // for both on one line.
        var nameLine = new WrapPanel
        {
            Orientation = Orientation.Horizontal,
            ItemSpacing = 8,
            LineSpacing = 3,
        };
        nameColumn.Children.Add(nameLine);

        var nameText = new TextBlock();
        nameText.Bind(TextBlock.TextProperty, new Binding("DeviceName"));
        nameText.Classes.Add("rowName");
        // This caps very long device names so they cannot widen the name line past 420 px.
        nameText.MaxWidth = 420;
        nameLine.Children.Add(nameText);

        var serverBadge = new Border();
        serverBadge.Classes.Add("tag");
        serverBadge.Classes.Add("p");
        serverBadge.VerticalAlignment = VerticalAlignment.Center;
        // The badge is shown only for devices whose IsServerAgent is true.
        serverBadge.Bind(IsVisibleProperty, new Binding("IsServerAgent"));
        nameLine.Children.Add(serverBadge);

        var serverBadgeText = new TextBlock();
        serverBadge.Child = serverBadgeText;
        SetTranslated(serverBadgeText, TextBlock.TextProperty, "Devices_ServerBadge", serviceProvider);

        var subtitleText = new TextBlock();
        subtitleText.Bind(TextBlock.TextProperty, new Binding("PlatformSummary"));
        subtitleText.Classes.Add("rowSub");
        // The subtitle shows the short PlatformSummary, and its tooltip shows the fuller
        // PlatformText.
        subtitleText.Bind(ToolTip.TipProperty, new Binding("PlatformText"));
        nameColumn.Children.Add(subtitleText);

        // Connection status.
        var statusColumn = new StackPanel();
        Grid.SetColumn(statusColumn, 2);
        statusColumn.Spacing = 3;
        statusColumn.VerticalAlignment = VerticalAlignment.Center;
        statusColumn.MinWidth = 0;
        // The tooltip on the whole column gives the full StatusText behind the compact headline
        // and detail.
        statusColumn.Bind(ToolTip.TipProperty, new Binding("StatusText"));
        header.Children.Add(statusColumn);

        var statusLinePanel = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 6,
        };
        statusColumn.Children.Add(statusLinePanel);

        var statusDot = new Ellipse();
        statusDot.Classes.Add("statusDot");
        statusDot.Bind(Shape.FillProperty, new Binding("StatusColor"));
        statusLinePanel.Children.Add(statusDot);

        var statusLineText = new TextBlock();
        statusLineText.Bind(TextBlock.TextProperty, new Binding("StatusHeadline"));
        statusLineText.Classes.Add("statusLine");
        // A long headline ends in an ellipsis instead of pushing past the clamped status column.
        statusLineText.TextTrimming = TextTrimming.CharacterEllipsis;
        statusLinePanel.Children.Add(statusLineText);

        var statusDetailText = new TextBlock();
        statusDetailText.Bind(TextBlock.TextProperty, new Binding("StatusDetail"));
        statusDetailText.Classes.Add("statusDetail");
        // The detail line is hidden when StatusDetail is null or empty, so no blank line is left
        // under the headline.
        statusDetailText.Bind(IsVisibleProperty, new Binding("StatusDetail") { Converter = StringConverters.IsNotNullOrEmpty });
        statusColumn.Children.Add(statusDetailText);

        // SSH connect button.
        var connectSshButton = new Button();
        Grid.SetColumn(connectSshButton, 3);
        connectSshButton.Bind(ContentControl.ContentProperty, new Binding("RemoteConnectLabel"));
        connectSshButton.Classes.Add("ghost");
        connectSshButton.Classes.Add("sm");
        AutomationProperties.SetAutomationId(connectSshButton, "DeviceConnectSshButton");
        // Each action button carries the row's DeviceId in Tag, because the same click handlers
        // serve every row.
        connectSshButton.Bind(TagProperty, new Binding("DeviceId"));
        connectSshButton.VerticalAlignment = VerticalAlignment.Center;
        connectSshButton.HorizontalAlignment = HorizontalAlignment.Right;
        connectSshButton.HorizontalContentAlignment = HorizontalAlignment.Center;
        // The label, visibility and tooltip all come from the device, so one button shape serves
        // every connection state.
        connectSshButton.Bind(IsVisibleProperty, new Binding("CanRemoteConnect"));
        connectSshButton.Bind(ToolTip.TipProperty, new Binding("TunnelHint"));
        connectSshButton.Click += ConnectSshClicked;
        header.Children.Add(connectSshButton);

        // More actions toggle.
        var moreButton = new ToggleButton();
        Grid.SetColumn(moreButton, 4);
        moreButton.Classes.Add("kebab");
        AutomationProperties.SetAutomationId(moreButton, "DeviceMoreActionsButton");
        // The same key feeds both the accessible name and the tooltip, because the button's only
        // content is the dot glyph.
        SetTranslated(moreButton, AutomationProperties.NameProperty, "Members_More", serviceProvider);
        SetTranslated(moreButton, ToolTip.TipProperty, "Members_More", serviceProvider);
        // IsChecked binds two-way by default in Avalonia. Toggling this button writes IsDetailsOpen,
        // which opens the details panel and sets the "open" classes.
        moreButton.Bind(ToggleButton.IsCheckedProperty, new Binding("IsDetailsOpen"));
        header.Children.Add(moreButton);

        // The dots are a fixed glyph and are not translated. Readable text comes from the Name and
        // tooltip set above.
        var moreText = new TextBlock
        {
            Text = "•••",
            FontSize = 11,
            FontWeight = FontWeight.Bold,
        };
        BindResource(moreText, TextBlock.ForegroundProperty, "Fg2Brush");
        moreText.HorizontalAlignment = HorizontalAlignment.Center;
        moreText.VerticalAlignment = VerticalAlignment.Center;
        moreButton.Content = moreText;

        var chevron = new TextBlock();
        // No text or content is set on the chevron in this method, so its appearance depends on
        // the rowChev and open classes.
        Grid.SetColumn(chevron, 5);
        chevron.Classes.Add("rowChev");
        chevron.BindClass("open", new Binding("IsDetailsOpen"), null);
        header.Children.Add(chevron);

        // SSH connection line.
        var sshGrid = new Grid();
        // This is the second header row. Starting at column 1 and spanning 5 columns covers
        // columns 1–5, so the SSH line sits under the name and runs to the right edge while the
        // icon column stays empty.
        Grid.SetRow(sshGrid, 1);
        Grid.SetColumn(sshGrid, 1);
        Grid.SetColumnSpan(sshGrid, 5);
        sshGrid.ColumnDefinitions = new ColumnDefinitions
        {
            new ColumnDefinition(new GridLength(1, GridUnitType.Star)),
            new ColumnDefinition(GridLength.Auto),
        };
        sshGrid.ColumnSpacing = 12;
        // The whole SSH line, including the copy button, is hidden when IsTunnelStatusVisible is
        // false.
        sshGrid.Bind(IsVisibleProperty, new Binding("IsTunnelStatusVisible"));
        header.Children.Add(sshGrid);

        var sshTextPanel = new StackPanel
        {
            Spacing = 2,
            VerticalAlignment = VerticalAlignment.Center,
        };
        sshGrid.Children.Add(sshTextPanel);

        var sshStatusText = new TextBlock();
        sshStatusText.Bind(TextBlock.TextProperty, new Binding("TunnelStatusText"));
        sshStatusText.FontSize = 13;
        BindResource(sshStatusText, TextBlock.ForegroundProperty, "TetherBrush");
        // Wrapping here (and for the details below) lets long status or connection text grow the
        // row's height instead of its width.
        sshStatusText.TextWrapping = TextWrapping.Wrap;
        sshTextPanel.Children.Add(sshStatusText);

        var sshDetailsText = new TextBlock();
        sshDetailsText.Bind(TextBlock.TextProperty, new Binding("TunnelConnectionDetailsText"));
        AutomationProperties.SetAutomationId(sshDetailsText, "DeviceSshConnectionDetails");
        // The connection details use the FontMono resource, so command-like text keeps a fixed
        // character width.
        BindResource(sshDetailsText, TextBlock.FontFamilyProperty, "FontMono");
        sshDetailsText.FontSize = 11;
        BindResource(sshDetailsText, TextBlock.ForegroundProperty, "Fg2Brush");
        sshDetailsText.TextWrapping = TextWrapping.Wrap;
        sshTextPanel.Children.Add(sshDetailsText);

        var copySshButton = new Button();
        Grid.SetColumn(copySshButton, 1);
        SetTranslated(copySshButton, ContentControl.ContentProperty, "Devices_CopySshCommand", serviceProvider);
        copySshButton.Classes.Add("ghost");
        copySshButton.Classes.Add("sm");
        AutomationProperties.SetAutomationId(copySshButton, "DeviceCopySshCommandButton");
        copySshButton.Bind(TagProperty, new Binding("DeviceId"));
        copySshButton.VerticalAlignment = VerticalAlignment.Center;
        // The copy button has its own visibility flag, so the status text can show while there is
        // nothing to copy.
        copySshButton.Bind(IsVisibleProperty, new Binding("CanCopySshCommand"));
        copySshButton.Click += CopySshCommandClicked;
        sshGrid.Children.Add(copySshButton);

        // Expanded details.
        var details = new Border();
        details.Classes.Add("devDetails");
        // The details panel is a second child of rowStack. Showing it extends the row downward
        // under the header.
        details.Bind(IsVisibleProperty, new Binding("IsDetailsOpen"));
        AutomationProperties.SetAutomationId(details, "DeviceDetailsPanel");
        rowStack.Children.Add(details);

        var detailsStack = new StackPanel { Spacing = 10 };
        details.Child = detailsStack;

        // Each fact is a "kv" stack with a "k" label and a "v" value. The WrapPanel moves facts to
        // a new line when the panel is narrow.
        var facts = new WrapPanel();
        detailsStack.Children.Add(facts);

        var platformFact = new StackPanel();
        platformFact.Classes.Add("kv");
        facts.Children.Add(platformFact);

        var platformKey = new TextBlock();
        platformKey.Classes.Add("k");
        SetTranslated(platformKey, TextBlock.TextProperty, "Devices_Details_Platform", serviceProvider);
        platformFact.Children.Add(platformKey);

        var platformValue = new TextBlock();
        platformValue.Classes.Add("v");
        platformValue.Bind(TextBlock.TextProperty, new Binding("PlatformName"));
        platformFact.Children.Add(platformValue);

        var presenceFact = new StackPanel();
        presenceFact.Classes.Add("kv");
        facts.Children.Add(presenceFact);

        var presenceKey = new TextBlock();
        presenceKey.Classes.Add("k");
        SetTranslated(presenceKey, TextBlock.TextProperty, "Devices_Details_Presence", serviceProvider);
        presenceFact.Children.Add(presenceKey);

        var presenceValue = new TextBlock();
        presenceValue.Classes.Add("v");
        // Presence shows StatusText, the same text as the status column's tooltip.
        presenceValue.Bind(TextBlock.TextProperty, new Binding("StatusText"));
        presenceFact.Children.Add(presenceValue);

        var actions = new Grid();
        // The empty star column in the middle pushes rename to the left edge and revoke to the
        // right.
        actions.ColumnDefinitions = new ColumnDefinitions
        {
            new ColumnDefinition(GridLength.Auto),
            new ColumnDefinition(new GridLength(1, GridUnitType.Star)),
            new ColumnDefinition(GridLength.Auto),
        };
        actions.ColumnSpacing = 8;
        detailsStack.Children.Add(actions);

        var renameButton = new Button();
        SetTranslated(renameButton, ContentControl.ContentProperty, "Devices_Rename", serviceProvider);
        renameButton.Classes.Add("ghost");
        renameButton.Classes.Add("sm");
        AutomationProperties.SetAutomationId(renameButton, "DeviceRenameButton");
        renameButton.Bind(TagProperty, new Binding("DeviceId"));
        renameButton.Click += RenameDeviceClicked;
        actions.Children.Add(renameButton);

        var revokeButton = new Button();
        Grid.SetColumn(revokeButton, 2);
        SetTranslated(revokeButton, ContentControl.ContentProperty, "Devices_Revoke", serviceProvider);
        revokeButton.Classes.Add("ghost");
        revokeButton.Classes.Add("sm");
        // The extra "revoke" class sets this button apart from the other ghost buttons for
        // styling.
        revokeButton.Classes.Add("revoke");
        AutomationProperties.SetAutomationId(revokeButton, "DeviceRevokeButton");
        revokeButton.Bind(TagProperty, new Binding("DeviceId"));
        revokeButton.Click += RevokeDeviceClicked;
        actions.Children.Add(revokeButton);

        return row;
    }

    /// <summary>
    /// GetResourceObservable supplies the resource value as seen from the target and pushes a new
    /// value when resources change. Because of that, it can be bound before the target is added to
    /// the tree.
    /// </summary>
    private static void BindResource(Control target, AvaloniaProperty property, string key)
    {
        target.Bind(property, target.GetResourceObservable(key));
    }

    private static void SetTranslated(AvaloniaObject target, AvaloniaProperty property, string key, IServiceProvider serviceProvider)
    {
        // TrExtension is run the way XAML would run it, with the caller's service provider. It may
        // return either a binding or a plain value, and both cases are handled.
        object value = new TrExtension(key).ProvideValue(serviceProvider);
        if (value is IBinding binding)
        {
            // When a binding is returned, the property keeps updating from it instead of holding
            // one translated string.
            target.Bind(property, binding);
        }
        else
        {
            // Any other result is set once as a fixed value.
            target.SetValue(property, value);
        }
    }
}
