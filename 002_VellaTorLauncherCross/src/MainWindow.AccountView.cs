namespace VellaTor.Launcher.Cross;

public partial class MainWindow
{
    /// <summary>Which account surface the window shows: this device's own, or one opened from another account.</summary>
    private enum UiMode
    {
        Private,
        Public,
    }

    private UiMode _uiMode = UiMode.Private;

    /// <summary>
    /// Applies the account state to the account surface. forcePrivate moves the window back onto this
    /// device's own surface unless keepView holds a surface the user opened; the account status is
    /// refreshed either way.
    /// </summary>
    private void ApplyAccountView(bool forcePrivate, bool keepView)
    {
        if (forcePrivate && !keepView) _uiMode = UiMode.Private;
        RefreshAccountStatus();
    }
}
