/*
 * Lays out folder tiles in rows of one or two equal-width cells, switching at a configurable width
 * threshold. Measure and arrange each recompute Columns from the width they get, then group
 * consecutive children in index order into rows whose height is the tallest child in that row;
 * arrange reuses the DesiredSize values left by measure.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using System;
using System.Linq;
using Avalonia.Media;

namespace VellaTor.Launcher.Cross.Controls;

/// <summary>
/// A fixed, deterministic panel for folder browsing. It measures every child
/// at the single-column width, arranges exactly two columns while the
/// available width reaches <see cref="TwoColumnMinWidth"/>, and otherwise
/// arranges one column.
/// </summary>
public sealed class FolderTilePanel : Panel
{
    public static readonly StyledProperty<double> TwoColumnMinWidthProperty =
        AvaloniaProperty.Register<FolderTilePanel, double>(nameof(TwoColumnMinWidth), 760);

    static FolderTilePanel()
    {
        AffectsMeasure<FolderTilePanel>(TwoColumnMinWidthProperty);
    }

    public double TwoColumnMinWidth
    {
        get => GetValue(TwoColumnMinWidthProperty);
        set => SetValue(TwoColumnMinWidthProperty, value);
    }

    public int Columns { get; private set; } = 1;

    /// <summary>
    /// Infinite width always yields one column; with the default 760, a width of 800 gives 2 and
    /// 759 gives 1.
    /// </summary>
    private int ColumnsFor(double width) =>
        double.IsFinite(width) && width >= TwoColumnMinWidth ? 2 : 1;

    protected override Size MeasureOverride(Size availableSize)
    {
        Columns = ColumnsFor(availableSize.Width);
        var cellWidth = double.IsFinite(availableSize.Width)
            ? availableSize.Width / Columns
            : double.PositiveInfinity;
        var total = 0.0; var tile = 0.0; var width = 0.0; int count = 0;
        foreach (var child in Children)
        {
            child.Measure(new Size(cellWidth, double.PositiveInfinity));
            tile = Math.Max(tile, child.DesiredSize.Height);
            width = Math.Max(width, child.DesiredSize.Width);
            // A row closes after every Columns-th child; with 2 columns and 5 children, rows close
            // after children 2 and 4.
            if (++count % Columns == 0)
            {
                total += tile;
                tile = 0.0;
            }
        }
        // Adds the last, partly filled row (child 5 above); when the count divides evenly, tile is
        // already 0 here.
        total += tile;
        return new Size(
            double.IsFinite(availableSize.Width) ? availableSize.Width : width * Columns,
            total);
    }

    protected override Size ArrangeOverride(Size finalSize)
    {
        Columns = ColumnsFor(finalSize.Width);
        // Width 800 in two columns places cells at x 0 and 400, each 400 wide.
        var w = finalSize.Width / Columns;
        var y = 0.0;
        for (int row = 0; row < Children.Count; row += Columns)
        {
            var height = 0.0;
            for (int i = row; i < Math.Min(row + Columns, Children.Count); i++)
                height = Math.Max(height, Children[i].DesiredSize.Height);
            for (int i = row; i < Math.Min(row + Columns, Children.Count); i++)
                Children[i].Arrange(new Rect((i - row) * w, y, w, height));
            y += height;
        }
        return new Size(finalSize.Width, y);
    }
}
