namespace VellaTor.Launcher.Cross.Services.ContactSecurity;

/// <summary>
/// The local contact-security storage refused to open or guard itself; <see cref="Cause"/> is a
/// short log-only reason, never user copy.
/// </summary>
internal sealed class ContactSecurityStorageUnavailableException : Exception
{
    public ContactSecurityStorageUnavailableException(string cause)
        : base("Local contact security storage is unavailable (" + cause + ").")
    {
        Cause = cause;
    }

    public string Cause { get; }
}
