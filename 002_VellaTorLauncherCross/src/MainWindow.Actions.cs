/*
 * Connects the window to the controller's events and confirmation callbacks, and implements the
 * callback that shows a security code for the user to compare before a device joins.
 * BindController does nothing until _controller is set. The pending answer is kept in
 * _joiningCodeConfirmation until something completes it, or until the token's cancellation
 * completes it with false.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using System;
using Avalonia.Threading;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;
using VellaTor.Core;
using VellaTor.Core.Localization;
using VellaTor.Launcher.Cross.Models;
using VellaTor.Launcher.Cross.Services;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using VellaTor.Launcher.Cross.Helpers;

namespace VellaTor.Launcher.Cross;

// Action handlers, controller callbacks, dialogs, transfer changes.
public partial class MainWindow
{
    private void BindController()
    {
        var controller = this._controller;
        if (controller is null) return;
        // The flag is only set when a controller exists, because the early return above skips
        // everything.
        this._fileTransferUiHandlersBound = true;
        controller.StateChanged += this.ControllerStateChanged;
        controller.PairedDevicesChanged += this.ControllerPairedDevicesChanged;
        controller.PendingDevicesChanged += this.ControllerPendingDevicesChanged;
        controller.IncomingChangesChanged += this.ControllerIncomingChangesChanged;
        controller.OutgoingBatchStarting += this.BeginMaintenanceProgress;
        controller.OutgoingBatchFinished += this.EndPhaseProgress;
        // The controller supplies (offeredItem, displayName), and ConfirmContactBlockAsync takes
        // them in the opposite order, so the lambda swaps them.
        controller.ConfirmContactBlock = (offeredItem, displayName) => this.ConfirmContactBlockAsync(displayName, offeredItem);
        controller.ConfirmWaitingForApprovalIfNearby = this.ConfirmWaitingForApprovalIfNearbyAsync;
        controller.ConfirmIncomingSenderModel = this.ConfirmIncomingSenderModelAsync;
        controller.ConfirmOutgoingSenderModel = this.ConfirmOutgoingSenderModelAsync;
    }

    private async Task<bool> ConfirmWaitingForApprovalIfNearbyAsync(string securityCode, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // Any earlier pending confirmation is cleared before the new one is installed.
        this.ResetJoiningCodeConfirmation();
        // RunContinuationsAsynchronously keeps the awaiting controller code from running inline
        // inside whichever UI handler completes the task.
        var completion = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        this._joiningCodeConfirmation = completion;
        this.JoiningCodeConfirmationText.Text = securityCode;
        this.JoiningCodeConfirmationPanel.IsVisible = true;
        this.WaitingForApprovalTitleText.Text = Loc.T("ContactDeviceGrant_CompareTitle");
        this.WaitingForApprovalBodyText.IsVisible = false;
        this.WaitingForApprovalFingerprintPanel.IsVisible = false;
        this.ClearWaitingForApprovalHint();
        this.WaitingForApprovalStatusText.Text = Loc.T("Main_JoiningCodeConfirmationNeeded");
        this.WaitingForApprovalCancelButton.Content = Loc.T("Main_Cancel");
        this.JoiningCodeMatchesButton.Focus();

        // Cancellation resolves the prompt as false instead of throwing. TrySetResult makes a late
        // cancel after an answer a no-op.
        using var cancellationRegistration = cancellationToken.Register(() => completion.TrySetResult(false));
        try
        {
            return await completion.Task;
        }
        finally
        {
            // The field is reset only if it still holds this completion, so a newer confirmation
            // started in the meantime is not torn down.
            if (ReferenceEquals(this._joiningCodeConfirmation, completion))
            {
                this.ResetJoiningCodeConfirmation();
            }
        }
    }
}
