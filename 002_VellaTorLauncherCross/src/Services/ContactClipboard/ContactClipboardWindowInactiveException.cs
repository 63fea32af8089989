namespace VellaTor.Launcher.Cross.Services.ContactClipboard;

/// <summary>
/// The contact window lost its right to write the clipboard (closed or no longer active) while an
/// apply was running; the apply stops like a cancellation.
/// </summary>
internal sealed class ContactClipboardWindowInactiveException(CancellationToken cancellationToken)
    : OperationCanceledException("The contact clipboard window is no longer active.", cancellationToken);
