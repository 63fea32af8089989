/*
 * Declares the nested records ClipboardSyncService uses to carry account key envelopes, their
 * acknowledgements, pending device grants, and the account's user and device listings, all as
 * positional records compared by value.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Buffers.Binary;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using VellaTor.Launcher.Cross.Models;

namespace VellaTor.Launcher.Cross.Services;

public sealed partial class ClipboardSyncService : IClipboardSync, IDisposable
{
    /// <summary>
    /// The last three parameters are optional, so an envelope built without fingerprints gets null
    /// for both and a revision of 0.
    /// </summary>
    private sealed record AccountKeyEnvelopeDto(
        int KeyVersion,
        string EphemeralPublicKey,
        string Ciphertext,
        string Nonce,
        string? EnvelopeFingerprint = null,
        string? RecipientPublicKeyFingerprint = null,
        long RecipientPublicKeyRevision = 0);

    internal sealed partial record AccountKeyEnvelopeImport;

    /// <summary>
    /// Unlike the envelope, every fingerprint and the revision are required here.
    /// </summary>
    internal sealed record AccountKeyEnvelopeAcknowledgement(
        int KeyVersion,
        string EnvelopeFingerprint,
        string RecipientPublicKeyFingerprint,
        long RecipientPublicKeyRevision);

    /// <summary>
    /// One key version applies to every device in the list.
    /// </summary>
    private sealed record PendingGrantsDto(
        int KeyVersion,
        List<PendingGrantDeviceDto> Devices);

    /// <summary>
    /// Missing fingerprint and revision fall back to null and 0, as in the envelope.
    /// </summary>
    private sealed record PendingGrantDeviceDto(
        string DeviceId,
        string E2ePublicKey,
        string? RecipientPublicKeyFingerprint = null,
        long RecipientPublicKeyRevision = 0);

    private sealed record MeQuotaDto(string UserId);

    private sealed record MeDevicesDto(List<MeDeviceDto> Devices);
}
