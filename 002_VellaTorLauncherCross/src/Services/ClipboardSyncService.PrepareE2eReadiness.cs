/*
 * Checks whether this device is listed on the server as clipboard end-to-end ready, after first
 * making sure the account session, device id, auth headers and owner binding are in order. Each
 * call is gated by an account-current check, a session generation number, a time-based throttle
 * and the _syncInProgress flag. Inside one clipboard operation it loads, recovers or refreshes the
 * session, decides the account principal, runs E2E maintenance without account mutation, then
 * queries the device list. Exceptions inside the operation produce false rather than escaping.
 */
using System;
using System.Buffers;
using System.Collections.Concurrent;
using System.Net.Http;
using System.Net.Http.Json;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Linq;
using Avalonia.Media.Imaging;
using CommunityToolkit.Mvvm.Messaging;
using VellaTor.Core.Clipboard;
using VellaTor.Core.Crypto;
using VellaTor.Launcher.Cross.Diagnostics;
using VellaTor.Launcher.Cross.ViewModels;

namespace VellaTor.Launcher.Cross.Services;

public sealed partial class ClipboardSyncService : IClipboardSync, IDisposable
{
    private async Task<bool> PrepareClipboardE2eReadinessAsync(bool force, long generation, Func<bool> accountCurrent)
    {
        // Stale calls return false: the account is no longer current, or a newer session
        // generation started after the caller captured generation.
        if (!accountCurrent() || generation != Interlocked.Read(ref _clipboardSessionGeneration))
        {
            return false;
        }
        // With E2E inactive there is nothing to prepare, so readiness is reported as true.
        if (!E2eActive)
        {
            return true;
        }
        DateTime utcNow = DateTime.UtcNow;
        // Unforced calls are throttled until the stored next-allowed time.
        if (!force && utcNow < _nextDisabledE2ePreparationUtc)
        {
            return false;
        }
        // Only one sync or preparation runs at a time; a concurrent call returns false at once
        // instead of waiting.
        if (Interlocked.CompareExchange(ref _syncInProgress, 1, 0) != 0)
        {
            return false;
        }
        // The next allowed time is pushed forward only after the flag is taken, so a call rejected
        // as concurrent does not delay later ones, and a failing attempt still waits a full
        // interval.
        _nextDisabledE2ePreparationUtc = utcNow + DisabledE2ePreparationInterval;
        try
        {
            var state = new E2eReadinessScope
            {
                service = this
            };
            using (BeginClipboardOperation(requireEnabled: false, generation, accountCurrent))
            {
                await CurrentClipboardOperation.AdmitAsync();
                state.serverUrl = ServerUrl;
                if (!Uri.TryCreate(state.serverUrl, UriKind.Absolute, out _))
                {
                    return false;
                }
                state.session = await GuardClipboardOperationAsync(() => state.LoadSessionAsync());
                // A missing or token-less session triggers recovery and then a plain storage read.
                // A token expiring within one minute triggers a refresh and reload.
                if ((object?)state.session == null || string.IsNullOrWhiteSpace(state.session.AccessToken))
                {
                    if (!await GuardClipboardOperationAsync(() => state.RecoverSessionAsync()))
                    {
                        return false;
                    }
                    state.session = await ClipboardStorageAsync(ReadClipboardAccountSession);
                }
                else if (state.session.AccessTokenExpiresAtUtc <= DateTimeOffset.UtcNow.AddMinutes(1.0))
                {
                    if (!await GuardClipboardOperationAsync(() => state.RefreshSessionAsync()))
                    {
                        return false;
                    }
                    state.session = await GuardClipboardOperationAsync(() => state.ReloadSessionAsync());
                }
                // Re-checked because recovery or refresh can still leave no usable token.
                if ((object?)state.session == null || string.IsNullOrWhiteSpace(state.session.AccessToken))
                {
                    return false;
                }
                string effectiveDeviceId = await ClipboardStorageAsync(() => state.ResolveDeviceId());
                _effectiveDeviceId = effectiveDeviceId;
                // The shared client is given the current access token before the requests that
                // follow.
                ApplyClipboardHeaders(_httpClient, state.session.AccessToken);
                await GuardClipboardOperationAsync(() => state.LoadAccountPrincipalAsync());
                ClipboardAccountPrincipalDecision decision = ClipboardAccountPrincipalPolicy.Decide(_serverAccountUserId, state.session.OwnerUserId, ConfiguredUserId);
                // An owner mismatch or an unverified principal stops here, before any E2E
                // maintenance runs.
                if (decision is ClipboardAccountPrincipalDecision.DenyOwnerMismatch or ClipboardAccountPrincipalDecision.DenyUnverified)
                {
                    return false;
                }
                // The binding counts as established only on plain Allow. AllowAndPersistOwner
                // leaves it false and stamps the server user id into the session as owner.
                _accountBindingEstablished = decision == ClipboardAccountPrincipalDecision.Allow;
                if (decision == ClipboardAccountPrincipalDecision.AllowAndPersistOwner)
                {
                    state.session = state.session with
                    {
                        OwnerUserId = _serverAccountUserId
                    };
                    AuthTokenService.AccountSessionPersistRefusal accountSessionPersistRefusal = await ClipboardStorageAsync(() => state.PersistSession());
                    // A refused save is only noted, and preparation continues.
                    NoteOwnerStampRefused(accountSessionPersistRefusal);
                }
                await MaintainClipboardE2eAsync(_httpClient, state.serverUrl, allowAccountMutation: false, fulfillPendingGrants: true);
                // The device request and body read share one short timeout; a cancellation is
                // caught below and returns false.
                state.cts = new CancellationTokenSource(ShortRequestTimeout);
                using (state.cts)
                {
                    state.response = await GuardClipboardOperationAsync(() => state.RequestDevicesAsync());
                    using (state.response)
                    {
                        if (!state.response.IsSuccessStatusCode)
                        {
                            return false;
                        }
                        MeDevicesDto? devices = await GuardClipboardOperationAsync(() => state.ReadDevicesAsync());
                        // Ready only if a non-null, non-revoked device whose id matches DeviceId
                        // by ordinal comparison reports ClipboardE2eReady. A null body or list
                        // gives false.
                        return devices?.Devices?.Any((MeDeviceDto device) => (object?)device != null && device.ClipboardE2eReady && !device.IsRevoked && string.Equals(device.DeviceId, DeviceId, StringComparison.Ordinal)) ?? false;
                    }
                }
            }
        }
        catch (Exception ex) when (IsTransientConnectivityException(ex))
        {
            return false;
        }
        catch (OperationCanceledException)
        {
            return false;
        }
        catch (Exception ex2)
        {
            // Transient connectivity errors and cancellations above return silently; any other
            // error is logged with throttling.
            LogSyncErrorThrottled("Clipboard E2E readiness preparation skipped: " + FormatExceptionForLog(ex2));
            return false;
        }
        finally
        {
            // Releases the flag taken by the CompareExchange, on every path past it.
            Interlocked.Exchange(ref _syncInProgress, 0);
        }
    }
}
