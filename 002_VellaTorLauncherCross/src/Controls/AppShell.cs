/*
 * Keeps the shell's navigation labels in step with the current culture, and its theme icon and
 * relay status in step with the theme. The culture subscription lasts only while the control is in
 * the visual tree.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Media;
using System;
using System.Collections.Generic;
using VellaTor.Core.Localization;

namespace VellaTor.Launcher.Cross.Controls;

public partial class AppShell : UserControl
{
    /// <summary>
    /// Maps route keys to localization resource keys; "people" uses the contacts label.
    /// </summary>
    private static readonly Dictionary<string, string> NavLabelKeys = new()
    {
        ["home"] = "Shell_NavHome",
        ["send"] = "Shell_NavSend",
        ["transfers"] = "Shell_NavTransfers",
        ["folders"] = "Shell_NavFolders",
        ["people"] = "Shell_NavContacts",
        ["devices"] = "Shell_NavDevices",
        ["settings"] = "Shell_NavSettings"
    };

    public static readonly StyledProperty<string> CurrentRouteProperty =
        AvaloniaProperty.Register<AppShell, string>(nameof(CurrentRoute), defaultValue: "home");
    public static readonly StyledProperty<bool> IsCollapsedProperty =
        AvaloniaProperty.Register<AppShell, bool>(nameof(IsCollapsed));

    private void OnAttachedToVisualTree(object? sender, VisualTreeAttachmentEventArgs e)
    {
        // Removing first keeps a single subscription if the control is attached more than once.
        Loc.Instance.CultureChanged -= RelocalizeNavigation;
        Loc.Instance.CultureChanged += RelocalizeNavigation;
        // Applies the current culture at once rather than waiting for the next change.
        RelocalizeNavigation();
    }

    private void OnDetachedFromVisualTree(object? sender, VisualTreeAttachmentEventArgs e)
    {
        // Without this, the Loc.Instance event would keep a reference to the detached control.
        Loc.Instance.CultureChanged -= RelocalizeNavigation;
    }

    private void OnActualThemeVariantChanged(object? sender, EventArgs e)
    {
        UpdateThemeIcon();
        // Re-applies the last stored relay values so the status is redrawn under the new theme.
        SetRelayHealthStatus(_relayHealthy, _relayDetail, _relayDegraded, _relayHelpTitle, _relayHelpSummary);
    }
}
