namespace VellaTor.Launcher.Cross.Services.ContactSecurity;

/// <summary>One contact-secret read: the value only when Found.</summary>
internal sealed record ContactSecretReadResult(ContactSecretReadStatus Status, string? Value);
