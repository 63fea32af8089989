using Avalonia.Platform.Storage;

namespace VellaTor.Launcher.Cross.Controls;

// File picking, batch reset and the failure Close of the Send screen.
public partial class SendView
{
    /// <summary>Any file can be sent, so the picker offers every type.</summary>
    private static IReadOnlyList<FilePickerFileType> BuildFilePickerTypes() => [FilePickerFileTypes.All];

    /// <summary>
    /// Before the batch's files change, the last send's result, retry and status leave the screen;
    /// with <paramref name="clearFiles"/> its upload progress row goes too. Nothing changes while a send runs.
    /// </summary>
    private Task ResetThisBatchAsync(bool clearFiles)
    {
        if (_sendInFlight) return Task.CompletedTask;
        BeginDraftEdit();
        if (clearFiles) ClearFileUploadProgress();
        return Task.CompletedTask;
    }

    /// <summary>The failure's Close: the status banner goes (a running send keeps its progress).</summary>
    private void CloseSendStatusClicked(object? sender, Avalonia.Interactivity.RoutedEventArgs e) => ClearSendStatus();
}
