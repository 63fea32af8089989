/*
 * Returns true when a visual is a Button, a TextBox, or a Border with the "devDetails" style
 * class.
 */
using Avalonia.Controls;
using System;
using Avalonia;
using System.Linq;
using Avalonia.Collections;
using Avalonia.Media;
using SkiaSharp;
using VellaTor.Launcher.Cross.ViewModels;
using Avalonia.Interactivity;
using Avalonia.Platform;


namespace VellaTor.Launcher.Cross.Controls
{
    public partial class DevicesView : UserControl
    {
        private static bool IsInteractiveOrDetails(Visual v)
        {
            // The `is` checks also match subclasses of Button and TextBox.
            if (v is Button || v is TextBox)
                return true;

            // Borders without that class, and all other visuals, return false.
            return v is Border border && border.Classes.Contains("devDetails");
        }
    }
}
