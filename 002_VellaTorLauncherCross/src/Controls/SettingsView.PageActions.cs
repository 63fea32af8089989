/*
 * Drives the settings page's actions: resetting the identity and plan card, rendering the
 * remote-browse status readout, the save and revert workflow, token masking, and the buttons that
 * raise events for the host. Each page input is compared against the committed values held in the
 * _loaded* fields, and HasUnsavedPageChanges, _saveRequired and _pageSaveInFlight together decide
 * whether UpdateSaveBar shows the save bar. Save raises SettingsSaved and marks the save in
 * flight; the bar stays up until MarkReceivedFolderSaved, RestoreCommittedNetworkValues or Revert
 * clears that flag. The token field uses _tokenMaskActive, _tokenEdited and _suppressTokenChange
 * so a masked placeholder is never mistaken for a typed token.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using VellaTor.Core.Localization;
using VellaTor.Core.RemoteAccess;
using VellaTor.Launcher.Cross.Diagnostics;
using VellaTor.Launcher.Cross.Helpers;
using VellaTor.Launcher.Cross.Services;

namespace VellaTor.Launcher.Cross.Controls;

public partial class SettingsView
{
    // Reset the identity section when the signed-in account changes, so it does
    // not keep showing the previous account's name or plan.
    public void ResetIdentityForAccountSwitch()
    {
        // Setting _profileNameResolving makes IsProfileNameResolving true, so callers can tell a
        // name still loading from an empty one.
        _loadedProfileName = string.Empty;
        DisplayNameTextBox.Text = string.Empty;
        _profileNameResolving = true;
        _planCardPlaceholderKey = "Settings_PlanResolving";
        ApplyCodeDrivenButtonText();
        // The save button and plan usage controls stay off until a name or a RenderPlan call
        // brings them back.
        DisplayNameSaveButton.IsEnabled = false;
        PlanCardUsageText.Text = string.Empty;
        PlanCardUsageText.IsVisible = false;
        PlanCardSeePlansButton.IsVisible = false;
    }

    // No account: the identity section stops resolving and shows signed-out copy.
    public void ShowSignedOutIdentity()
    {
        // Reuses the full reset, then overrides the resolving flag and placeholder key.
        // ApplyCodeDrivenButtonText runs again because the call inside the reset saw the resolving
        // key.
        ResetIdentityForAccountSwitch();
        _profileNameResolving = false;
        _planCardPlaceholderKey = "Settings_PlanSignedOut";
        ApplyCodeDrivenButtonText();
    }

    // The name shown/typed in the identity section.
    public string CurrentProfileName => (DisplayNameTextBox.Text ?? string.Empty).Trim();

    // True while the profile name is still resolving — the name is unknown, not unset.
    public bool IsProfileNameResolving => _profileNameResolving;

    // The device name shown and typed in the device section.
    public string CurrentDeviceName => (DeviceNameTextBox.Text ?? string.Empty).Trim();

    public void UpdateRemoteBrowseStatus(RemoteBrowseListenerStatus status)
    {
        // The status may be reported off the UI thread, so storing it and re-rendering are posted
        // to the UI thread, where the controls are touched.
        Avalonia.Threading.Dispatcher.UIThread.Post(() =>
        {
            _remoteBrowseStatus = status;
            RenderBrowseRootStatus();
        });
    }

    private void SyncBrowseStatusTimer()
    {
        // The status timer runs only while this view is on screen.
        if (IsVisible && VisualRoot != null)
        {
            // Rendering before the timer starts shows a current readout at once instead of after
            // the first tick.
            RenderBrowseRootStatus();
            _browseStatusTimer.Start();
        }
        else
        {
            _browseStatusTimer.Stop();
        }
    }

    internal void RefreshBrowseStatusReadout()
    {
        RenderBrowseRootStatus();
    }

    private void RenderBrowseRootStatus()
    {
        // Format receives both the committed roots and the live text box text, plus the current
        // time and OS flags. The final argument only calls SharedFoldersServedNow when committed
        // shared-folder browsing is on and the delegate is set; otherwise it passes false.
        BrowseRootStatusText.Text = RemoteBrowseSettingsPresentation.Format(
            _loadedRemoteAccessEnabled,
            _loadedBrowseRoots,
            BrowseRootsTextBox.Text ?? "",
            _remoteBrowseStatus,
            DateTimeOffset.UtcNow,
            OperatingSystem.IsMacOS(),
            OperatingSystem.IsWindows(),
            _loadedAllowSharedFolderBrowse && SharedFoldersServedNow is { } served ? served() : false);
        // Dimming follows the committed remote-access setting, not the checkbox, so an unsaved
        // toggle does not change it.
        var off = !_loadedRemoteAccessEnabled;
        BrowseRootStatusBorder.Classes.Set("browseStatusOff", off);
        BrowseRootsTextBox.Opacity = off ? 0.55 : 1.0;
        AddBrowseRootButton.Opacity = off ? 0.55 : 1.0;
        // A rejected selection in this session only; cleared by the next add.
        if (_browseRootSelectionRejected)
        {
            // Appended after Format on every render while the flag is set. AddBrowseRootClicked
            // resets the flag on each non-empty selection.
            BrowseRootStatusText.Text += Environment.NewLine + Loc.T("Settings_Browse_SelectionUnrepresentable");
        }
    }

    private void SaveClicked(object? sender, RoutedEventArgs e)
    {
        // No page save while an immediate setting is still being committed.
        if (!PendingImmediateSettingChange.IsCompleted) return;
        // The in-flight flag keeps the save bar visible after submit, even with no differences,
        // until a later call clears it.
        _pageSaveInFlight = true;
        _submittedReceivedFolder = (ReceivedFolderTextBox.Text ?? "").Trim();
        UpdateSaveBar();
        // The device name, error reporting and start-at-login values sent here are the committed
        // ones, not the page inputs. The token goes through CurrentToken, so the mask text is
        // never submitted.
        SettingsSaved?.Invoke(
            this,
            new SettingsSavedEventArgs(
                (ServerUrlTextBox.Text ?? "").Trim(),
                CurrentToken,
                (PollSecondsTextBox.Text ?? "").Trim(),
                (ExcludePatternsTextBox.Text ?? "").Trim(),
                _loadedDeviceName,
                (BrowseRootsTextBox.Text ?? "").Trim(),
                (ReceivedFolderTextBox.Text ?? "").Trim(),
                RemoteAccessCheckBox.IsChecked == true,
                _loadedErrorReportingEnabled,
                _loadedStartAtLoginEnabled));
    }

    private void RevertClicked(object? sender, RoutedEventArgs e)
    {
        // No revert while an immediate setting is still being committed.
        if (!PendingImmediateSettingChange.IsCompleted) return;
        ServerUrlTextBox.Text = _loadedServerUrl;
        _tokenEdited = false;
        SetTokenVisual(_loadedToken);
        PollSecondsTextBox.Text = _loadedPollSeconds;
        ExcludePatternsTextBox.Text = _loadedExcludePatterns;
        DeviceNameTextBox.Text = _loadedDeviceName;
        BrowseRootsTextBox.Text = _loadedBrowseRoots;
        ReceivedFolderTextBox.Text = _loadedReceivedFolder;
        UpdateReceivedFolderWarning();
        // The suppress flag brackets the programmatic checkbox writes, so handlers that check it
        // can ignore these restores.
        _suppressRemoteAccessToggle = true;
        RemoteAccessCheckBox.IsChecked = _loadedRemoteAccessEnabled;
        SharedFolderBrowseCheckBox.IsChecked = _loadedAllowSharedFolderBrowse;
        _suppressRemoteAccessToggle = false;
        SetImmediateSettingChecks();
        RenderBrowseRootStatus();
        // Clearing both flags before UpdateSaveBar lets the bar hide, since every input now
        // matches its committed value. Reverted fires last, once the view is consistent.
        _pageSaveInFlight = false;
        _saveRequired = false;
        UpdateSaveBar();
        Reverted?.Invoke(this, EventArgs.Empty);
    }

    // Replace the remembered committed received folder, so a later Revert
    // does not restore the old folder.
    public void MarkReceivedFolderSaved(string? path)
    {
        // The committed value is trimmed before it is stored and shown, so the new text matches it
        // and does not count as a change.
        _loadedReceivedFolder = (path ?? "").Trim();
        ReceivedFolderTextBox.Text = _loadedReceivedFolder;
        UpdateReceivedFolderWarning();
        _pageSaveInFlight = false;
        UpdateSaveBar();
    }

    // The exclusion patterns last committed.
    public string CommittedExcludePatterns => _loadedExcludePatterns;

    // The received-folder path last committed.
    public string CommittedReceivedFolder => _loadedReceivedFolder;

    // Reset the network inputs to the committed config and clear the save bar.
    public void RestoreCommittedNetworkValues()
    {
        // Only the server URL and poll interval are reset. Other edited inputs keep their text, so
        // the save bar can stay visible if they still differ.
        ServerUrlTextBox.Text = _loadedServerUrl;
        PollSecondsTextBox.Text = _loadedPollSeconds;
        _pageSaveInFlight = false;
        UpdateSaveBar();
    }

    // The token to commit: the held value while the mask shows, the field text
    // once the user has typed one.
    public string CurrentToken =>
        _tokenEdited ? (TokenTextBox.Text ?? "").Trim() : _loadedToken;

    // Adopt a token set from outside this view, so it does not keep showing the
    // previous token as its saved value.
    public void SetToken(string? token)
    {
        // Clearing _tokenEdited makes CurrentToken return this new value rather than the field
        // text.
        _loadedToken = (token ?? "").Trim();
        _tokenEdited = false;
        SetTokenVisual(_loadedToken);
        UpdateSaveBar();
    }

    // No credential is held: stop showing the previous masked token.
    public void ClearToken() => SetToken(null);

    private void SetTokenVisual(string token)
    {
        // _tokenMaskActive is set before Text, and the suppress flag is on, so TokenTextBoxChanged
        // does not count the write as a user edit. A blank token is written as-is, which leaves
        // the field empty with no mask.
        _suppressTokenChange = true;
        _tokenMaskActive = !string.IsNullOrWhiteSpace(token);
        TokenTextBox.Text = _tokenMaskActive ? "••••••••••••" : token;
        _suppressTokenChange = false;
    }

    private void TokenTextBoxGotFocus(object? sender, RoutedEventArgs e)
    {
        // The token is only ever replaced: clear on focus, ready to type.
        if (!_tokenMaskActive) return;
        // _tokenEdited stays false after clearing, so CurrentToken still returns the held token
        // until the user actually types.
        _suppressTokenChange = true;
        TokenTextBox.Text = "";
        _suppressTokenChange = false;
        _tokenMaskActive = false;
        _tokenEdited = false;
    }

    private void TokenTextBoxLostFocus(object? sender, RoutedEventArgs e)
    {
        // Touched but left empty: restore the held token rather than blanking it.
        if (!_tokenEdited && !string.IsNullOrWhiteSpace(_loadedToken))
        {
            // Example: held token "abc"; focus clears the field; leaving without typing puts the
            // mask back, and CurrentToken still yields "abc".
            SetTokenVisual(_loadedToken);
        }
    }

    private void TokenTextBoxChanged(object? sender, TextChangedEventArgs e)
    {
        // Only user typing into an unmasked field marks an edit. The save bar is recomputed on
        // every change, programmatic ones included.
        if (!_suppressTokenChange && !_tokenMaskActive) _tokenEdited = true;
        UpdateSaveBar();
    }

    public bool HasUnsavedPageChanges
    {
        get
        {
            // Device name is not compared here; it has its own save button. Each comparison
            // ignores surrounding whitespace and line-ending style.
            if (Differs(ServerUrlTextBox, _loadedServerUrl) ||
                Differs(PollSecondsTextBox, _loadedPollSeconds) ||
                Differs(ExcludePatternsTextBox, _loadedExcludePatterns) ||
                Differs(BrowseRootsTextBox, _loadedBrowseRoots) ||
                Differs(ReceivedFolderTextBox, _loadedReceivedFolder))
            {
                return true;
            }
            // A typed token equal to the held one, after trimming, does not count as a change.
            return _tokenEdited && CurrentToken != (_loadedToken ?? "").Trim();
        }
    }

    private static bool Differs(TextBox box, string committed) =>
        TextDiffers(box.Text, committed);

    // Compares trimmed text with line endings normalized, so CRLF and LF
    // versions of the same text count as equal.
    internal static bool TextDiffers(string? shown, string? committed) =>
        !string.Equals(NormalizeLineEndings((shown ?? "").Trim()),
                       NormalizeLineEndings((committed ?? "").Trim()), StringComparison.Ordinal);

    private static string NormalizeLineEndings(string text) =>
        text.Replace("\r\n", "\n").Replace('\r', '\n');

    public void SetSaveRequired(bool required)
    {
        // An outside requirement keeps the bar visible even when no input differs.
        _saveRequired = required;
        UpdateSaveBar();
    }

    public event EventHandler? SaveBarVisibilityChanged;

    // Scroll the mac key recovery section into view once layout has settled.
    internal void RevealMacKeyRecovery()
    {
        // Background priority runs after pending layout and render work, so BringIntoView uses
        // final bounds.
        Avalonia.Threading.Dispatcher.UIThread.Post(() =>
        {
            MacKeyRecovery.BringIntoView();
        }, Avalonia.Threading.DispatcherPriority.Background);
    }

    // Where the save bar's top edge sits in the given host's coordinate space.
    // NaN while the bar is off.
    internal double SaveBarTop(Avalonia.Visual host)
    {
        // Also NaN before the bar has been measured (zero height) or when TranslatePoint cannot
        // map into the host.
        if (!SaveBar.IsVisible || !IsVisible || SaveBar.Bounds.Height <= 0) return double.NaN;
        return SaveBar.TranslatePoint(default, host) is { } point ? point.Y : double.NaN;
    }

    private void UpdateSaveBar()
    {
        var wasVisible = SaveBar.IsVisible;
        SaveBar.IsVisible = _saveRequired || _pageSaveInFlight || HasUnsavedPageChanges;
        // The event fires only when visibility actually flips, not on every recompute.
        if (wasVisible != SaveBar.IsVisible)
        {
            SaveBarVisibilityChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    private async void ChangeReceivedFolderClicked(object? sender, RoutedEventArgs e)
    {
        try
        {
            string? path;
            // A queued test pick stands in for the native picker.
            if (QaPickerBridge.TryDequeue(QaPickerBridge.PickKind.Folder, out var qaFolder))
            {
                path = qaFolder;
            }
            else
            {
                var topLevel = TopLevel.GetTopLevel(this);
                // A view not attached to a top level cannot open a picker, so the click does
                // nothing.
                if (topLevel == null) return;
                var folders = await topLevel.StorageProvider.OpenFolderPickerAsync(new FolderPickerOpenOptions
                {
                    Title = Loc.T("Settings_Picker_ReceivedTitle"),
                    AllowMultiple = false
                });
                // Only the first folder is used. A non-local item gives a null path, which the
                // blank check below drops.
                path = folders.FirstOrDefault()?.TryGetLocalPath();
            }
            if (!string.IsNullOrWhiteSpace(path))
            {
                ReceivedFolderTextBox.Text = path;
                if (ReceivedFolderChosen != null)
                {
                    // Invoking the multicast delegate directly would return only the last
                    // handler's task. Walking the invocation list awaits each handler in turn, in
                    // subscription order. The text box gets the raw path; handlers get it trimmed.
                    foreach (Func<object, string, Task> handler in ReceivedFolderChosen.GetInvocationList().Cast<Func<object, string, Task>>())
                    {
                        await handler(this, path.Trim());
                    }
                }
            }
        }
        catch { }
    }

    // Open the received-files folder. A folder that is not allowed, or (other
    // than the default) does not exist, is not opened; the warning is refreshed.
    private async void OpenReceivedFolderClicked(object? sender, RoutedEventArgs e)
    {
        var folder = (ReceivedFolderTextBox.Text ?? "").Trim();
        if (string.IsNullOrWhiteSpace(folder))
        {
            // A blank field falls back to the default received folder.
            folder = LauncherHelpers.GetDefaultReceivedFolder();
        }
        try
        {
            // A folder outside the allowed set is refused. A non-default folder must also be
            // confirmed to exist within two seconds; a null result from ExistsAsync counts as
            // missing. The default folder skips the existence check and is created.
            if (!ReceivedFolderSafety.IsAllowed(folder, LauncherRuntimeOptions.HasIsolatedQaStorage) ||
                (!string.Equals(folder, LauncherHelpers.GetDefaultReceivedFolder(), StringComparison.Ordinal) &&
                 !(await ReceivedFolderSafety.ExistsAsync(folder, TimeSpan.FromSeconds(2), CancellationToken.None)).GetValueOrDefault()))
            {
                UpdateReceivedFolderWarning();
                return;
            }
            Directory.CreateDirectory(folder);
        }
        catch { }
        // In UI automation mode no folder is opened and no failure is reported. If the try block
        // threw, the open is still attempted.
        if (!LauncherRuntimeOptions.UiAutomationMode &&
            !FolderOpener.TryOpen(folder))
        {
            Core.Diagnostics.Telemetry.CaptureNotice(
                "Could not open the received-files folder: " + folder,
                "folder-open-ui",
                "folder-open-failed-received-folder");
            ReceivedFolderOpenFailed?.Invoke(this, folder);
        }
    }

    private async void AddBrowseRootClicked(object? sender, RoutedEventArgs e)
    {
        try
        {
            // The native picker can return several folders and null paths; the test bridge yields
            // one.
            IReadOnlyList<string?> selectedPaths;
            // A queued test pick stands in for the native picker.
            if (QaPickerBridge.TryDequeue(QaPickerBridge.PickKind.Folder, out var qaFolder))
            {
                selectedPaths = new[] { qaFolder };
            }
            else
            {
                var topLevel = TopLevel.GetTopLevel(this);
                if (topLevel == null) return;
                var folders = await topLevel.StorageProvider.OpenFolderPickerAsync(new FolderPickerOpenOptions
                {
                    Title = Loc.T("Settings_Picker_BrowseTitle"),
                    AllowMultiple = true
                });
                selectedPaths = folders.Select(folder => folder.TryGetLocalPath()).ToArray();
            }

            var rejected = false;
            foreach (var rawPath in selectedPaths)
            {
                // A selection whose path cannot be represented is rejected rather
                // than added as a mangled path.
                var path = rawPath == null ? null : ApprovedBrowseRoots.Canonicalize(rawPath);
                if (path == null)
                {
                    rejected = true;
                    continue;
                }
                // The field is re-read on each pass, so a root added earlier in the same selection
                // is caught by the duplicate check. Trailing semicolons are trimmed so the join
                // gives "a;b", not "a;;b".
                var current = (BrowseRootsTextBox.Text ?? "").Trim().TrimEnd(';');
                // Case-insensitive on Windows, ordinal elsewhere, so an already
                // approved root is not added twice.
                var comparer = OperatingSystem.IsWindows()
                    ? StringComparer.OrdinalIgnoreCase
                    : StringComparer.Ordinal;
                if (ApprovedBrowseRoots.Parse(current).Contains(path, comparer))
                {
                    continue;
                }
                BrowseRootsTextBox.Text = string.IsNullOrEmpty(current) ? path : $"{current};{path}";
            }
            // Any selection resets the reject notice to this selection's outcome.
            if (selectedPaths.Count > 0)
            {
                _browseRootSelectionRejected = rejected;
                RenderBrowseRootStatus();
            }
            if (rejected)
            {
                // Reported once per selection, however many paths were rejected.
                Core.Diagnostics.Telemetry.CaptureNotice(
                    "A selected browse root cannot be represented safely in the approval list.",
                    "browse-root-selection",
                    "browse-root-selection-unrepresentable");
            }
        }
        catch { }
    }

    private void DeleteAccountClicked(object? sender, RoutedEventArgs e)
    {
        DeleteAccountRequested?.Invoke(this, EventArgs.Empty);
    }

    private void StartOverClicked(object? sender, RoutedEventArgs e)
    {
        StartOverRequested?.Invoke(this, EventArgs.Empty);
    }

    private void SignOutClicked(object? sender, RoutedEventArgs e)
    {
        SignOutRequested?.Invoke(this, EventArgs.Empty);
    }

    private void UseLinkClicked(object? sender, RoutedEventArgs e)
    {
        UseLinkRequested?.Invoke(this, EventArgs.Empty);
    }

    private void AddEmailClicked(object? sender, RoutedEventArgs e)
    {
        AddEmailRequested?.Invoke(this, EventArgs.Empty);
    }

    private void SaveDisplayNameClicked(object? sender, RoutedEventArgs e)
    {
        ProfileNameSaveRequested?.Invoke(this, (DisplayNameTextBox.Text ?? "").Trim());
    }

    private void SaveDeviceNameClicked(object? sender, RoutedEventArgs e)
    {
        DeviceNameSaveRequested?.Invoke(this, CurrentDeviceName);
    }

    private void SeePlansClicked(object? sender, RoutedEventArgs e)
    {
        // The same button serves as manage billing when RenderPlan enabled that mode.
        if (_planCardManagesBilling)
        {
            ManageBillingRequested?.Invoke(this, EventArgs.Empty);
            return;
        }
        SeePlansRequested?.Invoke(this, EventArgs.Empty);
    }

    private void CheckSyncStatusClicked(object? sender, RoutedEventArgs e)
    {
        CheckSyncStatusRequested?.Invoke(this, EventArgs.Empty);
    }

    public void RenderPlan(string currentText, string usageOrManaged, bool showSeePlans, bool showManageBilling = false)
    {
        // Clearing the placeholder key ends the resolving or signed-out state set by the reset
        // methods. The button shows for either plan action; SeePlansClicked routes on
        // _planCardManagesBilling.
        _planCardPlaceholderKey = null;
        PlanCardCurrentText.Text = currentText;
        PlanCardUsageText.Text = usageOrManaged;
        PlanCardUsageText.IsVisible = !string.IsNullOrWhiteSpace(usageOrManaged);
        _planCardManagesBilling = showManageBilling;
        ApplyCodeDrivenButtonText();
        PlanCardSeePlansButton.IsVisible = showSeePlans || showManageBilling;
    }

    public void SetAccountStatus(AccountIdentityStatus status)
    {
        AccountStatusTitle.Text = status.Title;
        AccountStatusDetail.Text = status.Detail;
        _accountStatusShowsSignIn = status.ShowSignIn;
        ApplyCodeDrivenButtonText();
        // The add-email button doubles as the sign-in entry, and the sign-out row hides while
        // sign-in is offered.
        AddEmailButton.IsVisible = status.ShowAddEmail || status.ShowSignIn;
        SignOutRow.IsVisible = !status.ShowSignIn;
        SignOutHintText.Text = status.ShowAddEmail
            ? Loc.T("Settings_SignOut_Hint_Anonymous")
            : Loc.T("Settings_SignOut_Hint");
        // Each tone class is set or cleared separately, so a single matching tone leaves exactly
        // one of the three applied.
        AccountStatusBorder.Classes.Set("accountStatusWarn", status.Tone == AccountStatusTone.Warning);
        AccountStatusBorder.Classes.Set("accountStatusOk", status.Tone == AccountStatusTone.Ok);
        AccountStatusBorder.Classes.Set("accountStatusNeutral", status.Tone == AccountStatusTone.Neutral);
    }

    private void RevealLogsClicked(object? sender, RoutedEventArgs e)
    {
        try
        {
            var vellaTorFolder = LauncherRuntimeOptions.GetVellaTorPath();
            // The folder is created first, even in automation mode where no process is started.
            Directory.CreateDirectory(vellaTorFolder);
            if (LauncherRuntimeOptions.UiAutomationMode)
            {
                return;
            }
            // Any platform other than macOS or Windows is treated as Linux.
            var isMac = RuntimeInformation.IsOSPlatform(OSPlatform.OSX);
            var isWindows = RuntimeInformation.IsOSPlatform(OSPlatform.Windows);
            Process.Start(CreateRevealStartInfo(
                vellaTorFolder,
                isMac ? OSPlatform.OSX : isWindows ? OSPlatform.Windows : OSPlatform.Linux));
        }
        catch { }
    }

    internal static ProcessStartInfo CreateRevealStartInfo(string folderPath, OSPlatform platform) =>
        FolderOpener.CreateStartInfo(folderPath, platform);

    public void RevealRefusedSaveTab(int index)
    {
        // The tab is selected only when it differs from the current one.
        if (index != _selectedSettingsTab)
        {
            SelectSettingsTab(index);
        }
    }

    public int SelectedSettingsTab => _selectedSettingsTab;

}
