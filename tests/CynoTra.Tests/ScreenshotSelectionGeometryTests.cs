/*
 * Checks the pure geometry behind the screenshot selection. HitTest maps a pointer position to a
 * resize handle, a move or a new selection, and ApplyDrag turns a drag from a start point to a
 * current point into new bounds clamped to the given area.
 */
using CynoTra.Services;
using Xunit;

namespace CynoTra.Tests;

public sealed class ScreenshotSelectionGeometryTests
{
    /// <summary>
    /// Spans x 100..300 and y 100..200, so its corners are (100,100), (300,100), (100,200) and
    /// (300,200).
    /// </summary>
    private static readonly SelectionBounds Selection = new SelectionBounds(100, 100, 200, 100);

    [Theory]
    [InlineData(300, 100, SelectionDragMode.ResizeNE)]
    [InlineData(100, 200, SelectionDragMode.ResizeSW)]
    [InlineData(300, 200, SelectionDragMode.ResizeSE)]
    [InlineData(108, 92, SelectionDragMode.ResizeNW)] // corners take 10, wider than the edges' 6
    [InlineData(200, 100, SelectionDragMode.ResizeN)]
    [InlineData(200, 205, SelectionDragMode.ResizeS)]
    [InlineData(96, 150, SelectionDragMode.ResizeW)]
    [InlineData(300, 150, SelectionDragMode.ResizeE)]
    [InlineData(200, 108, SelectionDragMode.MoveSelection)] // past the edge tolerance, inside
    [InlineData(50, 50, SelectionDragMode.NewSelection)]
    public void HitTest_FindsCornersEdgesInsideAndOutside(double px, double py, SelectionDragMode expected)
    {
        // (200, 205) is 5 below the bottom edge, within the edge tolerance; (108, 92) is 8 from
        // the NW corner on both axes, within the corner's.
        Assert.Equal(expected, ScreenshotSelectionGeometry.HitTest(Selection, px, py));
    }

    [Fact]
    public void HitTest_SelectionUnder4x4_AlwaysStartsANewOne()
    {
        Assert.Equal(SelectionDragMode.NewSelection,
            ScreenshotSelectionGeometry.HitTest(new SelectionBounds(100, 100, 3, 50), 101, 120));
    }

    [Fact]
    public void ApplyDrag_NewSelection_NormalisesABackwardDragAndClampsThePointer()
    {
        // The pointer at −40 is clamped to 0, and the drag from (300, 200) to (0, 50) is
        // normalised to x 0..300 and y 50..200.
        var result = ScreenshotSelectionGeometry.ApplyDrag(
            SelectionDragMode.NewSelection, default, 300, 200, -40, 50, 1000, 800);

        Assert.Equal(new SelectionBounds(0, 50, 300, 150), result);
    }

    [Fact]
    public void ApplyDrag_Move_IsClampedInsideTheBounds()
    {
        var result = ScreenshotSelectionGeometry.ApplyDrag(
            SelectionDragMode.MoveSelection, Selection, 150, 150, 1000, -500, 1000, 800);

        // The delta of (+850, −650) would put the box at (950, −550); it is clamped to x = 1000 −
        // 200 = 800 and y = 0.
        Assert.Equal(new SelectionBounds(800, 0, 200, 100), result);
    }

    [Theory]
    [InlineData(SelectionDragMode.ResizeSE, 350, 260, 100, 100, 250, 160)]
    [InlineData(SelectionDragMode.ResizeN, 999, 50, 100, 50, 200, 150)]
    public void ApplyDrag_Resize_MovesOnlyTheGrabbedSides(SelectionDragMode mode, double curX, double curY,
        double x, double y, double width, double height)
    {
        // SE sets the right and bottom edges to the pointer, 350 and 260, which gives 250 × 160; N
        // moves only the top, to 50, and ignores x, which gives height 150.
        var result = ScreenshotSelectionGeometry.ApplyDrag(mode, Selection, 0, 0, curX, curY, 1000, 800);

        Assert.Equal(new SelectionBounds(x, y, width, height), result);
    }

    [Fact]
    public void ApplyDrag_ResizeWPastTheOppositeEdge_Flips()
    {
        // The example in ApplyDrag's comment: W dragged from 100 to 170 on 100..150.
        var result = ScreenshotSelectionGeometry.ApplyDrag(
            SelectionDragMode.ResizeW, new SelectionBounds(100, 0, 50, 40), 100, 20, 170, 20, 1000, 800);

        Assert.Equal(new SelectionBounds(150, 0, 20, 40), result);
    }
}
