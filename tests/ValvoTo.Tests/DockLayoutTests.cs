/*
 * Fixes DockLayout.Compute's geometry for ten 48-pixel icons that may swell to 96 under the
 * pointer, and checks that Approach eases toward a target independently of how time is split into
 * frames. Layout holds every parameter but the pointer offset and the magnify flag, so each test
 * varies only those.
 */
namespace ValvoTo.Tests;

public class DockLayoutTests
{
    private static readonly double[] TenIcons = Enumerable.Repeat(48.0, 10).ToArray();

    private static LayoutResult Layout(double? cursor, bool magnify = true) =>
        DockLayout.Compute(TenIcons, restIconSize: 48, maxIconSize: 96, spacing: 10, padding: 14,
            slabHeight: 70, rangeInSlots: 1.7, magnify: magnify, cursorOffsetFromCenter: cursor);

    [Fact]
    public void PointerOverATileSwellsItToTheMaxSizeAndLeavesFarTilesAtRest()
    {
        // A null cursor means no pointer over the dock, giving the resting row.
        var rest = Layout(null);
        // The pointer rests on the middle of the fifth tile, in coordinates centred on the row.
        var pointer = rest.Slots[4].CenterX - rest.SlabWidth / 2;

        var swollen = Layout(pointer);

        // The peak may fall a little short of maxIconSize 96, but no lower than 90.
        Assert.InRange(swollen.Slots[4].Size, 90, 96);
        Assert.Equal(swollen.Slots[4].Size, swollen.Slots.Max(s => s.Size));
        // Tile 9 is five slots from the pointer, beyond the 1.7-slot range, so it stays at 48 with
        // scale 1.
        Assert.Equal(48, swollen.Slots[9].Size);
        Assert.Equal(1, swollen.Slots[9].Scale);
        Assert.True(swollen.SlabWidth > rest.SlabWidth);
        Assert.Equal(swollen.Slots[4].Size, swollen.MaxIconSize);
        // Tiles stay in order and never overlap.
        for (var i = 1; i < 10; i++)
            Assert.True(swollen.Slots[i].CenterX - swollen.Slots[i].Size / 2 >=
                        swollen.Slots[i - 1].CenterX + swollen.Slots[i - 1].Size / 2);
    }

    [Fact]
    public void NoPointerOrMagnificationOffGivesTheRestLayout()
    {
        var rest = Layout(null);
        // With magnification off, even a cursor at the row's centre must leave the rest layout
        // unchanged.
        var off = Layout(0, magnify: false);

        // 10 icons, 9 gaps and two paddings.
        Assert.Equal(48 * 10 + 10 * 9 + 14 * 2, rest.SlabWidth);
        // First centre: padding 14 plus half of a 48 icon, 38.
        Assert.Equal(14 + 24, rest.Slots[0].CenterX);
        Assert.All(rest.Slots, s => Assert.Equal(48, s.Size));
        Assert.Equal(48, rest.MaxIconSize);
        Assert.Equal(rest.Slots.Select(s => s.CenterX), off.Slots.Select(s => s.CenterX));
        Assert.Equal(rest.SlabWidth, off.SlabWidth);
    }

    [Fact]
    public void AnEmptyRowIsAsWideAsItsPaddings()
    {
        var empty = DockLayout.Compute([], 48, 96, 10, 14, 70, 1.7, true, 0);
        Assert.Empty(empty.Slots);
        // No icons and no gaps, only the two 14 paddings: 28.
        Assert.Equal(28, empty.SlabWidth);
    }

    [Fact]
    public void ApproachIsTheSameInOneStepOrTwoHalves()
    {
        // One 0.032 s step against two 0.016 s steps with a 0.1 time constant; an exponential
        // approach would give 1 − e^(−0.32) ≈ 0.274, inside the asserted range.
        var once = DockLayout.Approach(0, 1, 0.032, 0.1);
        var twice = DockLayout.Approach(DockLayout.Approach(0, 1, 0.016, 0.1), 1, 0.016, 0.1);
        Assert.Equal(once, twice, 9);
        Assert.InRange(once, 0.27, 0.28);
        // No time constant snaps straight to the target.
        Assert.Equal(1, DockLayout.Approach(0, 1, 0.016, 0));
    }
}
