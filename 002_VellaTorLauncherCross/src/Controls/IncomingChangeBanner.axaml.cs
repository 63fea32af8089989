using Avalonia.Controls;
using Avalonia.Interactivity;
using VellaTor.Launcher.Cross.ViewModels;

namespace VellaTor.Launcher.Cross.Controls;

// In-page incoming-change banner drawn as a quiet 1px-hairline callout.
// Show/Dismiss delegate to the VM.
public partial class IncomingChangeBanner : UserControl
{
    public IncomingChangeBanner()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Null when the DataContext is another type, so both buttons then do nothing.
    /// </summary>
    private IncomingChangeBannerViewModel? Model => DataContext as IncomingChangeBannerViewModel;

    private void ShowClicked(object? sender, RoutedEventArgs e)
    {
        Model?.Show();
        // Marked handled so the click stops bubbling to ancestors.
        e.Handled = true;
    }

    private void DismissClicked(object? sender, RoutedEventArgs e)
    {
        Model?.Dismiss();
        e.Handled = true;
    }
}
