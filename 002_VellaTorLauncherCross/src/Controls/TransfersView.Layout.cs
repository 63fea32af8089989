/*
 * Builds the whole Transfers page in code. Populate registers a data template resource and adds
 * the view's class-based styles. It then assembles a scroll viewer holding one vertical stack:
 * header, two banners, the waiting-offers card, the history header, filter tabs, the clipboard
 * card, the transfer list and two empty states. Elements other code must reach get names through
 * Named, which records them in one NameScope that is attached to the view and completed at the
 * end. Text comes from Localize and brushes from Dynamic resource lookups. Clicks go to the passed
 * view's own handler methods.
 */
#nullable enable

using System;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Media.Transformation;
using Avalonia.Styling;
using VellaTor.Launcher.Cross.Localization;

namespace VellaTor.Launcher.Cross.Controls
{
    public partial class TransfersView : global::Avalonia.Controls.UserControl
    {
        /// <summary>
        /// Static so it can fill any TransfersView passed in; event handlers are taken from that
        /// view instance. The service provider is needed by TrExtension for every localized value
        /// and by the row and offer template builders. Order inside matters: the template resource
        /// must exist before the two lists read it back by key, and every Named call must run
        /// before the scope is completed at the end.
        /// </summary>
        private static void Populate(IServiceProvider serviceProvider, TransfersView view)
        {
            // Local scope that collects every named element below; it is only attached to the view
            // at the end, after the tree is complete.
            var nameScope = new NameScope();

            // Added first because ContactOffersList and ContactClipboardProcessedList both read it
            // back by this key further down; reading it before this line would leave their
            // ItemTemplate null.
            view.Resources.Add("ContactOfferTemplate", BuildContactOfferTemplate(serviceProvider));

            // Matches only a TextBlock that carries both classes at once, so a row name turns bold
            // only while its "unread" class is also present.
            view.Styles.Add(new Style(x2 => x2.OfType<TextBlock>().Class("rowName").Class("unread")){Setters = {new Setter(TextBlock.FontWeightProperty, FontWeight.Bold)}});
            // Shared card frame used by the clipboard card, the transfer list card and the
            // filtered empty state.
            view.Styles.Add(new Style(x2 => x2.OfType<Border>().Class("transferCard")){Setters = {new Setter(Border.BackgroundProperty, Dynamic("Ink2Brush")), new Setter(Border.BorderBrushProperty, Dynamic("Line2Brush")), new Setter(Border.BorderThicknessProperty, new Thickness(1d, 1d, 1d, 1d)), new Setter(Border.CornerRadiusProperty, new CornerRadius(14d, 14d, 14d, 14d))}});
            // Base badge shape; the clip, file and link variants below only add colors, so a badge
            // needs "typeBadge" plus one variant class to get a background.
            view.Styles.Add(new Style(x2 => x2.OfType<Border>().Class("typeBadge")){Setters = {new Setter(Border.CornerRadiusProperty, new CornerRadius(7d, 7d, 7d, 7d)), new Setter(Decorator.PaddingProperty, new Thickness(8d, 4d, 8d, 4d)), new Setter(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center), new Setter(Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Left)}});
            // Descendant selector reaches the badge's inner TextBlock, since Border has no font
            // properties of its own.
            view.Styles.Add(new Style(x2 => x2.OfType<Border>().Class("typeBadge").Descendant().OfType<TextBlock>()){Setters = {new Setter(TextBlock.FontFamilyProperty, Dynamic("FontSans")), new Setter(TextBlock.FontSizeProperty, 11d), new Setter(TextBlock.FontWeightProperty, FontWeight.SemiBold), new Setter(TextBlock.LetterSpacingProperty, 0.4)}});
            // Each variant comes as a pair: one style colors the Border background, the next
            // colors the TextBlock inside it, both from theme resources.
            view.Styles.Add(new Style(x2 => x2.OfType<Border>().Class("typeBadge").Class("clip")){Setters = {new Setter(Border.BackgroundProperty, Dynamic("TetherSurfaceBrush"))}});
            view.Styles.Add(new Style(x2 => x2.OfType<Border>().Class("typeBadge").Class("clip").Descendant().OfType<TextBlock>()){Setters = {new Setter(TextBlock.ForegroundProperty, Dynamic("TetherBrush"))}});
            view.Styles.Add(new Style(x2 => x2.OfType<Border>().Class("typeBadge").Class("file")){Setters = {new Setter(Border.BackgroundProperty, Dynamic("Ink4Brush"))}});
            view.Styles.Add(new Style(x2 => x2.OfType<Border>().Class("typeBadge").Class("file").Descendant().OfType<TextBlock>()){Setters = {new Setter(TextBlock.ForegroundProperty, Dynamic("Fg2Brush"))}});
            view.Styles.Add(new Style(x2 => x2.OfType<Border>().Class("typeBadge").Class("link")){Setters = {new Setter(Border.BackgroundProperty, Dynamic("DeliveredSurfaceBrush"))}});
            view.Styles.Add(new Style(x2 => x2.OfType<Border>().Class("typeBadge").Class("link").Descendant().OfType<TextBlock>()){Setters = {new Setter(TextBlock.ForegroundProperty, Dynamic("DeliveredBrush"))}});
            // A corner radius of 999 is far more than half of any pill height, so both ends draw
            // fully round whatever the text length.
            view.Styles.Add(new Style(x2 => x2.OfType<Border>().Class("statusPill")){Setters = {new Setter(Border.CornerRadiusProperty, new CornerRadius(999d, 999d, 999d, 999d)), new Setter(Decorator.PaddingProperty, new Thickness(10d, 5d, 10d, 5d)), new Setter(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center), new Setter(Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Right)}});
            // Single-line label: NoWrap plus CharacterEllipsis trims a long status with "…"
            // instead of growing the pill's height.
            view.Styles.Add(new Style(x2 => x2.OfType<Border>().Class("statusPill").Descendant().OfType<TextBlock>()){Setters = {new Setter(TextBlock.FontSizeProperty, 11d), new Setter(TextBlock.FontWeightProperty, FontWeight.SemiBold), new Setter(TextBlock.TextWrappingProperty, TextWrapping.NoWrap), new Setter(TextBlock.TextTrimmingProperty, TextTrimming.CharacterEllipsis), new Setter(TextBlock.TextAlignmentProperty, TextAlignment.Center)}});
            // Status variants follow the same pairing as the badges: background on the Border,
            // text color on the descendant TextBlock. closed and attention also add a one-pixel
            // border.
            view.Styles.Add(new Style(x2 => x2.OfType<Border>().Class("statusPill").Class("positive")){Setters = {new Setter(Border.BackgroundProperty, Dynamic("DeliveredSurfaceBrush"))}});
            view.Styles.Add(new Style(x2 => x2.OfType<Border>().Class("statusPill").Class("positive").Descendant().OfType<TextBlock>()){Setters = {new Setter(TextBlock.ForegroundProperty, Dynamic("DeliveredBrush"))}});
            view.Styles.Add(new Style(x2 => x2.OfType<Border>().Class("statusPill").Class("waiting")){Setters = {new Setter(Border.BackgroundProperty, Dynamic("WaitingSurfaceBrush"))}});
            view.Styles.Add(new Style(x2 => x2.OfType<Border>().Class("statusPill").Class("waiting").Descendant().OfType<TextBlock>()){Setters = {new Setter(TextBlock.ForegroundProperty, Dynamic("WaitingBrush"))}});
            view.Styles.Add(new Style(x2 => x2.OfType<Border>().Class("statusPill").Class("closed")){Setters = {new Setter(Border.BackgroundProperty, Dynamic("Ink3Brush")), new Setter(Border.BorderBrushProperty, Dynamic("Line2Brush")), new Setter(Border.BorderThicknessProperty, new Thickness(1d, 1d, 1d, 1d))}});
            view.Styles.Add(new Style(x2 => x2.OfType<Border>().Class("statusPill").Class("closed").Descendant().OfType<TextBlock>()){Setters = {new Setter(TextBlock.ForegroundProperty, Dynamic("Fg2Brush")), new Setter(TextBlock.FontWeightProperty, FontWeight.Medium)}});
            view.Styles.Add(new Style(x2 => x2.OfType<Border>().Class("statusPill").Class("attention")){Setters = {new Setter(Border.BackgroundProperty, Dynamic("WaitingSurfaceBrush")), new Setter(Border.BorderBrushProperty, Dynamic("WaitingBrush")), new Setter(Border.BorderThicknessProperty, new Thickness(1d, 1d, 1d, 1d))}});
            view.Styles.Add(new Style(x2 => x2.OfType<Border>().Class("statusPill").Class("attention").Descendant().OfType<TextBlock>()){Setters = {new Setter(TextBlock.ForegroundProperty, Dynamic("WaitingBrush"))}});
            view.Styles.Add(new Style(x2 => x2.OfType<Border>().Class("statusPill").Class("danger")){Setters = {new Setter(Border.BackgroundProperty, Dynamic("DangerSurfaceBrush"))}});
            view.Styles.Add(new Style(x2 => x2.OfType<Border>().Class("statusPill").Class("danger").Descendant().OfType<TextBlock>()){Setters = {new Setter(TextBlock.ForegroundProperty, Dynamic("FailedBrush"))}});
            view.Styles.Add(new Style(x2 => x2.OfType<Border>().Class("statusPill").Class("neutral")){Setters = {new Setter(Border.BackgroundProperty, Dynamic("Ink4Brush"))}});
            view.Styles.Add(new Style(x2 => x2.OfType<Border>().Class("statusPill").Class("neutral").Descendant().OfType<TextBlock>()){Setters = {new Setter(TextBlock.ForegroundProperty, Dynamic("Fg2Brush"))}});
            // stx turns the pill into bare text with a dot. These setters are added after the base
            // statusPill and color-variant styles, so they win for matching borders. For example,
            // a border with statusPill, stx and positive gets Transparent here rather than the
            // DeliveredSurfaceBrush from the positive style.
            view.Styles.Add(new Style(x2 => x2.OfType<Border>().Class("statusPill").Class("stx")){Setters = {new Setter(Border.BackgroundProperty, Brushes.Transparent), new Setter(Border.BorderThicknessProperty, new Thickness(0d, 0d, 0d, 0d)), new Setter(Decorator.PaddingProperty, new Thickness(0d, 0d, 0d, 0d))}});
            // Larger, lighter text than the 11-point SemiBold pill text, again taking precedence
            // because it is added later.
            view.Styles.Add(new Style(x2 => x2.OfType<Border>().Class("statusPill").Class("stx").Descendant().OfType<TextBlock>()){Setters = {new Setter(TextBlock.FontSizeProperty, 13d), new Setter(TextBlock.FontWeightProperty, FontWeight.Medium)}});
            // In stx mode the status color moves from the background to an Ellipse inside the
            // pill. Each variant maps to its brush, and closed and neutral share Fg3Brush.
            view.Styles.Add(new Style(x2 => x2.OfType<Border>().Class("statusPill").Class("stx").Class("positive").Descendant().OfType<Ellipse>()){Setters = {new Setter(Shape.FillProperty, Dynamic("DeliveredBrush"))}});
            view.Styles.Add(new Style(x2 => x2.OfType<Border>().Class("statusPill").Class("stx").Class("waiting").Descendant().OfType<Ellipse>()){Setters = {new Setter(Shape.FillProperty, Dynamic("WaitingBrush"))}});
            view.Styles.Add(new Style(x2 => x2.OfType<Border>().Class("statusPill").Class("stx").Class("attention").Descendant().OfType<Ellipse>()){Setters = {new Setter(Shape.FillProperty, Dynamic("WaitingBrush"))}});
            view.Styles.Add(new Style(x2 => x2.OfType<Border>().Class("statusPill").Class("stx").Class("danger").Descendant().OfType<Ellipse>()){Setters = {new Setter(Shape.FillProperty, Dynamic("FailedBrush"))}});
            view.Styles.Add(new Style(x2 => x2.OfType<Border>().Class("statusPill").Class("stx").Class("closed").Descendant().OfType<Ellipse>()){Setters = {new Setter(Shape.FillProperty, Dynamic("Fg3Brush"))}});
            view.Styles.Add(new Style(x2 => x2.OfType<Border>().Class("statusPill").Class("stx").Class("neutral").Descendant().OfType<Ellipse>()){Setters = {new Setter(Shape.FillProperty, Dynamic("Fg3Brush"))}});
            // MinWidth 84 gives labels a common minimum width, so values beside short labels start
            // at the same x position; Top alignment keeps the label on the first line of a wrapped
            // value.
            view.Styles.Add(new Style(x2 => x2.OfType<TextBlock>().Class("detailLabel")){Setters = {new Setter(TextBlock.FontFamilyProperty, Dynamic("FontSans")), new Setter(TextBlock.FontSizeProperty, 11d), new Setter(TextBlock.LetterSpacingProperty, 0.6), new Setter(TextBlock.ForegroundProperty, Dynamic("Fg3Brush")), new Setter(Layoutable.MinWidthProperty, 84d), new Setter(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Top)}});
            view.Styles.Add(new Style(x2 => x2.OfType<TextBlock>().Class("detailValue")){Setters = {new Setter(TextBlock.FontSizeProperty, 13d), new Setter(TextBlock.ForegroundProperty, Dynamic("Fg1Brush")), new Setter(TextBlock.TextWrappingProperty, TextWrapping.Wrap)}});
            // Makes a TextBox look like detailValue text (same size and brush, no background,
            // border or padding) so a value can be selected and copied. Wrap plus Top content
            // alignment match the read-only variant.
            view.Styles.Add(new Style(x2 => x2.OfType<TextBox>().Class("detailValueSelectable")){Setters = {new Setter(TemplatedControl.FontSizeProperty, 13d), new Setter(TemplatedControl.ForegroundProperty, Dynamic("Fg1Brush")), new Setter(TemplatedControl.BackgroundProperty, Brushes.Transparent), new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(0d, 0d, 0d, 0d)), new Setter(TemplatedControl.PaddingProperty, new Thickness(0d, 0d, 0d, 0d)), new Setter(TextBox.TextWrappingProperty, TextWrapping.Wrap), new Setter(TextBox.VerticalContentAlignmentProperty, VerticalAlignment.Top)}});
            // Pill-shaped outline button. The ContentTemplate is a FuncDataTemplate<string>, so it
            // applies only when the button's Content is a string, and each use builds a new label
            // through BuildRowActionLabel.
            view.Styles.Add(new Style(x2 => x2.OfType<Button>().Class("rowAction")){Setters = {new Setter(TemplatedControl.BackgroundProperty, Brushes.Transparent), new Setter(TemplatedControl.BorderBrushProperty, Dynamic("Line3Brush")), new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(1d, 1d, 1d, 1d)), new Setter(TemplatedControl.ForegroundProperty, Dynamic("Fg1Brush")), new Setter(InputElement.CursorProperty, new Cursor(StandardCursorType.Hand)), new Setter(TemplatedControl.FontSizeProperty, 13d), new Setter(TemplatedControl.PaddingProperty, new Thickness(10d, 0d, 10d, 0d)), new Setter(Layoutable.MinHeightProperty, 32d), new Setter(TemplatedControl.CornerRadiusProperty, new CornerRadius(999d, 999d, 999d, 999d)), new Setter(ContentControl.VerticalContentAlignmentProperty, VerticalAlignment.Center), new Setter(ContentControl.ContentTemplateProperty, new FuncDataTemplate<string>((_, _) => BuildRowActionLabel(serviceProvider)))}});
            // Caps the action row at 260 so buttons wrap onto further lines in a narrow layout.
            view.Styles.Add(new Style(x2 => x2.OfType<WrapPanel>().Class("rowActions")){Setters = {new Setter(Layoutable.MaxWidthProperty, 260d)}});
            // When the TransfersView itself carries the "wide" class, the same panels may grow to
            // 900 before wrapping. Being added after the 260 cap, this setter wins while the class
            // is set.
            view.Styles.Add(new Style(x2 => x2.OfType<TransfersView>().Class("wide").Descendant().OfType<WrapPanel>().Class("rowActions")){Setters = {new Setter(Layoutable.MaxWidthProperty, 900d)}});
            // Same look as the rowAction Button style so toggles and buttons sit side by side
            // uniformly. It has no ContentTemplate setter, so toggle content is shown as given.
            view.Styles.Add(new Style(x2 => x2.OfType<ToggleButton>().Class("rowAction")){Setters = {new Setter(TemplatedControl.BackgroundProperty, Brushes.Transparent), new Setter(TemplatedControl.BorderBrushProperty, Dynamic("Line3Brush")), new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(1d, 1d, 1d, 1d)), new Setter(TemplatedControl.ForegroundProperty, Dynamic("Fg1Brush")), new Setter(InputElement.CursorProperty, new Cursor(StandardCursorType.Hand)), new Setter(TemplatedControl.FontSizeProperty, 13d), new Setter(TemplatedControl.PaddingProperty, new Thickness(10d, 0d, 10d, 0d)), new Setter(Layoutable.MinHeightProperty, 32d), new Setter(TemplatedControl.CornerRadiusProperty, new CornerRadius(999d, 999d, 999d, 999d)), new Setter(ContentControl.VerticalContentAlignmentProperty, VerticalAlignment.Center)}});
            // ":checked" is a pseudo-class, so this applies only while the toggle is on, switching
            // to a filled background, soft accent border and brightest foreground.
            view.Styles.Add(new Style(x2 => x2.OfType<ToggleButton>().Class("rowAction").Class(":checked")){Setters = {new Setter(TemplatedControl.BackgroundProperty, Dynamic("Ink3Brush")), new Setter(TemplatedControl.BorderBrushProperty, Dynamic("TetherSoftBrush")), new Setter(TemplatedControl.ForegroundProperty, Dynamic("Fg0Brush"))}});
            // Added after the rowAction styles, so for a button that also has "menuItem" these
            // setters replace the 999 radius and 1-pixel border with a flat 6-radius item.
            view.Styles.Add(new Style(x2 => x2.OfType<Button>().Class("rowAction").Class("menuItem"))
            {
                Setters = {
            new Setter(TemplatedControl.CornerRadiusProperty, new CornerRadius(6d, 6d, 6d, 6d)),
            new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(0d, 0d, 0d, 0d)),
            new Setter(TemplatedControl.BackgroundProperty, Brushes.Transparent),
        }
            });
            // ToggleButton counterpart of the menuItem override above, for the same reason of
            // ordering.
            view.Styles.Add(new Style(x2 => x2.OfType<ToggleButton>().Class("rowAction").Class("menuItem"))
            {
                Setters = {
            new Setter(TemplatedControl.CornerRadiusProperty, new CornerRadius(6d, 6d, 6d, 6d)),
            new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(0d, 0d, 0d, 0d)),
            new Setter(TemplatedControl.BackgroundProperty, Brushes.Transparent),
        }
            });
            // List row: only a one-pixel bottom border, giving separator lines between stacked
            // rows, MinHeight 68 for even row heights, and a hand cursor marking the row as
            // clickable.
            view.Styles.Add(new Style(x2 => x2.OfType<Border>().Class("transferRow")){Setters = {new Setter(Border.BackgroundProperty, Brushes.Transparent), new Setter(Border.BorderBrushProperty, Dynamic("LineBrush")), new Setter(Border.BorderThicknessProperty, new Thickness(0d, 0d, 0d, 1d)), new Setter(Decorator.PaddingProperty, new Thickness(16d, 11d, 14d, 11d)), new Setter(Layoutable.MinHeightProperty, 68d), new Setter(InputElement.CursorProperty, new Cursor(StandardCursorType.Hand))}});
            // Hover highlight; setting Background here replaces the Transparent from the base row
            // style while the pointer is over the row.
            view.Styles.Add(new Style(x2 => x2.OfType<Border>().Class("transferRow").Class(":pointerover")){Setters = {new Setter(Border.BackgroundProperty, Dynamic("Ink3Brush"))}});
            // An 18-by-18 pill that stays round for a single digit. MinWidth, rather than Width,
            // lets it grow sideways for longer counts, with 5-pixel side padding.
            view.Styles.Add(new Style(x2 => x2.OfType<Border>().Class("countBadge")){Setters = {new Setter(Border.BackgroundProperty, Dynamic("TetherBrush")), new Setter(Border.CornerRadiusProperty, new CornerRadius(999d, 999d, 999d, 999d)), new Setter(Layoutable.MinWidthProperty, 18d), new Setter(Layoutable.HeightProperty, 18d), new Setter(Decorator.PaddingProperty, new Thickness(5d, 0d, 5d, 0d))}});
            view.Styles.Add(new Style(x2 => x2.OfType<Border>().Class("countBadge").Descendant().OfType<TextBlock>()){Setters = {new Setter(TextBlock.FontSizeProperty, 11d), new Setter(TextBlock.FontWeightProperty, FontWeight.Medium), new Setter(TextBlock.ForegroundProperty, Brushes.White), new Setter(Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Center), new Setter(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center)}});
            // Same separator layout as transferRow but with slightly taller padding and no hand
            // cursor or hover style, so offer rows do not look clickable as a whole.
            view.Styles.Add(new Style(x2 => x2.OfType<Border>().Class("offerRow")){Setters = {new Setter(Border.BackgroundProperty, Brushes.Transparent), new Setter(Border.BorderBrushProperty, Dynamic("LineBrush")), new Setter(Border.BorderThicknessProperty, new Thickness(0d, 0d, 0d, 1d)), new Setter(Decorator.PaddingProperty, new Thickness(16d, 12d, 14d, 12d)), new Setter(Layoutable.MinHeightProperty, 68d)}});
            // Narrow, borderless 28-wide button; Padding 0 keeps its glyph centred in that width.
            view.Styles.Add(new Style(x2 => x2.OfType<Button>().Class("rowMore")){Setters = {new Setter(Layoutable.WidthProperty, 28d), new Setter(Layoutable.MinHeightProperty, 32d), new Setter(TemplatedControl.PaddingProperty, new Thickness(0d, 0d, 0d, 0d)), new Setter(TemplatedControl.CornerRadiusProperty, new CornerRadius(8d, 8d, 8d, 8d)), new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(0d, 0d, 0d, 0d)), new Setter(TemplatedControl.BackgroundProperty, Brushes.Transparent), new Setter(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center)}});
            // Template() selects inside the button's control template, so this sets the background
            // of the presenter named PART_ContentPresenter while hovered. It matches only if the
            // template has a ContentPresenter with that name.
            view.Styles.Add(new Style(x2 => x2.OfType<Button>().Class("rowMore").Class(":pointerover").Template().OfType<ContentPresenter>().Name("PART_ContentPresenter")){Setters = {new Setter(ContentPresenter.BackgroundProperty, Dynamic("Ink0Brush"))}});
            // Borderless 16-wide toggle used as an expand chevron.
            view.Styles.Add(new Style(x2 => x2.OfType<ToggleButton>().Class("rowChevron")){Setters = {new Setter(Layoutable.WidthProperty, 16d), new Setter(Layoutable.MinHeightProperty, 32d), new Setter(TemplatedControl.PaddingProperty, new Thickness(0d, 0d, 0d, 0d)), new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(0d, 0d, 0d, 0d)), new Setter(TemplatedControl.BackgroundProperty, Brushes.Transparent), new Setter(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center)}});
            // Keeps the chevron's presenter transparent when checked or hovered, so only the glyph
            // changes state.
            view.Styles.Add(new Style(x2 => x2.OfType<ToggleButton>().Class("rowChevron").Class(":checked").Template().OfType<ContentPresenter>().Name("PART_ContentPresenter")){Setters = {new Setter(ContentPresenter.BackgroundProperty, Brushes.Transparent)}});
            view.Styles.Add(new Style(x2 => x2.OfType<ToggleButton>().Class("rowChevron").Class(":pointerover").Template().OfType<ContentPresenter>().Name("PART_ContentPresenter")){Setters = {new Setter(ContentPresenter.BackgroundProperty, Brushes.Transparent)}});
            // While checked, the chevron's TextBlock is rotated 90 degrees, turning the glyph to
            // show the expanded state.
            view.Styles.Add(new Style(x2 => x2.OfType<ToggleButton>().Class("rowChevron").Class(":checked").Descendant().OfType<TextBlock>()){Setters = {new Setter(Visual.RenderTransformProperty, TransformOperations.Parse("rotate(90deg)"))}});

            // Horizontal scrolling is disabled so the page is measured to the viewport width.
            // Wrapping panels, wrapped text and ellipsis trimming below depend on that width
            // limit.
            var scrollViewer = Named(nameScope, new ScrollViewer
            {
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            }, "TransfersScrollViewer");
            view.Content = scrollViewer;

            // The single vertical stack for the page; the order of the Children.Add calls below is
            // the top-to-bottom order on screen.
            var page = new StackPanel { Margin = new Thickness(28d, 20d, 28d, 48d), Spacing = 0d };
            scrollViewer.Content = page;

            // Three columns (title, refresh, send) and two rows. Row 0 holds the buttons and row 1
            // holds the refreshing text under them, while the title spans both rows.
            var header = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("*,Auto,Auto"),
                RowDefinitions = new RowDefinitions("Auto,Auto"),
                ColumnSpacing = 10d,
                RowSpacing = 4d,
                Margin = new Thickness(0d, 0d, 0d, 6d),
            };
            page.Children.Add(header);

            var titleStack = new StackPanel { MinWidth = 0d };
            // Spanning both rows lets the three-line title set the header height, so the small
            // refreshing text in row 1 sits beside it instead of adding a row below.
            Grid.SetRowSpan(titleStack, 2);
            titleStack.Children.Add(LocalizedText(serviceProvider, "Transfers_Page_Eyebrow", "pageEyebrow"));
            titleStack.Children.Add(LocalizedText(serviceProvider, "Transfers_Page_Title", "pageTitle"));
            titleStack.Children.Add(LocalizedText(serviceProvider, "Transfers_Page_Subtitle", "pageSubtitle"));
            header.Children.Add(titleStack);

            // Named sets the element name and registers it in the scope; the automation id repeats
            // the same string for UI automation lookups.
            var refreshButton = Named(nameScope, new Button { VerticalAlignment = VerticalAlignment.Top, Classes = { "ghost", "sm", "hdr" } }, "RefreshButton");
            Grid.SetColumn(refreshButton, 1);
            AutomationProperties.SetAutomationId(refreshButton, "RefreshButton");
            // The accessible name and the visible content come from the same key, so both follow
            // language changes together.
            Localize(refreshButton, AutomationProperties.NameProperty, "Transfers_Refresh", serviceProvider);
            Localize(refreshButton, ContentControl.ContentProperty, "Transfers_Refresh", serviceProvider);
            // Populate is static, so handlers are attached to the passed view's instance methods.
            refreshButton.Click += view.RefreshClicked;
            header.Children.Add(refreshButton);

            var sendFileButton = Named(nameScope, new Button { VerticalAlignment = VerticalAlignment.Top, Classes = { "sm", "primary", "hdr" } }, "TransfersSendFileButton");
            Grid.SetColumn(sendFileButton, 2);
            AutomationProperties.SetAutomationId(sendFileButton, "TransfersSendFileButton");
            Localize(sendFileButton, ContentControl.ContentProperty, "Transfers_SendAFile", serviceProvider);
            sendFileButton.Click += view.SendFileClicked;
            header.Children.Add(sendFileButton);

            // Starts hidden; it spans both button columns in row 1, right-aligned under them.
            var refreshingText = Named(nameScope, LocalizedText(serviceProvider, "Transfers_Loading_Title"), "TransfersRefreshingText");
            Grid.SetRow(refreshingText, 1);
            Grid.SetColumn(refreshingText, 1);
            Grid.SetColumnSpan(refreshingText, 2);
            refreshingText.IsVisible = false;
            AutomationProperties.SetAutomationId(refreshingText, "TransfersRefreshingText");
            refreshingText.FontSize = 11d;
            refreshingText.TextTrimming = TextTrimming.CharacterEllipsis;
            refreshingText.HorizontalAlignment = HorizontalAlignment.Right;
            // MaxWidth 160 with CharacterEllipsis keeps a long translation from widening the
            // header's Auto columns.
            refreshingText.MaxWidth = 160d;
            // Binding through a DynamicResourceExtension keeps the brush in step with theme
            // resource changes; a plain SetValue would fix one brush.
            refreshingText.Bind(TextBlock.ForegroundProperty, Dynamic("Fg2Brush"));
            refreshingText.VerticalAlignment = VerticalAlignment.Top;
            header.Children.Add(refreshingText);

            // Two separate banners with distinct names and automation ids; both stack directly
            // under the header.
            var encryptionRecoveryBanner = Named(nameScope, new StateBannerView { Margin = new Thickness(0d, 12d, 0d, 0d) }, "EncryptionRecoveryBanner");
            AutomationProperties.SetAutomationId(encryptionRecoveryBanner, "TransfersEncryptionRecoveryBanner");
            page.Children.Add(encryptionRecoveryBanner);

            var stateBanner = Named(nameScope, new StateBannerView { Margin = new Thickness(0d, 12d, 0d, 0d) }, "TransfersStateBanner");
            AutomationProperties.SetAutomationId(stateBanner, "TransfersStateBanner");
            page.Children.Add(stateBanner);

            // The waiting-offers card starts hidden and holds a header grid followed by the list
            // card.
            var contactOffersCard = Named(nameScope, new Border { IsVisible = false, Margin = new Thickness(0d, 8d, 0d, 0d) }, "ContactOffersCard");
            var contactOffersStack = new StackPanel { Spacing = 0d };
            contactOffersCard.Child = contactOffersStack;

            // Title and count badge take their natural widths, and the star column gives the
            // subtitle whatever width is left.
            var contactOffersHeader = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("Auto,Auto,*"),
                ColumnSpacing = 8d,
                Margin = new Thickness(2d, 12d, 2d, 8d),
            };
            contactOffersStack.Children.Add(contactOffersHeader);

            contactOffersHeader.Children.Add(Named(nameScope, LocalizedText(serviceProvider, "Transfers_Section_Waiting", "sectionCap"), "ContactOffersTitle"));

            var countBadge = new Border { VerticalAlignment = VerticalAlignment.Center, Classes = { "countBadge" } };
            Grid.SetColumn(countBadge, 1);
            // The count TextBlock starts with no text here; it is registered by name so its value
            // can be set later.
            countBadge.Child = Named(nameScope, new TextBlock(), "ContactOffersCountText");
            contactOffersHeader.Children.Add(countBadge);

            var waitingSubtitle = LocalizedText(serviceProvider, "Transfers_Waiting_Subtitle");
            Grid.SetColumn(waitingSubtitle, 2);
            waitingSubtitle.FontSize = 11d;
            waitingSubtitle.Bind(TextBlock.ForegroundProperty, Dynamic("Fg2Brush"));
            waitingSubtitle.HorizontalAlignment = HorizontalAlignment.Right;
            waitingSubtitle.VerticalAlignment = VerticalAlignment.Center;
            waitingSubtitle.TextTrimming = TextTrimming.CharacterEllipsis;
            // The tooltip carries the same text, so the full subtitle stays readable when the star
            // column trims it with an ellipsis.
            Localize(waitingSubtitle, ToolTip.TipProperty, "Transfers_Waiting_Subtitle", serviceProvider);
            contactOffersHeader.Children.Add(waitingSubtitle);

            var contactOffersListCard = new Border { Classes = { "listCard", "waiting" } };
            // The -1 bottom margin makes the list overhang its card by one pixel.
            var contactOffersList = Named(nameScope, new ItemsControl { Margin = new Thickness(0d, 0d, 0d, -1d) }, "ContactOffersList");
            AutomationProperties.SetAutomationId(contactOffersList, "ContactOffersList");
            // The same template resource serves this list and the clipboard list. The "as" cast
            // yields null, not an exception, if the resource is not an IDataTemplate.
            contactOffersList.ItemTemplate = view.Resources["ContactOfferTemplate"] as IDataTemplate;
            contactOffersListCard.Child = contactOffersList;
            contactOffersStack.Children.Add(contactOffersListCard);
            // The card is added to the page only after its children are built; its position in the
            // page stack is fixed by this call.
            page.Children.Add(contactOffersCard);

            // A WrapPanel lets the count and filter summary drop under the section title when the
            // width runs out, instead of being clipped.
            var historyHeader = Named(nameScope, new Border { Margin = new Thickness(2d, 20d, 2d, 8d) }, "TransferHistoryHeader");
            var historyWrap = new WrapPanel { Orientation = Orientation.Horizontal, ItemSpacing = 8d, LineSpacing = 4d };
            historyHeader.Child = historyWrap;
            historyWrap.Children.Add(LocalizedText(serviceProvider, "Transfers_Section_History", "sectionCap"));

            // Both history texts start empty and are named so their content can be set later; they
            // share the 11-point, Fg2Brush look.
            var transferCountText = Named(nameScope, new TextBlock { FontSize = 11d, VerticalAlignment = VerticalAlignment.Center }, "TransferCountText");
            transferCountText.Bind(TextBlock.ForegroundProperty, Dynamic("Fg2Brush"));
            historyWrap.Children.Add(transferCountText);

            var filterSummaryText = Named(nameScope, new TextBlock { FontSize = 11d, VerticalAlignment = VerticalAlignment.Center }, "TransferFilterSummaryText");
            filterSummaryText.Bind(TextBlock.ForegroundProperty, Dynamic("Fg2Brush"));
            historyWrap.Children.Add(filterSummaryText);
            page.Children.Add(historyHeader);

            // Content filters sit left in column 0 and direction filters sit right in column 2;
            // the star column between them absorbs spare width.
            var filtersPanel = Named(nameScope, new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"),
                Margin = new Thickness(0d, 0d, 0d, 12d),
            }, "TransferFiltersPanel");

            var contentFilterSegment = new Border { HorizontalAlignment = HorizontalAlignment.Left, Classes = { "segm" } };
            var contentFilterTabs = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 2d };
            contentFilterSegment.Child = contentFilterTabs;
            // "All" starts checked so the initial view matches an unfiltered list. Nothing in this
            // method groups the tabs or unchecks the others, so keeping one selection per segment
            // rests on the click handlers.
            var contentFilterAllButton = FilterTab(nameScope, serviceProvider, "ContentFilterAllButton", "Transfers_Filter_All", view.ContentFilterAllClicked);
            contentFilterAllButton.IsChecked = true;
            contentFilterTabs.Children.Add(contentFilterAllButton);
            contentFilterTabs.Children.Add(FilterTab(nameScope, serviceProvider, "ContentFilterFilesButton", "Transfers_Filter_Files", view.ContentFilterFilesClicked));
            contentFilterTabs.Children.Add(FilterTab(nameScope, serviceProvider, "ContentFilterClipboardButton", "Transfers_Filter_Clipboard", view.ContentFilterClipboardClicked));
            contentFilterTabs.Children.Add(FilterTab(nameScope, serviceProvider, "ContentFilterLinksButton", "Transfers_Filter_Links", view.ContentFilterLinksClicked));
            filtersPanel.Children.Add(contentFilterSegment);

            var directionFilterSegment = new Border { HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(10d, 0d, 0d, 0d), Classes = { "segm" } };
            Grid.SetColumn(directionFilterSegment, 2);
            var directionFilterTabs = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 2d };
            directionFilterSegment.Child = directionFilterTabs;
            // The direction segment mirrors the content segment, with its first tab checked at
            // start.
            var filterAllButton = FilterTab(nameScope, serviceProvider, "FilterAllButton", "Transfers_Filter_Any", view.FilterAllClicked);
            filterAllButton.IsChecked = true;
            directionFilterTabs.Children.Add(filterAllButton);
            directionFilterTabs.Children.Add(FilterTab(nameScope, serviceProvider, "FilterSentButton", "Transfers_Filter_Sent", view.FilterSentClicked));
            directionFilterTabs.Children.Add(FilterTab(nameScope, serviceProvider, "FilterReceivedButton", "Transfers_Filter_Received", view.FilterReceivedClicked));
            filtersPanel.Children.Add(directionFilterSegment);
            page.Children.Add(filtersPanel);

            // Hidden at start; it uses the shared transferCard frame and its own padding because,
            // unlike the transfer list, it holds a title and subtitle as well as its list.
            var clipboardProcessedCard = Named(nameScope, new Border
            {
                IsVisible = false,
                Padding = new Thickness(12d, 12d, 12d, 12d),
                Margin = new Thickness(0d, 0d, 0d, 12d),
                Classes = { "transferCard" },
            }, "ContactClipboardProcessedCard");
            var clipboardProcessedStack = new StackPanel { Spacing = 10d };
            clipboardProcessedCard.Child = clipboardProcessedStack;

            var clipboardProcessedTitle = LocalizedText(serviceProvider, "Transfers_ClipboardProcessed_Title");
            clipboardProcessedTitle.FontSize = 15d;
            clipboardProcessedTitle.FontWeight = FontWeight.SemiBold;
            clipboardProcessedStack.Children.Add(clipboardProcessedTitle);

            var clipboardProcessedSubtitle = LocalizedText(serviceProvider, "Transfers_ClipboardProcessed_Subtitle");
            clipboardProcessedSubtitle.FontSize = 13d;
            clipboardProcessedSubtitle.Bind(TextBlock.ForegroundProperty, Dynamic("Fg2Brush"));
            clipboardProcessedSubtitle.TextWrapping = TextWrapping.Wrap;
            clipboardProcessedStack.Children.Add(clipboardProcessedSubtitle);

            // Named and given an automation id like the other lists, and it renders items with the
            // same offer template as ContactOffersList.
            var clipboardProcessedList = Named(nameScope, new ItemsControl(), "ContactClipboardProcessedList");
            AutomationProperties.SetAutomationId(clipboardProcessedList, "ContactClipboardProcessedList");
            clipboardProcessedList.ItemTemplate = view.Resources["ContactOfferTemplate"] as IDataTemplate;
            clipboardProcessedStack.Children.Add(clipboardProcessedList);
            page.Children.Add(clipboardProcessedCard);

            var transferListCard = Named(nameScope, new Border { Classes = { "transferCard" } }, "TransferListCard");
            var transferListStack = new StackPanel { Spacing = 0d };
            transferListCard.Child = transferListStack;
            // MinHeight 1 keeps the list from measuring to zero height when it has no items. The
            // FuncDataTemplate<TransferViewModel> matches only that item type and builds a fresh
            // row for each item through BuildTransferRow.
            var transfersList = Named(nameScope, new ItemsControl
            {
                MinHeight = 1d,
                ItemTemplate = new FuncDataTemplate<TransferViewModel>((_, _) => BuildTransferRow(serviceProvider)),
            }, "TransfersList");
            AutomationProperties.SetAutomationId(transfersList, "TransfersList");
            // Makes the list a shared-size scope, so Grid column definitions inside different rows
            // that use the same SharedSizeGroup are sized together and their columns line up.
            Grid.SetIsSharedSizeScope(transfersList, true);
            transferListStack.Children.Add(transfersList);
            page.Children.Add(transferListCard);

            // The full empty state for having no transfers; all four of its texts are localized,
            // and it starts hidden.
            var emptyState = Named(nameScope, new EmptyStateView { IconKind = "transfers" }, "TransfersEmptyState");
            Localize(emptyState, EmptyStateView.HeadlineProperty, "Transfers_Empty_Headline", serviceProvider);
            Localize(emptyState, EmptyStateView.BodyProperty, "Transfers_Empty_Body", serviceProvider);
            Localize(emptyState, EmptyStateView.PrimaryCtaTextProperty, "Transfers_Empty_Cta", serviceProvider);
            Localize(emptyState, EmptyStateView.SecondaryLinkTextProperty, "Transfers_Empty_Link", serviceProvider);
            emptyState.IsVisible = false;
            emptyState.Margin = new Thickness(0d, 14d, 0d, 0d);
            page.Children.Add(emptyState);

            // A lighter empty state for when filters hide every item, offering a button to clear
            // the filters; it starts hidden.
            var filteredEmptyState = Named(nameScope, new Border
            {
                IsVisible = false,
                Margin = new Thickness(0d, 14d, 0d, 0d),
                Padding = new Thickness(22d, 22d, 22d, 22d),
                Classes = { "transferCard" },
            }, "TransfersFilteredEmptyState");
            var filteredEmptyStack = new StackPanel { Spacing = 10d };
            filteredEmptyState.Child = filteredEmptyStack;

            var filteredEmptyText = LocalizedText(serviceProvider, "Transfers_Filtered_Empty");
            filteredEmptyText.FontSize = 13d;
            filteredEmptyText.FontWeight = FontWeight.Medium;
            filteredEmptyText.Bind(TextBlock.ForegroundProperty, Dynamic("Fg0Brush"));
            filteredEmptyText.TextWrapping = TextWrapping.Wrap;
            filteredEmptyStack.Children.Add(filteredEmptyText);

            var clearFiltersButton = Named(nameScope, new Button { HorizontalAlignment = HorizontalAlignment.Left, Classes = { "ghost", "sm" } }, "TransfersClearFiltersButton");
            AutomationProperties.SetAutomationId(clearFiltersButton, "TransfersClearFiltersButton");
            Localize(clearFiltersButton, AutomationProperties.NameProperty, "Transfers_ClearFilters", serviceProvider);
            Localize(clearFiltersButton, ContentControl.ContentProperty, "Transfers_ClearFilters", serviceProvider);
            clearFiltersButton.Click += view.ClearFiltersClicked;
            filteredEmptyStack.Children.Add(clearFiltersButton);
            page.Children.Add(filteredEmptyState);

            // The scope is attached only after every element is registered. After Complete,
            // NameScope refuses further registrations, so any Named call added to this method must
            // come before this point.
            NameScope.SetNameScope(view, nameScope);
            nameScope.Complete();
        }

        /// <summary>
        /// Each call creates a new DynamicResourceExtension for the key; used both as a Setter
        /// value and as a binding source, it resolves the resource from the element's context and
        /// updates when the resource changes.
        /// </summary>
        private static DynamicResourceExtension Dynamic(string key) => new DynamicResourceExtension(key);

        /// <summary>
        /// Sets the element's own Name and registers it under the same name, so FindControl and
        /// name lookups through the view's scope both find it. NameScope refuses a name already
        /// registered for a different element, so names must be unique across the page.
        /// </summary>
        private static T Named<T>(INameScope nameScope, T element, string name) where T : StyledElement
        {
            element.Name = name;
            nameScope.Register(name, element);
            return element;
        }

        /// <summary>
        /// TrExtension may produce either a binding or a fixed value. A binding is attached so the
        /// property follows later changes to it, and any other value is stored once with SetValue.
        /// For example, "Transfers_Refresh" applied to a Button's Content yields whichever of the
        /// two the extension returns for that key.
        /// </summary>
        private static void Localize(AvaloniaObject target, AvaloniaProperty property, string key, IServiceProvider serviceProvider)
        {
            var value = new TrExtension(key).ProvideValue(serviceProvider);
            if (value is IBinding binding)
            {
                target.Bind(property, binding);
            }
            else
            {
                target.SetValue(property, value);
            }
        }

        /// <summary>
        /// With no class arguments, params passes an empty array and AddRange adds nothing, so a
        /// bare TextBlock with localized text is returned.
        /// </summary>
        private static TextBlock LocalizedText(IServiceProvider serviceProvider, string key, params string[] classes)
        {
            var textBlock = new TextBlock();
            Localize(textBlock, TextBlock.TextProperty, key, serviceProvider);
            textBlock.Classes.AddRange(classes);
            return textBlock;
        }

        /// <summary>
        /// Builds one segment tab: the element name doubles as its automation id, the text key
        /// feeds both the accessible name and the visible label, and the given handler is attached
        /// to Click. The tab is returned unchecked, so callers set IsChecked for the default
        /// choice.
        /// </summary>
        private static ToggleButton FilterTab(INameScope nameScope, IServiceProvider serviceProvider, string name, string textKey, EventHandler<RoutedEventArgs> clicked)
        {
            var tab = Named(nameScope, new ToggleButton { Classes = { "segTab" } }, name);
            AutomationProperties.SetAutomationId(tab, name);
            Localize(tab, AutomationProperties.NameProperty, textKey, serviceProvider);
            Localize(tab, ContentControl.ContentProperty, textKey, serviceProvider);
            tab.Click += clicked;
            return tab;
        }
    }
}
