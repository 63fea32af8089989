namespace VellaTor.Launcher.Cross;

/// <summary>Product surfaces this build turns on or off.</summary>
internal static class FeatureFlags
{
    /// <summary>The People route and the contact surfaces behind it.</summary>
    public static bool Contacts { get; } = true;

    /// <summary>Attention counts on the nav items and the attention journal.</summary>
    public static bool AttentionModel { get; } = true;

    /// <summary>Plan limits, upgrade moments and the plans screen.</summary>
    public static bool Monetization { get; } = true;

    /// <summary>Whether checkout is offered while no plan state says so; sales are not live.</summary>
    public static bool Payments { get; } = false;

    /// <summary>Multi-file batch sends to this account's own devices and to contacts.</summary>
    public static bool DesktopBatchOwnSend { get; } = true;
    public static bool DesktopBatchContactSend { get; } = true;
}
