using System;
using System.Collections.Generic;
using System.Globalization;

namespace VellaTor.Launcher.Cross.Services
{
    /// <summary>
    /// Formatting and wording for contact offer rows. Expiry labels take the current time as an
    /// argument, so they are deterministic for a given instant.
    /// </summary>
    internal static class ContactOfferPresentation
    {
        /// <summary>
        /// Added only to the client deadline, never to the displayed label. Example: server expiry
        /// 12:00:00Z gives a client deadline of 12:02:00Z in unix milliseconds.
        /// </summary>
        public static readonly TimeSpan RelayExpiryGrace = TimeSpan.FromMinutes(2);
        /// <summary>
        /// Zero or negative sizes never reach FormatSize; both render as "0" plus the zero-byte
        /// unit.
        /// </summary>
        public static string FormatOfferSize(long sizeBytes)
            => sizeBytes > 0
                ? VellaTor.Launcher.Cross.Helpers.LauncherHelpers.FormatSize(sizeBytes)
                : "0 " + VellaTor.Launcher.Cross.Helpers.LauncherHelpers.ByteUnit(0);

        /// <summary>Client deadline (unix ms) = server expiry + grace: the client
        /// switches to the Expired affordance 2 min after the server expiry, never
        /// while the server might still serve.</summary>
        public static long? DeadlineUnixMs(string? expiresAtUtc)
        {
            // A null, empty or unparseable expiry yields no deadline (null) rather than an
            // immediate one. RoundtripKind keeps the offset the relay sent.
            if (!DateTimeOffset.TryParse(expiresAtUtc, null, DateTimeStyles.RoundtripKind, out var expiry)) return null;
            return (expiry + RelayExpiryGrace).ToUnixTimeMilliseconds();
        }

        /// <summary>Plain-speech expiry label (the relay's server expiry, not the
        /// client-local Expired cleanup grace above) for the offer ledger rows.
        /// <paramref name="nowUtc"/> is
        /// injectable for deterministic tests.</summary>
        public static string FormatExpiry(string? expiresAtUtc, DateTimeOffset nowUtc)
        {
            if (!DateTimeOffset.TryParse(expiresAtUtc, null, DateTimeStyles.RoundtripKind, out var expiry)) return string.Empty;
            var remaining = expiry - nowUtc;
            // At or past expiry the row reads Expired, so a zero or negative count never shows.
            if (remaining <= TimeSpan.Zero) return VellaTor.Core.Localization.Loc.T("Transfers_Offers_Expired");
            // Strictly over two days rounds days up: 2.1 days shows 3. Exactly 48 hours falls
            // through and shows hours.
            if (remaining.TotalDays > 2) return VellaTor.Core.Localization.Loc.TF("Transfers_Offers_ExpiresDays", (int)Math.Ceiling(remaining.TotalDays));
            // Hours are truncated: 1 h 59 min shows 1.
            if (remaining.TotalHours >= 1) return VellaTor.Core.Localization.Loc.TF("Transfers_Offers_ExpiresHours", (int)remaining.TotalHours);
            // Anything under a minute still shows 1 minute, never 0.
            return VellaTor.Core.Localization.Loc.TF("Transfers_Offers_ExpiresMinutes", Math.Max(1, (int)remaining.TotalMinutes));
        }

        /// <summary>Whether receiving is allowed and the refusal note for a contact
        /// e2e refusal: code-specific wording, contact-key review shortcut.</summary>
        public static (bool Usable, string Note, bool ShowReview) Refusal(string? e2eRefusal)
        {
            // Only a null refusal is usable. Any non-null code, even an empty one, blocks
            // receiving.
            return e2eRefusal is null
                ? (true, string.Empty, false)
                : (false, ManualTransferE2eRefusal.DescribeReceive(e2eRefusal),
                    ManualTransferE2eRefusal.IsContactKeyChanged(e2eRefusal));
        }

        /// <summary>Plain text of the relay's claim 409 body (offer-claim-v1):
        /// structured code when present, else the legacy response text.</summary>
        public static string DescribeConflict(string? errorBody)
        {
            // Stays empty when the body is not a JSON object, has no string "code", or fails to
            // parse. All of these reach the neutral default.
            string code = string.Empty;
            try
            {
                using var doc = System.Text.Json.JsonDocument.Parse(
                    string.IsNullOrWhiteSpace(errorBody) ? "{}" : errorBody!);
                if (doc.RootElement.ValueKind == System.Text.Json.JsonValueKind.Object
                    && doc.RootElement.TryGetProperty("code", out var c)
                    && c.ValueKind == System.Text.Json.JsonValueKind.String)
                    code = c.GetString() ?? string.Empty;
            }
            catch (System.Text.Json.JsonException) { }
            // Relay-normalized E2E codes branch here ahead of the claim-race wording.
            var e2e = ManualTransferE2eRefusal.TryExtractCode(errorBody);
            if (e2e != null) return ManualTransferE2eRefusal.DescribeReceive(e2e, ManualTransferE2eRefusal.TryExtractAccountScope(errorBody));
            return code switch
            {
                "offer_already_claimed" => VellaTor.Core.Localization.Loc.T("Transfers_Offers_AlreadyClaimed"),
                "offer_declined" => VellaTor.Core.Localization.Loc.T("Transfers_Offers_AlreadyDeclined"),
                // The sender took the offer back.
                "offer_withdrawn" => VellaTor.Core.Localization.Loc.T("Transfers_Offers_Withdrawn"),
                "offer_expired" => VellaTor.Core.Localization.Loc.T("Transfers_Offers_AlreadyExpired"),
                // offer_not_claimable / transfer_not_found / legacy bodies:
                // the offer is simply no longer in the recipient's claimable
                // set - stay neutral, no false "declined" claim.
                _ => VellaTor.Core.Localization.Loc.T("Transfers_Offers_NoLongerAvailable"),
            };
        }
    }

    /// <summary>Recall scope for contact offers: counts a recipient's other live
    /// offers of the same file.</summary>
    public static class ContactOfferRecallScope
    {
        /// <summary>Other LIVE contact offers to one recipient with one exact file
        /// name. The file name compares case-sensitively, the recipient
        /// case-insensitively, and the withdrawn transfer itself is excluded; an
        /// absent name or recipient resolves NO scope (0).</summary>
        public static int CountOtherLiveOffers(
            System.Collections.Generic.IEnumerable<TransferViewModel>? rows,
            string? withdrawnTransferId, string? fileName, string? recipientUserId)
        {
            // Without a file name and a recipient there is no scope to count.
            if (rows is null || string.IsNullOrWhiteSpace(fileName)
                || string.IsNullOrWhiteSpace(recipientUserId)) return 0;
            int count = 0;
            foreach (var row in rows)
            {
                // Only rows that are contact offers and still withdrawable count as live.
                if (row is null || !row.CanWithdraw || !row.IsContactOffer) continue;
                // With no withdrawn id given, no row is excluded.
                if (!string.IsNullOrEmpty(withdrawnTransferId)
                    && string.Equals(row.Id, withdrawnTransferId, System.StringComparison.Ordinal)) continue;
                if (string.Equals(row.CounterpartUserId, recipientUserId, System.StringComparison.OrdinalIgnoreCase)
                    && string.Equals(row.FileName, fileName, System.StringComparison.Ordinal)) count++;
            }
            return count;
        }
    }

    /// <summary>Per-contact refusal marks that expire after <see cref="RefusalTtl"/>.</summary>
    public sealed class ContactReachabilityMarks
    {
        public static readonly TimeSpan SendableAgainWithin = TimeSpan.FromMinutes(5);
        public static readonly TimeSpan RefusalTtl = TimeSpan.FromMinutes(4);
        private readonly Dictionary<string, DateTimeOffset> _refusedUntilUtc =
            new(StringComparer.Ordinal);

        public void Refused(string? contactUserId, DateTimeOffset nowUtc)
        {
            if (string.IsNullOrWhiteSpace(contactUserId)) return;
            // A repeated refusal restarts the window from the newer time.
            _refusedUntilUtc[contactUserId!] = nowUtc + RefusalTtl;
        }

        public void Reachable(string? contactUserId)
        {
            if (string.IsNullOrWhiteSpace(contactUserId)) return;
            _refusedUntilUtc.Remove(contactUserId!);
        }

        public bool IsUnreachable(string? contactUserId, DateTimeOffset nowUtc)
        {
            if (string.IsNullOrWhiteSpace(contactUserId)) return false;
            if (!_refusedUntilUtc.TryGetValue(contactUserId!, out var until)) return false;
            // The mark is active strictly before its end time. At or after it, the entry is
            // removed here, so the map shrinks even without DropExpired.
            if (nowUtc < until) return true;
            _refusedUntilUtc.Remove(contactUserId!);
            return false;
        }

        /// <summary>Drops expired marks. Returns whether anything was removed.</summary>
        public bool DropExpired(DateTimeOffset nowUtc)
        {
            // Calls on an empty map or with nothing expired allocate nothing; the list is created
            // on the first expired key.
            if (_refusedUntilUtc.Count == 0) return false;
            List<string>? expired = null;
            foreach (var (k, until) in _refusedUntilUtc)
                if (nowUtc >= until) (expired ??= new List<string>()).Add(k);
            if (expired is null) return false;
            // Removal waits until the scan is finished.
            foreach (var k in expired) _refusedUntilUtc.Remove(k);
            return true;
        }
    }
}
