namespace VellaTor.Launcher.Cross.Services.ContactSecurity;

/// <summary>What raised a contact security review.</summary>
public enum ContactSecurityReviewOrigin
{
    Clipboard,
    FileKeyChange,
    OfferKeyChange,
}

/// <summary>Outcome of preparing this Mac's own keys.</summary>
public enum MacOwnKeyPreparation
{
    CloudStale,
    Conflict,
    Corrupt,
    NoExistingKeys,
    Prepared,
    Unavailable,
    VerifyFailed,
    WrongBinding,
}
