/*
 * Tests of the window's Folders page: reaching it and its join and scope overlays, the updates
 * strip hosted alone, and the Needs attention count fed by folder status reports. WithTwoFolders
 * opens a window on a saved two-folder profile and hands each test two helpers. One sends a report
 * to the window's private ApplyFolderStatusReport through reflection, stamped with the current
 * time. The other runs jobs and lays out before reading a named TextBlock. Click runs pending UI
 * jobs before and after raising a button's Click, so controls made by earlier changes exist and
 * posted handler work settles.
 */
using System.Collections.ObjectModel;
using System.Reflection;
using System.Text.Json;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Avalonia.VisualTree;
using VellaTor.Launcher.Cross;
using VellaTor.Launcher.Cross.Controls;
using VellaTor.Launcher.Cross.State;
using VellaTor.Launcher.Cross.ViewModels;
using VellaTor.Core.Sync;
using Xunit;

namespace VellaTor.Tests.Launcher.Views;

[Collection("VELLATOR_APPDATA_DIR")]
public class FoldersPageViewTests
{
    [AvaloniaFact]
    public void The_folders_page_reaches_the_window_and_the_scope_drawer_lists_its_devices() => HeadlessWindow.WithWindow((window, _) =>
    {
        Click(window, "NavFolders");
        Click(window.GetVisualDescendants().OfType<FolderMembersView>().Single(), "JoinFolderButton");
        Assert.True(window.FindControl<Grid>("JoinFolderOverlay")!.IsVisible);

        var list = window.FindControl<ItemsControl>("FolderScopeDeviceList")!;
        // The list must be bound to this very collection so that adding a row below reaches it;
        // the scope overlay is then shown by hand so the rows get laid out.
        var devices = Assert.IsType<ObservableCollection<FolderDeviceSubViewModel>>(list.ItemsSource);
        devices.Add(new FolderDeviceSubViewModel { DeviceId = "d1", DisplayName = "Laptop", Platform = "linux" });
        window.FindControl<Grid>("FolderScopeOverlay")!.IsVisible = true;
        Dispatcher.UIThread.RunJobs();
        // Jobs are run and layout forced so the item containers exist before the visual tree is
        // searched for the row's text and checkbox.
        window.UpdateLayout();
        Assert.Contains(list.GetVisualDescendants().OfType<TextBlock>(), text => text.Text == "Laptop");
        Assert.Contains(list.GetVisualDescendants().OfType<CheckBox>(), box => AutomationProperties.GetAutomationId(box) == "ScopeDevice_d1");
    });

    [AvaloniaFact]
    public void A_folder_updates_strip_stays_hidden_without_updates_and_lists_a_received_file()
    {
        var updates = new FolderUpdatesViewModel();
        var strip = new FolderUpdatesStrip { DataContext = updates };
        var window = new Window { Content = strip };
        window.Show();
        Dispatcher.UIThread.RunJobs();
        // With no update entries applied, the strip is hidden.
        Assert.False(strip.IsVisible);

        updates.Apply([new FolderUpdateEntry("docs/a.txt", 2, DateTimeOffset.UtcNow, false, "Laptop")]);
        // The toggle expands the strip; the entry for docs/a.txt is expected to read as its file
        // name a.txt beside the sending device's name.
        Click(strip, "FolderUpdatesToggle");
        window.UpdateLayout();
        Assert.True(strip.IsVisible);
        var texts = strip.GetVisualDescendants().OfType<TextBlock>().Where(t => t.IsEffectivelyVisible).Select(t => t.Text).ToList();
        Assert.Contains("a.txt", texts);
        Assert.Contains("Laptop", texts);
        window.Close();
    }

    /// <summary>A saved profile with two synced folders (no relay listens); the window applies each folder's agent status.</summary>
    private static void WithTwoFolders(Action<MainWindow, Action<SyncStatusReport>, Func<string, string?>> body) => HeadlessWindow.WithWindow((window, _) =>
    {
        // The private method is found by name, so renaming it makes the null-forgiving lookup
        // throw here rather than in a test body.
        var apply = typeof(MainWindow).GetMethod("ApplyFolderStatusReport", BindingFlags.Instance | BindingFlags.NonPublic)!;
        Click(window, "NavFolders");
        var view = window.GetVisualDescendants().OfType<FolderMembersView>().Single();
        string? Text(string name)
        {
            Dispatcher.UIThread.RunJobs();
            window.UpdateLayout();
            return view.GetVisualDescendants().OfType<TextBlock>().First(t => t.Name == name).Text;
        }
        // Each report is copied with a fresh ReportedAtUtc before it is applied; the two trailing
        // arguments are passed as false and true.
        body(window, report => apply.Invoke(window, [report with { ReportedAtUtc = DateTimeOffset.UtcNow }, false, true]), Text);
    }, null, (dir, relay) =>
    {
        // Both folders are written into the profile before the window opens, and no relay listens
        // at the given URL.
        HeadlessWindow.SaveProfile(dir, relay, ("f_docs", "Docs"), ("f_photos", "Photos"));
    });

    [AvaloniaFact]
    public void Needs_attention_counts_a_folder_whose_root_is_gone_and_no_up_to_date_one() => WithTwoFolders((window, report, text) =>
    {
        foreach (var id in new[] { "f_docs", "f_photos" })
            report(new SyncStatusReport { FolderId = id, ReportSequence = 1, Phase = SyncPhase.Synced, Verified = true, LastVerifiedUtc = DateTimeOffset.UtcNow });
        // Two synced, verified folders leave the count text empty rather than "0".
        Assert.Equal("", text("FilterNeedsAttentionCount"));

        // A later sequence number for the same folder blocks Photos with its root missing, which
        // takes the count from empty to 1.
        report(new SyncStatusReport { FolderId = "f_photos", ReportSequence = 2, Phase = SyncPhase.Blocked, Cause = SyncCause.RootMissing });
        Assert.Equal("1", text("FilterNeedsAttentionCount"));
    });

    [AvaloniaFact]
    public void A_full_relay_allowance_reads_as_storage_full_not_a_speed_limit() => WithTwoFolders((window, report, text) =>
    {
        // A blocked folder whose relay capacity is exceeded counts as needing attention, and its
        // row must read as a storage quota, not as a speed limit.
        report(new SyncStatusReport { FolderId = "f_docs", ReportSequence = 1, Phase = SyncPhase.Blocked, Cause = SyncCause.RelayCapacityExceeded });
        Assert.Equal("1", text("FilterNeedsAttentionCount"));
        var row = window.GetVisualDescendants().OfType<FolderMembersView>().Single().GetVisualDescendants().OfType<TextBlock>()
            .Where(t => t.IsEffectivelyVisible).Select(t => t.Text).ToList();
        Assert.Contains("Storage quota exceeded", row);
        Assert.DoesNotContain("Relay speed limited", row);
    });

    private static void Click(Control scope, string id)
    {
        Dispatcher.UIThread.RunJobs();
        var button = scope.GetVisualDescendants().OfType<Button>()
            .First(b => (AutomationProperties.GetAutomationId(b) ?? b.Name) == id);
        button.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        Dispatcher.UIThread.RunJobs();
    }
}
