namespace VellaTor.Launcher.Cross.ViewModels;

/// <summary>
/// What kind of receiver a manual send is addressed to.
/// </summary>
public enum ManualSendTargetKind
{
    /// <summary>
    /// None marks that no receiver has been chosen.
    /// </summary>
    None,
    Device,
    Contact,
}

/// <summary>
/// The receiver of a manual send: either a device id or a trusted contact's user id, with a name to show.
/// </summary>
public readonly record struct ManualSendTarget(ManualSendTargetKind Kind, string Id, string DisplayName)
{
    public static ManualSendTarget Device(string deviceId, string displayName) =>
        new(ManualSendTargetKind.Device, deviceId, displayName);

    public static ManualSendTarget Contact(string contactUserId, string displayName) =>
        new(ManualSendTargetKind.Contact, contactUserId, displayName);

    /// <summary>
    /// Uses empty strings, not null, for Id and DisplayName.
    /// </summary>
    public static readonly ManualSendTarget None = new(ManualSendTargetKind.None, string.Empty, string.Empty);

    /// <summary>
    /// A kind alone is not enough: an empty or whitespace-only Id leaves the target unset.
    /// </summary>
    public bool IsSet => Kind != ManualSendTargetKind.None && !string.IsNullOrWhiteSpace(Id);
    public bool IsContact => Kind == ManualSendTargetKind.Contact;

    /// <summary>The exact receiver_device_id a device target carries, empty for anything else.</summary>
    public string ReceiverDeviceId => Kind == ManualSendTargetKind.Device ? Id : string.Empty;

    /// <summary>The recipient_user_id a contact target carries, null for anything else.</summary>
    public string? RecipientUserId => Kind == ManualSendTargetKind.Contact ? Id : null;
}
