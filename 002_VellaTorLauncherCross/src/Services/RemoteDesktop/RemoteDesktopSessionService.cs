/*
 * Runs one initiator-side Remote Desktop attempt at a time and reports its progress as a sequence
 * of RemoteDesktopSessionStatus values. OpenAsync starts a session under a new generation number.
 * RunAsync checks sign-in, the target's capability and the keys, mints an offer, and hands a
 * loopback gateway to the relay. A background LaunchViewerAsync starts the viewer once the relay
 * asks for it. Every status change goes through Publish, which uses the generation and a retained
 * first failure so that stale or later results cannot overwrite what the user sees. Disconnect and
 * Dispose stop a session by cancelling the shared linked token source.
 */
using VellaTor.Core.Crypto;
using VellaTor.Core.Diagnostics;
using VellaTor.Core.RemoteAccess;

namespace VellaTor.Launcher.Cross.Services.RemoteDesktop;

/// <summary>Relay-presented capability consumed by the initiator session service.</summary>
internal sealed record RemoteDesktopTargetInfo(
    RemoteDesktopCapability Capability,
    string TargetPublicKeyBase64,
    string? InitiatorPublicKeyBase64,
    bool ChunkedFramesSupported = false);

/// <summary>
/// Initiator-side Remote Desktop session. It resolves the target's capability,
/// verifies the supplied initiator key, mints an Offer, runs the relay session
/// through a loopback gateway, and launches the viewer against that gateway.
/// </summary>
internal sealed class RemoteDesktopSessionService : IDisposable
{
    private readonly IRemoteDesktopRelayClient _relay;
    private readonly IRemoteDesktopViewerLauncher _viewerLauncher;
    /// <summary>
    /// Invoked once per session; the returned pair is disposed when RunAsync leaves its try block,
    /// after the relay session has finished.
    /// </summary>
    private readonly Func<DeviceKeyPair> _deviceKeyPair;
    private readonly Func<string?> _accountId;
    private readonly Func<string?> _localDeviceId;
    private readonly Func<DateTimeOffset> _clock;
    /// <summary>
    /// Takes the viewer kind so the default factory can configure the gateway for that viewer; a
    /// caller-supplied factory ignores the kind.
    /// </summary>
    private readonly Func<RemoteDesktopViewerKind, RemoteDesktopLoopbackGateway> _gatewayFactory;
    private readonly TimeSpan _viewerAttachTimeout;
    /// <summary>
    /// Guards Status, _sessionCts, _sessionTask, _sessionGeneration and _sessionFailure; event
    /// handlers and telemetry run outside it.
    /// </summary>
    private readonly object _gate = new();

    private CancellationTokenSource? _sessionCts;
    private Task<RemoteDesktopSessionStatus>? _sessionTask;
    /// <summary>
    /// Raised by every OpenAsync and by Dispose; a status or cancel request tagged with an older
    /// value is ignored.
    /// </summary>
    private long _sessionGeneration;
    /// <summary>
    /// First Failed status of the current generation; while set, Publish returns it instead of
    /// applying any later state, and only OpenAsync clears it.
    /// </summary>
    private RemoteDesktopSessionStatus? _sessionFailure;

    /// <summary>
    /// Written only inside Publish under _gate, starting from Idle.
    /// </summary>
    public RemoteDesktopSessionStatus Status { get; private set; } = RemoteDesktopSessionStatus.Idle;
    /// <summary>
    /// Raised outside the lock on whichever thread published, including the viewer task and the
    /// gateway's confirmation callback; it is not raised when Publish is fenced off or returns a
    /// retained failure.
    /// </summary>
    public event Action<RemoteDesktopSessionStatus>? StatusChanged;

    public RemoteDesktopSessionService(
        IRemoteDesktopRelayClient relay,
        IRemoteDesktopViewerLauncher viewerLauncher,
        Func<DeviceKeyPair> deviceKeyPair,
        Func<string?> accountId,
        Func<string?> localDeviceId,
        Func<DateTimeOffset>? clock = null,
        Func<RemoteDesktopLoopbackGateway>? gatewayFactory = null,
        TimeSpan? viewerAttachTimeout = null)
    {
        _relay = relay;
        _viewerLauncher = viewerLauncher;
        _deviceKeyPair = deviceKeyPair;
        _accountId = accountId;
        _localDeviceId = localDeviceId;
        _clock = clock ?? (() => DateTimeOffset.UtcNow);
        // Resolved before _gatewayFactory is built; the default factory and LaunchViewerAsync both
        // read this same timeout.
        _viewerAttachTimeout = viewerAttachTimeout ?? RemoteDesktopLoopbackGateway.DefaultViewerAttachTimeout;
        // By default each session binds a new gateway and expects graceful shutdown only for the
        // ScreenSharing viewer.
        _gatewayFactory = gatewayFactory is null
            ? kind => RemoteDesktopLoopbackGateway.Bind(
                viewerAttachTimeout: _viewerAttachTimeout,
                gracefulShutdownExpected: kind == RemoteDesktopViewerKind.ScreenSharing)
            : _ => gatewayFactory();
    }

    /// <summary>The badge decision a host may show before presence and a key
    /// are proven. Readiness never implies reachability or creates a session.</summary>
    public static bool CanOpen(RemoteDesktopCapability? capability)
        => capability?.IsReady == true;

    /// <summary>Stable host reason code for why an attempt must not start;
    /// "ok" means an attempt may be made.</summary>
    public static string? UnavailableReason(
        RemoteDesktopCapability? capability,
        bool targetOnline = false,
        bool liveTunnel = false)
    {
        // With no capability, evidence that the target is reachable (online or a live tunnel) is
        // reported as needing setup rather than offline.
        if (capability is null)
        {
            return targetOnline || liveTunnel ? "setup_required" : "target_offline";
        }

        if (!RemoteDesktopProtocol.IsProtocolVersionSupported(capability.ProtocolVersion))
        {
            return "protocol_version_mismatch";
        }

        // Only viewer gateway version 1 is accepted.
        if (capability.ViewerGatewayVersion != 1)
        {
            return "viewer_gateway_version_mismatch";
        }

        // A capability without managed authorization gets the same code as an unsupported protocol
        // version.
        if (!capability.ManagedAuthorization)
        {
            return "protocol_version_mismatch";
        }

        // Maps state and target reason to a host reason; for example, Disabled with
        // "target_offline" and liveTunnel true yields "setup_required", while any unlisted state
        // yields "target_not_ready".
        return capability.ParsedState switch
        {
            RemoteDesktopState.Ready => "ok",
            RemoteDesktopState.Disabled => capability.ReasonCode switch
            {
                "target_offline" => liveTunnel ? "setup_required" : "target_offline",
                "device_revoked" => "device_revoked",
                _ => "disabled",
            },
            RemoteDesktopState.SetupRequired => capability.ReasonCode switch
            {
                "protected_store_unavailable" => "target_protected_store_unavailable",
                "credential_missing" => "target_credential_missing",
                _ => "setup_required",
            },
            RemoteDesktopState.Failed => "target_not_ready",
            RemoteDesktopState.BackendUnreachable => "backend_unreachable",
            RemoteDesktopState.BackendAuthenticationFailed => "backend_credential_rejected",
            RemoteDesktopState.BackendUnsupported => "backend_unsupported_auth",
            _ => "target_not_ready",
        };
    }

    /// <summary>
    /// Returns the final status of the session it starts, or the current status at once if a
    /// session is already running.
    /// </summary>
    public async Task<RemoteDesktopSessionStatus> OpenAsync(
        string targetDeviceId,
        RemoteDesktopViewerKind viewerKind,
        CancellationToken cancellationToken)
    {
        CancellationTokenSource sessionCts;
        long generation;
        lock (_gate)
        {
            // An open while a session is still active returns its current
            // status; it neither replaces nor cancels that session.
            if (!Status.IsTerminal)
            {
                return Status;
            }

            // The previous source is disposed only here or in Dispose, after its session has
            // reached a terminal status.
            _sessionCts?.Dispose();
            // Linked to the caller's token, so either the caller or Disconnect/Dispose can end the
            // session.
            sessionCts = _sessionCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            generation = ++_sessionGeneration;
            _sessionFailure = null;
        }

        // RunAsync runs synchronously up to its first await, so CheckingCapability is published
        // before the task is stored.
        var sessionTask = RunAsync(targetDeviceId, viewerKind, sessionCts.Token, generation);
        lock (_gate)
        {
            _sessionTask = sessionTask;
        }

        return await sessionTask.ConfigureAwait(false);
    }

    private async Task<RemoteDesktopSessionStatus> RunAsync(
        string targetDeviceId,
        RemoteDesktopViewerKind viewerKind,
        CancellationToken cancellationToken,
        long generation)
    {
        RemoteDesktopLoopbackGateway? gateway = null;
        RemoteDesktopMintedOffer? minted = null;
        try
        {
            // Each Publish passes this session's generation, so it has no effect once the session
            // is replaced or disposed.
            Publish(RemoteDesktopSessionState.CheckingCapability, "ok", targetDeviceId, generation);
            var accountId = _accountId();
            var localDeviceId = _localDeviceId();
            if (string.IsNullOrWhiteSpace(accountId) || string.IsNullOrWhiteSpace(localDeviceId))
            {
                return Fail("signed_out", targetDeviceId, generation);
            }

            var info = await _relay.GetTargetInfoAsync(targetDeviceId, cancellationToken).ConfigureAwait(false);
            if (info is null)
            {
                return Fail("target_offline", targetDeviceId, generation);
            }

            // Called with the default flags, so a relay capability is judged without any online or
            // tunnel evidence.
            var capabilityReason = UnavailableReason(info.Capability);
            if (capabilityReason != "ok")
            {
                return Fail(capabilityReason, targetDeviceId, generation);
            }

            if (string.IsNullOrWhiteSpace(info.TargetPublicKeyBase64))
            {
                return Fail("key_unavailable", targetDeviceId, generation);
            }

            using var keyPair = _deviceKeyPair();
            // A relay-supplied initiator key must match the locally held key;
            // it can only request verification, never select the key.
            if (!string.IsNullOrWhiteSpace(info.InitiatorPublicKeyBase64)
                && !string.Equals(
                    info.InitiatorPublicKeyBase64,
                    keyPair.ExportPublicKeyBase64(),
                    StringComparison.Ordinal))
            {
                return Fail("key_fingerprint_mismatch", targetDeviceId, generation);
            }

            Publish(RemoteDesktopSessionState.Authorizing, "ok", targetDeviceId, generation);

            // Minting happens only after every check has passed; the minted offer and keys are
            // disposed in finally.
            minted = RemoteDesktopSessionNegotiation.Mint(
                accountId,
                localDeviceId,
                keyPair,
                targetDeviceId,
                info.TargetPublicKeyBase64,
                info.Capability.BackendProfileId ?? "standard_vnc.loopback",
                _clock());

            Publish(RemoteDesktopSessionState.AuthenticatingBackend, "ok", targetDeviceId, generation);

            // Bound only after the offer exists, so failures before this point leave no listener
            // open.
            gateway = _gatewayFactory(viewerKind);

            // The viewer is launched once, from inside the relay session, so it
            // never attaches to a gateway that has no relay session behind it.
            var viewerLaunched = false;
            // The relay invokes the callback when it is ready for the viewer; the viewerLaunched
            // flag keeps repeated calls from launching a second viewer.
            var result = await _relay.RunSessionAsync(minted.Offer, minted.Keys, gateway,
                () =>
                {
                    if (viewerLaunched)
                    {
                        return;
                    }

                    viewerLaunched = true;
                    // Not awaited; it shares the session token, so the cancellation in finally
                    // also stops a viewer still starting or attaching.
                    _ = LaunchViewerAsync(viewerKind, gateway, targetDeviceId, cancellationToken, generation);
                },
                cancellationToken).ConfigureAwait(false);
            // Only "ok" and "disconnected" count as a normal end; any other relay reason becomes a
            // Failed status.
            if (result is not ("ok" or "disconnected"))
            {
                return Fail(result, targetDeviceId, generation);
            }

            Publish(RemoteDesktopSessionState.Disconnecting, result, targetDeviceId, generation);
            return Publish(RemoteDesktopSessionState.Idle, result, targetDeviceId, generation);
        }
        catch (OperationCanceledException)
        {
            // If the viewer task already failed and cancelled the session, Publish returns that
            // retained failure, so for example "viewer_missing" stays the final status instead of
            // Idle.
            return Publish(RemoteDesktopSessionState.Idle, "disconnected", targetDeviceId, generation);
        }
        catch (SecureStoreException)
        {
            return Fail("protected_store_unavailable", targetDeviceId, generation);
        }
        catch (Exception ex) when (ex is System.IO.IOException
            or System.Net.Sockets.SocketException
            or System.Net.WebSockets.WebSocketException
            or System.Net.Http.HttpRequestException)
        {
            return Fail("relay_dropped", targetDeviceId, generation);
        }
        catch (System.Security.Cryptography.CryptographicException)
        {
            return Fail("protocol_failure", targetDeviceId, generation);
        }
        finally
        {
            // Cancels the linked source before the gateway is disposed, so the viewer task sees
            // cancellation rather than a silently closed gateway.
            CancelSession(generation);
            gateway?.Dispose();
            minted?.Dispose();
        }
    }

    private async Task LaunchViewerAsync(
        RemoteDesktopViewerKind viewerKind,
        RemoteDesktopLoopbackGateway gateway,
        string targetDeviceId,
        CancellationToken cancellationToken,
        long generation)
    {
        try
        {
            // Skips the launch if the session has already ended, failed or been replaced before
            // the relay's callback ran.
            if (!IsCurrentSession(generation))
            {
                return;
            }

            Publish(RemoteDesktopSessionState.WaitingForViewer, "ok", targetDeviceId, generation);
            var (success, reason) = await _viewerLauncher
                .LaunchAsync(viewerKind, gateway, cancellationToken)
                .ConfigureAwait(false);
            if (!success)
            {
                // A launch failure is recorded first and then the session is cancelled, so
                // RunAsync's cancellation path keeps this reason.
                if (IsCurrentSession(generation))
                {
                    Fail(reason, targetDeviceId, generation);
                    CancelSession(generation);
                }
                return;
            }

            if (!IsCurrentSession(generation))
            {
                return;
            }

            // Report as soon as the viewer waits for the user to confirm the connection.
            gateway.ViewerAwaitingConfirmation += () =>
            {
                if (IsCurrentSession(generation))
                {
                    Publish(RemoteDesktopSessionState.AwaitingViewerConfirmation, "ok", targetDeviceId, generation);
                }
            };

            // Fails with the gateway's reason code if no viewer attaches within the configured
            // timeout.
            var attachResult = await gateway
                .AcceptViewerAsync(_viewerAttachTimeout, cancellationToken)
                .ConfigureAwait(false);

            if (!attachResult.Attached)
            {
                if (IsCurrentSession(generation))
                {
                    Fail(attachResult.ReasonCode, targetDeviceId, generation);
                    CancelSession(generation);
                }
                return;
            }

            if (!IsCurrentSession(generation))
            {
                return;
            }

            Publish(RemoteDesktopSessionState.Connected, "ok", targetDeviceId, generation);
        }
        catch (OperationCanceledException) { }
        catch (ObjectDisposedException) when (!IsCurrentSession(generation)) { }
    }

    /// <summary>Host-initiated close: stops this initiator only. It neither
    /// unpairs the account nor mutates the standing Remote Desktop offer.</summary>
    public void Disconnect()
    {
        long generation;
        string? targetDeviceId;
        lock (_gate)
        {
            if (Status.IsTerminal)
            {
                return;
            }

            generation = _sessionGeneration;
            // Kept so that the Disconnecting status still names the target.
            targetDeviceId = Status.TargetDeviceId;
        }

        Publish(RemoteDesktopSessionState.Disconnecting, "disconnected", targetDeviceId, generation);
        CancelSession(generation);
    }

    /// <summary>
    /// True only for the latest generation while it is still in an active state, so Idle,
    /// Disconnecting and Failed all end viewer work.
    /// </summary>
    private bool IsCurrentSession(long generation)
    {
        lock (_gate)
        {
            return generation == _sessionGeneration
                && Status.State is not RemoteDesktopSessionState.Idle
                    and not RemoteDesktopSessionState.Disconnecting
                    and not RemoteDesktopSessionState.Failed;
        }
    }

    /// <summary>
    /// Ignores stale generations, so a finishing old session cannot cancel a newer one.
    /// </summary>
    private void CancelSession(long generation)
    {
        lock (_gate)
        {
            if (generation != _sessionGeneration)
            {
                return;
            }

            // Tolerates a source that has already been disposed.
            try
            {
                _sessionCts?.Cancel();
            }
            catch (ObjectDisposedException) { }
        }
    }

    private RemoteDesktopSessionStatus Fail(string? reasonCode, string? targetDeviceId, long generation)
        => Publish(RemoteDesktopSessionState.Failed, reasonCode, targetDeviceId, generation);

    private RemoteDesktopSessionStatus Publish(
        RemoteDesktopSessionState state,
        string? reasonCode,
        string? targetDeviceId,
        long generation)
    {
        var next = new RemoteDesktopSessionStatus(state, reasonCode, targetDeviceId);
        lock (_gate)
        {
            // Status is returned unchanged, and no event or telemetry is raised.
            if (generation != _sessionGeneration)
            {
                // A completion from a replaced or disposed session cannot revive
                // a terminal state and cannot cancel a newer session.
                return Status;
            }

            if (_sessionFailure is not null)
            {
                return _sessionFailure;
            }

            Status = next;
            if (state == RemoteDesktopSessionState.Failed)
            {
                _sessionFailure = next;
            }
        }

        // Telemetry runs outside the lock and only for a failure that was actually applied.
        if (state == RemoteDesktopSessionState.Failed)
        {
            // Only a coarse failure category is reported, never raw exception details.
            var category = reasonCode switch
            {
                "viewer_missing" => "viewer_missing",
                "viewer_launch_failed" => "viewer_launch_failed",
                "viewer_never_attached" => "viewer_never_attached",
                "viewer_not_confirmed" => "viewer_not_confirmed",
                "protected_store_unavailable" => "protected_store_unavailable",
                "relay_dropped" => "relay_dropped",
                "lease_expired" => "lease_expired",
                "frame_authentication_failed" => "frame_authentication_failed",
                "dial_timeout" => "dial_timeout",
                "target_offline" => "target_offline",
                "device_revoked" => "device_revoked",
                _ => "other",
            };
            Telemetry.CaptureNotice(
                $"Managed Remote Desktop attempt failed ({category}); terminal reason retained for the user.",
                "launcher-remote-desktop",
                new[] { "remote-desktop-session-failed", category });
        }

        StatusChanged?.Invoke(next);
        return next;
    }

    /// <summary>
    /// Does not reset Status; it only fences off and cancels the running session.
    /// </summary>
    public void Dispose()
    {
        lock (_gate)
        {
            // Invalidate this generation even if its current session task rejected
            // cancellation. Its result may still return, but generation fencing keeps
            // it from mutating Status or cancelling a newer open operation.
            _sessionGeneration++;
            try
            {
                _sessionCts?.Cancel();
            }
            catch (ObjectDisposedException) { }
            // Disposed right after being cancelled; late CancelSession calls are skipped by the
            // generation check, and their catch also tolerates a disposed source.
            _sessionCts?.Dispose();
            _sessionCts = null;
            _sessionTask = null;
        }
    }
}
