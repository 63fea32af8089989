using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Threading;
using VellaTor.Core.Auth;
using VellaTor.Core.Diagnostics;
using VellaTor.Core.Localization;
using VellaTor.Launcher.Cross.Diagnostics;
using VellaTor.Launcher.Cross.Helpers;
using VellaTor.Launcher.Cross.Services;

namespace VellaTor.Launcher.Cross.Controls;

public partial class EmailSignInView : UserControl
{
    CancellationTokenSource? _resendCooldownCts;
    CancellationTokenSource? _sendCodeRequestCts;
    bool _sendCodeInFlight;
    bool _verifyInFlight;
    bool _verifyCompleted;
    // True while the input box holds only what an unsolicited external link
    // (e.g. a vellator://auth/email?… link handed over on launch)
    // prefilled. Submitting from this state requires explicit confirmation
    // before the verify request fires.
    bool _unsolicitedPrefill;
    // The prefilled text, or null once the flow has been reset.
    string? _unsolicitedPrefillText;
    // The authId and the secret from the prefilled link. Comparing the secret
    // makes a swap detectable: an in-place edit that keeps the same authId
    // but changes the secret no longer counts as the unsolicited link.
    string? _unsolicitedAuthId;
    string? _unsolicitedSecret;
    // Set while the confirmation's account lookup is outstanding.
    bool _unsolicitedPreviewInFlight;
    bool _unsolicitedConfirmShown;
    string? _unsolicitedConfirmEmail;
    /// <summary>
    /// Incremented only by Reset. Async paths capture it before their first await and compare
    /// afterwards; a mismatch means the result belongs to an abandoned flow.
    /// </summary>
    int _flowVersion;
    string? _statusResource;
    bool _localizedStatusAttached;
    bool _localizedStatusVisible;
    string? _requestedEmail;
    bool _switchToExistingAccountChosen;
    EmailTakenRetry? _emailTakenRetry;
    /// <summary>
    /// Holds what is needed to repeat a verification for the "switch to existing account" choice.
    /// Method tags telemetry, TargetEmail names the account for the gate, and Verify re-sends the
    /// same code or link.
    /// </summary>
    sealed record EmailTakenRetry(
        string Method,
        Func<Task<string?>> TargetEmail,
        Func<EmailVerifyDeviceInfo, Task<(EmailAuthOutcome Outcome, EmailVerifyOutcome? Value)>> Verify);

    bool _showLinkShortcut = false;
    // True once a code was requested for the current email in this attempt
    // (sent, or possibly sent after a timeout). A code prefilled on its own,
    // with no email known yet, keeps this false.
    bool _codeStageHasRequestedEmail;

    /// <summary>
    /// When true, the inline "Have a link?" shortcut is visible while the
    /// email form is shown. When false, the shortcut stays hidden.
    /// </summary>
    public bool ShowLinkShortcut
    {
        get => _showLinkShortcut;
        set
        {
            _showLinkShortcut = value;
            // Guards against the setter running before InitializeComponent has assigned the named
            // controls. The shortcut also stays hidden while the link panel shows.
            if (HaveLinkButton != null)
                HaveLinkButton.IsVisible = value && !LinkPanel.IsVisible;
        }
    }

    /// <summary>Raised on a successful verification.</summary>
    public event EventHandler<EmailVerifyOutcome>? SignedIn;
    /// <summary>Raised when the user asks to see the plans.</summary>
    public event EventHandler? SeePlansRequested;
    /// <summary>Raised with the pasted text when it is a folder invite link.</summary>
    public event EventHandler<string>? InviteLinkPasted;

    public string ServerUrl { get; set; } = "";
    public string DeviceId { get; set; } = "";
    public string DeviceName { get; set; } = "";
    public string PlatformName { get; set; } = "";
    public string PublicKey { get; set; } = "";

    /// <summary>
    /// Runs before every request; a Reset while it is awaited abandons the
    /// request.
    /// </summary>
    internal Func<Task>? BeforeVerifyAsync { get; set; }

    /// <summary>
    /// Resolves this device's own signature over the verify transcript.
    /// </summary>
    internal DeviceKeyProofClient.ProofFactory? KeyProofFactory { get; set; }

    /// <summary>Fresh device id for the account-switch retry; when it differs
    /// from the primary one, a sign-in the relay refuses as "owned elsewhere"
    /// is retried under it.</summary>
    internal Func<string?>? AccountSwitchDeviceIdProvider { get; set; }

    /// <summary>Device ids this profile reported on earlier starts; tried
    /// before the fresh id.</summary>
    internal Func<IReadOnlyList<string>?>? AccountSwitchPriorDeviceIdsProvider { get; set; }

    /// <summary>
    /// Ids of this device's folders that had no local content, sent along
    /// with the device info.
    /// </summary>
    internal Func<IReadOnlyList<string>?>? RebindableEmptyFolderIdsProvider { get; set; }

    /// <summary>The confirmation for switching this install onto another
    /// relay account. When null, verification proceeds without asking.</summary>
    internal Func<AccountMoveQuestion, Task<bool>>? ConfirmAccountMoveAsync { get; set; }

    internal bool AddsEmailToSignedInAccount { get; set; }

    /// <summary>
    /// The switch choice wins over the add-email intent. With neither, no intent is sent.
    /// </summary>
    internal string? CurrentAccountIntent =>
        _switchToExistingAccountChosen ? "sign_in" :
        AddsEmailToSignedInAccount ? "link_email_to_guest" :
        null;

    internal bool IsEmailTakenChoiceShown => EmailTakenPanel.IsVisible;

    internal static string CodeSentStatusKey(bool addsEmailToSignedInAccount) =>
        addsEmailToSignedInAccount ? "SignIn_Status_CodeSentAddEmail" : "SignIn_Status_CodeSent";

    /// <summary>Default start/verify calls; replaceable by the host.</summary>
    internal Func<string, string, TimeSpan, CancellationToken,
        Task<(EmailAuthOutcome, string?, int)>> StartCodeRequestAsync { get; set; }
    internal Func<string, string, string, EmailVerifyDeviceInfo, TimeSpan,
        Task<(EmailAuthOutcome, EmailVerifyOutcome?)>> VerifyCodeRequestAsync { get; set; }
    internal Func<string, string, string, EmailVerifyDeviceInfo, TimeSpan,
        Task<(EmailAuthOutcome, EmailVerifyOutcome?)>> VerifyLinkRequestAsync { get; set; }
    internal Func<string, string?, Task<string?>>? PriorOwnerBearerProvider { get; set; }

    /// <summary>Reads an unsolicited auth link's account. Injectable next to
    /// the verify delegates.</summary>
    internal Func<string, string, string, TimeSpan, Task<AuthLinkPreview>> PreviewLinkRequestAsync { get; set; } =
        (serverUrl, authId, secret, timeout) =>
            new EmailAuthClient(serverUrl).PreviewLinkAsync(authId, secret, timeout);

    public EmailSignInView()
    {
        InitializeComponent();
        AttachedToVisualTree += (_, _) =>
        {
            _localizedStatusAttached = true;
            // Removing first keeps repeated attach cycles from subscribing the handler twice.
            Loc.Instance.CultureChanged -= RefreshLocalizedStatus;
            Loc.Instance.CultureChanged += RefreshLocalizedStatus;
            // Renders once on attach to catch a culture change that happened while the view was
            // detached.
            RefreshLocalizedStatus();
        };
        DetachedFromVisualTree += (_, _) =>
        {
            _localizedStatusAttached = false;
            Loc.Instance.CultureChanged -= RefreshLocalizedStatus;
        };
        StartCodeRequestAsync = async (serverUrl, email, timeout, ct) =>
        {
            var accountIntent = CurrentAccountIntent;
            // For a start request the prior-owner token is fetched only when adding an email to a
            // guest. Verify requests always try it.
            var priorOwnerBearer = accountIntent == "link_email_to_guest"
                ? await ResolvePriorOwnerBearerAsync(serverUrl, DeviceId)
                : null;
            return await new EmailAuthClient(serverUrl).StartAsync(
                email,
                timeout,
                ct,
                accountIntent,
                priorOwnerBearer);
        };
        VerifyCodeRequestAsync = async (serverUrl, email, code, device, timeout) =>
        {
            var accountIntent = CurrentAccountIntent;
            return await new EmailAuthClient(serverUrl).VerifyAsync(
                email,
                code,
                device,
                timeout,
                default,
                await ResolvePriorOwnerBearerAsync(serverUrl, device.DeviceId),
                KeyProofFactory,
                accountIntent);
        };
        VerifyLinkRequestAsync = async (serverUrl, authId, secret, device, timeout) =>
        {
            var accountIntent = CurrentAccountIntent;
            return await new EmailAuthClient(serverUrl).VerifyByLinkAsync(
                authId,
                secret,
                device,
                timeout,
                default,
                await ResolvePriorOwnerBearerAsync(serverUrl, device.DeviceId),
                KeyProofFactory,
                accountIntent);
        };

        EnterSubmit.Bind(EmailTextBox, SendCodeButton);
        EnterSubmit.Bind(CodeTextBox, VerifyButton);

        // Once the code panel shows, the send button stops being primary and
        // focus moves to the code box.
        CodePanel.PropertyChanged += (_, e) =>
        {
            if (e.Property == IsVisibleProperty)
            {
                // The Send button keeps the primary look only while the code panel is hidden.
                SendCodeButton.Classes.Set("primary", !CodePanel.IsVisible);
                if (CodePanel.IsVisible)
                    CodeTextBox.Focus();
            }
        };

        // While the box holds an unsolicited prefill, Enter must not submit
        // it; only an explicit click starts the confirmation.
        LinkTextBox.AddHandler(KeyDownEvent, (_, e) =>
        {
            // Runs on the tunnel phase, which reaches the box before its bubbling KeyDown
            // handlers, so Enter is marked handled before they see it.
            if (_unsolicitedPrefill && e.Key == Avalonia.Input.Key.Enter)
                e.Handled = true;
        }, RoutingStrategies.Tunnel);

        EnterSubmit.Bind(LinkTextBox, LinkSignInButton);
    }

    // Passes PriorOwnerBearerProvider's token to the auth client; a missing
    // provider or a failing one leaves the request anonymous.
    async Task<string?> ResolvePriorOwnerBearerAsync(string serverUrl, string? deviceId)
    {
        if (PriorOwnerBearerProvider == null)
            return null;
        // Any exception from the provider is swallowed, so a failing provider cannot stop the
        // sign-in.
        try { return await PriorOwnerBearerProvider(serverUrl, deviceId); }
        catch { return null; }
    }

    /// <summary>
    /// Focuses the first usable input. An unsolicited prefill focuses
    /// nothing: a stray keypress must not act on the link.
    /// </summary>
    internal void FocusInitialControl()
    {
        if (_unsolicitedPrefill)
            return;

        // The link box wins when it is showing. The code box gets focus only after a code was
        // requested for a valid address; otherwise the email box does.
        if (LinkTextBox.IsEffectivelyVisible && LinkTextBox.IsEffectivelyEnabled)
        {
            LinkTextBox.Focus();
            return;
        }

        if (_codeStageHasRequestedEmail &&
            EmailAuthValidation.IsValidEmail(EmailTextBox.Text ?? "") &&
            CodeTextBox.IsEffectivelyVisible && CodeTextBox.IsEffectivelyEnabled)
        {
            CodeTextBox.Focus();
            return;
        }

        if (EmailTextBox.IsEffectivelyVisible && EmailTextBox.IsEffectivelyEnabled)
            EmailTextBox.Focus();
    }

    /// <summary>
    /// Clears the flow: inputs, status, in-flight requests and latches.
    /// </summary>
    /// <param name="keepRequestedEmail">
    /// When true, the email a code was last requested for is kept.
    /// </param>
    public void Reset(bool linkFirst = false, bool keepRequestedEmail = false)
    {
        // A reset clears the prefill snapshot so the next deep link is
        // treated as a fresh one.
        _prefillSnapshotLink = null;

        _unsolicitedPrefill = false;
        _unsolicitedPrefillText = null;
        _unsolicitedAuthId = _unsolicitedSecret = null;
        _unsolicitedPreviewInFlight = false;
        HideUnsolicitedConfirm();
        HideEmailTaken();
        _switchToExistingAccountChosen = false;
        _codeStageHasRequestedEmail = false;
        if (!keepRequestedEmail) _requestedEmail = null;
        // Bumping the version makes every request started before this call stale. Each one
        // compares its captured version after every await and then leaves the view untouched.
        _flowVersion++;
        // Cancelling routes the pending send into its cancellation catch, which hands the button
        // and status to this reset.
        _sendCodeRequestCts?.Cancel();
        _sendCodeRequestCts = null;
        _sendCodeInFlight = false;
        _verifyInFlight = false;
        _verifyCompleted = false;
        _resendCooldownCts?.Cancel();
        _resendCooldownCts = null;
        EmailTextBox.Text = "";
        CodeTextBox.Text = "";
        CodePanel.IsVisible = false;

        LinkTextBox.Text = "";
        LinkKindTextBlock.Text = "";
        LinkKindTextBlock.IsVisible = false;

        SetStatus("");
        SeePlansButton.IsVisible = false;

        SendCodeButton.IsEnabled = true;
        SendCodeButton.Content = Loc.T("SignIn_SendCode");
        VerifyButton.IsEnabled = true;
        VerifyButton.Content = Loc.T("SignIn_VerifyAndContinue");
        LinkSignInButton.IsEnabled = true;
        LinkSignInButton.Content = Loc.T("SignIn_SignInWithLinkOrCode");

        ShowFlow(linkFirst);
    }

    /// <summary>
    /// Sets the link field. A pasted code alone switches to the email form
    /// with the code filled in; anything else shows the link-first layout.
    /// </summary>
    public void PrefillLinkOrCode(string raw)
    {
        // A prefilled code has no requested email yet, so FocusInitialControl does not jump to the
        // code box.
        _codeStageHasRequestedEmail = false;
        // The snapshot is taken again once the fields are filled.
        _prefillSnapshotLink = null;
        LinkTextBox.Text = raw;
        // Only a bare code switches forms. An auth link or unknown text stays link-first.
        if (AuthLinkParser.Classify(raw, out _, out _, out var candidateCode) == PastedAuthInputKind.Code)
        {
            // Pure-code prefill. The email is still empty, so show the Code
            // panel and let the user supply it.
            ShowFlow(false);
            CodeTextBox.Text = candidateCode;
            CodePanel.IsVisible = true;
            SetStatus(Loc.T("SignIn_Status_CodeNeedsEmail"));
            EmailTextBox.Focus();
        }
        else
        {
            // Link-first flow for both AuthLink and Unknown classifications.
            ShowFlow(true);
            UpdateLinkKind(raw);
            if (!_unsolicitedPrefill)
                LinkTextBox.Focus();
        }

        // Taken after the fields are filled, so IsUntouchedPrefill compares against exactly what
        // the prefill put there, including a code moved to the code box.
        _prefillSnapshotLink = LinkTextBox.Text ?? "";
        _prefillSnapshotCode = CodeTextBox.Text ?? "";
    }

    // Set when a link lands in the form by prefill; the prefill counts as
    // untouched only while the user has done nothing to the fields.
    string? _prefillSnapshotLink;
    string? _prefillSnapshotCode;

    /// <summary>
    /// False as soon as anything is typed into the email box, even when both prefilled fields are
    /// unchanged.
    /// </summary>
    internal bool IsUntouchedPrefill =>
        _prefillSnapshotLink != null &&
        string.Equals(LinkTextBox.Text ?? "", _prefillSnapshotLink, StringComparison.Ordinal) &&
        string.Equals(CodeTextBox.Text ?? "", _prefillSnapshotCode, StringComparison.Ordinal) &&
        string.IsNullOrWhiteSpace(EmailTextBox.Text);

    // Takes in a link that reached the app without the user asking. An
    // untouched form is reset and prefilled with the link, held for explicit
    // confirmation; anything typed or sent first is preserved. Returns true
    // when the form was reset.
    internal bool ShowUnsolicitedLink(string url)
    {
        // An untouched earlier prefill does not count as user input, so a second unsolicited link
        // replaces the first.
        var wasUntouched = !IsUserInFlowForClose;
        if (wasUntouched)
        {
            // keepRequestedEmail holds on to the address a code was last requested for, so a later
            // account-move question can still name it.
            Reset(linkFirst: true, keepRequestedEmail: true);
            // The user asked for nothing, so the link is unsolicited.
            _unsolicitedPrefill = true;
            PrefillLinkOrCode(url);
            // Reset cleared the text latch; re-arm it with the prefilled text.
            _unsolicitedPrefillText = LinkTextBox.Text;
            // Capture (authId, secret) so a later in-place edit that swaps the
            // secret behind the same authId is detected as a different link.
            // When the link does not parse, the text latch alone applies.
            var unsolicitedKind = AuthLinkParser.Classify(
                (LinkTextBox.Text ?? "").Trim(),
                out var capturedAuthId,
                out var capturedSecret,
                out _);
            // Only a parsed auth link fills the pair. Otherwise BoxHoldsUnsolicitedLink falls back
            // to comparing the trimmed text.
            if (unsolicitedKind == PastedAuthInputKind.AuthLink)
            {
                _unsolicitedAuthId = capturedAuthId;
                _unsolicitedSecret = capturedSecret;
            }
            // With the box unfocused, a stray keypress cannot edit or submit the link.
            if (LinkTextBox.IsFocused)
                TopLevel.GetTopLevel(this)?.FocusManager?.ClearFocus();
        }
        // The status is set even when the form was in use and was left unchanged.
        SetLocalizedStatus("SignIn_Status_LinkFromOutside");
        return wasUntouched;
    }

    /// <summary>
    /// The platform is lowercased, so "Windows" becomes "windows". The folder-id provider is read
    /// again for each request, retries included.
    /// </summary>
    EmailVerifyDeviceInfo DeviceInfo() => new(
        DeviceId,
        DeviceName,
        PlatformName.ToLowerInvariant(),
        PublicKey,
        RebindableEmptyFolderIdsProvider?.Invoke());

    async void SendCodeClicked(object? sender, RoutedEventArgs e)
    {
        // The disabled check also covers the resend countdown, which keeps the button off.
        if (_sendCodeInFlight || !SendCodeButton.IsEnabled) return;
        var email = (EmailTextBox.Text ?? "").Trim();
        if (!EmailAuthValidation.IsValidEmail(email))
        {
            SetStatus(Loc.T("SignIn_Status_InvalidEmail"));
            return;
        }
        var serverUrl = ServerUrl.Trim();
        if (string.IsNullOrWhiteSpace(serverUrl) || !Uri.TryCreate(serverUrl, UriKind.Absolute, out _))
        {
            SetStatus(Loc.T("SignIn_Status_InvalidServer"));
            return;
        }

        _sendCodeInFlight = true;
        var requestFlowVersion = _flowVersion;
        // Disposed when the method returns, after finally has released the field. Reset cancels it
        // through the field.
        using var sendCodeRequestCts = new CancellationTokenSource();
        _sendCodeRequestCts = sendCodeRequestCts;
        SendCodeButton.IsEnabled = false;
        SendCodeButton.Content = Loc.T("SignIn_Status_SendingCode");
        // Cleared when something else takes over the button: the resend countdown after a success,
        // or a Reset after cancellation. While it stays true, the finally block puts the button
        // back to "Send code".
        var buttonOwnedByFlow = true;
        Funnel.Event("email_start_submitted");
        try
        {
            if (BeforeVerifyAsync is { } beforeVerifyAsync)
            {
                await beforeVerifyAsync();
                // A Reset during the hook abandons the send before anything goes to the relay.
                if (requestFlowVersion != _flowVersion)
                    return;
            }

            var (outcome, requiredVerificationId, cooldownSeconds) =
                await StartCodeRequestAsync(serverUrl, email, TimeSpan.FromSeconds(15), sendCodeRequestCts.Token);
            if (requestFlowVersion != _flowVersion)
                return;

            if (outcome == EmailAuthOutcome.Success)
            {
                _codeStageHasRequestedEmail = true;
                _requestedEmail = email;
                // Remember the verification id so a later sign-in link for
                // this request counts as solicited.
                SolicitedAuthLinkTracker.Default.Record(requiredVerificationId);
                CodePanel.IsVisible = true;
                CodeTextBox.Focus();
                SetStatus(Loc.TF(CodeSentStatusKey(AddsEmailToSignedInAccount), email));
                buttonOwnedByFlow = false;
                // Not awaited. The countdown runs on its own and owns the button's enabled state
                // and label until it ends or is cancelled.
                _ = RunResendCooldownAsync(cooldownSeconds);
            }
            else if (outcome == EmailAuthOutcome.TimedOut)
            {
                // The request may still have been delivered, so the code
                // panel stays reachable and the status line says so.
                _codeStageHasRequestedEmail = true;
                _requestedEmail = email;
                CodePanel.IsVisible = true;
                // No countdown starts after a timeout, so the finally block re-enables Send at
                // once and the user may ask again.
                SetStatus(Loc.T("SignIn_Status_RequestTimedOutCodeMayArrive"));
            }
            else
            {
                SetStatus(outcome switch
                {
                    EmailAuthOutcome.ServerBusy => Loc.T("Main_ServerBusyTryAgain"),
                    EmailAuthOutcome.EmailDeliveryFailed => Loc.T("SignIn_Status_EmailDeliveryFailed"),
                    EmailAuthOutcome.ServerUnreachable => Loc.T("SignIn_Status_ServerUnreachable"),
                    EmailAuthOutcome.ServerError => Loc.T("SignIn_Status_ServerError"),
                    EmailAuthOutcome.InvalidResponse => Loc.T("SignIn_Status_InvalidResponse"),
                    _ => Loc.T("SignIn_Status_SendCodeFailed")
                });
            }
        }
        catch (OperationCanceledException) when (sendCodeRequestCts.IsCancellationRequested)
        {
            // Cancelled by a flow reset, which owns the button and status.
            buttonOwnedByFlow = false;
        }
        finally
        {
            // Reset nulls the field and a newer send replaces it. So only the request that still
            // owns the field clears the in-flight flag and restores the button; a superseded one
            // leaves the newer state alone.
            if (ReferenceEquals(_sendCodeRequestCts, sendCodeRequestCts))
            {
                _sendCodeRequestCts = null;
                _sendCodeInFlight = false;
                if (requestFlowVersion == _flowVersion && buttonOwnedByFlow)
                {
                    SendCodeButton.Content = Loc.T("SignIn_SendCode");
                    SendCodeButton.IsEnabled = true;
                }
            }
        }
    }

    // "Resend in Ns" countdown. A new send or a Reset supersedes the timer.
    async Task RunResendCooldownAsync(int seconds)
    {
        // Cancelling the previous countdown leaves the button as it was; the newer countdown
        // rewrites it on its first pass.
        _resendCooldownCts?.Cancel();
        using var cts = new CancellationTokenSource();
        _resendCooldownCts = cts;
        try
        {
            // At least one second even when the relay omits the hint.
            var remaining = Math.Max(1, seconds);
            while (remaining > 0)
            {
                SendCodeButton.IsEnabled = false;
                SendCodeButton.Content = $"{Loc.T("SignIn_SendCode")} ({remaining}s)";
                await Task.Delay(TimeSpan.FromSeconds(1), cts.Token);
                remaining--;
            }
            SendCodeButton.Content = Loc.T("SignIn_SendCode");
            SendCodeButton.IsEnabled = true;
        }
        catch (OperationCanceledException)
        {
            // Superseded by a newer send or a Reset.
        }
        finally
        {
            // Only the countdown that still owns the field clears it, so an older one that
            // finishes late cannot drop a newer token.
            if (ReferenceEquals(_resendCooldownCts, cts))
                _resendCooldownCts = null;
        }
    }

    async void VerifyClicked(object? sender, RoutedEventArgs e)
    {
        if (!TryBeginVerification()) return;
        var requestFlowVersion = _flowVersion;
        bool succeeded = false;
        try
        {
            var email = (EmailTextBox.Text ?? "").Trim();
            var code = (CodeTextBox.Text ?? "").Trim();
            // An empty code returns before any request, and finally then re-enables the buttons.
            if (string.IsNullOrWhiteSpace(code))
            {
                SetStatus(Loc.T("SignIn_Status_EnterCode"));
                return;
            }
            var serverUrl = ServerUrl.Trim();
            VerifyButton.IsEnabled = false;
            if (BeforeVerifyAsync is { } beforeVerifyAsync)
            {
                await beforeVerifyAsync();
                if (requestFlowVersion != _flowVersion)
                    return;
            }
            // Both a No and an abandoned flow stop here; only a No sets a status.
            if (await PassAccountMoveGateAsync(() => Task.FromResult<string?>(email), requestFlowVersion) is not true)
                return;
            SetVerificationActivity("SignIn_Status_Verifying");
            var (outcome, value) = await VerifyWithAccountSwitchAsync(device =>
                    VerifyCodeRequestAsync(serverUrl, email, code, device, TimeSpan.FromSeconds(15)),
                requestFlowVersion);
            // A result from a flow that was reset while verifying is dropped.
            if (requestFlowVersion == _flowVersion)
                succeeded = HandleVerifyResult(outcome, value, "code", CodeRetry(serverUrl, email, code));
        }
        finally { EndVerification(succeeded, requestFlowVersion); }
    }

    void HaveLinkClicked(object? sender, RoutedEventArgs e)
    {
        ShowFlow(true);
    }

    void EmailFallbackClicked(object? sender, RoutedEventArgs e)
    {
        ShowFlow(false);
    }

    void SeePlansClicked(object? sender, RoutedEventArgs e)
    {
        SeePlansRequested?.Invoke(this, EventArgs.Empty);
    }

    // The box changed. Switch the unsolicited-link latch on or off to match
    // what the box now holds: a swap to other input clears the latch, and a
    // swap back to the prefilled link re-arms it.
    void LinkTextChanged(object? sender, TextChangedEventArgs e)
    {
        // Stays inert until an unsolicited link has been prefilled, so ordinary typing never arms
        // the latch.
        if (_unsolicitedPrefillText != null)
        {
            var trimmed = (LinkTextBox.Text ?? "").Trim();
            var holdsUnsolicitedLink = BoxHoldsUnsolicitedLink(trimmed);
            if (holdsUnsolicitedLink && !_unsolicitedPrefill)
                _unsolicitedPrefill = true;
            else if (!holdsUnsolicitedLink && _unsolicitedPrefill)
            {
                _unsolicitedPrefill = false;
                HideUnsolicitedConfirm();
            }
        }
        UpdateLinkKind((LinkTextBox.Text ?? "").Trim());
    }

    void ShowFlow(bool linkFirst)
    {
        EmailPanel.IsVisible = !linkFirst;
        // The link shortcut only shows on the email form, and only when
        // ShowLinkShortcut allows it.
        HaveLinkButton.IsVisible = !linkFirst && ShowLinkShortcut;
        LinkPanel.IsVisible = linkFirst;
        EmailFallbackButton.IsVisible = linkFirst;
        if (linkFirst && !_unsolicitedPrefill)
            LinkTextBox.Focus();
    }

    void UpdateLinkKind(string raw)
    {
        // Names what the pasted text is: a device link, an email code or a
        // folder invite.
        if (string.IsNullOrWhiteSpace(raw))
        {
            LinkKindTextBlock.Text = "";
            LinkKindTextBlock.IsVisible = false;
            return;
        }

        var kind = AuthLinkParser.Classify(raw, out _, out _, out _);
        string label;
        switch (kind)
        {
            case PastedAuthInputKind.AuthLink:
                label = Loc.T("SignIn_InputDeviceLink");
                break;
            case PastedAuthInputKind.Code:
                label = Loc.T("SignIn_InputEmailCode");
                break;
            default:
                label = InviteService.TryParseInviteLink(raw, out _) ? Loc.T("SignIn_InputFolderInvite") : "";
                break;
        }
        LinkKindTextBlock.Text = label;
        LinkKindTextBlock.IsVisible = label.Length > 0;
    }

    async void LinkSignInClicked(object? sender, RoutedEventArgs e)
    {
        await SubmitLinkInputAsync(confirmedUnsolicited: false);
    }

    async void UnsolicitedConfirmYesClicked(object? sender, RoutedEventArgs e)
    {
        // Ignores a click that arrives after the card was hidden.
        if (!_unsolicitedConfirmShown) return;
        // Hidden before submitting, so the card is gone even when the submission returns early.
        HideUnsolicitedConfirm();
        await SubmitLinkInputAsync(confirmedUnsolicited: true);
    }

    void UnsolicitedConfirmCancelClicked(object? sender, RoutedEventArgs e)
    {
        HideUnsolicitedConfirm();
        DiagLog.Step("AUTH", "unsolicited link: user declined the account confirmation");
    }

    // Returns true only when the call site should pause and raise the
    // confirmation: the field still holds the unsolicited prefill AND the
    // input would produce a verify-capable submission (an auth link, or an
    // unknown input that parses as an invite).
    bool NeedsUnsolicitedConfirm(string raw, PastedAuthInputKind kind)
    {
        if (!_unsolicitedPrefill) return false;
        if (_unsolicitedPrefillText == null) return false;
        if (!BoxHoldsUnsolicitedLink(raw)) return false;
        // A pasted code is never gated, because it needs a typed email before anything is sent.
        return kind switch
        {
            PastedAuthInputKind.AuthLink => true,
            PastedAuthInputKind.Unknown => InviteService.TryParseInviteLink(raw, out _),
            _ => false
        };
    }

    bool BoxHoldsUnsolicitedLink(string raw)
    {
        // Prefer the (authId, secret) pair: a swap that keeps the same
        // authId but changes the secret counts as a different link.
        if (_unsolicitedAuthId != null && _unsolicitedSecret != null)
        {
            var kind = AuthLinkParser.Classify(raw, out var authId, out var secret, out _);
            return kind == PastedAuthInputKind.AuthLink
                && string.Equals(authId, _unsolicitedAuthId, StringComparison.Ordinal)
                && string.Equals(secret, _unsolicitedSecret, StringComparison.Ordinal);
        }

        // Fallback when no authId was captured: compare the text.
        return _unsolicitedPrefillText != null &&
               string.Equals(raw, _unsolicitedPrefillText.Trim(), StringComparison.Ordinal);
    }

    async Task ShowUnsolicitedConfirmAsync(PastedAuthInputKind kind, string? authId, string? secret)
    {
        // One lookup at a time, and none once a verification is running or latched.
        if (_unsolicitedPreviewInFlight || _verifyInFlight || _verifyCompleted) return;
        var requestFlowVersion = _flowVersion;
        string? email = null;
        if (kind == PastedAuthInputKind.AuthLink)
        {
            var serverUrl = ServerUrl.Trim();
            if (!string.IsNullOrWhiteSpace(serverUrl) && Uri.TryCreate(serverUrl, UriKind.Absolute, out _))
            {
                _unsolicitedPreviewInFlight = true;
                LinkSignInButton.IsEnabled = false;
                LinkSignInButton.Content = Loc.T("SignIn_Status_CheckingLink");
                // Preview failure never surfaces as an error: the
                // confirmation falls back to its neutral wording.
                AuthLinkPreview preview;
                try
                {
                    if (BeforeVerifyAsync is { } beforeVerifyAsync)
                    {
                        await beforeVerifyAsync();
                        if (requestFlowVersion != _flowVersion)
                        {
                            _unsolicitedPreviewInFlight = false;
                            return;
                        }
                    }
                    preview = await PreviewLinkRequestAsync(
                        serverUrl, authId!, secret!, TimeSpan.FromSeconds(10));
                }
                catch (Exception ex)
                {
                    // A throw becomes Error with no HTTP status. IsExpectedPreviewFailure does not
                    // accept that, so it is also sent as a telemetry notice.
                    preview = new AuthLinkPreview(EmailAuthOutcome.Error, null, null);
                    DiagLog.Warn("AUTH", $"link-preview threw type={ex.GetType().Name}");
                }
                // On a stale flow the button is left alone, because Reset has already restored it
                // and cleared the in-flight flag.
                if (requestFlowVersion != _flowVersion) return;
                _unsolicitedPreviewInFlight = false;
                LinkSignInButton.IsEnabled = true;
                LinkSignInButton.Content = Loc.T("SignIn_SignInWithLinkOrCode");
                if (preview.Outcome == EmailAuthOutcome.Success)
                    email = preview.Email;
                else
                    ReportUnexpectedPreviewFailure(preview);
            }
        }

        // The box may have been edited while the lookup ran. Once the latch is off, no
        // confirmation appears.
        if (!_unsolicitedPrefill) return;
        _unsolicitedConfirmEmail = string.IsNullOrWhiteSpace(email) ? null : email;
        _unsolicitedConfirmShown = true;
        RenderUnsolicitedConfirm();
        UnsolicitedConfirmPanel.IsVisible = true;
        // The submit button is hidden while the card is up, so the only ways on are Yes or Cancel.
        LinkSignInButton.IsVisible = false;
        // Posted at Background priority so the scroll runs after layout has measured the newly
        // visible panel.
        Dispatcher.UIThread.Post(() => UnsolicitedConfirmPanel.BringIntoView(), DispatcherPriority.Background);
        DiagLog.Step("AUTH", _unsolicitedConfirmEmail == null
            ? "unsolicited link: asking for confirmation without an account name"
            : "unsolicited link: asking the user to confirm the named account");
    }

    // A preview failure is expected when the relay answered below 500 and
    // either the outcome is one of the ordinary misses (too many attempts,
    // expired link, unreachable, timed out, busy) or the status is 404, 405
    // or 429. Anything else is reported.
    internal static bool IsExpectedPreviewFailure(AuthLinkPreview preview) =>
        preview.HttpStatus is null or < 500 &&
        (preview.Outcome is EmailAuthOutcome.TooManyAttempts
            or EmailAuthOutcome.LinkExpired
            or EmailAuthOutcome.ServerUnreachable
            or EmailAuthOutcome.TimedOut
            or EmailAuthOutcome.ServerBusy ||
         preview.HttpStatus is 404 or 405 or 429);

    static void ReportUnexpectedPreviewFailure(AuthLinkPreview preview)
    {
        // Every failure is logged, but only unexpected ones also go to telemetry. Example:
        // TimedOut with no status, or any outcome with status 404, is expected. ServerBusy with
        // 503 is reported, because 500 and above never count as expected.
        var expected = IsExpectedPreviewFailure(preview);
        DiagLog.Warn("AUTH", $"link-preview failed outcome={preview.Outcome} status={preview.HttpStatus?.ToString() ?? "none"}");
        if (expected)
            return;
        Telemetry.CaptureNotice(
            $"Auth link preview failed unexpectedly (outcome={preview.Outcome}, status={preview.HttpStatus?.ToString() ?? "none"}); the unsolicited-link confirmation fell back to the neutral wording.",
            "auth-link-preview",
            "auth-link-preview-failed", preview.Outcome.ToString());
    }

    void RenderUnsolicitedConfirm()
    {
        UnsolicitedConfirmTextBlock.Text = _unsolicitedConfirmEmail == null
            ? Loc.T("SignIn_UnsolicitedConfirm_Neutral")
            : Loc.Instance.Format("SignIn_UnsolicitedConfirm_Account", _unsolicitedConfirmEmail);
    }

    void HideUnsolicitedConfirm()
    {
        _unsolicitedConfirmShown = false;
        _unsolicitedConfirmEmail = null;
        UnsolicitedConfirmPanel.IsVisible = false;
        UnsolicitedConfirmTextBlock.Text = "";
        LinkSignInButton.IsVisible = true;
    }

    // The verify path for a pasted sign-in link or a pasted code.
    // confirmedUnsolicited is true on the explicit click of the Yes button in
    // the unsolicited-prefill confirmation; otherwise an unsolicited
    // prefilled link raises the confirmation instead of verifying.
    async Task SubmitLinkInputAsync(bool confirmedUnsolicited)
    {
        var raw = (LinkTextBox.Text ?? "").Trim();
        var kind = AuthLinkParser.Classify(raw, out var authId, out var secret, out var candidateCode);

        // Gate the unsolicited confirmation before any other submission work.
        if (!confirmedUnsolicited && NeedsUnsolicitedConfirm(raw, kind))
        {
            await ShowUnsolicitedConfirmAsync(kind, authId, secret);
            return;
        }
        if (confirmedUnsolicited)
        {
            // The box no longer holds the confirmed link, so nothing is submitted and no status is
            // shown.
            if (!NeedsUnsolicitedConfirm(raw, kind))
                return; // Box changed out from under us. Drop silently.
            DiagLog.Step("AUTH", "unsolicited link: user confirmed the account, signing in");
        }

        // Invites and unrecognised text never take the verification latch.
        if (kind == PastedAuthInputKind.Unknown)
        {
            // An invite link is handed to the host; anything else is not a
            // sign-in link.
            if (InviteService.TryParseInviteLink(raw, out _))
            {
                SetStatus(Loc.T("SignIn_Status_LinkingDevice"));
                InviteLinkPasted?.Invoke(this, raw);
                return;
            }
            SetStatus(Loc.T("SignIn_Status_NotASignInLink"));
            return;
        }

        if (!TryBeginVerification()) return;
        var requestFlowVersion = _flowVersion;
        bool succeeded = false;
        try
        {
            if (BeforeVerifyAsync is { } beforeVerifyAsync)
            {
                await beforeVerifyAsync();
                if (requestFlowVersion != _flowVersion)
                    return;
            }

            if (kind == PastedAuthInputKind.AuthLink)
            {
                // "paste" tags the funnel and analytics method for a pasted link.
                succeeded = await CompleteWithLinkCoreAsync(authId!, secret!, "paste", requestFlowVersion)
                                is true;
                return;
            }

            // kind is Code. Without a valid email the code is moved to the
            // Code panel so the user can supply the email first.
            var email = (EmailTextBox.Text ?? "").Trim();
            // An invalid or empty email moves the code to the code box instead of sending it.
            if (!EmailAuthValidation.IsValidEmail(email))
            {
                ShowFlow(false);
                CodeTextBox.Text = candidateCode;
                CodePanel.IsVisible = true;
                SetStatus(Loc.T("SignIn_Status_EnterEmailThenCode"));
                return;
            }

            var serverUrl = ServerUrl.Trim();
            if (string.IsNullOrWhiteSpace(serverUrl) || !Uri.TryCreate(serverUrl, UriKind.Absolute, out _))
            {
                SetStatus(Loc.T("SignIn_Status_InvalidServer"));
                return;
            }

            if (await PassAccountMoveGateAsync(() => Task.FromResult<string?>(email), requestFlowVersion) is not true)
                return;
            SetVerificationActivity("SignIn_Status_Verifying");
            var (outcome, value) = await VerifyWithAccountSwitchAsync(device =>
                    VerifyCodeRequestAsync(serverUrl, email, candidateCode!, device, TimeSpan.FromSeconds(15)),
                requestFlowVersion);
            if (requestFlowVersion == _flowVersion)
                succeeded = HandleVerifyResult(outcome, value, "paste_code",
                    CodeRetry(serverUrl, email, candidateCode!));
        }
        finally { EndVerification(succeeded, requestFlowVersion); }
    }

    /// <summary>
    /// Signs in with a link's authId and secret; no email field, no typed
    /// code. Returns null when the flow was abandoned or the gate left it
    /// undecided.
    /// </summary>
    public async Task<bool?> CompleteWithLinkAsync(string authId, string secret, string method = "link")
    {
        if (!TryBeginVerification()) return null;
        var requestFlowVersion = _flowVersion;
        bool succeeded = false;
        try
        {
            if (BeforeVerifyAsync is { } beforeVerifyAsync)
            {
                await beforeVerifyAsync();
                if (requestFlowVersion != _flowVersion)
                    return null;
            }
            var settled = await CompleteWithLinkCoreAsync(authId, secret, method, requestFlowVersion);
            // An abandoned or undecided gate counts as not succeeded, so EndVerification
            // re-enables the buttons.
            succeeded = settled ?? false;
            return settled;
        }
        finally { EndVerification(succeeded, requestFlowVersion); }
    }

    async Task<bool?> CompleteWithLinkCoreAsync(string authId, string secret, string method,
        int requestFlowVersion)
    {
        var serverUrl = ServerUrl.Trim();
        if (string.IsNullOrWhiteSpace(serverUrl) || !Uri.TryCreate(serverUrl, UriKind.Absolute, out _))
        {
            SetStatus(Loc.T("SignIn_Status_InvalidServer"));
            return false;
        }

        // The preview runs only if the confirmation asks for the target email. It also changes the
        // status line to "checking link".
        var gateAllowed = await PassAccountMoveGateAsync(() => PreviewLinkEmailAsync(serverUrl, authId, secret), requestFlowVersion);
        // Passes false (declined) or null (abandoned) through to the caller unchanged.
        if (gateAllowed is not true)
            return gateAllowed;

        SetVerificationActivity("SignIn_Status_SigningInWithLink");
        var (outcome, value) = await VerifyWithAccountSwitchAsync(device =>
                VerifyLinkRequestAsync(serverUrl, authId, secret, device, TimeSpan.FromSeconds(15)),
            requestFlowVersion);
        // A flow reset while the request ran leaves the view as it is.
        if (requestFlowVersion != _flowVersion) return null;
        return HandleVerifyResult(outcome, value, method,
            new EmailTakenRetry(
                method,
                () => PreviewLinkEmailAsync(serverUrl, authId, secret),
                device => VerifyLinkRequestAsync(serverUrl, authId, secret, device, TimeSpan.FromSeconds(15))));
    }

    // Retry for the "email is taken" choice after a code verification.
    EmailTakenRetry? CodeRetry(string serverUrl, string email, string code) => new(
        "code",
        () => Task.FromResult<string?>(email),
        device => VerifyCodeRequestAsync(serverUrl, email, code, device, TimeSpan.FromSeconds(15)));

    void ShowEmailTaken(EmailTakenRetry? retry)
    {
        _emailTakenRetry = retry;
        // The switch button needs a retry to run; without one only "use another" is offered.
        EmailTakenSwitchButton.IsVisible = retry != null;
        EmailTakenPanel.IsVisible = true;
        Dispatcher.UIThread.Post(EmailTakenPanel.BringIntoView, DispatcherPriority.Background);
    }

    void HideEmailTaken()
    {
        _emailTakenRetry = null;
        EmailTakenPanel.IsVisible = false;
    }

    void EmailTakenUseAnotherClicked(object? sender, RoutedEventArgs e)
    {
        // Ignored while a verification runs, so the form is not cleared under it.
        if (_verifyInFlight) return;
        HideEmailTaken();
        _requestedEmail = null;
        _codeStageHasRequestedEmail = false;
        CodeTextBox.Text = "";
        CodePanel.IsVisible = false;
        LinkTextBox.Text = "";
        ShowFlow(linkFirst: false);
        EmailTextBox.SelectAll();
        EmailTextBox.Focus();
        SetLocalizedStatus("SignIn_EmailTaken_EnterAnother");
        Funnel.Event("email_add_existing_account_choice", "choice=use_another");
    }

    async void EmailTakenSwitchClicked(object? sender, RoutedEventArgs e)
    {
        await SwitchToExistingAccountAsync();
    }

    internal async Task<bool?> SwitchToExistingAccountAsync()
    {
        var retry = _emailTakenRetry;
        // Without a retry from the last EmailAlreadyRegistered answer there is nothing to switch
        // to.
        if (retry is null || !TryBeginVerification()) return null;
        var requestFlowVersion = _flowVersion;
        var succeeded = false;
        try
        {
            if (BeforeVerifyAsync is { } beforeVerifyAsync)
            {
                await beforeVerifyAsync();
                if (requestFlowVersion != _flowVersion)
                    return null;
            }
            HideEmailTaken();
            Funnel.Event("email_add_existing_account_choice", "choice=switch");
            // The gate names the address being added, and a No brings the
            // "email is taken" choice back.
            var switchAllowed = await PassAccountMoveGateAsync(
                retry.TargetEmail, requestFlowVersion, askForEmailBeingAdded: true);
            if (switchAllowed is not true)
            {
                // A No brings the choice back. Null means the flow was reset, so the panel stays
                // hidden.
                if (switchAllowed is false)
                    ShowEmailTaken(retry);
                return switchAllowed;
            }
            // Set just before verifying, because the verify delegates read CurrentAccountIntent
            // when they run. "sign_in" then takes priority over "link_email_to_guest".
            _switchToExistingAccountChosen = true;
            SetVerificationActivity("SignIn_Status_Verifying");
            var (outcome, value) = await VerifyWithAccountSwitchAsync(retry.Verify, requestFlowVersion);
            if (requestFlowVersion != _flowVersion)
                return null;
            // No retry is passed, so an EmailAlreadyRegistered answer here shows the choice with
            // only "use another" visible. The method becomes, for example, "code_switch".
            succeeded = HandleVerifyResult(outcome, value, retry.Method + "_switch");
            return succeeded;
        }
        finally
        {
            // Cleared in finally so CurrentAccountIntent returns to its usual value even after a
            // throw or an abandoned flow.
            _switchToExistingAccountChosen = false;
            EndVerification(succeeded, requestFlowVersion);
        }
    }

    // Asks ConfirmAccountMoveAsync whether the sign-in may move this install
    // to the target account. True when no confirmation is set; null when the
    // flow was reset while waiting for the answer.
    async Task<bool?> PassAccountMoveGateAsync(
        Func<Task<string?>> targetEmail, int requestFlowVersion, bool askForEmailBeingAdded = false)
    {
        // targetEmail is passed without being called. With no confirmation set, a link sign-in
        // skips the preview lookup entirely.
        if (ConfirmAccountMoveAsync is null) return true;
        var allowed = await ConfirmAccountMoveAsync(new AccountMoveQuestion(
            targetEmail,
            AddsEmailToSignedInAccount && !askForEmailBeingAdded ? _requestedEmail : null));
        if (requestFlowVersion != _flowVersion)
            return default;
        if (!allowed)
            SetStatus(Loc.T("Main_JoinDeviceOwnedStayed"));
        return allowed;
    }

    // Names a link sign-in's own account for the confirmation gate, fetched
    // before verification.
    async Task<string?> PreviewLinkEmailAsync(string serverUrl, string authId, string secret)
    {
        SetVerificationActivity("SignIn_Status_CheckingLink");
        // A throw leaves the account unknown; the verify below still runs.
        AuthLinkPreview preview;
        try
        {
            preview = await PreviewLinkRequestAsync(
                serverUrl, authId, secret, TimeSpan.FromSeconds(10));
        }
        catch (Exception ex)
        {
            preview = new AuthLinkPreview(EmailAuthOutcome.Error, null, null);
            DiagLog.Warn("AUTH", $"link-preview threw type={ex.GetType().Name}");
        }
        if (preview.Outcome == EmailAuthOutcome.Success)
            return preview.Email;
        // A failure still returns null, so verification goes ahead and the gate shows no account
        // name.
        ReportUnexpectedPreviewFailure(preview);
        return null;
    }

    internal async Task<(EmailAuthOutcome Outcome, EmailVerifyOutcome? Value)> VerifyWithAccountSwitchAsync(
        Func<EmailVerifyDeviceInfo, Task<(EmailAuthOutcome Outcome, EmailVerifyOutcome? Value)>> verify,
        int requestFlowVersion)
    {
        // Runs again here even when the caller already ran it, so it precedes each verify request.
        if (BeforeVerifyAsync is { } beforeVerifyAsync)
        {
            await beforeVerifyAsync();
            if (requestFlowVersion != _flowVersion)
                return (EmailAuthOutcome.ServerUnreachable, null);
        }

        var first = await verify(DeviceInfo());
        // Retries run only for an ExistingDevice refusal in a flow that is still current. Every
        // other first answer is returned untouched.
        if (first.Outcome != EmailAuthOutcome.ExistingDevice || requestFlowVersion != _flowVersion)
            return first;

        var fresh = AccountSwitchDeviceIdProvider?.Invoke();
        // With no fresh id, or one equal to the primary id, no retry runs at all, not even the
        // prior ids, and the original refusal stands.
        if (string.IsNullOrWhiteSpace(fresh) || string.Equals(fresh, DeviceId, StringComparison.Ordinal))
            return first;

        // Earlier device ids run before the fresh one. A DeviceLimit, PlanDeviceLimit, BadRequest,
        // InvalidResponse or another ExistingDevice moves on to the next candidate. Any other
        // outcome, success or not, ends the loop and is returned as it is.
        foreach (var prior in PriorDeviceIdHistory.RetryCandidates(AccountSwitchPriorDeviceIdsProvider?.Invoke(), DeviceId))
        {
            // A Reset can land while an earlier retry is in flight; no
            // further retries run for a stale flow.
            if (requestFlowVersion != _flowVersion)
                return first;
            DiagLog.Step("AUTH", "email-verify refused this device as owned by another account; retrying under a device id this profile held before");
            // Only the device id changes. Name, platform, key and folder ids come from a new
            // DeviceInfo built the same way.
            var retried = await verify(DeviceInfo() with { DeviceId = prior });
            switch (retried.Outcome)
            {
                case EmailAuthOutcome.DeviceLimit:
                case EmailAuthOutcome.PlanDeviceLimit:
                case EmailAuthOutcome.BadRequest:
                case EmailAuthOutcome.InvalidResponse:
                case EmailAuthOutcome.ExistingDevice:
                    break;
                default:
                    Telemetry.CaptureNotice(
                        $"Signed-out device was refused by another account's sign-in (device owned elsewhere); retried under a device id this profile held before: {(retried.Outcome == EmailAuthOutcome.Success ? "signed in" : retried.Outcome.ToString())}.",
                        "auth",
                        retried.Outcome == EmailAuthOutcome.Success ? "signin-account-switch-prior-device" : "signin-account-switch-prior-device-failed");
                    // A retry that completes after a Reset must not change
                    // the device id.
                    if (retried.Outcome == EmailAuthOutcome.Success && requestFlowVersion == _flowVersion)
                        DeviceId = prior;
                    return retried;
            }
        }

        if (requestFlowVersion != _flowVersion)
            return first;
        DiagLog.Step("AUTH", "email-verify refused this device as owned by another account; retrying under a new device id");
        // The fresh id is tried once, after every prior id was refused, and its result is returned
        // whatever it is.
        var re = await verify(DeviceInfo() with { DeviceId = fresh });
        Telemetry.CaptureNotice(
            $"Signed-out device was refused by another account's sign-in (device owned elsewhere); retried under a new device id: {(re.Outcome == EmailAuthOutcome.Success ? "signed in" : "still refused")}.",
            "auth",
            re.Outcome == EmailAuthOutcome.Success ? "signin-account-switch-new-device" : "signin-account-switch-new-device-failed");
        // Adopting the accepted id makes later requests from this view use it as the primary id.
        if (re.Outcome == EmailAuthOutcome.Success && requestFlowVersion == _flowVersion)
            DeviceId = fresh;
        return re;
    }

    bool TryBeginVerification()
    {
        // _verifyInFlight keeps the code, link and switch paths from verifying at the same time.
        // _verifyCompleted keeps a second submission out after a success until Reset or
        // ReleaseVerificationLatch clears it.
        if (_verifyInFlight || _verifyCompleted) return false;
        _verifyInFlight = true;
        VerifyButton.IsEnabled = false;
        LinkSignInButton.IsEnabled = false;
        SeePlansButton.IsVisible = false;
        return true;
    }

    // A success keeps the buttons disabled; a Reset or
    // ReleaseVerificationLatch is the release.
    void EndVerification(bool succeeded, int requestFlowVersion)
    {
        // A stale call does nothing, because Reset has already cleared both latches and restored
        // the buttons.
        if (requestFlowVersion != _flowVersion) return;
        _verifyInFlight = false;
        // A success leaves the latch set, so IsAwaitingSignInFinish stays true while the host
        // finishes the sign-in.
        _verifyCompleted = succeeded;
        VerifyButton.IsEnabled = !succeeded;
        LinkSignInButton.IsEnabled = !succeeded;
        if (!succeeded)
            RestoreVerificationButtonContent();
    }

    internal bool IsAwaitingSignInFinish => _verifyCompleted;

    // Gives the form a clean button set for an in-place retry after a
    // verification latched.
    public void ReleaseVerificationLatch()
    {
        _verifyInFlight = false;
        _verifyCompleted = false;
        VerifyButton.IsEnabled = true;
        LinkSignInButton.IsEnabled = true;
        RestoreVerificationButtonContent();
        SetStatus("");
    }

    /// <summary>
    /// Same as ReleaseVerificationLatch.
    /// </summary>
    public void ReleaseSuccessLatchForRetry() => ReleaseVerificationLatch();

    // Returns true only on success so the call site can keep the verify
    // buttons disabled. EmailAlreadyRegistered is not a sign-in: it returns
    // false and offers the "email is taken" choice.
    bool HandleVerifyResult(EmailAuthOutcome outcome, EmailVerifyOutcome? value, string method,
        EmailTakenRetry? retry = null)
    {
        // Shown only for PlanDeviceLimit and hidden after any other outcome, success included.
        SeePlansButton.IsVisible = outcome == EmailAuthOutcome.PlanDeviceLimit;
        if (outcome == EmailAuthOutcome.EmailAlreadyRegistered)
        {
            DiagLog.Step("AUTH", $"add-email refused by the relay: the address has its own account method={method}");
            Funnel.Event("email_verify_failed", $"reason=email_already_registered method={method}");
            Telemetry.CaptureNotice("Add email was refused because the address already has its own account; the device stayed on its current account.", "auth", "launcher-add-email-address-has-account");
            SetLocalizedStatus("SignIn_Error_EmailAlreadyRegistered");
            ShowEmailTaken(retry);
            return false;
        }
        // A Success without a value falls through and is reported as "unknown" with the generic
        // verification-failed message.
        if (outcome == EmailAuthOutcome.Success && value != null)
        {
            DiagLog.Ok("AUTH", $"email-verify ok user={value.UserId} method={method}");
            Funnel.Event("email_verified", $"method={method}");
            ProductAnalytics.Capture("feature_used", new Dictionary<string, object?>
            {
                ["feature"] = "email_sign_in",
                ["action"] = "verified",
                ["method"] = method,
            });
            // The status is set before SignedIn fires, so handlers that replace it win.
            SetVerificationActivity("SignIn_Status_CompletingSignIn");
            // The buttons stay disabled after this until the host releases the latch or resets the
            // form.
            SignedIn?.Invoke(this, value);
            return true;
        }
        var funnelReason = outcome switch
        {
            EmailAuthOutcome.InvalidCode => "invalid_code",
            EmailAuthOutcome.CodeExpired => "expired",
            EmailAuthOutcome.TooManyAttempts => "too_many_attempts",
            EmailAuthOutcome.DeviceLimit => "device_limit",
            EmailAuthOutcome.PlanDeviceLimit => "plan_device_limit",
            EmailAuthOutcome.LinkExpired => "link_expired",
            EmailAuthOutcome.ServerBusy => "server_busy",
            EmailAuthOutcome.EmailDeliveryFailed => "email_delivery_failed",
            EmailAuthOutcome.GuestWorkspaceAttachFailed => "guest_workspace_attach_failed",
            EmailAuthOutcome.ExistingDevice => "existing_device",
            EmailAuthOutcome.ServerUnreachable => "transport",
            EmailAuthOutcome.ServerError => "server_error",
            EmailAuthOutcome.InvalidResponse => "invalid_response",
            EmailAuthOutcome.TimedOut => "timed_out",
            _ => "unknown"
        };
        Funnel.Event("email_verify_failed", $"reason={funnelReason} method={method}");
        var message = outcome switch
        {
            EmailAuthOutcome.InvalidCode => Loc.T("SignIn_Error_InvalidCode"),
            EmailAuthOutcome.CodeExpired => Loc.T("SignIn_Error_CodeExpired"),
            EmailAuthOutcome.TooManyAttempts => Loc.T("SignIn_Error_TooManyAttempts"),
            EmailAuthOutcome.DeviceLimit => Loc.T("SignIn_Error_DeviceLimit"),
            EmailAuthOutcome.PlanDeviceLimit => Loc.T("SignIn_Error_PlanDeviceLimit"),
            EmailAuthOutcome.LinkExpired => Loc.T("SignIn_Error_LinkExpired"),
            EmailAuthOutcome.ServerBusy => Loc.T("Main_ServerBusyTryAgain"),
            EmailAuthOutcome.EmailDeliveryFailed => Loc.T("SignIn_Status_EmailDeliveryFailed"),
            EmailAuthOutcome.GuestWorkspaceAttachFailed => Loc.T("SignIn_Error_GuestWorkspaceAttach"),
            EmailAuthOutcome.ExistingDevice => Loc.T("Main_JoinDeviceOwnedElsewhere"),
            EmailAuthOutcome.ServerUnreachable => Loc.T("SignIn_Status_ServerUnreachable"),
            EmailAuthOutcome.ServerError => Loc.T("SignIn_Status_ServerError"),
            EmailAuthOutcome.InvalidResponse => Loc.T("SignIn_Status_InvalidResponse"),
            EmailAuthOutcome.TimedOut => Loc.T("SignIn_Status_RequestTimedOut"),
            _ => Loc.T("SignIn_Error_VerificationFailed")
        };
        SetStatus(message);
        return false;
    }

    void SetVerificationActivity(string statusKey)
    {
        // The status line and both submit buttons state what is happening.
        var label = Loc.T(statusKey);
        SetStatus(label);
        VerifyButton.Content = label;
        LinkSignInButton.Content = label;
    }

    void RestoreVerificationButtonContent()
    {
        VerifyButton.Content = Loc.T("SignIn_VerifyAndContinue");
        LinkSignInButton.Content = Loc.T("SignIn_SignInWithLinkOrCode");
    }

    /// <summary>
    /// True while a sign-in verify request is in flight.
    /// </summary>
    internal bool IsVerifyInFlight => _verifyInFlight;

    // True when the user has something on the form or in flight.
    internal bool IsUserInFlow =>
        _sendCodeInFlight || _verifyInFlight || _verifyCompleted
        || CodePanel.IsVisible
        || !string.IsNullOrWhiteSpace(EmailTextBox.Text)
        || !string.IsNullOrWhiteSpace(LinkTextBox.Text);

    // Like IsUserInFlow, but an untouched prefill does not count as user
    // input.
    internal bool IsUserInFlowForClose =>
        _sendCodeInFlight || _verifyInFlight || _verifyCompleted
        || (!IsUntouchedPrefill
            && (CodePanel.IsVisible
            || !string.IsNullOrWhiteSpace(EmailTextBox.Text)
            || !string.IsNullOrWhiteSpace(LinkTextBox.Text)));

    internal void ClearLocalizedStatus(string resource)
    {
        // Clears only while that key is still the one shown; a newer status stays.
        if (string.Equals(_statusResource, resource, StringComparison.Ordinal))
            SetStatus("");
    }

    internal void SetLocalizedStatus(string resource, bool visible = true)
    {
        SetStatus(Loc.T(resource), visible);
        // Stored after SetStatus, which clears the resource, so a later culture change re-renders
        // this key.
        _statusResource = resource;
        _localizedStatusVisible = visible;
    }

    void RefreshLocalizedStatus()
    {
        if (!_localizedStatusAttached) return;
        // CultureChanged may fire off the UI thread, so the refresh is reposted there before it
        // touches controls.
        if (!Dispatcher.UIThread.CheckAccess())
        {
            Dispatcher.UIThread.Post(RefreshLocalizedStatus);
            return;
        }
        // Re-render the confirmation card and the localized status in the
        // current culture.
        if (_unsolicitedConfirmShown)
            RenderUnsolicitedConfirm();
        // A plain SetStatus cleared the resource, so its text is left as it is.
        if (_statusResource == null) return;
        StatusTextBlock.Text = Loc.T(_statusResource);
        StatusTextBlock.IsVisible = _localizedStatusVisible && !string.IsNullOrEmpty(StatusTextBlock.Text);
    }

    /// <param name="isError">Shows the text in the theme's danger color.</param>
    /// <param name="busy">Work the status describes may still be finishing (a sign-out's cleanup); the view stays
    /// usable, since a new sign-in waits for that work itself.</param>
    internal void SetStatus(string text, bool visible = true, bool isError = false, bool busy = false)
    {
        // Plain text drops the resource, so a culture change cannot replace it with an earlier
        // localized message.
        _statusResource = null;
        StatusTextBlock.Text = text;
        StatusTextBlock.IsVisible = visible && !string.IsNullOrEmpty(text);
        if (isError && this.TryFindResource("DangerTextBrush", ActualThemeVariant, out var danger) && danger is Avalonia.Media.IBrush brush)
            StatusTextBlock.Foreground = brush;
        else
            StatusTextBlock.ClearValue(TextBlock.ForegroundProperty);
    }
}
