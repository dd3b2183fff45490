/*
 * Draws menu-bar icons into a WPF DrawingContext, fitting each glyph into a caller-supplied Rect
 * by deriving its sizes mostly from the box height. The Apple and Bluetooth glyphs are parsed path
 * strings on fixed design grids. They are mapped into the box by pushing a translate and then a
 * scale transform, and popping both afterwards. The other glyphs are built from pens, ellipses,
 * lines and StreamGeometry figures. Pens and geometries created here are frozen before use. Arc
 * and OnCircle supply the circular arcs shared by the Wi-Fi and speaker glyphs, and Deflate pulls
 * stroked outlines inward so the stroke stays within the intended rectangle.
 */
using System.Windows;
using System.Windows.Media;

namespace ValvoTo.MenuBar;

/// <summary>
/// Menu-bar glyphs drawn as vector paths — no fonts, no emoji, no bitmaps — so they stay crisp at any DPI.
/// </summary>
internal static class MacGlyphs
{
    // The classic Apple logo on a 814 × 1000 design grid.
    private static readonly Geometry Apple = Freeze(Geometry.Parse(
        "M788.1 340.9c-5.8 4.5-108.2 62.2-108.2 190.5 0 148.4 130.3 200.9 134.2 202.2-.6 3.2-20.7 " +
        "71.9-68.7 141.9-42.8 61.6-87.5 123.1-155.5 123.1s-85.5-39.5-164-39.5c-76.5 0-103.7 40.8-165.9 " +
        "40.8s-105.6-57-155.5-127C46.7 790.7 0 663 0 541.8c0-194.4 126.4-297.5 250.8-297.5 66.1 0 " +
        "121.2 43.4 162.7 43.4 39.5 0 101.1-46 176.3-46 28.5 0 130.9 2.6 198.3 99.2zm-234-181.5c31.1-" +
        "36.9 53.1-88.1 53.1-139.3 0-7.1-.6-14.3-1.9-20.1-50.6 1.9-110.8 33.7-147.1 75.8-28.5 32.4-55." +
        "1 83.6-55.1 135.5 0 7.8 1.3 15.6 1.9 18.1 3.2.6 8.4 1.3 13.6 1.3 45.4 0 102.5-30.4 135.5-71." +
        "3z"));

    // Bluetooth rune, 16 × 19.2 design units.
    private static readonly Geometry Bluetooth = Freeze(Geometry.Parse(
        "M8 0 L14 5.2 L8.8 9.6 L8.8 0.9 L13.2 4.6 M8 19.2 L14 14 L8.8 9.6 L8.8 18.3 L13.2 14.6 M2 5.2 " +
        "L8.8 9.6 L2 14"));

    /// <summary>
    /// Freezing makes the geometry read-only, so one static instance can be shared by every draw
    /// call. The same instance is returned so this can wrap a field initializer.
    /// </summary>
    private static Geometry Freeze(Geometry g)
    {
        g.Freeze();
        return g;
    }

    public static void DrawApple(DrawingContext dc, Rect box, Brush brush)
    {
        // The logo fills 92% of the box height, and its width keeps the 814:1000 grid ratio. For
        // example, a 20-unit box gives height 18.4 and width about 14.98.
        double height = box.Height * 0.92;
        double width = height * 814.0 / 1000.0;
        double left = box.X + (box.Width - width) / 2;
        double top = box.Y + (box.Height - height) / 2 - box.Height * 0.03; // nudged up
        // The scale is pushed last, so it applies to the geometry first: the logo is sized in grid
        // units, then moved to (left, top). Each push needs its own Pop below.
        dc.PushTransform(new TranslateTransform(left, top));
        dc.PushTransform(new ScaleTransform(width / 814.0, height / 1000.0));
        dc.DrawGeometry(brush, null, Apple);
        dc.Pop();
        dc.Pop();
    }

    /// <summary>
    /// The three-arc Wi-Fi glyph: 0–3 arcs lit by signal <paramref name="quality"/> (a negative quality counts as full).
    /// <paramref name="on"/> / <paramref name="off"/> paint lit and unlit segments.
    /// </summary>
    public static void DrawWifi(DrawingContext dc, Rect box, int quality, bool connected, Brush on, Brush off)
    {
        // The floors keep stroke and dot visible in very small boxes.
        double stroke = System.Math.Max(1.1, box.Height * 0.085);
        double dot = System.Math.Max(0.9, box.Height * 0.072);
        double totalH = box.Height * 0.64;
        // Three arcs of radius r, 2r and 3r share the available height. For a 20-unit box: stroke
        // 1.7, dot 1.44, totalH 12.8, so r ≈ (12.8 − 0.85 − 1.44) / 3 ≈ 3.5.
        double r = System.Math.Max(1.0, (totalH - stroke / 2 - dot) / 3);
        double top = box.Y + (box.Height - totalH) / 2;
        // The dot sits at the bottom of the glyph, and the arcs open upward from it.
        var center = new Point(box.X + box.Width / 2, top + totalH - dot);
        // Disconnected gives 0 arcs; a negative quality or 70+ gives 3; 40–69 gives 2; 12–39 gives
        // 1; below 12 gives 0. For example, quality 55 lights 2 arcs.
        int lit = !connected ? 0
            : quality < 0 ? 3
            : quality >= 70 ? 3
            : quality >= 40 ? 2
            : quality >= 12 ? 1 : 0;

        for (int i = 0; i < 3; i++)
        {
            // Arcs light from the innermost outward, because arc i uses the on brush only while i
            // < lit.
            var pen = new Pen(i < lit ? on : off, stroke) { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round };
            pen.Freeze();
            // A start of −142° with a 104° sweep ends at −38°, so each arc is symmetric about
            // −90°, straight up in y-down coordinates.
            dc.DrawGeometry(null, pen, Arc(center, r * (i + 1), -142, 104));
        }
        // A connected link keeps the dot lit even at 0 arcs. When disconnected, lit is 0, so the
        // dot uses the off brush.
        dc.DrawEllipse(lit > 0 || connected ? on : off, null, center, dot, dot);
    }

    /// <summary>Plain monochrome Wi-Fi arcs, all lit.</summary>
    public static void DrawWifiPlain(DrawingContext dc, Rect box, Brush brush)
        => DrawWifi(dc, box, quality: 100, connected: true, brush, brush);

    /// <summary>The battery cell — horizontal body with a nub — filled to charge level, bolt when charging.</summary>
    public static void DrawBattery(DrawingContext dc, Rect box, double fraction, bool charging, bool low, Brush stroke, Brush fill)
    {
        double h = box.Height * 0.52;
        double w = h * 2.05;
        // The body plus the nub (0.1h gap + 0.11h width = 0.21h) is centred horizontally as one
        // unit.
        double x = box.X + (box.Width - (w + h * 0.21)) / 2;
        double y = box.Y + (box.Height - h) / 2;
        var body = new Rect(x, y, w, h);
        double corner = h * 0.32;
        var pen = new Pen(stroke, System.Math.Max(1.0, h * 0.1));
        pen.Freeze();
        // Deflating by half the pen thickness keeps the stroke inside the body rectangle.
        dc.DrawRoundedRectangle(null, pen, Deflate(body, pen.Thickness / 2), corner, corner);
        double nubW = h * 0.11, nubH = h * 0.34;
        dc.DrawRoundedRectangle(stroke, null, new Rect(body.Right + h * 0.1, y + (h - nubH) / 2, nubW, nubH), nubW / 2, nubW / 2);

        // The fill is inset 1.6 pen widths from the outline, and its width is floored at 0.
        double inset = pen.Thickness * 1.6, maxFill = System.Math.Max(0, body.Width - inset * 2);
        // With h = 10: pen 1.0, w 20.5, inset 1.6, maxFill 17.3; a fraction of 0.5 gives fillW
        // 8.65. Fractions outside 0–1 are clamped first.
        double fillW = System.Math.Clamp(fraction, 0, 1) * maxFill;
        // Slivers of 0.4 units or less are not drawn at all.
        if (fillW > 0.4)
        {
            var fillRect = new Rect(body.X + inset, body.Y + inset, fillW, System.Math.Max(0, body.Height - inset * 2));
            double c = System.Math.Max(0, corner - inset);
            // A low, not-charging battery overrides the fill brush with Tomato.
            dc.DrawRoundedRectangle(low && !charging ? Brushes.Tomato : fill, null, fillRect, c, c);
        }

        if (charging)
        {
            // The bolt is 92% of the body height and is centred on the body alone, not including
            // the nub.
            double bh = h * 0.92, bw = bh * 0.42;
            double bx = body.X + body.Width / 2 - bw / 2, by = y + (h - bh) / 2;
            var bolt = new StreamGeometry();
            using (StreamGeometryContext gc = bolt.Open())
            {
                gc.BeginFigure(new Point(bx + bw * 0.62, by), isFilled: true, isClosed: true);
                gc.LineTo(new Point(bx, by + bh * 0.58), true, false);
                gc.LineTo(new Point(bx + bw * 0.42, by + bh * 0.58), true, false);
                gc.LineTo(new Point(bx + bw * 0.32, by + bh), true, false);
                gc.LineTo(new Point(bx + bw, by + bh * 0.4), true, false);
                gc.LineTo(new Point(bx + bw * 0.56, by + bh * 0.4), true, false);
            }
            bolt.Freeze();
            // The bolt is painted with the outline brush over any fill.
            dc.DrawGeometry(stroke, null, bolt);
        }
    }

    /// <summary>Two stacked rounded slabs with a dot parked right on the top and left on the bottom — the
    /// Control Center glyph.</summary>
    public static void DrawControlCenter(DrawingContext dc, Rect box, Brush brush)
    {
        double w = box.Width * 0.78;
        double x = box.X + (box.Width - w) / 2;
        double slabH = box.Height * 0.3;
        double gap = box.Height * 0.12;
        // Both slabs and the gap between them are centred vertically in the box.
        double top = box.Y + (box.Height - (slabH * 2 + gap)) / 2;
        var pen = new Pen(brush, System.Math.Max(1.0, slabH * 0.19));
        pen.Freeze();
        for (int i = 0; i < 2; i++)
        {
            var slab = new Rect(x, top + i * (slabH + gap), w, slabH);
            dc.DrawRoundedRectangle(null, pen, Deflate(slab, pen.Thickness / 2), slabH / 2, slabH / 2);
            double r = slabH * 0.24;
            // The dot is half a slab height in from the right end on the top slab and from the
            // left end on the bottom slab.
            double cx = i == 0 ? slab.Right - slabH * 0.5 : slab.X + slabH * 0.5;
            dc.DrawEllipse(brush, null, new Point(cx, slab.Y + slabH / 2), r, r);
        }
    }

    /// <summary>A slim magnifier — the Spotlight glyph.</summary>
    public static void DrawSpotlight(DrawingContext dc, Rect box, Brush brush)
    {
        double r = box.Height * 0.27;
        // The lens sits left of and above the middle, leaving room for the handle toward the lower
        // right.
        var center = new Point(box.X + box.Width * 0.45, box.Y + box.Height * 0.43);
        var pen = new Pen(brush, System.Math.Max(1.1, box.Height * 0.095)) { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round };
        pen.Freeze();
        dc.DrawEllipse(null, pen, center, r, r);
        // 0.707 is about cos 45°, so the handle starts on the rim at lower right and runs
        // diagonally 0.2 box heights in each axis.
        const double tilt = 0.707;
        dc.DrawLine(pen,
            new Point(center.X + r * tilt, center.Y + r * tilt),
            new Point(center.X + r * tilt + box.Height * 0.2, center.Y + r * tilt + box.Height * 0.2));
    }

    public static void DrawSpeaker(DrawingContext dc, Rect box, double level, bool muted, Brush brush)
    {
        double h = box.Height * 0.44;
        double left = box.X + box.Width * 0.18;
        double cy = box.Y + box.Height / 2;

        var body = new StreamGeometry();
        using (StreamGeometryContext gc = body.Open())
        {
            double notch = h * 0.34;
            // A six-vertex closed polygon: a narrow back block, then a cone flaring to ±0.62h.
            gc.BeginFigure(new Point(left, cy - h * 0.22), true, true);
            gc.LineTo(new Point(left + notch, cy - h * 0.22), true, false);
            gc.LineTo(new Point(left + notch + h * 0.42, cy - h * 0.62), true, false);
            gc.LineTo(new Point(left + notch + h * 0.42, cy + h * 0.62), true, false);
            gc.LineTo(new Point(left + notch, cy + h * 0.22), true, false);
            gc.LineTo(new Point(left, cy + h * 0.22), true, false);
        }
        body.Freeze();
        dc.DrawGeometry(brush, null, body);

        var pen = new Pen(brush, System.Math.Max(1.0, box.Height * 0.085)) { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round };
        pen.Freeze();
        var center = new Point(left + h * 0.76, cy);
        // When muted, an X is drawn right of the cone and the method returns without drawing
        // waves.
        if (muted)
        {
            double m = h * 0.36;
            var x = new Point(center.X + h * 0.55, cy);
            dc.DrawLine(pen, new Point(x.X, cy - m), new Point(x.X + m * 2, cy + m));
            dc.DrawLine(pen, new Point(x.X, cy + m), new Point(x.X + m * 2, cy - m));
            return;
        }
        // A level of 0.66+ gives 3 waves, 0.33+ gives 2, above 0.001 gives 1, otherwise none. For
        // example, 0.5 gives 2.
        int waves = level >= 0.66 ? 3 : level >= 0.33 ? 2 : level > 0.001 ? 1 : 0;
        // Each wave spans −52° to +52° around +X, so it opens rightward, at radii 0.42h, 0.72h and
        // 1.02h.
        for (int i = 0; i < waves; i++) dc.DrawGeometry(null, pen, Arc(center, h * (0.42 + i * 0.30), -52, 104));
    }

    public static void DrawBluetooth(DrawingContext dc, Rect box, Brush brush)
    {
        double height = box.Height * 0.62;
        double width = height * 16.0 / 19.2;
        double left = box.X + (box.Width - width) / 2, top = box.Y + (box.Height - height) / 2;
        // The 1.7 width is in design units, because the scale transform also scales the pen. The
        // stroke therefore grows with the glyph.
        var pen = new Pen(brush, 1.7) { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round, LineJoin = PenLineJoin.Round };
        pen.Freeze();
        dc.PushTransform(new TranslateTransform(left, top));
        dc.PushTransform(new ScaleTransform(width / 16.0, height / 19.2));
        dc.DrawGeometry(null, pen, Bluetooth);
        dc.Pop();
        dc.Pop();
    }

    public static void DrawSun(DrawingContext dc, Rect box, Brush brush)
    {
        var center = new Point(box.X + box.Width / 2, box.Y + box.Height / 2);
        double disc = box.Height * 0.2;
        var pen = new Pen(brush, System.Math.Max(1.0, box.Height * 0.075)) { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round };
        pen.Freeze();
        dc.DrawEllipse(null, pen, center, disc, disc);
        // Eight rays at 45° steps, running from 1.65 to 2.25 disc radii.
        for (int i = 0; i < 8; i++)
        {
            double a = i * System.Math.PI / 4, inner = disc * 1.65, outer = disc * 2.25;
            dc.DrawLine(pen,
                new Point(center.X + System.Math.Cos(a) * inner, center.Y + System.Math.Sin(a) * inner),
                new Point(center.X + System.Math.Cos(a) * outer, center.Y + System.Math.Sin(a) * outer));
        }
    }

    public static void DrawAppearance(DrawingContext dc, Rect box, Brush brush)
    {
        var center = new Point(box.X + box.Width / 2, box.Y + box.Height / 2);
        double r = box.Height * 0.3;
        var pen = new Pen(brush, System.Math.Max(1.0, box.Height * 0.075));
        pen.Freeze();
        dc.DrawEllipse(null, pen, center, r, r);
        var half = new StreamGeometry();
        using (StreamGeometryContext gc = half.Open())
        {
            gc.BeginFigure(new Point(center.X, center.Y - r), isFilled: true, isClosed: true);
            // Sweeping clockwise from top to bottom in y-down coordinates passes through the right
            // side. Closing the figure returns along the vertical diameter.
            gc.ArcTo(new Point(center.X, center.Y + r), new Size(r, r), 0, false, SweepDirection.Clockwise, true, false);
        }
        half.Freeze();
        dc.DrawGeometry(brush, null, half); // filled right half
    }

    /// <summary>An arc around <paramref name="center"/>, in degrees measured clockwise from +X (y down).</summary>
    private static Geometry Arc(Point center, double radius, double startDeg, double sweepDeg)
    {
        var g = new StreamGeometry();
        using (StreamGeometryContext gc = g.Open())
        {
            // The large-arc flag is set only for sweeps over 180°. Otherwise, the shorter of the
            // two possible arcs between the endpoints is drawn.
            gc.BeginFigure(OnCircle(center, radius, startDeg), isFilled: false, isClosed: false);
            gc.ArcTo(OnCircle(center, radius, startDeg + sweepDeg), new Size(radius, radius), 0,
                System.Math.Abs(sweepDeg) > 180, SweepDirection.Clockwise, true, false);
        }
        g.Freeze();
        return g;
    }

    private static Point OnCircle(Point c, double r, double deg)
    {
        // Y grows downward, so positive angles turn clockwise on screen.
        double rad = deg * System.Math.PI / 180;
        return new Point(c.X + r * System.Math.Cos(rad), c.Y + r * System.Math.Sin(rad));
    }

    /// <summary>
    /// Each side moves in by the given amount, and width and height are floored at 0 so oversized
    /// insets give an empty rectangle rather than an invalid one.
    /// </summary>
    private static Rect Deflate(Rect r, double by) => new(r.X + by, r.Y + by, System.Math.Max(0, r.Width - by * 2), System.Math.Max(0, r.Height - by * 2));
}
