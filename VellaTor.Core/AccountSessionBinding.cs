using System.Security.Cryptography;
using System.Text;
using VellaTor.Core.Volume;

namespace VellaTor.Core;

public enum AccountSessionBindingState
{
    /// <summary>The signed-in account owns what is listed and matches the folder's recorded owner.</summary>
    Confirmed,
    /// <summary>Only folders of other accounts are listed: identifying details wait for their owner.</summary>
    RequiresOwnerApproval,
    /// <summary>The session carries no account identity to check.</summary>
    Untrusted,
    /// <summary>The signed-in account is not the one the folder was connected with.</summary>
    Mismatch,
}

/// <summary>How the signed-in session relates to the listed folders and the folder's recorded owner.</summary>
public sealed record AccountSessionBinding(AccountSessionBindingState State, string? CanonicalUserId)
{
    /// <summary>The Sentry user_kind tag for this binding.</summary>
    public string TelemetryUserKind => State switch
    {
        AccountSessionBindingState.Confirmed => "account",
        AccountSessionBindingState.RequiresOwnerApproval => "shared-member",
        AccountSessionBindingState.Untrusted => "unverified",
        _ => "mismatch",
    };

    public static AccountSessionBinding FromSessions(IReadOnlyList<SelectedFolder>? sessions, string? userId, string? connectedUserId)
    {
        if (string.IsNullOrWhiteSpace(userId)) return new(AccountSessionBindingState.Untrusted, null);
        var user = userId.Trim();
        if (!string.IsNullOrWhiteSpace(connectedUserId) && !string.Equals(connectedUserId.Trim(), user, StringComparison.Ordinal))
            return new(AccountSessionBindingState.Mismatch, null);
        var listed = sessions ?? [];
        if (listed.Count > 0 && listed.All(folder => folder.UserId is { Length: > 0 } owner && owner != user))
            return new(AccountSessionBindingState.RequiresOwnerApproval, null);
        return new(AccountSessionBindingState.Confirmed, user);
    }

    /// <summary>Prints the session banner, with the account's identifying details masked when a masker is given.</summary>
    public static void EmitBanner(string? banner, AccountEmailMasker? masker)
    {
        if (!string.IsNullOrWhiteSpace(banner)) Console.WriteLine(masker?.Mask(banner) ?? banner);
    }
}

/// <summary>Masks account identifiers with a keyed hash, so logs and telemetry can correlate an account without naming it.</summary>
public sealed class ServerEnvelopeMasker(byte[] key)
{
    public string MaskIdentifier(string value)
        => "u-" + Convert.ToHexStringLower(HMACSHA256.HashData(key, Encoding.UTF8.GetBytes(value)))[..12];
}

/// <summary>Replaces an account's e-mail address and user id in text with their masked forms.</summary>
public sealed class AccountEmailMasker(string? email, string? maskedEmail, string? userId, ServerEnvelopeMasker envelope)
{
    public string Mask(string text)
    {
        if (!string.IsNullOrEmpty(email)) text = text.Replace(email, maskedEmail ?? SessionAccountMasking.MaskEmail(email), StringComparison.OrdinalIgnoreCase);
        if (!string.IsNullOrEmpty(userId)) text = text.Replace(userId, envelope.MaskIdentifier(userId), StringComparison.Ordinal);
        return text;
    }
}

public static class SessionAccountMasking
{
    /// <summary>"alice@example.com" → "a***@example.com"; text without an at sign is masked whole.</summary>
    public static string? MaskEmail(string? email)
    {
        if (string.IsNullOrWhiteSpace(email)) return email;
        var at = email.IndexOf('@');
        return at <= 0 ? "***" : email[0] + "***" + email[at..];
    }

    /// <summary>A masker for the session's own account; null when the session belongs to another account than the folder's.</summary>
    public static AccountEmailMasker? CreateEmailMasker(string? email, string sessionUserId, ServerEnvelopeMasker envelope, string? accountUserId)
        => accountUserId is null || string.Equals(accountUserId, sessionUserId, StringComparison.Ordinal)
            ? new AccountEmailMasker(email, MaskEmail(email), sessionUserId, envelope)
            : null;

    /// <summary>A masker built from what the relay's envelope verified: its masked e-mail when it sent one, and the canonical user id.</summary>
    public static AccountEmailMasker CreateVerifiedServerEnvelopeEmailMasker(string? email, string? maskedEmail, string? canonicalUserId, ServerEnvelopeMasker envelope)
        => new(email, maskedEmail ?? MaskEmail(email), canonicalUserId, envelope);
}
