/*
 * Builds one row of the contact book's invitation list in code. The row has an icon, texts bound
 * to the row's data context (DisplayName, Detail, SeatRefused, Id, CanRespond), and Decline and
 * Accept buttons that call DeclineInvitationClicked and AcceptInvitationClicked. Fixed texts go
 * through SetTranslated, which runs the TrExtension markup extension outside XAML. It does this by
 * handing the extension TranslationTarget, a small service provider that reports the target object
 * and property.
 */
using System;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Threading;
using VellaTor.Launcher.Cross.Localization;
using VellaTor.Launcher.Cross.ViewModels;

namespace VellaTor.Launcher.Cross.Controls;

public partial class ContactBookView : UserControl
{
    /// <summary>
    /// Every binding here uses a relative path with no source, so the returned Border shows data
    /// only once it receives or inherits a DataContext.
    /// </summary>
    private Control BuildInvitationRow()
    {
        var row = new Border();
        row.Classes.Add("plainRow");

        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"),
            ColumnSpacing = 14
        };
        row.Child = grid;

        var iconBox = new Border { VerticalAlignment = VerticalAlignment.Center };
        iconBox.Classes.Add("rowIcon");
        iconBox.Classes.Add("in");
        var icon = new StrokeIcon
        {
            Width = 18,
            Height = 18,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };
        // FindResource resolves the icon geometry once, at build time. Unlike the brushes below,
        // it will not follow later resource changes.
        icon.SetValue(StrokeIcon.DataProperty, this.FindResource("IconFolder"));
        iconBox.Child = icon;
        grid.Children.Add(iconBox);

        var texts = new StackPanel
        {
            Spacing = 3,
            MinWidth = 0,
            VerticalAlignment = VerticalAlignment.Center
        };
        // Column 1 is the star column, so the texts get the width left over after the icon and the
        // buttons, and long text wraps.
        Grid.SetColumn(texts, 1);
        grid.Children.Add(texts);

        var name = new TextBlock();
        name.Bind(TextBlock.TextProperty, new Binding("DisplayName"));
        name.Classes.Add("rowName");
        texts.Children.Add(name);

        var detail = new TextBlock { FontSize = 13, TextWrapping = TextWrapping.Wrap };
        detail.Bind(TextBlock.TextProperty, new Binding("Detail"));
        // GetResourceObservable keeps the foreground tracking the Fg2Brush resource, so a resource
        // swap recolours existing rows.
        detail.Bind(TextBlock.ForegroundProperty, detail.GetResourceObservable("Fg2Brush"));
        texts.Children.Add(detail);

        var body = new TextBlock { FontSize = 13, TextWrapping = TextWrapping.Wrap };
        SetTranslated(body, TextBlock.TextProperty, "Contacts_Invitations_Body");
        body.Bind(TextBlock.ForegroundProperty, body.GetResourceObservable("Fg2Brush"));
        texts.Children.Add(body);

        var seatRefused = new TextBlock { FontSize = 13, TextWrapping = TextWrapping.Wrap };
        SetTranslated(seatRefused, TextBlock.TextProperty, "Contacts_Invitations_SeatRefused");
        seatRefused.Bind(TextBlock.ForegroundProperty, seatRefused.GetResourceObservable("WaitingBrush"));
        // The refusal note is shown only while the item's SeatRefused is true.
        seatRefused.Bind(Visual.IsVisibleProperty, new Binding("SeatRefused"));
        // With an Id of 42, this gives "InvitationSeatRefused_42", so every row's elements get
        // distinct automation ids.
        seatRefused.Bind(AutomationProperties.AutomationIdProperty, new Binding("Id") { StringFormat = "InvitationSeatRefused_{0}" });
        texts.Children.Add(seatRefused);

        var actions = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 7,
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(actions, 2);
        grid.Children.Add(actions);

        var decline = new Button();
        decline.Classes.Add("ghost");
        decline.Classes.Add("sm");
        SetTranslated(decline, ContentControl.ContentProperty, "Contacts_Invitations_Decline");
        decline.Bind(AutomationProperties.AutomationIdProperty, new Binding("Id") { StringFormat = "DeclineInvitation_{0}" });
        // Both buttons bind to the same CanRespond, so they are enabled or disabled together.
        decline.Bind(InputElement.IsEnabledProperty, new Binding("CanRespond"));
        decline.Click += DeclineInvitationClicked;
        actions.Children.Add(decline);

        var accept = new Button();
        accept.Classes.Add("primary");
        accept.Classes.Add("sm");
        SetTranslated(accept, ContentControl.ContentProperty, "Contacts_Invitations_Accept");
        accept.Bind(AutomationProperties.AutomationIdProperty, new Binding("Id") { StringFormat = "AcceptInvitation_{0}" });
        accept.Bind(InputElement.IsEnabledProperty, new Binding("CanRespond"));
        accept.Click += AcceptInvitationClicked;
        actions.Children.Add(accept);

        return row;
    }

    private static void SetTranslated(AvaloniaObject target, AvaloniaProperty property, string key)
    {
        // ProvideValue may return either an IBinding, which is bound so the text can update later,
        // or a ready value, which is set directly.
        var value = new TrExtension(key).ProvideValue(new TranslationTarget(target, property));
        if (value is IBinding binding)
            target.Bind(property, binding);
        else
            target.SetValue(property, value);
    }

    private sealed class TranslationTarget : IServiceProvider, IProvideValueTarget
    {
        public TranslationTarget(object targetObject, object targetProperty)
        {
            TargetObject = targetObject;
            TargetProperty = targetProperty;
        }

        public object TargetObject { get; }

        public object TargetProperty { get; }

        /// <summary>
        /// Answers only for types this object is an instance of, such as IProvideValueTarget or
        /// IServiceProvider. Any other request gets null, so the extension can only learn its
        /// target object and property.
        /// </summary>
        public object? GetService(Type serviceType) => serviceType.IsInstanceOfType(this) ? this : null;
    }
}
