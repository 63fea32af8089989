using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace VellaTor.Launcher.Cross.Services;

/// <summary>
/// Tailnet-plaintext state for the folder list's "Plain" filter and badge, kept per folder
/// from the relay's <c>GET /folders/{id}/list</c> response. Exactly like the lock badge's
/// content lookup, the answer is authoritative but <em>deferred</em>: the filter excludes a
/// folder only once we positively know it is plain, and a folder we have not asked about yet
/// stays visible rather than vanishing while a request is in flight.
///
/// <para>The relay answers from its own database — whether any blob is encrypted or addressed
/// to a device — which is consistent across everyone's devices and independent of the
/// client's key state. <c>isTailnetPlaintext = null</c> (empty folder, or an older relay) is
/// an honest "can't tell": neither set, so the folder stays eligible for both sides of the
/// filter.</para>
/// </summary>
internal sealed class FolderBrowsePlainState
{
    /// <summary>
    /// Returns true when encrypted, false when plain, and null when the relay cannot tell or made
    /// no request. An exception from the fetch is also recorded as null.
    /// </summary>
    private readonly Func<string, string, CancellationToken, Task<bool?>> _fetchIsE2e;
    private readonly Func<DateTimeOffset> _now;
    private readonly object _gate = new();

    // Per-folder knowledge. Plain (false) is re-asked after five minutes: any blob rotates a
    // folder out of the Plain set and a device grant moves it in, but a folder whose fetch
    // failed entirely stays NULL and without a bound its badge stops self-healing. Encrypted
    // (true) needs no bound, because a folder with an encrypted blob never reports plaintext.
    private readonly Dictionary<string, (bool? IsE2e, DateTimeOffset FetchedAt)> _known = new(StringComparer.Ordinal);
    private string? _relay = string.Empty;
    private Task _refresh = Task.CompletedTask;
    internal static readonly TimeSpan PlainRecheck = TimeSpan.FromMinutes(5);
    // A folder whose answer is still unknown (identity not ready, transient error) is asked
    // again after this, so one failed poll can't leave its badge off until navigation. Far
    // less than PlainRecheck.
    internal static readonly TimeSpan UnknownRetry = TimeSpan.FromMinutes(1);

    public FolderBrowsePlainState(
        Func<string, string, CancellationToken, Task<bool?>> fetchIsE2e,
        Func<DateTimeOffset>? now = null)
    {
        _fetchIsE2e = fetchIsE2e;
        _now = now ?? (() => DateTimeOffset.UtcNow);
    }

    /// <summary>True when any folder is positively known to hold tailnet plaintext — the
    /// drive-level signal for the plaintext-blobs setting.</summary>
    public bool AnyPlain(string? relay, IEnumerable<string> folderIds) =>
        Plain(relay, folderIds) == true;

    /// <summary>Whether any one folder is positively known to hold tailnet plaintext, which is
    /// exactly what makes it plausible that a listing has nothing encrypted to show for its
    /// egress. <c>null</c> before anything is known: plaintext is then the likeliest cause of
    /// an empty listing, so the toggle offer still shows.</summary>
    public bool? Plain(string? relay, IEnumerable<string> folderIds)
    {
        lock (_gate)
        {
            // Knowledge belongs to one relay. Asked about any other relay, nothing is known, so
            // the answer is null.
            if (!string.Equals(relay, _relay, StringComparison.Ordinal)) return null;
            var anyUnknown = false;
            foreach (var id in folderIds)
            {
                // A folder never asked about keeps the answer open unless another folder is
                // positively plain. An entry holding a null answer counts as asked and does not
                // make the result null.
                if (!_known.TryGetValue(id, out var k)) { anyUnknown = true; continue; }
                if (k.IsE2e == false) return true;
            }
            // An empty folder list gives false, not null.
            return anyUnknown ? null : false;
        }
    }

    /// <summary>Starts asking about folders we do not know yet (or whose plaintext answer aged
    /// out). Returns immediately; one refresh worker at a time never does two folders' requests
    /// concurrently on the GUI dispatcher.</summary>
    public Task RefreshIfDue(string? relay, IReadOnlyCollection<string> folderIds, CancellationToken cancellationToken)
    {
        lock (_gate)
        {
            // While a worker runs, callers share its task. A relay change is applied only on the
            // first call after that worker finishes.
            if (!_refresh.IsCompleted) return _refresh;

            if (!string.Equals(relay, _relay, StringComparison.Ordinal))
            {
                // Answers from another relay must not survive a switch.
                _known.Clear();
                _relay = relay;
            }
            var now = _now();
            var stale = folderIds
                // `now - fetchedAt >= UnknownRetry`, not `>`: so a fetch throttled to
                // `fetchedAt + UnknownRetry` finds its folder due the instant it fires.
                .Where(id => !_known.TryGetValue(id, out var k)
                    || (k.IsE2e is null && now - k.FetchedAt >= UnknownRetry)
                    || (k.IsE2e == false && now - k.FetchedAt >= PlainRecheck))
                .Distinct(StringComparer.Ordinal)
                .ToList();
            if (stale.Count == 0) return Task.CompletedTask;

            _refresh = RefreshAsync(relay, stale, cancellationToken);
            return _refresh;
        }
    }

    private async Task RefreshAsync(string? relay, IReadOnlyList<string> folderIds, CancellationToken cancellationToken)
    {
        // The caller gets the task back before the first fetch starts, so no request runs inside
        // the lock held by RefreshIfDue.
        await Task.Yield();
        foreach (var folderId in folderIds)
        {
            bool? answer;
            try { answer = await _fetchIsE2e(relay!, folderId, cancellationToken); }
            catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested) { return; }
            catch { answer = null; }

            lock (_gate)
            {
                // The relay changed while this folder's request was in flight.
                if (!string.Equals(relay, _relay, StringComparison.Ordinal)) return;
                // A throttled fetch reports "no request made" rather than "the fetch failed",
                // and the two must not collapse into one unknown: calling the first one for
                // every newly listed folder overwrote a still-valid Plain answer with a fresh
                // `fetchedAt`, so the answer that is supposed to expire after five minutes
                // outlived them — a folder with a new, undecryptable encrypted blob kept its
                // plaintext filter pass and never left it on the strength of the old answer.
                // There is no request to throttle on a folder that has never been asked about.
                if (answer is null && _known.TryGetValue(folderId, out var held))
                {
                    if (held.IsE2e is not null)
                    {
                        // Keep the value and back-date `fetchedAt` by exactly the throttle delay,
                        // so the earliest request that is actually allowed is due when it fires —
                        // "due" meaning `now - fetchedAt >= UnknownRetry`.
                        _known[folderId] = (held.IsE2e, _now() - PlainRecheck + UnknownRetry);
                        continue;
                    }
                }
                // Reached for a real answer, or for a null on a folder with no entry or an unknown
                // one. The fresh timestamp restarts its expiry.
                _known[folderId] = (answer, _now());
            }
        }
    }
}
