namespace ValvoTo;

/// <summary>
/// The geometry of one Dock row: the slab's size and where each tile sits and how big it is.
/// </summary>
public sealed class LayoutResult
{
    /// <summary>Total width of the glass slab, centered on the monitor.</summary>
    public double SlabWidth;

    /// <summary>Height of the slab.</summary>
    public double SlabHeight;

    /// <summary>Largest magnified size; the canvas reserves this much height.</summary>
    public double MaxIconSize;

    public SlotLayout[] Slots = [];
}

/// <summary>One tile of the row: its center from the slab's left edge, its length and its scale.</summary>
public struct SlotLayout
{
    public double CenterX;
    public double Size;
    public double Scale;
}

/// <summary>
/// Computes the magnified Dock row. Slot centers are measured from the slab's left edge, and the
/// slab is centered on the row's middle.
/// </summary>
public static class DockLayout
{
    /// <summary>
    /// Magnification changes the row width, which moves the tile centers, so the scales are
    /// refined over a few damped passes.
    /// </summary>
    private const int RefinementPasses = 4;
    private const double Damping = 0.65;

    /// <param name="restWidths">Per-tile rest length along the dock's main axis.</param>
    /// <param name="magnify">False to lay the row out at rest size.</param>
    /// <param name="cursorOffsetFromCenter">Cursor position along the axis relative to the
    /// middle of the row, or null when the cursor is not over this row.</param>
    public static LayoutResult Compute(
        IReadOnlyList<double> restWidths,
        double restIconSize,
        double maxIconSize,
        double spacing,
        double padding,
        double slabHeight,
        double rangeInSlots,
        bool magnify,
        double? cursorOffsetFromCenter)
    {
        var count = restWidths.Count;
        var result = new LayoutResult
        {
            Slots = new SlotLayout[count],
            SlabHeight = slabHeight,
            MaxIconSize = restIconSize
        };
        if (count == 0)
        {
            // An empty row is still as wide as its two paddings.
            result.SlabWidth = padding * 2;
            return result;
        }

        double Width(double[] scale)
        {
            var total = padding * 2 + spacing * (count - 1);
            for (var j = 0; j < count; j++) total += restWidths[j] * scale[j];
            return total;
        }

        var totalWidth = padding * 2 + spacing * (count - 1);
        for (var i = 0; i < count; i++) totalWidth += restWidths[i];

        var center = new double[count];
        var scale = new double[count];

        // Rest layout: every tile at scale 1.
        var restCursor = -totalWidth / 2 + padding;
        for (var i = 0; i < count; i++)
        {
            center[i] = restCursor + restWidths[i] / 2;
            scale[i] = 1;
            restCursor += restWidths[i] + spacing;
        }

        // Rest layout is used when there is no pointer, magnification is off, or the max size does
        // not exceed rest size; this also rules out a max/rest ratio below 1.
        if (!magnify || cursorOffsetFromCenter is null || maxIconSize <= restIconSize)
        {
            for (var i = 0; i < count; i++)
                result.Slots[i] = new SlotLayout
                {
                    CenterX = center[i] + totalWidth / 2,
                    Size = restWidths[i],
                    Scale = 1
                };
            result.SlabWidth = totalWidth;
            result.MaxIconSize = restIconSize;
            return result;
        }

        var cursor = cursorOffsetFromCenter.Value;
        // The swell fades over `rangeInSlots` slots on either side of the pointer.
        var range = Math.Max(1.0, rangeInSlots * (restIconSize + spacing));
        var maxScale = maxIconSize / restIconSize;

        // Start from the rest layout (scale 1) and damp toward each new pass.
        for (var pass = 0; pass < RefinementPasses; pass++)
        {
            for (var i = 0; i < count; i++)
            {
                var distance = (cursor - center[i]) / range;
                // A Gaussian falloff: at one range away the fade is e^-2.4 ≈ 0.09. Values below
                // 0.004 are snapped to 0 so distant tiles stay exactly at rest.
                var fade = Math.Exp(-2.4 * distance * distance);
                if (fade < 0.004) fade = 0;
                var target = 1 + (maxScale - 1) * fade;
                // The first pass takes the target outright; later passes move 65% of the way
                // toward it, so the scales settle without oscillating as the centers shift.
                scale[i] = pass == 0 ? target : scale[i] + (target - scale[i]) * Damping;
            }

            // Lay the row out again with the new scales.
            var refinedWidth = Width(scale);
            var refineCursor = -refinedWidth / 2 + padding;
            for (var i = 0; i < count; i++)
            {
                var length = restWidths[i] * scale[i];
                center[i] = refineCursor + length / 2;
                refineCursor += length + spacing;
            }
        }

        totalWidth = Width(scale);
        // Starts at rest size so the reserved height never shrinks below an unmagnified icon.
        var peak = restIconSize;
        for (var i = 0; i < count; i++)
        {
            var length = restWidths[i] * scale[i];
            result.Slots[i] = new SlotLayout
            {
                CenterX = center[i] + totalWidth / 2,
                Size = length,
                Scale = scale[i]
            };
            if (length > peak) peak = length;
        }

        result.SlabWidth = totalWidth;
        result.MaxIconSize = peak;
        return result;
    }

    /// <summary>Exponential approach toward a target, framerate independent.</summary>
    public static double Approach(double current, double target, double dtSeconds, double timeConstant)
    {
        if (timeConstant <= 0) return target;
        // For example, with dt 16 ms and a 0.1 s time constant, alpha = 1 − e^-0.16 ≈ 0.148, so
        // the same result is reached regardless of frame rate.
        var alpha = 1 - Math.Exp(-dtSeconds / timeConstant);
        return current + (target - current) * alpha;
    }
}
