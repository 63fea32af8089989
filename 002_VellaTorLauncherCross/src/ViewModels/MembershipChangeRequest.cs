using VellaTor.Launcher.Cross.Models;

namespace VellaTor.Launcher.Cross.ViewModels;

/// <summary>One reconciled operation submitted for one contact. The operation
/// was derived from the observed state when the row was built; it is never
/// derived inside a transport call.</summary>
public sealed record MembershipChangeOperation(
    string FolderId,
    string ContactUserId,
    MembershipOperation Operation,
    FolderRole GrantRole)
{
    /// <summary>
    /// These redeclare the positional parameters with the same values, so they still take part in
    /// equality and with-expressions.
    /// </summary>
    public string FolderId { get; init; } = FolderId;
    public string ContactUserId { get; init; } = ContactUserId;
    public MembershipOperation Operation { get; init; } = Operation;
    public FolderRole GrantRole { get; init; } = GrantRole;

    /// <summary>The observed revision to assert; carried from the read model,
    /// never invented here.</summary>
    public long? IntentRevision { get; init; }

    /// <summary>
    /// Only a grant carries a role, clamped to one that can be shared. Revokes carry Unknown
    /// because the role plays no part. IntentRevision is not set here and has to be added with an
    /// initializer or a with-expression.
    /// </summary>
    public static MembershipChangeOperation For(
        string folderId,
        string contactUserId,
        MembershipOperation operation,
        FolderRole grantRole) => new(
            folderId,
            contactUserId,
            operation,
            operation == MembershipOperation.Grant
                ? ContactFolderVocabulary.ClampToShareableRole(grantRole)
                : FolderRole.Unknown);

    /// <summary>Takes a contact off the folder: a pending member's invitation is revoked, an active member's access.</summary>
    public static MembershipChangeOperation Remove(string folderId, string contactUserId, bool isPending) =>
        For(folderId, contactUserId, isPending ? MembershipOperation.RevokeInvitation : MembershipOperation.RevokeAccess, FolderRole.Unknown);
}

/// <summary>One folder-access save: authentication is supplied by the
/// transport and must not belong to the model.</summary>
public sealed record MembershipChangeRequest(
    IReadOnlyList<MembershipChangeOperation> Operations);
