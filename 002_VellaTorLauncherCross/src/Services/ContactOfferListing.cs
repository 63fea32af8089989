using System.Collections.Generic;
using VellaTor.Launcher.Cross.ViewModels;

namespace VellaTor.Launcher.Cross.Services;

/// <summary>
/// Removes a handled offer from the contact sidebar's offered-files list by transfer id,
/// independent of the lifetime of the control that shows it.
/// </summary>
internal static class ContactOfferListing
{
    public static bool RemoveHandled(
        IList<ContactOfferViewModel> offers,
        string transferId)
    {
        // Scans from the end and stops at the first hit, so only the last matching offer is
        // removed. Earlier duplicates stay.
        for (var index = offers.Count - 1; index >= 0; index--)
        {
            if (System.StringComparer.Ordinal.Equals(offers[index].Id, transferId))
            {
                offers.RemoveAt(index);
                return true;
            }
        }
        return false;
    }
}
