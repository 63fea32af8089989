/*
 * Handles the click that opens a received batch's folder and builds the Avalonia controls that
 * display transfer items, detail rows and contact offers. The click handler validates the item,
 * awaits an asynchronous proof check, then rechecks that the item and its proof are unchanged
 * before opening the folder. It raises FileNoLongerAvailable on any failure. Each builder's
 * bindings resolve against the item set as DataContext, so that object must expose the bound
 * properties such as Title, Label or Value.
 */
using System.Linq;
using System.Threading;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Media;
using VellaTor.Launcher.Cross.Services;
using VellaTor.Launcher.Cross.ViewModels;

namespace VellaTor.Launcher.Cross.Controls;

public partial class TransfersView : UserControl
{
    private async void OpenBatchFolder_Click(object? sender, RoutedEventArgs e)
    {
        var vm = (sender as Button)?.DataContext as TransferViewModel;
        // When the sender carries no view model, the event reports Received because vm may be null
        // here.
        if (vm is null || !vm.CanOpenBatchFolder || vm.BatchFolderProof is not { } batchFolderProof)
        {
            FileNoLongerAvailable?.Invoke(this, TransferDirection.Received);
            return;
        }

        var matches = await ReceivedTransferMaterialization.MatchesPublishedBatchFolderAsync(batchFolderProof, CancellationToken.None);
        // During the await the item may have left _allTransfers or had its proof replaced; the
        // check result is then stale, so it returns without opening or reporting anything.
        if (_allTransfers?.Contains(vm) != true || !ReferenceEquals(vm.BatchFolderProof, batchFolderProof))
            return;

        // Permission is read again because it may have changed during the await; a failed match,
        // lost permission or failed open all report with the item's own direction.
        if (!matches || !vm.CanOpenBatchFolder || !FolderOpener.TryOpen(batchFolderProof.FolderPath))
            FileNoLongerAvailable?.Invoke(this, vm.Direction);
    }

    private static partial class TransferItemTemplates
    {
        public static IDataTemplate CreateContactOfferTemplate()
        {
            // Both template arguments are ignored; fresh content is built for each realized item
            // and gets its data through the DataContext.
            return new FuncDataTemplate<ContactOfferViewModel>((_, _) => BuildContactOfferContent());
        }

        public static Control BuildTextItem()
        {
            var text = new TextBlock();
            // A path-less binding targets the DataContext itself, so the item is shown directly as
            // the text.
            text.Bind(TextBlock.TextProperty, new Binding());
            text.TextWrapping = TextWrapping.Wrap;
            return text;
        }

        public static Control BuildDetailRow()
        {
            // The label column sizes to its text, and the value takes the remaining width.
            var grid = new Grid
            {
                ColumnDefinitions =
                {
                    new ColumnDefinition(new GridLength(0, GridUnitType.Auto)),
                    new ColumnDefinition(new GridLength(1, GridUnitType.Star)),
                },
                ColumnSpacing = 12,
                Margin = new Thickness(0, 0, 0, 5),
            };

            var label = new TextBlock();
            grid.Children.Add(label);
            label.Bind(TextBlock.TextProperty, new Binding("Label"));
            label.Classes.Add("detailLabel");

            var value = new TextBlock();
            grid.Children.Add(value);
            Grid.SetColumn(value, 1);
            value.Bind(TextBlock.TextProperty, new Binding("Value"));
            value.Classes.Add("detailValue");
            // The negated binding makes exactly one of the plain and selectable value controls
            // visible for any IsSelectable value.
            value.Bind(Visual.IsVisibleProperty, new Binding("!IsSelectable"));

            var selectableValue = new TextBox();
            grid.Children.Add(selectableValue);
            Grid.SetColumn(selectableValue, 1);
            // One-way binding keeps the read-only box from writing back into Value.
            selectableValue.Bind(TextBox.TextProperty, new Binding("Value") { Mode = BindingMode.OneWay });
            selectableValue.Classes.Add("detailValueSelectable");
            selectableValue.IsReadOnly = true;
            selectableValue.Bind(Visual.IsVisibleProperty, new Binding("IsSelectable"));
            AutomationProperties.SetAutomationId(selectableValue, "TransferDetailSelectableValue");

            return grid;
        }

        public static Control BuildTransferEntry()
        {
            // The star column gives the text stack the free width, and the auto column keeps the
            // time at its natural size on the right.
            var grid = new Grid
            {
                ColumnDefinitions =
                {
                    new ColumnDefinition(new GridLength(1, GridUnitType.Star)),
                    new ColumnDefinition(new GridLength(0, GridUnitType.Auto)),
                },
                Margin = new Thickness(0, 4, 0, 4),
                ColumnSpacing = 8,
            };

            var stack = new StackPanel { Spacing = 2 };
            grid.Children.Add(stack);

            var title = new TextBlock();
            stack.Children.Add(title);
            title.Bind(TextBlock.TextProperty, new Binding("Title"));
            title.TextWrapping = TextWrapping.Wrap;

            var details = new TextBlock();
            stack.Children.Add(details);
            details.Bind(TextBlock.TextProperty, new Binding("Details"));
            details.Classes.Add("muted");
            details.TextWrapping = TextWrapping.Wrap;

            var comment = new TransferCommentView();
            stack.Children.Add(comment);
            comment.Bind(TransferCommentView.TextProperty, new Binding("Comment"));
            // The comment view stays hidden when HasComment is false, even if Comment holds text.
            comment.Bind(Visual.IsVisibleProperty, new Binding("HasComment"));

            var time = new TextBlock();
            grid.Children.Add(time);
            Grid.SetColumn(time, 1);
            time.Bind(TextBlock.TextProperty, new Binding("TimeText"));
            time.Classes.Add("muted");

            return grid;
        }
    }
}
