using System.Collections.Concurrent;
using VellaTor.Core.Crypto;
using VellaTor.Launcher.Cross.Diagnostics;

namespace VellaTor.Launcher.Cross.Services.ContactClipboard;

/// <summary>What the resolver may read of the window's participant binding: the owner parts and whether it is still current.</summary>
internal sealed record AccountParticipantContext(string Owner, string Device, string Server, long Generation, Func<bool> IsCurrent);

/// <summary>
/// The contact-clipboard participant id of an account on a relay, as the relay reports it with
/// the account's key set (GET /contact-clipboard/v1/me/keyset). Results are kept per relay and
/// account while their context stays current.
/// </summary>
internal sealed class AccountParticipantResolver(Func<string, TimeSpan, HttpClient> clientFactory)
{
    private readonly ConcurrentDictionary<(string Server, string Owner), Guid> _resolved = new();

    public Guid Resolve(string server, string token, string owner, bool ready, AccountParticipantContext context, long generation,
        IReadOnlyCollection<string> folders, CancellationToken lifecycle, Func<string> bearer, CancellationToken cancellationToken)
    {
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(lifecycle, cancellationToken);
        if (context.Generation != generation || !context.IsCurrent())
            throw new OperationCanceledException("participant context changed", linked.Token);
        var key = (ContactClipboardCanonical.NormalizeRelayOrigin(server), owner);
        if (_resolved.TryGetValue(key, out var known)) return known;
        // A ready binding reads with its prepared bearer; before that the session token is used.
        using var wire = new ContactClipboardWireClient(server, ready ? bearer() : token, context.Device, clientFactory);
        var own = wire.GetOwnKeySetAsync(linked.Token).GetAwaiter().GetResult();
        if (!own.Succeeded || own.Value is null || !Guid.TryParse(own.Value.ParticipantId, out var participant) || participant == Guid.Empty)
            throw new HttpRequestException("participant unavailable: " + (own.Error?.Code ?? "invalid_participant"));
        if (!context.IsCurrent())
            throw new OperationCanceledException("participant context changed", linked.Token);
        DiagLog.Step("CONTACT-CLIPBOARD", $"participant resolved folders={folders.Count}");
        return _resolved[key] = participant;
    }
}
