namespace VellaTor.Core.Auth;

/// <summary>The account a piece of local storage belongs to: its relay, account id and normalized e-mail.</summary>
public sealed record AccountStorageBinding(string ServerUrl, string AccountUserId, string AccountEmail);

/// <summary>
/// A folder the relay retired when an account absorbed a guest workspace: the old id, its display
/// name, and the account folder that replaces it.
/// </summary>
public sealed record RetiredFolderMapping(string FolderId, string DisplayName, string ReplacedByFolderId);

/// <summary>A transfer call needs a signed-in account session and none is available.</summary>
public sealed class TransferAuthRequiredException(string message = "The transfer needs a signed-in account.") : Exception(message);
