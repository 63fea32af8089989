/*
 * QA visual fixtures that put the Folders, People, Transfers, Home and device-roster screens into
 * fixed states for screen capture, allowed only when a QA control port is set and the profile is
 * isolated. QaRequestCaptureSize resizes the window within fixed bounds and reports whether the
 * real bounds match. QaApplyContactFolderVisualState normalizes a state id, optionally resizes,
 * reloads fixture contacts and folders through QaLoadContactFolderFixture, resets the roster
 * fixtures a state does not use, and calls the state's show/open helpers. QaPaintV3RowStates then
 * sets sample sync, pause, progress and member states through the production update paths while
 * the painting flag is raised.
 */
using System;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Media;
using VellaTor.Launcher.Cross.Controls;
using VellaTor.Launcher.Cross.Diagnostics;
using VellaTor.Launcher.Cross.Models;
using VellaTor.Launcher.Cross.Services;
using VellaTor.Launcher.Cross.State;

#pragma warning disable CS0436 // MainWindow.cs is one atomic partial class assembled by launcher/scripts/split*.py; generated segments intentionally share type/member names.
namespace VellaTor.Launcher.Cross;

/// <summary>
/// Deterministic visual fixtures for the native Folders, People and Transfers screens.
/// Each state id is applied through the production composition and rendering
/// functions; fixtures are only available with an isolated profile and a QA control port.
/// </summary>
public partial class MainWindow
{
    /// <summary>
    /// Both conditions are needed; a QA port on a normal profile is refused.
    /// </summary>
    private static bool QaVisualStateAllowed =>
        LauncherRuntimeOptions.QaControlPort.HasValue && LauncherRuntimeOptions.IsIsolatedProfile;

    internal bool QaVisualFixtureActive => _qaVisualFixtureActive;

    internal (bool Applied, string? Error, bool ExactSize) QaRequestCaptureSize(
        int? width,
        int? height)
    {
        if (!QaVisualStateAllowed)
            return (false, "visual fixture requires an isolated profile and a QA control port", false);
        // No requested size means nothing to change, and the current size counts as exact.
        if (width is null && height is null)
            return (true, null, true);
        // Both sides are required and the ranges are inclusive: 860 to 3840 wide, 620 to 2160
        // high. Width 1200 with no height fails, because null matches no relational pattern.
        if (width is not (>= 860 and <= 3840)
            || height is not (>= 620 and <= 2160))
            return (false, "unsupported capture size", false);
        // Physical resize drives the established Avalonia layout path. QA captures
        // still verify the returned dimensions because the platform/WM
        // may constrain the request before the frame is captured.
        if (Math.Abs(Width - width.Value) > 0.5 || Math.Abs(Height - height.Value) > 0.5)
        {
            Width = width.Value;
            Height = height.Value;
        }
        // Forces layout so Bounds reflect the new size before it is compared.
        UpdateLayout();
        // ExactSize allows 1 px: a request of 1280 counts as exact at 1279.5 but not at 1278.
        return (
            true,
            null,
            Math.Abs(Bounds.Width - width.Value) <= 1.0
                && Math.Abs(Bounds.Height - height.Value) <= 1.0);
    }

    internal (bool Applied, string? Error, double Width, double Height) QaApplyContactFolderVisualState(
        string stateId,
        int? width,
        int? height)
    {
        if (!QaVisualStateAllowed)
            return (false, "visual fixture requires an isolated profile and a QA control port", 0, 0);

        // Null, padding and case are normalized, so " f01 " selects F01.
        var normalized = (stateId ?? string.Empty).Trim().ToUpperInvariant();
        if (!QaVisualStateIds.Contains(normalized))
            return (false, $"unknown visual state '{stateId}'", 0, 0);

        // One harness command exercises the same Avalonia layout path as physical
        // resize.
        if (width is not null || height is not null)
        {
            // Same size rules as QaRequestCaptureSize, but this path assigns the size
            // unconditionally and returns the resulting bounds without an exactness flag.
            if (width is not (>= 860 and <= 3840) || height is not (>= 620 and <= 2160))
                return (false, "unsupported capture size", 0, 0);
            Width = width.Value;
            Height = height.Value;
        }

        // The fixture is reloaded on every call, so each state starts from the same contacts and
        // folders whatever ran before.
        QaLoadContactFolderFixture();
        string? error = null;
        // The device roster fixture survives only for V01 and V02, and the send roster flag only
        // for S03, so one state's roster cannot leak into another capture.
        if (normalized is not ("V01" or "V02"))
            _qaDeviceRosterFixture = null;
        if (normalized != "S03")
            _qaSendRosterFixture = false;
        switch (normalized)
        {
            case "F01":
                QaShowFolders(FolderScopeFilter.All);
                break;
            case "F02":
                QaShowFolders(FolderScopeFilter.Owned);
                break;
            case "F03":
                QaShowFolders(FolderScopeFilter.Shared);
                break;
            case "F04":
                QaShowFolders(FolderScopeFilter.All);
                error = QaOpenFolderOverflow("folder-design");
                break;
            case "F05":
                QaShowFolders(FolderScopeFilter.All);
                error = QaOpenFolderOverflow("folder-brand");
                break;
            case "F06":
                QaPaintV3RowStates();
                QaShowFolders(FolderScopeFilter.All);
                break;
            case "S03":
                // One recipient-pick path: cached contacts render before the
                // status-only roster round trip settles.
                QaShowSendRecipients();
                break;
            case "F07":
                QaShowFolders(FolderScopeFilter.All);
                // Add-folder entry point is the + button on the scroll/search row.
                error = QaOpenAddFolderMenu();
                break;
            case "H01":
                // Same isolated Folders composition; the real contextual + owns its
                // native menu, opened as if by pointer.
                QaPaintV3RowStates();
                QaCloseContactFolderOverlays();
                Shell.NavigateTo(HomeRoute);
                error = QaOpenAddFolderMenu(onHome: true);
                break;
            case "C01":
                QaShowContacts();
                break;
            case "C02":
                QaShowContactsAtCapacity();
                break;
            case "C03":
                QaShowContactsAtCapacity();
                error = QaOpenRemoveContact("user-maria");
                break;
            case "C04":
                QaShowContactsAtCapacity();
                error = QaOpenRemoveContact("user-ilya");
                break;
            case "C05":
                QaShowContacts();
                error = QaOpenContactOverflow("user-maria");
                break;
            case "C06":
                QaShowContactsV3();
                break;
            case "A01":
                QaShowFolders(FolderScopeFilter.All);
                QaOpenAccessDrawer("folder-design");
                break;
            case "A02":
                // The same access drawer, entered from a contact.
                QaShowContacts();
                QaOpenAccessDrawer("folder-design", "user-maria");
                break;
            case "P03":
                QaShowFolders(FolderScopeFilter.All);
                QaOpenAccessDrawer("folder-photos");
                break;
            case "P01":
                QaShowContacts();
                QaOpenContactPicker("user-maria");
                break;
            case "P02":
                QaShowContacts();
                QaOpenContactPicker("user-boris");
                break;
            case "S01":
                QaShowFolders(FolderScopeFilter.All);
                QaOpenSharePicker("folder-invoices", selectReader: false);
                break;
            case "S02":
                QaShowFolders(FolderScopeFilter.All);
                QaOpenSharePicker("folder-invoices", selectReader: true);
                break;
            case "T01":
                QaShowContactOffers();
                break;
            case "T02":
                QaShowTransferHistory();
                break;
            case "D01":
                QaShowSendDestination("user-maria");
                break;
            case "D02":
                QaShowSendDestination("user-ilya");
                break;
            case "N01":
                // Owner publication: two removals and a rename in one native scope.
                QaShowFolders(FolderScopeFilter.All);
                QaOpenFolderScope("folder-photos", addMode: false);
                break;
            case "N02":
                // Recipient revocation remains a folder-only notification.
                QaShowFolders(FolderScopeFilter.All);
                QaOpenFolderScope("folder-brand", addMode: false);
                break;
            case "V01":
                QaShowDeviceRoster(openDetails: false);
                break;
            case "V02":
                QaShowDeviceRoster(openDetails: true);
                break;
        }

        // On failure the current bounds are still returned, so the harness can see what size was
        // reached.
        if (error is not null) return (false, error, Bounds.Width, Bounds.Height);

        return (true, null, Bounds.Width, Bounds.Height);
    }

    private void QaLoadContactFolderFixture()
    {
        // Marks fixture mode and turns off the transfer-history fixture. The account and
        // onboarding banners are hidden so they cannot cover the fixture screens.
        _qaVisualFixtureActive = true;
        _qaTransferHistoryFixture = false;
        SignedOutBanner.IsVisible = false;
        SessionExpiredBanner.IsVisible = false;
        NotSyncingBanner.IsVisible = false;
        EmailReminderBanner.IsVisible = false;
        OnboardingOverlay.IsVisible = false;
        // Contacts are applied before the folders are built, so the folder access facts and the
        // contact book read the fixture contacts.
        _contactStore.Apply(ContactFolderVisualFixture.Snapshot());
        _folderViewModels.Clear();
        foreach (var fixture in ContactFolderVisualFixture.Folders)
        {
            var folder = new FolderViewModel
            {
                FolderId = fixture.FolderId,
                DisplayName = fixture.DisplayName,
                LocalPath = fixture.LocalPath,
            };
            // The painting flag is raised only around the state application and cleared in
            // finally, even if ApplyFolderState throws.
            _qaVisualStatePainting = true;
            try { ApplyFolderState(folder, FolderSyncState.InSync); }
            finally { _qaVisualStatePainting = false; }
            ApplyFolderAccessFacts(folder, fixture);
            _folderViewModels.Add(folder);
        }
        // The members view and the contact book are refreshed once, after every fixture folder is
        // in place.
        _folderMembersView.LoadFolders(_folderViewModels);
        RenderContactBook();
    }

    /// <summary>V3 row states (QA F06/H01): owned rows can manage sharing, two folders
    /// in sync, a paused folder, a syncing folder with progress, an identity-blocked
    /// folder, and member rows for two folders.</summary>
    private void QaPaintV3RowStates()
    {
        // Lookups are ordinal and case-sensitive. ToDictionary throws on a duplicate FolderId, so
        // fixture folder ids must be unique.
        var byId = _folderViewModels.ToDictionary(v => v.FolderId, StringComparer.Ordinal);
        // One timestamp serves every row, so the 17 h and 3 h last-sync ages are exact relative to
        // each other.
        var now = DateTimeOffset.UtcNow;
        _qaVisualStatePainting = true;
        try
        {
            // Every owned row hosts its Manage members trigger; the count comes from
            // the sharing authority, which the QA harness does not pump — affirm it.
            foreach (var v in _folderViewModels.Where(v => v.IsOwner))
                v.CanManageSharing = true;
            // Ids missing from the fixture are skipped, not added.
            foreach (var (id, age) in new[]
                     {
                         ("folder-design", TimeSpan.FromHours(17)),
                         ("folder-brand", TimeSpan.FromHours(3)),
                     })
            {
                if (!byId.TryGetValue(id, out var f)) continue;
                f.LastCleanSyncAt = now - age;
                ApplyFolderState(f, FolderSyncState.InSync);
            }
            if (byId.TryGetValue("folder-invoices", out var paused))
            {
                paused.IsPaused = true;
                ApplyFolderState(paused, FolderSyncState.Paused);
            }
            if (byId.TryGetValue("folder-photos", out var syncing))
            {
                ApplyFolderState(syncing, FolderSyncState.Syncing);
                // The progress values go through the same formatters the live sync path uses, so
                // the captured text matches production formatting.
                var progress = new FolderTransferProgress(
                    42_991_616, 67_108_864, 12, 19, FolderTransferDirection.Sending);
                syncing.ProgressPercent = progress.Percent;
                syncing.ProgressText = FormatFolderProgressText(progress);
                syncing.ProgressRemainingText = FormatFolderProgressRemaining(progress);
            }
            // Canonical identity-blocked row through the production update path.
            if (byId.TryGetValue("folder-family", out var family))
                ApplyCanonicalFolderDiagnosis(
                    family,
                    FolderRowKind.LocalChangesNotShared,
                    null,
                    null,
                    null,
                    FolderStatusLocalCondition.None,
                    null,
                    null);
        }
        finally { _qaVisualStatePainting = false; }
        // Member rows are painted after the painting flag is cleared.
        PaintV3Members("folder-design",
            ("Logo_v3.svg", TimeSpan.FromMinutes(20), true),
            ("Brief.pdf", TimeSpan.FromHours(2), false));
        PaintV3Members("folder-brand",
            ("Guidelines.pdf", TimeSpan.FromMinutes(5), true),
            ("Palette.ase", TimeSpan.FromMinutes(6), true),
            ("Fonts/Inter.zip", TimeSpan.FromMinutes(7), true));
        // Updates are refreshed, then the sync counters are fixed at 4 synced, 5 unsynced and 1
        // conflict so the counter strip renders the same in every capture.
        RefreshFolderUpdates();
        _syncedFileCount = 4;
        _unsyncedFileCount = 5;
        _conflictFileCount = 1;
        RenderSyncCounters();
    }
}
#pragma warning restore CS0436 // MainWindow.cs partial split is generated from one atomic partial class.
