/*
 * Builds in code the visual tree for one selectable recipient row of the send view: a checkbox
 * holding a bordered three-column grid with a selection tick, an avatar tile with a presence dot,
 * and a stack of name, subtitle, presence and unreachable lines. Nearly every visible value is
 * bound to the row's data context, so the row follows that item's changes without being rebuilt.
 * Clicks are routed to the owning SendView, found through the root object provider.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using System;
using VellaTor.Launcher.Cross.Localization;
using VellaTor.Launcher.Cross.ViewModels;

namespace VellaTor.Launcher.Cross.Controls;

public partial class SendView : UserControl
{
    private partial class XamlClosure_11
    {
        /// <summary>
        /// Factory that takes the template's service provider and returns the finished row. The
        /// service provider must supply an IRootObjectProvider whose root is a SendView, or the
        /// casts on the next two lines throw.
        /// </summary>
        public static object Build_4(IServiceProvider serviceProvider)
        {
            var rootProvider = (IRootObjectProvider)serviceProvider.GetService(typeof(IRootObjectProvider))!;
            var sendView = (SendView)rootProvider.RootObject;

            var destinationRow = new CheckBox();
            destinationRow.Classes.Add("destinationRow");
            // With handledEventsToo false, a click that a child has already marked handled never
            // reaches TargetContactClicked.
            destinationRow.AddHandler(Button.ClickEvent, sendView.TargetContactClicked, RoutingStrategies.Direct | RoutingStrategies.Bubble, handledEventsToo: false);
            // One-way binding means the checked state is fed only from IsSelectedTarget; the row
            // reports clicks through the handler above rather than by writing back through this
            // binding.
            destinationRow.Bind(ToggleButton.IsCheckedProperty, new Binding(nameof(SendContactTargetViewModel.IsSelectedTarget)) { Mode = BindingMode.OneWay });
            // The leading "!" negates the bound boolean, so an unreachable contact's row is
            // disabled; the warning line added near the end appears in exactly the same case.
            destinationRow.Bind(InputElement.IsEnabledProperty, new Binding("!IsUnreachable"));
            destinationRow.Bind(AutomationProperties.NameProperty, new Binding("DisplayName"));
            // Gives each row a distinct automation id, e.g. contact "ab12" gives "SendToContact_ab12";
            // the other prefixes keep ids unique within a row.
            destinationRow.Bind(AutomationProperties.AutomationIdProperty, new Binding(nameof(SendContactTargetViewModel.ContactUserId)) { StringFormat = "SendToContact_{0}" });
            // Screen readers get the row's status from StatusText, separate from the visible
            // presence and subtitle lines.
            destinationRow.Bind(AutomationProperties.ItemStatusProperty, new Binding("StatusText"));

            var recipientRow = new Border();
            destinationRow.Content = recipientRow;
            recipientRow.Classes.Add("recipientRow");
            // The subtitle also appears as a tooltip over the whole row, which helps when the
            // subtitle line below is trimmed with an ellipsis.
            recipientRow.Bind(ToolTip.TipProperty, new Binding("Subtitle"));

            // Column 0 (the tick) and column 1 (the avatar) size to their content, and the details
            // take all remaining width, so long text is trimmed rather than pushing the icons
            // aside.
            var grid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("Auto,Auto,*"),
                ColumnSpacing = 10,
            };
            recipientRow.Child = grid;

            var recipientTick = new Border();
            grid.Children.Add(recipientTick);
            recipientTick.Classes.Add("recipientTick");
            // The "on" style class is present only while IsSelectedTarget is true, which lets
            // styles highlight the tick together with the checkbox state.
            recipientTick.BindClass("on", new Binding(nameof(SendContactTargetViewModel.IsSelectedTarget)), null!);

            var tickText = new TextBlock();
            recipientTick.Child = tickText;
            tickText.Bind(TextBlock.TextProperty, new Binding(nameof(SendContactTargetViewModel.SelectionGlyph)));

            // A Panel stacks its children in the same space, so the presence ellipse is drawn over
            // the avatar tile rather than beside it.
            var tilePanel = new Panel();
            grid.Children.Add(tilePanel);
            Grid.SetColumn(tilePanel, 1);
            tilePanel.VerticalAlignment = VerticalAlignment.Center;

            var recipientTile = new Border();
            tilePanel.Children.Add(recipientTile);
            recipientTile.Classes.Add("recipientTile");
            recipientTile.BindClass("online", new Binding("IsOnline"), null!);

            var personIcon = new StrokeIcon();
            recipientTile.Child = personIcon;
            // The icon geometry is looked up once while building, while the brush on the next
            // lines is a dynamic resource and follows later resource changes.
            personIcon.SetValue(StrokeIcon.DataProperty, new StaticResourceExtension("IconSendPerson").ProvideValue(serviceProvider));
            personIcon.Width = 15;
            personIcon.Height = 15;
            personIcon.Bind(TemplatedControl.ForegroundProperty, new DynamicResourceExtension("TetherBrush"));
            personIcon.HorizontalAlignment = HorizontalAlignment.Center;
            personIcon.VerticalAlignment = VerticalAlignment.Center;

            var tilePresence = new Ellipse();
            tilePanel.Children.Add(tilePresence);
            tilePresence.Classes.Add("tilePresence");
            tilePresence.BindClass("online", new Binding("IsOnline"), null!);
            // HasPresence hides both this avatar dot and the presence line below, so the two
            // indicators appear and disappear together.
            tilePresence.Bind(Visual.IsVisibleProperty, new Binding("HasPresence"));

            var details = new StackPanel();
            grid.Children.Add(details);
            Grid.SetColumn(details, 2);
            details.Spacing = 1;
            details.VerticalAlignment = VerticalAlignment.Center;

            var nameText = new TextBlock();
            details.Children.Add(nameText);
            nameText.Bind(TextBlock.TextProperty, new Binding("DisplayName"));
            nameText.FontSize = 13;
            nameText.FontWeight = FontWeight.SemiBold;
            nameText.TextTrimming = TextTrimming.CharacterEllipsis;

            var subtitleText = new TextBlock();
            details.Children.Add(subtitleText);
            subtitleText.Bind(TextBlock.TextProperty, new Binding("Subtitle"));
            subtitleText.Bind(Visual.IsVisibleProperty, new Binding("HasSubtitle"));
            subtitleText.Classes.Add("muted");
            subtitleText.FontSize = 11;
            subtitleText.TextTrimming = TextTrimming.CharacterEllipsis;

            var presencePanel = new StackPanel();
            details.Children.Add(presencePanel);
            presencePanel.Orientation = Orientation.Horizontal;
            presencePanel.Spacing = 5;
            presencePanel.Bind(Visual.IsVisibleProperty, new Binding("HasPresence"));
            presencePanel.Bind(AutomationProperties.AutomationIdProperty, new Binding(nameof(SendContactTargetViewModel.ContactUserId)) { StringFormat = "SendContactPresence_{0}" });

            var presenceDot = new Ellipse();
            presencePanel.Children.Add(presenceDot);
            presenceDot.Classes.Add("contactPresenceDot");
            presenceDot.BindClass("online", new Binding("IsOnline"), null!);
            // "online" and "stale" are toggled independently, so both classes can be set at once
            // and the styles decide how they combine.
            presenceDot.BindClass("stale", new Binding(nameof(SendContactTargetViewModel.IsStalePresence)), null!);

            var presenceText = new TextBlock();
            presencePanel.Children.Add(presenceText);
            presenceText.Bind(TextBlock.TextProperty, new Binding("PresenceText"));
            presenceText.Classes.Add("contactPresenceText");
            presenceText.BindClass("online", new Binding("IsOnline"), null!);
            presenceText.TextTrimming = TextTrimming.CharacterEllipsis;

            var unreachableText = new TextBlock();
            details.Children.Add(unreachableText);
            // The translation can come back either as a binding, which is attached so the text
            // follows its source, or as a plain value set once as a string; a null value leaves
            // the text empty.
            var unreachableLabel = new TrExtension("Send_ContactUnreachable").ProvideValue(serviceProvider);
            if (unreachableLabel is IBinding unreachableBinding)
                unreachableText.Bind(TextBlock.TextProperty, unreachableBinding);
            else
                unreachableText.Text = unreachableLabel?.ToString();
            unreachableText.Bind(Visual.IsVisibleProperty, new Binding("IsUnreachable"));
            unreachableText.Bind(AutomationProperties.AutomationIdProperty, new Binding(nameof(SendContactTargetViewModel.ContactUserId)) { StringFormat = "SendContactUnreachable_{0}" });
            unreachableText.Classes.Add("danger");
            unreachableText.FontSize = 11;
            // Unlike the trimmed lines above, this warning wraps so the whole message stays
            // readable in a narrow row.
            unreachableText.TextWrapping = TextWrapping.Wrap;

            // The checkbox is the root of the row, so its click handling and automation properties
            // cover the whole row.
            return destinationRow;
        }
    }
}
