/*
 * Builds, in code, the visual tree for one folder row of the members view, and wires every
 * interactive part to handlers on the view that owns the template. Build_2 finds that view through
 * the service provider and assembles a five-column header from the tile, info, pause, status and
 * "more" builders, then adds the updates strip, the incoming-change banner and a collapsible
 * inline-actions panel. Almost every value is a binding against the row's DataContext, so the
 * built tree holds no folder data of its own. The "more" toggle is created first and passed on,
 * because the inline-actions panel binds its visibility to that toggle's IsChecked. Shared helpers
 * attach per-folder automation ids, translated text and stroke icons.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using System;
using Path = Avalonia.Controls.Shapes.Path;
using VellaTor.Launcher.Cross.Localization;

namespace VellaTor.Launcher.Cross.Controls;

public partial class FolderMembersView : UserControl
{
    private partial class XamlClosure_8
    {
        public static object Build_2(IServiceProvider serviceProvider)
        {
            // The root object is the FolderMembersView, so each handler below runs on that view
            // instance. If the provider has no IRootObjectProvider, the null result reaches
            // .RootObject and throws NullReferenceException.
            var view = (FolderMembersView)((IRootObjectProvider)serviceProvider.GetService(typeof(IRootObjectProvider))!).RootObject;

            var row = new Border();
            row.Classes.Add("folderRow");
            // The handler sits on the outer Border, so presses anywhere on the card reach it,
            // including presses on the tile, chip and action buttons inside it.
            row.AddHandler(InputElement.PointerPressedEvent, view.FolderCardPointerPressed);

            var rowStack = new StackPanel();
            row.Child = rowStack;

            // Column map: 0 tile (Auto), 1 name and info (star, takes the remaining width), 2
            // pause/resume (Auto), 3 status chip (fixed 170), 4 more toggle (Auto). Each builder
            // places its own root in its column with Grid.SetColumn; the tile panel does not, so
            // it stays in the default column 0.
            var header = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto,170,Auto"),
                ColumnSpacing = 12,
            };
            rowStack.Children.Add(header);

            header.Children.Add(BuildTilePanel(view));
            header.Children.Add(BuildInfoColumn(view, serviceProvider));
            header.Children.Add(BuildPausePanel(view, serviceProvider));
            header.Children.Add(BuildStatusColumn(view, serviceProvider));
            // BuildMoreColumn must run before BuildInlineActions, because it returns the toggle
            // that the inline panel binds its visibility to.
            header.Children.Add(BuildMoreColumn(view, serviceProvider, out var actionsToggle));

            var updatesStrip = new FolderUpdatesStrip { Margin = new Thickness(52, 0, 0, 0) };
            // The strip's DataContext is narrowed to the row's Updates object, so bindings inside
            // it resolve against that object and not against the row.
            updatesStrip[!StyledElement.DataContextProperty] = new Binding("Updates");
            rowStack.Children.Add(updatesStrip);

            var incomingBanner = new IncomingChangeBanner { Margin = new Thickness(52, 0, 0, 0) };
            incomingBanner[!StyledElement.DataContextProperty] = new Binding("IncomingChange");
            rowStack.Children.Add(incomingBanner);

            // The inline actions go last in rowStack, so when opened they show below the strip and
            // the banner.
            rowStack.Children.Add(BuildInlineActions(view, serviceProvider, actionsToggle));

            return row;
        }

        private static Panel BuildTilePanel(FolderMembersView view)
        {
            var panel = new Panel
            {
                VerticalAlignment = VerticalAlignment.Center,
                ClipToBounds = false,
            };

            var tile = new Button
            {
                Width = 36,
                Height = 36,
                Padding = new Thickness(0),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(9),
                VerticalAlignment = VerticalAlignment.Center,
            };
            tile.Classes.Add("folderTile");
            // BindClass turns the "in" style class on while IsIncoming is true and off while it is
            // false, so styles can restyle the tile for incoming folders.
            tile.BindClass("in", new Binding("IsIncoming"), null!);
            tile[!ToolTip.TipProperty] = new Binding("LocalPath");
            tile.AddHandler(Button.ClickEvent, view.OpenFolderClicked);
            tile.Content = CreateIcon(view, "IconFolder", 18);
            panel.Children.Add(tile);

            // Both arrows share the tile's Panel cell and overlap it. Which one shows depends only
            // on IsOutgoing and IsIncoming; if both were true, both would render stacked in the
            // same place.
            panel.Children.Add(CreateDirectionArrow(view, "IconArrowUp", "IsOutgoing", "FolderDirection_Out_{0}", false));
            panel.Children.Add(CreateDirectionArrow(view, "IconArrowDown", "IsIncoming", "FolderDirection_In_{0}", true));
            return panel;
        }

        private static Border CreateDirectionArrow(FolderMembersView view, string iconKey, string visibleWhen, string automationFormat, bool incoming)
        {
            // Hit testing stays on so the arrow can receive pointer hover and show its
            // DirectionTip tooltip.
            var arrow = new Border { IsHitTestVisible = true };
            arrow.Classes.Add("rowArrow");
            // The incoming arrow gets a fixed "in" class, unlike the tile, whose "in" class
            // follows a binding, so styles can tell the two arrows apart.
            if (incoming)
                arrow.Classes.Add("in");
            arrow[!Visual.IsVisibleProperty] = new Binding(visibleWhen);
            arrow[!ToolTip.TipProperty] = new Binding("DirectionTip");
            // The tooltip and the accessible name read the same DirectionTip value, so screen
            // readers announce what sighted users see on hover.
            arrow[!AutomationProperties.NameProperty] = new Binding("DirectionTip");
            SetAutomationId(arrow, automationFormat);

            var icon = CreateIcon(view, iconKey, 10);
            // These settings are applied after CreateIcon, so they layer over the size that
            // CreateIcon already set.
            icon.StrokeThickness = 2;
            icon.HorizontalAlignment = HorizontalAlignment.Center;
            icon.VerticalAlignment = VerticalAlignment.Center;
            arrow.Child = icon;
            return arrow;
        }

        private static StackPanel BuildInfoColumn(FolderMembersView view, IServiceProvider serviceProvider)
        {
            var info = new StackPanel
            {
                VerticalAlignment = VerticalAlignment.Center,
                Spacing = 0,
                MinWidth = 0,
            };
            Grid.SetColumn(info, 1);

            // Auto,*,Auto keeps the unread dot at the left and the count badge at the right while
            // the name takes the space between. MinWidth 0 lets the row shrink below its content's
            // natural width.
            var nameRow = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"),
                MinWidth = 0,
            };

            var unreadDot = new Ellipse { Margin = new Thickness(0, 0, 7, 0) };
            Grid.SetColumn(unreadDot, 0);
            unreadDot.Classes.Add("unreadDot");
            // The dot, the name's "unread" class and the count badge all follow Updates.HasUnread,
            // so they appear and disappear together.
            unreadDot[!Visual.IsVisibleProperty] = new Binding("Updates.HasUnread");
            nameRow.Children.Add(unreadDot);

            var name = new TextBlock();
            Grid.SetColumn(name, 1);
            name.Classes.Add("folderName");
            name.BindClass("unread", new Binding("Updates.HasUnread"), null!);
            name[!TextBlock.TextProperty] = new Binding("Name");
            name[!ToolTip.TipProperty] = new Binding("Name");
            SetAutomationId(name, "FolderName_{0}");
            nameRow.Children.Add(name);

            var unreadCount = new Border { Margin = new Thickness(7, 0, 0, 0) };
            Grid.SetColumn(unreadCount, 2);
            unreadCount.Classes.Add("unreadCount");
            unreadCount[!Visual.IsVisibleProperty] = new Binding("Updates.HasUnread");
            var unreadCountText = new TextBlock();
            unreadCountText[!TextBlock.TextProperty] = new Binding("Updates.UnreadCountText");
            unreadCount.Child = unreadCountText;
            nameRow.Children.Add(unreadCount);

            info.Children.Add(nameRow);

            var whoRow = new WrapPanel
            {
                Margin = new Thickness(0, 3, 0, 0),
                VerticalAlignment = VerticalAlignment.Center,
            };

            var who = new TextBlock { Margin = new Thickness(0, 0, 6, 0) };
            who.Classes.Add("whoLine");
            who[!TextBlock.TextProperty] = new Binding("WhoLineText");
            who[!ToolTip.TipProperty] = new Binding("WhoLineTooltip");
            SetAutomationId(who, "FolderWho_{0}");
            whoRow.Children.Add(who);

            // MaxWidth 360 with character ellipsis cuts long pending-people text; the tooltip
            // bound to the same property shows the full text.
            var pending = new TextBlock
            {
                FontSize = 13,
                MaxWidth = 360,
                TextTrimming = TextTrimming.CharacterEllipsis,
            };
            pending[!Visual.IsVisibleProperty] = new Binding("ShowPendingMarker");
            pending[!TextBlock.TextProperty] = new Binding("PendingPeopleText");
            pending[!ToolTip.TipProperty] = new Binding("PendingPeopleText");
            // A DynamicResourceExtension is resolved through the resource tree and updates if the
            // brush resource changes later, unlike the static lookup in CreateIcon.
            pending[!TextBlock.ForegroundProperty] = new DynamicResourceExtension("TetherDeepBrush");
            SetAutomationId(pending, "FolderPending_{0}");
            whoRow.Children.Add(pending);

            info.Children.Add(whoRow);

            var starterNote = new TextBlock
            {
                Margin = new Thickness(0, 2, 0, 0),
                FontSize = 11,
                TextWrapping = TextWrapping.Wrap,
            };
            // The note text comes from the translation key and is the same for every row; only its
            // visibility depends on the folder, through IsStarterFolder.
            SetTranslated(starterNote, TextBlock.TextProperty, "Folders_StarterFolderNote", serviceProvider);
            starterNote[!Visual.IsVisibleProperty] = new Binding("IsStarterFolder");
            SetAutomationId(starterNote, "FolderStarterNote_{0}");
            starterNote[!TextBlock.ForegroundProperty] = new DynamicResourceExtension("Fg3Brush");
            info.Children.Add(starterNote);

            var excludedNote = new TextBlock
            {
                FontSize = 11,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 2, 0, 0),
            };
            excludedNote[!TextBlock.TextProperty] = new Binding("ExcludedNote");
            excludedNote[!Visual.IsVisibleProperty] = new Binding("HasExcludedNote");
            excludedNote[!ToolTip.TipProperty] = new Binding("ExcludedNoteTooltip");
            SetAutomationId(excludedNote, "FolderExcludedNote_{0}");
            excludedNote[!TextBlock.ForegroundProperty] = new DynamicResourceExtension("Fg3Brush");
            info.Children.Add(excludedNote);

            return info;
        }

        private static Panel BuildPausePanel(FolderMembersView view, IServiceProvider serviceProvider)
        {
            // Pause and resume share one Panel cell, so at most the visible one takes the slot.
            // Which shows is decided by the view-model flags ShowPauseAction and CanResume, not
            // here.
            var panel = new Panel { VerticalAlignment = VerticalAlignment.Center };
            Grid.SetColumn(panel, 2);

            var pause = new Button();
            pause.Classes.Add("pauseToggle");
            pause[!Visual.IsVisibleProperty] = new Binding("ShowPauseAction");
            // Both buttons are enabled only while CanInteract is true, so they stay visible but
            // inert while the folder cannot take actions.
            pause[!InputElement.IsEnabledProperty] = new Binding("CanInteract");
            SetTranslated(pause, ToolTip.TipProperty, "Dash_PauseTip", serviceProvider);
            // The same translated key feeds both the tooltip and the automation name, so the
            // icon-only button still has spoken text.
            SetTranslated(pause, AutomationProperties.NameProperty, "Dash_PauseTip", serviceProvider);
            SetAutomationId(pause, "FolderPause_{0}");
            pause.AddHandler(Button.ClickEvent, view.PauseFolderClicked);

            var bars = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 3,
            };
            // Each bar is built by a separate call, because one Rectangle instance can have only
            // one parent and two bars are needed.
            bars.Children.Add(CreatePauseBar());
            bars.Children.Add(CreatePauseBar());
            pause.Content = bars;
            panel.Children.Add(pause);

            var resume = new Button();
            resume.Classes.Add("pauseToggle");
            resume[!Visual.IsVisibleProperty] = new Binding("CanResume");
            resume[!InputElement.IsEnabledProperty] = new Binding("CanInteract");
            SetTranslated(resume, ToolTip.TipProperty, "Dash_ResumeTip", serviceProvider);
            SetTranslated(resume, AutomationProperties.NameProperty, "Dash_ResumeTip", serviceProvider);
            SetAutomationId(resume, "FolderResumeIcon_{0}");
            // This icon resume button and the text "Resume" button in the status column call the
            // same ResumeFolderClicked handler and share the CanResume visibility flag.
            resume.AddHandler(Button.ClickEvent, view.ResumeFolderClicked);

            // With Stretch.None the triangle is drawn at its own coordinates inside the 16 by 16
            // box, from x 5.5 to 12.5 and y 3.5 to 12.5, and is not scaled.
            var play = new Path
            {
                Data = Geometry.Parse("M5.5 3.5 L12.5 8 L5.5 12.5 Z"),
                Stretch = Stretch.None,
                Width = 16,
                Height = 16,
            };
            play[!Shape.FillProperty] = new DynamicResourceExtension("DeliveredDeepBrush");
            resume.Content = play;
            panel.Children.Add(resume);

            return panel;
        }

        private static Rectangle CreatePauseBar()
        {
            // Two bars of width 2.4 with Spacing 3 give a glyph about 7.8 wide; the radii round
            // the bar ends.
            var bar = new Rectangle
            {
                Width = 2.4,
                Height = 10,
                RadiusX = 1,
                RadiusY = 1,
            };
            bar[!Shape.FillProperty] = new DynamicResourceExtension("Fg2Brush");
            return bar;
        }

        private static StackPanel BuildStatusColumn(FolderMembersView view, IServiceProvider serviceProvider)
        {
            var status = new StackPanel
            {
                VerticalAlignment = VerticalAlignment.Center,
                Spacing = 1,
            };
            Grid.SetColumn(status, 3);

            var chip = new Button { HorizontalAlignment = HorizontalAlignment.Stretch };
            chip.Classes.Add("statusChip");
            chip[!ToolTip.TipProperty] = new Binding("StatusTooltip");
            // The chip's automation id is bound to FolderId through the format, e.g. FolderId 7
            // gives "FolderDetails_7", while its accessible name comes from
            // StatusAccessibilityText and not from the visible text.
            SetAutomationId(chip, "FolderDetails_{0}");
            chip[!AutomationProperties.NameProperty] = new Binding("StatusAccessibilityText");
            chip.AddHandler(Button.ClickEvent, view.FolderDetailsClicked);

            var chipGrid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("Auto,*"),
                ColumnSpacing = 7,
            };

            var indicators = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 6,
                VerticalAlignment = VerticalAlignment.Center,
            };
            Grid.SetColumn(indicators, 0);

            var dot = new Ellipse();
            dot.Classes.Add("statusDot");
            dot[!Shape.FillProperty] = new Binding("StatusBrush");
            indicators.Children.Add(dot);

            var busy = new ProgressBar
            {
                Width = 18,
                Height = 3,
            };
            // One flag drives both visibility and the indeterminate animation, so the bar only
            // animates while it is shown and disappears when the operation ends.
            busy[!ProgressBar.IsIndeterminateProperty] = new Binding("ShowOperationProgress");
            busy[!Visual.IsVisibleProperty] = new Binding("ShowOperationProgress");
            indicators.Children.Add(busy);
            chipGrid.Children.Add(indicators);

            // Column 1 is the star column of chipGrid, so the status text wraps within whatever
            // remains of the fixed 170 width after the dot and bar.
            var statusLine = new TextBlock { TextWrapping = TextWrapping.Wrap };
            Grid.SetColumn(statusLine, 1);
            statusLine[!TextBlock.TextProperty] = new Binding("StatusText");
            statusLine.Classes.Add("statusLine");
            chipGrid.Children.Add(statusLine);

            chip.Content = chipGrid;
            status.Children.Add(chip);

            var review = new Button
            {
                MinHeight = 0,
                BorderThickness = new Thickness(0),
                HorizontalAlignment = HorizontalAlignment.Stretch,
                HorizontalContentAlignment = HorizontalAlignment.Left,
                Margin = new Thickness(0, 2, 0, 0),
            };
            review.Classes.Add("inlineAction");
            review.Classes.Add("statusAction");
            // The same ShowReviewLocalChangesAction flag also controls the review entry in the
            // inline actions, so both shortcuts appear together and call
            // ReviewLocalChangesClicked.
            review[!Visual.IsVisibleProperty] = new Binding("ShowReviewLocalChangesAction");
            review[!InputElement.IsEnabledProperty] = new Binding("CanInteract");
            SetAutomationId(review, "FolderReviewLocalChanges_{0}");
            review.AddHandler(Button.ClickEvent, view.ReviewLocalChangesClicked);

            var reviewText = new TextBlock { TextWrapping = TextWrapping.Wrap };
            SetTranslated(reviewText, TextBlock.TextProperty, "FolderDiagnosis_Action_ReviewLocalChanges", serviceProvider);
            review.Content = reviewText;
            status.Children.Add(review);

            var secondary = new TextBlock();
            secondary.Classes.Add("statusSecond");
            secondary[!TextBlock.TextProperty] = new Binding("ProgressSecondLine");
            // The short second line shows only while HasProgress is true; hovering it shows the
            // longer ProgressText.
            secondary[!Visual.IsVisibleProperty] = new Binding("HasProgress");
            secondary[!ToolTip.TipProperty] = new Binding("ProgressText");
            SetAutomationId(secondary, "FolderProgress_{0}");
            status.Children.Add(secondary);

            var resume = new Button
            {
                MinHeight = 0,
                BorderThickness = new Thickness(0),
            };
            resume.Classes.Add("inlineAction");
            resume.Classes.Add("statusAction");
            // Content is the translated text itself, so this resume button is text-based, unlike
            // the icon one in the pause panel.
            SetTranslated(resume, ContentControl.ContentProperty, "Dash_Resume", serviceProvider);
            resume[!Visual.IsVisibleProperty] = new Binding("CanResume");
            resume[!InputElement.IsEnabledProperty] = new Binding("CanInteract");
            SetAutomationId(resume, "FolderResume_{0}");
            resume.AddHandler(Button.ClickEvent, view.ResumeFolderClicked);
            status.Children.Add(resume);

            return status;
        }

        private static StackPanel BuildMoreColumn(FolderMembersView view, IServiceProvider serviceProvider, out ToggleButton actionsToggle)
        {
            var more = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 5,
                VerticalAlignment = VerticalAlignment.Center,
            };
            Grid.SetColumn(more, 4);

            // The out parameter hands this toggle back to Build_2, which passes it to
            // BuildInlineActions; it is assigned first thing so every path sets it.
            actionsToggle = new ToggleButton { Name = "FolderActionsToggle" };
            actionsToggle[!InputElement.IsEnabledProperty] = new Binding("CanInteract");
            actionsToggle.Classes.Add("kebab");
            SetAutomationId(actionsToggle, "FolderMoreActions_{0}");
            SetTranslated(actionsToggle, AutomationProperties.NameProperty, "Members_More", serviceProvider);
            // Checked and Unchecked go to separate handlers on the view, so the view is told each
            // time the inline panel opens or closes.
            actionsToggle.AddHandler(ToggleButton.CheckedEvent, view.InlineActionsOpened);
            actionsToggle.AddHandler(ToggleButton.UncheckedEvent, view.InlineActionsClosed);
            actionsToggle.Content = new TextBlock
            {
                Text = "•••",
                FontSize = 13,
                FontWeight = FontWeight.Bold,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
            };
            more.Children.Add(actionsToggle);

            var chevron = new TextBlock { Margin = new Thickness(4, 0, 0, 0) };
            chevron.Classes.Add("rowChev");
            // Source = actionsToggle makes the binding read the toggle's IsChecked instead of the
            // row's DataContext, so the chevron gets the "open" class exactly while the panel is
            // expanded.
            chevron.BindClass("open", new Binding("IsChecked") { Source = actionsToggle }, null!);
            more.Children.Add(chevron);

            return more;
        }

        private static Border BuildInlineActions(FolderMembersView view, IServiceProvider serviceProvider, ToggleButton actionsToggle)
        {
            var inlineActions = new Border();
            inlineActions.Classes.Add("inlineActions");
            // This binding also uses the toggle as Source; it is the only thing that shows or
            // hides the whole inline-actions panel.
            inlineActions[!Visual.IsVisibleProperty] = new Binding("IsChecked") { Source = actionsToggle };
            SetAutomationId(inlineActions, "FolderInlineActions_{0}");

            var body = new StackPanel { Spacing = 8 };
            inlineActions.Child = body;

            var pathRow = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"),
                ColumnSpacing = 8,
            };

            var folderIcon = CreateIcon(view, "IconFolder", 14);
            // Unlike the icon's Data, the Foreground brush is bound dynamically, so it follows
            // later changes to Fg2Brush.
            folderIcon[!TemplatedControl.ForegroundProperty] = new DynamicResourceExtension("Fg2Brush");
            folderIcon.VerticalAlignment = VerticalAlignment.Center;
            pathRow.Children.Add(folderIcon);

            var folderPath = new TextBlock { VerticalAlignment = VerticalAlignment.Center };
            Grid.SetColumn(folderPath, 1);
            folderPath.Classes.Add("folderPath");
            // The visible path uses LocalPathDisplay while the tooltip shows the raw LocalPath, so
            // a shortened display text still leaves the full path one hover away.
            folderPath[!TextBlock.TextProperty] = new Binding("LocalPathDisplay");
            folderPath[!ToolTip.TipProperty] = new Binding("LocalPath");
            pathRow.Children.Add(folderPath);

            var manage = new Button();
            Grid.SetColumn(manage, 2);
            manage.Classes.Add("rowAction");
            // Both label and visibility come from the row, so the wording can change per folder
            // while the click always goes to ManageMembersClicked.
            manage[!ContentControl.ContentProperty] = new Binding("PrimaryAccessActionText");
            manage[!Visual.IsVisibleProperty] = new Binding("CanManageAccess");
            SetAutomationId(manage, "ManageMembers_{0}");
            manage[!InputElement.IsEnabledProperty] = new Binding("CanInteract");
            manage.AddHandler(Button.ClickEvent, view.ManageMembersClicked);
            pathRow.Children.Add(manage);

            body.Children.Add(pathRow);

            var details = new WrapPanel();
            details.Children.Add(CreateDetailValue("DeviceSummary", "HasDeviceSummary", "FolderDevices_{0}"));
            details.Children.Add(CreateDetailValue("PeopleSummaryText", "HasPeopleSummary", "FolderPeople_{0}"));
            details.Children.Add(CreateDetailValue("MyRoleText", "HasMyRole", "FolderMyRole_{0}"));

            var avatars = new ItemsControl
            {
                Margin = new Thickness(6, 0, 0, 0),
                VerticalAlignment = VerticalAlignment.Center,
                ItemsPanel = new FuncTemplate<Panel?>(() => (Panel)Build_3(serviceProvider)),
                ItemTemplate = new FuncDataTemplate<FolderStackAvatarViewModel>((_, _) => (Control)Build_4(serviceProvider)),
            };
            avatars[!ItemsControl.ItemsSourceProperty] = new Binding("PeopleAvatars");
            details.Children.Add(avatars);

            body.Children.Add(details);

            var actions = new WrapPanel();
            // Open is the only action built with followsInteractive false, so it stays enabled
            // even while CanInteract is false; every other action here is tied to CanInteract.
            actions.Children.Add(CreateInlineAction(view, serviceProvider, "Folders_Menu_Open", "FolderMenuOpen_{0}", null, false, view.MenuOpenClicked));
            actions.Children.Add(CreateInlineAction(view, serviceProvider, "FolderDiagnosis_Action_EnableOnThisDevice", "FolderMenuEnableHere_{0}", "ShowEnableHereAction", true, view.EnableHereClicked));
            actions.Children.Add(CreateInlineAction(view, serviceProvider, "FolderDiagnosis_Action_ReselectFolder", "FolderMenuReselect_{0}", "ShowReselectFolderAction", true, view.ReselectFolderClicked));
            actions.Children.Add(CreateInlineAction(view, serviceProvider, "FolderDiagnosis_Action_ReviewLocalChanges", "FolderMenuReviewLocalChanges_{0}", "ShowReviewLocalChangesAction", true, view.ReviewLocalChangesClicked));
            // A null visibleWhen leaves Configure Devices always visible; it only becomes disabled
            // through CanInteract.
            actions.Children.Add(CreateInlineAction(view, serviceProvider, "Folders_Menu_ConfigureDevices", "FolderMenuDevices_{0}", null, true, view.ScopeClicked));
            actions.Children.Add(CreateInlineAction(view, serviceProvider, "Folders_Menu_ShareWithPeople", "FolderMenuShare_{0}", "CanManageSharing", true, view.ShareFolderClicked));
            actions.Children.Add(CreateInlineAction(view, serviceProvider, "Folders_Menu_ManageAccess", "FolderMenuAccess_{0}", "CanManageAccess", true, view.ManageMembersClicked));
            actions.Children.Add(CreateInlineAction(view, serviceProvider, "Folders_Menu_Rename", "FolderMenuRename_{0}", "CanRename", true, view.RenameFolderClicked));

            // Stop is built like the others and then given the extra dangerAction class, so styles
            // can mark it apart from the rest; it calls RemoveFolderClicked.
            var stop = CreateInlineAction(view, serviceProvider, "Folders_Menu_StopSync", "FolderMenuStop_{0}", null, true, view.RemoveFolderClicked);
            stop.Classes.Add("dangerAction");
            actions.Children.Add(stop);

            body.Children.Add(actions);

            return inlineActions;
        }

        /// <summary>
        /// Passing null for visibleWhen leaves the value always visible; every call in this file
        /// passes a flag, e.g. "HasDeviceSummary" hides the device summary while that flag is
        /// false.
        /// </summary>
        private static TextBlock CreateDetailValue(string textPath, string? visibleWhen, string automationFormat)
        {
            var value = new TextBlock { Margin = new Thickness(0, 0, 10, 0) };
            value.Classes.Add("colValue");
            value[!TextBlock.TextProperty] = new Binding(textPath);
            if (visibleWhen != null)
                value[!Visual.IsVisibleProperty] = new Binding(visibleWhen);
            SetAutomationId(value, automationFormat);
            return value;
        }

        private static Button CreateInlineAction(FolderMembersView view, IServiceProvider serviceProvider, string textKey, string automationFormat, string? visibleWhen, bool followsInteractive, EventHandler<RoutedEventArgs> onClick)
        {
            var button = new Button();
            button.Classes.Add("inlineAction");
            // Content is set through SetTranslated, so the label is either a live binding or a
            // fixed string, whichever the translation extension returns.
            SetTranslated(button, ContentControl.ContentProperty, textKey, serviceProvider);
            SetAutomationId(button, automationFormat);
            // Visibility and enabled state are independent: visibleWhen removes the button from
            // view, while followsInteractive only greys it out through CanInteract.
            if (visibleWhen != null)
                button[!Visual.IsVisibleProperty] = new Binding(visibleWhen);
            if (followsInteractive)
                button[!InputElement.IsEnabledProperty] = new Binding("CanInteract");
            // The click handler is attached directly on the button, so each action reaches its
            // view handler without commands.
            button.AddHandler(Button.ClickEvent, onClick);
            return button;
        }

        private static StrokeIcon CreateIcon(FolderMembersView view, string resourceKey, double size)
        {
            var icon = new StrokeIcon
            {
                Width = size,
                Height = size,
            };
            // FindResource runs once while the row is built and the result is stored with
            // SetValue, so the icon does not follow later changes to that resource key.
            icon.SetValue(StrokeIcon.DataProperty, view.FindResource(resourceKey));
            return icon;
        }

        private static void SetAutomationId(Control control, string format)
        {
            // The id is bound to FolderId through StringFormat, so each row gets a distinct id,
            // e.g. format "FolderPause_{0}" with FolderId 42 gives "FolderPause_42", and the id
            // follows FolderId if the row's data changes.
            control[!AutomationProperties.AutomationIdProperty] = new Binding("FolderId") { StringFormat = format };
        }

        private static void SetTranslated(AvaloniaObject target, AvaloniaProperty property, string key, IServiceProvider serviceProvider)
        {
            // The translation extension is run with the same service provider as the template, so
            // it sees the same root object and context as the rest of the row.
            var value = new TrExtension(key).ProvideValue(serviceProvider);
            // When the extension returns a binding it is attached so the text can update, for
            // example on a language change; any other value is set once as a fixed value.
            if (value is IBinding binding)
                target.Bind(property, binding);
            else
                target.SetValue(property, value);
        }
    }
}
