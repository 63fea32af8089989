using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Markup.Xaml;
using Avalonia.Markup.Xaml.XamlIl.Runtime;
using Avalonia.Platform.Storage;
using VellaTor.Launcher.Cross.ViewModels;

namespace VellaTor.Launcher.Cross.Controls;

// File picking, batch reset, the failure Close and the destination rows of the Send screen.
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

    /// <summary>The destination rails' rows: a device row per own device, the contact row (XamlClosure_11.Build_4) per contact.</summary>
    private void UseDestinationRowTemplates()
    {
        TargetDevicesList.ItemTemplate = new FuncDataTemplate<DeviceViewModel>((_, _) => BuildTargetDeviceRow());
        TargetContactsList.ItemTemplate = new FuncDataTemplate<SendContactTargetViewModel>((_, _) => (Control)XamlClosure_11.Build_4(new RowServices(this)));
    }

    /// <summary>What a row builder asks of its XAML context: this view as the root (its click handlers), and the view and the app as the resource parents.</summary>
    private sealed class RowServices(SendView view) : IServiceProvider, IRootObjectProvider, IAvaloniaXamlIlParentStackProvider
    {
        public object RootObject => view;
        public object IntermediateRootObject => view;
        public IEnumerable<object> Parents => Application.Current is { } app ? [view, app] : [view];
        public object? GetService(Type serviceType) => serviceType.IsInstanceOfType(this) ? this : null;
    }
}
