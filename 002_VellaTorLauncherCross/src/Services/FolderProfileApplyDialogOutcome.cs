namespace VellaTor.Launcher.Cross.Services;

/// <summary>How one "copy this device's folders" press ended, as the folder profile picker shows it.</summary>
public sealed record FolderProfileApplyDialogOutcome(bool Applied, bool Closes, string? Message)
{
    /// <summary>The selection was copied; the picker closes.</summary>
    public static FolderProfileApplyDialogOutcome Done { get; } = new(true, true, null);

    /// <summary>The sign-in attempt the picker belongs to ended; the picker closes without a message.</summary>
    public static FolderProfileApplyDialogOutcome Abandoned { get; } = new(false, true, null);

    /// <summary>Nothing was copied; the picker stays open and shows <paramref name="message"/>.</summary>
    public static FolderProfileApplyDialogOutcome Refused(string message) => new(false, false, message);
}
