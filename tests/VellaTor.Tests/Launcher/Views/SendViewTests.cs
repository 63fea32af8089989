using System.Collections.ObjectModel;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Avalonia.VisualTree;
using VellaTor.Launcher.Cross;
using VellaTor.Launcher.Cross.Controls;
using VellaTor.Launcher.Cross.Models;
using VellaTor.Launcher.Cross.ViewModels;
using Xunit;

namespace VellaTor.Tests.Launcher.Views;

public class SendViewTests
{
    [AvaloniaFact]
    public void Clearing_with_an_old_status_revision_leaves_the_newer_failure_on_screen()
    {
        var view = new SendView();
        view.SetSendFailed("first", canRetry: false);
        var owned = view.StatusRevision;
        view.SetSendFailed("second", canRetry: false);

        view.ClearSendStatus(owned);

        Assert.True(view.FindControl<Border>("SendProgressPanel")!.IsVisible);
        Assert.Equal("second", view.FindControl<TextBlock>("SendProgressText")!.Text);

        view.ClearSendStatus(view.StatusRevision);

        Assert.False(view.FindControl<Border>("SendProgressPanel")!.IsVisible);
    }

    [AvaloniaFact]
    public void A_picked_file_sent_to_a_device_row_asks_for_that_device_and_contacts_get_rows_of_their_own()
    {
        var view = new SendView();
        var window = new Window { Content = view };
        window.Show();
        var path = Path.Combine(Path.GetTempPath(), $"send-{Guid.NewGuid():N}.txt");
        File.WriteAllText(path, "hello");
        try
        {
            view.SetAccountRosterKnown(true);
            view.SetContactSendAvailable(true);
            view.LoadDevices(new ObservableCollection<DeviceViewModel>
            {
                new() { DeviceId = "desk-1", DeviceName = "Desk", Platform = "linux", IsOnline = true },
            });
            view.LoadContactTargets([new SendContactTargetViewModel("user-ben", "Ben", null, false)]);
            Click(view.FindControl<Button>("FileModeButton")!);
            view.SetSelectedFile(path, "hello.txt", "5 B");
            Click(view.FindControl<Button>("DevicesSectionHeader")!);
            Click(view.FindControl<Button>("ContactsSectionHeader")!);
            Dispatcher.UIThread.RunJobs();
            ManualSendTarget? requested = null;
            view.SendRequested += (_, target) => requested = target;

            Click(Row(view, "SendToDevice_desk-1"));
            Click(view.FindControl<Button>("SendButton")!);

            Assert.Equal("desk-1", requested?.Id);
            Assert.Equal(ManualSendTargetKind.Device, requested?.Kind);
            Assert.NotNull(Row(view, "SendToContact_user-ben"));
        }
        finally
        {
            window.Close();
            File.Delete(path);
        }
    }

    [AvaloniaFact]
    public void A_fresh_pick_after_a_cancelled_send_waits_for_a_recipient_and_offers_no_retry_of_the_old_files()
    {
        var view = new SendView();
        var window = new Window { Content = view };
        window.Show();
        var dir = Directory.CreateTempSubdirectory("send-").FullName;
        void Pick(string button, params string[] names)
        {
            VellaTor.Launcher.Cross.Diagnostics.QaPickerBridge.EnqueueFiles(names.Select(name =>
            {
                File.WriteAllText(Path.Combine(dir, name), name);
                return Path.Combine(dir, name);
            }).ToArray());
            Click(view.FindControl<Button>(button)!);
            for (var end = DateTime.UtcNow.AddSeconds(30); DateTime.UtcNow < end
                 && !view.SelectedFiles.Select(file => file.FileName).SequenceEqual(names); Thread.Sleep(20))
                Dispatcher.UIThread.RunJobs();
        }
        try
        {
            view.SetAccountRosterKnown(true);
            view.LoadDevices(new ObservableCollection<DeviceViewModel>
            {
                new() { DeviceId = "desk-1", DeviceName = "Desk", Platform = "linux", IsOnline = true },
            });
            Pick("BrowseButton", "one.bin", "two.bin");
            Click(view.FindControl<Button>("DevicesSectionHeader")!);
            Dispatcher.UIThread.RunJobs();
            Click(Row(view, "SendToDevice_desk-1"));
            Assert.True(view.FindControl<Button>("SendButton")!.IsEnabled);
            // The window starts the send, and Cancel ends it with a Retry of those files.
            view.SetSendInProgress("Sending…");
            view.SetSendCancelled("Upload cancelled.");
            Assert.True(view.FindControl<Button>("ManualSendRetryButton")!.IsVisible);

            Pick("ReplaceFileButton", "alpha.txt", "beta.txt");

            Assert.False(view.FindControl<Button>("SendButton")!.IsEnabled);
            Assert.False(view.FindControl<Button>("ManualSendRetryButton")!.IsVisible);
        }
        finally
        {
            window.Close();
            Directory.Delete(dir, true);
        }
    }

    [AvaloniaFact]
    public void A_typed_note_stays_editable_after_the_relay_stops_taking_file_notes()
    {
        var view = new SendView();
        var window = new Window { Content = view };
        window.Show();
        var path = Path.Combine(Path.GetTempPath(), $"send-{Guid.NewGuid():N}.txt");
        File.WriteAllText(path, "hello");
        try
        {
            view.SetFileNotesAvailable(true);
            Click(view.FindControl<Button>("FileModeButton")!);
            view.SetSelectedFile(path, "hello.txt", "5 B");
            var note = view.FindControl<TextBox>("CommentTextBox")!;
            note.Text = "see attached";

            view.SetFileNotesAvailable(false);

            Assert.True(view.FindControl<TextBlock>("CommentErrorText")!.IsVisible);
            Assert.True(note.IsEnabled);
            note.Text = string.Empty;
            Dispatcher.UIThread.RunJobs();
            Assert.False(view.FindControl<TextBlock>("CommentErrorText")!.IsVisible);
        }
        finally
        {
            window.Close();
            File.Delete(path);
        }
    }

    [AvaloniaFact]
    public void Files_picked_after_a_check_ended_behind_an_empty_picker_are_added()
    {
        var view = new SendView();
        var window = new Window { Content = view };
        window.Show();
        var dir = Directory.CreateTempSubdirectory("send-").FullName;
        var first = Path.Combine(dir, "one.bin");
        var second = Path.Combine(dir, "two.bin");
        File.WriteAllText(first, "one");
        File.WriteAllText(second, "two");
        try
        {
            Click(view.FindControl<Button>("FileModeButton")!);
            // The picker opens while the check of the first file still runs, and is closed empty.
            var check = view.AcquireFilesAsync([(first, "one.bin")], append: false);
            Click(view.FindControl<Button>("BrowseButton")!);
            for (var end = DateTime.UtcNow.AddSeconds(30); DateTime.UtcNow < end && !check.IsCompleted; Thread.Sleep(20))
                Dispatcher.UIThread.RunJobs();

            VellaTor.Launcher.Cross.Diagnostics.QaPickerBridge.EnqueueFiles([second]);
            Click(view.FindControl<Button>("BrowseButton")!);
            for (var end = DateTime.UtcNow.AddSeconds(30); DateTime.UtcNow < end && view.SelectedFiles.Count == 0; Thread.Sleep(20))
                Dispatcher.UIThread.RunJobs();

            Assert.Equal(["two.bin"], view.SelectedFiles.Select(file => file.FileName));
        }
        finally
        {
            VellaTor.Launcher.Cross.Diagnostics.QaPickerBridge.TryDequeueFiles(out _);
            window.Close();
            Directory.Delete(dir, true);
        }
    }

    [AvaloniaFact]
    public async Task A_file_picked_over_the_upload_limit_is_shown_as_rejected_not_as_selected()
    {
        var view = new SendView { PickedFileMaxUploadBytesProvider = () => 4 };
        var dir = Directory.CreateTempSubdirectory("send-").FullName;
        var first = Path.Combine(dir, "one.bin");
        var second = Path.Combine(dir, "two.bin");
        File.WriteAllText(first, "one");
        File.WriteAllText(second, "two");
        try
        {
            Click(view.FindControl<Button>("FileModeButton")!);

            await view.AcquireFilesAsync([(first, "one.bin"), (second, "two.bin")], append: false);

            Assert.Equal([true, false], view.SelectedFiles.Select(file => file.IsValid));
        }
        finally
        {
            Directory.Delete(dir, true);
        }
    }

    private static Button Row(SendView view, string automationId) =>
        view.GetVisualDescendants().OfType<Button>().First(button => AutomationProperties.GetAutomationId(button) == automationId);

    private static void Click(Button button) => button.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
}
