/*
 * Builds, in code, the controls for a list of contacts in a sharing scope: an empty vertical panel
 * and a reusable row. Each row is a bordered grid holding a round initials badge, a name with an
 * optional detail line, and a checkbox. Text, visibility and checked state come from bindings on
 * the row's DataContext. Colours come from dynamic resource keys, so they follow resource changes
 * after the row is built.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using VellaTor.Launcher.Cross.ViewModels;

namespace VellaTor.Launcher.Cross;

public partial class MainWindow : Window, IFolderUpdatesActions, IIncomingChangeActions
{
    /// <summary>
    /// Each call returns a new StackPanel with no children.
    /// </summary>
    private static Control BuildScopeContactList()
    {
        var panel = new StackPanel();
        // Template priority ranks below a local value, so spacing set directly on the panel later
        // replaces this 8.
        panel.SetValue(StackPanel.SpacingProperty, 8d, BindingPriority.Template);
        return panel;
    }

    /// <summary>
    /// Bindings resolve against the row's DataContext, which must expose Initial, DisplayName,
    /// Detail, HasDetail, ContactUserId, CanToggle and IsChecked.
    /// </summary>
    private static Control BuildScopeContactRow()
    {
        // Thickness order is left, top, right, bottom, so the right inset is 14 and the left is
        // 12. MinHeight lets a row grow but never drop below 56.
        var row = new Border
        {
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(10),
            MinHeight = 56,
            Padding = new Thickness(12, 9, 14, 9)
        };
        // The brush is looked up by key through the resource tree and re-applied whenever that
        // resource changes.
        row.Bind(Border.BackgroundProperty, new DynamicResourceExtension("Ink2Brush"));
        row.Bind(Border.BorderBrushProperty, new DynamicResourceExtension("LineBrush"));

        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"),
            ColumnSpacing = 10
        };
        row.Child = grid;

        var badge = new Border
        {
            Width = 30,
            Height = 30,
            CornerRadius = new CornerRadius(15),
            VerticalAlignment = VerticalAlignment.Center
        };
        badge.Bind(Border.BackgroundProperty, new DynamicResourceExtension("Ink4Brush"));
        grid.Children.Add(badge);

        var initials = new TextBlock
        {
            FontSize = 12,
            FontWeight = FontWeight.SemiBold,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };
        initials.Bind(TextBlock.TextProperty, new Binding("Initial"));
        initials.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("Fg1Brush"));
        badge.Child = initials;

        var texts = new StackPanel
        {
            VerticalAlignment = VerticalAlignment.Center,
            Spacing = 2
        };
        Grid.SetColumn(texts, 1);
        grid.Children.Add(texts);

        var name = new TextBlock
        {
            FontSize = 13,
            FontWeight = FontWeight.Medium,
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        name.Bind(TextBlock.TextProperty, new Binding("DisplayName"));
        name.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("Fg0Brush"));
        texts.Children.Add(name);

        var detail = new TextBlock
        {
            FontSize = 11,
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        detail.Bind(TextBlock.TextProperty, new Binding("Detail"));
        // When HasDetail is false the line is hidden and takes no space in the StackPanel.
        detail.Bind(Visual.IsVisibleProperty, new Binding("HasDetail"));
        detail.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("Fg3Brush"));
        texts.Children.Add(detail);

        var selected = new CheckBox
        {
            VerticalAlignment = VerticalAlignment.Center,
            MinWidth = 0,
            Padding = new Thickness(0)
        };
        Grid.SetColumn(selected, 2);
        // The automation id is built from the ContactUserId, so id 42 gives "ScopeShareContact_42"
        // and each row's checkbox can be found on its own.
        selected.Bind(AutomationProperties.AutomationIdProperty, new Binding("ContactUserId") { StringFormat = "ScopeShareContact_{0}" });
        // When CanToggle is false the box is disabled but still shows the bound IsChecked value.
        selected.Bind(InputElement.IsEnabledProperty, new Binding("CanToggle"));
        // TwoWay writes a click back to IsChecked on the bound contact.
        selected.Bind(CheckBox.IsCheckedProperty, new Binding("IsChecked") { Mode = BindingMode.TwoWay });
        grid.Children.Add(selected);

        return row;
    }
}
