namespace VellaTor.Launcher.Cross.Services;

/// <summary>
/// Height cap for share/claim/server-change dialogs, derived from
/// the height of the window they float over and kept between
/// <see cref="Floor"/> and <see cref="Ceiling"/>.
/// Pure arithmetic, no Avalonia types, so the contract is unit-testable
/// without a runner.
/// </summary>
internal static class DialogHeightCap
{
    /// <summary>The smallest cap ever returned.</summary>
    internal const double Floor = 580d;

    /// <summary>
    /// The largest cap ever returned, kept below the height of a 768 px
    /// work area.
    /// </summary>
    internal const double Ceiling = 780d;

    /// <summary>
    /// Leaves the dialog a visible slice of the root window it floats over
    /// instead of pinning it to the edges.
    /// </summary>
    private const double WindowMargin = 80d;

    /// <summary>
    /// Cap for a dialog of <paramref name="windowHeight"/>.
    /// NaN / non-positive input returns the floor rather than a
    /// negative cap that would collapse the window.
    /// </summary>
    internal static double For(double windowHeight)
    {
        // Math.Clamp passes NaN through unchanged, so NaN has to be caught here.
        if (double.IsNaN(windowHeight) || windowHeight <= 0) return Floor;
        // A 700 window gives 620. A 600 window gives 520, raised to 580. A 1000 window gives 920,
        // lowered to 780.
        return Math.Clamp(windowHeight - WindowMargin, Floor, Ceiling);
    }
}
