using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows;
using System.Windows.Media;
using ValvoTo.Interop;

namespace ValvoTo;

/// <summary>Visual rendering of the dock as one rounded "slab" plus its icons, separators, a
/// running dot under open apps and a hover label. It paints from <see cref="LayoutResult"/> — it
/// never lays anything out itself and never raises events (the owning window does hit-testing and
/// clicks). <see cref="DrawOffsetX"/> centers the drawing when the slab is narrower than the band,
/// so the icon positions recorded in the window still line up.</summary>
public sealed class DockStrip : FrameworkElement
{
    /// <summary>Distance from the bottom of the element to the resting bottom edge of the icons.</summary>
    public const double IconBottomInset = 15;
    private const double DotRadius = 2.2;
    private const double DotBottomInset = 7;
    private const double LabelGap = 12;

    private readonly List<DockItem> _items = new();
    private LayoutResult _layout = new();
    public DockConfig Config = new();
    public IReadOnlyList<DockItem> Items => _items;
    public int HoverIndex { get; private set; } = -1;
    /// <summary>How far the magnification has ramped in (0..1). Scales the maximum icon size and
    /// gates the hover label.</summary>
    public double MagnifyAmount = 0;
    /// <summary>Width of the canvas the strip is drawn into. When it is wider than the slab, the
    /// slab is drawn horizontally centered in it.</summary>
    public double CanvasWidth = 0;
    /// <summary>The fixed-width window composes the strip centered in a wider canvas; this offset is
    /// applied while drawing so hit-tests (which read <see cref="_layout"/>) stay correct.</summary>
    public double DrawOffsetX => Math.Max(0, (CanvasWidth - _layout.SlabWidth) / 2.0);

    // ---- Resting widths (for the magnification pass) --------------------------------
    /// <summary>Per-item resting slot widths in the current Config, same order as Items. The dock
    /// hands this straight to <c>DockLayout.Compute</c> as the magnification-range input. Kept as
    /// a plain list here so the magnification pass doesn't have to know about DockItemKind.</summary>
    public List<double> RestWidths()
    {
        var r = new List<double>(_items.Count);
        foreach (var it in _items)
        {
            r.Add(RestWidthOf(it));
        }

        return r;
    }

    /// <summary>If true, the hover label is not drawn.</summary>
    public bool SuppressLabel = false;
    /// <summary>Cursor position relative to the slab's center, used to drive magnification; null
    /// when the cursor is not over the dock.</summary>
    public double? CursorOffsetFromCenter = null;

    // ---- Theme / palette cache ------------------------------------------------------

    private sealed class Palette
    {
        public bool Dark;
        public System.Windows.Media.Pen OuterStroke = null!;
        public System.Windows.Media.Pen InnerStroke = null!;
        public System.Windows.Media.Brush RunningDot = null!;
        public System.Windows.Media.Brush Separator = null!;
        public System.Windows.Media.Brush Placeholder = null!;
        public System.Windows.Media.Brush LabelBg = null!;
        public System.Windows.Media.Pen LabelStroke = null!;
        public System.Windows.Media.Brush LabelText = null!;
    }

    private Palette? _palette;
    private static Brush CreateFrozen(System.Windows.Media.Color c)
    {
        var b = new SolidColorBrush(c); b.Freeze(); return b;
    }

    private Palette GetPalette(bool dark)
    {
        // The palette is rebuilt only when the dark/light answer differs from the cached one;
        // every brush and pen is frozen so renders share them without copying.
        if (_palette != null && _palette.Dark == dark)
        {
            return _palette;
        }

        var p = new Palette { Dark = dark };
        p.OuterStroke = FrozenPen(dark ? System.Windows.Media.Color.FromArgb(70, 0, 0, 0) : System.Windows.Media.Color.FromArgb(38, 0, 0, 0), 1);
        p.InnerStroke = FrozenPen(dark ? System.Windows.Media.Color.FromArgb(30, 255, 255, 255) : System.Windows.Media.Color.FromArgb(120, 255, 255, 255), 1);
        p.RunningDot = CreateFrozen(dark ? System.Windows.Media.Color.FromArgb(225, 255, 255, 255) : System.Windows.Media.Color.FromArgb(190, 0, 0, 0));
        p.Separator = CreateFrozen(dark ? System.Windows.Media.Color.FromArgb(55, 255, 255, 255) : System.Windows.Media.Color.FromArgb(48, 0, 0, 0));
        p.Placeholder = CreateFrozen(dark ? System.Windows.Media.Color.FromArgb(60, 255, 255, 255) : System.Windows.Media.Color.FromArgb(50, 0, 0, 0));
        p.LabelBg = CreateFrozen(dark ? System.Windows.Media.Color.FromArgb(204, 30, 30, 32) : System.Windows.Media.Color.FromArgb(235, 250, 250, 250));
        p.LabelStroke = FrozenPen(dark ? System.Windows.Media.Color.FromArgb(89, 255, 255, 255) : System.Windows.Media.Color.FromArgb(77, 0, 0, 0));
        p.LabelText = CreateFrozen(dark ? System.Windows.Media.Color.FromArgb(255, 255, 255, 255) : System.Windows.Media.Color.FromArgb(255, 20, 20, 20));

        _palette = p;
        return p;
    }

    private static System.Windows.Media.Pen FrozenPen(System.Windows.Media.Color c, double thickness = 1.0)
    {
        var pen = new System.Windows.Media.Pen(CreateFrozen(c), thickness);
        pen.Freeze();
        return pen;
    }

    /// <summary>Drops the cached palette so the next render rebuilds it for the (possibly new)
    /// effective theme. Call whenever the dark/light question's answer can change.</summary>
    public void InvalidatePalette() => _palette = null;

    // ===============================================================================
    //  HIT MASK
    // ===============================================================================

    /// <summary>Nearly transparent brush painted under the slab and the icons so those areas
    /// have a real pixel to hit.</summary>
    private static readonly Brush HitMask = CreateFrozen(System.Windows.Media.Color.FromArgb(1, 0, 0, 0));
    /// <summary>Translucent dark tint used for the soft drop shadow under magnified icons — kept as
    /// a single frozen brush so the shadow pass adds no allocations.</summary>
    private static readonly Brush IconShadow = CreateFrozen(System.Windows.Media.Color.FromArgb(46, 0, 0, 0));

    public DockStrip()
    {
        IsHitTestVisible = true;
        SnapsToDevicePixels = false;
        RenderOptions.SetBitmapScalingMode(this, BitmapScalingMode.HighQuality);
        RenderOptions.SetEdgeMode(this, EdgeMode.Unspecified);
    }

    // ===============================================================================
    //  SCALING
    // ===============================================================================

    /// <summary>Switch between HighQuality and cheaper LowQuality icon scaling. Ignores calls
    /// that would not change the current mode.</summary>
    public void SetFastScaling(bool fast)
    {
        // Changing the scaling mode invalidates rendering, so repeated calls with the same value
        // are dropped early.
        if (fast == _fastScaling)
        {
            return;
        }

        _fastScaling = fast;
        System.Windows.Media.RenderOptions.SetBitmapScalingMode(
            this, fast ? System.Windows.Media.BitmapScalingMode.LowQuality
                        : System.Windows.Media.BitmapScalingMode.HighQuality);
    }
    private bool _fastScaling;

    /// <summary>Replaces the dock's items.</summary>
    public void SetItems(IEnumerable<DockItem> items)
    {
        _items.Clear();
        _items.AddRange(items);
    }

    // ===============================================================================
    //  LAYOUT
    // ===============================================================================

    /// <summary>Height of the slab: the resting icon size plus the bottom inset and the running
    /// dot area.</summary>
    public double SlabHeight => Config.IconSize + IconBottomInset + 7; // icon restbottom + dot slot

    private double SlabRadius => WindowEffects.SnapCornerRadius(Config.CornerRadius);
    /// <summary>
    /// Separators rest much narrower than icons but never below 2; e.g. IconSize 48 gives 4.32.
    /// </summary>
    private double RestWidthOf(DockItem item) =>
        item.Kind == DockItemKind.Separator ? Math.Max(2, Config.IconSize * 0.09) : Config.IconSize;

    /// <summary>Recompute slot widths. Call before rendering.</summary>
    public LayoutResult ComputeLayout()
    {
        var widths = new List<double>(_items.Count);
        foreach (var it in _items)
        {
            widths.Add(RestWidthOf(it));
        }

        // Maximum icon size, scaled by how far the magnification has ramped in.
        var maxW = Config.IconSize + (Config.MaxIconSize - Config.IconSize) * MagnifyAmount;

        // The cached result feeds OnRender, HitTest and DrawOffsetX, so all three see the same
        // slot positions until the next call.
        _layout = DockLayout.Compute(
            widths,
            Config.IconSize,
            maxW,
            Config.Spacing,
            Config.Padding,
            slabHeight: SlabHeight,
            rangeInSlots: Config.MagnificationRange,
            magnify: Config.Magnification && MagnifyAmount > 0.001,
            cursorOffsetFromCenter: CursorOffsetFromCenter);
        return _layout;
    }
    /// <summary>The currently cached <see cref="LayoutResult"/> — the slot layout most recently computed
    /// for this strip.</summary>
    public LayoutResult CurrentLayout => _layout;

    /// <summary>Index of the non-separator item whose slot spans <paramref name="x"/>, or -1.
    /// Only the horizontal position is considered.</summary>
    public int HitTest(double x, double y)
    {
        for (int i = 0; i < _items.Count; i++)
        {
            if (_items[i].Kind == DockItemKind.Separator)
            {
                continue;
            }

            // Slots is indexed by item position, so this assumes ComputeLayout ran after the last
            // SetItems; with fewer slots than items this throws.
            SlotLayout slot = _layout.Slots[i];
            var half = slot.Size / 2;
            // Both edges are inclusive, so a point exactly on the boundary between two touching
            // slots goes to the left one.
            if (x >= slot.CenterX - half && x <= slot.CenterX + half)
            {
                return i;
            }
        }
        return -1;
    }

    /// <summary>
    /// The y passed in is ignored by HitTest; only the horizontal position decides hover.
    /// </summary>
    public void UpdateHover(double? x) => HoverIndex = x is null ? -1 : HitTest(x.Value, 0);
    // ===============================================================================
    //  RENDERING
    // ===============================================================================

    protected override void OnRender(DrawingContext dc)
    {
        double h = ActualHeight;
        if (h <= 0 || _items.Count == 0)
        {
            return;
        }

        LayoutResult layout = _layout;
        if (layout.Slots.Length != _items.Count)
        {
            // Slots can lag behind Items after SetItems until ComputeLayout runs again; drawing
            // then would index past the end of Slots, so the frame is skipped instead.
            return;
        }

        Palette p = GetPalette(IsDark());

        double slabTop = h - SlabHeight;
        double drawOffsetX = DrawOffsetX;
        // A tiny offset is treated as zero so no transform is pushed for a visually meaningless
        // shift.
        bool translateXBack = drawOffsetX > 0.01;
        if (translateXBack)
        {
            // Shifts everything drawn below right by the centering offset; the Pop at the end must
            // stay paired with this push, so any early return added between them has to pop first.
            dc.PushTransform(new TranslateTransform(drawOffsetX, 0));
        }

        double iconRestBottomY = h - IconBottomInset;

        // Hit mask first — any pixel inside this rect responds to the mouse.
        dc.DrawRoundedRectangle(HitMask, null,
            new Rect(0, slabTop, Math.Max(1, layout.SlabWidth), SlabHeight),
            SlabRadius, SlabRadius);

        // Slab overlay: a two-stroke rim around the slab.
        DrawSlabOverlay(dc, slabTop, layout.SlabWidth, p);

        for (int i = 0; i < _items.Count; i++)
        {
            DockItem item = _items[i];
            SlotLayout slot = layout.Slots[i];

            if (item.Kind == DockItemKind.Separator)
            {
                DrawSeparator(dc, slot.CenterX, slabTop, p);
                continue;
            }

            double size = slot.Size;
            double left = slot.CenterX - size / 2.0;
            // BounceOffset lifts the icon upward from its resting bottom; the label below uses the
            // same formula so it follows the bounce.
            double top = iconRestBottomY - size - item.BounceOffset;

            // Masks the icon rect too, because a magnified or bouncing icon can rise above the
            // slab where nothing else is painted.
            dc.DrawRectangle(HitMask, null, new Rect(left, top, size, size));

            if (item.Icon is not null)
            {
                var rect = new Rect(left, top, size, size);
                if (slot.Scale > 1.02)
                {
                    // The shadow is drawn before the image so the icon covers its upper half.
                    DrawIconShadow(dc, rect, slot.Scale);
                }
                dc.DrawImage(item.Icon, rect);
            }
            else
            {
                DrawPlaceholder(dc, new Rect(left, top, size, size), p);
            }

            if (Config.ShowRunningIndicators && item.IsRunning)
            {
                // The dot sits at a fixed height near the element's bottom, so it stays put while
                // the icon above it magnifies or bounces.
                DrawRunningDot(dc, slot.CenterX, h - DotBottomInset, p);
            }
        }

        // Hover label — floats above the zoomed icon, centered on it.
        if (Config.ShowLabels && !SuppressLabel &&
            HoverIndex >= 0 && HoverIndex < _items.Count && MagnifyAmount > 0.35)
        {
            DockItem li = _items[HoverIndex];
            if (li.Kind != DockItemKind.Separator)
            {
                SlotLayout lslot = layout.Slots[HoverIndex];
                double ltop = iconRestBottomY - lslot.Size - li.BounceOffset;
                // The label's bottom edge sits LabelGap above the icon's current top.
                DrawLabel(dc, li.DisplayLabel, lslot.CenterX, ltop - LabelGap, p, MagnifyAmount);
            }
        }

        if (translateXBack)
        {
            dc.Pop();
        }
    }

    private void DrawSlabOverlay(DrawingContext dc, double slabTop, double slabWidth, Palette p)
    {
        double r = SlabRadius;
        // Offsetting by half a pixel centers the 1-pixel stroke on pixel boundaries; the inner rim
        // is inset one more pixel with its radius reduced by one so both curves stay parallel.
        var outerRect = new Rect(0.5, slabTop + 0.5, Math.Max(1, slabWidth - 1), SlabHeight - 1);
        dc.DrawRoundedRectangle(null, p.OuterStroke, outerRect, r, r);

        var innerRect = new Rect(1.5, slabTop + 1.5, Math.Max(1, slabWidth - 3), SlabHeight - 3);
        // Radius is clamped at zero so a corner radius under 1 cannot produce a negative value.
        dc.DrawRoundedRectangle(null, p.InnerStroke, innerRect, Math.Max(0, r - 1), Math.Max(0, r - 1));
    }

    /// <summary>A soft drop shadow under a magnified icon, for depth: a flat, low-opacity ellipse
    /// at the icon's bottom edge that reads as a contact shadow. The caller only draws it for
    /// noticeably magnified icons (scale &gt; ~1.02).</summary>
    private static void DrawIconShadow(DrawingContext dc, Rect iconRect, double scale)
    {
        // Stronger at higher magnification, capped — never a heavy halo.
        double strength = Math.Clamp((scale - 1.0) * 1.2, 0.0, 1.0);

        // The ellipse is 62% of the icon's width, centered, 6 tall and straddling the icon's
        // bottom edge by 3 either way.
        double w = iconRect.Width * 0.62;
        var shadowRect = new Rect(iconRect.X + (iconRect.Width - w) / 2.0,
            iconRect.Bottom - 3, w, 6);

        dc.PushOpacity(strength);
        dc.DrawEllipse(IconShadow, null, new Point(shadowRect.X + shadowRect.Width / 2.0,
            shadowRect.Y + shadowRect.Height / 2.0), shadowRect.Width / 2.0, shadowRect.Height / 2.0);
        dc.Pop();
    }

    private static void DrawPlaceholder(DrawingContext dc, Rect rect, Palette p)
    {
        // Icon still loading — a theme-matched rounded square with no border, corner radius
        // 0.22 × slot size.
        double radius = rect.Width * 0.22;
        dc.DrawRoundedRectangle(p.Placeholder, null, rect, radius, radius);
    }

    private static void DrawRunningDot(DrawingContext dc, double cx, double cy, Palette p)
    {
        dc.DrawEllipse(p.RunningDot, null, new Point(cx, cy), DotRadius, DotRadius);
    }

    private void DrawSeparator(DrawingContext dc, double cx, double slabTop, Palette p)
    {
        // The separator line leaves a 10-unit margin at the top and bottom of the slab; with a
        // slab shorter than 20 the length would go negative.
        double len = SlabHeight - 20;
        dc.DrawRectangle(p.Separator, null, new Rect(cx - 0.5, slabTop + 10, 1, len));
    }

    private void DrawLabel(DrawingContext dc, string text, double cx, double bottomY, Palette p, double alpha)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return;
        }

        const double pad = 9.0;

        // FormattedText construction (and its typeface/pixelsPerDip resolution) is comparatively
        // heavy and runs every frame while hovering — cache it per (label, dpi, theme) so the label
        // only re-measures when any of those actually changes.
        double ppd = VisualTreeHelper.GetDpi(this).PixelsPerDip;
        // The key includes the theme because the text brush is baked into the FormattedText;
        // without it a theme switch would keep the old text color.
        string key = $"{text}|{ppd}|{p.Dark}";
        if (_labelCache is null || _labelCacheKey != key)
        {
            var typeface = new Typeface(new FontFamily("Segoe UI Variable Text, Segoe UI"),
                FontStyles.Normal, FontWeights.Normal, FontStretches.Normal); // regular, like macOS dock labels
            _labelCache = new FormattedText(text, CultureInfo.CurrentCulture, FlowDirection.LeftToRight,
                typeface, 12.5, p.LabelText, ppd)
            {
                MaxLineCount = 1, Trimming = TextTrimming.CharacterEllipsis, MaxTextWidth = 260
            };
            _labelCacheKey = key;
        }
        FormattedText ft = _labelCache;

        // E.g. a text 80 wide gives a bubble 98 wide, with 9 padding on each side; the text is
        // drawn 4.5 down, half the added 9 of height.
        double labelWidth = ft.Width + pad * 2;
        double labelHeightActual = ft.Height + 9;

        var tooltipRect = new Rect(cx - labelWidth / 2, bottomY - labelHeightActual, labelWidth, labelHeightActual);
        // The whole bubble fades with the magnification ramp; alpha is clamped because PushOpacity
        // expects 0..1.
        dc.PushOpacity(Math.Clamp(alpha, 0, 1));
        dc.DrawRoundedRectangle(p.LabelBg, p.LabelStroke, tooltipRect, 6, 6);
        dc.DrawText(ft, new Point(tooltipRect.X + pad, tooltipRect.Y + 4.5));
        dc.Pop();
    }

    // ===============================================================================
    //  THEME
    // ===============================================================================

    /// <summary>Whether the dock draws in dark mode: the configured theme, or the system's when
    /// neither Dark nor Light is set.</summary>
    private bool IsDark() => Config.Theme switch
    {
        "Dark" => true,
        "Light" => false,
        _ => WindowEffects.IsSystemInDarkMode(),
    };
    private string? _labelCacheKey;
    private FormattedText? _labelCache;
}
