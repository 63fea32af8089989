/*
 * Adds a five-value status enum nested in the DevicesView control's partial class.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace VellaTor.Launcher.Cross.Controls
{
    public partial class DevicesView : UserControl
    {
        /// <summary>
        /// Members take implicit values 0 to 4, so default(KeyStatusKind) is None.
        /// </summary>
        public enum KeyStatusKind { None, Info, Progress, Ready, Attention }
    }
}
