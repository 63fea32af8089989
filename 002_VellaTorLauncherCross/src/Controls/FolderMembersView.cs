/*
 * Builds the folders page in code rather than from markup: it adds styles, a row template, and a
 * scrolling column holding a header, filter chips, the folder list card, a caption, a "no match"
 * panel and an empty-state view. Each element that other code may need is registered under a name
 * in one NameScope, which is attached to the control and completed only after every registration.
 * Visible text comes from localization keys through Translate, and colors come from dynamic
 * resource keys through Res, so both can follow later changes. Several parts start hidden, and the
 * click handlers are wired here.
 */
using System;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Media.Transformation;
using Avalonia.Styling;
using VellaTor.Launcher.Cross.Localization;

namespace VellaTor.Launcher.Cross.Controls
{
    public partial class FolderMembersView : UserControl
    {
        /// <summary>
        /// Runs the whole build in a fixed order: styles, then the row template, then the content
        /// tree, and finally the name scope. It is meant to run once per control, because a second
        /// run would add the "WideFolderRow" resource key and the registered names again, and both
        /// the resource dictionary and the scope reject duplicate keys.
        /// </summary>
        private void BuildLayout()
        {
            // Every Named call in the helpers below registers into this one scope, so names must
            // be unique across the whole page, not just within one section.
            var scope = new NameScope();

            // Avalonia gives later styles in a collection precedence over earlier ones at equal
            // priority, so the order here is base styles, then page styles, then override styles,
            // with the last group winning any conflict.
            Styles.Add(CreateBaseStyles());
            foreach (var style in CreatePageStyles())
                Styles.Add(style);
            Styles.Add(CreateOverrideStyles());

            // One template instance is both stored as a resource and used as the list's
            // ItemTemplate below, so every row is built from the same definition.
            var wideFolderRow = CreateWideFolderRowTemplate();
            // ResourceDictionary.Add throws on an existing key, which is one reason BuildLayout
            // cannot be repeated on the same control.
            Resources.Add("WideFolderRow", wideFolderRow);

            // MaxWidth caps the column at 1180 on wide windows, while Stretch lets it fill
            // narrower ones. The 48 bottom margin leaves space after the last element when
            // scrolled to the end.
            var pageContent = Named(scope, "PageContent", new StackPanel
            {
                Margin = new Thickness(28, 20, 28, 48),
                Spacing = 0,
                MaxWidth = 1180,
                HorizontalAlignment = HorizontalAlignment.Stretch
            });

            // Disabling horizontal scrolling makes the viewer measure its content at the viewport
            // width, so wide text trims or wraps instead of scrolling sideways. Only vertical
            // scrolling appears, and only when the content is taller than the window.
            Content = new ScrollViewer
            {
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                HorizontalContentAlignment = HorizontalAlignment.Stretch,
                Content = pageContent
            };

            // The children are stacked top to bottom in the order added: header, filter bar, list
            // card, unread caption, filter-empty panel, empty state.
            pageContent.Children.Add(CreatePageHeader(scope));
            pageContent.Children.Add(CreateFilterBar(scope));

            // The list is registered by name and given the shared row template, but no items
            // source is set here.
            var foldersList = Named(scope, "FoldersList", new ItemsControl
            {
                ItemTemplate = wideFolderRow
            });
            // The automation id repeats the element name so UI automation tools can find the list
            // by a stable id.
            AutomationProperties.SetAutomationId(foldersList, "FoldersList");

            var listStack = new StackPanel();
            listStack.Children.Add(foldersList);

            // ClipToBounds with a corner radius of 14 keeps child row backgrounds, including the
            // hover color of the folderRow style, inside the card's rounded outline.
            var listCard = Named(scope, "FoldersListCard", new Border
            {
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(14),
                ClipToBounds = true,
                Child = listStack
            });
            // Both brushes are bound as dynamic resources, so the card recolors when those
            // resource keys change, for example on a theme switch.
            listCard.Bind(Border.BackgroundProperty, Res("Ink2Brush"));
            listCard.Bind(Border.BorderBrushProperty, Res("Line2Brush"));
            pageContent.Children.Add(listCard);

            // The caption starts hidden and its text comes from a localization key. Only its
            // visibility is set here, so any later change to it has to find it by name or field.
            var unreadCaption = Named(scope, "FoldersUnreadCaption", new TextBlock());
            unreadCaption.Classes.Add("listCaption");
            AutomationProperties.SetAutomationId(unreadCaption, "FoldersUnreadCaption");
            Translate(unreadCaption, TextBlock.TextProperty, "Folders_Caption_Unread");
            unreadCaption.IsVisible = false;
            pageContent.Children.Add(unreadCaption);

            // The filter-empty panel sits between the caption and the empty state, so at most the
            // list and one of these messages appear in that slot, depending on which ones are made
            // visible.
            pageContent.Children.Add(CreateFilterEmpty(scope));

            // The empty-state view uses the "folders" icon kind. Its headline, body and
            // call-to-action text are all localized, using keys under the Members_ prefix.
            var emptyState = Named(scope, "FoldersEmptyState", new EmptyStateView
            {
                IconKind = "folders"
            });
            Translate(emptyState, EmptyStateView.HeadlineProperty, "Members_Empty_Headline");
            Translate(emptyState, EmptyStateView.BodyProperty, "Members_Empty_Body");
            Translate(emptyState, EmptyStateView.PrimaryCtaTextProperty, "Members_Empty_Cta");
            // The view is hidden at build time. Its 12 top margin matches the filter-empty panel
            // so either one sits the same distance below the list.
            emptyState.IsVisible = false;
            emptyState.Margin = new Thickness(0, 12, 0, 0);
            pageContent.Children.Add(emptyState);

            // The scope is attached to this control before Complete is called. After Complete,
            // Avalonia's NameScope refuses further registrations, so all Named calls must already
            // have run.
            NameScope.SetNameScope(this, scope);
            scope.Complete();
        }

        /// <summary>
        /// Builds a two-column header: the title block in the Auto column, and a right-aligned
        /// wrapping row of action buttons in the star column that takes the remaining width.
        /// </summary>
        private Grid CreatePageHeader(INameScope scope)
        {
            // The 12 bottom margin works together with the filter bar's -6 top margin, leaving a
            // net gap of 6 between header and chips.
            var pageHeader = Named(scope, "PageHeader", new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("Auto,*"),
                ColumnSpacing = 18,
                Margin = new Thickness(0, 0, 0, 12)
            });

            // Capping the title stack at 350 limits how wide the Auto column can grow, so long
            // localized titles wrap instead of squeezing the action buttons.
            var titleStack = new StackPanel { MinWidth = 0, MaxWidth = 350 };

            // Eyebrow and title both wrap, and each is named so its text or visibility can be
            // looked up later.
            var eyebrow = Named(scope, "FoldersEyebrow", new TextBlock());
            Translate(eyebrow, TextBlock.TextProperty, "Folders_Page_Eyebrow");
            eyebrow.Classes.Add("pageEyebrow");
            eyebrow.TextWrapping = TextWrapping.Wrap;
            titleStack.Children.Add(eyebrow);

            var title = Named(scope, "FoldersTitle", new TextBlock());
            Translate(title, TextBlock.TextProperty, "Folders_Page_Title");
            title.Classes.Add("pageTitle");
            title.TextWrapping = TextWrapping.Wrap;
            titleStack.Children.Add(title);

            // An inner grid puts the subtitle in a star column and the help hint in an Auto column
            // beside it, so the hint stays next to the text rather than at the far edge.
            var subtitleGrid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("*,Auto"),
                ColumnSpacing = 10,
                HorizontalAlignment = HorizontalAlignment.Left
            };

            var subtitle = new TextBlock();
            Grid.SetColumn(subtitle, 0);
            Translate(subtitle, TextBlock.TextProperty, "Folders_Page_Subtitle");
            subtitle.Classes.Add("pageSubtitle");
            subtitleGrid.Children.Add(subtitle);

            // The hint's title and summary are localized, while its link is a fixed string set
            // directly.
            var helpHint = new HelpHint();
            Grid.SetColumn(helpHint, 1);
            Translate(helpHint, HelpHint.HelpTitleProperty, "Folders_SharingHelpTitle");
            Translate(helpHint, HelpHint.SummaryProperty, "Folders_SharingHelpSummary");
            helpHint.Url = "https://support.example/help/folder-sharing";
            helpHint.VerticalAlignment = VerticalAlignment.Center;
            subtitleGrid.Children.Add(helpHint);

            titleStack.Children.Add(subtitleGrid);
            pageHeader.Children.Add(titleStack);

            // A WrapPanel lets the buttons move to a new line when the star column becomes too
            // narrow. The 8 right and bottom margins on each button space them both across and
            // between wrapped lines.
            var actions = new WrapPanel
            {
                Orientation = Orientation.Horizontal,
                VerticalAlignment = VerticalAlignment.Top,
                HorizontalAlignment = HorizontalAlignment.Right
            };
            Grid.SetColumn(actions, 1);

            // "Mark all read" starts hidden. Only its handler is attached here, so showing it
            // depends on code that looks it up by name.
            var markAllRead = Named(scope, "MarkAllFoldersReadButton", new Button());
            AutomationProperties.SetAutomationId(markAllRead, "MarkAllFoldersReadButton");
            Translate(markAllRead, ContentControl.ContentProperty, "FolderUpdates_MarkRead");
            markAllRead.Classes.Add("ghost");
            markAllRead.Classes.Add("sm");
            markAllRead.Padding = new Thickness(12, 0, 12, 0);
            markAllRead.Margin = new Thickness(0, 0, 8, 8);
            markAllRead.IsVisible = false;
            markAllRead.Click += MarkAllFoldersReadClicked;
            actions.Children.Add(markAllRead);

            // The join button uses the extra "hdr" class on top of ghost and sm. It is the only
            // header button with no padding override, so its padding comes from its styles.
            var joinFolder = Named(scope, "JoinFolderButton", new Button());
            AutomationProperties.SetAutomationId(joinFolder, "JoinFolderButton");
            Translate(joinFolder, ContentControl.ContentProperty, "Devices_JoinFolder");
            joinFolder.Classes.Add("ghost");
            joinFolder.Classes.Add("sm");
            joinFolder.Classes.Add("hdr");
            joinFolder.Margin = new Thickness(0, 0, 8, 8);
            joinFolder.Click += JoinFolderClicked;
            actions.Children.Add(joinFolder);

            // The add button is an AddFolderMenuButton with two handlers: Click for the plain
            // action, and ServerFolderRequested for the server-folder option the control raises.
            var addFolder = Named(scope, "AddFolderButton", new AddFolderMenuButton());
            AutomationProperties.SetAutomationId(addFolder, "AddFolderButton");
            Translate(addFolder, ContentControl.ContentProperty, "Dash_AddFolder");
            addFolder.Classes.Add("primary");
            addFolder.Padding = new Thickness(12, 0, 12, 0);
            // The add button is last in the row, so it has no right margin, only the 8 bottom
            // margin used for wrapped lines.
            addFolder.Margin = new Thickness(0, 0, 0, 8);
            addFolder.Click += AddFolderClicked;
            addFolder.ServerFolderRequested += AddServerFolderClicked;
            actions.Children.Add(addFolder);

            pageHeader.Children.Add(actions);
            return pageHeader;
        }

        /// <summary>
        /// Builds the pill-shaped chip strip in a fixed order: All, NewFiles, Owned, Shared,
        /// NeedsAttention. The "All" chip starts with the "selected" class, so it is the active
        /// filter at build time.
        /// </summary>
        private Border CreateFilterBar(INameScope scope)
        {
            var filterRow = Named(scope, "FilterRow", new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 2
            });

            // Only "All" gets "selected" here. Any later selection change has to move that class
            // between the chips.
            var filterAll = CreateFilterButton(scope, "All");
            filterAll.Classes.Add("selected");
            filterRow.Children.Add(filterAll);
            filterRow.Children.Add(CreateFilterButton(scope, "NewFiles"));
            filterRow.Children.Add(CreateFilterButton(scope, "Owned"));
            filterRow.Children.Add(CreateFilterButton(scope, "Shared"));
            filterRow.Children.Add(CreateFilterButton(scope, "NeedsAttention"));

            // Left alignment makes the border hug the chips instead of stretching across the page.
            // The -6 top margin pulls it up into the header's 12 bottom margin, and 14 below
            // separates it from the list card.
            var filterBar = new Border
            {
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(10),
                Padding = new Thickness(3),
                HorizontalAlignment = HorizontalAlignment.Left,
                Margin = new Thickness(0, -6, 0, 14),
                Child = filterRow
            };
            filterBar.Bind(Border.BackgroundProperty, Res("Ink2Brush"));
            filterBar.Bind(Border.BorderBrushProperty, Res("LineBrush"));
            return filterBar;
        }

        /// <summary>
        /// Builds one filter chip from a filter key, such as "NewFiles": the button is named
        /// FilterNewFilesButton, its automation id is FolderFilter_NewFiles, its label key is
        /// Folders_Filter_NewFiles, and its count TextBlock is named FilterNewFilesCount.
        /// </summary>
        private Button CreateFilterButton(INameScope scope, string filter)
        {
            var button = Named(scope, "Filter" + filter + "Button", new Button());
            button.Classes.Add("filterChip");
            // The filter key is stored in Tag, so a single FilterClicked handler can tell which
            // chip raised the click.
            button.Tag = filter;
            AutomationProperties.SetAutomationId(button, "FolderFilter_" + filter);
            button.Click += FilterClicked;

            var label = new TextBlock();
            Translate(label, TextBlock.TextProperty, "Folders_Filter_" + filter);
            label.VerticalAlignment = VerticalAlignment.Center;

            // The count TextBlock starts with no text. It is registered by name so its value, and
            // classes such as "hasNew" from the page styles, can be set later.
            var count = Named(scope, "Filter" + filter + "Count", new TextBlock());
            count.Classes.Add("filterCount");
            count.VerticalAlignment = VerticalAlignment.Center;

            // Label and count sit side by side, 5 apart, as the button's whole content.
            var content = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 5
            };
            content.Children.Add(label);
            content.Children.Add(count);
            button.Content = content;
            return button;
        }

        /// <summary>
        /// Builds the hidden "no match" panel: one message per filter except All, in the order
        /// Owned, Shared, NewFiles, NeedsAttention, all hidden, followed by a reset button. Showing
        /// the panel and the message for the active filter is left to code that finds them by name.
        /// </summary>
        private Border CreateFilterEmpty(INameScope scope)
        {
            var stack = new StackPanel { Spacing = 10 };
            stack.Children.Add(CreateFilterEmptyText(scope, "Owned"));
            stack.Children.Add(CreateFilterEmptyText(scope, "Shared"));
            stack.Children.Add(CreateFilterEmptyText(scope, "NewFiles"));
            stack.Children.Add(CreateFilterEmptyText(scope, "NeedsAttention"));

            // The reset button's name differs from its automation id, "FoldersFilterResetButton"
            // versus "FoldersFilterReset", so lookups by name and by automation id need different
            // strings.
            var resetButton = Named(scope, "FoldersFilterResetButton", new Button());
            AutomationProperties.SetAutomationId(resetButton, "FoldersFilterReset");
            resetButton.Classes.Add("ghost");
            resetButton.Classes.Add("sm");
            resetButton.HorizontalAlignment = HorizontalAlignment.Center;
            Translate(resetButton, ContentControl.ContentProperty, "Folders_Filter_ShowAll");
            resetButton.Click += FilterResetClicked;
            stack.Children.Add(resetButton);

            // The border's name "FoldersFilterEmpty" is also the prefix of the message names, such
            // as "FoldersFilterEmptyOwned". The names stay distinct, so registering them in one
            // scope does not clash.
            var filterEmpty = Named(scope, "FoldersFilterEmpty", new Border());
            AutomationProperties.SetAutomationId(filterEmpty, "FoldersFilterEmpty");
            filterEmpty.Classes.Add("filterEmpty");
            // The panel is hidden on creation and relies on the "filterEmpty" page style for its
            // background, border, radius and padding.
            filterEmpty.IsVisible = false;
            filterEmpty.Margin = new Thickness(0, 12, 0, 0);
            filterEmpty.Child = stack;
            return filterEmpty;
        }

        /// <summary>
        /// Creates one message for a filter. For example, "Shared" gives the name
        /// FoldersFilterEmptyShared, the automation id FoldersFilterEmpty_Shared and the text key
        /// Folders_Filter_NoMatch_Shared. Each message starts hidden.
        /// </summary>
        private static TextBlock CreateFilterEmptyText(INameScope scope, string filter)
        {
            var text = Named(scope, "FoldersFilterEmpty" + filter, new TextBlock());
            AutomationProperties.SetAutomationId(text, "FoldersFilterEmpty_" + filter);
            Translate(text, TextBlock.TextProperty, "Folders_Filter_NoMatch_" + filter);
            text.IsVisible = false;
            return text;
        }

        /// <summary>
        /// Returns the page's styles in order. Because later rules win at equal priority, a rule
        /// placed further down overrides an earlier one for the same property, and several rules
        /// below depend on that.
        /// </summary>
        private static IStyle[] CreatePageStyles()
        {
            // Pill shapes use a corner radius of 999, which is larger than half of any height here
            // (for example 32), so the ends render fully rounded.
            return new IStyle[]
            {
                Rule(x => x.OfType<Button>().Class("filterChip"),
                    (TemplatedControl.BackgroundProperty, Brushes.Transparent),
                    (TemplatedControl.BorderThicknessProperty, new Thickness(1)),
                    (TemplatedControl.BorderBrushProperty, Brushes.Transparent),
                    (TemplatedControl.ForegroundProperty, Res("Fg2Brush")),
                    (TemplatedControl.FontSizeProperty, 13d),
                    (TemplatedControl.PaddingProperty, new Thickness(12, 0, 12, 0)),
                    (Layoutable.MinHeightProperty, 32d),
                    (TemplatedControl.CornerRadiusProperty, new CornerRadius(999)),
                    (ContentControl.VerticalContentAlignmentProperty, VerticalAlignment.Center)),
                Rule(x => x.OfType<Button>().Class("filterChip").Class("selected"),
                    (TemplatedControl.BackgroundProperty, Res("TetherSurfaceBrush")),
                    (TemplatedControl.BorderBrushProperty, Res("TetherSurfaceBrush")),
                    (TemplatedControl.ForegroundProperty, Res("TetherBrush"))),
                Rule(x => x.OfType<TextBlock>().Class("filterCount"),
                    (TextBlock.FontSizeProperty, 11d),
                    (Visual.OpacityProperty, 0.7)),
                Rule(x => x.OfType<TextBlock>().Class("filterCount").Class("hasNew"),
                    (Visual.OpacityProperty, 1d),
                    (TextBlock.FontWeightProperty, FontWeight.SemiBold),
                    (TextBlock.ForegroundProperty, Res("TetherBrush"))),
                Rule(x => x.OfType<TextBlock>().Class("rowChev"),
                    (TextBlock.TextProperty, "›"),
                    (TextBlock.FontSizeProperty, 15d),
                    (TextBlock.ForegroundProperty, Res("Fg2Brush")),
                    (Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center),
                    (InputElement.IsHitTestVisibleProperty, false),
                    (Visual.RenderTransformProperty, TransformOperations.Parse("rotate(0deg)"))),
                Rule(x => x.OfType<TextBlock>().Class("rowChev").Class("open"),
                    (Visual.RenderTransformProperty, TransformOperations.Parse("rotate(90deg)"))),
                Rule(x => x.OfType<TextBlock>().Class("colHead"),
                    (TextBlock.FontFamilyProperty, Res("FontSans")),
                    (TextBlock.FontSizeProperty, 11d),
                    (TextBlock.FontWeightProperty, FontWeight.SemiBold),
                    (TextBlock.LetterSpacingProperty, 0.75),
                    (TextBlock.ForegroundProperty, Res("Fg3Brush")),
                    (Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center),
                    (TextBlock.TextTrimmingProperty, TextTrimming.CharacterEllipsis)),
                Rule(x => x.OfType<Border>().Class("folderRow"),
                    (Border.BackgroundProperty, Brushes.Transparent),
                    (Border.BorderBrushProperty, Res("LineBrush")),
                    (Border.BorderThicknessProperty, new Thickness(0, 1, 0, 0)),
                    (Decorator.PaddingProperty, new Thickness(16, 10, 14, 10)),
                    (Layoutable.MinHeightProperty, 64d)),
                Rule(x => x.OfType<Border>().Class("folderRow").Class(":pointerover"),
                    (Border.BackgroundProperty, Res("Ink3Brush"))),
                Rule(x => x.OfType<TextBlock>().Class("folderName"),
                    (TextBlock.FontSizeProperty, 15d),
                    (TextBlock.FontWeightProperty, FontWeight.SemiBold),
                    (TextBlock.ForegroundProperty, Res("Fg0Brush")),
                    (TextBlock.TextTrimmingProperty, TextTrimming.CharacterEllipsis)),
                Rule(x => x.OfType<TextBlock>().Class("folderPath"),
                    (TextBlock.FontFamilyProperty, Res("FontMono")),
                    (TextBlock.FontSizeProperty, 11d),
                    (TextBlock.ForegroundProperty, Res("Fg3Brush")),
                    (TextBlock.TextTrimmingProperty, TextTrimming.CharacterEllipsis)),
                Rule(x => x.OfType<TextBlock>().Class("ownerLabel"),
                    (TextBlock.FontSizeProperty, 11d),
                    (TextBlock.ForegroundProperty, Res("Fg2Brush")),
                    (Layoutable.MarginProperty, new Thickness(0, 2, 0, 0)),
                    (TextBlock.TextTrimmingProperty, TextTrimming.CharacterEllipsis)),
                Rule(x => x.OfType<Border>().Class("dirBadge"),
                    (Border.CornerRadiusProperty, new CornerRadius(999)),
                    (Border.BorderThicknessProperty, new Thickness(1)),
                    (Decorator.PaddingProperty, new Thickness(7, 2, 7, 2)),
                    (Layoutable.MarginProperty, new Thickness(0, 2, 8, 0)),
                    (Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center)),
                Rule(x => x.OfType<Border>().Class("dirOut"),
                    (Border.BackgroundProperty, Res("TetherSurfaceBrush")),
                    (Border.BorderBrushProperty, Res("TetherSoftBrush"))),
                Rule(x => x.OfType<Border>().Class("dirIn"),
                    (Border.BackgroundProperty, Res("TestIdleBgBrush")),
                    (Border.BorderBrushProperty, Res("TestIdleBorderBrush"))),
                Rule(x => x.OfType<Border>().Class("dirBadge").Descendant().OfType<TextBlock>(),
                    (TextBlock.FontSizeProperty, 11d),
                    (TextBlock.FontWeightProperty, FontWeight.SemiBold),
                    (TextBlock.LetterSpacingProperty, 0.6),
                    (Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center)),
                Rule(x => x.OfType<TextBlock>().Class("colValue"),
                    (TextBlock.FontSizeProperty, 13d),
                    (TextBlock.ForegroundProperty, Res("Fg2Brush")),
                    (Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center),
                    (TextBlock.TextTrimmingProperty, TextTrimming.CharacterEllipsis)),
                Rule(x => x.OfType<Border>().Class("miniAvatar"),
                    (Layoutable.WidthProperty, 26d),
                    (Layoutable.HeightProperty, 26d),
                    (Border.CornerRadiusProperty, new CornerRadius(13)),
                    (Layoutable.MarginProperty, new Thickness(-6, 0, 0, 0)),
                    (Border.BorderThicknessProperty, new Thickness(2)),
                    (Border.BorderBrushProperty, Res("Ink2Brush")),
                    (Border.BackgroundProperty, Res("TetherSurfaceBrush"))),
                Rule(x => x.OfType<Border>().Class("miniAvatar").Child().OfType<TextBlock>(),
                    (TextBlock.FontSizeProperty, 11d),
                    (TextBlock.ForegroundProperty, Res("TetherBrush")),
                    (Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Center),
                    (Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center)),
                Rule(x => x.OfType<Button>().Class("rowAction"),
                    (TemplatedControl.BorderThicknessProperty, new Thickness(1)),
                    (TemplatedControl.BorderBrushProperty, Res("LineBrush")),
                    (TemplatedControl.BackgroundProperty, Res("Ink2Brush")),
                    (TemplatedControl.ForegroundProperty, Res("Fg0Brush")),
                    (TemplatedControl.FontSizeProperty, 13d),
                    (TemplatedControl.PaddingProperty, new Thickness(10, 0, 10, 0)),
                    (Layoutable.MinHeightProperty, 32d),
                    (TemplatedControl.CornerRadiusProperty, new CornerRadius(999)),
                    (ContentControl.VerticalContentAlignmentProperty, VerticalAlignment.Center)),
                Rule(x => x.OfType<Button>().Class("rowAction").Class(":pointerover"),
                    (TemplatedControl.BackgroundProperty, Res("Ink3Brush"))),
                Rule(x => x.OfType<ToggleButton>().Class("kebab"),
                    (Layoutable.WidthProperty, 32d),
                    (Layoutable.HeightProperty, 32d),
                    (TemplatedControl.PaddingProperty, new Thickness(0)),
                    (TemplatedControl.CornerRadiusProperty, new CornerRadius(9)),
                    (TemplatedControl.BackgroundProperty, Brushes.Transparent),
                    (TemplatedControl.ForegroundProperty, Res("Fg2Brush")),
                    (TemplatedControl.BorderThicknessProperty, new Thickness(0))),
                Rule(x => x.OfType<ToggleButton>().Class("kebab").Class(":pointerover")
                        .Template().OfType<ContentPresenter>().Name("PART_ContentPresenter"),
                    (ContentPresenter.BackgroundProperty, Res("Ink3Brush")),
                    (ContentPresenter.ForegroundProperty, Res("Fg0Brush"))),
                Rule(x => x.OfType<ToggleButton>().Class("kebab").Class(":checked"),
                    (TemplatedControl.BackgroundProperty, Res("TetherSurfaceBrush")),
                    (TemplatedControl.ForegroundProperty, Res("Fg1Brush"))),
                Rule(x => x.OfType<ToggleButton>().Class("kebab").Class(":checked")
                        .Template().OfType<ContentPresenter>().Name("PART_ContentPresenter"),
                    (ContentPresenter.BackgroundProperty, Res("TetherSurfaceBrush")),
                    (ContentPresenter.ForegroundProperty, Res("Fg1Brush"))),
                Rule(x => x.OfType<ToggleButton>().Class("kebab").Class(":checked").Class(":pointerover")
                        .Template().OfType<ContentPresenter>().Name("PART_ContentPresenter"),
                    (ContentPresenter.BackgroundProperty, Res("TetherSurfaceBrush")),
                    (ContentPresenter.ForegroundProperty, Res("Fg1Brush"))),
                Rule(x => x.OfType<ToggleButton>().Class("kebab").Class(":checked").Class(":pressed")
                        .Template().OfType<ContentPresenter>().Name("PART_ContentPresenter"),
                    (ContentPresenter.BackgroundProperty, Res("TetherSurfaceBrush")),
                    (ContentPresenter.ForegroundProperty, Res("Fg1Brush"))),
                Rule(x => x.OfType<Border>().Class("inlineActions"),
                    (Border.BackgroundProperty, Res("Ink2Brush")),
                    (Border.BorderBrushProperty, Res("LineBrush")),
                    (Border.BorderThicknessProperty, new Thickness(1)),
                    (Border.CornerRadiusProperty, new CornerRadius(9)),
                    (Decorator.PaddingProperty, new Thickness(8)),
                    (Layoutable.MarginProperty, new Thickness(52, 10, 0, 0))),
                Rule(x => x.OfType<Button>().Class("inlineAction"),
                    (Layoutable.MarginProperty, new Thickness(0, 3, 6, 3)),
                    (TemplatedControl.BackgroundProperty, Brushes.Transparent),
                    (TemplatedControl.ForegroundProperty, Res("Fg1Brush")),
                    (TemplatedControl.FontSizeProperty, 13d),
                    (TemplatedControl.PaddingProperty, new Thickness(10, 0, 10, 0)),
                    (Layoutable.MinHeightProperty, 32d),
                    (TemplatedControl.CornerRadiusProperty, new CornerRadius(999)),
                    (ContentControl.VerticalContentAlignmentProperty, VerticalAlignment.Center),
                    (TemplatedControl.BorderThicknessProperty, new Thickness(1)),
                    (TemplatedControl.BorderBrushProperty, Res("Line3Brush"))),
                Rule(x => x.OfType<Button>().Class("inlineAction").Class(":pointerover"),
                    (TemplatedControl.BackgroundProperty, Res("Ink3Brush"))),
                Rule(x => x.OfType<Button>().Class("inlineAction").Class("dangerAction"),
                    (Layoutable.MarginProperty, new Thickness(0, 3, 6, 3)),
                    (TemplatedControl.BorderBrushProperty, Res("Line2Brush")),
                    (TemplatedControl.ForegroundProperty, Res("FailedBrush"))),
                Rule(x => x.OfType<Button>().Class("statusDetails"),
                    (TemplatedControl.BackgroundProperty, Brushes.Transparent),
                    (TemplatedControl.BorderThicknessProperty, new Thickness(0)),
                    (TemplatedControl.PaddingProperty, new Thickness(4, 6, 4, 6)),
                    (ContentControl.HorizontalContentAlignmentProperty, HorizontalAlignment.Left)),
                Rule(x => x.OfType<Button>().Class("statusDetails").Class(":pointerover"),
                    (TemplatedControl.BackgroundProperty, Res("Ink3Brush"))),
                Rule(x => x.OfType<TextBlock>().Class("folderName"),
                    (TextBlock.FontWeightProperty, FontWeight.Normal)),
                Rule(x => x.OfType<TextBlock>().Class("folderName").Class("unread"),
                    (TextBlock.FontWeightProperty, FontWeight.Bold)),
                Rule(x => x.OfType<Ellipse>().Class("unreadDot"),
                    (Layoutable.WidthProperty, 7d),
                    (Layoutable.HeightProperty, 7d),
                    (Shape.FillProperty, Res("SignalBrush")),
                    (Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center)),
                Rule(x => x.OfType<Border>().Class("unreadCount"),
                    (Border.BackgroundProperty, Res("TetherBrush")),
                    (Border.CornerRadiusProperty, new CornerRadius(9)),
                    (Layoutable.MinWidthProperty, 18d),
                    (Layoutable.HeightProperty, 18d),
                    (Decorator.PaddingProperty, new Thickness(5, 0, 5, 0)),
                    (Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center)),
                Rule(x => x.OfType<Border>().Class("unreadCount").Child().OfType<TextBlock>(),
                    (TextBlock.FontSizeProperty, 11d),
                    (TextBlock.FontWeightProperty, FontWeight.SemiBold),
                    (TextBlock.ForegroundProperty, Res("BtnPrimaryFgBrush")),
                    (Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Center),
                    (Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center)),
                Rule(x => x.OfType<TextBlock>().Class("whoLine"),
                    (TextBlock.FontSizeProperty, 13d),
                    (TextBlock.ForegroundProperty, Res("Fg2Brush")),
                    (TextBlock.TextTrimmingProperty, TextTrimming.CharacterEllipsis),
                    (Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center)),
                Rule(x => x.OfType<TextBlock>().Class("statusSecond"),
                    (TextBlock.FontSizeProperty, 11d),
                    (TextBlock.ForegroundProperty, Res("Fg2Brush")),
                    (Layoutable.MarginProperty, new Thickness(17, 0, 0, 0)),
                    (TextBlock.TextTrimmingProperty, TextTrimming.CharacterEllipsis)),
                Rule(x => x.OfType<Button>().Class("pauseToggle"),
                    (Layoutable.WidthProperty, 32d),
                    (Layoutable.MinHeightProperty, 32d),
                    (TemplatedControl.PaddingProperty, new Thickness(0)),
                    (TemplatedControl.CornerRadiusProperty, new CornerRadius(8)),
                    (TemplatedControl.BackgroundProperty, Brushes.Transparent),
                    (TemplatedControl.BorderThicknessProperty, new Thickness(0)),
                    (ContentControl.HorizontalContentAlignmentProperty, HorizontalAlignment.Center),
                    (ContentControl.VerticalContentAlignmentProperty, VerticalAlignment.Center)),
                Rule(x => x.OfType<Button>().Class("pauseToggle").Class(":pointerover")
                        .Template().OfType<ContentPresenter>(),
                    (ContentPresenter.BackgroundProperty, Res("Ink3Brush"))),
                Rule(x => x.OfType<TextBlock>().Class("listCaption"),
                    (TextBlock.FontSizeProperty, 11d),
                    (TextBlock.ForegroundProperty, Res("Fg2Brush")),
                    (TextBlock.TextWrappingProperty, TextWrapping.Wrap),
                    (Layoutable.MarginProperty, new Thickness(2, 8, 2, 0))),
                Rule(x => x.OfType<Button>().Class("statusChip"),
                    (TemplatedControl.BackgroundProperty, Brushes.Transparent),
                    (TemplatedControl.BorderThicknessProperty, new Thickness(0)),
                    (TemplatedControl.CornerRadiusProperty, new CornerRadius(6)),
                    (TemplatedControl.PaddingProperty, new Thickness(2)),
                    (Layoutable.MinHeightProperty, 0d),
                    (ContentControl.HorizontalContentAlignmentProperty, HorizontalAlignment.Left)),
                Rule(x => x.OfType<Button>().Class("inlineAction").Class("statusAction"),
                    (Layoutable.MarginProperty, new Thickness(0, 1, 0, 0)),
                    (TemplatedControl.FontSizeProperty, 11d),
                    (TemplatedControl.FontWeightProperty, FontWeight.Medium),
                    (TemplatedControl.BackgroundProperty, Brushes.Transparent),
                    (TemplatedControl.ForegroundProperty, Res("TetherDeepBrush")),
                    (TemplatedControl.PaddingProperty, new Thickness(17, 0, 0, 0)),
                    (Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Left)),
                Rule(x => x.OfType<Button>().Class("statusChip").Class(":pointerover"),
                    (TemplatedControl.BackgroundProperty, Res("Ink3Brush"))),
                Rule(x => x.OfType<MenuItem>().Class("danger"),
                    (TemplatedControl.ForegroundProperty, Res("FailedBrush"))),
                Rule(x => x.OfType<Border>().Class("filterEmpty"),
                    (Border.BackgroundProperty, Res("Ink2Brush")),
                    (Border.BorderBrushProperty, Res("LineBrush")),
                    (Border.BorderThicknessProperty, new Thickness(1)),
                    (Border.CornerRadiusProperty, new CornerRadius(13)),
                    (Decorator.PaddingProperty, new Thickness(18, 22, 18, 22))),
                Rule(x => x.OfType<Border>().Class("filterEmpty").Descendant().OfType<TextBlock>(),
                    (TextBlock.FontSizeProperty, 15d),
                    (TextBlock.ForegroundProperty, Res("Fg2Brush")),
                    (Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Center),
                    (TextBlock.TextAlignmentProperty, TextAlignment.Center),
                    (TextBlock.TextWrappingProperty, TextWrapping.Wrap)),
            };
        }

        /// <summary>
        /// Builds a Style from a selector function and a list of property and value pairs, adding
        /// one Setter per pair in the given order. Values may be plain objects or dynamic resource
        /// extensions from Res, and the latter make the setter follow the resource key.
        /// </summary>
        private static Style Rule(Func<Selector?, Selector> selector, params (AvaloniaProperty Property, object Value)[] setters)
        {
            // Style calls the selector function with no starting selector, so each rule's chain,
            // such as OfType<Button>().Class(...), begins from scratch.
            var style = new Style(selector);
            foreach (var (property, value) in setters)
                style.Setters.Add(new Setter(property, value));
            return style;
        }

        /// <summary>
        /// Wraps a resource key in a DynamicResourceExtension. Used as a binding or setter value,
        /// it looks the key up through the resource tree and updates when the resource changes, so
        /// theme brushes and fonts are not fixed at build time.
        /// </summary>
        private static DynamicResourceExtension Res(string key) => new DynamicResourceExtension(key);

        /// <summary>
        /// Sets the element's Name and registers it in the scope under the same string, then
        /// returns the element so it can be used inline in an initializer. It must run before the
        /// scope is completed, and each name may be registered only once.
        /// </summary>
        private static T Named<T>(INameScope scope, string name, T element) where T : StyledElement
        {
            element.Name = name;
            scope.Register(name, element);
            return element;
        }

        /// <summary>
        /// Resolves a localization key by calling TrExtension.ProvideValue with a minimal service
        /// provider that names the target object and property. If the result is a binding, the
        /// property is bound to it and follows later changes. Any other result is set once as a
        /// plain value.
        /// </summary>
        private static void Translate(AvaloniaObject target, AvaloniaProperty property, string key)
        {
            // The context is built per call, so each translated property gets its own target
            // object and property pair.
            var value = new TrExtension(key).ProvideValue(new ValueTargetContext(target, property));
            if (value is IBinding binding)
                target.Bind(property, binding);
            else
                target.SetValue(property, value);
        }

        /// <summary>
        /// A minimal service provider that exposes only IProvideValueTarget, carrying the target
        /// object and property for markup-extension calls made from code.
        /// </summary>
        private sealed class ValueTargetContext : IServiceProvider, IProvideValueTarget
        {
            public ValueTargetContext(object targetObject, object targetProperty)
            {
                TargetObject = targetObject;
                TargetProperty = targetProperty;
            }

            public object TargetObject { get; }

            public object TargetProperty { get; }

            /// <summary>
            /// Only a request for IProvideValueTarget returns this object. Every other service type
            /// returns null, so an extension that needs other services gets nothing from here.
            /// </summary>
            public object? GetService(Type serviceType) =>
                serviceType == typeof(IProvideValueTarget) ? this : null;
        }
    }
}
