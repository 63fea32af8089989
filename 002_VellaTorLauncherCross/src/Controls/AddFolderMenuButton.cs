/*
 * Turns a click into a two-entry drop-down instead of raising Click directly. OnClick calls
 * ShowMenu, which opens the flyout, or closes it if it is already open. The local entry then runs
 * the base Button click, so Click handlers and Command fire only after that choice, while the
 * server entry raises ServerFolderRequested instead. OpenMenu holds the flyout being shown, so a
 * repeat click or either choice can hide it. A data template builds the label from the content,
 * with an optional plus icon and a trailing arrow.
 */
using System;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform;
using Avalonia.Threading;
using VellaTor.Core;
using VellaTor.Core.Localization;

namespace VellaTor.Launcher.Cross.Controls;

/// <summary>
/// The sidebar's folder-add control: a real button with a menu affordance that
/// offers a local entry and a server entry. ChooseLocal is the plain Button.Click
/// semantics, ChooseServer raises ServerFolderRequested so the caller can run its own gates.
/// </summary>
public partial class AddFolderMenuButton : Button
{
    public static readonly StyledProperty<bool> ShowPlusIconProperty =
        AvaloniaProperty.Register<AddFolderMenuButton, bool>(nameof(ShowPlusIcon));

    public event EventHandler<RoutedEventArgs>? ServerFolderRequested;

    /// <summary>
    /// Reuses the stock Button styles and template instead of looking for a style keyed to this
    /// subclass.
    /// </summary>
    protected override Type StyleKeyOverride => typeof(Button);

    public bool ShowPlusIcon
    {
        get => GetValue(ShowPlusIconProperty);
        set => SetValue(ShowPlusIconProperty, value);
    }

    public AddFolderMenuButton()
    {
        // ShowPlusIcon is read each time the template builds a label and is not watched
        // afterwards; the text comes from the binding to the content.
        ContentTemplate = new FuncDataTemplate<object>((_, _) => BuildLabel());
    }

    private Control BuildLabel()
    {
        var panel = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 6,
        };
        // Without an IconPlus Geometry resource the icon is left out, even when ShowPlusIcon is
        // set.
        if (ShowPlusIcon
            && Avalonia.Application.Current?.FindResource("IconPlus") is Geometry plus)
        {
            panel.Children.Add(new StrokeIcon
            {
                Data = plus,
                Width = 12,
                Height = 12,
                Opacity = 0.85,
                VerticalAlignment = VerticalAlignment.Center,
            });
        }
        panel.Children.Add(new TextBlock
        {
            [!TextBlock.TextProperty] = new global::Avalonia.Data.Binding("."),
            VerticalAlignment = VerticalAlignment.Center,
        });
        panel.Children.Add(new TextBlock
        {
            Text = "▾",
            FontSize = 11,
            Opacity = 0.9,
            VerticalAlignment = VerticalAlignment.Center,
        });
        return panel;
    }

    protected override void OnClick() => ShowMenu();

    internal void ShowMenu()
    {
        // Clearing OpenMenu before Hide means the Closed handler finds nothing to reset.
        var open = OpenMenu;
        if (open is not null)
        {
            OpenMenu = null;
            open.Hide();
            return;
        }

        var local = new MenuItem { Header = Loc.T("AddFolder_Menu_Local") };
        AutomationProperties.SetAutomationId(local, LocalItemAutomationId);
        local.Click += (_, _) => ChooseLocal();

        var server = new MenuItem { Header = Loc.T("AddFolder_Menu_Server") };
        AutomationProperties.SetAutomationId(server, ServerItemAutomationId);
        server.Click += (_, _) => ChooseServer();

        var menu = new MenuFlyout { Placement = PlacementMode.BottomEdgeAlignedRight };
        menu.Items.Add(local);
        menu.Items.Add(server);
        menu.Closed += (_, _) =>
        {
            // Keeps a late Closed from an older flyout from wiping the reference to a newer one.
            if (ReferenceEquals(OpenMenu, menu))
            {
                OpenMenu = null;
            }
        };
        // Posting at Input priority defers focusing the local entry until after the Opened event
        // returns.
        menu.Opened += (_, _) => Dispatcher.UIThread.Post(
            () => local.Focus(NavigationMethod.Unspecified), DispatcherPriority.Input);
        OpenMenu = menu;
        menu.ShowAt(this);
        OverflowMenuGuard.Track(menu, this);
    }

    internal void ChooseLocal()
    {
        OpenMenu?.Hide();
        // This is the only path to Button's Click and Command, since OnClick is overridden.
        base.OnClick();
    }

    internal void ChooseServer()
    {
        OpenMenu?.Hide();
        ServerFolderRequested?.Invoke(this, new RoutedEventArgs());
    }
}
