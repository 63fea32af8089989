/*
 * Immutable records that carry the results of contact clipboard operations: a security snapshot,
 * and the outcomes of sending, receiving a shared bundle, and applying a bundle. Each outcome
 * pairs a status and error code with an optional offer and security snapshot.
 */
using System.IO.Pipes;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text.Json;
using VellaTor.Core.Clipboard;
using VellaTor.Core.Contacts;
using VellaTor.Core.Crypto;

namespace VellaTor.Launcher.Cross.Services.ContactClipboard;

internal sealed record ContactClipboardSecuritySnapshot(
    ContactClipboardSecurityState State,
    ContactClipboardPublicKeySet? LocalKeySet,
    ContactClipboardPublicKeySet? RemoteKeySet,
    ContactTrustScope Scope,
    long TrustRevision,
    string? SecurityCode,
    string ErrorCode)
{
    /// <summary>
    /// True only for the VerifiedEd25519, VerifyRequired and WeakSha256Senders states; any other
    /// state makes it false.
    /// </summary>
    public bool CanProceed => State is ContactClipboardSecurityState.VerifiedEd25519 or ContactClipboardSecurityState.VerifyRequired or ContactClipboardSecurityState.WeakSha256Senders;
}

internal sealed record ContactClipboardSendOutcome(
    ContactClipboardOperationStatus Status,
    ContactClipboardOfferDto? Offer,
    ContactClipboardSecuritySnapshot? Security,
    string ErrorCode,
    int? RetryAfterSeconds)
{
    /// <summary>
    /// These flags are not positional, so they default to false unless set through an object
    /// initializer or a with expression.
    /// </summary>
    public bool EnvelopeV2 { get; init; }
    public bool CommentDropped { get; init; }
}

internal sealed record ContactClipboardSharedReceiveOutcome(
    ContactClipboardOperationStatus Status,
    ContactClipboardOfferDto? Offer,
    ContactClipboardSecuritySnapshot? Security,
    string ErrorCode,
    ClipboardBundle? Bundle = null,
    string? Comment = null);

/// <summary>
/// The trailing parameters default to null or false, so a failure outcome can be built from status,
/// offer, security and error code alone.
/// </summary>
internal sealed record ContactClipboardApplyOutcome(
    ContactClipboardOperationStatus Status,
    ContactClipboardOfferDto? Offer,
    ContactClipboardSecuritySnapshot? Security,
    string ErrorCode,
    uint? AppliedFormat = null,
    bool NativeWritePerformed = false,
    bool AppliedPersisted = false,
    int? RetryAfterSeconds = null);
