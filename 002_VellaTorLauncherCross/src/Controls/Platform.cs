namespace VellaTor.Launcher.Cross.Controls;

/// <summary>The device family a platform icon shows.</summary>
public enum Platform
{
    Mac,
    Win,
    Windows = Win,
    Linux,
    Android,
    Ios,
}
