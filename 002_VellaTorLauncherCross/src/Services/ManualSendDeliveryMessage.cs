using VellaTor.Core.Localization;

namespace VellaTor.Launcher.Cross.Services;

/// <summary>The Send screen's line about a sent file while its delivery is followed, and when it ends.</summary>
internal static class ManualSendDeliveryMessage
{
    /// <summary>Sent to an own device: waiting on it, on its keys, or for it to come back online.</summary>
    internal static string Waiting(string fileName, string? deviceName, bool isOnline, string? statusText, string? statusLabel, bool keyStoreBlocked)
    {
        var device = Device(deviceName);
        // A blocked key store matters only while the device is reachable or its presence unknown.
        if (keyStoreBlocked && (isOnline || statusLabel == "UNKNOWN"))
            return Loc.TF("Send_SentWaitingDeviceKeys", fileName, device);
        if (!isOnline && !string.IsNullOrWhiteSpace(statusText))
            return Loc.TF("Send_SentWaitingOffline", fileName, device, statusText);
        return Loc.TF("Send_SentWaitingDevice", fileName, device);
    }

    /// <summary>Offered to a contact; their presence is used only while the contact list is fresh.</summary>
    internal static string OfferedToContact(string fileName, string? contactName, ContactPresence presence, ContactSnapshotHealth health)
    {
        var contact = string.IsNullOrWhiteSpace(contactName) ? Loc.T("Transfers_Offers_UnknownSender") : contactName;
        if (health == ContactSnapshotHealth.Fresh)
        {
            if (presence == ContactPresence.Online) return Loc.TF("Send_OfferedToContactOnline", fileName, contact);
            if (presence == ContactPresence.Offline) return Loc.TF("Send_OfferedToContactOffline", fileName, contact);
        }
        return Loc.TF("Send_OfferedToContact", fileName, contact);
    }

    internal static string Declined(string fileName, string? name) => Loc.TF("Send_DeliveryDeclined", fileName, Device(name));

    internal static string Expired(string fileName, string? deviceName) => Loc.TF("Send_DeliveryExpired", fileName, Device(deviceName));

    internal static string Withdrawn(string fileName, string? name) => Loc.TF("Send_DeliveryWithdrawn", fileName, Device(name));

    private static string Device(string? name) => string.IsNullOrWhiteSpace(name) ? Loc.T("Send_DeliveryRecipientFallback") : name.Trim();
}
