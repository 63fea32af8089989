using VellaTor.Core.Localization;
using VellaTor.Core.Transfers;
using VellaTor.Launcher.Cross.Services;

namespace VellaTor.Launcher.Cross;

// Where a contact batch's recovery pages go: a toast that says how far the batch got.
public partial class MainWindow
{
    private ContactBatchRecoveryActions? _contactBatchActionsCore;

    private ContactBatchRecoveryActions _contactBatchActions => _contactBatchActionsCore ??= new ContactBatchRecoveryActions(pages =>
    {
        var slots = pages.BatchSlots.ToList();
        var delivered = slots.Count(slot => slot.State is "delivered" or "received" or "claimed" or "completed");
        ShowToast(pages.Title(), Loc.TF("Send_BatchDeliveredCount", delivered, slots.Count));
    });

    private sealed class ContactBatchRecoveryActions(Action<ManualBatchRecoveryPages> guide)
    {
        /// <summary>The launcher has no recovery view to attach the pages to, so the user is guided.</summary>
        public void AttachOrGuide(ManualBatchRecoveryPages pages) => guide(pages);
    }
}
