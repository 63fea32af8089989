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
using VellaTor.Launcher.Cross.ViewModels._Main;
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
        this._fileTransferUiHandlersBound = true;
        controller.StateChanged += this.ControllerStateChanged;
        controller.PairedDevicesChanged += this.ControllerPairedDevicesChanged;
        controller.PendingDevicesChanged += this.ControllerPendingDevicesChanged;
        controller.IncomingChangesChanged += this.ControllerIncomingChangesChanged;
        controller.OutgoingBatchStarting += this.BeginMaintenanceProgress;
        controller.OutgoingBatchFinished += this.EndPhaseProgress;
        // The confirmation hooks are assigned rather than added, so the controller keeps one
        // callback of each kind. The events above, by contrast, would gain a second handler if
        // this method ran twice.
        controller.ConfirmContactBlock = this.ConfirmContactBlockAsync;
        controller.ConfirmWaitingForApprovalIfNearby = this.ConfirmWaitingForApprovalIfNearbyAsync;
        controller.ConfirmIncomingSenderModel = this.ConfirmIncomingSenderModelAsync;
        controller.ConfirmOutgoingSenderModel = this.ConfirmOutgoingSenderModelAsync;
    }

    private async Task<bool> ConfirmContactBlockAsync(string offeredItem, string displayName)
    {
        // Returns false, meaning not confirmed, while a block prompt is already open or the window
        // is closing, so prompts never stack.
        if (this._contactBlockConfirmationOpen || this._isClosing) return false;
        this._contactBlockConfirmationOpen = true;
        try
        {
            var dialog = new Window
            {
                Width = 460,
                SizeToContent = SizeToContent.Height,
                CanResize = false,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
            };
            AutomationProperties.SetAutomationId(dialog, "ContactBlockConfirmation");
            dialog.Bind(BackgroundProperty, new DynamicResourceExtension("Ink2Brush"));
            var title = new TextBlock { FontSize = 18, FontWeight = FontWeight.Bold, TextWrapping = TextWrapping.Wrap };
            var body = new TextBlock { Name = "ContactBlockConfirmationBody", TextWrapping = TextWrapping.Wrap };
            title.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("Fg0Brush"));
            body.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("Fg0Brush"));
            var cancel = new Button();
            var block = new Button { Classes = { "danger" } };
            AutomationProperties.SetAutomationId(cancel, "CancelContactBlock");
            AutomationProperties.SetAutomationId(block, "ConfirmContactBlock");
            var actions = new StackPanel { Orientation = Avalonia.Layout.Orientation.Horizontal, HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Right, Spacing = 10 };
            actions.Children.Add(cancel);
            actions.Children.Add(block);
            var panel = new StackPanel
            {
                Margin = new Thickness(22),
                Spacing = 16,
                Children = { title, body, actions },
            };
            dialog.Content = panel;
            cancel.Click += (_, _) => dialog.Close(false);
            EscapeDismiss.Bind(dialog, cancel);
            block.Click += (_, _) => dialog.Close(true);
            // Focus starts on Cancel so the default key press lands on the non-destructive choice.
            dialog.Opened += (_, _) => cancel.Focus();
            void ApplyCopy()
            {
                dialog.Title = Loc.T("ContactBlockConfirmation_Title");
                title.Text = Loc.T("ContactBlockConfirmation_Title");
                body.Text = string.Format(
                    CultureInfo.CurrentCulture,
                    Loc.T("ContactBlockConfirmation_MessageFormat"),
                    displayName);
                cancel.Content = Loc.T("Common_Cancel");
                block.Content = Loc.T("ContactBlockConfirmation_Block");
            }

            ApplyCopy();
            // Re-applies the text if the culture changes while the dialog is up. The matching
            // unsubscribe in finally stops the shared Loc instance from holding this dialog after
            // it closes.
            Loc.Instance.CultureChanged += ApplyCopy;
            try
            {
                return await dialog.ShowDialog<bool>(this);
            }
            finally
            {
                Loc.Instance.CultureChanged -= ApplyCopy;
            }
        }
        finally
        {
            this._contactBlockConfirmationOpen = false;
        }
    }
    private async Task<bool> ConfirmWaitingForApprovalIfNearbyAsync(string securityCode, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // Any earlier pending comparison is cleared before a new completion replaces it.
        this.ResetJoiningCodeConfirmation();
        // Continuations run asynchronously, so completing from the match button or from the
        // cancellation callback never resumes this method inline.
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

        // Once the prompt is shown, cancellation resolves to false instead of throwing.
        using var cancellationRegistration = cancellationToken.Register(() => completion.TrySetResult(false));
        try
        {
            return await completion.Task;
        }
        finally
        {
            // Reset only while this call's completion is still current, so a newer prompt's panel
            // is left intact.
            if (ReferenceEquals(this._joiningCodeConfirmation, completion))
            {
                this.ResetJoiningCodeConfirmation();
            }
        }
    }
}
