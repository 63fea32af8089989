using VellaTor.Launcher.Cross.ViewModels;

namespace VellaTor.Launcher.Cross;

// The incoming side's view of the clipboard settings.
public partial class MainWindow
{
    // Null until the clipboard service exists.
    private IncomingViewModel? _incomingViewModel =>
        _clipboardSync is { } clipboard ? new IncomingViewModel(new SettingsPaneViewModel(clipboard)) : null;
}
