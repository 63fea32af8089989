using Avalonia.Controls;

namespace VellaTor.Launcher.Cross.Controls;

public partial class AppShell
{
    /// <summary>The rail's route buttons in display order (NavPeople only while Contacts is on).</summary>
    private readonly Button[] _navButtons;
}
