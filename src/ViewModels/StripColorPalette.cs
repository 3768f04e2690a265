/*
 * Maps a card's colour index to a set of three frozen WPF brushes (background, border, hover) for
 * whichever app theme is current. Four fixed tables, one per theme, are built once when the class
 * is first used. GetSwatch reads AppThemeService.CurrentTheme on every call, picks the matching
 * table and wraps the index into range. An index therefore names the same slot in every theme. A
 * swatch already handed out is not swapped when the theme changes; the caller must ask again to
 * get the new theme's brushes.
 */
namespace CynoTra.ViewModels;

using System.Windows.Media;
using CynoTra.Services;

/// <summary>
/// The fixed palette of gallery-strip card colours. A card's colour is an
/// index (<see cref="ClipItem.ColorIndex"/>), so the exact colours are
/// defined here once. Index 0 is neutral and the default for untagged clips.
/// Background is a soft tint; border and hover derive from it.
/// </summary>
public static class StripColorPalette
{
    /// <summary>
    /// Used for the plain light theme, and also for any theme value the switch in GetSwatch does
    /// not recognise. Its length is also what Count reports. All four tables hold eight entries in
    /// the same slot order, so a stored ColorIndex keeps its meaning across themes. Adding or
    /// reordering a slot in one table without the others would shift colours in the other themes
    /// and make Count disagree with the wrap length.
    /// </summary>
    private static readonly Swatch[] LightSwatches = new[]
    {
        Create(bgA: 0xFF, bgR: 0xF6, bgG: 0xEF, bgB: 0xE6, // 0 warm (neutral)
            bdA: 0xFF, bdR: 0xE2, bdG: 0xD3, bdB: 0xC0,
            hvA: 0xFF, hvR: 0xEF, hvG: 0xE4, hvB: 0xD6),
        Create(bgA: 0xFF, bgR: 0xE6, bgG: 0xF4, bgB: 0xEC, // 1 sage
            bdA: 0xFF, bdR: 0xC4, bdG: 0xE1, bdB: 0xCF,
            hvA: 0xFF, hvR: 0xD9, hvG: 0xEE, hvB: 0xE2),
        Create(bgA: 0xFF, bgR: 0xFC, bgG: 0xEC, bgB: 0xE8, // 2 blush
            bdA: 0xFF, bdR: 0xEF, bdG: 0xCD, bdB: 0xC4,
            hvA: 0xFF, hvR: 0xF8, hvG: 0xE0, hvB: 0xDA),
        Create(bgA: 0xFF, bgR: 0xFA, bgG: 0xF2, bgB: 0xD7, // 3 butter
            bdA: 0xFF, bdR: 0xE6, bdG: 0xD5, bdB: 0xA1,
            hvA: 0xFF, hvR: 0xF5, hvG: 0xE9, hvB: 0xC3),
        Create(bgA: 0xFF, bgR: 0xFD, bgG: 0xEE, bgB: 0xE0, // 4 apricot
            bdA: 0xFF, bdR: 0xED, bdG: 0xD0, bdB: 0xB3,
            hvA: 0xFF, hvR: 0xF9, hvG: 0xE2, hvB: 0xCC),
        Create(bgA: 0xFF, bgR: 0xEE, bgG: 0xF3, bgB: 0xE1, // 5 meadow
            bdA: 0xFF, bdR: 0xD1, bdG: 0xDD, bdB: 0xB8,
            hvA: 0xFF, hvR: 0xE3, hvG: 0xEB, hvB: 0xD0),
        Create(bgA: 0xFF, bgR: 0xF8, bgG: 0xE9, bgB: 0xEE, // 6 rose
            bdA: 0xFF, bdR: 0xE6, bdG: 0xC8, bdB: 0xD2,
            hvA: 0xFF, hvR: 0xF2, hvG: 0xDB, hvB: 0xE3),
        Create(bgA: 0xFF, bgR: 0xEC, bgG: 0xEC, bgB: 0xE8, // 7 mist
            bdA: 0xFF, bdR: 0xD3, bdG: 0xD3, bdB: 0xCC,
            hvA: 0xFF, hvR: 0xE2, hvG: 0xE2, hvB: 0xDC)
    };

    /// <summary>
    /// Used when the current theme is Dark. Every colour here is passed with full alpha, as in the
    /// light table, so cards are opaque.
    /// </summary>
    private static readonly Swatch[] DarkSwatches = new[]
    {
        Create(bgA: 0xFF, bgR: 0x34, bgG: 0x2E, bgB: 0x28, // 0 warm (neutral)
            bdA: 0xFF, bdR: 0x52, bdG: 0x47, bdB: 0x3C,
            hvA: 0xFF, hvR: 0x42, hvG: 0x3A, hvB: 0x32),
        Create(bgA: 0xFF, bgR: 0x24, bgG: 0x34, bgB: 0x2C, // 1 sage
            bdA: 0xFF, bdR: 0x3A, bdG: 0x56, bdB: 0x48,
            hvA: 0xFF, hvR: 0x2E, hvG: 0x42, hvB: 0x38),
        Create(bgA: 0xFF, bgR: 0x38, bgG: 0x29, bgB: 0x28, // 2 blush
            bdA: 0xFF, bdR: 0x58, bdG: 0x3F, bdB: 0x3C,
            hvA: 0xFF, hvR: 0x46, hvG: 0x34, hvB: 0x32),
        Create(bgA: 0xFF, bgR: 0x36, bgG: 0x31, bgB: 0x22, // 3 butter
            bdA: 0xFF, bdR: 0x56, bdG: 0x4C, bdB: 0x32,
            hvA: 0xFF, hvR: 0x44, hvG: 0x3D, hvB: 0x2A),
        Create(bgA: 0xFF, bgR: 0x3A, bgG: 0x2D, bgB: 0x24, // 4 apricot
            bdA: 0xFF, bdR: 0x5C, bdG: 0x46, bdB: 0x36,
            hvA: 0xFF, hvR: 0x48, hvG: 0x38, hvB: 0x2D),
        Create(bgA: 0xFF, bgR: 0x2C, bgG: 0x32, bgB: 0x26, // 5 meadow
            bdA: 0xFF, bdR: 0x46, bdG: 0x50, bdB: 0x3A,
            hvA: 0xFF, hvR: 0x38, hvG: 0x40, hvB: 0x30),
        Create(bgA: 0xFF, bgR: 0x36, bgG: 0x28, bgB: 0x30, // 6 rose
            bdA: 0xFF, bdR: 0x56, bdG: 0x3E, bdB: 0x4C,
            hvA: 0xFF, hvR: 0x44, hvG: 0x32, hvB: 0x3C),
        Create(bgA: 0xFF, bgR: 0x2C, bgG: 0x2C, bgB: 0x32, // 7 mist
            bdA: 0xFF, bdR: 0x44, bdG: 0x44, bdB: 0x4E,
            hvA: 0xFF, hvR: 0x38, hvG: 0x38, hvB: 0x40)
    };

    /// <summary>
    /// Used for GlassLight. Alpha values here are below full opacity, so whatever is behind a card
    /// shows through its background, border and hover fill.
    /// </summary>
    private static readonly Swatch[] GlassLightSwatches = new[]
    {
        Create(bgA: 0xD6, bgR: 0xF8, bgG: 0xF4, bgB: 0xEE, // 0 warm (frosted cream — uniform tint)
            bdA: 0xC6, bdR: 0xD6, bdG: 0xE0, bdB: 0xEE,
            hvA: 0xEB, hvR: 0xF6, hvG: 0xF0, hvB: 0xE8),
        Create(bgA: 0xD6, bgR: 0xEA, bgG: 0xF8, bgB: 0xF4, // 1 sage
            bdA: 0xC6, bdR: 0xC2, bdG: 0xE0, bdB: 0xDA,
            hvA: 0xEB, hvR: 0xE0, hvG: 0xF4, hvB: 0xEE),
        Create(bgA: 0xD6, bgR: 0xFC, bgG: 0xF0, bgB: 0xEF, // 2 blush
            bdA: 0xC6, bdR: 0xEA, bdG: 0xCE, bdB: 0xCE,
            hvA: 0xEB, hvR: 0xFA, hvG: 0xE8, hvB: 0xE6),
        Create(bgA: 0xD6, bgR: 0xEC, bgG: 0xF4, bgB: 0xFE, // 3 butter
            bdA: 0xC6, bdR: 0xC4, bdG: 0xD6, bdB: 0xEE,
            hvA: 0xEB, hvR: 0xE2, hvG: 0xEE, hvB: 0xFC),
        Create(bgA: 0xD6, bgR: 0xFC, bgG: 0xF4, bgB: 0xE6, // 4 apricot
            bdA: 0xC6, bdR: 0xE8, bdG: 0xD8, bdB: 0xBC,
            hvA: 0xEB, hvR: 0xFA, hvG: 0xEE, hvB: 0xDA),
        Create(bgA: 0xD6, bgR: 0xF2, bgG: 0xF0, bgB: 0xFE, // 5 meadow
            bdA: 0xC6, bdR: 0xD2, bdG: 0xCE, bdB: 0xEC,
            hvA: 0xEB, hvR: 0xEA, hvG: 0xE8, hvB: 0xFC),
        Create(bgA: 0xD6, bgR: 0xF0, bgG: 0xF8, bgB: 0xEC, // 6 rose
            bdA: 0xC6, bdR: 0xCE, bdG: 0xE0, bdB: 0xC6,
            hvA: 0xEB, hvR: 0xE8, hvG: 0xF4, hvB: 0xE2),
        Create(bgA: 0xD6, bgR: 0xF2, bgG: 0xF5, bgB: 0xFA, // 7 mist
            bdA: 0xC6, bdR: 0xCE, bdG: 0xD8, bdB: 0xE6,
            hvA: 0xEB, hvR: 0xEA, hvG: 0xEF, hvB: 0xF8)
    };

    /// <summary>
    /// Used for GlassDark. As with GlassLight, the alpha values are below full opacity. The border
    /// alpha is lower than the background and hover alpha.
    /// </summary>
    private static readonly Swatch[] GlassDarkSwatches = new[]
    {
        Create(bgA: 0xD0, bgR: 0x2E, bgG: 0x34, bgB: 0x44, // 0 warm (charcoal glass)
            bdA: 0x7C, bdR: 0xC4, bdG: 0xD4, bdB: 0xF2,
            hvA: 0xE6, hvR: 0x3A, hvG: 0x42, hvB: 0x56),
        Create(bgA: 0xD0, bgR: 0x24, bgG: 0x38, bgB: 0x3A, // 1 sage
            bdA: 0x7C, bdR: 0xA8, bdG: 0xDC, bdB: 0xE0,
            hvA: 0xE6, hvR: 0x2E, hvG: 0x46, hvB: 0x48),
        Create(bgA: 0xD0, bgR: 0x38, bgG: 0x2C, bgB: 0x3A, // 2 blush
            bdA: 0x7C, bdR: 0xDC, bdG: 0xB8, bdB: 0xE0,
            hvA: 0xE6, hvR: 0x46, hvG: 0x38, hvB: 0x48),
        Create(bgA: 0xD0, bgR: 0x28, bgG: 0x32, bgB: 0x44, // 3 butter
            bdA: 0x7C, bdR: 0xB2, bdG: 0xCE, bdB: 0xF6,
            hvA: 0xE6, hvR: 0x34, hvG: 0x40, hvB: 0x56),
        Create(bgA: 0xD0, bgR: 0x3A, bgG: 0x32, bgB: 0x2A, // 4 apricot
            bdA: 0x7C, bdR: 0xE4, bdG: 0xCC, bdB: 0xB2,
            hvA: 0xE6, hvR: 0x48, hvG: 0x3E, hvB: 0x34),
        Create(bgA: 0xD0, bgR: 0x30, bgG: 0x2E, bgB: 0x42, // 5 meadow
            bdA: 0x7C, bdR: 0xC8, bdG: 0xC2, bdB: 0xF2,
            hvA: 0xE6, hvR: 0x3C, hvG: 0x3A, hvB: 0x52),
        Create(bgA: 0xD0, bgR: 0x28, bgG: 0x36, bgB: 0x30, // 6 rose
            bdA: 0x7C, bdR: 0xB2, bdG: 0xDA, bdB: 0xC8,
            hvA: 0xE6, hvR: 0x34, hvG: 0x44, hvB: 0x3C),
        Create(bgA: 0xD0, bgR: 0x2C, bgG: 0x30, bgB: 0x3C, // 7 mist
            bdA: 0x7C, bdR: 0xBC, bdG: 0xC8, bdB: 0xE4,
            hvA: 0xE6, hvR: 0x38, hvG: 0x3E, hvB: 0x4C)
    };

    /// <summary>Number of swatches in the palette.</summary>
    public static int Count => LightSwatches.Length;

    /// <summary>
    /// One palette slot as three brushes. The instances are created once per table entry and shared
    /// by every card that uses that slot.
    /// </summary>
    public readonly record struct Swatch(
        SolidColorBrush Background,
        SolidColorBrush Border,
        SolidColorBrush Hover);

    /// <summary>
    /// Returns the swatch for <paramref name="index"/>, wrapping a stray
    /// value into range so a bad ColorIndex can never throw.
    /// </summary>
    public static Swatch GetSwatch(int index)
    {
        // The theme is read at call time rather than cached, so the table follows the theme
        // without any notification.
        var palette = AppThemeService.CurrentTheme switch
        {
            AppThemeService.Dark => DarkSwatches,
            AppThemeService.GlassLight => GlassLightSwatches,
            AppThemeService.GlassDark => GlassDarkSwatches,
            _ => LightSwatches
        };
        // Wraps both negative and too-large indices into 0..Length-1, where plain % alone would
        // leave negatives negative. Adding Length before the second % lifts negatives into range.
        // With Length 8: index -3 gives -3 % 8 = -3, then 5, then 5 % 8 = 5. Index 10 gives 2,
        // then 10, then 2. The sum stays between 1 and 2·Length-1, so even int.MinValue cannot
        // overflow.
        var i = ((index % palette.Length) + palette.Length) % palette.Length;
        return palette[i];
    }

    /// <summary>
    /// Builds one swatch from twelve ARGB channels, taken in this order: background, border, hover.
    /// Each channel group runs alpha, red, green, blue, matching Color.FromArgb.
    /// </summary>
    private static Swatch Create(
        byte bgA, byte bgR, byte bgG, byte bgB,
        byte bdA, byte bdR, byte bdG, byte bdB,
        byte hvA, byte hvR, byte hvG, byte hvB)
        => new(
            Freeze(bgA, bgR, bgG, bgB),
            Freeze(bdA, bdR, bdG, bdB),
            Freeze(hvA, hvR, hvG, hvB));

    /// <summary>
    /// Shared by all three brushes of a swatch.
    /// </summary>
    private static SolidColorBrush Freeze(byte a, byte r, byte g, byte b)
    {
        var brush = new SolidColorBrush(Color.FromArgb(a, r, g, b));
        // Freezing makes the brush unmodifiable and usable from any thread. This matters because
        // the same instance is shared by every card with that index, and the tables are built in a
        // static initializer that may not run on the UI thread.
        brush.Freeze();
        return brush;
    }
}
