namespace VellaTor.Launcher.Cross.Services;

internal sealed partial class ContactBatchPollingService
{
    /// <summary>
    /// One poll: lists the batches offered to this account, verifies each new one's manifest and
    /// publishes the offers, then reconciles one page of received batches. True when the relay
    /// offered anything.
    /// </summary>
    internal async Task<bool> PollOnceAsync(CancellationToken ct, TransferOperationContext? expected = null)
    {
        await _pollGate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            _pollNumber++;
            var session = await _capture(ct).ConfigureAwait(false);
            if (session is null || expected is not null && !session.Context.Matches(expected)
                || !await session.Current(ct).ConfigureAwait(false)) return false;

            var summaries = new List<ManualContactBatchOfferSummary>();
            string? cursor = null;
            do
            {
                var page = await this.RunControlStepAsync(token => session.Client.ListIncomingAsync(session.Control, cursor, token), ct)
                    .ConfigureAwait(false);
                summaries.AddRange(page.Batches);
                cursor = page.NextCursor;
            } while (cursor is not null);

            var offers = new List<ContactBatchIncoming>();
            foreach (var summary in summaries)
            {
                // Received and finished batches are the history walk's; only live offers are published.
                if (_batches.Find(summary.BatchId, session.Context) is not null || ManualContactBatchStatus.IsTerminalParent(summary.Status)) continue;
                try
                {
                    var manifest = await this.RunControlStepAsync(token => session.Client.GetManifestAsync(session.Control, summary.BatchId, token), ct)
                        .ConfigureAwait(false);
                    // A listing row whose manifest names another identity is not offered as that batch.
                    var verified = manifest.BatchId == summary.BatchId && manifest.ManifestIdentity == summary.ManifestIdentity
                        ? new VerifiedContactBatch(manifest, manifest.Selection.Items
                            .Select(item => new VerifiedContactBatchItem(item.Index, new ContactBatchLogicalItem(item.FileName, item.WireLength, null)))
                            .ToArray())
                        : null;
                    var sender = manifest.Selection.SenderAccount;
                    offers.Add(new(summary, verified, verified is null ? "manual_e2e_batch_membership_invalid" : null, false, sender,
                        session.SenderLabel(sender)));
                }
                catch (Exception ex) when (IsPollFailure(ex) && !ct.IsCancellationRequested)
                {
                    offers.Add(new(summary, null, DescribeCause(ex), IsTransportFailure(ex), null, null));
                    this.Report("contact-batch-offer-retry-pending", ex);
                }
            }
            if (!await session.Current(ct).ConfigureAwait(false)) return false;
            _snapshot = offers;
            _snapshotContext = session.Context;
            await this.PublishAsync(() => _offers(session.Context, _snapshot), "offers").ConfigureAwait(false);
            if (offers.All(offer => offer.Error is null)) this.ClearPollEpisodes();
            await this.ReconcileHistoryAsync(session, ct).ConfigureAwait(false);
            return summaries.Count != 0;
        }
        finally
        {
            _pollGate.Release();
        }
    }

    /// <summary>Receives (or, without <paramref name="accept"/>, only journals) one verified batch under <paramref name="session"/>.</summary>
    private async Task<ContactBatchReceiveResult> Receive(
        ContactBatchReceiveSession session, ManualContactBatchManifest manifest, string? senderLabel, bool accept, CancellationToken ct)
    {
        var (current, envelopes) = await session.Client.LoadOfferAsync(session.Control, manifest.BatchId, ct).ConfigureAwait(false);
        // The envelopes are used only with the manifest identity the caller verified.
        if (current.ManifestIdentity != manifest.ManifestIdentity) return new(null, "manual_e2e_batch_membership_invalid");
        return await ContactBatchReceiver.ReceiveAsync(
            session.Client, session.Control, current, envelopes, session.Context, _items, _batches, session.ReceivedFolder,
            senderLabel, session.Current, session.Mutate,
            record => this.PublishAsync(() => _outcome(session.Context, record), "outcome"),
            accept, ct).ConfigureAwait(false);
    }
}
