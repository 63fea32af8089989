using Avalonia;
using Avalonia.Headless;

[assembly: Avalonia.Headless.AvaloniaTestApplication(typeof(VellaTor.Tests.Launcher.Views.HeadlessTestApp))]

namespace VellaTor.Tests.Launcher.Views;

/// <summary>The Avalonia app the headless view tests run in.</summary>
public sealed class HeadlessTestApp : Application
{
    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<HeadlessTestApp>().UseHeadless(new AvaloniaHeadlessPlatformOptions());
}
