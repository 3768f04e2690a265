using System;
using CynoTra.Models;

namespace CynoTra.Views.Controllers;

/// <summary>
/// The size and position rules of the main window per display mode, in DIPs. Plain numbers only,
/// so the rules hold apart from any window.
/// </summary>
public static class WindowLayoutRules
{
    public const double MinStandardWidth = 280;
    public const double MinStandardHeight = 320;
    public const double MinCompactHorizontalWidth = 320;
    public const double MinCompactVerticalHeight = 280;
    /// <summary>Height of the horizontal strip and width of the vertical one (28 DIP buttons plus padding).</summary>
    public const double StripThickness = 40;
    /// <summary>Gap to the work area's right edge for a mode that has no saved position yet.</summary>
    public const double DefaultEdgeGap = 24;

    /// <summary>
    /// Standard uses WindowWidth x WindowHeight; the strips keep a fixed thickness and take their
    /// length from settings. Stored sizes below the minimums are raised to them.
    /// </summary>
    public static (double Width, double Height) SizeForMode(WindowDisplayMode mode, AppSettings settings) => mode switch
    {
        WindowDisplayMode.CompactHorizontal => (Math.Max(MinCompactHorizontalWidth, settings.CompactHorizontalWidth), StripThickness),
        WindowDisplayMode.CompactVertical => (StripThickness, Math.Max(MinCompactVerticalHeight, settings.CompactVerticalHeight)),
        _ => (Math.Max(MinStandardWidth, settings.WindowWidth), Math.Max(MinStandardHeight, settings.WindowHeight)),
    };

    /// <summary>The mode's last stored position; null while none was saved.</summary>
    public static (double? Left, double? Top) SavedPosition(WindowDisplayMode mode, AppSettings settings) => mode switch
    {
        WindowDisplayMode.CompactHorizontal => (settings.CompactHorizontalLeft, settings.CompactHorizontalTop),
        WindowDisplayMode.CompactVertical => (settings.CompactVerticalLeft, settings.CompactVerticalTop),
        _ => (settings.LastLeft, settings.LastTop),
    };

    /// <summary>
    /// Writes the mode's own fields: each mode returns to its own size and position. A collapsed
    /// window sits mostly off-screen, so its position is not stored, only its size.
    /// </summary>
    public static void StoreGeometry(AppSettings settings, WindowDisplayMode mode, double left, double top, double width, double height, bool isCollapsed)
    {
        switch (mode)
        {
            case WindowDisplayMode.CompactHorizontal:
                settings.CompactHorizontalWidth = width;
                if (!isCollapsed)
                {
                    settings.CompactHorizontalLeft = left;
                    settings.CompactHorizontalTop = top;
                }
                break;
            case WindowDisplayMode.CompactVertical:
                settings.CompactVerticalHeight = height;
                if (!isCollapsed)
                {
                    settings.CompactVerticalLeft = left;
                    settings.CompactVerticalTop = top;
                }
                break;
            default:
                settings.WindowWidth = width;
                settings.WindowHeight = height;
                if (!isCollapsed)
                {
                    settings.LastLeft = left;
                    settings.LastTop = top;
                }
                break;
        }
    }

    /// <summary>
    /// Right side of the area, vertically centred; EdgeDockController then keeps it inside the
    /// area.
    /// </summary>
    public static (double Left, double Top) DefaultPosition(
        double width, double height,
        double areaLeft, double areaTop, double areaWidth, double areaHeight)
    {
        return (areaLeft + areaWidth - width - DefaultEdgeGap, areaTop + (areaHeight - height) / 2);
    }

    /// <summary>
    /// Applies one axis of a resize delta with a minimum length. A moving start edge (left or top
    /// thumb, dStart = -dLength) moves only as far as the length really changed, so the opposite
    /// edge stays put when the minimum stops the resize.
    /// </summary>
    public static (double Start, double Length) ResizeAxis(double start, double length, double dStart, double dLength, double minLength)
    {
        double newLength = Math.Max(minLength, length + dLength);
        double newStart = dStart == 0 ? start : start + length - newLength;
        return (newStart, newLength);
    }
}
