namespace VellaTor.Launcher.Cross.Controls;

/// <summary>The connection state a <see cref="ConnectionBadge"/> shows for this device.</summary>
public enum StatusKind
{
    Offline,
    Online,
}
