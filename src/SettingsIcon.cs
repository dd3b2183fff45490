/*
 * Draws the Settings dock icon, a superellipse tile with a cog, and recognizes dock targets that
 * point at Windows Settings. Geometry and brushes are built once as frozen statics on a 256-unit
 * canvas; Render scales that canvas to the requested pixel size and rasterizes it, and Current
 * keeps the latest render for reuse. IsSettingsApp tests the path text first and reads a .lnk
 * file's bytes only as a last resort, caching that answer per path.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Media = System.Windows.Media;

namespace ValvoTo;

/// <summary>
/// The Settings dock item's artwork: a shaded squircle tile with a metal cog.
/// </summary>
public static class SettingsIcon
{
    public const string IconPathToken = "macos:settings";
    public const string DisplayName = "System Settings";

    // Artwork on a 256-unit canvas, cog centered at (128,128).
    private const double Canvas = 256;
    private const double Cx = 128, Cy = 128;
    private const double TileInset = 11;
    private const double ToothTip = 94, BodyRadius = 72, HubRadius = 40;
    private const double ToothHalfRoot = 22, ToothHalfTip = 17, ToothTipRadius = 7;
    private const int ToothCount = 8;

    private static readonly Brush Tile = Frozen(new LinearGradientBrush(
        Color.FromRgb(150, 150, 156), Color.FromRgb(72, 72, 77), 90));
    private static readonly Brush Metal = Frozen(new LinearGradientBrush(
        Color.FromRgb(250, 250, 252), Color.FromRgb(168, 168, 176), 90));
    private static readonly Brush MetalEdge = Frozen(new SolidColorBrush(
        Color.FromRgb(110, 110, 118)));
    private static readonly Brush CogShadow = Frozen(new SolidColorBrush(Color.FromArgb(64, 0, 0, 0)));

    private static readonly Pen MetalRim = Frozen(new Pen(new SolidColorBrush(
        Color.FromArgb(112, 255, 255, 255)), 1.6));
    private static readonly Pen TileSheen = Frozen(new Pen(new SolidColorBrush(
        Color.FromArgb(46, 255, 255, 255)), 2));
    private static readonly Brush TileGloss = Frozen(new LinearGradientBrush(
        Color.FromArgb(38, 255, 255, 255), Color.FromArgb(0, 255, 255, 255), 90));

    private static readonly Geometry Cog = BuildCog();
    private static readonly Geometry TileShape = BuildSquircle(new Rect(TileInset, TileInset, 234, 234));

    /// <summary>
    /// Results of ShortcutNamesPackage keyed by path, ignoring case; read and written only under a
    /// lock on the dictionary itself.
    /// </summary>
    private static readonly Dictionary<string, bool> ShortcutCache = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Unions a disc of radius 72 with eight teeth, each a fresh Tooth geometry rotated by i × 45
    /// degrees about the center, then cuts out the radius-40 hub to leave a ring.
    /// </summary>
    private static Geometry BuildCog()
    {
        Geometry cog = new EllipseGeometry(new Point(Cx, Cy), BodyRadius, BodyRadius);
        for (var i = 0; i < ToothCount; i++)
        {
            Geometry t = Tooth();
            t.Transform = new RotateTransform(i * 360.0 / ToothCount, Cx, Cy);
            cog = new CombinedGeometry(GeometryCombineMode.Union, cog, t);
        }
        return Frozen(new CombinedGeometry(GeometryCombineMode.Exclude, cog,
            new EllipseGeometry(new Point(Cx, Cy), HubRadius, HubRadius)));
    }

    /// <summary>
    /// Outlines one upward tooth: its root at y = 70 lies inside the body disc, whose top is y =
    /// 56, so the union has no seam; the sides narrow from 44 to 34 units up to the shoulder at y =
    /// 41, and two radius-7 arcs round into a flat top at y = 34, 94 units from center.
    /// </summary>
    private static Geometry Tooth()
    {
        var inner = Cy - 58;
        var shoulder = Cy - 87;
        var outer = Cy - ToothTip;
        var g = new StreamGeometry();
        using (var c = g.Open())
        {
            c.BeginFigure(new Point(Cx - ToothHalfRoot, inner), true, true);
            c.LineTo(new Point(Cx - ToothHalfTip, shoulder), true, true);
            c.ArcTo(new Point(Cx - ToothHalfTip + ToothTipRadius, outer), new Size(ToothTipRadius, ToothTipRadius),
                0, false, SweepDirection.Clockwise, true, true);
            c.LineTo(new Point(Cx + ToothHalfTip - ToothTipRadius, outer), true, true);
            c.ArcTo(new Point(Cx + ToothHalfTip, shoulder), new Size(ToothTipRadius, ToothTipRadius),
                0, false, SweepDirection.Clockwise, true, true);
            c.LineTo(new Point(Cx + ToothHalfRoot, inner), true, true);
        }
        return g;
    }

    /// <summary>
    /// Samples the superellipse |x/a|^n + |y/b|^n = 1 at 288 evenly spaced angles and joins them
    /// into a closed polygon; at 45 degrees with n = 5, 0.7071^0.4 ≈ 0.871, so the corner point
    /// lies about 102 units out on each axis instead of a circle's 83.
    /// </summary>
    private static Geometry BuildSquircle(Rect r, double n = 5, int steps = 288)
    {
        var a = r.Width / 2;
        var b = r.Height / 2;
        var center = new Point(r.X + a, r.Y + b);
        var target = 2.0 / n;
        var pts = new Point[steps];
        for (var i = 0; i < steps; i++)
        {
            var theta = i * 2 * Math.PI / steps;
            var co = Math.Cos(theta);
            var si = Math.Sin(theta);
            pts[i] = new Point(
                center.X + a * Math.Sign(co) * Math.Pow(Math.Abs(co), target),
                center.Y + b * Math.Sign(si) * Math.Pow(Math.Abs(si), target));
        }
        var g = new StreamGeometry();
        using (var c = g.Open())
        {
            c.BeginFigure(pts[0], true, true);
            c.PolyLineTo(pts[1..], true, true);
        }
        return Frozen(g);
    }

    /// <summary>
    /// Keeps only the latest size: asking for 256 then 128 renders twice, and a later 256 renders
    /// again.
    /// </summary>
    public static BitmapSource Current(int px = 256)
    {
        if (_cached is not null && _cachedPx == px) return _cached;
        _cached = Render(px);
        _cachedPx = px;
        return _cached;
    }

    /// Renders the artwork onto a <paramref name="px"/>-wide square bitmap.
    public static BitmapSource Render(int px = 256)
    {
        var visual = new DrawingVisual();
        using (var dc = visual.RenderOpen())
        {
            // px / 256 maps canvas units to pixels, e.g. 0.5 for a 128-pixel icon; the transform
            // is skipped when the scale is within 0.0001 of 1.
            var scale = px / Canvas;
            var scaled = Math.Abs(scale - 1) > 0.0001;
            if (scaled) dc.PushTransform(new ScaleTransform(scale, scale));
            DrawTile(dc);
            if (scaled) dc.Pop();
        }
        var bmp = new RenderTargetBitmap(px, px, 96, 96, PixelFormats.Pbgra32);
        bmp.Render(visual);
        bmp.Freeze();
        return bmp;
    }

    private static BitmapSource? _cached;
    private static int _cachedPx;

    /// True when the icon path is this artwork's token.
    public static bool IsForced(string? iconPath)
        => string.Equals(iconPath, IconPathToken, StringComparison.OrdinalIgnoreCase);

    /// True when a dock target points at Windows Settings.
    private const string PackageId = "immersivecontrolpanel";

    public static bool IsSettingsApp(string? path)
    {
        // Cheap text checks run first; only a .lnk path that matched none of them leads to reading
        // the file.
        if (string.IsNullOrWhiteSpace(path)) return false;
        if (path.StartsWith("ms-settings:", StringComparison.OrdinalIgnoreCase)) return true;
        if (path.Contains(PackageId, StringComparison.OrdinalIgnoreCase)) return true;
        if (path.EndsWith(@"\SystemSettings.exe", StringComparison.OrdinalIgnoreCase)) return true;
        return path.EndsWith(".lnk", StringComparison.OrdinalIgnoreCase) && ShortcutNamesPackage(path);
    }

    /// <summary>Start-menu .lnk files embed their AppUserModelID in a PropertyStore; scan once per file.</summary>
    private static bool ShortcutNamesPackage(string lnk)
    {
        lock (ShortcutCache)
            if (ShortcutCache.TryGetValue(lnk, out var hit)) return hit;

        var found = false;
        try
        {
            // Strings stored as UTF-16 carry a zero byte after each ASCII character; dropping zero
            // bytes and widening the rest lets a plain substring search find the package name.
            var bytes = File.ReadAllBytes(lnk);
            var sb = new StringBuilder(bytes.Length);
            foreach (var b in bytes)
                if (b == 0) continue;
                else sb.Append((char)b);
            found = sb.ToString().Contains(PackageId, StringComparison.OrdinalIgnoreCase);
        }
        catch
        {
            // Keep the provider icon (or dock fallback) when the shortcut cannot be read.
        }

        // A failed read is cached as false too, so an unreadable shortcut is not retried.
        lock (ShortcutCache)
            ShortcutCache[lnk] = found;
        return found;
    }

    /// <summary>
    /// Layers back to front: the tile with its faint white outline, a top wash clipped to the tile,
    /// a dark cog copy 5 units down as a shadow, a darker copy 2.5 units down showing as a lower
    /// edge, then the gradient cog face with its light rim.
    /// </summary>
    private static void DrawTile(DrawingContext dc)
    {
        dc.DrawGeometry(Tile, TileSheen, TileShape);
        // Brighter wash over the top of the tile.
        dc.PushClip(TileShape);
        dc.DrawRectangle(TileGloss, null, new Rect(TileInset, TileInset, 234, 96));
        dc.Pop();
        dc.PushTransform(new TranslateTransform(0, 5));
        dc.DrawGeometry(CogShadow, null, Cog);
        dc.Pop();
        dc.PushTransform(new TranslateTransform(0, 2.5));
        dc.DrawGeometry(MetalEdge, null, Cog);
        dc.Pop();
        dc.DrawGeometry(Metal, MetalRim, Cog);
    }

    private static T Frozen<T>(T freezable) where T : Freezable
    {
        freezable.Freeze();
        return freezable;
    }
}
