/*
 * Builds the whole Devices page in code: it registers the page's styles, then assembles a
 * scrolling column with a header, a this-device card, a list of other devices, an encryption-keys
 * card and a footer. Key controls are registered by name in one NameScope, which is attached to
 * the control and then sealed at the end, so handlers and update code can find them later.
 * Localized text goes through Tr and Apply, which bind the property when the localizer returns a
 * binding and set it once otherwise. Each entry in the device list gets its own row from
 * BuildDeviceRow through an item template.
 */
using System;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Media.Transformation;
using Avalonia.Styling;
using VellaTor.Launcher.Cross.Localization;

namespace VellaTor.Launcher.Cross.Controls;

public partial class DevicesView : UserControl
{
    /// <summary>
    /// Must run only once per instance, because every name is registered in a fresh scope that is
    /// sealed at the end, and the styles and content are added rather than replaced.
    /// </summary>
    private void PopulateLayout(IServiceProvider services)
    {
        // All Named calls below register into this scope before it is attached and completed, so
        // each name string in this method must be unique or registration fails.
        var names = new NameScope();

        // The base styles go in first, so the styles added after them win wherever both set the
        // same property on the same element.
        Styles.Add(CreateBaseStyles(services));
        // A devCard is a rounded, outlined container; ClipToBounds keeps row backgrounds and hover
        // fills inside the 14px corners.
        Styles.Add(StyleFor(x => x.OfType<Border>().Class("devCard"),
            new Setter(Border.BackgroundProperty, new DynamicResourceExtension("Ink2Brush")),
            new Setter(Border.BorderBrushProperty, new DynamicResourceExtension("Line2Brush")),
            new Setter(Border.BorderThicknessProperty, new Thickness(1)),
            new Setter(Border.CornerRadiusProperty, new CornerRadius(14)),
            new Setter(Visual.ClipToBoundsProperty, true)));
        // devRow padding matches the this-device grid's margin (16,10,14,10), so clickable list
        // rows and the fixed row line up. The fill is a brush even when it shows nothing, so the
        // whole row area takes pointer hits and shows the hand cursor.
        Styles.Add(StyleFor(x => x.OfType<Border>().Class("devRow"),
            new Setter(Border.BorderBrushProperty, new DynamicResourceExtension("LineBrush")),
            new Setter(Decorator.PaddingProperty, new Thickness(16, 10, 14, 10)),
            new Setter(Layoutable.MinHeightProperty, 64.0),
            new Setter(Border.BackgroundProperty, new ImmutableSolidColorBrush(0x00FFFFFFu)),
            new Setter(InputElement.CursorProperty, new Cursor(StandardCursorType.Hand))));
        // The ":pointerover" text is a pseudo-class, so this fill is applied by the framework
        // while the pointer is over the row, with no handler code.
        Styles.Add(StyleFor(x => x.OfType<Border>().Class("devRow").Class(":pointerover"),
            new Setter(Border.BackgroundProperty, new DynamicResourceExtension("SurfaceHighlightBrush"))));
        // This is added after the hover style, so a row that has both open and pointerover keeps
        // the Ink4 background: the later style wins when both match.
        Styles.Add(StyleFor(x => x.OfType<Border>().Class("devRow").Class("open"),
            new Setter(Border.BackgroundProperty, new DynamicResourceExtension("Ink4Brush"))));
        Styles.Add(StyleFor(x => x.OfType<Border>().Class("tag"),
            new Setter(Border.BorderBrushProperty, new DynamicResourceExtension("Line3Brush")),
            new Setter(Border.BorderThicknessProperty, new Thickness(1)),
            new Setter(Border.CornerRadiusProperty, new CornerRadius(5)),
            new Setter(Decorator.PaddingProperty, new Thickness(5, 0, 5, 0)),
            new Setter(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center)));
        // Text inside any tag gets the small semibold look; the "p" variant below changes only
        // colours.
        Styles.Add(StyleFor(x => x.OfType<Border>().Class("tag").Descendant().OfType<TextBlock>(),
            new Setter(TextBlock.FontSizeProperty, 11.0),
            new Setter(TextBlock.FontWeightProperty, FontWeight.SemiBold),
            new Setter(TextBlock.LetterSpacingProperty, 0.4),
            new Setter(TextBlock.ForegroundProperty, new DynamicResourceExtension("Fg2Brush"))));
        // The "p" tag variant swaps background and border; its text style comes next and overrides
        // the Fg2 foreground set above because it is added later.
        Styles.Add(StyleFor(x => x.OfType<Border>().Class("tag").Class("p"),
            new Setter(Border.BackgroundProperty, new DynamicResourceExtension("TetherSurfaceBrush")),
            new Setter(Border.BorderBrushProperty, new DynamicResourceExtension("AccentBorderSoftBrush"))));
        Styles.Add(StyleFor(x => x.OfType<Border>().Class("tag").Class("p").Descendant().OfType<TextBlock>(),
            new Setter(TextBlock.ForegroundProperty, new DynamicResourceExtension("TetherDeepBrush"))));
        // The 14px left margin indents the detail text under the status headline, which begins
        // after the status dot.
        Styles.Add(StyleFor(x => x.OfType<TextBlock>().Class("statusDetail"),
            new Setter(TextBlock.FontSizeProperty, 13.0),
            new Setter(TextBlock.ForegroundProperty, new DynamicResourceExtension("Fg2Brush")),
            new Setter(Layoutable.MarginProperty, new Thickness(14, 0, 0, 0)),
            new Setter(TextBlock.TextWrappingProperty, TextWrapping.Wrap)));
        Styles.Add(StyleFor(x => x.OfType<TextBlock>().Class("caption"),
            new Setter(TextBlock.FontSizeProperty, 13.0),
            new Setter(TextBlock.ForegroundProperty, new DynamicResourceExtension("Fg2Brush")),
            new Setter(TextBlock.TextWrappingProperty, TextWrapping.Wrap)));
        // Compact square icon toggle: padding and border are removed so the 28x28 size holds only
        // the glyph.
        Styles.Add(StyleFor(x => x.OfType<ToggleButton>().Class("kebab"),
            new Setter(Layoutable.WidthProperty, 28.0),
            new Setter(Layoutable.HeightProperty, 28.0),
            new Setter(Layoutable.MinHeightProperty, 28.0),
            new Setter(TemplatedControl.PaddingProperty, new Thickness(0)),
            new Setter(TemplatedControl.CornerRadiusProperty, new CornerRadius(8)),
            new Setter(TemplatedControl.BackgroundProperty, new ImmutableSolidColorBrush(0x00FFFFFFu)),
            new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(0)),
            new Setter(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center)));
        // This targets the template part named PART_ContentPresenter inside the ToggleButton, so
        // the checked fill only shows if the active control theme has a ContentPresenter with that
        // exact name.
        Styles.Add(StyleFor(x => x.OfType<ToggleButton>().Class("kebab").Class(":checked").Template().OfType<ContentPresenter>().Name("PART_ContentPresenter"),
            new Setter(ContentPresenter.BackgroundProperty, new DynamicResourceExtension("TetherSurfaceBrush"))));
        // The chevron glyph comes from the style, so any TextBlock tagged rowChev gets it without
        // setting Text. It is not hit-testable, so clicks fall through to the row underneath.
        Styles.Add(StyleFor(x => x.OfType<TextBlock>().Class("rowChev"),
            new Setter(TextBlock.TextProperty, "›"),
            new Setter(TextBlock.FontSizeProperty, 15.0),
            new Setter(TextBlock.ForegroundProperty, new DynamicResourceExtension("Fg2Brush")),
            new Setter(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center),
            new Setter(InputElement.IsHitTestVisibleProperty, false),
            new Setter(Visual.RenderTransformProperty, TransformOperations.Parse("rotate(0deg)"))));
        // Adding the open class turns the chevron 90 degrees. Callers open and close a row by
        // toggling the class, not by changing the transform.
        Styles.Add(StyleFor(x => x.OfType<TextBlock>().Class("rowChev").Class("open"),
            new Setter(Visual.RenderTransformProperty, TransformOperations.Parse("rotate(90deg)"))));
        // The 48px left margin equals the 36px icon column plus the 12px column spacing, so
        // details start under the name column. The arrow cursor replaces the hand that devRow
        // would otherwise pass down, since Cursor is inherited.
        Styles.Add(StyleFor(x => x.OfType<Border>().Class("devDetails"),
            new Setter(Layoutable.MarginProperty, new Thickness(48, 10, 0, 2)),
            new Setter(Decorator.PaddingProperty, new Thickness(12)),
            new Setter(Border.CornerRadiusProperty, new CornerRadius(10)),
            new Setter(Border.BackgroundProperty, new DynamicResourceExtension("Ink2Brush")),
            new Setter(Border.BorderBrushProperty, new DynamicResourceExtension("LineBrush")),
            new Setter(Border.BorderThicknessProperty, new Thickness(1)),
            new Setter(InputElement.CursorProperty, new Cursor(StandardCursorType.Arrow))));
        // kv panels stack a small key label over its value; the right margin spaces panels placed
        // side by side.
        Styles.Add(StyleFor(x => x.OfType<StackPanel>().Class("kv"),
            new Setter(Layoutable.MarginProperty, new Thickness(0, 0, 28, 0)),
            new Setter(StackPanel.SpacingProperty, 2.0)));
        Styles.Add(StyleFor(x => x.OfType<StackPanel>().Class("kv").Descendant().OfType<TextBlock>().Class("k"),
            new Setter(TextBlock.FontSizeProperty, 11.0),
            new Setter(TextBlock.FontWeightProperty, FontWeight.SemiBold),
            new Setter(TextBlock.LetterSpacingProperty, 0.6),
            new Setter(TextBlock.ForegroundProperty, new DynamicResourceExtension("Fg2Brush"))));
        Styles.Add(StyleFor(x => x.OfType<StackPanel>().Class("kv").Descendant().OfType<TextBlock>().Class("v"),
            new Setter(TextBlock.FontSizeProperty, 13.0),
            new Setter(TextBlock.TextWrappingProperty, TextWrapping.Wrap),
            new Setter(TextBlock.ForegroundProperty, new DynamicResourceExtension("Fg0Brush"))));
        // revoke needs only a colour change, so it keeps whatever button classes it is given.
        Styles.Add(StyleFor(x => x.OfType<Button>().Class("revoke"),
            new Setter(TemplatedControl.ForegroundProperty, new DynamicResourceExtension("DangerTextBrush"))));
        // The override styles come last, so they take precedence over every style above.
        Styles.Add(CreateOverrideStyles(services));

        // The bottom margin of 60 leaves room past the last card when the page is scrolled to the
        // end.
        var page = new StackPanel { Margin = new Thickness(28, 20, 28, 60), Spacing = 0 };
        // Turning off horizontal scrolling limits the page to the viewport width, so wrapping text
        // and the WrapPanel of actions reflow instead of scrolling sideways.
        Content = new ScrollViewer
        {
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Content = page
        };

        // Page header
        var header = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*"),
            RowDefinitions = new RowDefinitions("Auto,Auto"),
            ColumnSpacing = 18,
            Margin = new Thickness(0, 0, 0, 4)
        };
        // Header layout: title at row 0 column 0, actions at row 0 column 1, subtitle across both
        // columns in row 1.
        page.Children.Add(header);

        // The eyebrow and title stack vertically in the left Auto column, whose width follows the
        // title text.
        var titleBlock = Named(names, "DevicesPageTitleBlock", new StackPanel());
        header.Children.Add(titleBlock);
        var eyebrow = new TextBlock();
        titleBlock.Children.Add(eyebrow);
        Apply(eyebrow, TextBlock.TextProperty, Tr(services, "Devices_Page_Eyebrow"));
        eyebrow.Classes.Add("pageEyebrow");
        var title = Named(names, "DevicesPageTitleText", new TextBlock());
        titleBlock.Children.Add(title);
        Apply(title, TextBlock.TextProperty, Tr(services, "Devices_Page_Title"));
        title.Classes.Add("pageTitle");

        // MaxWidth caps line length; left alignment keeps the block from stretching across the
        // spanned columns.
        var subtitle = new TextBlock { MaxWidth = 640, HorizontalAlignment = HorizontalAlignment.Left };
        header.Children.Add(subtitle);
        Grid.SetRow(subtitle, 1);
        Grid.SetColumnSpan(subtitle, 2);
        Apply(subtitle, TextBlock.TextProperty, Tr(services, "Devices_Page_Subtitle"));
        subtitle.Classes.Add("pageSubtitle");

        // The actions sit in the star column aligned right. When it is too narrow they wrap to a
        // new line, and the bottom margin of 8 on each button spaces the wrapped lines.
        var actions = new WrapPanel
        {
            Orientation = Orientation.Horizontal,
            VerticalAlignment = VerticalAlignment.Top,
            HorizontalAlignment = HorizontalAlignment.Right
        };
        header.Children.Add(actions);
        Grid.SetColumn(actions, 1);

        // The automation id repeats the element name so UI tests and accessibility tools find the
        // same control.
        var joinButton = Named(names, "DevicesJoinWithLinkButton", new Button { Margin = new Thickness(0, 0, 10, 8) });
        actions.Children.Add(joinButton);
        AutomationProperties.SetAutomationId(joinButton, "DevicesJoinWithLinkButton");
        Apply(joinButton, ContentControl.ContentProperty, Tr(services, "Devices_JoinWithLinkOrCode"));
        joinButton.Classes.Add("ghost");
        joinButton.Classes.Add("sm");
        joinButton.Classes.Add("hdr");
        Apply(joinButton, ToolTip.TipProperty, Tr(services, "Devices_JoinWithLinkOrCode_Tip"));
        joinButton.Click += JoinWithLinkClicked;

        var addButton = Named(names, "DevicesAddDeviceButton", new Button { Margin = new Thickness(0, 0, 0, 8) });
        actions.Children.Add(addButton);
        AutomationProperties.SetAutomationId(addButton, "DevicesAddDeviceButton");
        Apply(addButton, ContentControl.ContentProperty, Tr(services, "Devices_LinkThisDevice"));
        addButton.Classes.Add("primary");
        addButton.Classes.Add("sm");
        addButton.Classes.Add("hdr");
        Apply(addButton, ToolTip.TipProperty, Tr(services, "Devices_LinkThisDevice_Tip"));
        addButton.Click += AddDeviceClicked;

        // The state banner sits between the header and the first section. Its content comes from
        // StateBannerView and from whatever code looks it up by this name.
        page.Children.Add(Named(names, "DevicesStateBanner", new StateBannerView()));

        // This device
        var thisDeviceHeader = new SectionHeader();
        page.Children.Add(thisDeviceHeader);
        Apply(thisDeviceHeader, SectionHeader.LabelProperty, Tr(services, "Devices_ThisDevice_Anchor"));
        Apply(thisDeviceHeader, SectionHeader.HintProperty, Tr(services, "Devices_ThisDevice_SectionHint"));

        // The this-device card holds a Grid with no devRow class, so it gets no hover fill or hand
        // cursor: it is not a clickable row.
        var thisDeviceCard = new Border();
        thisDeviceCard.Classes.Add("devCard");
        page.Children.Add(thisDeviceCard);

        // Columns are icon 36, name star, status 170 and action 178. The keys row uses the same
        // definition, so the two cards' columns line up vertically.
        var thisDeviceRow = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("36,*,170,178"),
            ColumnSpacing = 12,
            Margin = new Thickness(16, 10, 14, 10),
            MinHeight = 44
        };
        thisDeviceRow.Classes.Add("devRowGrid");
        thisDeviceCard.Child = thisDeviceRow;

        // ClipToBounds is false so the status dot, pushed out by negative margins, can overhang
        // the icon border.
        var iconPanel = new Panel { VerticalAlignment = VerticalAlignment.Center, ClipToBounds = false };
        thisDeviceRow.Children.Add(iconPanel);
        var iconBorder = new Border();
        iconBorder.Classes.Add("rowIcon");
        iconPanel.Children.Add(iconBorder);
        var platformIcon = Named(names, "ThisDevicePlatformIcon", new PlatformIcon
        {
            Width = 18,
            Height = 18,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        });
        // A DynamicResource binding means the icon colour follows theme changes at run time,
        // unlike a value resolved once.
        platformIcon.Bind(PlatformIcon.IconBrushProperty, new DynamicResourceExtension("TetherBrush"));
        iconBorder.Child = platformIcon;

        // The margins of -3 right and -3 bottom move the 11px dot past the corner of the icon. The
        // 2px stroke in the card colour draws a ring that separates it from the icon.
        var statusDot = Named(names, "ThisDeviceStatusDot", new Ellipse
        {
            Width = 11,
            Height = 11,
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Bottom,
            Margin = new Thickness(0, 0, -3, -3),
            StrokeThickness = 2
        });
        statusDot.Bind(Shape.FillProperty, new DynamicResourceExtension("DeliveredBrush"));
        statusDot.Bind(Shape.StrokeProperty, new DynamicResourceExtension("Ink2Brush"));
        iconPanel.Children.Add(statusDot);

        // MinWidth 0 lets the star column shrink below the text's natural width, so long names are
        // cut or wrapped rather than pushing the status column out.
        var nameColumn = new StackPanel { Spacing = 3, VerticalAlignment = VerticalAlignment.Center, MinWidth = 0 };
        Grid.SetColumn(nameColumn, 1);
        thisDeviceRow.Children.Add(nameColumn);

        // The name takes its natural width up to 420, and the platform tag sits right after it in
        // the star column, held to the left.
        var nameLine = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*"), ColumnSpacing = 8 };
        nameColumn.Children.Add(nameLine);
        var nameText = Named(names, "ThisDeviceNameText", new TextBlock { MaxWidth = 420 });
        nameText.Classes.Add("rowName");
        nameLine.Children.Add(nameText);
        var platformTag = new Border { HorizontalAlignment = HorizontalAlignment.Left };
        Grid.SetColumn(platformTag, 1);
        platformTag.Classes.Add("tag");
        nameLine.Children.Add(platformTag);
        // The platform text starts empty; it is found by name and filled in elsewhere.
        platformTag.Child = Named(names, "ThisDevicePlatformText", new TextBlock { Text = "" });

        var removeHint = Named(names, "ThisDeviceRemoveHint", new TextBlock());
        nameColumn.Children.Add(removeHint);
        AutomationProperties.SetAutomationId(removeHint, "ThisDeviceRemoveHint");
        Apply(removeHint, TextBlock.TextProperty, Tr(services, "Devices_ThisDevice_RemoveHint"));
        // Local values take precedence over style setters, so these wrap and trimming settings
        // hold whatever the rowSub class sets.
        removeHint.TextWrapping = TextWrapping.Wrap;
        removeHint.TextTrimming = TextTrimming.None;
        removeHint.Classes.Add("rowSub");

        // The status column keeps the fixed 170 width: a dot and headline on one line, and an
        // optional detail line under them.
        var statusColumn = new StackPanel { Spacing = 3, VerticalAlignment = VerticalAlignment.Center, MinWidth = 0 };
        Grid.SetColumn(statusColumn, 2);
        thisDeviceRow.Children.Add(statusColumn);
        var statusLine = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        statusColumn.Children.Add(statusLine);
        var statusTone = Named(names, "ThisDeviceStatusTone", new Ellipse());
        statusTone.Classes.Add("statusDot");
        statusLine.Children.Add(statusTone);
        var statusText = Named(names, "ThisDeviceStatusText", new TextBlock());
        statusLine.Children.Add(statusText);
        statusText.Classes.Add("statusLine");
        // The online text is only the starting value; the named dot and text are there so code can
        // change the tone and wording later.
        Apply(statusText, TextBlock.TextProperty, Tr(services, "Devices_Status_Online"));
        statusText.TextTrimming = TextTrimming.CharacterEllipsis;
        // The detail line starts hidden and takes no space until something makes it visible.
        var statusDetail = Named(names, "ThisDeviceStatusDetail", new TextBlock { IsVisible = false });
        statusDetail.Classes.Add("statusDetail");
        statusColumn.Children.Add(statusDetail);

        // The rename button has no name in the scope; it is reached only through its click handler
        // and its automation id.
        var renameButton = new Button
        {
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Right
        };
        Grid.SetColumn(renameButton, 3);
        thisDeviceRow.Children.Add(renameButton);
        Apply(renameButton, ContentControl.ContentProperty, Tr(services, "Devices_Rename"));
        AutomationProperties.SetAutomationId(renameButton, "ThisDeviceRenameButton");
        renameButton.Classes.Add("ghost");
        renameButton.Classes.Add("sm");
        renameButton.Click += RenameThisDeviceClicked;

        // Other devices
        var otherHeader = new SectionHeader { Margin = new Thickness(2, 24, 0, 8) };
        // This header holds extra children, a summary line and a help hint, instead of using the
        // hint property the first section used.
        page.Children.Add(otherHeader);
        Apply(otherHeader, SectionHeader.LabelProperty, Tr(services, "Devices_OtherDevices_Anchor"));
        // The summary starts empty and is filled through its registered name. The local wrapping
        // and trimming take precedence over the secHint class.
        var summaryText = Named(names, "DeviceSummaryText", new TextBlock
        {
            Text = "",
            TextTrimming = TextTrimming.None,
            TextWrapping = TextWrapping.Wrap
        });
        summaryText.Classes.Add("secHint");
        otherHeader.Children.Add(summaryText);
        var pairingHelp = new HelpHint { VerticalAlignment = VerticalAlignment.Center };
        otherHeader.Children.Add(pairingHelp);
        Apply(pairingHelp, HelpHint.HelpTitleProperty, Tr(services, "Devices_PairingHelpTitle"));
        Apply(pairingHelp, HelpHint.SummaryProperty, Tr(services, "Devices_PairingHelpSummary"));
        pairingHelp.Url = "https://help.example/help/device-pairing";

        // The list and the empty-state panel share one card, one above the other. The empty panel
        // starts hidden, so an empty list shows only an empty card until code switches visibility.
        var devicesCard = new Border();
        devicesCard.Classes.Add("devCard");
        page.Children.Add(devicesCard);
        var devicesBody = new StackPanel { Spacing = 0 };
        devicesCard.Child = devicesBody;

        // The ItemsControl's items source is not set here; it is assigned through the DevicesList
        // name.
        var devicesList = Named(names, "DevicesList", new ItemsControl());
        AutomationProperties.SetAutomationId(devicesList, "DevicesList");
        // The template ignores both of its arguments and builds a new row for every item. The
        // row's content therefore has to come from bindings against the item, which the
        // ItemsControl supplies as the row's DataContext.
        devicesList.ItemTemplate = new FuncDataTemplate<DeviceViewModel>((_, _) => BuildDeviceRow(services));
        devicesBody.Children.Add(devicesList);

        var noDevicesPanel = Named(names, "NoDevicesPanel", new StackPanel
        {
            IsVisible = false,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 24, 0, 24),
            Spacing = 6
        });
        devicesBody.Children.Add(noDevicesPanel);
        // The empty-state text colours are bound to theme resources directly, not by class, so
        // they follow theme switches.
        var emptyTitle = new TextBlock { FontSize = 15, FontWeight = FontWeight.Medium, HorizontalAlignment = HorizontalAlignment.Center };
        noDevicesPanel.Children.Add(emptyTitle);
        Apply(emptyTitle, TextBlock.TextProperty, Tr(services, "Devices_Empty_Title"));
        emptyTitle.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("Fg0Brush"));
        var emptySubtitle = new TextBlock { FontSize = 13, HorizontalAlignment = HorizontalAlignment.Center };
        noDevicesPanel.Children.Add(emptySubtitle);
        Apply(emptySubtitle, TextBlock.TextProperty, Tr(services, "Devices_Empty_Subtitle"));
        emptySubtitle.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("Fg2Brush"));

        // Security
        var securityHeader = new SectionHeader { Margin = new Thickness(2, 24, 0, 8) };
        page.Children.Add(securityHeader);
        Apply(securityHeader, SectionHeader.LabelProperty, Tr(services, "Devices_Security_Anchor"));

        // The keys card is named as a whole, as well as its parts, so code can reach the full card
        // by name.
        var keysCard = Named(names, "EncryptionKeysCard", new Border());
        keysCard.Classes.Add("devCard");
        page.Children.Add(keysCard);
        var keysBody = new StackPanel { Margin = new Thickness(16, 10, 14, 10), Spacing = 8 };
        keysCard.Child = keysBody;

        // This uses the same column definition as the this-device row, so icon, text, status and
        // button line up across the two cards.
        var keysRow = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("36,*,170,178"),
            ColumnSpacing = 12,
            MinHeight = 44
        };
        keysBody.Children.Add(keysRow);

        // The ok class on the rowIcon border is a style hook. Its look comes from the base or
        // override styles.
        var lockBorder = new Border { VerticalAlignment = VerticalAlignment.Center };
        lockBorder.Classes.Add("rowIcon");
        lockBorder.Classes.Add("ok");
        keysRow.Children.Add(lockBorder);
        var lockIcon = new StrokeIcon();
        // The lock geometry is resolved once here through the service provider. A later change to
        // the resource does not update this icon.
        Apply(lockIcon, StrokeIcon.DataProperty, new StaticResourceExtension("IconLock").ProvideValue(services));
        lockIcon.Width = 17;
        lockIcon.Height = 17;
        lockIcon.HorizontalAlignment = HorizontalAlignment.Center;
        lockIcon.VerticalAlignment = VerticalAlignment.Center;
        lockBorder.Child = lockIcon;

        var keysText = new StackPanel { Spacing = 3, VerticalAlignment = VerticalAlignment.Center, MinWidth = 0 };
        Grid.SetColumn(keysText, 1);
        keysRow.Children.Add(keysText);
        var keysTitleLine = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 7 };
        keysText.Children.Add(keysTitleLine);
        var keysTitle = new TextBlock();
        keysTitleLine.Children.Add(keysTitle);
        Apply(keysTitle, TextBlock.TextProperty, Tr(services, "KeyRecovery_Title"));
        keysTitle.Classes.Add("rowName");
        // The help hint uses the same title key as the row title; only the summary is different.
        var keysHelp = Named(names, "EncryptionKeysHelp", new HelpHint { VerticalAlignment = VerticalAlignment.Center });
        keysTitleLine.Children.Add(keysHelp);
        Apply(keysHelp, HelpHint.HelpTitleProperty, Tr(services, "KeyRecovery_Title"));
        Apply(keysHelp, HelpHint.SummaryProperty, Tr(services, "KeyRecovery_Description"));
        keysHelp.Url = "https://help.example/encryption";
        var keysDescription = Named(names, "EncryptionKeysDescriptionText", new TextBlock());
        keysText.Children.Add(keysDescription);
        Apply(keysDescription, TextBlock.TextProperty, Tr(services, "KeyRecovery_Subtitle"));
        keysDescription.Classes.Add("rowSub");

        // The status column of the keys row has the same shape as the this-device status: a named
        // dot and headline, and a hidden detail line.
        var keysStatus = new StackPanel { Spacing = 3, VerticalAlignment = VerticalAlignment.Center, MinWidth = 0 };
        Grid.SetColumn(keysStatus, 2);
        keysRow.Children.Add(keysStatus);
        var keysStatusLine = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        keysStatus.Children.Add(keysStatusLine);
        var keysStatusDot = Named(names, "EncryptionKeysStatusDot", new Ellipse());
        keysStatusDot.Classes.Add("statusDot");
        keysStatusLine.Children.Add(keysStatusDot);
        // Character-ellipsis trimming keeps a long headline on one line inside the 170px column.
        var keysHeadline = Named(names, "EncryptionKeysHeadline", new TextBlock { TextTrimming = TextTrimming.CharacterEllipsis });
        keysHeadline.Classes.Add("statusLine");
        keysStatusLine.Children.Add(keysHeadline);
        var keysDetail = Named(names, "EncryptionKeysDetail", new TextBlock { IsVisible = false });
        keysDetail.Classes.Add("statusDetail");
        keysStatus.Children.Add(keysDetail);

        // Clicking the button runs EncryptionKeysClicked. The progress bar and status text below
        // are named so that handler path can show them.
        var keysButton = Named(names, "EncryptionKeysButton", new Button
        {
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Right
        });
        Grid.SetColumn(keysButton, 3);
        keysRow.Children.Add(keysButton);
        Apply(keysButton, ContentControl.ContentProperty, Tr(services, "KeyRecovery_Check"));
        keysButton.Classes.Add("ghost");
        keysButton.Classes.Add("sm");
        keysButton.Click += EncryptionKeysClicked;
        AutomationProperties.SetAutomationId(keysButton, "EncryptionKeysButton");

        // The 48px left margin (36 icon plus 12 spacing) lines the bar up with the text column. It
        // starts hidden and not indeterminate.
        keysBody.Children.Add(Named(names, "EncryptionKeysProgress", new ProgressBar
        {
            IsVisible = false,
            IsIndeterminate = false,
            Height = 4,
            Margin = new Thickness(48, 0, 0, 0)
        }));

        // This status line uses the same 48px indent and starts hidden.
        var keysStatusText = Named(names, "EncryptionKeysStatusText", new TextBlock
        {
            IsVisible = false,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(48, 0, 0, 0),
            FontSize = 13
        });
        keysStatusText.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("Fg0Brush"));
        // A polite live setting asks screen readers to announce changes to this text without
        // interrupting current speech.
        AutomationProperties.SetLiveSetting(keysStatusText, AutomationLiveSetting.Polite);
        keysBody.Children.Add(keysStatusText);

        // The footer is the last child of the page stack, below all cards, and uses the caption
        // style registered above.
        var footer = new TextBlock { Margin = new Thickness(2, 8, 0, 0) };
        page.Children.Add(footer);
        Apply(footer, TextBlock.TextProperty, Tr(services, "Devices_Footer"));
        footer.Classes.Add("caption");

        // Attaching the scope to this control makes later lookups by name from the view resolve to
        // the elements registered above.
        NameScope.SetNameScope(this, names);
        // Completing the scope seals it, and later Register calls on it fail. Every Named call
        // must therefore come before this line.
        names.Complete();
    }

    /// <summary>
    /// This wraps a selector and a list of setters into one Style, adding the setters in the order
    /// given.
    /// </summary>
    private static Style StyleFor(Func<Selector?, Selector> selector, params SetterBase[] setters)
    {
        var style = new Style(selector);
        foreach (var setter in setters)
            style.Setters.Add(setter);
        return style;
    }

    /// <summary>
    /// Sets Name and registers the element under the same string, so the element's Name and the
    /// scope key cannot drift apart. It returns the element so construction can stay inline.
    /// </summary>
    private static T Named<T>(INameScope scope, string name, T element) where T : StyledElement
    {
        element.Name = name;
        // The scope refuses a name already registered to a different element and refuses any
        // registration after Complete.
        scope.Register(name, element);
        return element;
    }

    /// <summary>
    /// Creates a translation markup extension for the key and evaluates it at once against the
    /// given services. The result may be a plain value or a binding, which Apply handles.
    /// </summary>
    private static object? Tr(IServiceProvider services, string key) =>
        new TrExtension(key).ProvideValue(services);

    /// <summary>
    /// This lets one call site accept either a binding from Tr or StaticResource, or a ready value.
    /// </summary>
    private static void Apply(AvaloniaObject target, AvaloniaProperty property, object? value)
    {
        // A binding result is attached so the property follows later changes. Any other result,
        // including null, is stored once as the property value.
        if (value is IBinding binding)
            target.Bind(property, binding);
        else
            target.SetValue(property, value);
    }
}
