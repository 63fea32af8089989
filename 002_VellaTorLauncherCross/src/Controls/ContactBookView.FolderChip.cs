/*
 * Builds one folder chip: a button whose style classes, tooltip, automation id and label text bind
 * by name to properties of the data context it inherits. Clicks are routed to FolderChipClicked.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Media;

namespace VellaTor.Launcher.Cross.Controls;

public partial class ContactBookView : UserControl
{
    private Control BuildFolderChip()
    {
        var chip = new Button
        {
            Margin = new Thickness(0, 0, 6, 5),
            MaxWidth = 240
        };
        chip.Classes.Add("accessChip");
        chip.BindClass("pending", new Binding("IsPending"), null!);
        chip.BindClass("incommon", new Binding("IsInCommon"), null!);
        chip.Bind(ToolTip.TipProperty, new Binding("ToolTip"));
        chip.Bind(AutomationProperties.AutomationIdProperty, new Binding("AutomationId"));
        // Direct and Bubble routing are both listed, and handledEventsToo is false, so a click
        // that is already marked handled never reaches FolderChipClicked.
        chip.AddHandler(Button.ClickEvent, FolderChipClicked, RoutingStrategies.Direct | RoutingStrategies.Bubble, false);

        // Character ellipsis keeps a long Name inside the chip's 240 MaxWidth.
        var label = new TextBlock
        {
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        label.Bind(TextBlock.TextProperty, new Binding("Name"));
        chip.Content = label;

        return chip;
    }
}
