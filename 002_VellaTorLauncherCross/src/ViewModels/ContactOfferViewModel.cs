using System.ComponentModel;
using System.Runtime.CompilerServices;
using VellaTor.Launcher.Cross.Services;
using VellaTor.Launcher.Cross.Services.ContactClipboard;

namespace VellaTor.Launcher.Cross.ViewModels;

/// <summary>
/// Offer card model. Apart from NoteExpanded and ApplyLifecycle's StatusText and CanAccept, state
/// changes go through the WithBusy and WithStatus copies. PropertyChanged is raised only from
/// RefreshTimeDependentPresentation and ApplyLifecycle.
/// </summary>
public sealed class ContactOfferViewModel : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// Null until the first refresh, so NowUnixMs reads the wall clock. After that it uses the last
    /// time pushed in.
    /// </summary>
    private DateTimeOffset? _presentationNow;

    internal void RefreshTimeDependentPresentation(DateTimeOffset now)
    {
        // The old value is read before the clock moves. Reading it after would compare the new
        // state with itself, and a deadline crossing would never notify.
        var actionEnabled = IsActionEnabled;
        _presentationNow = now;
        if (actionEnabled != IsActionEnabled)
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsActionEnabled)));
    }
    public required string Id { get; init; }
    public required string FileName { get; init; }
    public required string SenderDisplayName { get; init; }
    /// <summary>
    /// Third-line email identity. Empty when the SSE offer carried no email
    /// (sender resolution missing or the user opted out of email sharing);
    /// the row then reclaims that line — no em-dash, no empty row.
    /// </summary>
    public string SenderEmail { get; init; } = string.Empty;

    public string ResolvedSenderName { get; init; } = string.Empty;

    /// <summary>
    /// The pair line under the sender name. Known contacts use the full email
    /// line; other senders get the inline form (see <see cref="ContactEmailLine.Inline"/>).
    /// </summary>
    public string SenderEmailLine => SenderIsKnownContact
        ? ContactEmailLine.For(SenderEmail, SenderDisplayName)
        : ContactEmailLine.Inline(SenderEmail, SenderDisplayName);

    /// <summary>
    /// SenderEmailLine is rebuilt on every read, so this follows SenderEmail and
    /// SenderIsKnownContact.
    /// </summary>
    public bool HasSenderEmailLine => SenderEmailLine.Length > 0;

    /// <summary>
    /// True when the sender resolved to an actual (non-blocked) contact —
    /// the server's resolved Claim display name, as opposed to a non-contact
    /// email/name fallback. Blocked senders never resolve to a contact. When
    /// false, an email-shaped display name gets the same no-logo mask as the
    /// transfer list's OTHER device cards (see <see cref="ContactEmailLine.Inline"/>).
    /// </summary>
    public bool SenderIsKnownContact { get; init; }

    /// <summary>
    /// Human-readable size ("340 KB" / "1.2 MB"). The offer surface shows only
    /// this — no raw-byte cross-check next to it (UX cleanup pass; cf. the
    /// offer-row subtitle).
    /// </summary>
    public required string SizeText { get; init; }
    /// <summary>
    /// Offer expiry hint deadline, carried from the portal's
    /// `ExpiresAtUtcUnixMs`. When set — the SSE push path —
    /// <see cref="ExpiresText"/> renders as a LIVE "Expires in …" countdown
    /// that re-evaluates as the clock crosses the deadline, instead of a
    /// frozen arrival-time string. Null (reconcile-built offers, clipboard)
    /// keeps the fixed <c>_expiresText</c> / toast copy.
    /// </summary>
    public string? ExpiresAtUtc { get; init; }

    private string _expiresText = string.Empty;

    /// <summary>
    /// The inbox-row expiry hint — a live "expires in …" countdown from
    /// <see cref="ExpiresAtUtc"/> when present, the fixed string otherwise.
    /// <see cref="System.DateTimeOffset.UtcNow"/> is sampled at read time.
    /// </summary>
    public required string ExpiresText
    {
        // When ExpiresAtUtc is set, the countdown is recomputed on each read and the stored string
        // is ignored.
        get => ExpiresAtUtc != null
            ? ContactOfferPresentation.FormatExpiry(ExpiresAtUtc, DateTimeOffset.UtcNow)
            : _expiresText;
        init => _expiresText = value;
    }
    /// <summary>
    /// The safe sender note (no control chars, ≤256 chars; the portal validates).
    /// Rendered as plain text only.
    /// </summary>
    public string? NoteText { get; init; }

    /// <summary>
    /// Settable but raises no change notification. The copy methods carry it over.
    /// </summary>
    public bool NoteExpanded { get; set; }
    /// <summary>
    /// Clipboard offers share the one offer inbox and row recipe with
    /// file offers.
    /// </summary>
    public TransferContentKind ContentKind { get; init; } = TransferContentKind.File;

    /// <summary>
    /// The offered clipboard's format (<c>ClipboardContentType.*</c>) — the
    /// row's only preview affordance, since clipboard offers carry no bytes.
    /// </summary>
    public string? ClipboardContentType { get; init; }

    public bool IsFile => ContentKind == TransferContentKind.File;
    public bool IsClipboard => ContentKind == TransferContentKind.Clipboard;

    /// <summary>Trailing type label on the row (File / Clipboard).</summary>
    public string TypeLabel => VellaTor.Core.Localization.Loc.T(
        IsClipboard ? "Transfers_Type_Clipboard" : "Transfers_Type_File");

    /// <summary>
    /// Row title. Files keep their name (it is the destination filename); a
    /// clipboard offer never had one — the sender name leads.
    /// </summary>
    public string Title => IsClipboard
        ? VellaTor.Core.Localization.Loc.TF("Transfers_Offers_ClipboardFrom", SenderDisplayName)
        : FileName;

    public string ClipboardFormatLabel => ClipboardContentLabel.For(ClipboardContentType);

    /// <summary>
    /// True for awaiting-decision offers only: decline issues the durable
    /// decline request. Processed history never exposes a success-looking
    /// archive affordance.
    /// </summary>
    public bool CanArchive { get; init; }

    /// <summary>UTC epoch-millisecond acceptance deadline when the offer carries a server-computed structured remaining time.</summary>
    public long? DecisionDeadlineUnixMs { get; init; }

    /// <summary>Inline expiry text for an awaiting-decision or acknowledgement-retry card.</summary>
    public bool ShowDecisionExpiry => (IsAwaitingDecision || IsAcknowledgementRetry) && !string.IsNullOrEmpty(ExpiresText);

    /// <summary>True only while the offer can still be declined at the relay.</summary>
    public bool CanDecline => IsAwaitingDecision;

    /// <summary>The shared card reserves the zero-state cleanly instead of implying a fake destination or browser.</summary>
    public string ProcessedNextStep => string.Empty;

    public bool HasProcessedNextStep => !string.IsNullOrEmpty(ProcessedNextStep);

    /// <summary>True for relay-held leftovers that already finished locally: retry truthful acknowledgement sequentially without ending in a receiving state.</summary>
    public bool IsAcknowledgementRetry { get; init; }

    /// <summary>True for a held copy whose interrupted clipboard write can be resumed.</summary>
    public bool IsPreparationRecovery { get; init; }

    /// <summary>
    /// Precedence: acknowledgement retry, then preparation recovery, then clipboard versus file.
    /// </summary>
    public string AcceptActionText => VellaTor.Core.Localization.Loc.T(
        IsAcknowledgementRetry ? "ContactClipboard_RetryAcknowledgementAction"
        : IsPreparationRecovery ? "ContactClipboard_ResumePreparationAction"
        : IsClipboard ? "Transfers_Offers_AcceptAndCopy" : "Transfers_Offers_Save");

    public long SizeBytes { get; init; }
    public bool IsBusy { get; init; }
    public bool IsNotBusy => !IsBusy;
    /// <summary>
    /// The single accept affordance enables when idle and acceptable, and,
    /// when a structured decision deadline is present, only until it passes.
    /// </summary>
    public bool IsActionEnabled =>
        IsNotBusy && CanAccept
        && (DecisionDeadlineUnixMs is not { } deadline
            || (IsAwaitingDecision ? NowUnixMs < deadline : NowUnixMs <= deadline));

    /// <summary>
    /// IsActionEnabled compares this to DecisionDeadlineUnixMs. Awaiting-decision offers close at
    /// the deadline millisecond itself; other rows stay enabled through it. For example, with a
    /// deadline of 1000 and now 1000, an awaiting offer is disabled and a retry row is enabled.
    /// </summary>
    private long NowUnixMs => (_presentationNow ?? DateTimeOffset.UtcNow).ToUnixTimeMilliseconds();
    /// <summary>
    /// Any still-pending offer offers the accept action. IsActionEnabled
    /// still gates it — this only decides presence.
    /// </summary>
    public bool ShowAcceptAction => IsAwaitingDecision || IsAcknowledgementRetry || CanAccept;

    /// <summary>
    /// Whitespace-only status counts as no status.
    /// </summary>
    public bool HasStatus => !string.IsNullOrWhiteSpace(StatusText);

    /// <summary>Only offers with a resolved sender id are reviewable or blockable.</summary>
    public bool CanBlockSender => !string.IsNullOrWhiteSpace(SenderUserId);

    /// <summary>The row's ⋯ menu has something to do.</summary>
    public bool HasOverflowActions => CanArchive || CanBlockSender;

    public string RowSubText
    {
        get
        {
            // The display name, capitalized (the hint is a phrase starter) and
            // joined with the · delimiter.
            var from = VellaTor.Core.Localization.Loc.TF("Transfers_Device_From", SenderDisplayName);
            // Only the first character is uppercased, using the current culture. from[1..] is
            // reached only when the length is above zero.
            if (from.Length > 0 && char.IsLower(from[0]))
                from = char.ToUpper(from[0], System.Globalization.CultureInfo.CurrentCulture) + from[1..];
            // Blank parts are dropped before joining, so no doubled or trailing delimiters appear.
            // For example, "From Ann", "", "", "340 KB", "", "" joins to "From Ann · 340 KB".
            var parts = new[] { from, SenderEmailLine, IsClipboard ? ClipboardFormatLabel : "", SizeText, CreatedText, ShowDecisionExpiry ? ExpiresText : "" };
            return string.Join(" · ", parts.Where(part => !string.IsNullOrWhiteSpace(part)));
        }
    }

    public bool SecurityReviewAvailable { get; init; }
    /// <summary>
    /// Requires both the availability flag and a resolved sender id.
    /// </summary>
    public bool ShowSecurityReview => SecurityReviewAvailable && !string.IsNullOrWhiteSpace(SenderUserId);
    public string CreatedText { get; init; } = string.Empty;

    /// <summary>Canonical loaded-offer transfer identity.</summary>
    public string ContentHash { get; init; } = string.Empty;

    /// <summary>Server-resolved sender identity for policy checks; empty when the portal could not resolve it.</summary>
    public string SenderUserId { get; init; } = string.Empty;

    /// <summary>
    /// True when the row is a pending offer awaiting a decision. False when it
    /// belongs to processed work.
    /// </summary>
    public bool IsAwaitingDecision { get; init; } = true;

    /// <summary>
    /// Defaults to true, so an offer built without setting it starts acceptable, as
    /// IsAwaitingDecision does.
    /// </summary>
    public bool CanAccept { get => _canAccept; init => _canAccept = value; }
    public string StatusText { get => _statusText; init => _statusText = value; }
    private bool _canAccept = true;
    private string _statusText = string.Empty;

    /// <summary>
    /// Updates this card in place from a newer lifecycle: the card keeps CanAccept only while the
    /// lifecycle also allows it. A settled status (not "pending") names how the offer ended, or reads
    /// as unknown when the remote history that would confirm it is unavailable; a pending one shows
    /// the phase text, and an empty key keeps the current text.
    /// </summary>
    internal void ApplyLifecycle(ContactClipboardLifecycleProjection lifecycle, bool remoteFileHistoryUnavailable)
    {
        var oldActionEnabled = IsActionEnabled;
        var oldShowAccept = ShowAcceptAction;
        var oldHasStatus = HasStatus;
        var statusText = lifecycle.Status is "pending" or ""
            ? (lifecycle.TextKey.Length > 0 ? VellaTor.Core.Localization.Loc.T(lifecycle.TextKey) : _statusText)
            : remoteFileHistoryUnavailable
                ? VellaTor.Core.Localization.Loc.T("ContactClipboard_HistoryUnknown")
                // The accept-conflict copy maps an ended state to its sentence (withdrawn, expired, declined, ended).
                : ContactClipboardUiText.AcceptError("state_conflict", false, lifecycle.Status);
        var canAccept = _canAccept && lifecycle.CanAccept;
        var statusChanged = statusText != _statusText;
        var acceptChanged = canAccept != _canAccept;
        _statusText = statusText;
        _canAccept = canAccept;
        if (statusChanged) Raise(nameof(StatusText));
        if (oldHasStatus != HasStatus) Raise(nameof(HasStatus));
        if (acceptChanged) Raise(nameof(CanAccept));
        if (oldActionEnabled != IsActionEnabled) Raise(nameof(IsActionEnabled));
        if (oldShowAccept != ShowAcceptAction) Raise(nameof(ShowAcceptAction));

        void Raise(string name) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }

    /// <summary>
    /// Any property added to this class must also be added here and in WithStatus. ExpiresText is
    /// copied through its getter, so a live countdown is stored as a snapshot; ExpiresAtUtc is
    /// copied too, so reads stay live. _presentationNow is not copied, and the copy reads the wall
    /// clock until its next refresh.
    /// </summary>
    public ContactOfferViewModel WithBusy(bool busy) => new()
    {
        Id                    = Id,
        FileName              = FileName,
        SenderDisplayName     = SenderDisplayName,
        SenderEmail           = SenderEmail,
        ResolvedSenderName    = ResolvedSenderName,
        SenderIsKnownContact  = SenderIsKnownContact,
        SizeText              = SizeText,
        ExpiresText           = ExpiresText,
        ExpiresAtUtc          = ExpiresAtUtc,
        NoteText              = NoteText,
        NoteExpanded          = NoteExpanded,
        ContentKind           = ContentKind,
        ClipboardContentType  = ClipboardContentType,
        IsAwaitingDecision    = IsAwaitingDecision,
        IsAcknowledgementRetry = IsAcknowledgementRetry,
        IsPreparationRecovery = IsPreparationRecovery,
        CanArchive            = CanArchive,
        DecisionDeadlineUnixMs = DecisionDeadlineUnixMs,
        CreatedText           = CreatedText,
        SizeBytes             = SizeBytes,
        ContentHash           = ContentHash,
        SenderUserId          = SenderUserId,
        IsBusy                = busy,
        CanAccept             = CanAccept,
        SecurityReviewAvailable = SecurityReviewAvailable,
        StatusText            = StatusText
    };

    /// <summary>
    /// Same copy as WithBusy, replacing only StatusText and CanAccept. IsBusy is kept.
    /// </summary>
    public ContactOfferViewModel WithStatus(string statusText, bool canAccept) => new()
    {
        Id                    = Id,
        FileName              = FileName,
        SenderDisplayName     = SenderDisplayName,
        SenderEmail           = SenderEmail,
        ResolvedSenderName    = ResolvedSenderName,
        SenderIsKnownContact  = SenderIsKnownContact,
        SizeText              = SizeText,
        ExpiresText           = ExpiresText,
        ExpiresAtUtc          = ExpiresAtUtc,
        NoteText              = NoteText,
        NoteExpanded          = NoteExpanded,
        ContentKind           = ContentKind,
        ClipboardContentType  = ClipboardContentType,
        IsAwaitingDecision    = IsAwaitingDecision,
        IsAcknowledgementRetry = IsAcknowledgementRetry,
        IsPreparationRecovery = IsPreparationRecovery,
        CanArchive            = CanArchive,
        DecisionDeadlineUnixMs = DecisionDeadlineUnixMs,
        CreatedText           = CreatedText,
        SizeBytes             = SizeBytes,
        ContentHash           = ContentHash,
        SenderUserId          = SenderUserId,
        IsBusy                = IsBusy,
        CanAccept             = canAccept,
        SecurityReviewAvailable = SecurityReviewAvailable,
        StatusText            = statusText
    };
}
