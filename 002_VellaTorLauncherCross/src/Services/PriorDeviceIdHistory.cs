using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace VellaTor.Launcher.Cross.Services;

/// <summary>
/// Small history of device IDs this profile used before adopting a new one.
/// </summary>
/// <remarks>
/// Adopting a brand-new ID because the current one was refused discards local trust for
/// the account peer. This last-known-good store gives the client enough context to ask
/// for a server-side restore or the single best retired identity before falling back to
/// a simple new-device registration.
///
/// Contains no private key - only identifiers that are already a device's public
/// address on the account.
/// </remarks>
internal static class PriorDeviceIdHistory
{
    /// <summary>Account-level file name (never per-container profile-scoped).</summary>
    internal const string FileName = "device-id-history";

    /// <summary>
    /// Bounded local history: one current ID plus enough immediately preceding IDs for
    /// a normal account that stepped through a storage migration and an upgrade reset.
    /// </summary>
    internal const int Capacity = 8;

    /// <summary>
    /// Server attempts after a refusal: trusted current-device recovery, then the newest
    /// retired identity. Avoid probing a long local history against the unauthenticated
    /// registration endpoint.
    /// </summary>
    internal const int MaxRetryCandidates = 2;

    internal static string DefaultPath
        => LauncherRuntimeOptions.GetVellaTorPath(FileName);

    /// <summary>Newest-first sanitized identities previously assigned to this profile.</summary>
    internal static IReadOnlyList<string> Read(string path)
    {
        // Any read failure yields an empty history instead of throwing. Unusable lines are dropped
        // rather than failing the whole file.
        try
        {
            if (!File.Exists(path))
                return Array.Empty<string>();

            // The file is newest-first. Distinct keeps the first copy, so a duplicate keeps its
            // newest position, and the cap counts only usable IDs.
            return File.ReadAllLines(path)
                .Select(static line => line.Trim())
                .Where(static id => IsUsableId(id))
                .Distinct(StringComparer.Ordinal)
                .Take(Capacity)
                .ToList();
        }
        catch (Exception)
        {
            return Array.Empty<string>();
        }
    }

    /// <summary>
    /// Adds <paramref name="deviceId"/> at the front and removes any older duplicate.
    /// Idempotent for the already-current ID, so callers may record the current device ID
    /// broadly.
    /// </summary>
    internal static bool Remember(string path, string? deviceId)
    {
        var id = deviceId?.Trim();
        if (!IsUsableId(id))
            return false;

        var existing = Read(path);
        // When the ID is already at the front, nothing is written and the call reports success.
        if (existing.Count > 0 && string.Equals(existing[0], id, StringComparison.Ordinal))
            return true;

        var next = new List<string>(Capacity) { id! };
        next.AddRange(existing.Where(existing => !string.Equals(existing, id, StringComparison.Ordinal)));
        // Capping after prepending drops the oldest entry. Eight stored IDs plus a new one leaves
        // the new one and the seven newest.
        var bounded = next.Take(Capacity).ToList();

        // The file is written to a uniquely named sibling, then moved over the target, so readers
        // never see a half-written history. The unique suffix keeps concurrent writers off each
        // other's temp file.
        var temp = path + ".tmp-" + Guid.NewGuid().ToString("N");
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.WriteAllLines(temp, bounded);
            File.Move(temp, path, overwrite: true);
            return true;
        }
        catch (Exception)
        {
            // Temp cleanup is best effort. A failure here is ignored, and the call still reports
            // false.
            try
            {
                if (File.Exists(temp))
                    File.Delete(temp);
            }
            catch (Exception)
            {
            }

            return false;
        }
    }

    /// <summary>
    /// Removes one identity the server just proved is not owned by this profile. Missing
    /// files and already-absent IDs are successful no-ops so a stale server response cannot
    /// wedge dispatch.
    /// </summary>
    internal static bool Remove(string path, string? deviceId)
    {
        var id = deviceId?.Trim();

        try
        {
            // A blank ID or a missing file counts as success, so a stale refusal cannot block
            // dispatch.
            if (string.IsNullOrEmpty(id) || !File.Exists(path))
                return true;

            var existing = Read(path);
            if (!existing.Contains(id, StringComparer.Ordinal))
                return true;

            var next = existing
                .Where(existing => !string.Equals(existing, id, StringComparison.Ordinal))
                .ToList();

            // Removing the last ID deletes the file instead of leaving an empty one.
            if (next.Count == 0)
            {
                File.Delete(path);
                return true;
            }

            var temp = path + ".tmp-" + Guid.NewGuid().ToString("N");
            try
            {
                File.WriteAllLines(temp, next);
                File.Move(temp, path, overwrite: true);
            }
            catch (Exception)
            {
                try
                {
                    if (File.Exists(temp))
                        File.Delete(temp);
                }
                catch (Exception)
                {
                }

                return false;
            }

            return true;
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>Removes the store. A missing file is a successful no-op.</summary>
    internal static bool Clear(string path)
    {
        try
        {
            if (File.Exists(path))
                File.Delete(path);
            return true;
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>
    /// Candidates keep history order, skip the refused ID, and stop at two. History [A, B, C, D]
    /// with A refused gives [B, C].
    /// </summary>
    internal static IReadOnlyList<string> RetryCandidates(IEnumerable<string> history, string? refusedId)
        => (history ?? Array.Empty<string>())
            .Select(static id => id?.Trim() ?? string.Empty)
            .Where(static id => IsUsableId(id))
            .Where(id => !string.Equals(id, refusedId?.Trim(), StringComparison.Ordinal))
            .Distinct(StringComparer.Ordinal)
            .Take(MaxRetryCandidates)
            .ToList();

    /// <summary>
    /// Usable means non-blank, at most 128 characters, with no whitespace or control characters
    /// anywhere, and not a placeholder. This keeps one ID per line intact in the file.
    /// </summary>
    private static bool IsUsableId(string? id)
        => !string.IsNullOrWhiteSpace(id) &&
           id.Length <= 128 &&
           !id.Any(char.IsWhiteSpace) &&
           !id.Any(char.IsControl) &&
           !AuthTokenService.IsPlaceholderDeviceId(id);
}
