/*
 * Backs the launcher's settings form. LoadValues and MarkSaved set a baseline of saved values that
 * the edit boxes are compared with. Switches for shared-folder browsing and share presence commit
 * at once through host callbacks and snap back when the callback reports no commit. Account and
 * billing commands are raised as events for the host to handle. Localized labels set from code are
 * re-applied on culture changes, but only while the control is attached and not retired.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Threading;
using VellaTor.Core.Diagnostics;
using VellaTor.Core.Localization;
using VellaTor.Launcher.Cross.Helpers;
using VellaTor.Launcher.Cross.Services;

namespace VellaTor.Launcher.Cross.Controls;

/// <summary>
/// The settings form. It loads and edits the sync-relevant settings: server URL, access token,
/// excluded patterns, poll interval, device name, profile name, shared-folder roots,
/// received-files folder, remote access, error reporting and start at login. A save bar is shown
/// while the form has unsaved edits. Account-level commands (sign-out, plans, billing, e-mail
/// sign-in, start over, delete account) are raised as events for the host to carry out.
/// </summary>
public partial class SettingsView : UserControl
{
    /// <summary>
    /// Tab indexes passed to SelectSettingsTab; the constructor opens on the account tab.
    /// </summary>
    public const int AccountTab = 0;
    public const int GeneralTab = 1;
    public const int SyncTab = 2;
    public const int RemoteTab = 3;
    public const int AdvancedTab = 4;

    private bool _planCardManagesBilling;
    private string? _planCardPlaceholderKey;
    private bool _accountStatusShowsSignIn;
    private bool _profileNameResolving;
    private bool _suppressLanguageChange;
    private string _loadedServerUrl = string.Empty;
    private string _loadedToken = string.Empty;
    /// <summary>
    /// Token display state: whether the box shows a mask, whether the user has typed a new token
    /// (reset by LoadValues), and a flag that stops programmatic text changes from counting as
    /// edits.
    /// </summary>
    private bool _tokenMaskActive;
    private bool _tokenEdited;
    private bool _suppressTokenChange;
    /// <summary>
    /// Values as last loaded or saved, which the edit boxes are compared against.
    /// </summary>
    private string _loadedPollSeconds = string.Empty;
    private string _loadedExcludePatterns = string.Empty;
    private string _loadedDeviceName = string.Empty;
    private string _loadedProfileName = string.Empty;
    private string _loadedBrowseRoots = string.Empty;
    private RemoteBrowseListenerStatus _remoteBrowseStatus;
    /// <summary>
    /// Attached means subscribed to culture changes. Retired blocks any later subscribing, even on
    /// re-attach.
    /// </summary>
    private bool _codeDrivenTextAttached;
    private bool _codeDrivenTextRetired;
    /// <summary>
    /// Cleared whenever the browse-roots text changes, so a rejection notice does not outlive the
    /// text it was about.
    /// </summary>
    private bool _browseRootSelectionRejected;
    /// <summary>
    /// Ticks once a second; it is started through SyncBrowseStatusTimer on attach and stopped on
    /// detach.
    /// </summary>
    private readonly DispatcherTimer _browseStatusTimer = new() { Interval = TimeSpan.FromSeconds(1) };
    private string _loadedReceivedFolder = string.Empty;
    private bool _loadedRemoteAccessEnabled;
    private bool _loadedAllowSharedFolderBrowse;
    private bool _loadedErrorReportingEnabled;
    private bool _loadedStartAtLoginEnabled;
    private CancellationTokenSource? _receivedFolderWarningCheck;
    private DispatcherTimer? _receivedFolderWatchTimer;
    private int _selectedSettingsTab;

    /// <summary>
    /// Wires field handlers and Enter-to-submit, and ties the browse-status timer, culture
    /// subscription and received-folder watch to attach, detach and visibility.
    /// </summary>
    public SettingsView()
    {
        InitializeComponent();
        SelectSettingsTab(AccountTab);
        ServerUrlTextBox.TextChanged += (_, _) => RefreshServerUrlValidation();
        ServerUrlTextBox.LostFocus += (_, _) => RefreshServerUrlValidation();
        TokenTextBox.GotFocus += TokenTextBoxGotFocus;
        TokenTextBox.LostFocus += TokenTextBoxLostFocus;
        TokenTextBox.TextChanged += TokenTextBoxChanged;
        RemoteAccessCheckBox.IsCheckedChanged += RemoteAccessCheckBoxChanged;
        SharedFolderBrowseCheckBox.IsCheckedChanged += SharedFolderBrowseCheckBoxChanged;
        SharePresenceCheckBox.IsCheckedChanged += SharePresenceCheckBoxChanged;
        ErrorReportingCheckBox.IsCheckedChanged += ImmediateSettingCheckBoxChanged;
        StartAtLoginCheckBox.IsCheckedChanged += ImmediateSettingCheckBoxChanged;
        BrowseRootsTextBox.TextChanged += (_, _) =>
        {
            _browseRootSelectionRejected = false;
            RenderBrowseRootStatus();
        };

        // The same property-change handler is shared by the five boxes that feed the page's Save.
        foreach (var box in new[] { ServerUrlTextBox, PollSecondsTextBox, ExcludePatternsTextBox, BrowseRootsTextBox, ReceivedFolderTextBox })
            box.PropertyChanged += Field_PropertyChanged;

        // The browse-root status is refreshed on a timer, but only while the control is shown.
        _browseStatusTimer.Tick += BrowseStatusTimer_Tick;
        AttachedToVisualTree += (_, _) => SyncBrowseStatusTimer();
        DetachedFromVisualTree += (_, _) => _browseStatusTimer.Stop();
        PropertyChanged += SettingsView_PropertyChanged;

        // Enter submits the form the box belongs to.
        EnterSubmit.Bind(DisplayNameTextBox, DisplayNameSaveButton);
        EnterSubmit.Bind(DeviceNameTextBox, DeviceNameSaveButton);
        EnterSubmit.Bind(BrowseRootsTextBox, AddBrowseRootButton);
        // Enter in any of these four boxes presses the page's SaveButton, not a per-field button.
        EnterSubmit.BindAll(SaveButton, ServerUrlTextBox, TokenTextBox, PollSecondsTextBox,
            ExcludePatternsTextBox);

        PopulateLanguages();
        ApplyPlatformChrome();
        // Applied once here so the labels are filled in before the first attach, which applies
        // them again.
        ApplyCodeDrivenButtonText();
        // Language changes are subscribed only while attached, once per attach/detach cycle.
        AttachedToVisualTree += (_, _) =>
        {
            AttachCodeDrivenText();
            if (IsVisible)
                StartReceivedFolderWatch();
        };
        PropertyChanged += (_, change) =>
        {
            // AttachedToVisualTree does not fire on a hide/show toggle, so the poll's timing
            // tracks IsVisible itself; the event subscription stays with the tree.
            if (change.Property != IsVisibleProperty) return;
            if (IsVisible && VisualRoot is not null)
                StartReceivedFolderWatch();
            else
                StopReceivedFolderWatch();
        };
        DetachedFromVisualTree += (_, _) =>
        {
            DetachCodeDrivenText();
            StopReceivedFolderWatch();
        };
    }

    public event EventHandler<string>? ReceivedFolderOpenFailed;
    public event EventHandler<SettingsSavedEventArgs>? SettingsSaved;
    public event EventHandler? DeleteAccountRequested;
    public event EventHandler? StartOverRequested;
    public event EventHandler? SignOutRequested;
    public event EventHandler? UseLinkRequested;
    public event EventHandler? AddEmailRequested;
    public event EventHandler<string>? ProfileNameSaveRequested;
    public event EventHandler<string>? DeviceNameSaveRequested;
    public event Func<object, string, Task>? ReceivedFolderChosen;
    public event EventHandler? Reverted;

    /// <summary>Raised when the user toggles the remote-access switch.</summary>
    public event EventHandler<bool>? RemoteAccessToggled;

    /// <summary>
    /// Host callback for the shared-folder browse switch. Returns whether the requested value was
    /// committed; the switch is put back when it wasn't.
    /// </summary>
    internal Func<bool, Task<bool>>? SharedFolderBrowseRequested { get; set; } // true = allow

    /// <summary>Host-supplied state of the shared-folders switch, if known.</summary>
    internal Func<bool?>? SharedFoldersServedNow { get; set; }

    /// <summary>
    /// Host callback for the share-presence switch. Returns whether the change committed; the
    /// switch is put back when it didn't.
    /// </summary>
    internal Func<bool, Task<bool>>? SharePresenceChangeRequested { get; set; }

    public event EventHandler? SeePlansRequested;
    public event EventHandler? ManageBillingRequested;
    public event EventHandler? CheckSyncStatusRequested;
    public event EventHandler? ResetContactKeysRequested;

    /// <summary>
    /// Null message shows as empty text, and whitespace-only text hides the status line. While
    /// busy, the reset button is disabled so the request can't be raised twice.
    /// </summary>
    public void SetContactKeyResetStatus(string message, bool busy)
    {
        ResetContactKeysButton.IsEnabled = !busy;
        ResetContactKeysStatusText.Text = message ?? string.Empty;
        ResetContactKeysStatusText.IsVisible = !string.IsNullOrWhiteSpace(message);
    }

    private void ResetContactKeysClicked(object? sender, RoutedEventArgs e)
    {
        ResetContactKeysRequested?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// The attached flag stops a second attach from adding a duplicate handler, which would
    /// re-apply the text twice per culture change.
    /// </summary>
    private void AttachCodeDrivenText()
    {
        if (_codeDrivenTextRetired || _codeDrivenTextAttached) return;
        _codeDrivenTextAttached = true;
        Loc.Instance.CultureChanged += ReapplyCodeDrivenButtonText;
        ApplyCodeDrivenButtonText();
    }

    private void DetachCodeDrivenText()
    {
        _codeDrivenTextAttached = false;
        Loc.Instance.CultureChanged -= ReapplyCodeDrivenButtonText;
    }

    /// <summary>
    /// Unsubscribes for good. AttachCodeDrivenText checks the retired flag, so later attaches won't
    /// subscribe again.
    /// </summary>
    internal void RetireCodeDrivenText()
    {
        _codeDrivenTextRetired = true;
        DetachCodeDrivenText();
    }

    internal void RefreshMacKeyRecoveryProbe()
    {
        MacKeyRecovery?.RefreshCachedProbe();
    }

    /// <summary>
    /// Each label depends on both the current culture and a state flag. For example, with
    /// _planCardManagesBilling true the plan button reads Settings_ManageBilling instead of
    /// Upgrade_SeePlans. The plan text is overwritten only while a placeholder key is set.
    /// </summary>
    private void ApplyCodeDrivenButtonText()
    {
        PlanCardSeePlansButton.Content = Loc.T(_planCardManagesBilling ? "Settings_ManageBilling" : "Upgrade_SeePlans");
        AddEmailButton.Content = Loc.T(_accountStatusShowsSignIn ? "Settings_SignIn" : "Settings_AddEmail");
        DisplayNameTextBox.Watermark = Loc.T(_profileNameResolving ? "Settings_ProfileNameResolving" : "Settings_DisplayName_Watermark");
        if (_planCardPlaceholderKey != null)
            PlanCardCurrentText.Text = Loc.T(_planCardPlaceholderKey);
        RenderBrowseRootStatus();
    }

    /// <summary>
    /// The work is queued on the UI thread, and the flags are checked again when it runs, because
    /// the control may have been detached or retired in between. Failures are sent as a telemetry
    /// notice instead of escaping the dispatcher callback.
    /// </summary>
    private void ReapplyCodeDrivenButtonText()
    {
        Dispatcher.UIThread.Post(() =>
        {
            if (!_codeDrivenTextAttached || _codeDrivenTextRetired) return;
            try
            {
                ApplyCodeDrivenButtonText();
                UpdateReceivedFolderWarning(true);
            }
            catch (Exception ex)
            {
                Telemetry.CaptureNotice("settings button text reapply failed after a language switch: " + ex.GetType().Name,
                    "launcher", new[] { "settings-button-text-reapply-failed" });
            }
        });
    }

    private void ApplyPlatformChrome()
    {
        // Takes the last segment of the data path after trimming any trailing separator, so a path
        // ending in a separator still gives its folder name. An empty result falls back to a fixed
        // name.
        var folderName = Path.GetFileName(Path.TrimEndingDirectorySeparator(LauncherRuntimeOptions.GetVellaTorPath()));
        if (string.IsNullOrWhiteSpace(folderName))
            folderName = "Pelverel";
        // An isolated profile shows its real full path. Otherwise a per-OS location is shown in
        // user notation, such as %APPDATA%\ plus the folder name on Windows.
        LogDirHintText.Text = LauncherRuntimeOptions.IsIsolatedProfile
            ? LauncherRuntimeOptions.GetVellaTorPath()
            : RuntimeInformation.IsOSPlatform(OSPlatform.OSX)
                ? "~/Library/Application Support/" + folderName
                : RuntimeInformation.IsOSPlatform(OSPlatform.Windows)
                    ? "%APPDATA%\\" + folderName
                    : "~/.config/" + folderName;
        // Example paths are joined with ';', matching the platform's path style.
        BrowseRootsTextBox.Watermark = RuntimeInformation.IsOSPlatform(OSPlatform.OSX)
            ? "/Users/me/Documents;/Users/me/Desktop"
            : RuntimeInformation.IsOSPlatform(OSPlatform.Windows)
                ? "C:\\Users\\me\\Documents;C:\\Users\\me\\Desktop"
                : "/home/me/Documents;/home/me/Desktop";
    }

    private void PopulateLanguages()
    {
        // The suppress flag keeps the setup of ItemsSource and SelectedItem from reaching
        // LanguageSelectionChanged and calling SetCulture.
        _suppressLanguageChange = true;
        IReadOnlyList<LanguageInfo> languages = Loc.Instance.AvailableLanguages;
        LanguageComboBox.ItemsSource = languages;
        var current = Loc.Instance.CurrentCode;
        // Matches the current code case-insensitively and falls back to the first language. An
        // empty list leaves the selection null.
        LanguageComboBox.SelectedItem =
            languages.FirstOrDefault(l => string.Equals(l.Code, current, StringComparison.OrdinalIgnoreCase))
            ?? languages.FirstOrDefault();
        _suppressLanguageChange = false;
    }

    private void LanguageSelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        if (_suppressLanguageChange) return;
        if (LanguageComboBox.SelectedItem is LanguageInfo language)
            Loc.Instance.SetCulture(language.Code, true);
    }

    private bool _suppressRemoteAccessToggle;
    private bool _pageSaveInFlight;
    private bool _saveRequired;
    private string? _submittedReceivedFolder;

    /// <summary>
    /// The toggle is written straight into the loaded baseline, then the host is told through
    /// RemoteAccessToggled.
    /// </summary>
    private void RemoteAccessCheckBoxChanged(object? sender, RoutedEventArgs e)
    {
        if (_suppressRemoteAccessToggle) return;
        var granted = RemoteAccessCheckBox.IsChecked == true;
        _loadedRemoteAccessEnabled = granted;
        RemoteAccessToggled?.Invoke(this, granted);
        RenderBrowseRootStatus();
    }

    private bool _suppressImmediateSettingChange;
    private long _immediateSettingsVersion;

    /// <summary>
    /// This shares the remote-access suppress flag, so programmatic sets from LoadValues or
    /// SetSharedFolderBrowseCheck return here at once.
    /// </summary>
    private void SharedFolderBrowseCheckBoxChanged(object? sender, RoutedEventArgs e)
    {
        if (_suppressRemoteAccessToggle) return;

        var allowed = SharedFolderBrowseCheckBox.IsChecked == true;
        // If an earlier immediate change has not completed, or the value equals the saved one, the
        // switch is reset to the baseline and nothing is sent.
        if (!PendingImmediateSettingChange.IsCompleted || allowed == _loadedAllowSharedFolderBrowse)
        {
            SetSharedFolderBrowseCheck();
            return;
        }
        PendingImmediateSettingChange = CommitSharedFolderBrowseAsync(allowed);
    }

    /// <summary>
    /// The version taken at the start lets LoadValues make this result stale. For example, version
    /// 3 is captured, LoadValues runs during the await and bumps it to 4, and the finally block
    /// then leaves the freshly loaded switch and error text alone.
    /// </summary>
    private async Task CommitSharedFolderBrowseAsync(bool allowed)
    {
        var version = _immediateSettingsVersion;
        SharedFolderBrowseSaveErrorText.IsVisible = false;
        SetImmediateSettingBusy(true);
        var saved = false;
        try
        {
            var requested = SharedFolderBrowseRequested;
            // With no host callback, saved stays false, so the switch reverts and the error text
            // shows.
            saved = requested is not null && await requested(allowed);
        }
        catch (Exception ex)
        {
            Telemetry.CaptureError("Shared folder browsing switch failed while saving; the switch was put back.", ex);
        }
        finally
        {
            if (version == _immediateSettingsVersion)
            {
                if (saved)
                    _loadedAllowSharedFolderBrowse = allowed;
                SetSharedFolderBrowseCheck();
                SharedFolderBrowseSaveErrorText.IsVisible = !saved;
            }
            // Busy is cleared and the status re-rendered even when the result was stale.
            SetImmediateSettingBusy(false);
            RenderBrowseRootStatus();
        }
    }

    /// <summary>
    /// Sets the switch to the saved value. The flag is held during the set so the change handler
    /// does not treat it as a user toggle.
    /// </summary>
    private void SetSharedFolderBrowseCheck()
    {
        _suppressRemoteAccessToggle = true;
        try
        {
            SharedFolderBrowseCheckBox.IsChecked = _loadedAllowSharedFolderBrowse;
        }
        finally
        {
            _suppressRemoteAccessToggle = false;
        }
    }

    /// <summary>
    /// Loads setting values currently saved on disk into the form fields, tracking them so the
    /// host knows what was actually submitted.
    /// </summary>
    public void LoadValues(string serverUrl, string token, string pollSeconds, string excludePatterns, string deviceName, string browseRoots = "", string receivedFolder = "", bool remoteAccessEnabled = false, bool errorReportingEnabled = true, string profileName = "", bool startAtLoginEnabled = true, bool allowSharedFolderBrowse = true)
    {
        // Bumping the version makes any immediate-setting commit still awaiting a result discard
        // it.
        _immediateSettingsVersion++;
        // Baselines are stored before the boxes are filled, so text-change handlers fired by the
        // assignments compare against the new values.
        _loadedServerUrl = serverUrl;
        _loadedToken = token;
        _tokenEdited = false;
        _loadedPollSeconds = pollSeconds;
        _loadedExcludePatterns = excludePatterns;
        _loadedDeviceName = deviceName;
        _loadedProfileName = profileName;
        _loadedBrowseRoots = browseRoots;
        _loadedReceivedFolder = receivedFolder;
        _loadedRemoteAccessEnabled = remoteAccessEnabled;
        _loadedAllowSharedFolderBrowse = allowSharedFolderBrowse;
        _loadedErrorReportingEnabled = errorReportingEnabled;
        _loadedStartAtLoginEnabled = startAtLoginEnabled;
        ServerUrlTextBox.Text = serverUrl;
        SetTokenVisual(token);
        PollSecondsTextBox.Text = pollSeconds;
        ExcludePatternsTextBox.Text = excludePatterns;
        DeviceNameTextBox.Text = deviceName;
        DisplayNameTextBox.Text = profileName;
        BrowseRootsTextBox.Text = browseRoots;
        ReceivedFolderTextBox.Text = receivedFolder;
        UpdateReceivedFolderWarning(true);
        // Raw flag toggling here, unlike the try/finally in SetSharedFolderBrowseCheck, keeps both
        // checkbox handlers from firing on these programmatic sets.
        _suppressRemoteAccessToggle = true;
        RemoteAccessCheckBox.IsChecked = remoteAccessEnabled;
        SharedFolderBrowseCheckBox.IsChecked = allowSharedFolderBrowse;
        _suppressRemoteAccessToggle = false;
        SetImmediateSettingChecks();
        ErrorReportingSaveErrorText.IsVisible = false;
        StartAtLoginSaveErrorText.IsVisible = false;
        SharedFolderBrowseSaveErrorText.IsVisible = false;
        RenderBrowseRootStatus();
        // A fresh load clears any in-flight page save before the save bar is redrawn.
        _pageSaveInFlight = false;
        UpdateSaveBar();
    }

    /// <summary>
    /// Updates the saved baseline after the app persists a submitted change, and clears the
    /// page's in-flight save flag once the submitted received folder is confirmed.
    /// </summary>
    public void MarkSaved(string serverUrl, string pollSeconds, string excludePatterns, string browseRoots = "", string receivedFolder = "", bool remoteAccessEnabled = false, bool errorReportingEnabled = true, bool startAtLoginEnabled = true)
    {
        // The saved URL is written back into the box, so the field shows exactly what was stored.
        // The token, device, profile and browse-switch baselines are not touched here.
        _loadedServerUrl = serverUrl;
        ServerUrlTextBox.Text = serverUrl;
        _loadedPollSeconds = pollSeconds;
        _loadedExcludePatterns = excludePatterns;
        _loadedBrowseRoots = browseRoots;
        _loadedReceivedFolder = receivedFolder;
        _loadedRemoteAccessEnabled = remoteAccessEnabled;
        RenderBrowseRootStatus();
        _saveRequired = false;
        // The in-flight flag is cleared only when the confirmed folder matches the submitted one
        // after trimming, or when the submitted folder was empty.
        if (_submittedReceivedFolder == _loadedReceivedFolder.Trim() || _submittedReceivedFolder!.Length == 0)
            _pageSaveInFlight = false;
        UpdateSaveBar();
    }

    /// <summary>
    /// Updates the saved device-name baseline, and the box too unless the user has already typed
    /// a different draft.
    /// </summary>
    public void UpdateDeviceName(string deviceName)
    {
        // The box counts as synced only if its text equals the old baseline exactly. For example,
        // with baseline "Desk" and box "Desk", a host value of " Laptop " updates both to
        // "Laptop". If the box holds "Desk2", only the baseline changes.
        var trimmed = (deviceName ?? string.Empty).Trim();
        var boxStillSynced = string.Equals(DeviceNameTextBox.Text ?? string.Empty, _loadedDeviceName, StringComparison.Ordinal);
        _loadedDeviceName = trimmed;
        if (boxStillSynced)
            DeviceNameTextBox.Text = trimmed;
    }

    private bool _loadedSharePresenceEnabled;
    private bool _suppressSharePresenceToggle;
    private bool _sharePresenceBusy;

    public void SetSharePresence(bool enabled)
    {
        // The baseline is stored even while a change is busy, so a failed in-flight change reverts
        // to the newest host value.
        _loadedSharePresenceEnabled = enabled;
        // A change in flight is the source of truth while it runs.
        if (_sharePresenceBusy) return;
        _suppressSharePresenceToggle = true;
        try
        {
            SharePresenceCheckBox.IsChecked = enabled;
            SharePresenceSaveErrorText.IsVisible = false;
        }
        finally
        {
            _suppressSharePresenceToggle = false;
        }
    }

    // Share presence takes effect at once rather than on the page's Save; the switch is put
    // back if the change didn't commit.
    private async void SharePresenceCheckBoxChanged(object? sender, RoutedEventArgs e)
    {
        if (_suppressSharePresenceToggle) return;
        var requested = SharePresenceChangeRequested;
        // An indeterminate (null) check state counts as on.
        var onAfterChange = SharePresenceCheckBox.IsChecked != false;
        // The switch is disabled for the duration, so a second toggle can't start an overlapping
        // request.
        _sharePresenceBusy = true;
        SharePresenceCheckBox.IsEnabled = false;
        SharePresenceSaveErrorText.IsVisible = false;
        var committed = false;
        try
        {
            if (requested is not null)
                committed = await requested(onAfterChange);
        }
        catch (Exception ex)
        {
            // The switch must not be left inconsistent when the host call throws.
            Telemetry.CaptureError("Share presence switch failed while saving; the switch was put back.", ex);
        }
        finally
        {
            if (committed)
            {
                _loadedSharePresenceEnabled = onAfterChange;
            }
            else
            {
                // Reverting sets the suppress flag so the programmatic set doesn't start another
                // request.
                _suppressSharePresenceToggle = true;
                try { SharePresenceCheckBox.IsChecked = _loadedSharePresenceEnabled; }
                finally { _suppressSharePresenceToggle = false; }
            }
            SharePresenceCheckBox.IsEnabled = true;
            _sharePresenceBusy = false;
            SharePresenceSaveErrorText.IsVisible = !committed;
        }
    }

    /// <summary>
    /// Updates the profile-name baseline from the host and, unless the box has local edits, the
    /// box too. An empty name is ignored. Like <see cref="UpdateDeviceName"/>, a still-typing
    /// user isn't overwritten.
    /// </summary>
    public void UpdateProfileName(string profileName)
    {
        var trimmed = (profileName ?? string.Empty).Trim();
        // An empty or whitespace name is ignored, so neither the baseline nor the resolving note
        // changes.
        if (trimmed.Length == 0) return;
        // The same synced check as UpdateDeviceName: a box holding local edits keeps them.
        var boxStillSynced = string.Equals(DisplayNameTextBox.Text ?? string.Empty, _loadedProfileName, StringComparison.Ordinal);
        _loadedProfileName = trimmed;
        if (boxStillSynced)
            DisplayNameTextBox.Text = trimmed;
        // The resolving note stops the moment a real name arrives.
        if (_profileNameResolving)
        {
            _profileNameResolving = false;
            ApplyCodeDrivenButtonText();
        }
        // The save button is enabled again once any non-empty name arrives.
        DisplayNameSaveButton.IsEnabled = true;
    }
}
