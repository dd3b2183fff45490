using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;
using Color = System.Windows.Media.Color;
using FontFamily = System.Windows.Media.FontFamily;
using Brush = System.Windows.Media.Brush;
using Pen = System.Windows.Media.Pen;
using Size = System.Windows.Size;
using ValvoTo.Interop;
using Point = System.Windows.Point;

namespace ValvoTo;

/// <summary>
/// The panel's entire body: a rounded edge, a thin hairline inside it, a faint outline behind each thumbnail
/// so a blank window doesn't punch a hole, and a caption under each of them. Pure geometry - there's nothing
/// here that knows what a window is.
/// </summary>
internal sealed class PreviewCanvas : FrameworkElement
{
    static readonly Typeface Face = new(new FontFamily("Segoe UI Variable Text, Segoe UI"),
        System.Windows.FontStyles.Normal, FontWeights.Normal, FontStretches.Normal);
    // Frozen brushes and pens, keyed by colour (and thickness), shared by every render.
    static readonly Dictionary<uint, Brush> BrushCache = new();
    /// <summary>
    /// Pen keys pack the colour into the upper bits and thickness in eighths into the low eight, so
    /// 1.5 becomes 12; thicknesses below 32 keep distinct keys.
    /// </summary>
    static readonly Dictionary<long, Pen> PenCache = new();

    public IReadOnlyList<PreviewTile> Tiles = Array.Empty<PreviewTile>();
    public int Overflow;
    public int HoverIndex = -1;
    public bool Dark;
    /// <summary>The panel's own size, without the shadow that surrounds it.</summary>
    public Size PanelSize;
    const double PanelPaddingBottom = 8;

    public PreviewCanvas()
    {
        IsHitTestVisible = false;
        SnapsToDevicePixels = false;
    }

    Brush Ink => Frozen(Dark ? Color.FromArgb(242, 255, 255, 255) : Color.FromArgb(238, 16, 16, 16));
    Brush DimInk => Frozen(Dark ? Color.FromArgb(160, 255, 255, 255) : Color.FromArgb(150, 0, 0, 0));
    Brush Hollow => Frozen(Dark ? Color.FromArgb(30, 255, 255, 255) : Color.FromArgb(22, 0, 0, 0));
    Brush Highlight => Frozen(Dark ? Color.FromArgb(38, 255, 255, 255) : Color.FromArgb(30, 0, 0, 0));

    protected override void OnRender(DrawingContext dc)
    {
        // Nothing to draw until tiles exist and the panel has been sized; an empty list leaves the
        // element blank.
        if (Tiles.Count == 0 || PanelSize.Width <= 0) return;
        double radius = WindowEffects.SnapCornerRadius(8);

        // The panel edge: an outer line and an inner hairline one pixel in.
        dc.DrawRoundedRectangle(null, Pen(Dark ? Color.FromArgb(70, 0, 0, 0) : Color.FromArgb(38, 0, 0, 0), 1),
            new Rect(0.5, 0.5, Math.Max(1, PanelSize.Width - 1), Math.Max(1, PanelSize.Height - 1)), radius, radius);
        dc.DrawRoundedRectangle(null, Pen(Dark ? Color.FromArgb(28, 255, 255, 255) : Color.FromArgb(110, 255, 255, 255), 1),
            new Rect(1.5, 1.5, Math.Max(1, PanelSize.Width - 3), Math.Max(1, PanelSize.Height - 3)), Math.Max(0, radius - 1), Math.Max(0, radius - 1));

        // Captions are shaped at the monitor's scale so glyphs stay crisp on high-DPI screens.
        double ppd = VisualTreeHelper.GetDpi(this).PixelsPerDip;
        var accent = WindowEffects.GetAccentColor();

        for (int i = 0; i < Tiles.Count; i++)
        {
            var tile = Tiles[i];
            bool hot = i == HoverIndex;

            if (hot)
            {
                var r = tile.Box;
                // The hover wash spreads 5 units past the tile on every side, so a 100-wide box
                // gets a 110-wide highlight.
                r.Inflate(5, 5);
                dc.DrawRoundedRectangle(Highlight, null, r, 8, 8);
            }

            // The empty square DWM fills with the window. Darker than the panel behind it, so a window that
            // draws nothing still reads as a thumbnail rather than a hole punched in the card.
            dc.DrawRoundedRectangle(Hollow, null, tile.Preview, 4, 4);

            // The foreground window gets the system accent, the way the taskbar outlines what you're in.
            if (tile.IsForeground)
            {
                var r = tile.Preview;
                // Pushed out by half the 1.5 pen plus a little, so the accent ring sits just
                // outside the preview rather than over it.
                r.Inflate(1.5, 1.5);
                dc.DrawRoundedRectangle(null, Pen(Color.FromArgb(200, accent.R, accent.G, accent.B), 1.5), r, 5, 5);
            }

            // The caption, built once per tile. A title longer than its card is truncated.
            var text = tile.Text ??= new FormattedText(tile.Title, System.Globalization.CultureInfo.CurrentCulture,
                System.Windows.FlowDirection.LeftToRight, Face, 11.5, Ink, ppd)
            { MaxLineCount = 1, Trimming = TextTrimming.CharacterEllipsis, MaxTextWidth = tile.Box.Width };
            // The cached caption keeps its glyphs but its brush is reset each render, since hover
            // changes every pass.
            text.SetForegroundBrush(hot ? Ink : DimInk);
            // Centred under the card; a trimmed title is no wider than the box, so the offset
            // never goes negative.
            dc.DrawText(text, new Point(tile.Box.X + (tile.Box.Width - text.Width) / 2,
                tile.Box.Y));
        }

        if (Overflow > 0)
        {
            var note = new FormattedText($"and {Overflow} more window{(Overflow == 1 ? "" : "s")}",
                System.Globalization.CultureInfo.CurrentCulture, System.Windows.FlowDirection.LeftToRight,
                Face, 11, DimInk, ppd);
            // The overflow note sits centred just above the bottom padding, inside the panel.
            dc.DrawText(note, new Point((PanelSize.Width - note.Width) / 2, PanelSize.Height - PanelPaddingBottom - note.Height));
        }
    }

    static Brush Frozen(Color c)
    {
        // ARGB packed into one word, so each distinct colour and alpha gets exactly one shared
        // frozen brush.
        uint key = (uint)c.A << 24 | (uint)c.R << 16 | (uint)c.G << 8 | c.B;
        if (BrushCache.TryGetValue(key, out var hit)) return hit;
        var b = new SolidColorBrush(c);
        // Frozen brushes can be shared across renders and are never re-tracked for changes.
        b.Freeze();
        BrushCache[key] = b;
        return b;
    }

    static Pen Pen(Color c, double thickness = 1)
    {
        // Thickness is stored in eighths, so 1 and 1.5 give 8 and 12; values closer than an eighth
        // share one pen.
        long key = (long)(uint)(c.A << 24 | c.R << 16 | c.G << 8 | c.B) << 8 | (long)(thickness * 8);
        if (PenCache.TryGetValue(key, out var hit)) return hit;
        var p = new Pen(Frozen(c), thickness);
        p.Freeze();
        PenCache[key] = p;
        return p;
    }
}
