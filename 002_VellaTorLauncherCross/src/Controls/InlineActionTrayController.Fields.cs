using Avalonia.Controls.Primitives;

namespace VellaTor.Launcher.Cross.Controls;

internal sealed partial class InlineActionTrayController
{
    /// <summary>The "more actions" toggle whose tray is open, or null when none is.</summary>
    private ToggleButton? _toggle;
}
