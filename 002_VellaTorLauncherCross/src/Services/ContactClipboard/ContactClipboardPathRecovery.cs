using VellaTor.Core.Network;

namespace VellaTor.Launcher.Cross.Services.ContactClipboard;

/// <summary>Why a contact clipboard transfer went over the relay instead of a pairing link.</summary>
internal static class ContactClipboardPathRecovery
{
    /// <summary>
    /// The fallback code when no pairing link is up, by the physical link this device has: none,
    /// or a LAN link (Ethernet, Wi-Fi, other) that is not a pairing proof.
    /// </summary>
    public static string NoLinkCode(LocalNetwork.LinkState state) => state switch
    {
        LocalNetwork.LinkState.NoLink => "path.no_link",
        LocalNetwork.LinkState.Ethernet => "path.lan_ethernet_unpaired",
        LocalNetwork.LinkState.Wireless => "path.lan_wireless_unpaired",
        _ => "path.lan_other_unpaired",
    };
}
