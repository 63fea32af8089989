using VellaTor.Core.Transfers;

namespace VellaTor.Launcher.Cross.Services;

/// <summary>One history page load: whether the relay authorized it, and the page when it did.</summary>
internal sealed record ManualHistoryPageResult<TPage>(bool Authorized, TPage? Page) where TPage : class;

/// <summary>What a batch recovery view is opened with: its title (read when shown) and the batch slots it covers.</summary>
internal sealed record ManualBatchRecoveryPages(Func<string> Title, IEnumerable<ManualBatchRecoverySlot> BatchSlots);
