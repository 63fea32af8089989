/*
 * Checks that a stray temporary file in the upload ledger folder makes the startup budget check
 * fail as LedgerLost. Agents then stay held and the window opens with the uploads-held banner.
 * Deleting the file and pressing Retry must hide the banner and mark the budget ready. The ledger
 * folder is redirected through VELLATOR_UPLOAD_LEDGER_DIR, which the finally block restores.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using VellaTor.Launcher.Cross;
using VellaTor.Launcher.Cross.Services;
using Xunit;

namespace VellaTor.Tests.Launcher.Views;

[Collection("VELLATOR_APPDATA_DIR")]
public class UploadsHeldBannerTests
{
    [AvaloniaFact]
    public void A_ledger_held_at_the_start_holds_the_agents_and_the_window_opens_with_its_banner_and_Retry()
    {
        // Kept so the finally block can put the variable back for later tests.
        var previous = Environment.GetEnvironmentVariable("VELLATOR_UPLOAD_LEDGER_DIR");
        var root = Directory.CreateTempSubdirectory("vt-ledger-").FullName;
        // Creates root/upload-ledger with an empty left-behind.tmp in it. While that file exists,
        // the startup check reports LedgerLost.
        var stray = Path.Combine(Directory.CreateDirectory(Path.Combine(root, "upload-ledger")).FullName, "left-behind.tmp");
        File.WriteAllText(stray, "");
        Environment.SetEnvironmentVariable("VELLATOR_UPLOAD_LEDGER_DIR", root);
        try
        {
            // The start's check (Program.Main) before the window opens.
            Assert.False(VellaTor.Launcher.Cross.Program.TryInitializeUploadBudget(out var kind, out _));
            Assert.Equal(UploadLedgerFailureKind.LedgerLost, kind);
            Assert.False(AgentProcessFactory.UploadBudgetReady);

            HeadlessWindow.WithWindow((window, _) =>
            {
                Assert.True(window.FindControl<Border>("UploadsHeldBanner")!.IsVisible);
                File.Delete(stray);
                window.FindControl<Button>("UploadsHeldRetryButton")!.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
                AccountSettingsWindowTests.Run.WaitFor(() => !window.FindControl<Border>("UploadsHeldBanner")!.IsVisible, 10);
                Assert.True(AgentProcessFactory.UploadBudgetReady);
            });
        }
        finally
        {
            File.Delete(stray);
            // If the test stopped before Retry succeeded, retries the ledger startup so a held
            // budget does not carry into other tests of the collection.
            if (!AgentProcessFactory.UploadBudgetReady) UploadLedgerStartup.RetryNow().GetAwaiter().GetResult();
            Environment.SetEnvironmentVariable("VELLATOR_UPLOAD_LEDGER_DIR", previous);
        }
    }
}
