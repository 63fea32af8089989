/*
 * Builds the row used for each sent invitation in the contact book view in code rather than XAML.
 * It also supplies two factories for item panels. Each row's text, visibility and automation ids
 * bind to its inherited DataContext: InviteeName, Summary, SeatRefusedText, IsSeatRefused and
 * InvitationId. Brushes come from resources, and the row's look comes from its style classes. The
 * row's Access button routes clicks back to SentInvitationAccessClicked, which opens the folder
 * picker for that invitation.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Threading;
using VellaTor.Launcher.Cross.Localization;
using VellaTor.Launcher.Cross.Services;

namespace VellaTor.Launcher.Cross.Controls
{
    public partial class ContactBookView
    {
        /// <summary>
        /// Attached to the Access button of every row built below. It passes the row's invitation
        /// id and invitee name to ShowFolderPicker in claimed-folders mode.
        /// </summary>
        private void SentInvitationAccessClicked(object? sender, RoutedEventArgs e)
        {
            // Clicks from anything other than a button whose DataContext is a PelverelSeatRecord
            // are ignored. The button inherits the record from the row.
            if ((sender is Button b) && (b.DataContext is PelverelSeatRecord invitation))
                ShowFolderPicker(TbPathClaimMode.UseClaimedFolders, invitation.InvitationId, invitation.InviteeName);
        }

        // Row shown for each sent invitation: icon, name and details, waiting status, access button.
        private Control BuildSentInvitationRow()
        {
            var row = new Border();
            row.Classes.Add("plainRow");

            // Column 0 holds the icon and column 1, the star column, gives the details all
            // leftover width. Column 2 holds the status at a fixed 150, and column 3 the button.
            // The icon host needs no SetColumn because Grid places children in column 0 by
            // default.
            var grid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto,Auto"),
                ColumnSpacing = 14
            };
            row.Child = grid;

            var iconHost = new Border { VerticalAlignment = VerticalAlignment.Center };
            iconHost.Classes.Add("rowIcon");
            var icon = new StrokeIcon();
            // The icon geometry is looked up once, when the row is built. The brushes below use
            // GetResourceObservable instead, so they follow later resource changes such as a theme
            // switch.
            icon.SetValue(StrokeIcon.DataProperty, this.FindResource("IconFolder"));
            icon.Width = 18;
            icon.Height = 18;
            icon.HorizontalAlignment = HorizontalAlignment.Center;
            icon.VerticalAlignment = VerticalAlignment.Center;
            iconHost.Child = icon;
            grid.Children.Add(iconHost);

            var details = new StackPanel
            {
                Spacing = 3,
                MinWidth = 0,
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(details, 1);
            grid.Children.Add(details);

            var name = new TextBlock();
            name.Bind(TextBlock.TextProperty, new Binding("InviteeName"));
            name.Classes.Add("rowName");
            details.Children.Add(name);

            var summary = new TextBlock
            {
                TextWrapping = TextWrapping.Wrap,
                FontSize = 13
            };
            summary.Bind(TextBlock.TextProperty, new Binding("Summary"));
            summary.Bind(TextBlock.ForegroundProperty, summary.GetResourceObservable("Fg2Brush"));
            // StringFormat puts the invitation id into each automation id, so an id of 42 gives
            // "SentInvitationSummary_42". This keeps every row's parts distinct for UI automation.
            summary.Bind(AutomationProperties.AutomationIdProperty, new Binding("InvitationId") { StringFormat = "SentInvitationSummary_{0}" });
            details.Children.Add(summary);

            var refused = new TextBlock
            {
                TextWrapping = TextWrapping.Wrap,
                FontSize = 13
            };
            refused.Bind(TextBlock.TextProperty, new Binding("SeatRefusedText"));
            refused.Bind(TextBlock.ForegroundProperty, refused.GetResourceObservable("WaitingBrush"));
            // The refusal line shows only while IsSeatRefused is true. It shares WaitingBrush with
            // the waiting status text.
            refused.Bind(Visual.IsVisibleProperty, new Binding("IsSeatRefused"));
            refused.Bind(AutomationProperties.AutomationIdProperty, new Binding("InvitationId") { StringFormat = "SentInvitationSeatRefused_{0}" });
            details.Children.Add(refused);

            var status = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 7,
                Width = 150,
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(status, 2);
            grid.Children.Add(status);

            var dot = new Ellipse();
            dot.Classes.Add("statusDot");
            // The "waiting" class is set once here and never bound, so every row built by this
            // method shows the waiting dot.
            dot.Classes.Add("waiting");
            status.Children.Add(dot);

            var waiting = new TextBlock();
            SetTranslated(waiting, TextBlock.TextProperty, "Contacts_SentInvitations_Waiting");
            waiting.FontSize = 13;
            waiting.Bind(TextBlock.ForegroundProperty, waiting.GetResourceObservable("WaitingBrush"));
            waiting.VerticalAlignment = VerticalAlignment.Center;
            status.Children.Add(waiting);

            var access = new Button();
            Grid.SetColumn(access, 3);
            access.Classes.Add("ghost");
            access.Classes.Add("sm");
            SetTranslated(access, ContentControl.ContentProperty, "Folders_Action_Access");
            access.VerticalAlignment = VerticalAlignment.Center;
            access.Bind(AutomationProperties.AutomationIdProperty, new Binding("InvitationId") { StringFormat = "ManageSentInvitations_{0}" });
            // The sender seen by the handler is this button. It carries the row's DataContext by
            // inheritance, which is what the type check in SentInvitationAccessClicked relies on.
            access.AddHandler(Button.ClickEvent, SentInvitationAccessClicked, RoutingStrategies.Direct | RoutingStrategies.Bubble);
            grid.Children.Add(access);

            return row;
        }

        /// <summary>
        /// Returns a plain vertical stack. The wrap variant below lays items out left to right and
        /// wraps them.
        /// </summary>
        private static Panel BuildStackItemsPanel()
        {
            return new StackPanel();
        }

        private static Panel BuildWrapItemsPanel()
        {
            var panel = new WrapPanel();
            // Template priority ranks above ordinary style setters, so styles cannot change the
            // orientation, but a local value set on the panel still overrides it.
            panel.SetValue(WrapPanel.OrientationProperty, Orientation.Horizontal, BindingPriority.Template);
            return panel;
        }
    }
}
