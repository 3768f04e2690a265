/*
 * Decides which edge of a monitor's work area a window docks to and where to place it, either
 * expanded or collapsed to a thin strip. A caller gets the work area in device-independent units
 * from GetWorkAreaDipForPoint, passes it with the window bounds to DetectSnapEdge, then feeds the
 * chosen edge to ComputeTargetPosition. The bottom edge is never chosen.
 */
using System.Windows;
using System.Windows.Forms;
using CynoTra.Models;

namespace CynoTra.Services
{
    public static class EdgeDockController
    {
        public const double DefaultSnapThreshold = 18.0;

        /// <summary>
        /// Left is tested first and wins ties with right or top: in a 0–1920 by 0–1040 area, a
        /// window at Left 10, Right 410, Top 300 has dLeft 10, dRight 1510 and dTop 300, so it
        /// docks Left. The top test runs only when neither side qualifies and ignores the side
        /// distances.
        /// </summary>
        public static DockEdge DetectSnapEdge(
            Rect windowBounds,
            Rect workArea,
            double snapThreshold = DefaultSnapThreshold)
        {
            var dLeft   = System.Math.Abs(windowBounds.Left   - workArea.Left);
            var dRight  = System.Math.Abs(workArea.Right      - windowBounds.Right);
            var dTop    = System.Math.Abs(windowBounds.Top    - workArea.Top);

            if (windowBounds.Left <= workArea.Left + snapThreshold && dLeft <= dRight && dLeft <= dTop)
                return DockEdge.Left;

            if (windowBounds.Right >= workArea.Right - snapThreshold && dRight <= dLeft && dRight <= dTop)
                return DockEdge.Right;

            if (windowBounds.Top <= workArea.Top + snapThreshold)
                return DockEdge.Top;

            return DockEdge.None;
        }

        public static Point ComputeTargetPosition(
            DockEdge edge,
            Rect workArea,
            Size windowSize,
            double currentLeft,
            double currentTop,
            double stripThickness,
            bool collapsed,
            double shadowMargin = 0.0){
            // The upper bound is raised to the lower one when the window is taller or wider than
            // the work area, so the clamp range is never inverted.
            var clampedTop  = Clamp(currentTop,  workArea.Top,  System.Math.Max(workArea.Top,  workArea.Bottom - windowSize.Height));
            var clampedLeft = Clamp(currentLeft, workArea.Left, System.Math.Max(workArea.Left, workArea.Right  - windowSize.Width));
            // Strip thickness is held to 8–28 and a negative shadow margin counts as zero; with a
            // strip of 12 and a shadow of 10, a collapsed right-docked window in an area ending at
            // 1920 lands at X 1898, leaving 22 units visible.
            var margin = System.Math.Clamp(stripThickness, 8.0, 28.0) + System.Math.Max(0.0, shadowMargin);

            switch (edge){
                case DockEdge.Left:
                    // collapsed: shift window left so only a margin-wide strip stays inside the work area
                    // expanded: window sits flush against the left edge
                    return collapsed
                        ? new Point(workArea.Left - windowSize.Width + margin, clampedTop)
                        : new Point(workArea.Left, clampedTop);

                case DockEdge.Right:
                    return collapsed
                        ? new Point(workArea.Right - margin, clampedTop)
                        : new Point(workArea.Right - windowSize.Width, clampedTop);

                case DockEdge.Top:
                    // collapsed: push window up so its bottom margin strip shows at screen top
                    return collapsed
                        ? new Point(clampedLeft, workArea.Top - windowSize.Height + margin)
                        : new Point(clampedLeft, workArea.Top);

                default:
                    return new Point(clampedLeft, clampedTop);
            }
        }

        /// <summary>
        /// The DIP point is multiplied by the scale to pick the screen in physical pixels, then the
        /// working area is divided by the same scale; at 1.5, a 2560 by 1400 working area becomes
        /// about 1706.7 by 933.3.
        /// </summary>
        public static Rect GetWorkAreaDipForPoint(Point dipPoint, double dpiScaleX, double dpiScaleY){
            var screen = Screen.FromPoint(new System.Drawing.Point(
                (int)System.Math.Round(dipPoint.X * dpiScaleX),
                (int)System.Math.Round(dipPoint.Y * dpiScaleY)));
            var wa = screen.WorkingArea;
            return new Rect(
                wa.Left   / dpiScaleX,
                wa.Top    / dpiScaleY,
                wa.Width  / dpiScaleX,
                wa.Height / dpiScaleY);
        }

        private static double Clamp(double value, double min, double max){
            // NaN or infinite coordinates fall back to the lower bound instead of passing into the
            // window position.
            if (double.IsNaN(value) || double.IsInfinity(value)) return min;
            if (value < min) return min;
            if (value > max) return max;
            return value;
        }
    }
}
