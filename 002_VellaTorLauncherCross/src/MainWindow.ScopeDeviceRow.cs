/*
 * Builds in code the control for one row of the scope device list. It also has two helpers that
 * hook controls to theme resources and translated strings. The row is a bordered two-column grid:
 * the left column stacks a header (name and source badge), a detail line and a capability note,
 * and the right column holds the checkbox. Text and state come from bindings to the inherited
 * item, colours and fonts from BindResource, and fixed labels from SetTranslated. Clicks on the
 * checkbox go to ScopeDeviceToggleClicked, with the device id on the checkbox's Tag.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using VellaTor.Launcher.Cross.Localization;
using VellaTor.Launcher.Cross.ViewModels;

namespace VellaTor.Launcher.Cross;

public partial class MainWindow : Window, IFolderUpdatesActions, IIncomingChangeActions
{
    // One row of the scope device list: the name with an optional source badge,
    // a monospaced detail line, a capability note and the scope toggle.
    private Control BuildScopeDeviceRow()
    {
        // The row sets no DataContext, so every path binding below resolves against the one it
        // inherits: a FolderDeviceSubViewModel of _scopeDevices (FolderScopeDeviceList's items).
        var row = new Border
        {
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(10),
            MinHeight = 56,
            Padding = new Thickness(14, 9, 14, 9),
        };
        BindResource(row, Border.BackgroundProperty, "Ink2Brush");
        BindResource(row, Border.BorderBrushProperty, "LineBrush");

        // "*,Auto" lets the info stack take the leftover width while the checkbox keeps its
        // natural width at the right edge.
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            ColumnSpacing = 10,
        };
        row.Child = grid;

        var info = new StackPanel
        {
            VerticalAlignment = VerticalAlignment.Center,
            Spacing = 2,
        };
        grid.Children.Add(info);

        var header = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
        };
        info.Children.Add(header);

        var title = new TextBlock
        {
            FontSize = 13,
            FontWeight = FontWeight.Medium,
            TextTrimming = TextTrimming.CharacterEllipsis,
            VerticalAlignment = VerticalAlignment.Center,
        };
        title.Bind(TextBlock.TextProperty, new Binding("DisplayName"));
        BindResource(title, TextBlock.ForegroundProperty, "Fg0Brush");
        header.Children.Add(title);

        var badge = new Border
        {
            CornerRadius = new CornerRadius(5),
            Padding = new Thickness(6, 1, 6, 1),
            VerticalAlignment = VerticalAlignment.Center,
        };
        // The badge shows only for the source device; every other row hides it.
        badge.Bind(Visual.IsVisibleProperty, new Binding("IsSource"));
        BindResource(badge, Border.BackgroundProperty, "TetherBrush");
        // The hint sits on the badge border, not on its text, so hovering anywhere on the pill
        // shows it.
        SetTranslated(badge, ToolTip.TipProperty, "Main_SourceDeviceHint");
        header.Children.Add(badge);

        var badgeText = new TextBlock
        {
            FontSize = 9.5,
            FontWeight = FontWeight.SemiBold,
            LetterSpacing = 0.5,
        };
        SetTranslated(badgeText, TextBlock.TextProperty, "Main_SourceDeviceBadge");
        BindResource(badgeText, TextBlock.FontFamilyProperty, "FontMono");
        BindResource(badgeText, TextBlock.ForegroundProperty, "BtnPrimaryFgBrush");
        badge.Child = badgeText;

        var detail = new TextBlock
        {
            FontSize = 10.5,
        };
        detail.Bind(TextBlock.TextProperty, new Binding("PlatformText"));
        BindResource(detail, TextBlock.FontFamilyProperty, "FontMono");
        BindResource(detail, TextBlock.ForegroundProperty, "Fg3Brush");
        info.Children.Add(detail);

        var note = new TextBlock
        {
            FontSize = 11,
            TextWrapping = TextWrapping.Wrap,
        };
        note.Bind(TextBlock.TextProperty, new Binding("CapabilityNote"));
        // The note stays hidden unless HasCapabilityNote is true.
        note.Bind(Visual.IsVisibleProperty, new Binding("HasCapabilityNote"));
        // This id is fixed, so every row's note carries the same automation id.
        AutomationProperties.SetAutomationId(note, "ScopeDeviceCapabilityNote");
        BindResource(note, TextBlock.ForegroundProperty, "Fg3Brush");
        info.Children.Add(note);

        var toggle = new CheckBox
        {
            VerticalAlignment = VerticalAlignment.Center,
            MinWidth = 0,
            Padding = new Thickness(0),
        };
        // Column 1 is the Auto column from the grid definition.
        Grid.SetColumn(toggle, 1);
        // Always shown (ShowToggle), but merely disabled when CanToggle is false, so the tip still
        // shows.
        toggle.Bind(Visual.IsVisibleProperty, new Binding("ShowToggle"));
        toggle.Bind(InputElement.IsEnabledProperty, new Binding("CanToggle"));
        toggle.Bind(ToolTip.TipProperty, new Binding("ToggleHint"));
        // Gives each checkbox a per-device id; a DeviceId of "abc" becomes "ScopeDevice_abc".
        toggle.Bind(AutomationProperties.AutomationIdProperty, new Binding("DeviceId") { StringFormat = "ScopeDevice_{0}" });
        // Because the binding is TwoWay, a click writes the new check state back to Enabled,
        // alongside the Click handler.
        toggle.Bind(Avalonia.Controls.Primitives.ToggleButton.IsCheckedProperty, new Binding("Enabled") { Mode = BindingMode.TwoWay });
        // Puts the row's device id on Tag, so the shared handler can tell which device was
        // toggled.
        toggle.Bind(Control.TagProperty, new Binding("DeviceId"));
        toggle.Click += ScopeDeviceToggleClicked;
        grid.Children.Add(toggle);

        return row;
    }

    private static void BindResource(Control target, AvaloniaProperty property, string key)
    {
        // The observable yields the resource's current value and any later change, so a theme
        // switch restyles rows that are already built.
        target.Bind(property, target.GetResourceObservable(key));
    }

    private static void SetTranslated(AvaloniaObject target, AvaloniaProperty property, string key)
    {
        // ProvideValue runs with no service provider. It may return either a binding or a plain
        // value, so both cases are handled below.
        var value = new TrExtension(key).ProvideValue(null!);
        // A binding keeps the text live when it changes. A plain value is set once.
        if (value is IBinding binding)
            target.Bind(property, binding);
        else
            target.SetValue(property, value);
    }
}
