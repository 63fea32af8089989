namespace VellaTor.Launcher.Cross.ViewModels;

/// <summary>What a manual send does.</summary>
public enum ManualSendOperationKind
{
    None,
    ClipboardSend,
    Direct,
    DirectClipboard,
    File,
    FileSend,
    Link,
    LinkCreate,
    ShareLink,
}
