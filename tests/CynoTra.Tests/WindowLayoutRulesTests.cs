/*
 * Exercises WindowLayoutRules, which picks a size and saved position per display mode from
 * AppSettings, writes geometry back per mode, places a new window on a work area and clamps
 * interactive resizes. Each mode has its own settings fields, so storing for one leaves the others
 * untouched. The compact modes fix one dimension at StripThickness, horizontal fixing height and
 * vertical fixing width, whatever size was stored. A collapsed window's position is ignored on
 * save so reopening restores the last expanded spot.
 */
using CynoTra.Models;
using CynoTra.Views.Controllers;
using Xunit;

namespace CynoTra.Tests;

public class WindowLayoutRulesTests
{
    [Theory]
    [InlineData(WindowDisplayMode.Standard, 344, 590)]
    [InlineData(WindowDisplayMode.CompactHorizontal, 520, WindowLayoutRules.StripThickness)]
    [InlineData(WindowDisplayMode.CompactVertical, WindowLayoutRules.StripThickness, 440)]
    public void Each_mode_returns_to_its_own_geometry_and_a_collapsed_save_keeps_the_position(WindowDisplayMode mode, double defaultWidth, double defaultHeight)
    {
        var settings = new AppSettings();
        Assert.Equal((defaultWidth, defaultHeight), WindowLayoutRules.SizeForMode(mode, settings));
        // A fresh AppSettings has no position for any mode until one is stored.
        Assert.Equal((null, null), WindowLayoutRules.SavedPosition(mode, settings));

        WindowLayoutRules.StoreGeometry(settings, mode, 100, 50, 600, 700, isCollapsed: false);
        var (width, height) = WindowLayoutRules.SizeForMode(mode, settings);
        // Vertical strips keep StripThickness as width even though 600 was stored.
        Assert.Equal(mode == WindowDisplayMode.CompactVertical ? WindowLayoutRules.StripThickness : 600, width);
        Assert.Equal(mode == WindowDisplayMode.CompactHorizontal ? WindowLayoutRules.StripThickness : 700, height);
        Assert.Equal((100d, 50d), WindowLayoutRules.SavedPosition(mode, settings));

        // The collapsed window lies mostly off-screen: that position is not stored.
        WindowLayoutRules.StoreGeometry(settings, mode, -580, 50, 600, 700, isCollapsed: true);
        Assert.Equal((100d, 50d), WindowLayoutRules.SavedPosition(mode, settings));

        // The other modes keep their own fields.
        foreach (var other in new[] { WindowDisplayMode.Standard, WindowDisplayMode.CompactHorizontal, WindowDisplayMode.CompactVertical })
        {
            if (other != mode)
            {
                Assert.Equal((null, null), WindowLayoutRules.SavedPosition(other, settings));
            }
        }
    }

    [Fact]
    public void Stored_sizes_below_the_minimum_are_raised()
    {
        // Every stored dimension is below its mode's minimum, so each must be raised.
        var settings = new AppSettings { WindowWidth = 50, WindowHeight = 60, CompactHorizontalWidth = 10, CompactVerticalHeight = 10 };
        Assert.Equal((WindowLayoutRules.MinStandardWidth, WindowLayoutRules.MinStandardHeight), WindowLayoutRules.SizeForMode(WindowDisplayMode.Standard, settings));
        Assert.Equal(WindowLayoutRules.MinCompactHorizontalWidth, WindowLayoutRules.SizeForMode(WindowDisplayMode.CompactHorizontal, settings).Width);
        Assert.Equal(WindowLayoutRules.MinCompactVerticalHeight, WindowLayoutRules.SizeForMode(WindowDisplayMode.CompactVertical, settings).Height);
    }

    [Fact]
    public void The_default_placement_sits_at_the_right_side_vertically_centred()
    {
        // x = 1920 − 344 − DefaultEdgeGap hugs the right edge; y = (1040 − 590) / 2 = 225 centres
        // it.
        Assert.Equal((1920 - 344 - WindowLayoutRules.DefaultEdgeGap, 225d), WindowLayoutRules.DefaultPosition(344, 590, 0, 0, 1920, 1040));
    }

    [Theory]
    [InlineData(100, 300, 50, -50, 120, 280)]   // left thumb stopped by the minimum 280: right edge stays at 400
    [InlineData(100, 300, 0, -100, 100, 280)]   // right thumb: left stays, width stops at 280
    public void A_resize_stops_at_the_minimum_and_keeps_the_opposite_edge(double start, double length, double dStart, double dLength, double expectedStart, double expectedLength)
    {
        // ResizeAxis returns (start, length). Left thumb: 150 and 250 are asked for, length is
        // lifted to 280, so start becomes 400 − 280 = 120. Right thumb: length 200 lifts to 280,
        // start stays 100.
        Assert.Equal((expectedStart, expectedLength), WindowLayoutRules.ResizeAxis(start, length, dStart, dLength, WindowLayoutRules.MinStandardWidth));
    }
}
