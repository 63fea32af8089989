namespace VellaTor.Launcher.Cross;

// Toasts with a weight: an informational card or a warning (attention) card.
public partial class MainWindow
{
    private enum ToastKind
    {
        Info,
        Warning,
    }

    private void ShowToast(string title, string message, ToastKind kind)
    {
        if (kind == ToastKind.Warning)
            ShowFailureToast(title, message);
        else
            ShowToast(title, message);
    }
}
