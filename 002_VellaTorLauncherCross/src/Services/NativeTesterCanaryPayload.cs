/*
 * Guards a one-shot send authorization. TryArm stores a single claim that ties a recipient ID to
 * an exact file name, size and SHA-256 digest, together with an expiry at most 15 seconds away and
 * a caller-supplied currency check. While a claim is live, Authorize allows only a manual file
 * send to that contact whose selected file has the bound name and hashes to the bound size and
 * digest. Success consumes the claim and returns the expected fingerprint. With no claim, every
 * send passes. All claim reads and writes happen under one lock.
 */
using System.Buffers;
using System.IO;
using System.Text.RegularExpressions;

namespace VellaTor.Launcher.Cross.Services;

/// <summary>
/// The sole non-empty file a temporary native clean tester is allowed to import.
/// Callers arm the recipient identity only after this exact file was selected.
/// </summary>
internal sealed record NativeTesterCanaryFileBinding(string FileName, long SizeBytes, string Sha256)
{
    internal VellaTor.Core.Transfers.ManualTransferUploadContentFingerprint ContentFingerprint =>
        new(SizeBytes, Sha256);
}

/// <summary>Binds one exact canary identity to one selected recipient and file.</summary>
internal sealed class NativeTesterCanaryRecipientGuard
{
    internal static readonly TimeSpan MaximumLifetime = TimeSpan.FromSeconds(15);
    private readonly object _gate = new();
    private Claim? _claim;

    internal bool TryArm(
        string recipientUserId,
        NativeTesterCanaryFileBinding fileBinding,
        DateTimeOffset expiresAtUtc,
        Func<bool> stillCurrent,
        DateTimeOffset nowUtc)
    {
        // This rejects blank IDs or IDs over 512 characters, a malformed binding, a null delegate,
        // and expiries already past or more than 15 seconds ahead; for example, now plus 20
        // seconds fails.
        if (string.IsNullOrWhiteSpace(recipientUserId) || recipientUserId.Length > 512 ||
            !IsValidFileBinding(fileBinding) || stillCurrent is null ||
            expiresAtUtc <= nowUtc || expiresAtUtc - nowUtc > MaximumLifetime)
            return false;

        lock (_gate)
        {
            if (_claim is not null)
            {
                // A live claim blocks re-arming, while an expired or no-longer-current claim is
                // dropped so a new one can replace it.
                if (IsLive(_claim, nowUtc)) return false;
                _claim = null;
            }
            // The delegate is checked before storing, so a claim is never armed already stale.
            if (!IsCurrent(stillCurrent)) return false;
            _claim = new(recipientUserId, fileBinding, expiresAtUtc, stillCurrent);
            return true;
        }
    }

    internal bool Authorize(
        VellaTor.Launcher.Cross.ViewModels.ManualSendTarget target,
        bool isManualFileSend,
        string? selectedFilePath,
        DateTimeOffset nowUtc,
        out VellaTor.Core.Transfers.ManualTransferUploadContentFingerprint? expectedContentFingerprint)
    {
        expectedContentFingerprint = null;
        lock (_gate)
        {
            // No armed claim means there is nothing to restrict.
            if (_claim is null) return true;
            // A dead claim is cleared, yet this call still returns false rather than falling
            // through to unrestricted sends.
            if (!IsLive(_claim, nowUtc)) { _claim = null; return false; }
            if (!isManualFileSend || target.Kind != VellaTor.Launcher.Cross.ViewModels.ManualSendTargetKind.Contact ||
                !string.Equals(target.Id, _claim.RecipientUserId, StringComparison.Ordinal))
                return false;

            string? fileName;
            // An ArgumentException from path parsing counts as a refusal.
            try { fileName = Path.GetFileName(selectedFilePath); }
            catch (ArgumentException) { return false; }
            if (!string.Equals(fileName, _claim.FileBinding.FileName, StringComparison.Ordinal)) return false;

            // The hash is computed with the bound size as input, and both the returned size and
            // digest must match ordinally.
            var fingerprint = NativeTesterIdentityService.HashCanaryFileSynchronously(
                selectedFilePath, _claim.FileBinding.SizeBytes);
            if (fingerprint is null || fingerprint.SizeBytes != _claim.FileBinding.SizeBytes ||
                !string.Equals(fingerprint.Sha256, _claim.FileBinding.Sha256, StringComparison.Ordinal))
                return false;
            expectedContentFingerprint = _claim.FileBinding.ContentFingerprint;
            // Clearing the claim here makes each armed claim authorize at most one send.
            _claim = null;
            return true;
        }
    }

    /// <summary>
    /// The binding needs exactly 256 bytes, a name matching the pattern, and a 64-character
    /// lowercase hex digest; uppercase hex fails.
    /// </summary>
    private static bool IsValidFileBinding(NativeTesterCanaryFileBinding? fileBinding) =>
        fileBinding is not null &&
        fileBinding.SizeBytes == 256 &&
        fileBinding.FileName is not null &&
        fileBinding.Sha256 is not null &&
        Regex.IsMatch(fileBinding.FileName, "^jev-canary-[a-f0-9]{32}\\.bin$", RegexOptions.CultureInvariant) &&
        Regex.IsMatch(fileBinding.Sha256, "^[a-f0-9]{64}$", RegexOptions.CultureInvariant);

    private static bool IsLive(Claim claim, DateTimeOffset nowUtc) =>
        nowUtc < claim.ExpiresAtUtc && IsCurrent(claim.StillCurrent);

    /// <summary>
    /// A throwing delegate is treated as not current.
    /// </summary>
    private static bool IsCurrent(Func<bool> stillCurrent)
    {
        try { return stillCurrent(); }
        catch { return false; }
    }

    private sealed record Claim(
        string RecipientUserId,
        NativeTesterCanaryFileBinding FileBinding,
        DateTimeOffset ExpiresAtUtc,
        Func<bool> StillCurrent);
}
