using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Styling;

namespace VellaTor.Launcher.Cross.Controls;

/// <summary>
/// The class rules the code-built pages share (page header, rows, status lines, buttons). Pages add
/// the base set first and the overrides after their own rules.
/// </summary>
internal static class ViewBaseStyles
{
    public static Styles CreateBase() => new()
    {
        Rule(x => x.OfType<TextBlock>().Class("pageEyebrow"),
            (TextBlock.FontSizeProperty, 11.0), (TextBlock.FontWeightProperty, FontWeight.SemiBold),
            (TextBlock.ForegroundProperty, Res("Fg3Brush")), (TextBlock.LetterSpacingProperty, 0.6)),
        Rule(x => x.OfType<TextBlock>().Class("pageTitle"),
            (TextBlock.FontSizeProperty, 22.0), (TextBlock.FontWeightProperty, FontWeight.SemiBold),
            (TextBlock.ForegroundProperty, Res("Fg0Brush"))),
        Rule(x => x.OfType<TextBlock>().Class("pageSubtitle"),
            (TextBlock.FontSizeProperty, 13.0), (TextBlock.TextWrappingProperty, TextWrapping.Wrap),
            (TextBlock.ForegroundProperty, Res("Fg2Brush"))),
        Rule(x => x.OfType<TextBlock>().Class("hdr"),
            (TextBlock.FontSizeProperty, 14.0), (TextBlock.FontWeightProperty, FontWeight.SemiBold),
            (TextBlock.ForegroundProperty, Res("Fg0Brush"))),
        Rule(x => x.OfType<TextBlock>().Class("secHint"),
            (TextBlock.FontSizeProperty, 12.0), (TextBlock.TextWrappingProperty, TextWrapping.Wrap),
            (TextBlock.ForegroundProperty, Res("Fg3Brush"))),
        Rule(x => x.OfType<TextBlock>().Class("caption"),
            (TextBlock.FontSizeProperty, 12.0), (TextBlock.ForegroundProperty, Res("Fg3Brush"))),
        Rule(x => x.OfType<TextBlock>().Class("rowName"),
            (TextBlock.FontSizeProperty, 14.0), (TextBlock.FontWeightProperty, FontWeight.Medium),
            (TextBlock.TextTrimmingProperty, TextTrimming.CharacterEllipsis), (TextBlock.ForegroundProperty, Res("Fg0Brush"))),
        Rule(x => x.OfType<TextBlock>().Class("rowSub"),
            (TextBlock.FontSizeProperty, 12.0), (TextBlock.TextTrimmingProperty, TextTrimming.CharacterEllipsis),
            (TextBlock.ForegroundProperty, Res("Fg2Brush"))),
        Rule(x => x.OfType<Border>().Class("rowIcon"),
            (Layoutable.WidthProperty, 34.0), (Layoutable.HeightProperty, 34.0),
            (Border.CornerRadiusProperty, new CornerRadius(9)), (Border.BackgroundProperty, Res("Ink3Brush"))),
        Rule(x => x.OfType<StackPanel>().Class("statusLine"),
            (StackPanel.OrientationProperty, Avalonia.Layout.Orientation.Horizontal), (StackPanel.SpacingProperty, 6.0)),
        Rule(x => x.OfType<Ellipse>().Class("statusDot"),
            (Layoutable.WidthProperty, 7.0), (Layoutable.HeightProperty, 7.0),
            (Layoutable.VerticalAlignmentProperty, Avalonia.Layout.VerticalAlignment.Center)),
        Rule(x => x.OfType<TextBlock>().Class("statusDetail"),
            (TextBlock.FontSizeProperty, 12.0), (TextBlock.TextWrappingProperty, TextWrapping.Wrap),
            (TextBlock.ForegroundProperty, Res("Fg2Brush"))),
        Rule(x => x.OfType<Button>().Class("primary"),
            (TemplatedControl.BackgroundProperty, Res("TetherBrush")), (TemplatedControl.ForegroundProperty, Res("BtnPrimaryFgBrush")),
            (TemplatedControl.CornerRadiusProperty, new CornerRadius(8)), (TemplatedControl.FontWeightProperty, FontWeight.SemiBold)),
        Rule(x => x.OfType<Button>().Class("ghost"),
            (TemplatedControl.BackgroundProperty, Brushes.Transparent), (TemplatedControl.BorderBrushProperty, Res("Line2Brush")),
            (TemplatedControl.BorderThicknessProperty, new Thickness(1)), (TemplatedControl.ForegroundProperty, Res("Fg1Brush")),
            (TemplatedControl.CornerRadiusProperty, new CornerRadius(8))),
        Rule(x => x.OfType<Button>().Class("sm"),
            (TemplatedControl.FontSizeProperty, 12.0), (TemplatedControl.PaddingProperty, new Thickness(10, 4))),
    };

    /// <summary>Hover and press looks: the Fluent theme sets these on the template part, so they follow the page rules.</summary>
    public static Styles CreateOverrides() => new()
    {
        Rule(x => x.OfType<Button>().Class("primary").Class(":pointerover").Template().OfType<ContentPresenter>(),
            (ContentPresenter.BackgroundProperty, Res("TetherDeepBrush")), (ContentPresenter.ForegroundProperty, Res("BtnPrimaryFgBrush"))),
        Rule(x => x.OfType<Button>().Class("ghost").Class(":pointerover").Template().OfType<ContentPresenter>(),
            (ContentPresenter.BackgroundProperty, Res("Ink3Brush")), (ContentPresenter.ForegroundProperty, Res("Fg0Brush"))),
        Rule(x => x.OfType<Button>().Class(":disabled").Template().OfType<ContentPresenter>(),
            (Visual.OpacityProperty, 0.5)),
    };

    private static DynamicResourceExtension Res(string key) => new(key);

    private static Style Rule(System.Func<Selector?, Selector> selector, params (AvaloniaProperty Property, object Value)[] setters)
    {
        var style = new Style(selector);
        foreach (var (property, value) in setters)
            style.Setters.Add(new Setter(property, value));
        return style;
    }
}
