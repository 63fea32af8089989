using VellaTor.Launcher.Cross.ViewModels;

namespace VellaTor.Launcher.Cross.Services;

/// <summary>
/// One file of a single-file send as it is handed to the upload: the source, the name the
/// recipient sees, the target, the idempotency id, the note, and the content fingerprint the file
/// must still have when it is read.
/// </summary>
internal sealed record FileSendRequest(
    string FilePath,
    string FileName,
    ManualSendTarget Target,
    string ClientTransferId,
    string? NoteText,
    string? ExpectedContentFingerprint);
