/*
 * Nested record and helper types for the main window, mostly immutable snapshots of account,
 * device-key and manual-transfer state. ManualTransferPreparationContext can check whether its
 * snapshot still matches the live generation, user and device. SignInMacCustodyHoldScope clears
 * the window's sign-in custody hold flag on its first disposal. SendFanOutPorts passes fan-out
 * progress to the manual send view.
 */
using System;
using System.Threading;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using VellaTor.Launcher.Cross.ViewModels;

namespace VellaTor.Launcher.Cross;

public partial class MainWindow : Window, IFolderUpdatesActions, IIncomingChangeActions
{
    internal sealed partial record RemoveContactDialogCopy;

    /// <summary>
    /// Pairs a capacity route with a message key and the next plan to offer.
    /// </summary>
    internal readonly record struct CollaboratorCapacityPrompt(
        CollaboratorCapacityRoute Route,
        string MessageKey,
        string NextPlan);

    /// <summary>
    /// Pairs a host control with the action that dismisses it.
    /// </summary>
    private readonly record struct EscapeLayer(Control Host, Action Dismiss);
    /// <summary>
    /// Each property is initialized from the positional parameter of the same name and stays
    /// init-only, so a with-expression can replace it.
    /// </summary>
    private sealed record AuthoritativeAccountIdentity(
        string UserId,
        string AccountEmail,
        bool AccountIdentityIncluded)
    {
        public string UserId { get; init; } = UserId;
        public string AccountEmail { get; init; } = AccountEmail;
        public bool AccountIdentityIncluded { get; init; } = AccountIdentityIncluded;
    }

    /// <summary>
    /// Snapshot of the own-device key state, tagged with a Generation. HumanCtx returns Token
    /// unchanged, and MacKeyBinding builds a new binding from Owner, Device and Server on every
    /// access.
    /// </summary>
    private sealed record OwnDeviceKeyContext(
        long Generation,
        string Server,
        string Owner,
        string Device,
        Guid Participant,
        string Token,
        string E2eKey,
        string Code,
        string Directory)
    {
        public long Generation { get; init; } = Generation;
        public string Server { get; init; } = Server;
        public string Owner { get; init; } = Owner;
        public string Device { get; init; } = Device;
        public Guid Participant { get; init; } = Participant;
        public string Token { get; init; } = Token;
        public string E2eKey { get; init; } = E2eKey;
        public string Code { get; init; } = Code;
        public string Directory { get; init; } = Directory;

        /// <summary>The user's own session, for calls a person makes (not the participant-bound bearer).</summary>
        public string HumanCtx => Token;

        /// <summary>The owner, device and relay the key custody is bound to.</summary>
        public VellaTor.Launcher.Cross.Services.MacOwnKeyBinding MacKeyBinding => new(Owner, Device, Server);
    }
    /// <summary>
    /// IsCurrent compares ordinally, so casing counts. Captured with Generation 5, Owner "u1" and
    /// Device "d1", IsCurrent(5, "u1", "d1") is true. A generation of 6, a user of "U1" or a null
    /// user gives false.
    /// </summary>
    private sealed record ManualTransferPreparationContext(
        long Generation,
        string Owner,
        string Device,
        string[] FolderPaths,
        string ActiveFolder)
    {
        public long Generation { get; init; } = Generation;
        public string Owner { get; init; } = Owner;
        public string Device { get; init; } = Device;
        public string[] FolderPaths { get; init; } = FolderPaths;
        public string ActiveFolder { get; init; } = ActiveFolder;

        /// <summary>Still the same account generation, signed-in user and device as when captured.</summary>
        public bool IsCurrent(long generation, string? userId, string? device)
            => Generation == generation
               && string.Equals(Owner, userId, StringComparison.Ordinal)
               && string.Equals(Device, device, StringComparison.Ordinal);
    }
    /// <summary>
    /// Records the scope and public key that were published, with the backend generation they
    /// belong to.
    /// </summary>
    private sealed record ManualTransferDeviceKeyPublication(
        string Scope,
        string PublicKey,
        long BackendGeneration)
    {
        public string Scope { get; init; } = Scope;
        public string PublicKey { get; init; } = PublicKey;
        public long BackendGeneration { get; init; } = BackendGeneration;
    }
    /// <summary>
    /// The hold is released only through disposal, so the owner's flag stays set until Dispose
    /// runs.
    /// </summary>
    private sealed class SignInMacCustodyHoldScope(MainWindow owner) : IDisposable
    {
        /// <summary>
        /// 0 until the first Dispose and 1 after it.
        /// </summary>
        private int _disposed;

        public void Dispose()
        {
            // The atomic swap lets only the first Dispose, even a concurrent one, clear the flag.
            // Later calls do nothing, so they cannot clear a hold that was set again afterwards.
            if (Interlocked.Exchange(ref _disposed, 1) == 0)
                owner._signInMacCustodyHold = false;
        }
    }

    private sealed partial class SendFanOutPorts(
        MainWindow window,
        Controls.SendFanOutRequest request) : Services.ISendFanOutPorts
    {
        // The window and request under the names the port bodies use.
        private MainWindow ownerWindow => window;
        private Controls.SendFanOutRequest fanOutRequest => request;

        /// <summary>
        /// Each progress report begins a fan-out step in the window's manual send view.
        /// </summary>
        public void ReportProgress(Services.SendFanOutProgress progress) =>
            window._manualSendView.BeginFanOutStep(progress);
    }
}
