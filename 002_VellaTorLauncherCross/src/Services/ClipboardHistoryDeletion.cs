/*
 * Decides whether a clipboard-history row may be deleted and whether the user must confirm, then
 * runs one deletion through caller-supplied confirm, delete and remember callbacks. A saved delete
 * preference only skips confirmation when it matches the current account, relay and device. The
 * instance tracks source ids that are being deleted, so a second request for the same row is
 * ignored until the first one ends. After every await the context is checked again, and a stale
 * context turns the result into Ignored.
 */
namespace VellaTor.Launcher.Cross.Services;

internal sealed class ClipboardHistoryDeletion
{
    private readonly HashSet<string> _pending = new();

    /// <summary>
    /// True only when the row is still shown and the projection that produced it belongs to the
    /// current operation context; a null owner never allows deletion.
    /// </summary>
    internal static bool CanDeleteRow(TransferOperationContext? projectionOwner, TransferOperationContext current, bool rowStillPresent) =>
        rowStillPresent && projectionOwner is { } owner && owner.Matches(current);

    internal static bool ShouldConfirm(ClipboardHistoryDeletePreference? preference, TransferOperationContext context) =>
        preference is null || !MatchesScope(preference, context);

    /// <summary>
    /// All three keys must be present on the context. The account is compared case-insensitively
    /// against the preference's trimmed value, the relay after both sides pass NormalizeRelay, and
    /// the device exactly after trimming. A preference whose relay fails normalization never
    /// matches.
    /// </summary>
    internal static bool MatchesScope(ClipboardHistoryDeletePreference preference, TransferOperationContext context)
    {
        if (context.OwnerAccountId is not null &&
            NormalizeRelay(context.OwnerRelay) is { } relay &&
            !string.IsNullOrWhiteSpace(context.DeviceId) &&
            string.Equals(preference.AccountId?.Trim(), context.OwnerAccountId, StringComparison.OrdinalIgnoreCase) &&
            string.Equals(NormalizeRelay(preference.Relay), relay, StringComparison.OrdinalIgnoreCase) &&
            string.Equals(preference.DeviceId?.Trim(), context.DeviceId.Trim(), StringComparison.Ordinal))
        {
            return true;
        }

        return false;
    }

    /// <summary>
    /// Accepts only absolute http or https URLs with a host and no user info, query or fragment.
    /// Anything else gives null, which makes MatchesScope fail. The resolved base URL has any
    /// trailing slash trimmed before comparison.
    /// </summary>
    private static string? NormalizeRelay(string? relay) =>
        Uri.TryCreate(relay?.Trim(), UriKind.Absolute, out var uri) &&
        uri.Scheme is "http" or "https" &&
        !string.IsNullOrEmpty(uri.Host) &&
        string.IsNullOrEmpty(uri.UserInfo) &&
        string.IsNullOrEmpty(uri.Query) &&
        string.IsNullOrEmpty(uri.Fragment)
            ? RelayEndpointResolver.ResolveApiBaseUrl(relay!.Trim()).TrimEnd('/')
            : null;

    internal static ClipboardHistoryDeletePreference? ForContext(
        ClipboardHistoryDeletePreference? preference, TransferOperationContext context) =>
        preference is not null && MatchesScope(preference, context) ? preference : null;

    /// <summary>
    /// Non-positive ids are ignored. A positive id such as 42 becomes the key "event:42" and shares
    /// the in-flight set with string source ids.
    /// </summary>
    internal Task<ClipboardHistoryDeleteOutcome> DeleteAsync(
        long eventId,
        bool shouldConfirm,
        Func<Task<ClipboardHistoryDeleteDecision>> confirm,
        Func<CancellationToken, Task<bool>> delete,
        Func<Task<bool>> remember,
        Func<bool> isCurrent,
        CancellationToken cancellationToken) =>
        eventId > 0 ? DeleteAsync($"event:{eventId}", shouldConfirm, confirm, delete,
            remember, isCurrent, cancellationToken) :
            Task.FromResult(ClipboardHistoryDeleteOutcome.Ignored);

    internal async Task<ClipboardHistoryDeleteOutcome> DeleteAsync(
        string sourceId,
        bool shouldConfirm,
        Func<Task<ClipboardHistoryDeleteDecision>> confirm,
        Func<CancellationToken, Task<bool>> delete,
        Func<Task<bool>> remember,
        Func<bool> isCurrent,
        CancellationToken cancellationToken)
    {
        bool Current() => !cancellationToken.IsCancellationRequested && isCurrent();
        lock (_pending)
        {
            // Blank ids and ids already in flight return before the try, so the finally never
            // removes an entry that this call did not add.
            if (string.IsNullOrWhiteSpace(sourceId) || !_pending.Add(sourceId))
            {
                return ClipboardHistoryDeleteOutcome.Ignored;
            }
        }

        // Cancellation while the context is still current is not caught below and reaches the
        // caller; only cancellation of a stale operation becomes Ignored.
        try
        {
            if (!Current())
            {
                return ClipboardHistoryDeleteOutcome.Ignored;
            }

            var decision = shouldConfirm
                ? await confirm()
                : new ClipboardHistoryDeleteDecision(Confirmed: true, Remember: false);
            if (!decision.Confirmed || !Current())
            {
                return ClipboardHistoryDeleteOutcome.Ignored;
            }

            var removed = await delete(cancellationToken);
            if (!Current())
            {
                return ClipboardHistoryDeleteOutcome.Ignored;
            }

            // Failed is returned only when the delete callback reported false while the context
            // was still current.
            if (!removed)
            {
                return ClipboardHistoryDeleteOutcome.Failed;
            }

            if (decision.Remember)
            {
                var rememberSaved = false;
                try
                {
                    rememberSaved = await remember();
                }
                catch
                {
                    rememberSaved = false;
                }

                if (!Current())
                {
                    return ClipboardHistoryDeleteOutcome.Ignored;
                }

                if (!rememberSaved)
                {
                    return ClipboardHistoryDeleteOutcome.DeletedPreferenceNotSaved;
                }
            }

            return ClipboardHistoryDeleteOutcome.Deleted;
        }
        catch (OperationCanceledException) when (!Current())
        {
            return ClipboardHistoryDeleteOutcome.Ignored;
        }
        finally
        {
            lock (_pending)
            {
                _pending.Remove(sourceId);
            }
        }
    }
}
