using CommunityToolkit.Mvvm.ComponentModel;
using VellaTor.Core.Localization;
using VellaTor.Launcher.Cross.Services;

namespace VellaTor.Launcher.Cross;

public sealed partial class TransferViewModel
{
    /// <summary>Counterparty email shown on the row; blank for links.</summary>
    public string CounterpartEmailText => IsLink ? "" : ViewModels.ContactEmailLine.Inline(CounterpartEmail, DeviceName);

    public bool IsPublicLinkAudience { get; set; }

    /// <summary>
    /// Blank when DeviceName is blank, even for account-history rows.
    /// </summary>
    public string DeviceLabel => string.IsNullOrWhiteSpace(DeviceName)
        ? ""
        : Direction == TransferDirection.Account
            ? Loc.T("Transfers_AccountHistory")
            : Loc.TF(IsReceived ? "Transfers_Device_From" : "Transfers_Device_To", DeviceName);

    /// <summary>Overrides SizeText at display time, e.g. with a whole batch's size. Null (the default) falls back to the row's
    /// own stored SizeText.</summary>
    internal Func<string>? SizeTextSource { get; set; }

    /// <summary>Expiry countdown, or the expired notice, relative to the presentation clock.</summary>
    public string ExpiryText
    {
        get
        {
            return ContactOfferPresentation.FormatExpiry(ExpiresAtUtc, _presentationNow ?? DateTimeOffset.UtcNow);
        }
    }

    /// <summary>
    /// The pattern binds before &amp;&amp;, so this holds only for sent rows that are Waiting or
    /// Active and have non-blank expiry text.
    /// </summary>
    public bool HasExpiryText => IsSent && ActivityStatus is TransferActivityStatus.Waiting or TransferActivityStatus.Active && !string.IsNullOrWhiteSpace(ExpiryText);
}
