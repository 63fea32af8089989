namespace VellaTor.Launcher.Cross.Controls;

/// <summary>How a nav row's attention count reads on its badge.</summary>
internal static class RouteAttentionProjection
{
    private const int MaxShown = 99;

    /// <summary>Empty for none; counts above 99 read "99+" so the badge keeps its size.</summary>
    public static string FormatBadge(int count) =>
        count <= 0 ? string.Empty
        : count > MaxShown ? $"{MaxShown}+"
        : count.ToString(System.Globalization.CultureInfo.CurrentCulture);
}
