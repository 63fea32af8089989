/*
 * Nested helpers of the main window that take a snapshot of account state (generation counter,
 * verified user, device, server, key binding) and check it again before and after deferred or
 * asynchronous steps. Work started for one account session can therefore drop itself once the
 * window closes, a sign-out or teardown begins, or the account changes. Several helpers wrap an
 * action in a callback that is handed to the window's generation tracker through
 * TryExecuteIfCurrent, so the state check and the action run together. Own-key reads turn
 * secure-store exceptions into result states and raise revision-stamped notices on the UI thread.
 * Manual transfer preparation repeats the check between awaits and throws coded
 * ManualTransferE2eException values when the state drifts.
 */
#pragma warning disable 1591
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Platform.Storage;
using Avalonia.Themes.Fluent;
using VellaTor.Launcher.Cross.Models;
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Collections.Concurrent;
using System.Net.NetworkInformation;
using VellaTor.Launcher.Cross.Services;
using VellaTor.Launcher.Cross.Services.RemoteDesktop;
using VellaTor.Launcher.Cross.Helpers;
using VellaTor.Launcher.Cross.ViewModels;
using SkiaSharp;
using System.Diagnostics.CodeAnalysis;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Runtime.Versioning;
using System.Threading;
using System.Threading.Tasks;
using VellaTor.Core.Auth;
using VellaTor.Core.Diagnostics;
using VellaTor.Core.Localization;
using VellaTor.Core.Transfers;
using Telemetry = VellaTor.Core.Diagnostics.Telemetry;
using QRCoder;
using Avalonia.Threading;

namespace VellaTor.Launcher.Cross;

public partial class MainWindow : Window, IFolderUpdatesActions, IIncomingChangeActions
{
    private sealed partial class FolderScopeContactBuilder
    {
        /// <summary>
        /// Takes every access record of the contact for the builder's folderId, compared without
        /// regard to case, and reduces them to the greatest MembershipState by the enum's order.
        /// DefaultIfEmpty(None) lets Max return None when no record matches, where it would
        /// otherwise throw on an empty sequence. Pending and Active get localized detail text. Any
        /// other state shows the contact's email, or an empty string when the email is null.
        /// </summary>
        internal FolderScopeContactViewModel BuildContactViewModel(ContactListItem c)
        {
            var existing = c.FolderAccesses.Where((FolderPersonAccess a) => string.Equals(a.FolderId, folderId, StringComparison.OrdinalIgnoreCase)).Select((FolderPersonAccess access) => access.State).DefaultIfEmpty<MembershipState>(MembershipState.None).Max();
            return new FolderScopeContactViewModel
            {
                ContactUserId = c.ContactUserId,
                DisplayName = c.DisplayLabel,
                ExistingState = existing,
                Detail = existing switch
                {
                    MembershipState.Pending => Loc.T("Main_ScopeSharePending"),
                    MembershipState.Active => Loc.T("Main_ScopeShareHasAccess"),
                    _ => c.Email ?? string.Empty
                }
            };
        }
        /// <summary>
        /// Uses the same case-insensitive folder id comparison as BuildContactViewModel, so a
        /// filter built on this predicate picks the same records.
        /// </summary>
        internal bool MatchesFolder(FolderPersonAccess a)
        {
            return string.Equals(a.FolderId, folderId, StringComparison.OrdinalIgnoreCase);
        }
    }

    /// <summary>
    /// Holds what was true when a folder schedule action began, so that CanSchedule can decide
    /// later whether the action may still go ahead.
    /// </summary>
    private sealed class FolderScheduleGuard
    {
        public string root;
        public MainWindow window;
        public long generation;
        public string userId;
        public string folderId;
        public FolderScheduleGuard()
        {
        }
        /// <summary>
        /// Paths are compared without regard to case on Windows and macOS and ordinally on other
        /// systems. On Linux, for example, two paths that differ only in case count as different
        /// roots.
        /// </summary>
        internal bool IsSameRoot(FolderEntry item)
        {
            return string.Equals(item.LocalPath, root, OperatingSystem.IsWindows() || OperatingSystem.IsMacOS() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal);
        }
        /// <summary>
        /// True only if the window is not closing, no sign-out is running, the generation is still
        /// current, userId is non-blank and exactly equals the verified user, and _folders still
        /// holds an entry with this folder id and this local path.
        /// </summary>
        internal bool IsStillCurrent()
        {
            return !window._isClosing && !window._signOutInProgress && window._accountGeneration.IsCurrent(generation) && !string.IsNullOrWhiteSpace(userId) && string.Equals(window._verifiedUserId, userId, StringComparison.Ordinal) && folderId is not null && window._folders.Any(item => item.FolderId == folderId && item.LocalPath == root);
        }
        /// <summary>
        /// Because of short-circuiting, the authoritative role is read only after the currency
        /// check passes. Only a parsed role of Owner or Admin allows scheduling.
        /// </summary>
        internal bool CanSchedule()
        {
            var canSched = IsStillCurrent();
            canSched = canSched && ContactFolderVocabulary.ParseRole(window.ReadAuthoritativeFolderRole(folderId)) is FolderRole.Owner or FolderRole.Admin;
            return canSched;
        }
    }

    /// <summary>
    /// One pending change to StartAtLogin or ErrorReporting. requested is the new value, and seed
    /// is the fallback used when the settings service has no raw settings loaded.
    /// </summary>
    private sealed class ImmediateSettingSave
    {
        public MainWindow window;
        public long generation;
        public ImmediateSetting setting;
        public LauncherSettings seed;
        public bool requested;
        public Func<Task<bool>> saveCallback;
        public ImmediateSettingSave()
        {
        }
        /// <summary>
        /// Checks the teardown flag where the other guards check sign-out. It does not compare the
        /// user, so only a generation change or a teardown stops the save.
        /// </summary>
        internal bool IsStillCurrent()
        {
            return !window._isClosing && !window._accountTeardownInProgress && window._accountGeneration.IsCurrent(generation);
        }
        internal Task<bool> ApplyEffectAsync(bool value)
        {
            return window.ApplyImmediateSettingEffectAsync(setting, value);
        }
        /// <summary>
        /// The first call stores SaveAsync in saveCallback, and every later enqueue passes that
        /// same delegate instance to the received folder save coordinator.
        /// </summary>
        internal Task<bool> EnqueueSaveAsync()
        {
            return window._receivedFolderSaveCoordinator.EnqueueVerifiedSave(saveCallback ??= SaveAsync);
        }
        /// <summary>
        /// Checks currency again when the queued save actually runs, and returns false without
        /// writing if the account moved on.
        /// </summary>
        internal Task<bool> SaveAsync()
        {
            if (!IsStillCurrent()) return Task.FromResult(false);
            // Raw settings are read when the save runs, not when the change was requested, so
            // fields saved in the meantime are kept and only the one flag is replaced by the
            // with-expression.
            var fresh = window._settingsService.Raw ?? seed;
            // Any setting other than StartAtLogin writes ErrorReportingEnabled.
            LauncherSettings next = setting == ImmediateSetting.StartAtLogin
                ? fresh with { StartAtLoginEnabled = requested }
                : fresh with { ErrorReportingEnabled = requested };
            // A concrete SettingsService saves through TrySaveRawAsync. Any other implementation
            // goes through SaveWithReadbackAsync.
            return window._settingsService is SettingsService durable
                ? durable.TrySaveRawAsync(next)
                : SaveWithReadbackAsync(window._settingsService, next);
        }
    }
    /// <summary>
    /// Decline uses TrySetResult, so declining a completion that already has a result does nothing
    /// instead of throwing.
    /// </summary>
    private sealed class ConfirmationCompletion
    {
        public TaskCompletionSource<bool> completion;
        public ConfirmationCompletion()
        {
        }
        internal void Decline()
        {
            completion.TrySetResult(false);
        }
    }

    /// <summary>
    /// Wraps one secure-store read for a named slot and turns an unreadable store into a UI notice.
    /// </summary>
    private sealed class OwnKeyOperation<T> where T : class
    {
        public MainWindow window;
        public Func<T> operation;
        public string slot;
        public Action<string, string, string> noticeCallback;
        public OwnKeyOperation()
        {
        }
        /// <summary>
        /// The notice callback is cached on first use, so every monitor created by this operation
        /// reports through the same OnUnreadable delegate.
        /// </summary>
        internal SecureStoreReadMonitor CreateMonitor()
        {
            return new SecureStoreReadMonitor(
                    "desktop-own-keys",
                    noticeCallback ??= OnUnreadable);
        }
        /// <summary>
        /// Records a telemetry notice whose wording depends on whether Mac key recovery is
        /// supported, then stamps a new notice with the next value of the window's shared revision
        /// counter. Interlocked.Increment gives concurrent notices distinct revisions. Handle runs
        /// inline when already on the UI thread and is posted to it otherwise.
        /// </summary>
        internal void OnUnreadable(string scope, string slotName, string detail)
        {
            var notice = new OwnKeyNotice<T> { source = this };
            Telemetry.CaptureNotice(
                MacKeyAccessRecoveryProcess.IsSupported
                    ? "An own-key operation is paused; custody was preserved and explicit key recovery is required."
                    : "An own-key operation is paused; protected custody was preserved and will be retried.",
                "launcher-keystore",
                new[] { "desktop-own-key-operation-unavailable" });
            notice.revision = Interlocked.Increment(ref window._ownKeyNoticeRevision);
            if (Dispatcher.UIThread.CheckAccess()) notice.Handle();
            else Dispatcher.UIThread.Post(notice.Handle);
        }
        /// <summary>
        /// A successful operation yields Found. A SecureStoreException becomes NotFound, Corrupt or
        /// Unavailable. CryptographicException propagates unchanged, and any other exception is
        /// wrapped in SecureStoreOperationBug.
        /// </summary>
        internal SecureStoreRead<T> Read()
        {
            try
            {
                return SecureStoreRead<T>.Found(operation());
            }
            catch (SecureStoreException ex)
            {
                // When FromSettings gives null, the pending-recipient check below is skipped, and
                // a NotFound state ends up as Unavailable.
                var own = MacOwnKeyBinding.FromSettings(
                    window._settingsService.Raw,
                    window._verifiedUserId ?? "",
                    window._deviceId ?? "");
                const string prefix = "folder-key.";
                // A missing key counts as NotFound only for a slot named like "folder-key.abc"
                // whose folder id, "abc" here after the prefix is cut off, is still pending as a
                // recipient in the folder key store. Otherwise the missing key counts as
                // Unavailable.
                if (ex.State == SecureStoreState.NotFound && own is not null &&
                    slot.StartsWith(prefix, StringComparison.Ordinal) &&
                    (window._folderKeyStore?.IsFolderRecipientPending(
                        own.AccountId,
                        own.ServerUrl,
                        own.DeviceId,
                        slot[prefix.Length..]) ?? false))
                {
                    return SecureStoreRead<T>.NotFound();
                }
                return ex.State == SecureStoreState.Corrupt
                    ? SecureStoreRead<T>.Corrupt()
                    : SecureStoreRead<T>.Unavailable();
            }
            catch (Exception ex) when (ex is not CryptographicException)
            {
                throw new SecureStoreOperationBug(ex);
            }
        }
        /// <summary>
        /// Hides recovery navigation unless the read tracker reports unreadable slots. A null
        /// tracker counts as having none.
        /// </summary>
        internal void RefreshRecoveryNavigation()
        {
            if (window._ownKeyOperationReads?.HasUnreadableSlots != true)
                window.ShowMacCustodyRecoveryNavigation(false);
        }
    }
    private sealed class OwnKeyNotice<T> where T : class
    {
        public long revision;
        public MainWindow.OwnKeyOperation<T> source;
        public OwnKeyNotice()
        {
        }
        /// <summary>
        /// A notice that arrives after unreadable slots are cleared is also dropped.
        /// </summary>
        internal void Handle()
        {
            // Only honor the latest own-key notice revision.
            if (revision != Volatile.Read(ref source.window._ownKeyNoticeRevision) ||
                source.window._ownKeyOperationReads?.HasUnreadableSlots != true) return;
            // Does nothing while a sign-in custody hold, a custody transition or an approved
            // custody exit is already under way.
            if (source.window._signInMacCustodyHold || source.window._macCustodyTransitionStarted ||
                source.window._macCustodyExitApproved) return;
            // Automatic keyless custody is tried first and gets this notice's revision. Navigation
            // and the toast appear only when that path is not possible.
            if (source.window.CanAttemptAutoKeylessMacCustody(out _))
            {
                source.window.HandleMacOwnKeyUnavailableNoticeAsync(revision);
                return;
            }
            source.window.ShowMacCustodyRecoveryNavigation(true);
            source.window.ShowToast(
                Loc.T("Security_KeyStoreUnavailable_Title"),
                Loc.T(MacKeyAccessRecoveryProcess.IsSupported
                    ? "MacKeyRecovery_NavigationBody"
                    : "Security_KeyStoreUnavailable_Body"));
        }
    }

    /// <summary>
    /// Snapshot used by key recovery. IsStillCurrent also requires the stored settings to belong to
    /// owner and to be neither missing the binding's server nor deliberately signed out.
    /// </summary>
    private sealed class RecoveryAccountGuard
    {
        public MainWindow window;
        public long generation;
        public string owner;
        public MacOwnKeyBinding binding;
        public RecoveryAccountGuard()
        {
        }
        internal bool IsStillCurrent()
        {
            // The stored ServerUrl is trimmed and stripped of trailing slashes before comparison,
            // so a value with a trailing slash or surrounding spaces still matches the binding's
            // server. A null Raw passes the SignedOutDeliberately clause but fails the user
            // comparison unless owner is null.
            return !window._isClosing && window._accountGeneration.IsCurrent(generation) &&
                window._verifiedUserId == owner && window._deviceId == binding.DeviceId &&
                window._settingsService.Raw?.UserId == owner &&
                window._settingsService.Raw?.ServerUrl.Trim().TrimEnd('/') == binding.ServerUrl &&
                window._settingsService.Raw?.SignedOutDeliberately != true;
        }
        /// <summary>
        /// The tracker checks the generation, and the callback then repeats the full check.
        /// Short-circuiting means the action never runs once the account has changed.
        /// </summary>
        internal bool ExecuteIfCurrent(Func<bool> action)
        {
            bool Callback()
            {
                return IsStillCurrent() && action();
            }
            return window._accountGeneration.TryExecuteIfCurrent(generation, Callback);
        }
        /// <summary>
        /// Behaves exactly like ExecuteIfCurrent.
        /// </summary>
        internal bool ExecuteMutationIfCurrent(Func<bool> action)
        {
            bool Callback()
            {
                return IsStillCurrent() && action();
            }
            return window._accountGeneration.TryExecuteIfCurrent(generation, Callback);
        }
        /// <summary>
        /// Cancellation is checked first, so a cancelled token surfaces as cancellation and not as
        /// the account-changed error.
        /// </summary>
        internal void ThrowIfChanged(CancellationToken token)
        {
            token.ThrowIfCancellationRequested();
            if (!IsStillCurrent()) throw new InvalidDataException("The recovery account changed.");
        }
        internal bool IsBoundDevice(AccountDeviceInfo device)
        {
            return device.DeviceId == binding.DeviceId;
        }
    }

    /// <summary>
    /// The path is joined to the binding's request origin by plain concatenation.
    /// ResponseHeadersRead lets the task complete once the headers arrive, with the body read later
    /// through the returned response, which the caller disposes.
    /// </summary>
    private sealed class RecoveryRequestSender
    {
        public HttpClient http;
        public MainWindow.RecoveryAccountGuard guard;
        public RecoveryRequestSender()
        {
        }
        internal Task<HttpResponseMessage> SendGetAsync(string path, CancellationToken token)
        {
            return http.GetAsync(
                                guard.binding.RequestOrigin + path,
                                HttpCompletionOption.ResponseHeadersRead,
                                token);
        }
    }
    /// <summary>
    /// Runs its action only while the guard reports the recovery account as current.
    /// </summary>
    private sealed class RecoveryGuardedAction
    {
        public Func<bool> action;
        public MainWindow.RecoveryAccountGuard guard;
        public RecoveryGuardedAction()
        {
        }
        internal bool Invoke()
        {
            return guard.IsStillCurrent() && action();
        }
    }
    /// <summary>
    /// Uses the same check as RecoveryGuardedAction.
    /// </summary>
    private sealed class RecoveryGuardedMutation
    {
        public Func<bool> action;
        public MainWindow.RecoveryAccountGuard guard;
        public RecoveryGuardedMutation()
        {
        }
        internal bool Invoke()
        {
            return guard.IsStillCurrent() && action();
        }
    }
    /// <summary>
    /// Besides user, device and generation, this guard rebuilds the binding from the current
    /// settings and compares it with the captured binding using ==.
    /// </summary>
    private sealed class OwnerBindingGuard
    {
        public MainWindow window;
        public long generation;
        public string owner;
        public MacOwnKeyBinding binding;
        public OwnerBindingGuard()
        {
        }
        internal bool IsStillCurrent()
        {
            return !window._isClosing && window._accountGeneration.IsCurrent(generation) &&
                window._verifiedUserId == owner && window._deviceId == binding.DeviceId &&
                MacOwnKeyBinding.FromSettings(window._settingsService.Raw, owner, window._deviceId) == binding;
        }
    }
    /// <summary>
    /// Like OwnerBindingGuard, but the expected user is taken from the binding's AccountId.
    /// </summary>
    private sealed class AccountBindingGuard
    {
        public MainWindow window;
        public long generation;
        public MacOwnKeyBinding binding;
        public AccountBindingGuard()
        {
        }
        internal bool IsStillCurrent()
        {
            return !window._isClosing && window._accountGeneration.IsCurrent(generation) &&
                window._verifiedUserId == binding.AccountId && window._deviceId == binding.DeviceId &&
                MacOwnKeyBinding.FromSettings(window._settingsService.Raw, binding.AccountId,
                    window._deviceId) == binding;
        }
    }
    /// <summary>
    /// Applies the same conditions as AccountBindingGuard.
    /// </summary>
    private sealed class AccountBindingCheck
    {
        public MainWindow window;
        public long generation;
        public MacOwnKeyBinding binding;
        public AccountBindingCheck()
        {
        }
        internal bool IsStillCurrent()
        {
            return !window._isClosing && window._accountGeneration.IsCurrent(generation) &&
                window._verifiedUserId == binding.AccountId && window._deviceId == binding.DeviceId &&
                MacOwnKeyBinding.FromSettings(window._settingsService.Raw, binding.AccountId,
                    window._deviceId) == binding;
        }
    }
    /// <summary>
    /// Keeps only devices whose id equals the binding's device id.
    /// </summary>
    private sealed class BoundDeviceFilter
    {
        public MacOwnKeyBinding binding;
        public BoundDeviceFilter()
        {
        }
        internal bool IsBoundDevice(AccountDeviceInfo device)
        {
            return device.DeviceId == binding.DeviceId;
        }
    }
    /// <summary>
    /// Applies the same conditions as OwnerBindingGuard.
    /// </summary>
    private sealed class OwnerBindingCheck
    {
        public MainWindow window;
        public long generation;
        public string owner;
        public MacOwnKeyBinding binding;
        public OwnerBindingCheck()
        {
        }
        internal bool IsStillCurrent()
        {
            return !window._isClosing && window._accountGeneration.IsCurrent(generation) &&
                window._verifiedUserId == owner && window._deviceId == binding.DeviceId &&
                MacOwnKeyBinding.FromSettings(window._settingsService.Raw, owner, window._deviceId) == binding;
        }
    }

    private sealed class RemoteDesktopSetupOutcome
    {
        public RemoteDesktopSetupResult result;
        public RemoteDesktopSetupOutcome()
        {
        }
        /// <summary>
        /// Turns the result's reason code into text through DescribeReason.
        /// </summary>
        internal string DescribeResult()
        {
            return DescribeReason(result.ReasonCode);
        }
    }
    private sealed class RemoteDesktopStatusUpdate
    {
        public MainWindow window;
        public RemoteDesktopSessionStatus status;
        public RemoteDesktopStatusUpdate()
        {
        }
        /// <summary>
        /// Wraps the window and a status in a parameterless method, for places that need a callback
        /// without arguments.
        /// </summary>
        internal void Apply()
        {
            window.OnManagedRemoteDesktopStatusChanged(status);
        }
    }

    // ══════════════════════════ Manual transfer E2E ══════════════════════════

    private sealed class ManualTransferSessionPreparation
    {
        /// <summary>
        /// The fields hold the account, device and server captured when preparation began, and
        /// every check below compares the live window state against them.
        /// </summary>
        public MainWindow window;
        public long generation;
        public string device;
        public string owner;
        public string server;
        public bool allowFolderRecovery;
        public string[] folderPaths;
        public string activeFolder;
        public CancellationToken ct;
        public ManualTransferSessionPreparation()
        {
        }
        /// <summary>
        /// The teardown flag is read with Volatile.Read so that a value written on another thread
        /// is seen. The stored user id is trimmed, and the API base resolved from the auth server
        /// URL (trailing slashes removed) is compared with server without regard to case.
        /// </summary>
        internal bool IsSessionCurrent()
        {
            return !window._isClosing &&
                !Volatile.Read(ref window._accountTeardownInProgress) &&
                window._accountGeneration.IsCurrent(generation) &&
                window._deviceId == device &&
                window._settingsService.Raw?.SignedOutDeliberately != true &&
                window._settingsService.Raw?.UserId?.Trim() == owner &&
                string.Equals(RelayEndpointResolver.ResolveApiBaseUrl(
                                window._auth.ServerUrl.TrimEnd('/')),
                    server,
                    StringComparison.OrdinalIgnoreCase);
        }
        /// <summary>
        /// The session is checked both before and after the custody probe, so a change that happens
        /// during the probe is still caught. Lost custody throws protected_storage_unavailable
        /// instead of returning false, so callers can tell a storage failure apart from an account
        /// change.
        /// </summary>
        internal bool IsCustodyCurrent()
        {
            if (!IsSessionCurrent())
                return false;
            var hasKey = MacOwnKeyCustody.IsCurrentProcessCustody();
            if (!IsSessionCurrent())
                return false;
            if (!hasKey)
                throw new ManualTransferE2eException(
                    "manual_e2e_protected_storage_unavailable");
            return true;
        }
        /// <summary>
        /// The full custody check runs inside the tracker's callback, so it can throw from there as
        /// well as return false.
        /// </summary>
        internal bool ExecuteIfCurrent(Func<bool> action)
        {
            bool Callback()
            {
                return IsCustodyCurrent() && action();
            }
            return window._accountGeneration.TryExecuteIfCurrent(generation, Callback);
        }
        /// <summary>
        /// A blank owner or a failed custody check before anything starts gives sign_in_required.
        /// Candidate folders are sent only when folder recovery is allowed. The auth service
        /// receives a guard delegate so that its own writes run only while this preparation is
        /// current.
        /// </summary>
        internal async Task<ManualTransferE2eClient> PrepareAsync()
        {
            if (string.IsNullOrWhiteSpace(owner) || !IsCustodyCurrent())
                throw new ManualTransferE2eException("manual_e2e_sign_in_required");
            var session = await window._auth.PrepareManualTransferAccountSessionAsync(
                server,
                allowFolderRecovery ? BuildSessionCandidateFolders(folderPaths, activeFolder) : [],
                owner,
                device,
                false,
                ct,
                action => window._accountGeneration.TryExecuteIfCurrent(
                    generation,
                    () => IsCustodyCurrent() && action()));
            // Cancellation is checked before the state, so a cancelled preparation is reported as
            // cancelled and not as changed.
            ct.ThrowIfCancellationRequested();
            if (!IsCustodyCurrent())
                throw new ManualTransferE2eException("manual_e2e_session_changed");
            if (session is null)
                throw new ManualTransferE2eException("manual_e2e_sign_in_required");
            // Each await is followed by another custody check, because the account may change
            // while the call is pending.
            var participantId = await window.ResolveOwnParticipantAsync(
                server,
                session.AccessToken,
                owner,
                ct);
            if (!IsCustodyCurrent())
                throw new ManualTransferE2eException("manual_e2e_session_changed");
            var prepared = window.GetManualTransferE2eClient();
            if (!IsCustodyCurrent())
                throw new ManualTransferE2eException("manual_e2e_session_changed");
            // Requires the prepared client to match the resolved participant, device and server
            // before it is returned.
            ManualTransferAccountSessionRecovery.RequirePreparedClient(
                prepared,
                participantId,
                device,
                server,
                ct);
            // As a last step, the session stored by auth must still belong to owner.
            if (window._auth.ReadAccountSession()?.OwnerUserId != owner)
                throw new ManualTransferE2eException("manual_e2e_session_changed");
            return prepared;
        }
    }

    private sealed partial class PreparedManualTransferSession
    {
        /// <summary>
        /// Three tokens are involved: operationToken guards client creation, lifecycle is checked
        /// in every ThrowIfChanged, and initialToken drives the first access token request.
        /// </summary>
        public CancellationToken operationToken;
        public CancellationToken lifecycle;
        public MainWindow window;
        public long generation;
        public string device;
        public string owner;
        public string server;
        public ManualTransferE2eClient prepared;
        public CancellationToken initialToken;
        public bool allowFolderRecovery;
        public MainWindow.ManualTransferPreparationContext preparationContext;
        public PreparedManualTransferSession()
        {
        }
        /// <summary>
        /// Checks in this order: the three tokens, process custody, the same account conditions as
        /// IsSessionCurrent (but throwing session_changed), and finally the prepared client's own
        /// CheckCurrent when a client exists.
        /// </summary>
        internal void ThrowIfChanged(CancellationToken ct)
        {
            ct.ThrowIfCancellationRequested();
            operationToken.ThrowIfCancellationRequested();
            lifecycle.ThrowIfCancellationRequested();
            if (!MacOwnKeyCustody.IsCurrentProcessCustody())
                throw new ManualTransferE2eException("manual_e2e_protected_storage_unavailable");
            if (window._isClosing || Volatile.Read(ref window._accountTeardownInProgress) ||
                !window._accountGeneration.IsCurrent(generation) ||
                window._deviceId != device ||
                window._settingsService.Raw?.SignedOutDeliberately == true ||
                window._settingsService.Raw?.UserId?.Trim() != owner ||
                !string.Equals(
                            RelayEndpointResolver.ResolveApiBaseUrl(
                                window._auth.ServerUrl.TrimEnd('/')),
                            server,
                            StringComparison.OrdinalIgnoreCase))
            {
                throw new ManualTransferE2eException("manual_e2e_session_changed");
            }
            prepared?.CheckCurrent(ct);
        }
        /// <summary>
        /// The checks are repeated around reading the custody-bound context. Unreadable custody
        /// gives a storage error. A session with another owner or device, or one that does not
        /// allow the relay for server, gives session_changed.
        /// </summary>
        internal string ReadAccessToken(CancellationToken ct)
        {
            ThrowIfChanged(ct);
            var (session, unreadableCustody) = window._auth.ReadCustodyBoundAccountContext();
            ThrowIfChanged(ct);
            if (unreadableCustody)
                throw new ManualTransferE2eException("manual_e2e_protected_storage_unavailable");
            if (session is null || session.OwnerUserId != owner ||
                session.DeviceId != device ||
                !window._auth.SessionAllowsRelay(session, server))
            {
                throw new ManualTransferE2eException("manual_e2e_session_changed");
            }
            ThrowIfChanged(ct);
            return session.AccessToken;
        }
        /// <summary>
        /// Runs on the thread pool under initialToken, so a token cancelled before start cancels
        /// the task without running it. The client is prepared on the first call and reused
        /// afterwards.
        /// </summary>
        internal Task<string> GetAccessTokenAsync()
        {
            return Task.Run(
                async () =>
                {
                    ThrowIfChanged(this.initialToken);
                    if (string.IsNullOrWhiteSpace(owner))
                        throw new ManualTransferE2eException("manual_e2e_sign_in_required");
                    prepared ??= await window.PrepareManualTransferE2eAsync(
                        server, this.initialToken, allowFolderRecovery,
                        preparationContext);
                    return ReadAccessToken(this.initialToken);
                },
                this.initialToken);
        }
        /// <summary>
        /// Hands this session and ct to a ManualTransferTokenRefresh object and runs its
        /// RefreshTokenAsync on the thread pool under ct.
        /// </summary>
        internal Task<string> RefreshAccessTokenAsync(CancellationToken ct)
        {
            var refresh = new ManualTransferTokenRefresh { preparedSession = this, ct = ct };
            return Task.Run<string>(refresh.RefreshTokenAsync, refresh.ct);
        }
        /// <summary>
        /// ThrowIfChanged and operationToken are passed to the bound client so it can check the
        /// session again later. Without a prepared client the call throws session_changed.
        /// </summary>
        internal HttpClient CreateBoundClient(string token, TimeSpan timeout)
        {
            ThrowIfChanged(operationToken);
            if (prepared is null)
                throw new ManualTransferE2eException("manual_e2e_session_changed");
            return ManualTransferAccountSessionRecovery.CreateBoundClient(
                prepared, token, timeout, ThrowIfChanged, operationToken);
        }
    }
    /// <summary>
    /// Runs its action only while the preparation still passes the custody check, which can also
    /// throw.
    /// </summary>
    private sealed class ManualTransferGuardedAction
    {
        public Func<bool> action;
        public MainWindow.ManualTransferSessionPreparation preparation;
        public ManualTransferGuardedAction()
        {
        }
        internal bool Invoke()
        {
            return preparation.IsCustodyCurrent() && action();
        }
    }
}
