using System;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.VisualTree;
using VellaTor.Launcher.Cross.Localization;
using VellaTor.Launcher.Cross.ViewModels;

namespace VellaTor.Launcher.Cross.Controls;

// Row templates of the page. They are built without the view at hand, so each handler is
// resolved on the view that holds the row when it fires.
public partial class TransfersView
{
    private static IDataTemplate BuildContactOfferTemplate(IServiceProvider serviceProvider) =>
        TransferItemTemplates.CreateContactOfferTemplate();

    /// <summary>The label a rowAction button shows for its string content: one line, trimmed.</summary>
    private static Control BuildRowActionLabel(IServiceProvider serviceProvider)
    {
        var label = new TextBlock { TextTrimming = TextTrimming.CharacterEllipsis, VerticalAlignment = VerticalAlignment.Center };
        label.Bind(TextBlock.TextProperty, new Binding());
        return label;
    }

    private static Control BuildTransferRow(IServiceProvider serviceProvider)
    {
        var row = new Border { Padding = new Thickness(14, 10), Classes = { "transferRow" } };
        row.Bind(Border.BorderBrushProperty, new DynamicResourceExtension("LineBrush"));
        row.BorderThickness = new Thickness(0, 0, 0, 1);
        row.Tapped += (s, e) => Owner(s)?.TransferRowTapped(s, e);
        var stack = new StackPanel { Spacing = 8 };
        row.Child = stack;

        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"), ColumnSpacing = 12 };
        stack.Children.Add(grid);
        var badge = new Border { VerticalAlignment = VerticalAlignment.Center, Classes = { "typeBadge" } };
        BindClass(badge, "file", "IsFile");
        BindClass(badge, "clip", "IsClipboard");
        BindClass(badge, "link", "IsLink");
        badge.Child = Text("TypeBadgeText");
        grid.Children.Add(badge);

        var main = new StackPanel { Spacing = 2, VerticalAlignment = VerticalAlignment.Center };
        Grid.SetColumn(main, 1);
        var name = Text("Title", "rowName");
        BindClass(name, "unread", "IsUnread");
        main.Children.Add(name);
        main.Children.Add(Text("RowSubText", "rowSub"));
        grid.Children.Add(main);

        var status = new StackPanel { Spacing = 2, HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Center };
        Grid.SetColumn(status, 2);
        var pill = new Border { HorizontalAlignment = HorizontalAlignment.Right, Classes = { "statusPill" } };
        foreach (var (cls, path) in new[] { ("positive", "StatusIsPositive"), ("waiting", "StatusIsWaiting"), ("attention", "StatusIsAttention"),
                     ("danger", "StatusIsDanger"), ("closed", "StatusIsClosed"), ("neutral", "StatusIsNeutral") })
            BindClass(pill, cls, path);
        pill.Child = Text("RowStatusText", "stx");
        status.Children.Add(pill);
        var when = Text("RowWhenText", "caption");
        when.HorizontalAlignment = HorizontalAlignment.Right;
        status.Children.Add(when);
        grid.Children.Add(status);

        var actions = new WrapPanel { ItemSpacing = 6, LineSpacing = 6, Classes = { "rowActions" } };
        stack.Children.Add(actions);
        actions.Children.Add(RowAction("Transfers_Action_Open", "CanOpen", "OpenFile", (v, s, e) => v.OpenFileClicked(s, e)));
        actions.Children.Add(RowAction("Transfers_Action_Reveal", "CanReveal", "RevealFile", (v, s, e) => v.RevealFileClicked(s, e)));
        actions.Children.Add(RowAction("Transfers_Action_OpenFolder", "CanOpenBatchFolder", "OpenBatchFolder", (v, s, e) => v.OpenBatchFolder_Click(s, e)));
        actions.Children.Add(RowAction("Transfers_Action_CopyLink", "ShowCopyLink", "CopyLink", (v, s, e) => v.CopyLinkClicked(s, e)));
        actions.Children.Add(RowAction("Transfers_Action_Revoke", "ShowDirectRevoke", "RevokeLink", (v, s, e) => v.RevokeLinkClicked(s, e)));
        var copyAgain = RowAction(null, "CanCopyAgain", "CopyClipboardAgain", (v, s, e) => v.CopyClipboardAgainClicked(s, e));
        copyAgain.Bind(ContentControl.ContentProperty, new Binding("CopyActionText"));
        actions.Children.Add(copyAgain);
        actions.Children.Add(RowAction("Transfers_Action_Delete", "CanDeleteClipboard", "DeleteClipboard", (v, s, e) => v.DeleteClipboardClicked(s, e)));
        actions.Children.Add(RowAction("Transfers_Action_Withdraw", "CanWithdraw", "WithdrawTransfer", (v, s, e) => v.WithdrawTransferClicked(s, e)));
        actions.Children.Add(RowAction("Transfers_Action_Accept", "CanAcceptContactBatch", "AcceptContactBatch", (v, s, e) => v.AcceptContactBatchClicked(s, e)));
        actions.Children.Add(RowAction("Transfers_Action_Decline", "CanDeclineContactBatch", "DeclineContactBatch", (v, s, e) => v.DeclineContactBatchClicked(s, e)));
        actions.Children.Add(RowAction("Transfers_Action_Resume", "CanResumeBatch", "ResumeBatch", (v, s, e) => v.ResumeBatchClicked(s, e)));
        actions.Children.Add(RowAction("Transfers_Action_Stop", "CanStopBatch", "StopBatch", (v, s, e) => v.StopBatchClicked(s, e)));
        actions.Children.Add(RowAction("Transfers_Action_ReviewSecurity", "CanReviewBatchSecurity", "ReviewBatchSecurity", (v, s, e) => v.ReviewBatchSecurityClicked(s, e)));
        actions.Children.Add(RowAction("Transfers_Action_Recall", "CanRecallBatch", "RecallBatch", (v, s, e) => v.RecallBatchClicked(s, e)));
        actions.Children.Add(RowAction("Send_BatchSendAsNew", "CanSendBatchAsNew", "SendBatchAsNew", (v, s, e) => v.SendBatchAsNewClicked(s, e)));
        actions.Children.Add(RowAction("Transfers_Action_RetryAcknowledgement", "CanRetryContactClipboardAcknowledgement", "RetryAcknowledgement",
            (v, s, e) => v.RetryContactClipboardAcknowledgementClicked(s, e)));

        var more = RowAction("Contacts_Row_MoreActions", "ShowMoreActions", "TransferMore", (v, s, e) => v.TransferMoreClicked(s, e));
        var menu = new Avalonia.Controls.MenuFlyout();
        var revoke = new MenuItem();
        Translate(revoke, MenuItem.HeaderProperty, "Transfers_Action_Revoke");
        revoke.Bind(Visual.IsVisibleProperty, new Binding("ShowMenuRevoke"));
        revoke.Click += (s, e) => { if (Owner(more) is { } v) { v.RevokeLinkClicked(more, e); TransferDetailsMoreClicked(s, e); } };
        menu.Items.Add(revoke);
        menu.Opened += TransferOverflowOpened;
        more.Flyout = menu;
        actions.Children.Add(more);

        var details = new Border { Padding = new Thickness(12, 10), CornerRadius = new CornerRadius(8), Classes = { "transferDetails" } };
        details.Bind(Border.BackgroundProperty, new DynamicResourceExtension("Ink3Brush"));
        details.Bind(Visual.IsVisibleProperty, new Binding("IsDetailsExpanded"));
        var detailStack = new StackPanel { Spacing = 6 };
        details.Child = detailStack;
        var detailText = Text("DetailsText", "detailValue");
        detailText.TextWrapping = TextWrapping.Wrap;
        detailStack.Children.Add(detailText);
        var note = Text("NoteText", "detailValue");
        note.TextWrapping = TextWrapping.Wrap;
        note.TextTrimming = TextTrimming.WordEllipsis;
        note.Bind(TextBlock.MaxLinesProperty, new Binding("NoteMaxLines"));
        note.Bind(Visual.IsVisibleProperty, new Binding("HasNote"));
        note.SizeChanged += (s, e) => Owner(s)?.TransferNoteSizeChanged(s, e);
        detailStack.Children.Add(note);
        var noteToggle = RowAction(null, "HasNoteToggle", "ToggleTransferNote", (v, s, e) => v.ToggleTransferNoteClicked(s, e));
        noteToggle.Bind(ContentControl.ContentProperty, new Binding("NoteToggleText"));
        detailStack.Children.Add(noteToggle);
        var nothing = Text("NoDetailsText", "caption");
        nothing.Bind(Visual.IsVisibleProperty, new Binding("ShowNoDetailsNote"));
        detailStack.Children.Add(nothing);
        stack.Children.Add(details);
        return row;
    }

    private static partial class TransferItemTemplates
    {
        /// <summary>One waiting or processed offer: title, sender line, status and the decision buttons (Tag = offer id).</summary>
        public static Control BuildContactOfferContent()
        {
            var row = new Border { Padding = new Thickness(14, 10), BorderThickness = new Thickness(0, 0, 0, 1), Classes = { "offerRow" } };
            row.Bind(Border.BorderBrushProperty, new DynamicResourceExtension("LineBrush"));
            var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto"), ColumnSpacing = 12 };
            row.Child = grid;

            var main = new StackPanel { Spacing = 2 };
            main.Children.Add(Text("Title", "rowName"));
            main.Children.Add(Text("RowSubText", "rowSub"));
            var email = Text("SenderEmailLine", "rowSub");
            email.Bind(Visual.IsVisibleProperty, new Binding("HasSenderEmailLine"));
            main.Children.Add(email);
            var expiry = Text("ExpiresText", "caption");
            expiry.Bind(Visual.IsVisibleProperty, new Binding("ShowDecisionExpiry"));
            main.Children.Add(expiry);
            var status = Text("StatusText", "caption");
            status.Bind(Visual.IsVisibleProperty, new Binding("HasStatus"));
            main.Children.Add(status);
            grid.Children.Add(main);

            var actions = new WrapPanel { ItemSpacing = 6, LineSpacing = 6, VerticalAlignment = VerticalAlignment.Center, Classes = { "rowActions" } };
            Grid.SetColumn(actions, 1);
            var accept = OfferAction(null, "ShowAcceptAction", "Id", "AcceptOffer", (v, s, e) => v.AcceptOfferClicked(s, e));
            accept.Bind(ContentControl.ContentProperty, new Binding("AcceptActionText"));
            accept.Classes.Add("primary");
            actions.Children.Add(accept);
            actions.Children.Add(OfferAction("Transfers_Action_Decline", "CanDecline", "Id", "DeclineOffer", (v, s, e) => v.DeclineOfferClicked(s, e)));
            actions.Children.Add(OfferAction("Transfers_Action_ReviewSecurity", "ShowSecurityReview", "Id", "OfferSecurityReview", (v, s, e) => v.OfferSecurityReviewClicked(s, e)));
            actions.Children.Add(OfferAction("Transfers_Action_Archive", "CanArchive", "Id", "ArchiveOffer", (v, s, e) => v.ArchiveOfferClicked(s, e)));
            actions.Children.Add(OfferAction("Transfers_Action_BlockSender", "CanBlockSender", "SenderUserId", "BlockOfferSender", (v, s, e) => v.BlockOfferSenderClicked(s, e)));
            grid.Children.Add(actions);
            return row;
        }

        private static Button OfferAction(string? textKey, string visibleWhen, string tagPath, string automationPrefix, Action<TransfersView, object?, RoutedEventArgs> handler)
        {
            var button = RowAction(textKey, visibleWhen, automationPrefix, handler);
            button.Bind(Control.TagProperty, new Binding(tagPath));
            button.Bind(InputElement.IsEnabledProperty, new Binding("IsActionEnabled"));
            return button;
        }
    }

    private static TransfersView? Owner(object? source) => (source as Visual)?.FindAncestorOfType<TransfersView>();

    private static Button RowAction(string? textKey, string visibleWhen, string automationPrefix, Action<TransfersView, object?, RoutedEventArgs> handler)
    {
        var button = new Button { Classes = { "rowAction" } };
        if (textKey is not null) Translate(button, ContentControl.ContentProperty, textKey);
        button.Bind(Visual.IsVisibleProperty, new Binding(visibleWhen));
        button.Bind(AutomationProperties.AutomationIdProperty, new Binding("Id") { StringFormat = automationPrefix + "_{0}" });
        button.Click += (s, e) => { if (Owner(s) is { } view) handler(view, s, e); };
        return button;
    }

    private static TextBlock Text(string path, params string[] classes)
    {
        var text = new TextBlock { VerticalAlignment = VerticalAlignment.Center };
        text.Bind(TextBlock.TextProperty, new Binding(path));
        text.Classes.AddRange(classes);
        return text;
    }

    private static void BindClass(StyledElement target, string cls, string path) => target.BindClass(cls, new Binding(path), null!);

    private static void Translate(AvaloniaObject target, AvaloniaProperty property, string key)
    {
        if (new TrExtension(key).ProvideValue(null!) is IBinding binding) target.Bind(property, binding);
    }
}
