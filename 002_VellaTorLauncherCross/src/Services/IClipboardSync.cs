namespace VellaTor.Launcher.Cross.Services;

/// <summary>Account clipboard sync as the home screen sees it: on/off and a change signal.</summary>
public interface IClipboardSync
{
    bool IsEnabled { get; }

    event EventHandler? StateChanged;

    void Enable();

    void Disable();
}
