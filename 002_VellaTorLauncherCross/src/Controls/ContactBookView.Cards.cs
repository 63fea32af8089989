using VellaTor.Launcher.Cross.ViewModels;

namespace VellaTor.Launcher.Cross.Controls;

public partial class ContactBookView
{
    /// <summary>
    /// The rendered cards already show exactly these contacts in this order with the same state
    /// (card value equality), so the list can keep its controls.
    /// </summary>
    private static bool SameContactCards(IReadOnlyList<ContactCardViewModel>? current, IReadOnlyList<ContactCardViewModel> next)
        => current is not null && current.Count == next.Count && current.SequenceEqual(next);
}
