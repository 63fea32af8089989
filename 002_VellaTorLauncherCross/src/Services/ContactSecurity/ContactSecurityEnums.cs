namespace VellaTor.Launcher.Cross.Services.ContactSecurity;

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
