/*
 * Holds the records for publishing the local clipboard: an attempt pairs a snapshot key with its
 * publish body, and a snapshot carries captured text or image data with its hashes. A snapshot's
 * origin follows its remote-origin marker.
 */
using System.Net.Http.Json;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text.Json.Serialization;
using Avalonia.Controls;
using Avalonia.Platform;
using Avalonia.Threading;
using VellaTor.Core.Crypto;
using VellaTor.Core.Transfers;
using VellaTor.Launcher.Cross.Diagnostics;
using VellaTor.Launcher.Cross.Models;
using VellaTor.Launcher.Cross.State;

namespace VellaTor.Launcher.Cross.Services;

public sealed partial class ClipboardSyncService : IClipboardSync, IDisposable
{
    internal sealed record ClipboardPublishAttempt(
        string SnapshotKey,
        ClipboardPublishBody Body);
    internal sealed record LocalClipboardSnapshot(
        string ContentType,
        string Text,
        string ImageBase64,
        string HashSource,
        string Hash,
        bool HasRemoteOriginMarker,
        string? PlainText = null,
        bool IsRich = false,
        string? ImageHash = null)
    {
        /// <summary>
        /// Computed once from HasRemoteOriginMarker; because it is init-settable, an initializer
        /// can override it and contradict the marker.
        /// </summary>
        internal ClipboardOrigin Origin { get; init; } =
            HasRemoteOriginMarker ? ClipboardOrigin.Remote : ClipboardOrigin.Local;

        internal ClipboardCaptureWitness Witness { get; init; }

        /// <summary>
        /// The null-forgiving operators do not stop nulls, so these properties may still be null at
        /// runtime. PlainText copies text, IsRich is false and ImageHash stays null.
        /// </summary>
        internal LocalClipboardSnapshot(
            string? contentType,
            string? text,
            string? imageBase64,
            string? hashSource,
            string hash,
            bool hasRemoteOriginMarker)
            : this(contentType!, text!, imageBase64!, hashSource!, hash, hasRemoteOriginMarker, text, false)
        {
        }
    }
}
