/*
 * Defines the small nested result, witness and exception types that ClipboardSyncService uses to
 * report clipboard captures, snapshot reads, policy changes and refused session saves. Most are
 * immutable records or readonly record structs that pair a success flag with a value or state. Two
 * exception types stop a session that could not be saved from being activated, and a third stops
 * publishing when no account key is available. Two private records hold the device roster for a
 * publish and the end-to-end encryption policy read from JSON.
 */
using System.Buffers;
using System.Buffers.Text;
using System.Collections.Concurrent;
using System.Net.Http.Json;
using System.Runtime.CompilerServices;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using Avalonia.Input;
using VellaTor.Core;
using VellaTor.Launcher.Cross.ViewModels;

namespace VellaTor.Launcher.Cross.Services;

public sealed partial class ClipboardSyncService : IClipboardSync, IDisposable
{
    internal sealed partial record ClipboardCaptureWitness
    {
        /// <summary>
        /// Exposed only through get and init, so the value can be set only when the witness is
        /// created.
        /// </summary>
        public IAsyncDataTransfer BorrowedData
        {
            get => _borrowedData;
            init => _borrowedData = value;
        }

        public string IsolatedText
        {
            get => _isolatedText;
            init => _isolatedText = value;
        }

        /// <summary>
        /// Gives out the four values in this fixed order, so positional deconstruction such as var
        /// (rev, own, data, text) = witness binds them in that order.
        /// </summary>
        public void Deconstruct(
            out ClipboardRevision Revision,
            out long OwnRevision,
            out IAsyncDataTransfer BorrowedData,
            out string IsolatedText)
        {
            Revision = this.Revision;
            OwnRevision = this.OwnRevision;
            BorrowedData = this.BorrowedData;
            IsolatedText = this.IsolatedText;
        }
    }

    /// <summary>
    /// Succeeded tells a failed read apart from a read that returned an empty Value.
    /// </summary>
    internal readonly record struct ClipboardSnapshotValueRead(bool Succeeded, string Value);

    internal readonly record struct ClipboardRemoteOriginMarkerRead(bool Succeeded, bool IsMarked);

    /// <summary>
    /// Captured clipboard progress refused durable commit and must not become a new generation.
    /// </summary>
    internal sealed class ClipboardSessionPersistSupersededException : OperationCanceledException
    {
        /// <summary>
        /// Because it derives from OperationCanceledException, a handler that catches cancellation
        /// also catches this refusal.
        /// </summary>
        public ClipboardSessionPersistSupersededException()
            : base("Clipboard session publication was refused.")
        {
        }
    }

    /// <summary>
    /// A minted clipboard session could not be persisted and must not be activated for draining or upload.
    /// </summary>
    internal sealed class ClipboardSessionPersistRefusedException : Exception
    {
        /// <summary>
        /// Keeps the refusal from AuthTokenService so callers can check why the save failed, not
        /// just that it did.
        /// </summary>
        public ClipboardSessionPersistRefusedException(AuthTokenService.AccountSessionPersistRefusal refusal)
            : base("The relay minted a clipboard session, but this device could not save it.")
        {
            Refusal = refusal;
        }

        internal AuthTokenService.AccountSessionPersistRefusal Refusal { get; }
    }

    internal readonly record struct PublishRefusal(string Message, string Reason);

    internal readonly record struct ClipboardPolicyMutationOutcome(
        ClipboardPolicyMutationState State,
        bool Succeeded)
    {
        /// <summary>
        /// The property is initialised from the constructor parameter, so both positional
        /// construction and with-expressions can set it.
        /// </summary>
        public ClipboardPolicyMutationState State { get; init; } = State;
        public bool Succeeded { get; init; } = Succeeded;

        // Used by UI callers to avoid refreshing diagnostics after a successful local no-op, while still
        // refreshing whenever this request reached the clipboard-session critical section.
        public bool ServerMutationAttempted => State is
            ClipboardPolicyMutationState.TransportFailed or
            ClipboardPolicyMutationState.RefusedByConnection or
            ClipboardPolicyMutationState.Applied;
    }

    /// <summary>
    /// Derives from InvalidOperationException, so a handler for that type also catches this
    /// refusal.
    /// </summary>
    internal sealed class ClipboardEncryptionUnavailableException : InvalidOperationException
    {
        public ClipboardEncryptionUnavailableException()
            : base("A current account key is required; refusing to publish plaintext.")
        {
        }
    }

    /// <summary>
    /// Sorts devices into eligible devices (keyed by id, valued by platform) and the incompatible,
    /// pending and offline id sets.
    /// </summary>
    private sealed record ClipboardTargetRoster(
        IReadOnlyDictionary<string, string> EligiblePlatforms,
        IReadOnlySet<string> IncompatibleDeviceIds,
        IReadOnlySet<string> PendingDeviceIds,
        IReadOnlySet<string> OfflineDeviceIds);

    /// <summary>
    /// The JsonPropertyName attributes map the snake_case JSON fields onto these properties when
    /// deserialised with System.Text.Json.
    /// </summary>
    private sealed record ClipboardE2ePolicyDto(
        [property: JsonPropertyName("clipboard_e2e_enabled")]
        bool ClipboardE2eEnabled,
        [property: JsonPropertyName("all_devices_support")]
        bool AllDevicesSupport,
        [property: JsonPropertyName("key_version")]
        int KeyVersion);

    internal sealed partial record AccountKeyEnvelopeImport(
        int KeyVersion,
        string EphemeralPublicKey,
        string Ciphertext,
        string Nonce,
        string EnvelopeFingerprint,
        string RecipientPublicKeyFingerprint,
        long RecipientPublicKeyRevision);
}
