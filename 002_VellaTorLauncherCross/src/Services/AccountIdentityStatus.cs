namespace VellaTor.Launcher.Cross.Services;

/// <summary>How the account card in Settings is coloured.</summary>
public enum AccountStatusTone
{
    Neutral,
    Ok,
    Warning,
}

/// <summary>What the account card in Settings shows: its text, which action it offers and its tone.</summary>
public sealed record AccountIdentityStatus(
    string Title,
    string Detail,
    bool ShowSignIn,
    bool ShowAddEmail,
    AccountStatusTone Tone);
