namespace VellaTor.Core.Sync.Clipboard;

/// <summary>What an automatic apply of a remote clipboard event did locally.</summary>
public enum ClipboardAutomaticApplyOutcomeKind
{
    Applied,
    AcknowledgementOnly,
    Skipped,
    Waiting,
}
