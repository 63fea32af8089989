namespace VellaTor.Core.Sync.Clipboard;

/// <summary>Account clipboard sync as the home screen sees it: on/off and a change signal.</summary>
public interface IClipboardSync
{
    bool IsEnabled { get; }

    event EventHandler? StateChanged;

    void Enable();

    void Disable();
}

/// <summary>What an automatic apply of a remote clipboard event did locally.</summary>
public enum ClipboardAutomaticApplyOutcomeKind
{
    Applied,
    AcknowledgementOnly,
    Skipped,
    Waiting,
}
