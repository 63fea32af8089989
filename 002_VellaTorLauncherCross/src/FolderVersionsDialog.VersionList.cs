/*
 * Supplies two pieces of the files-and-versions dialog: a wrapper that runs a row action and turns
 * unexpected failures into telemetry plus a row error, and factories that build the version list's
 * header, items panel and row layout in code. The built controls bind by property name against
 * whatever data context they receive, so renaming a view-model property silently empties the
 * matching text.
 */
using System;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using VellaTor.Core.Diagnostics;
using VellaTor.Core.Localization;

namespace VellaTor.Launcher.Cross;

public partial class FolderVersionsDialog : Window
{
    /// <summary>
    /// Runs one row action. A cancellation raised while the window is closing is expected
    /// and swallowed; any other failure is reported and shown as an error on the row.
    /// </summary>
    private static async Task RunRowActionAsync(Func<Task> work, Func<bool> closing, string action,
                                                FolderVersions.VersionRowViewModel? row)
    {
        // The when filter calls closing() only after a cancellation is caught; if it returns
        // false, that cancellation falls through to the general catch and is reported like any
        // other failure.
        try
        {
            await work();
        }
        catch (OperationCanceledException) when (closing())
        {
        }
        catch (Exception ex)
        {
            Telemetry.CaptureError("Files & versions: " + action + " failed unexpectedly", ex);
            // A null row still gets the telemetry report but shows nothing in the list.
            row?.SetStatus(() => Loc.T("FolderVersions_Error_Unexpected"), true);
        }
    }

    /// <summary>Templates of the versions list, built in code.</summary>
    private static class VersionListTemplates
    {
        public static TextBlock BuildHeaderLabel()
        {
            var label = new TextBlock();
            // FilesHeaderText is resolved against the label's inherited data context, not a row
            // item.
            label.Bind(TextBlock.TextProperty, new Binding("FilesHeaderText"));
            return label;
        }

        /// <summary>
        /// Virtualizing means only rows in view are realized, each built through BuildVersionRow.
        /// </summary>
        public static VirtualizingStackPanel BuildItemsPanel() => new VirtualizingStackPanel();

        public static Grid BuildVersionRow()
        {
            // The star column takes all width left after the two Auto columns, so a long path is
            // trimmed with an ellipsis while status and time keep their natural width.
            var grid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("*,Auto,Auto"),
                ColumnSpacing = 6,
            };

            var texts = new StackPanel { Spacing = 1 };
            grid.Children.Add(texts);

            var pathText = new TextBlock { TextTrimming = TextTrimming.CharacterEllipsis };
            pathText.Bind(TextBlock.TextProperty, new Binding("DisplayRelPath"));
            texts.Children.Add(pathText);

            var subText = new TextBlock
            {
                Classes = { "caption" },
                TextTrimming = TextTrimming.CharacterEllipsis,
            };
            subText.Bind(TextBlock.TextProperty, new Binding("Sub"));
            // When HasSub is false the caption is hidden, leaving a single-line row.
            subText.Bind(Visual.IsVisibleProperty, new Binding("HasSub"));
            texts.Children.Add(subText);

            var statusText = new TextBlock
            {
                Classes = { "danger" },
                FontSize = 11,
                VerticalAlignment = VerticalAlignment.Center,
            };
            Grid.SetColumn(statusText, 1);
            statusText.Bind(TextBlock.TextProperty, new Binding("StatusText"));
            statusText.Bind(Visual.IsVisibleProperty, new Binding("HasStatusText"));
            grid.Children.Add(statusText);

            var whenText = new TextBlock
            {
                Classes = { "caption" },
                VerticalAlignment = VerticalAlignment.Center,
            };
            // Without SetColumn a child stays in column 0 and would overlap the path text.
            Grid.SetColumn(whenText, 2);
            whenText.Bind(TextBlock.TextProperty, new Binding("When"));
            whenText.Bind(Visual.IsVisibleProperty, new Binding("HasWhen"));
            grid.Children.Add(whenText);

            return grid;
        }
    }
}
