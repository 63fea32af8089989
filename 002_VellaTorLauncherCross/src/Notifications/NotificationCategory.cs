namespace VellaTor.Launcher.Cross;

/// <summary>Kind of an in-app or system notification; drives its presentation, route and coalescing.</summary>
internal enum NotificationCategory
{
    Info,
    Attention,
    Clipboard,
    ClipboardImageRefusal,
    ClipboardReceived,
    ClipboardSendRefused,
    FileIncoming,
    FileReceived,
    FolderInvitation,
    SyncDownload,
    ShellActionWorking,
    ShellActionDone,
    ShellActionFailed,
}
