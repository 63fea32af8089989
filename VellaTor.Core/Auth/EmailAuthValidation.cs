using System.Net.Mail;

namespace VellaTor.Core.Auth;

/// <summary>E-mail addresses as the sign-in flow accepts and compares them.</summary>
public static class EmailAuthValidation
{
    /// <summary>A single plain address (local@domain with a dotted domain), no display name, no spaces.</summary>
    public static bool IsValidEmail(string? email)
    {
        var value = email?.Trim();
        if (string.IsNullOrEmpty(value) || value.Length > 254 || value.Any(char.IsWhiteSpace)) return false;
        if (!MailAddress.TryCreate(value, out var address) || address.Address != value) return false;
        var domain = address.Host;
        return domain.Contains('.') && !domain.StartsWith('.') && !domain.EndsWith('.');
    }

    /// <summary>Trimmed and lower-cased, so the same mailbox compares equal however it was typed.</summary>
    public static string NormalizeEmail(string? email) => (email ?? string.Empty).Trim().ToLowerInvariant();
}

/// <summary>What a text pasted into the sign-in box is.</summary>
public enum PastedAuthInputKind
{
    Unknown,
    /// <summary>A sign-in link sent by e-mail.</summary>
    AuthLink,
    /// <summary>The numeric code from the sign-in e-mail.</summary>
    Code,
}
