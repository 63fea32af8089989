using Avalonia.Threading;
using VellaTor.Core.Localization;
using VellaTor.Launcher.Cross.Services;
using VellaTor.Launcher.Cross.Services.ContactClipboard;

namespace VellaTor.Launcher.Cross;

// Readiness re-checks after a key became usable, the relay-path banner, the transfer queue and the
// per-offer acknowledgement ledger the incoming rows consult.
public partial class MainWindow
{
    /// <summary>Offers whose acknowledgement settled on this device, by account-scoped key; they show as history.</summary>
    private sealed class ContactClipboardAcknowledgementLedger
    {
        private readonly HashSet<string> _settled = new(StringComparer.Ordinal);

        public bool ShouldArchive(string key)
        {
            lock (_settled) return _settled.Contains(key);
        }

        public void Reset()
        {
            lock (_settled) _settled.Clear();
        }
    }

    private readonly ContactClipboardAcknowledgementLedger _contactClipboardAcknowledgements = new();

    /// <summary>One offer under one relay, account and device.</summary>
    private static string ContactClipboardAcknowledgementKey(TransferOperationContext context, ContactClipboardOfferDto offer) =>
        string.Join('|', ContactClipboardHistoryRecord.RelayForContext(context), context.OwnerAccountId ?? string.Empty,
            context.DeviceId, offer.OfferId);

    /// <summary>The acknowledgement a pull sent itself, which outranks the offer's stored state.</summary>
    private static string? AcknowledgementOf(ContactClipboardPullOutcome outcome) => outcome.Acknowledgement;

    /// <summary>The queue of transfers to other devices, when one is registered.</summary>
    private ITransferQueue? _transferQueue => ServiceLocator.GetOptional<ITransferQueue>();

    /// <summary>
    /// After a key became usable, the checks behind the ready banners run again: the own-key ready
    /// check is re-armed and the contact projection (send targets) refreshed.
    /// </summary>
    private void RaiseReadySetupChecks()
    {
        if (_isClosing) return;
        _ownDeviceKeySession.RearmReadyCheck();
        _ = RefreshContactProjectionAsync();
    }

    /// <summary>Warns while the relay address is plain http to anything but this machine; re-rendered on language change.</summary>
    private void RefreshSecurePathBanner()
    {
        if (!Dispatcher.UIThread.CheckAccess())
        {
            Dispatcher.UIThread.Post(RefreshSecurePathBanner);
            return;
        }
        var insecure = Uri.TryCreate(_auth.ServerUrl, UriKind.Absolute, out var relay)
            && relay.Scheme == Uri.UriSchemeHttp && !relay.IsLoopback;
        securePathBanner.IsVisible = insecure;
        securePathBanner.Text = insecure ? Loc.T("Banner_RelayPathNotSecure") : string.Empty;
    }
}
