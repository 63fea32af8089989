/*
 * Picks an avatar brush for a contact id with a deterministic FNV-1a string hash, so the same id
 * always gets the same color.
 */
using Avalonia.Media;
using Avalonia.Media.Immutable;

namespace VellaTor.Launcher.Cross.ViewModels;

internal static class ContactPalette
{
    private static readonly IBrush[] AvatarColors =
    {
        Solid("#EDE8FF"),
        Solid("#E8F6FF"),
        Solid("#ECFDF5"),
        Solid("#FEF7E6"),
        Solid("#F3EFEC"),
    };

    public static IBrush AvatarDefault { get; } = Solid("#EDE8FF");

    /// <summary>
    /// The remainder lies between -4 and 4 before Math.Abs, so even int.MinValue cannot overflow
    /// it; null and empty ids share one color.
    /// </summary>
    public static IBrush AvatarFor(string? id)
        => AvatarColors[Math.Abs(StableHash(id) % AvatarColors.Length)];

    private static int StableHash(string? value)
    {
        unchecked
        {
            var hash = (int)2_166_136_261;
            var text = value ?? string.Empty;
            for (var i = 0; i < text.Length; i++)
            {
                // Each character is XORed in, then multiplied; unchecked lets the product wrap
                // within 32 bits.
                hash = (hash ^ text[i]) * 16_777_619;
            }
            return hash;
        }
    }

    private static IBrush Solid(string hex) => new ImmutableSolidColorBrush(Color.Parse(hex));
}
