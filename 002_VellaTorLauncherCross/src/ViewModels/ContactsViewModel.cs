/*
 * Exposes the contact book's live Contacts collection and forwards invite and revoke to it as
 * toolkit-generated async commands. The parameterless constructor resolves the book through
 * ServiceLocator.
 */
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using VellaTor.Launcher.Cross.Services;

namespace VellaTor.Launcher.Cross.ViewModels;

public partial class ContactsViewModel : ObservableObject
{
    private readonly IContactBook _book;
    public ReadOnlyObservableCollection<MemberViewModel> Contacts => _book.Contacts;

    public ContactsViewModel() : this(ServiceLocator.Get<IContactBook>()) { }
    public ContactsViewModel(IContactBook book) => _book = book;

    [RelayCommand]
    public Task Invite(string email) => _book.InviteAsync(email);

    [RelayCommand]
    public Task Revoke(string memberId) => _book.RevokeAsync(memberId);
}
