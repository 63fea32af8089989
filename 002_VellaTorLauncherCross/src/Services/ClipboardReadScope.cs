using Avalonia.Input;
using Avalonia.Input.Platform;

namespace VellaTor.Launcher.Cross.Services;

/// <summary>One read of the clipboard content; disposing it releases what the provider handed out.</summary>
internal sealed class ClipboardReadScope : IDisposable
{
    private ClipboardReadScope(IAsyncDataTransfer? data) => Data = data;

    /// <summary>The clipboard content, or null when the clipboard is empty.</summary>
    public IAsyncDataTransfer? Data { get; }

    /// <summary>Whether disposing the scope releases the content (a captured copy must not outlive it).</summary>
    public bool OwnsData => Data is IDisposable;

    /// <summary>
    /// The clipboard's content; with the QA clipboard isolation on, the isolated clipboard's text
    /// stands in for the OS clipboard, as it does for every other clipboard reader.
    /// </summary>
    public static async Task<ClipboardReadScope> OpenAsync(IClipboard clipboard)
    {
        if (!IsolatedClipboardBackend.IsEnabled) return new(await clipboard.TryGetDataAsync());
        if (IsolatedClipboardBackend.TryGetText() is not { } text) return new(null);
        var isolated = new DataTransfer();
        isolated.Add(DataTransferItem.Create(DataFormat.Text, text));
        return new(isolated);
    }

    public static async Task<IReadOnlyList<DataFormat>> ReadFormatsAsync(IClipboard clipboard)
        => await clipboard.GetDataFormatsAsync() ?? [];

    /// <summary>The plain text on the clipboard, or null when there is none.</summary>
    public static async Task<string?> ReadTextAsync(IClipboard clipboard)
    {
        using var scope = await OpenAsync(clipboard);
        return scope.Data is null ? null : await scope.Data.TryGetTextAsync();
    }

    public void Dispose() => (Data as IDisposable)?.Dispose();
}
