namespace VellaTor.Launcher.Cross.Services.ContactClipboard;

/// <summary>Wire values of an offer's direction as seen from this device.</summary>
internal static class ShareOfferDirections
{
    public const string Incoming = "incoming";
    public const string Outgoing = "outgoing";
}
