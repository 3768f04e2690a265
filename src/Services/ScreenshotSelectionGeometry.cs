/*
 * Holds the pure geometry for a drag-to-select screenshot region: SelectionBounds describes the
 * rectangle, HitTest turns a pointer press into a SelectionDragMode, and ApplyDrag turns that mode
 * plus the press point and current pointer into a new rectangle. The caller keeps the rectangle
 * and start point from the press and passes that same original rectangle on each move, so every
 * result is computed from the start of the drag rather than accumulated. No state is kept between
 * calls.
 */
using System;

namespace CynoTra.Services;

/// <summary>
/// 屏幕截图选区几何：以逻辑坐标（左上原点、像素单位）描述矩形；在虚拟屏位图坐标系中同样有效。
/// </summary>
public readonly record struct SelectionBounds(double X, double Y, double Width, double Height)
{
    public double Right => X + Width;
    public double Bottom => Y + Height;
    /// <summary>
    /// A selection smaller than 4 by 4 counts as absent, so HitTest treats any press as starting a
    /// new one.
    /// </summary>
    public bool IsValid => Width >= 4 && Height >= 4;
}

/// <summary>
/// 选区拖拽命中与重分配（与屏幕大小无关；调用方负责传入正确的 X/Y 轴与边界尺寸）。
/// </summary>
public static class ScreenshotSelectionGeometry
{
    /// <summary>
    /// Checks in a fixed order: corners within cornerTolerance, then edges within edgeTolerance,
    /// then the interior, otherwise a new selection. Example: rect (100,100,200,100) pressed at
    /// (105,150) is 50 away from top and bottom, so no corner; 105 is within 6 of the left edge and
    /// 150 lies in the vertical span, giving ResizeW.
    /// </summary>
    public static SelectionDragMode HitTest(
        SelectionBounds rect,
        double px,
        double py,
        double cornerTolerance = 10,
        double edgeTolerance = 6)
    {
        if (!rect.IsValid)
        {
            return SelectionDragMode.NewSelection;
        }

        var left = Math.Abs(px - rect.X) <= cornerTolerance;
        var right = Math.Abs(px - rect.Right) <= cornerTolerance;
        var top = Math.Abs(py - rect.Y) <= cornerTolerance;
        var bottom = Math.Abs(py - rect.Bottom) <= cornerTolerance;
        if (left && top)
        {
            return SelectionDragMode.ResizeNW;
        }
        if (right && top)
        {
            return SelectionDragMode.ResizeNE;
        }
        if (left && bottom)
        {
            return SelectionDragMode.ResizeSW;
        }
        if (right && bottom)
        {
            return SelectionDragMode.ResizeSE;
        }

        // An edge is hit only within the rectangle's span widened by edgeTolerance, so a press on
        // the edge's line but well outside the box does not grab it.
        var inX = px >= rect.X - edgeTolerance && px <= rect.Right + edgeTolerance;
        var inY = py >= rect.Y - edgeTolerance && py <= rect.Bottom + edgeTolerance;
        if (inX && Math.Abs(py - rect.Y) <= edgeTolerance)
        {
            return SelectionDragMode.ResizeN;
        }
        if (inX && Math.Abs(py - rect.Bottom) <= edgeTolerance)
        {
            return SelectionDragMode.ResizeS;
        }
        if (inY && Math.Abs(px - rect.X) <= edgeTolerance)
        {
            return SelectionDragMode.ResizeW;
        }
        if (inY && Math.Abs(px - rect.Right) <= edgeTolerance)
        {
            return SelectionDragMode.ResizeE;
        }
        // Strict comparisons, since points on the border already matched an edge above.
        if (px > rect.X && px < rect.Right && py > rect.Y && py < rect.Bottom)
        {
            return SelectionDragMode.MoveSelection;
        }

        return SelectionDragMode.NewSelection;
    }

    /// <summary>按指针拖拽修改对应角或边；<paramref name="maxWidth"/>/<paramref name="maxHeight"/> 为虚拟屏宽高，坐标与边界在 0…max 内。</summary>
    public static SelectionBounds ApplyDrag(
        SelectionDragMode mode,
        SelectionBounds origin,
        double startX,
        double startY,
        double curX,
        double curY,
        double maxWidth,
        double maxHeight)
    {
        // The current pointer is clamped to the screen, so new selections and resized sides stay
        // within 0…max.
        var cx = Math.Clamp(curX, 0, Math.Max(0, maxWidth));
        var cy = Math.Clamp(curY, 0, Math.Max(0, maxHeight));

        if (mode == SelectionDragMode.NewSelection)
        {
            // Taking min and max of the start and current points allows a drag in any direction:
            // start (300,200) to current (100,50) gives (100,50,200,150).
            var x1 = Math.Clamp(Math.Min(startX, cx), 0, maxWidth);
            var y1 = Math.Clamp(Math.Min(startY, cy), 0, maxHeight);
            var x2 = Math.Clamp(Math.Max(startX, cx), 0, maxWidth);
            var y2 = Math.Clamp(Math.Max(startY, cy), 0, maxHeight);
            return new SelectionBounds(x1, y1, x2 - x1, y2 - y1);
        }

        if (mode == SelectionDragMode.MoveSelection)
        {
            // Moving uses the unclamped pointer delta and clamps the new origin so the whole
            // rectangle stays on screen at its original size; a width of 200 on a 1920-wide screen
            // limits X to 0…1720.
            var dx = curX - startX;
            var dy = curY - startY;
            var x = Math.Clamp(origin.X + dx, 0, Math.Max(0, maxWidth - origin.Width));
            var y = Math.Clamp(origin.Y + dy, 0, Math.Max(0, maxHeight - origin.Height));
            return new SelectionBounds(x, y, origin.Width, origin.Height);
        }

        // Only the dragged sides move to the clamped pointer; the other sides keep the original
        // rectangle's values, and a mode with no case returns the original rectangle.
        var left = origin.X;
        var top = origin.Y;
        var right = origin.Right;
        var bottom = origin.Bottom;
        switch (mode)
        {
            case SelectionDragMode.ResizeN:
                top = cy;
                break;
            case SelectionDragMode.ResizeS:
                bottom = cy;
                break;
            case SelectionDragMode.ResizeW:
                left = cx;
                break;
            case SelectionDragMode.ResizeE:
                right = cx;
                break;
            case SelectionDragMode.ResizeNW:
                left = cx;
                top = cy;
                break;
            case SelectionDragMode.ResizeNE:
                right = cx;
                top = cy;
                break;
            case SelectionDragMode.ResizeSW:
                left = cx;
                bottom = cy;
                break;
            case SelectionDragMode.ResizeSE:
                right = cx;
                bottom = cy;
                break;
        }

        // Normalising lets a side be dragged past its opposite: dragging the left edge of
        // (100,100,200,100) to x=350 gives (300,100,50,100) instead of a negative width.
        var minX = Math.Min(left, right);
        var minY = Math.Min(top, bottom);
        var maxX = Math.Max(left, right);
        var maxY = Math.Max(top, bottom);
        return new SelectionBounds(minX, minY, maxX - minX, maxY - minY);
    }
}

/// <summary>
/// What a press on the selection does: start a new one, move it, or resize one edge or corner.
/// </summary>
public enum SelectionDragMode
{
    None = 0,
    NewSelection,
    MoveSelection,
    ResizeN,
    ResizeS,
    ResizeW,
    ResizeE,
    ResizeNW,
    ResizeNE,
    ResizeSW,
    ResizeSE
}
