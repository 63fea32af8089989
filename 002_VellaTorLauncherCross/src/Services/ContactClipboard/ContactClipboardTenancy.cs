namespace VellaTor.Launcher.Cross.Services.ContactClipboard;

/// <summary>
/// Which offer occupies each incoming contact clipboard row of the page, per page scope: a
/// replacement offer can take over the row of the offer it replaces.
/// </summary>
internal sealed class ContactClipboardPageTenancy
{
    private readonly Dictionary<(TransferOperationContext? Scope, string RowOfferId), string> _tenants = new();

    /// <summary>The scope the page shows; null before any page was shown.</summary>
    public TransferOperationContext? CurrentScope { get; private set; }

    /// <summary>Frees the row only while <paramref name="tenantOfferId"/> still occupies it; true when it did.</summary>
    public bool RemoveTenant(TransferOperationContext? scope, string rowOfferId, string tenantOfferId)
        => _tenants.TryGetValue((scope, rowOfferId), out var tenant)
           && string.Equals(tenant, tenantOfferId, StringComparison.Ordinal)
           && _tenants.Remove((scope, rowOfferId));
}

/// <summary>The incoming-offer registry: which offer occupies each incoming row, whatever the page shows.</summary>
internal sealed class ContactClipboardIncomingRegistry
{
    private readonly Dictionary<string, string> _tenants = new(StringComparer.Ordinal);

    /// <summary>Frees the row only while <paramref name="tenantOfferId"/> still occupies it; true when it did.</summary>
    public bool RemoveTenant(string rowOfferId, string tenantOfferId)
        => _tenants.TryGetValue(rowOfferId, out var tenant)
           && string.Equals(tenant, tenantOfferId, StringComparison.Ordinal)
           && _tenants.Remove(rowOfferId);
}
