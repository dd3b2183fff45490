/*
 * Paints an analog clock face for a given time into a frozen square bitmap and keeps one cached
 * bitmap for the current minute and size. Current decides whether the cache still fits and
 * otherwise calls Render. Render scales the fixed 256-unit drawing to the requested pixel size and
 * hands it to DrawFace, which lays down bezel, face, ticks and hands through DrawHand and
 * RoundPen. The brushes and pens are frozen statics built once. IsClockApp and IsForced are
 * separate path checks that pick which items show this face.
 */
using System;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace ValvoTo;

/// <summary>
/// A working analog clock icon: dark gradient bezel, white face with minute and
/// hour ticks, ink hour and minute hands with a soft drop shadow, and an orange
/// seconds hand. Drawn on a 256-unit canvas and scaled to the requested size.
/// </summary>
public static class ClockIcon
{
    public const string IconPathToken = "macos:clock";

    private const double Canvas = 256;
    private const double Cx = 128, Cy = 128;
    private const double BezelRadius = 122;
    private const double FaceRadius = 110;
    /// <summary>
    /// Ticks run inward from radius 100: hour ticks end at 82 (18 units long) and minute ticks at
    /// 93 (7 units).
    /// </summary>
    private const double TickOuter = 100;

    private static BitmapSource? _cached;
    private static int _cachedPx;
    /// <summary>
    /// Starting at -1 guarantees a miss on the first call, since real keys run from 0 to 1439.
    /// </summary>
    private static int _cachedKey = -1;

    /// <summary>The current face, cached per minute of the day and per pixel size.</summary>
    public static BitmapSource Current(int px = 256)
    {
        var now = DateTime.Now;
        // At 14:05 the key is 14*60+5 = 845. Only one bitmap is held, so alternating pixel sizes
        // re-render on every call, and within a minute the seconds hand stays where it was at
        // render time.
        int key = now.Hour * 60 + now.Minute;
        if (_cached is not null && _cachedKey == key && _cachedPx == px) return _cached;

        _cached = Render(now, px);
        _cachedKey = key;
        _cachedPx = px;
        return _cached;
    }

    public static BitmapSource Render(DateTime time, int px = 256)
    {
        var visual = new DrawingVisual();
        using (var dc = visual.RenderOpen())
        {
            // For px 64, s is 0.25; for the default 256, s is 1 and the transform is skipped
            // entirely.
            double s = px / Canvas;
            bool scaled = Math.Abs(s - 1) > 0.0001;
            if (scaled) dc.PushTransform(new ScaleTransform(s, s));
            DrawFace(dc, time);
            if (scaled) dc.Pop();
        }
        // At 96 DPI one device-independent unit equals one pixel, so the scaled canvas fills
        // exactly px by px; freezing makes the bitmap immutable and shareable across threads.
        var target = new RenderTargetBitmap(px, px, 96, 96, PixelFormats.Pbgra32);
        target.Render(visual);
        target.Freeze();
        return target;
    }

    /// <summary>
    /// True for the Windows clock app: either its package name appears in the path,
    /// or the path is Time.exe inside a WindowsApps folder.
    /// </summary>
    public static bool IsClockApp(string? path)
    {
        if (string.IsNullOrWhiteSpace(path)) return false;
        if (path.Contains("WindowsAlarms", StringComparison.OrdinalIgnoreCase)) return true;
        return path.EndsWith("\\Time.exe", StringComparison.OrdinalIgnoreCase)
            && path.Contains("WindowsApps", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>True iff the icon path is the clock token.</summary>
    public static bool IsForced(string? iconPath)
        => string.Equals(iconPath, IconPathToken, StringComparison.OrdinalIgnoreCase);

    private static void DrawFace(DrawingContext dc, DateTime t)
    {
        var center = new Point(Cx, Cy);
        dc.DrawEllipse(Bezel, null, center, BezelRadius, BezelRadius);
        dc.DrawEllipse(Face, null, center, FaceRadius, FaceRadius);
        // The 3.5-wide seat ring at radius 108.5 spans about 106.75 to 110.25, straddling the face
        // edge at 110.
        dc.DrawEllipse(null, FaceSeat, center, 108.5, 108.5);

        // Sixty ticks 6 degrees apart; every fifth (i % 5 == 0) is an hour tick, giving twelve of
        // them.
        for (int i = 0; i < 60; i++)
        {
            bool hourTick = i % 5 == 0;
            dc.PushTransform(new RotateTransform(i * 6.0, Cx, Cy));
            dc.DrawLine(hourTick ? HourTick : MinuteTick,
                new Point(Cx, Cy - TickOuter),
                new Point(Cx, Cy - (hourTick ? 82 : 93)));
            dc.Pop();
        }

        double seconds = t.Second + t.Millisecond / 1000.0;
        double minutes = t.Minute + seconds / 60.0;
        // Hour % 12 folds 24-hour time. At 15:30:15.5, seconds is 15.5, minutes 30.258, hour angle
        // (3 + 0.504) * 30 ≈ 105.1°, minute angle ≈ 181.6°, second angle 93°.
        double hourAngle = (t.Hour % 12 + minutes / 60.0) * 30.0;
        double minuteAngle = minutes * 6.0;
        double secondAngle = seconds * 6.0;

        // Shadows first, slightly wider and dropped, then the ink hands on top.
        DrawHand(dc, hourAngle, 60, 16, 10.5, HandShadow, 2.5);
        DrawHand(dc, minuteAngle, 90, 20, 8.5, HandShadow, 2.5);
        // Ink hands go over the wider shadows just drawn, and the 7.5 hub then covers where the
        // hands overlap at the centre.
        DrawHand(dc, hourAngle, 60, 16, 9, Ink, 0);
        DrawHand(dc, minuteAngle, 90, 20, 7, Ink, 0);
        dc.DrawEllipse(Ink, null, center, 7.5, 7.5);

        // The seconds hand and its hub come last so they sit above everything, with a 28-unit tail
        // past the centre.
        DrawHand(dc, secondAngle, 97, 28, 3, Orange, 0);
        dc.DrawEllipse(Orange, null, center, 4.5, 4.5);
    }

    private static void DrawHand(DrawingContext dc, double angle, double forward, double tail,
        double width, Brush brush, double dropY)
    {
        bool dropped = dropY != 0;
        // The drop is pushed before the rotation, so it applies in unrotated canvas space and
        // every shadow falls straight down whatever the hand angle; the pops below undo them in
        // reverse order.
        if (dropped) dc.PushTransform(new TranslateTransform(0, dropY));
        dc.PushTransform(new RotateTransform(angle, Cx, Cy));
        // At angle 0 the hand points from below the centre up to 12 o'clock; positive WPF angles
        // rotate it clockwise.
        dc.DrawLine(RoundPen(brush, width), new Point(Cx, Cy + tail), new Point(Cx, Cy - forward));
        dc.Pop();
        if (dropped) dc.Pop();
    }

    private static Pen RoundPen(Brush brush, double thickness)
    {
        var pen = new Pen(brush, thickness)
        {
            StartLineCap = PenLineCap.Round,
            EndLineCap = PenLineCap.Round,
        };
        pen.Freeze();
        return pen;
    }

    /// <summary>
    /// Returning the same instance lets the static initializers below freeze brushes and pens
    /// inline.
    /// </summary>
    private static T Frozen<T>(T freezable) where T : Freezable
    {
        freezable.Freeze();
        return freezable;
    }

    private static readonly Brush Bezel = Frozen(new LinearGradientBrush(
        Color.FromRgb(78, 78, 84), Color.FromRgb(11, 11, 13), 62));
    private static readonly Brush Face = Frozen(new LinearGradientBrush(
        Color.FromRgb(255, 255, 255), Color.FromRgb(241, 241, 243), 90));
    private static readonly Brush Ink = Frozen(new SolidColorBrush(Color.FromRgb(28, 28, 30)));
    private static readonly Brush Orange = Frozen(new SolidColorBrush(Color.FromRgb(255, 149, 0)));
    private static readonly Brush HandShadow = Frozen(new SolidColorBrush(Color.FromArgb(46, 0, 0, 0)));
    private static readonly Pen FaceSeat = Frozen(new Pen(new SolidColorBrush(Color.FromArgb(36, 0, 0, 0)), 3.5));
    /// <summary>
    /// Static initializers run in textual order, so Ink must stay declared above this line or
    /// RoundPen would receive null.
    /// </summary>
    private static readonly Pen HourTick = RoundPen(Ink, 5.6);
    private static readonly Pen MinuteTick = RoundPen(Frozen(new SolidColorBrush(Color.FromRgb(138, 138, 143))), 1.9);
}
