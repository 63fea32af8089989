/*
 * Declares the nested data records of the clipboard sync service: a device description, the result
 * of a targeted publish, the per-target delivery status, the outcome of an automatic apply, and
 * the body sent when publishing clipboard content. Apart from the outcome record's shared
 * instances and factory, they only carry values.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Net.Http;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using Avalonia;
using Avalonia.Input.Platform;
using VellaTor.Core.Sync.Clipboard;

namespace VellaTor.Launcher.Cross.Services;

public sealed partial class ClipboardSyncService : IClipboardSync, IDisposable
{
    private sealed partial record MeDeviceDto(
        string DeviceId,
        bool ClipboardEnabled,
        bool ClipboardE2eReady,
        bool IsRevoked,
        string? Platform = null,
        bool? ClipboardE2eSupported = null,
        bool? IsOnline = null
    );

    /// <summary>
    /// The device-id list defaults to null, so readers must handle null as well as an empty list.
    /// </summary>
    private sealed record TargetedClipboardPublishDto(
        long EventId,
        IReadOnlyList<string>? CommentNotShownDeviceIds = null
    );

    /// <summary>
    /// Only the first two values are required; the nullable flags keep "not given" apart from
    /// false.
    /// </summary>
    private sealed record TargetedClipboardDeliveryStatusDto(
        bool Applied,
        DateTimeOffset? AppliedAtUtc,
        string? AppliedFormat = null,
        bool Skipped = false,
        DateTimeOffset? SkippedAtUtc = null,
        bool Expired = false,
        DateTimeOffset? DeliverableUntilUtc = null,
        bool? Served = null,
        bool? TargetCanFetch = null,
        bool? TargetRecentlySeen = null
    );

    /// <summary>
    /// Only the Skipped kind carries a reason; the other kinds leave SkipReason null.
    /// </summary>
    sealed record ClipboardAutomaticApplyOutcome(
        ClipboardAutomaticApplyOutcomeKind Kind,
        string? SkipReason = null)
    {
        /// <summary>
        /// Builds a new instance on each call, since each skip carries its own reason.
        /// </summary>
        internal static ClipboardAutomaticApplyOutcome Skipped(string reason) =>
            new(ClipboardAutomaticApplyOutcomeKind.Skipped, reason);

        /// <summary>
        /// One shared instance; record equality compares by value, so any outcome built with kind
        /// Applied and no reason also equals it.
        /// </summary>
        internal static ClipboardAutomaticApplyOutcome Applied { get; } =
            new(ClipboardAutomaticApplyOutcomeKind.Applied);

        internal static ClipboardAutomaticApplyOutcome AcknowledgementOnly { get; } =
            new(ClipboardAutomaticApplyOutcomeKind.AcknowledgementOnly);

        internal static ClipboardAutomaticApplyOutcome Waiting { get; } =
            new(ClipboardAutomaticApplyOutcomeKind.Waiting);
    }

    internal sealed partial record ClipboardPublishBody(
        string? Text,
        string? ContentType,
        string? PayloadBase64,
        string OriginPlatform,
        string? OriginDeviceId,
        bool Encrypted,
        string ClientEventId,
        int KeyVersion,
        bool SaveToHistory = false);
}
