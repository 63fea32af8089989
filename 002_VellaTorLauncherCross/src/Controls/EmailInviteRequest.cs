using VellaTor.Launcher.Cross.Models;

namespace VellaTor.Launcher.Cross.Controls;

/// <summary>The membership picker's hand-off to the e-mail invite: the typed address, the folder
/// and the role chosen in the picker.</summary>
public sealed record EmailInviteRequest(string FolderId, string Email, FolderRole Role);
