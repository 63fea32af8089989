using Avalonia.Threading;
using VellaTor.Launcher.Cross.Diagnostics;
using VellaTor.Launcher.Cross.Services.ContactClipboard;

namespace VellaTor.Launcher.Cross;

// Background passes beside the contact clipboard poll: sender labels and contact key checks.
public partial class MainWindow
{
    private static readonly TimeSpan ContactClipboardRescanEvery = TimeSpan.FromSeconds(30);
    private static readonly TimeSpan ContactClipboardSecurityWatchEvery = TimeSpan.FromSeconds(60);

    /// <summary>
    /// Re-labels the offer and history rows every 30 s while the poll lifetime lives, so a sender
    /// whose contact entry arrives later gets its name. Only one such loop runs; the flag is
    /// cleared when it ends.
    /// </summary>
    private async Task ContactClipboardRescanLoopAsync(CancellationTokenSource lifetime)
    {
        try
        {
            while (!lifetime.IsCancellationRequested)
            {
                await Task.Delay(ContactClipboardRescanEvery, lifetime.Token);
                await Dispatcher.UIThread.InvokeAsync(RefreshContactClipboardDisplayLabels);
            }
        }
        catch (OperationCanceledException)
        {
        }
        finally
        {
            await Dispatcher.UIThread.InvokeAsync(() => _contactClipboardRescanLoopRunning = false);
        }
    }

    /// <summary>
    /// Every 60 s while the poll identity holds, re-inspects the key of each sender with an offer
    /// shown and holds or releases its offers accordingly.
    /// </summary>
    private async Task ContactClipboardSecurityWatchLoopAsync(
        ContactClipboardCoordinator coordinator,
        ContactClipboardPollLifetime lifetime,
        string deviceId,
        AccountParticipantBinding? participantGeneration,
        long accountGeneration)
    {
        bool Current() => IsCurrentContactClipboardPollIdentity(lifetime, deviceId, participantGeneration, accountGeneration);
        try
        {
            while (Current())
            {
                await Task.Delay(ContactClipboardSecurityWatchEvery, lifetime.Token);
                var senders = await Dispatcher.UIThread.InvokeAsync(() => _contactClipboardOffers
                    .GroupBy(pair => pair.Value.ParsedSenderId)
                    .Select(group => (ContactUserId: ResolveContactUserId(group.Key), OfferIds: group.Select(pair => pair.Key).ToArray()))
                    .Where(sender => !string.IsNullOrWhiteSpace(sender.ContactUserId))
                    .ToList());
                foreach (var sender in senders)
                {
                    var snapshot = await coordinator.GetSecuritySnapshotAsync(deviceId, sender.ContactUserId, lifetime.Token);
                    await Dispatcher.UIThread.InvokeAsync(() =>
                    {
                        if (!Current()) return;
                        foreach (var offerId in sender.OfferIds)
                            ApplyContactClipboardSecuritySnapshot(offerId, snapshot);
                    });
                }
                if (senders.Count > 0)
                    await Dispatcher.UIThread.InvokeAsync(() => { if (Current()) LoadAllContactOffers(); });
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex) when (ex is HttpRequestException or IOException)
        {
            DiagLog.Warn("CONTACT-CLIPBOARD", "security watch stopped: " + ex.GetType().Name);
        }
    }
}
