/*
 * Row helpers for the folder members view: static tests sort folders by known ownership and
 * identify rows and panels by style class, while focus helpers move keyboard focus to one folder's
 * overflow toggle button.
 */
using System;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Markup.Xaml.Templates;
using Avalonia.Media;
using VellaTor.Launcher.Cross.ViewModels;

namespace VellaTor.Launcher.Cross.Controls;

public partial class FolderMembersView : UserControl
{
    private static bool IsOwnedFolder(FolderViewModel f)
    {
        return f.OwnershipKnown && f.IsOwner;
    }

    /// <summary>
    /// A folder with unknown ownership fails both this test and IsOwnedFolder, so it counts as
    /// neither owned nor shared.
    /// </summary>
    private static bool IsSharedWithMeFolder(FolderViewModel f)
    {
        return f.OwnershipKnown && !f.IsOwner;
    }

    private static bool IsFolderRow(Border row)
    {
        return row.Classes.Contains("folderRow");
    }

    private static bool IsInlineActionsPanel(Border panel)
    {
        return panel.Classes.Contains("inlineActions");
    }

    private void FocusFolderOverflowButton(long request, string folderId)
    {
        // A request whose number no longer matches _folderFocusRequest is dropped, as is any
        // request while the control is not effectively visible.
        if (request != _folderFocusRequest || !IsEffectivelyVisible)
        {
            return;
        }

        ToggleButton button = FindFolderOverflowButton(folderId);
        // If no button matches, both calls are skipped; scrolling happens before focusing.
        button?.BringIntoView();
        button?.Focus(NavigationMethod.Tab, KeyModifiers.None);
    }

    private static bool IsFolderOverflowButton(ToggleButton button, string folderId)
    {
        if (button.DataContext is FolderViewModel folder
            && string.Equals(folder.FolderId, folderId, StringComparison.OrdinalIgnoreCase))
        {
            // A button with no automation id yields false rather than throwing.
            return AutomationProperties.GetAutomationId(button)?.StartsWith("FolderMoreActions_", StringComparison.Ordinal) ?? false;
        }

        return false;
    }
}
