/*
 * A headless window on a fresh profile is pumped until the onboarding overlay shows, and the email
 * step of its sign-in view must then be what appears.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using VellaTor.Launcher.Cross;
using VellaTor.Launcher.Cross.Controls;
using Xunit;

namespace VellaTor.Tests.Launcher.Views;

[Collection("VELLATOR_APPDATA_DIR")]
public class FirstRunOnboardingTests
{
    [AvaloniaFact]
    public void A_fresh_profile_starts_on_the_onboarding_email_step() => HeadlessWindow.WithWindow((window, _) =>
    {
        // No relay listens, so the first-run mint fails and retries.
        var overlay = window.FindControl<Grid>("OnboardingOverlay")!;
        var deadline = DateTime.UtcNow.AddSeconds(30);
        // The overlay appears only after asynchronous startup, so queued UI jobs are run in 20 ms
        // steps for up to 30 seconds; on timeout the asserts below fail rather than hang.
        while (!overlay.IsVisible && DateTime.UtcNow < deadline)
        {
            Dispatcher.UIThread.RunJobs();
            Thread.Sleep(20);
        }

        var view = window.FindControl<EmailSignInView>("OnboardingSignInView")!;
        Assert.True(overlay.IsVisible);
        Assert.True(view.IsEffectivelyVisible);
        Assert.True(view.FindControl<StackPanel>("EmailPanel")!.IsEffectivelyVisible);
        Assert.Equal("Send code", view.FindControl<Button>("SendCodeButton")!.Content);
    });
}
