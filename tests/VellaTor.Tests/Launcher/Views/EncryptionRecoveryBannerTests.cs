/*
 * Drives MainWindow's private recovery methods by reflection. It checks the encryption-recovery
 * banner in the dashboard, manual send and transfers views together.
 */
using System.Reflection;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using VellaTor.Launcher.Cross;
using VellaTor.Launcher.Cross.Controls;
using Xunit;

namespace VellaTor.Tests.Launcher.Views;

[Collection("VELLATOR_APPDATA_DIR")]
public class EncryptionRecoveryBannerTests
{
    [AvaloniaFact]
    public void The_recovery_banner_shows_only_while_a_recovery_need_is_set() => HeadlessWindow.WithWindow((window, _) =>
    {
        const BindingFlags Private = BindingFlags.Instance | BindingFlags.NonPublic;
        var banners = new[] { "_dashboard", "_manualSendView", "_transfersView" }
            .Select(f => ((Control)typeof(MainWindow).GetField(f, Private)!.GetValue(window)!)
                .FindControl<StateBannerView>("EncryptionRecoveryBanner")!)
            .ToArray();
        void Pump()
        {
            // Ten rounds of running queued UI jobs with 20 ms pauses, about 200 ms in all, let the
            // banner updates take effect.
            for (var i = 0; i < 10; i++) { Dispatcher.UIThread.RunJobs(); Thread.Sleep(20); }
        }
        Pump();
        Assert.All(banners, b => Assert.False(b.IsVisible));

        // A signed-in owner: the recovery need belongs to the account's transfer context.
        typeof(MainWindow).GetField("_verifiedUserId", Private)!.SetValue(window, "u-recovery");
        // The user id is set just before the capture, so the captured context belongs to a
        // signed-in owner.
        var owner = typeof(MainWindow).GetMethod("CaptureTransferContext", Private)!.Invoke(window, null);
        // The need is set with a reason code and that context; all three banners then show with a
        // "Check" action.
        typeof(MainWindow).GetMethod("SetEncryptionRecoveryRequired", Private)!
            .Invoke(window, ["manual_e2e_local_rekey_required", owner]);
        Pump();
        Assert.All(banners, b =>
        {
            Assert.True(b.IsVisible);
            Assert.Equal("Check", b.ActionText);
        });

        // Clearing takes no owner and hides all three banners again.
        typeof(MainWindow).GetMethod("ClearEncryptionRecoveryRequired", Private)!.Invoke(window, null);
        Pump();
        Assert.All(banners, b => Assert.False(b.IsVisible));
    });
}
