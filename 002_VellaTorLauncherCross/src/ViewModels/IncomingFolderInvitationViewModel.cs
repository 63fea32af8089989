using VellaTor.Core.Localization;
using CommunityToolkit.Mvvm.ComponentModel;
using VellaTor.Launcher.Cross.Models;

namespace VellaTor.Launcher.Cross.ViewModels;

/// <summary>
/// One folder I was invited to and have not answered: the folder's name, who invited me, and
/// whether an accept was refused for want of a seat. While an operation runs on the folder the
/// row cannot be answered.
/// </summary>
public sealed partial class IncomingFolderInvitationViewModel : ObservableObject
{
    public required string FolderId { get; init; }
    public string Id => FolderId;
    public required string DisplayName { get; init; }
    public required string Detail { get; init; }
    public bool SeatRefused { get; init; }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanRespond))]
    [NotifyPropertyChangedFor(nameof(EffectiveStatusText))]
    private string? _operationStatusKey;

    public bool CanRespond => OperationStatusKey is null;

    // The names the invitation row template binds.
    public string FolderName => DisplayName;

    public string InvitationId => FolderId;

    public string InviterDisplayName => Detail;

    /// <summary>The running operation's status in the current language; blank while none runs.</summary>
    public string EffectiveStatusText => OperationStatusKey is { } key ? Loc.T(key) : string.Empty;

    /// <summary>The inviter is the owner: my contact-book label for them, else the name the folder carries.</summary>
    public static IncomingFolderInvitationViewModel FromFolder(FolderAccessItem folder, IReadOnlyList<ContactListItem> contacts)
    {
        var owner = contacts.FirstOrDefault(c => string.Equals(c.ContactUserId, folder.OwnerUserId, StringComparison.Ordinal));
        var inviter = owner?.DisplayLabel is { Length: > 0 } label
            ? label
            : !string.IsNullOrWhiteSpace(folder.OwnerDisplayName) ? folder.OwnerDisplayName : folder.OwnerUserId ?? string.Empty;
        return new IncomingFolderInvitationViewModel
        {
            FolderId = folder.FolderId,
            DisplayName = folder.DisplayName,
            Detail = inviter,
            SeatRefused = folder.MySeatRefusedAtUtc is not null,
        };
    }
}
