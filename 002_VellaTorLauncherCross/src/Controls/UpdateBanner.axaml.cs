/*
 * Shows an update banner driven by an update checker. BindToChecker stores the checker, subscribes
 * to its property changes and applies the current state at once. Each relevant change is posted to
 * the UI thread and reapplied only if that checker is still the bound one. ApplyState decides
 * visibility, picks the version to show, fills text and button styles, and raises MandatoryChanged
 * when the mandatory flag flips. The click handlers open links built from URLs kept by the last
 * ApplyState call that passed its first visibility check, and Dismiss hides an optional update
 * until a different version arrives.
 */
using System;
using System.CodeDom.Compiler;
using System.Diagnostics.CodeAnalysis;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Threading;
using VellaTor.Core;
using VellaTor.Core.Localization;
using VellaTor.Launcher.Cross.Services;

namespace VellaTor.Launcher.Cross.Controls;

public partial class UpdateBanner : UserControl
{
    /// <summary>
    /// Stays null until Dismiss runs. ApplyState compares it case-insensitively with the shown
    /// version, so dismissing "2.1" keeps "2.1" hidden, but a later "2.2" shows the banner again.
    /// </summary>
    private string _dismissedVersion = null;
    private string _downloadUrl = string.Empty;
    private string _releasePageUrl = string.Empty;
    private string _latestVersion = string.Empty;
    private string _microsoftStoreUrl = string.Empty;
    private bool _mandatory;
    /// <summary>
    /// Posted handlers compare their captured checker against this field, so a handler from an
    /// earlier checker does nothing once another has been bound.
    /// </summary>
    private VellaTor.Launcher.Cross.Services.UpdateChecker _checker;

    public UpdateBanner()
    {
        InitializeComponent();
    }

    internal bool Mandatory => _mandatory;
    /// <summary>Fires when the Mandatory flag changes.</summary>
    internal event Action MandatoryChanged;

    /// <summary>Subscribe to an <see cref="UpdateChecker"/> and refresh on every relevant state change.</summary>
    public void BindToChecker(VellaTor.Launcher.Cross.Services.UpdateChecker checker)
    {
        _checker = checker;
        checker.PropertyChanged += (_, args) =>
        {
            // Property names not listed below fall through the switch and cause no refresh.
            switch (args.PropertyName)
            {
                case nameof(VellaTor.Launcher.Cross.Services.UpdateChecker.UpdateAvailable):
                case nameof(VellaTor.Launcher.Cross.Services.UpdateChecker.DirectUpdateAvailable):
                case nameof(VellaTor.Launcher.Cross.Services.UpdateChecker.MicrosoftStoreVersion):
                case nameof(VellaTor.Launcher.Cross.Services.UpdateChecker.LatestVersion):
                case nameof(VellaTor.Launcher.Cross.Services.UpdateChecker.Mandatory):
                case nameof(VellaTor.Launcher.Cross.Services.UpdateChecker.DownloadUrl):
                case nameof(VellaTor.Launcher.Cross.Services.UpdateChecker.ReleasePageUrl):
                case nameof(VellaTor.Launcher.Cross.Services.UpdateChecker.ReleaseNotes):
                case nameof(VellaTor.Launcher.Cross.Services.UpdateChecker.MicrosoftStoreAvailable):
                case nameof(VellaTor.Launcher.Cross.Services.UpdateChecker.MicrosoftStorePreferred):
                case nameof(VellaTor.Launcher.Cross.Services.UpdateChecker.MicrosoftStoreUrl):
                    // These handlers touch the visual tree, so marshal to the UI thread.
                    // Only apply the state if this checker is still the bound one, so a
                    // replaced checker can't keep its banner visible.
                    Dispatcher.UIThread.Post(() =>
                    {
                        if (ReferenceEquals(checker, _checker))
                            ApplyState(checker);
                    });
                    break;
            }
        };
        // Applied once right away, so the banner reflects state that existed before any change
        // notification fires.
        ApplyState(checker);
    }

    private void ApplyState(VellaTor.Launcher.Cross.Services.UpdateChecker checker)
        => ApplyState(
            checker.UpdateAvailable,
            checker.LatestVersion,
            checker.DownloadUrl,
            checker.Mandatory,
            checker.ReleaseNotes,
            checker.MicrosoftStoreAvailable,
            checker.MicrosoftStoreVersion,
            checker.MicrosoftStoreUrl,
            checker.MicrosoftStorePreferred,
            checker.DirectUpdateAvailable,
            checker.ReleasePageUrl);

    internal void ApplyState(
        bool updateAvailable,
        string latestVersion,
        string downloadUrl,
        bool mandatory,
        string releaseNotes,
        bool microsoftStoreAvailable = false,
        string microsoftStoreVersion = "",
        string microsoftStoreUrl = "",
        bool microsoftStorePreferred = false,
        bool directUpdateAvailable = true,
        string releasePageUrl = "")
    {
        var safeMicrosoftStoreUrl = UpdateDownloadUrlResolver.ForMicrosoftStore(microsoftStoreUrl);
        // The store route needs availability, a non-blank resolved URL, and either an optional
        // update or a preferred store. For example, with mandatory true and preferred false, the
        // store is hidden and only direct download remains.
        var bannerMicrosoftStore = microsoftStoreAvailable && (!mandatory || microsoftStorePreferred) && !string.IsNullOrWhiteSpace(safeMicrosoftStoreUrl);
        // Hidden when there is no update or no route offers it. This returns before the fields
        // below are written, so they keep values from the previous call.
        if (!updateAvailable || (!directUpdateAvailable && !bannerMicrosoftStore)) { IsVisible = false; return; }
        _downloadUrl = downloadUrl;
        _releasePageUrl = releasePageUrl;
        // The store version is shown only when the store is shown and preferred. For example, with
        // latest "2.1", store "2.0" and preferred true, the banner says "2.0", and a dismissal is
        // recorded against "2.0".
        _latestVersion = bannerMicrosoftStore && microsoftStorePreferred ? microsoftStoreVersion : latestVersion;
        // Raise MandatoryChanged only when the flag actually flips.
        var mandatoryChanged = _mandatory != mandatory;
        _mandatory = mandatory;
        _microsoftStoreUrl = safeMicrosoftStoreUrl;

        // A mandatory update can never be dismissed; otherwise honour a prior dismissal of this version.
        if (!_mandatory && string.Equals(_dismissedVersion, _latestVersion, StringComparison.OrdinalIgnoreCase)) { IsVisible = false; return; }

        // The mandatory message takes only the version. The optional one also gets rebranded notes
        // or an empty string, and TrimEnd removes trailing whitespace left when the notes are
        // empty.
        BannerTextBlock.Text = _mandatory
            ? Loc.TF("Update_RequiredMessage", _latestVersion)
            : Loc.TF("Update_AvailableMessage", _latestVersion, string.IsNullOrWhiteSpace(releaseNotes) ? string.Empty : RebrandNotes(releaseNotes)).TrimEnd();
        DownloadButton.Content = _mandatory ? Loc.T("Update_DownloadNow") : Loc.T("Update_Download");
        MicrosoftStoreButton.IsVisible = bannerMicrosoftStore;
        // The version is put in the label only when the store is the secondary choice and its
        // version is known.
        MicrosoftStoreButton.Content = microsoftStorePreferred || string.IsNullOrWhiteSpace(microsoftStoreVersion)
            ? "Microsoft Store"
            : $"Microsoft Store v{microsoftStoreVersion}";
        // The store button gets "primary" when it is the preferred route and "ghost" when it is
        // the alternative.
        MicrosoftStoreButton.Classes.Set("primary", bannerMicrosoftStore && microsoftStorePreferred);
        MicrosoftStoreButton.Classes.Set("ghost", bannerMicrosoftStore && !microsoftStorePreferred);
        DownloadButton.IsVisible = directUpdateAvailable;
        // The download button is primary unless a shown store is preferred, so at most one visible
        // button is styled primary.
        DownloadButton.Classes.Set("primary", directUpdateAvailable && (!bannerMicrosoftStore || !microsoftStorePreferred));
        DownloadButton.Classes.Set("ghost", directUpdateAvailable && bannerMicrosoftStore && microsoftStorePreferred);

        DismissButton.IsVisible = !_mandatory;
        IsVisible = true;
        // The event is raised after the visuals are updated, so listeners see the final state.
        if (mandatoryChanged) MandatoryChanged?.Invoke();
    }

    private void MicrosoftStoreClicked(object sender, RoutedEventArgs e)
    {
        // The stored URL is resolved again at click time, and a blank result makes the click do
        // nothing.
        var url = UpdateDownloadUrlResolver.ForMicrosoftStore(_microsoftStoreUrl);
        if (string.IsNullOrWhiteSpace(url)) return;
        VellaTor.Core.ExternalUrlPolicy.TryOpen(url, "update-link");
    }

    private void DownloadClicked(object sender, RoutedEventArgs e)
    {
        // The release page and the download URL are both passed, and the resolver chooses which
        // link to open.
        var url = UpdateDownloadUrlResolver.ForUpdateButton(_releasePageUrl, _downloadUrl);
        if (string.IsNullOrWhiteSpace(url)) return;
        VellaTor.Core.ExternalUrlPolicy.TryOpen(url, "update-link");
    }

    private void DismissClicked(object sender, RoutedEventArgs e)
        => Dismiss();

    // A mandatory update can't be dismissed — the banner stays up and the player must update.
    internal void Dismiss()
    {
        if (_mandatory) return;
        // The version is recorded so that later ApplyState calls for this same version keep the
        // banner hidden.
        _dismissedVersion = _latestVersion;
        IsVisible = false;
    }

    // Release notes use "VellaTor" as the brand name. Rewrite it to the localized window title
    // at display time.
    internal static string RebrandNotes(string notes)
        => notes.Replace("VellaTor", Loc.T("Main_WindowTitle"), StringComparison.Ordinal);
}
