using System;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using VellaTor.Launcher.Cross.Services;

namespace VellaTor.Launcher.Cross.ViewModels;

/// <summary>
/// Action hub. Flow: pick a target peer, pick a file, queue it.
/// </summary>
public partial class SendViewModel : ObservableObject
{
    private readonly IDeviceCatalog _devices;
    private readonly ITransferQueue _queue;

    /// <summary>
    /// All eligible peers. The selector shows them all (online and offline);
    /// the CanSend gate requires the selected peer to be online.
    /// </summary>
    public ReadOnlyObservableCollection<DeviceViewModel> Peers => _devices.Devices;

    /// <summary>
    /// Raising CanSend here lets anything bound to it re-check when the peer changes.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanSend))]
    private DeviceViewModel? _selectedPeer;

    /// <summary>
    /// Filled by the file picker. Sending is gated on this being non-null.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanSend))]
    private string? _pendingFilePath;

    public bool CanSend =>
        SelectedPeer is { IsOnline: true } && !string.IsNullOrEmpty(PendingFilePath);

    /// <summary>
    /// Used by XAML's `d:DataContext="{d:DesignInstance Type=SendViewModel}"` preview support.
    /// Pulls live catalog + queue singletons from ServiceLocator.
    /// </summary>
    public SendViewModel()
        : this(ServiceLocator.Get<IDeviceCatalog>(), ServiceLocator.Get<ITransferQueue>())
    {
    }

    public SendViewModel(IDeviceCatalog devices, ITransferQueue queue)
    {
        _devices = devices;
        _queue = queue;
    }

    [RelayCommand]
    public async Task Send()
    {
        // The generated command has no CanExecute, so this check is the only thing blocking a send
        // with no online peer or no file.
        if (!CanSend)
        {
            return;
        }

        // The null-forgiving operators rely on the CanSend check just above.
        await _queue.EnqueueAsync(SelectedPeer!.DeviceId, PendingFilePath!);
        // Cleared only after the enqueue completes. If EnqueueAsync throws, the path stays so the
        // user can retry. Clearing it also turns CanSend false, so the same file is not queued
        // twice.
        PendingFilePath = null;
    }
}
