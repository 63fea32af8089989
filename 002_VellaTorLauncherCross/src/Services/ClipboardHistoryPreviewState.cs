using CommunityToolkit.Mvvm.ComponentModel;
using VellaTor.Core.Localization;

namespace VellaTor.Launcher.Cross.Services;

/// <summary>
/// The clipboard preview of one transfer row. Configure makes it visible with a loader; the content is
/// read only while the row is expanded, dropped again on collapse, and every load ends with Retire or
/// with the account lifetime it was configured under.
/// </summary>
public sealed partial class ClipboardHistoryPreviewState : ObservableObject
{
    private Func<CancellationToken, Task<ClipboardHistoryPreview>>? _loader;
    private CancellationToken _accountLifetime;
    private CancellationTokenSource? _load;
    private ClipboardHistorySource? _source;

    [ObservableProperty] private bool _isVisible;
    [ObservableProperty] private bool _isLoading;
    [ObservableProperty] private ClipboardHistoryPreview? _preview;
    [ObservableProperty] private string _message = "";

    /// <summary>
    /// Follows the row's history: a different source, or one that no longer offers a preview for this
    /// status, retires what was configured for the old one.
    /// </summary>
    public void ApplyHistory(ClipboardHistorySource? source, string? status)
    {
        if (!Equals(source, _source) || !ClipboardHistorySource.OffersPreview(source, status))
            Retire();
        _source = source;
    }

    public void Configure(
        Func<CancellationToken, Task<ClipboardHistoryPreview>> loader,
        CancellationToken accountLifetime)
    {
        CancelLoad();
        ReleasePreview();
        _loader = loader;
        _accountLifetime = accountLifetime;
        IsVisible = true;
        Relocalize();
    }

    public async Task SetExpandedAsync(bool expanded)
    {
        if (!expanded)
        {
            // A collapsed row keeps no decoded content in memory.
            CancelLoad();
            ReleasePreview();
            Relocalize();
            return;
        }
        if (!IsVisible || _loader is not { } loader || Preview is not null || IsLoading
            || _accountLifetime.IsCancellationRequested)
            return;
        var load = CancellationTokenSource.CreateLinkedTokenSource(_accountLifetime);
        _load = load;
        IsLoading = true;
        Relocalize();
        ClipboardHistoryPreview? result = null;
        try
        {
            result = await loader(load.Token);
        }
        catch (OperationCanceledException) when (load.IsCancellationRequested)
        {
        }
        catch (Exception)
        {
            result = ClipboardHistoryPreview.Unavailable();
        }
        // A load that was cancelled or replaced while it ran does not publish its content.
        if (!ReferenceEquals(_load, load) || load.IsCancellationRequested)
        {
            result?.Dispose();
            return;
        }
        _load = null;
        load.Dispose();
        IsLoading = false;
        Preview = result ?? ClipboardHistoryPreview.Unavailable();
        Relocalize();
    }

    /// <summary>Hides the preview and drops its loader and content; idempotent.</summary>
    public void Retire()
    {
        CancelLoad();
        ReleasePreview();
        _loader = null;
        IsVisible = false;
        Message = "";
    }

    public void Relocalize() => Message = !IsVisible
        ? ""
        : IsLoading
            ? Loc.T("Transfers_ClipboardPreview_Loading")
            : Preview is null
                ? ""
                : !Preview.Available
                    ? Loc.T("Transfers_ClipboardPreview_Unavailable")
                    : Preview.Truncated
                        ? Loc.T("Transfers_ClipboardPreview_Truncated")
                        : "";

    private void CancelLoad()
    {
        var load = _load;
        _load = null;
        IsLoading = false;
        if (load is null)
            return;
        load.Cancel();
        load.Dispose();
    }

    private void ReleasePreview()
    {
        var preview = Preview;
        Preview = null;
        preview?.Dispose();
    }
}
