/*
 * Tests clipboard sync in both directions through the launcher window. The clipboard is redirected
 * to a temporary folder named by an environment variable, and the relay's state is read and
 * written under its Gate lock. Each test signs an account in, adds a second device of that account
 * to the relay and turns sync on from Home. One test then copies locally and waits for a relay
 * clipboard event; the other adds a relay event and checks the notification and the clipboard
 * file.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using VellaTor.Launcher.Cross.Services;
using Xunit;
using Run = VellaTor.Tests.Launcher.Views.AccountSettingsWindowTests.Run;

namespace VellaTor.Tests.Launcher.Views;

/// <summary>
/// The environment variable is process-wide, so these tests share a collection with the other tests
/// that use it, and xUnit runs the tests of one collection one at a time.
/// </summary>
[Collection("VELLATOR_APPDATA_DIR")]
public class ClipboardSyncWindowTests
{
    [AvaloniaFact]
    public void Text_the_user_copies_with_clipboard_sync_on_reaches_the_account_clipboard()
    {
        // Each test gets a fresh folder, which is deleted in finally along with the variable, so
        // no clipboard content reaches a later test.
        var clipboard = Directory.CreateTempSubdirectory("vt-clip-").FullName;
        Environment.SetEnvironmentVariable(IsolatedClipboardBackend.DirectoryVariable, clipboard);
        try
        {
            using var run = new Run();
            run.AddEmail("clip@example.com");
            // A second device of the account to share the clipboard with.
            using var peerKey = System.Security.Cryptography.ECDiffieHellman.Create(System.Security.Cryptography.ECCurve.NamedCurves.nistP256);
            // Single throws unless exactly one user has this email; the device record returned by
            // UpsertDevice gets its key within the same locked statement.
            lock (run.Relay.State.Gate)
                run.Relay.State.UpsertDevice("peer-device", run.Relay.State.Users.Values.Single(u => u.Email == "clip@example.com").Id, "Peer", "linux", isAgent: false)
                    .E2ePublicKey = Convert.ToBase64String(peerKey.ExportSubjectPublicKeyInfo());
            run.Click("NavDevices");
            run.Click("NavHome");
            run.Get<CheckBox>("ClipboardSyncCheckBox").IsChecked = true;
            // Gives the window time to start syncing before the copy below is made.
            Run.Pump(3000);

            // Another program's copy, as the user makes it: no mark of this app on it.
            Assert.True(IsolatedClipboardBackend.TrySetText("copied by the user"));

            // The relay's event list is shared with the threads serving its requests, so it is
            // read under Gate.
            Run.WaitFor(() => { lock (run.Relay.State.Gate) return run.Relay.State.ClipboardEvents.Count > 0; });
        }
        finally
        {
            Environment.SetEnvironmentVariable(IsolatedClipboardBackend.DirectoryVariable, null);
            Directory.Delete(clipboard, true);
        }
    }

    [AvaloniaFact]
    public void A_clipboard_copied_on_another_device_raises_the_clipboard_card_naming_that_device()
    {
        var clipboard = Directory.CreateTempSubdirectory("vt-clip-").FullName;
        Environment.SetEnvironmentVariable(IsolatedClipboardBackend.DirectoryVariable, clipboard);
        try
        {
            using var run = new Run();
            run.AddEmail("arrive@example.com");
            string userId;
            lock (run.Relay.State.Gate)
                run.Relay.State.UpsertDevice("peer-device", userId = run.Relay.State.Users.Values.Single(u => u.Email == "arrive@example.com").Id, "Peer", "linux", isAgent: false);
            run.Click("NavDevices");
            run.Click("NavHome");
            run.Get<CheckBox>("ClipboardSyncCheckBox").IsChecked = true;
            Run.Pump(3000);

            // The peer's copy reaches the relay.
            lock (run.Relay.State.Gate)
            {
                // The event id is one past the current count, and its user is the account's id
                // captured in the upsert above.
                run.Relay.State.ClipboardEvents.Add(new RelayServer.ClipboardEvent(run.Relay.State.ClipboardEvents.Count + 1, userId, "linux",
                    "peer-device", "copied on the peer", "text/plain", "", false, "peer-1", 0, DateTimeOffset.UtcNow));
                run.Relay.State.SignalChange();
            }

            // The body names the device by its display name "Peer", not by its id "peer-device".
            Run.WaitFor(() => run.Get<TextBlock>("InAppNotificationBody").Text == "Received from Peer.", 60);
            Assert.Equal("Clipboard", run.Get<TextBlock>("InAppNotificationTitle").Text);
            // The text arriving from the peer is written to clipboard-text.txt inside the
            // redirected folder.
            Assert.Equal("copied on the peer", File.ReadAllText(Path.Combine(clipboard, "clipboard-text.txt")));
        }
        finally
        {
            Environment.SetEnvironmentVariable(IsolatedClipboardBackend.DirectoryVariable, null);
            Directory.Delete(clipboard, true);
        }
    }
}
