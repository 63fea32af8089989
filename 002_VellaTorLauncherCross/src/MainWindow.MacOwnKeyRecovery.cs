/*
 * Replaces this macOS device's end-to-end key after the user confirms a changed identity. The
 * method checks that stored settings match the verified account and device, and gets a session
 * that still has time left on its token. It then loads this device's server record and either
 * moves to keyless enrollment or generates a replacement key pair for the user to confirm. After
 * confirmation it sets _macCustodyTransitionStarted and quiesces settings, auth, clipboard and
 * folder work. It then writes the prepared replacement under a profile lease and restarts. A proof
 * captured from _accountGeneration at the start is re-checked throughout, so an account-generation
 * change stops the flow.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.WebSockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Platform;
using Avalonia.Threading;
using VellaTor.Core.Crypto;
using VellaTor.Core.Localization;
using VellaTor.Launcher.Cross.Controls;
using VellaTor.Launcher.Cross.Services;
using VellaTor.Launcher.Cross.ViewModels;
using Avalonia.Markup.Xaml;

namespace VellaTor.Launcher.Cross
{
    public partial class MainWindow : Window, IFolderUpdatesActions, IIncomingChangeActions
    {
        /// <summary>
        /// Failures are reported through MacKeyRecoveryResult, not thrown. Before the transition
        /// flag is set they give Unavailable or Cancelled; after it is set the catch blocks give
        /// PausedForRestart.
        /// </summary>
        private async Task<MacKeyRecoveryResult> RecoverMacOwnKeyAsync(CancellationToken cancellationToken)
        {
            // A transition already under way blocks a second run, so two replacements cannot
            // overlap.
            if (!MacKeyAccessRecoveryProcess.IsSupported || _isClosing || _macCustodyTransitionStarted)
            {
                return MacKeyRecoveryResult.Unavailable;
            }
            var settings = _settingsService.Raw;
            var owner = _verifiedUserId;
            // The proof captured here is what the pause gates and StillProtected compare against
            // with SameProof.
            var captured = _accountGeneration.Capture();
            // Settings must name the verified user and this device, and a deliberate sign-out
            // turns recovery off.
            if (settings == null || string.IsNullOrWhiteSpace(owner) ||
                !string.Equals(settings.UserId, owner, StringComparison.Ordinal) ||
                !string.Equals(settings.DeviceId, _deviceId, StringComparison.Ordinal) ||
                settings.SignedOutDeliberately)
            {
                return MacKeyRecoveryResult.Unavailable;
            }
            var vellatorPath = LauncherRuntimeOptions.GetVellaTorPath();
            var binding = new MacOwnKeyBinding(owner, _deviceId, settings.ServerUrl.Trim().TrimEnd('/'));
            if (!binding.IsValid)
            {
                return MacKeyRecoveryResult.Unavailable;
            }
            try
            {
                // The pause gate lets the session call stop waiting once a transition starts or
                // the proof changes.
                var account = await _auth.PrepareManualTransferAccountSessionAsync(
                    binding.ServerUrl, Array.Empty<string>(), owner, binding.DeviceId, false,
                    cancellationToken,
                    pauseGate: _ => !_macCustodyTransitionStarted
                        && _accountGeneration.SameProof(captured)).ConfigureAwait(false);
                if (account == null || !StillProtected())
                {
                    return MacKeyRecoveryResult.Unavailable;
                }
                // A token with under a minute left, for example 40 seconds, triggers a second call
                // with the flag set to true.
                if (account.AccessTokenExpiresAtUtc <= DateTimeOffset.UtcNow.AddMinutes(1))
                {
                    account = await _auth.PrepareManualTransferAccountSessionAsync(
                        binding.ServerUrl, Array.Empty<string>(), owner, binding.DeviceId, true,
                        cancellationToken,
                        pauseGate: _ => !_macCustodyTransitionStarted
                            && _accountGeneration.SameProof(captured)).ConfigureAwait(false);
                }
                if (account == null || !StillProtected())
                {
                    return MacKeyRecoveryResult.Unavailable;
                }
                // The client is disposed when the method returns and carries a 20-second timeout
                // plus the X-Device-Id header on every request.
                using var http = MacOwnKeyReplacement.RecoveryClient(
                    account.AccessToken, TimeSpan.FromSeconds(20));
                http.DefaultRequestHeaders.Add("X-Device-Id", binding.DeviceId);
                // Participant lookups reuse the same authenticated client, and ensureReuse
                // requires the server origin to stay allowed.
                var participantId = await AccountParticipantIdentity.ResolveAsync(
                    owner, binding.ServerUrl, Array.Empty<string>(),
                    (target, ct) => http.GetAsync(binding.RequestOrigin + target,
                        HttpCompletionOption.ResponseHeadersRead, ct),
                    ensureReuse: _ => MacOwnKeyReplacement.RequireAllowedOrigin(
                        binding.ServerUrl, settings.ServerUrl),
                    cancellationToken).ConfigureAwait(false);
                using var response = await http.GetAsync(
                    binding.RequestOrigin + "/me/devices",
                    HttpCompletionOption.ResponseHeadersRead,
                    cancellationToken).ConfigureAwait(false);
                response.EnsureSuccessStatusCode();
                var devices = JsonSerializer.Deserialize<AccountDevicesResponse>(
                    await MacOwnKeyReplacement.ReadReplyAsync(
                        response, cancellationToken).ConfigureAwait(false),
                    new JsonSerializerOptions(JsonSerializerDefaults.Web));
                // Device ids are matched case-insensitively. Zero matches or duplicate matches
                // give Unavailable, as do a revoked entry or a reply for another user.
                var current = devices?.Devices.Where(entry =>
                    string.Equals(entry.DeviceId, binding.DeviceId, StringComparison.OrdinalIgnoreCase))
                    .ToArray();
                if (!StillProtected()
                    || devices?.UserId != owner
                    || current == null || current.Length != 1 || current[0].IsRevoked)
                {
                    return MacKeyRecoveryResult.Unavailable;
                }
                // With no public key on record there is nothing to replace, so keyless enrollment
                // runs instead; the override delegate is used when it is set.
                if (string.IsNullOrWhiteSpace(current[0].E2ePublicKey))
                {
                    var keyless = KeylessMacCustodyEnrollOverride;
                    return keyless != null
                        ? await keyless(binding, cancellationToken).ConfigureAwait(false)
                        : await EnrollKeylessMacDeviceCustodyAsync(cancellationToken).ConfigureAwait(false);
                }
                using var replacementKey = DeviceKeyPair.Generate();
                var expectedFingerprint = current[0].E2ePublicKey!;
                var replacementFingerprint = replacementKey.ExportPublicKeyBase64();
                // Both fingerprints are shown. Declining returns Cancelled before any shared state
                // has changed.
                var confirmed = await MacOwnKeyReplacementWindow.ConfirmChangedIdentityAsync(
                    this, expectedFingerprint, replacementFingerprint,
                    cancellationToken).ConfigureAwait(false);
                if (!confirmed)
                {
                    return MacKeyRecoveryResult.Cancelled;
                }
                // The dialog awaits the user, so the proof is checked again after it closes.
                if (!StillProtected())
                {
                    // The proof changed while the confirmation dialog was open.
                    return MacKeyRecoveryResult.Changed;
                }
                // From this point there is no retry path; any failure ends in
                // a pause that requires a restart.
                _macCustodyTransitionStarted = true;
                // Once the flag is set, any failed quiesce step returns PausedForRestart and
                // leaves the flag set.
                CloseAgentUiAdmission();
                // Only the concrete SettingsService can quiesce; any other implementation pauses
                // instead.
                if (_settingsService is not SettingsService serializedSettings
                    || !await serializedSettings.QuiesceForCustodyAsync(
                        cancellationToken).ConfigureAwait(false))
                {
                    return MacKeyRecoveryResult.PausedForRestart;
                }
                // The auth lease is kept in a field so it stays held after this method returns.
                _macCustodyAuthPauseLease =
                    await _auth.QuiesceForCustodyAsync(cancellationToken).ConfigureAwait(false);
                if (_macCustodyAuthPauseLease == null
                    || !await _clipboardSync.QuiesceForCustodyAsync(cancellationToken).ConfigureAwait(false))
                {
                    return MacKeyRecoveryResult.PausedForRestart;
                }
                // Roots are folders that are not parked and still exist on disk, deduplicated
                // ordinally; two folders with the same path give one root.
                var roots = (settings.Folders ?? new())
                    .Where(folder => !folder.RootMissingParked
                        && Directory.Exists(folder.LocalPath))
                    .Select(folder => folder.LocalPath)
                    .Distinct(StringComparer.Ordinal).ToArray();
                if (!await _folderRunner.QuiesceForCustodyAsync(
                        cancellationToken, roots).ConfigureAwait(false)
                    || _isClosing || !_accountGeneration.SameProof(captured))
                {
                    return MacKeyRecoveryResult.PausedForRestart;
                }
                // Settings and session files are re-read from disk under the profile lease, so
                // they reflect the state that the quiesced services left behind.
                using (var profileLease = await ProfileEpochGuard.AcquireAsync(
                    vellatorPath, cancellationToken).ConfigureAwait(false))
                {
                    var refreshSettings = MacOwnKeyReplacement.ReadMetadataText(
                        Path.Combine(vellatorPath, "launcher-settings.json"));
                    var refreshAccount = MacOwnKeyReplacement.ReadMetadataText(
                        Path.Combine(vellatorPath, "account-session.json"));
                    var refreshSession = JsonSerializer.Deserialize<AgentAuthSessionFile>(
                        refreshAccount, new JsonSerializerOptions(JsonSerializerDefaults.Web));
                    // The session on disk must equal the session used here, and its token now
                    // needs 30 seconds of life. That margin is tighter than the one-minute refresh
                    // check above.
                    if (_isClosing || !_accountGeneration.SameProof(captured)
                        || refreshSession != account
                        || account.AccessTokenExpiresAtUtc
                            <= DateTimeOffset.UtcNow.AddSeconds(30))
                    {
                        return MacKeyRecoveryResult.PausedForRestart;
                    }
                    // The consent record stores the binding, both fingerprints and the localized
                    // consent text the user approved.
                    var consent = JsonSerializer.Serialize(new
                    {
                        actorKind = "explicit Windows-approved changed device identity",
                        binding,
                        expectedFingerprint,
                        replacementFingerprint,
                        approvedText = Loc.T("MacReplacement_ConsentBody"),
                    });
                    // Digests of both metadata texts are passed in, which ties the prepared
                    // replacement to the exact files read under this lease.
                    var prepared = MacOwnKeyReplacement.Prepare(profileLease,
                        binding, participantId, expectedFingerprint,
                        replacementKey.ExportPrivateKeyBase64(), consent,
                        MacOwnKeyActivation.Digest(refreshSettings),
                        MacOwnKeyActivation.Digest(refreshAccount));
                    // This check runs before the using block releases the profile lease.
                    MacOwnKeyReplacement.RequireBoundMetadata(profileLease, prepared);
                }
                // The restart result is returned unchanged as the outcome of the recovery.
                var replacement = await RestartAfterMacCustodyPauseAsync(
                    cancellationToken).ConfigureAwait(false);
                return replacement;
            }
            catch (OperationCanceledException)
            {
                // A cancellation after the flag is set leaves services quiesced, so it reports
                // PausedForRestart rather than Cancelled.
                return _macCustodyTransitionStarted
                    ? MacKeyRecoveryResult.PausedForRestart
                    : MacKeyRecoveryResult.Cancelled;
            }
            catch
            {
                return _macCustodyTransitionStarted
                    ? MacKeyRecoveryResult.PausedForRestart
                    : MacKeyRecoveryResult.Unavailable;
            }

            // Reads shared fields at each call, so every check sees the current closing,
            // transition and proof state.
            bool StillProtected() => !_isClosing && !_macCustodyTransitionStarted
                && _accountGeneration.SameProof(captured);
        }
    }
}
