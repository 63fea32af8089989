/*
 * Turns on end-to-end encryption for folder content and registers this device's encryption key
 * with the relay, as two async steps of the main window's session work. The folder step publishes
 * any stored folder key before enabling each eligible folder. The device step posts the public key
 * and, when the relay asks for it, proves custody of that key. Both steps re-check
 * IsCurrentSessionOperation after each await and return false once the session is no longer
 * current, so callers can stop early.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.Media.Imaging;
using Avalonia.Media.Transformation;
using Avalonia.VisualTree;
using QRCoder;
using SyncSupport = VellaTor.Core.Sync;
using VellaTor.Core.Crypto;
using VellaTor.Core.Diagnostics;
using VellaTor.Launcher.Cross.Helpers;
using VellaTor.Launcher.Cross.Diagnostics;
using VellaTor.Launcher.Cross.Services;
using VellaTor.Launcher.Cross.ViewModels;
using System;
using System.Buffers;
using System.Collections.Concurrent;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace VellaTor.Launcher.Cross
{
    public partial class MainWindow : Window, IFolderUpdatesActions, IIncomingChangeActions
    {
        /// <summary>
        /// Returns false only when the session stops being current during the walk; folders that
        /// are skipped or deferred still end in true.
        /// </summary>
        private async Task<bool> EnableExpectedFolderContentE2eAsync()
        {
            // The loop runs over a ToList snapshot, so changes to _folders during the awaits do
            // not disturb it.
            foreach (FolderEntry folder in _folders.ToList())
            {
                string folderId = (folder.FolderId ?? string.Empty).Trim();
                string scope = publicationBinding.EnabledStateKey(folderId);
                // Blank ids and scopes already in _folderE2eKnownEnabled are skipped before any
                // session check, so a list with every folder already enabled ends at once.
                if (string.IsNullOrWhiteSpace(folderId) || _folderE2eKnownEnabled.Contains(scope))
                    continue;
                if (!IsCurrentSessionOperation())
                    return false;
                // Received and auto-discovered folders are passed over, so only the remaining
                // folders are enabled here.
                if (folder.Received || folder.AutoDiscovered)
                    continue;
                SecureStoreRead<FolderKey> protectedKey = _folderKeyStore.ReadFolderKey(folderId);
                // The folder goes ahead when the read succeeded, or when the key is NotFound and a
                // recipient is pending for this user, server, device and folder; any other failure
                // logs a warning and leaves the folder for a later pass.
                if (protectedKey.IsFailure
                    && (protectedKey.State != SecureStoreState.NotFound || !_folderKeyStore.IsFolderRecipientPending(_verifiedUserId ?? "", serverUrl, _deviceId, folderId)))
                {
                    DiagLog.Warn("E2E", $"folder-content enable deferred for {folderId}: protected store {protectedKey.State}");
                    continue;
                }
                // On the NotFound path Value is null, so no handoff is written and the enable call
                // is told that no global key exists.
                FolderKey? globalKey = protectedKey.Value;
                if (globalKey is not null)
                {
                    if (!IsCurrentSessionOperation())
                        return false;
                    // The handoff is written before enabling and is bracketed by session checks,
                    // so a stale session never reaches the enable call.
                    WriteGlobalFolderKeyHandoff(folderId, globalKey);
                    if (!IsCurrentSessionOperation())
                        return false;
                }
                // IsCurrentSessionOperation and the scope are passed along, so the enable routine
                // can do its own session checks and record the enabled scope.
                await TryEnableFolderE2eAsync(serverUrl, accessToken, folderId, true, globalKey is not null, cancellationToken, IsCurrentSessionOperation, scope);
                if (!IsCurrentSessionOperation())
                    return false;
            }
            return true;
        }

        private async Task<bool> MaintainDeviceE2eEvidenceAsync(HttpClient http, DeviceKeyPair pair, CancellationToken token)
        {
            if (!IsCurrentSessionOperation())
                return false;
            try
            {
                // Sends the exported public key together with every runtime opt-in flag set to
                // true; a failed status or a stale session returns false.
                using (HttpResponseMessage response = await http.PostAsJsonAsync(serverUrl + "/me/device-e2e-key", new
                {
                    publicKeyBase64 = pair.ExportPublicKeyBase64(),
                    shareableContentRuntimeOptin = true,
                    folderKeyRuntimeOptin = true,
                    folderE2eWireOptin = true,
                    deviceIdentitySigningOptin = true
                }, token))
                {
                    if (!IsCurrentSessionOperation() || !response.IsSuccessStatusCode)
                        return false;
                    // A custody proof is attempted only when the response says one is required.
                    if (await DeviceKeyProofClient.ReadCustodyProofRequiredAsync(response, token))
                    {
                        string? ownProofCause = await DeviceKeyProofClient.TryProveCustodyAsync(http, serverUrl, _deviceId, OwnDeviceKeyProofFactory(), token);
                        if (ownProofCause is not null)
                        {
                            // An expected proof outcome only leaves a breadcrumb and falls through
                            // to the final session check, while any other cause is reported as a
                            // notice and returns false.
                            if (DeviceKeyProofClient.IsExpectedCustodyProofOutcome(ownProofCause))
                                Telemetry.AddBreadcrumb("The relay needs another device to approve this device's new key before its key management resumes.", "launcher", Sentry.BreadcrumbLevel.Info);
                            else
                            {
                                Telemetry.CaptureNotice($"The relay suspended this device's contact-clipboard custody and the key proof did not go through (cause={ownProofCause}).", "launcher", "device-custody-proof-failed", ownProofCause);
                                return false;
                            }
                        }
                    }
                    // A registration that succeeded still returns false if the session ended
                    // during the proof.
                    return IsCurrentSessionOperation();
                }
            }
            catch (Exception ex) when (IsTransientNetworkError(ex))
            {
                // Transient network errors end in false, and any other exception propagates to the
                // caller.
                return false;
            }
        }
    }
}
