using System.Collections.ObjectModel;
using System.ComponentModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using VellaTor.Launcher.Cross.Services;
using VellaTor.Launcher.Cross.Models;
using VellaTor.Core.Localization;

namespace VellaTor.Launcher.Cross.ViewModels;

/// <summary>One person in the folder-scope checklist.</summary>
public sealed class FolderScopeContactViewModel : INotifyPropertyChanged
{
    private bool _isChecked;

    public event PropertyChangedEventHandler? PropertyChanged;

    public string ContactUserId { get; init; } = string.Empty;
    public string DisplayName { get; init; } = string.Empty;
    public string Detail { get; init; } = string.Empty;
    public bool HasDetail
        => !string.IsNullOrWhiteSpace(Detail);
    /// <summary>
    /// Takes the first UTF-16 character of the trimmed name; "?" when blank.
    /// </summary>
    public string Initial
    {
        get => _initial ?? (string.IsNullOrWhiteSpace(DisplayName)
            ? "?"
            : DisplayName.Trim()[..1].ToUpperInvariant());
        // A row built from a contact takes the contact's own initial; otherwise it comes from DisplayName.
        init => _initial = value;
    }
    private readonly string? _initial;
    /// <summary>The avatar colour of the row's contact.</summary>
    public string? Tint { get; init; }
    public AccountAvatarDisplayState? Avatar { get; init; }
    /// <summary>What the row's toggle does to the contact's assignment (share it, or remove the member).</summary>
    public MemberAssignmentAction AssignmentAction { get; set; }
    public bool HasExistingAccess
        => ExistingState is MembershipState.Active or MembershipState.Pending;

    /// <summary>Already-decided rows have no checkbox at all.</summary>
    public bool CanToggle
        => !HasExistingAccess;

    /// <summary>Already-granted/pending contacts are ticked and locked on (no checkbox to untick, and
    /// they are never a "new grant").</summary>
    public bool IsChecked
    {
        // Rows with existing access always read as ticked, even though the backing field stays
        // false.
        get => _isChecked || HasExistingAccess;
        set
        {
            // ExistingState is init-only, so locked rows stay locked. Only a real change on a
            // togglable row raises PropertyChanged.
            if (HasExistingAccess || _isChecked == value)
                return;
            _isChecked = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsChecked)));
        }
    }
    /// <summary>
    /// Reads the backing field, so only boxes ticked by the user count, never locked rows.
    /// </summary>
    public bool IsNewGrant
        => _isChecked && !HasExistingAccess;
    public MembershipState ExistingState { get; init; } = MembershipState.None;
    public string Handle { get; init; } = string.Empty;
    /// <summary>Set on a member whose assignment was rejected: kept as a "Removed from folder" row.</summary>
    public bool IsRemovedFromFolder { get; set; }
    public Avalonia.Media.IBrush? StatusBrush { get; set; }
    /// <summary>The revoke a member row submits when the operator removes it.</summary>
    public MembershipChangeOperation? RemoveOperation { get; set; }
}

public partial class FoldersViewModel : ObservableObject
{
    private readonly IFolderCatalog _catalog;

    /// <summary>
    /// Exposes the catalog's collection itself, so catalog changes show up directly.
    /// </summary>
    public ReadOnlyObservableCollection<FolderViewModel> Folders => _catalog.Folders;

    /// <summary>
    /// Resolves the catalog through ServiceLocator; the other constructor takes it directly.
    /// </summary>
    public FoldersViewModel()
        : this(ServiceLocator.Get<IFolderCatalog>())
    {
    }

    public FoldersViewModel(IFolderCatalog catalog)
    {
        _catalog = catalog;
    }

    /// <summary>
    /// The toolkit generates an async AddCommand with a string parameter from this method; Remove
    /// gets RemoveCommand the same way.
    /// </summary>
    [RelayCommand]
    public Task Add(string localPath)
        => _catalog.AddAsync(localPath);

    [RelayCommand]
    public Task Remove(string folderId)
        => _catalog.RemoveAsync(folderId);
}
