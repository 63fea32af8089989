using Avalonia;
using Avalonia.Headless;

[assembly: Avalonia.Headless.AvaloniaTestApplication(typeof(VellaTor.Tests.Launcher.Views.HeadlessTestApp))]

namespace VellaTor.Tests.Launcher.Views;

/// <summary>The launcher's own App (theme and resources of App.axaml) on the headless platform.</summary>
public static class HeadlessTestApp
{
    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<VellaTor.Launcher.Cross.App>().UseHeadless(new AvaloniaHeadlessPlatformOptions());
}
