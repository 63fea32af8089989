using VellaTor.Launcher.Cross.Services;

namespace VellaTor.Launcher.Cross;

// Which signed-in account and relay one contact clipboard poll belongs to, and whether it still does.
public partial class MainWindow
{
    /// <summary>A poll's lifetime, stamped with the relay, account and account generation it was started for.</summary>
    private sealed class ContactClipboardPollLifetime(string serverUrl, string accountUserId, string? accountEmail, long accountGeneration)
        : CancellationTokenSource, TransferOperationContext.IPollOwner
    {
        public long AccountGeneration { get; } = accountGeneration;
        public string ServerUrl { get; } = serverUrl;
        public string AccountUserId { get; } = accountUserId;
        public string? AccountEmail { get; } = accountEmail;
    }

    private ContactClipboardPollLifetime? _contactClipboardPoll;

    /// <summary>
    /// The poll lifetime of the signed-in account; null while signed out or closing. When the relay
    /// or account or account generation changed, or the lifetime was cancelled, a new one replaces it and the old one
    /// is cancelled, so a poll started for the previous account stops.
    /// </summary>
    private ContactClipboardPollLifetime? _cts
    {
        get
        {
            var user = _verifiedUserId?.Trim();
            if (string.IsNullOrEmpty(user) || _isClosing) return null;
            var server = RelayEndpointResolver.ResolveApiBaseUrl(_auth.ServerUrl.TrimEnd('/'));
            var current = Volatile.Read(ref _contactClipboardPoll);
            if (current is { IsCancellationRequested: false } &&
                string.Equals(current.ServerUrl, server, StringComparison.OrdinalIgnoreCase) &&
                current.AccountUserId == user &&
                _accountGeneration.IsCurrent(current.AccountGeneration))
                return current;
            var next = new ContactClipboardPollLifetime(server, user, _accountEmail, _accountGeneration.Capture());
            Interlocked.Exchange(ref _contactClipboardPoll, next)?.Cancel();
            return next;
        }
    }

    // The participant binding a poll starts under, and the account generation beside it.
    private AccountParticipantBinding? CaptureParticipantBindingGeneration(out long accountGeneration)
    {
        accountGeneration = _accountGeneration.Capture();
        return Volatile.Read(ref _accountParticipantBinding);
    }

    // Still the very binding captured, and it still matches the account session. A poll that
    // started before any binding (a fresh sign-in, a resumed profile) goes on to create its
    // coordinator, which resolves one.
    private bool IsParticipantBindingCurrent(AccountParticipantBinding? captured) =>
        Volatile.Read(ref _accountParticipantBinding) is { } current
            ? (captured is null || ReferenceEquals(current, captured)) && ParticipantBindingCurrent(current)
            : captured is null;

    /// <summary>
    /// A poll stays current while its lifetime is the live one and not cancelled, the device and
    /// account generation are unchanged, and the captured participant binding still holds.
    /// </summary>
    private bool IsCurrentContactClipboardPollIdentity(
        ContactClipboardPollLifetime lifetime,
        string deviceId,
        AccountParticipantBinding? participantBinding,
        long accountGeneration) =>
        !lifetime.IsCancellationRequested &&
        ReferenceEquals(Volatile.Read(ref _contactClipboardPoll), lifetime) &&
        string.Equals(_deviceId ?? string.Empty, deviceId, StringComparison.Ordinal) &&
        _accountGeneration.IsCurrent(accountGeneration) &&
        IsParticipantBindingCurrent(participantBinding);
}
