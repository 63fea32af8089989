using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using VellaTor.Launcher.Cross.Controls;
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
}
