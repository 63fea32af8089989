/*
 * Mirrors the transfer queue for the transfers tab. The two collections pass straight through from
 * the queue, while the two counts are copied into observable properties and re-read together
 * whenever the queue raises CountsChanged.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using VellaTor.Launcher.Cross.Services;

namespace VellaTor.Launcher.Cross.ViewModels;

/// <summary>Transfers tab body. Observable collections bound directly into XAML.</summary>
public partial class TransfersViewModel : ObservableObject
{
    private readonly ITransferQueue _queue;

    public ReadOnlyObservableCollection<TransferViewModel> Active => _queue.Active;
    public ReadOnlyObservableCollection<TransferViewModel> Recent => _queue.Recent;

    [ObservableProperty] private int _activeCount;
    [ObservableProperty] private int _recentCount;

    public TransfersViewModel()
        : this(ServiceLocator.Get<ITransferQueue>())
    {
    }

    public TransfersViewModel(ITransferQueue queue)
    {
        _queue = queue;
        // Seeding the backing fields avoids change notifications during construction.
        _activeCount = queue.ActiveCount;
        _recentCount = queue.RecentCount;
        _queue.CountsChanged += (_, _) =>
        {
            ActiveCount = _queue.ActiveCount;
            RecentCount = _queue.RecentCount;
        };
    }
}
