using System;
using System.Collections.Generic;
using System.Text;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using ValvoTo.Interop;

namespace ValvoTo.MissionControl;

// One fullscreen layer that shows every open window at once, laid out in a grid.
//
// The thumbnails come from DWM itself, registered per tile against this window. Live, GPU composited,
// and the layer stays click-through. There's no per-window screen capture and no extra prerequisite.
//
// Each tile's caption carries the window's real title and icon, sampled when the overlay opens. The
// titles stay put while the tiles move, and read as labels for the window rather than as part of
// its position.
//
// Tiles never overlap, and the set is capped at 40. Anything past that is left off the overlay rather
// than crushed into an unreadable grid.
internal sealed class MissionControlOverlay : OverlayWindow, IFrameSubscriber
{
    private const double OuterMargin = 48;     // space kept clear around the grid, screen DIPs
    private const double Gutter = 22;          // space between tiles, screen DIPs
    private const double CaptionHeight = 18;
    private const double CaptionGap = 6;
    private const int MaxTiles = 40;
    private const double AnimSeconds = 0.22;

    private readonly FrameClock _frames;
    private readonly ExposeCanvas _canvas = new ExposeCanvas();
    private readonly List<ExposeTile> _tiles = new List<ExposeTile>();
    private readonly StringBuilder _titleBuffer = new StringBuilder(256);
    private int _hover = -1;

    private double _animFrom;
    private double _animTo;
    private double _anim;
    private bool _closing;
    private bool _subscribed;
    private OverlayBackdrop _pendingBackdrop = OverlayBackdrop.Blur;
    private IReadOnlyList<TrackedWindow> _pendingWindows = Array.Empty<TrackedWindow>();

    public event Action<IntPtr>? WindowChosen;

    protected override double CornerRadiusDip => 0;

    public MissionControlOverlay(FrameClock frames) : base(activatable: false)
    {
        _frames = frames;
        Content = _canvas;
    }

    public void ShowFor(System.Windows.Forms.Screen screen, IReadOnlyList<TrackedWindow> windows,
                        bool dark, OverlayBackdrop backdrop)
    {
        // Release last session's thumbnails before the new one starts. The tiles are rebuilt in
        // OnBeforeShow, after the host rect is known.
        ReleaseThumbnails();

        if (windows.Count == 0)
        {
            Close();
            return;
        }

        _canvas.Dark = dark;
        _pendingBackdrop = backdrop;
        // This must be set before ShowOn, because tiles are built from _pendingWindows once the
        // target rect is known.
        _pendingWindows = windows;

        ShowOn(screen, fullScreen: true);

        // The animation state is reset on every show, including when the overlay is reopened while
        // a close was in progress.
        _animFrom = 0;
        _animTo = 1;
        _anim = 0;
        _closing = false;
        _hover = -1;

        // The frame subscription is added once and removed on close or dispose. The flag stops a
        // double registration.
        if (!_subscribed) { _subscribed = true; _frames.Add(this, 16); }
    }

    protected override void OnBeforeShow(Native.RECT target)
    {
        BuildTiles(target);

        ApplyBackdrop(_pendingBackdrop,
            _canvas.Dark ? Color.FromRgb(0x1A, 0x1A, 0x1C) : Color.FromRgb(0xD8, 0xD8, 0xDC),
            opacity: 0.62);

        _canvas.Tiles = _tiles;
        _canvas.SizeDip = new Size(target.Width / Scale, target.Height / Scale);
        _canvas.InvalidateVisual();
        _canvas.UpdateLayout();
    }

    private void BuildTiles(Native.RECT screenRect)
    {
        double s = Scale;
        double areaW = screenRect.Width / s;
        double areaH = screenRect.Height / s;

        int n = _pendingWindows.Count;
        int count = Math.Min(n, MaxTiles);
        if (count < n)
            ConfigService.Log($"Mission Control: showing {count} of {n} windows; {n - count} dropped at the {MaxTiles}-tile cap.");

        // Column count follows the screen's shape so cells come out near square. For 6 windows on
        // a 1920×1080 DIP area, sqrt(6 × 1.78) ≈ 3.27, which gives 4 columns and 2 rows. The
        // Max(1.0, areaH) keeps a zero-height rect from dividing by zero.
        int cols = Math.Max(1, (int)Math.Ceiling(Math.Sqrt(count * areaW / Math.Max(1.0, areaH))));
        int rows = Math.Max(1, (int)Math.Ceiling((double)count / cols));

        // Each cell holds a thumbnail slot with room underneath it for the caption, so nothing can
        // overlap: cells never overlap, and each thumbnail fits inside its own cell.
        double cellW = (areaW - OuterMargin * 2 - Gutter * (cols - 1)) / cols;
        double cellH = (areaH - OuterMargin * 2 - Gutter * (rows - 1)) / rows;
        // The slot is the cell minus the caption row, but never less than 24 DIPs, even on a very
        // crowded screen.
        double slotH = Math.Max(24, cellH - CaptionHeight - CaptionGap);
        double gridH = rows * cellH + Gutter * (rows - 1);
        // The grid is centred vertically inside the area.
        double gridTop = (areaH - gridH) / 2;

        for (int i = 0; i < count; i++)
        {
            TrackedWindow w = _pendingWindows[i];

            int col = i % cols;
            int row = i / cols;
            // Every row is full except possibly the last. With 6 tiles in 4 columns, row 1 holds 6
            // − 4 = 2.
            int rowCount = Math.Min(cols, count - row * cols);

            double rowW = rowCount * cellW + Gutter * (rowCount - 1);
            // Each row is centred across the area by its own width, so a short last row sits in
            // the middle rather than hugging the left.
            double rowLeft = (areaW - rowW) / 2 + col * (cellW + Gutter);   // last row is centred on its own
            double cellTop = gridTop + row * (cellH + Gutter);

            var tile = new ExposeTile
            {
                Hwnd = w.Hwnd,
                Title = TitleOf(w.Hwnd),
                Icon = IconFor(w),
            };

            Native.RECT rc;
            Native.GetWindowRect(w.Hwnd, out rc);
            // A window that reports zero height gets a 16:9 slot, so the division below has a
            // nonzero divisor.
            double aspect = rc.Height > 0 ? (double)rc.Width / rc.Height : 16.0 / 9.0;

            double slotW = cellW;
            double thumbW = slotW;
            double thumbH = slotW / aspect;
            // The thumbnail fills the slot width unless that makes it too tall. In that case
            // height is capped at the slot and width shrinks to keep the aspect ratio.
            if (thumbH > slotH) { thumbH = slotH; thumbW = slotH * aspect; }

            tile.Target = new Rect(rowLeft + (cellW - thumbW) / 2,
                                   cellTop + (slotH - thumbH) / 2,
                                   thumbW, thumbH);
            tile.Caption = new Rect(tile.Target.X, tile.Target.Bottom + CaptionGap, tile.Target.Width, CaptionHeight);
            // Source is the window's real position in overlay DIPs, relative to this screen. Width
            // and height are at least 1, so the animation never starts from an empty rect.
            tile.Source = new Rect((rc.Left - screenRect.Left) / s,
                                   (rc.Top - screenRect.Top) / s,
                                   Math.Max(1.0, rc.Width / s),
                                   Math.Max(1.0, rc.Height / s));
            // Tiles start where their windows actually are, then animate out to their grid cells.
            tile.Current = tile.Source;

            RegisterThumbnail(tile);
            _tiles.Add(tile);
        }
    }

    // The process image's icon: its own highest-resolution frame, so it holds up when it's drawn well
    // above the 16px glyph it sits beside. Null when there is no real window icon.
    private static BitmapSource? IconFor(TrackedWindow w)
    {
        // An icon is only looked up for an absolute process path. Empty or relative paths get
        // none.
        if (string.IsNullOrEmpty(w.ProcessPath) || !System.IO.Path.IsPathRooted(w.ProcessPath)) return null;
        var big = ShellIcons.Load(w.ProcessPath, 256);
        return big is null ? null : ShellIcons.Prepare(big, 48);
    }

    // A window's title, and nothing else.
    //
    // The caption stands for the window by what it is called, the way a tile stands for it by how it
    // looks, and the app it belongs to is already shown beside it by its icon. Explorer's own title makes
    // the point: a File Explorer window reads "Documents", never "Documents - File Explorer".
    //
    // A window that cannot give a title answers "Untitled window" rather than being credited with its
    // class, whose names are a taxonomy rather than a label ("Chrome_WidgetWin_1" is real output, for
    // Chrome itself).
    private string TitleOf(IntPtr hwnd)
    {
        _titleBuffer.Clear();
        // Titles longer than the buffer's 256-character capacity come back cut short.
        Native.GetWindowTextW(hwnd, _titleBuffer, _titleBuffer.Capacity);
        string title = _titleBuffer.ToString();

        if (!string.IsNullOrWhiteSpace(title))
            return title;

        return "Untitled window";
    }

    private void RegisterThumbnail(ExposeTile tile)
    {
        // A failed registration leaves Thumb as zero. PlaceThumbnails and ReleaseThumbnails both
        // skip such tiles.
        if (Native.DwmRegisterThumbnail(Handle, tile.Hwnd, out IntPtr thumb) != 0 || thumb == IntPtr.Zero)
            return;   // no thumbnail for this one, the tile falls back to its frame and caption

        tile.Thumb = thumb;
    }

    private void PlaceThumbnails()
    {
        foreach (ExposeTile tile in _tiles)
        {
            if (tile.Thumb == IntPtr.Zero) continue;

            var props = new Native.DWM_THUMBNAIL_PROPERTIES
            {
                dwFlags = Native.DWM_TNP_RECTDESTINATION | Native.DWM_TNP_VISIBLE |
                          Native.DWM_TNP_OPACITY,
                rcDestination = new Native.RECT(
                    (int)Math.Round(tile.Current.X * Scale),
                    (int)Math.Round(tile.Current.Y * Scale),
                    (int)Math.Round(tile.Current.Right * Scale),
                    (int)Math.Round(tile.Current.Bottom * Scale)),
                opacity = 255,
                fVisible = true,
                fSourceClientAreaOnly = false,
            };

            Native.DwmUpdateThumbnailProperties(tile.Thumb, ref props);
        }
    }

    private void ReleaseThumbnails()
    {
        foreach (ExposeTile tile in _tiles)
            if (tile.Thumb != IntPtr.Zero) Native.DwmUnregisterThumbnail(tile.Thumb);

        _tiles.Clear();
        _canvas.Tiles = _tiles;
    }

    // --- animation -------------------------------------------------------------------------

    public int Tick(double now, double dt)
    {
        if (!IsOpen) return 100;

        // The high bit of the key state means Escape is down right now. The _closing check stops a
        // held key from restarting the close on every tick.
        if ((Native.GetAsyncKeyState(Native.VK_ESCAPE) & 0x8000) != 0 && !_closing)
        {
            BeginClose();
            return 16;
        }

        if (Math.Abs(_anim - _animTo) > 0.0001)
        {
            // Progress per tick scales with elapsed time, so the full move takes AnimSeconds
            // whatever the tick rate. At dt = 0.016 that is about 0.073 per tick, roughly 14
            // ticks.
            double step = dt / AnimSeconds;
            // Progress moves toward _animTo and is clamped there, for both opening (0→1) and
            // closing (→0).
            _anim = _animTo > _animFrom
                ? Math.Min(_animTo, _anim + step)
                : Math.Max(_animTo, _anim - step);

            double t = EaseInOutCubic(_anim);
            foreach (ExposeTile tile in _tiles) tile.Current = Lerp(tile.Source, tile.Target, t);

            PlaceThumbnails();
            _canvas.InvalidateVisual();
            return 16;
        }

        // Closing finishes only after the reverse animation has brought the tiles back to their
        // windows.
        if (_closing) { FinishClose(); return 100; }

        return 32;
    }

    /// <summary>
    /// Width and height are kept at least 1 at every point along the path.
    /// </summary>
    private static Rect Lerp(Rect a, Rect b, double t)
        => new Rect(a.X + (b.X - a.X) * t, a.Y + (b.Y - a.Y) * t,
                    Math.Max(1, a.Width + (b.Width - a.Width) * t),
                    Math.Max(1, a.Height + (b.Height - a.Height) * t));

    /// <summary>
    /// The easing is symmetric around the midpoint. t = 0.25 gives 0.0625 and t = 0.75 gives
    /// 0.9375.
    /// </summary>
    private static double EaseInOutCubic(double t)
        => t < 0.5 ? 4 * t * t * t : 1 - Math.Pow(-2 * t + 2, 3) / 2;

    // --- hit testing -----------------------------------------------------------------------

    protected override void OnCursorMoved(Native.POINT p)
    {
        int hit = HitTest(p);
        if (hit == _hover) return;
        _hover = hit;
        _canvas.HoverIndex = hit;
        _canvas.InvalidateVisual();
    }

    protected override void OnClicked(Native.POINT p)
    {
        // Clicks are ignored once closing has started, so no second window can be chosen.
        if (_closing) return;

        int hit = HitTest(p);
        // The chosen window is reported before the close begins. A click on no tile just closes.
        if (hit >= 0) WindowChosen?.Invoke(_tiles[hit].Hwnd);

        // A click on the backdrop also dismisses, same as Mission Control.
        BeginClose();
    }

    private int HitTest(Native.POINT p)
    {
        // Guards the division below when Scale is zero.
        if (Scale <= 0) return -1;

        double dx = (p.X - ScreenRect.Left) / Scale;
        double dy = (p.Y - ScreenRect.Top) / Scale;

        for (int i = 0; i < _tiles.Count; i++)
        {
            ExposeTile t = _tiles[i];
            // The caption area counts as part of its tile. The first match in list order wins.
            if (t.Current.Contains(dx, dy) || t.Caption.Contains(dx, dy)) return i;
        }
        return -1;
    }

    // --- dismissal -------------------------------------------------------------------------

    public void BeginClose()
    {
        // Does nothing unless the overlay is open and not already closing, so repeated calls
        // cannot reset the animation.
        if (!IsOpen || _closing) return;
        _closing = true;
        _animFrom = _anim;
        _animTo = 0;
    }

    private void FinishClose()
    {
        _closing = false;
        Close();
    }

    protected override void OnClosing()
    {
        // Thumbnails are unregistered and the hover is cleared on every close, whatever path led
        // to it.
        ReleaseThumbnails();
        _hover = -1;
        _canvas.HoverIndex = -1;

        if (_subscribed) { _subscribed = false; _frames.Remove(this); }
    }

    public override void Dispose()
    {
        // Dispose undoes the same things as closing, for an overlay that is disposed while still
        // open.
        if (_subscribed) { _subscribed = false; _frames.Remove(this); }
        ReleaseThumbnails();
        base.Dispose();
    }
}

// Everything the overlay paints itself: the hover ring and the captions. The thumbnails are DWM's.
internal sealed class ExposeCanvas : System.Windows.FrameworkElement
{
    private static readonly Typeface Face = new Typeface(new FontFamily("Segoe UI Variable Text, Segoe UI"),
        FontStyles.Normal, FontWeights.Normal, FontStretches.Normal);

    // Brushes and pens created per frame are real, measurable work, and almost every one of them
    // repeats a colour from the ones before it. They're created once per colour instead: the caption
    // ink, the slot frames, the hover ring.
    private static readonly Dictionary<uint, Brush> BrushCache = new Dictionary<uint, Brush>();
    private static readonly Dictionary<long, Pen> PenCache = new Dictionary<long, Pen>();

    public bool Dark;
    public Size SizeDip;
    public IReadOnlyList<ExposeTile> Tiles = Array.Empty<ExposeTile>();
    public int HoverIndex = -1;

    public ExposeCanvas()
    {
        // The canvas takes no mouse input. Hover and clicks come through HitTest on the overlay.
        IsHitTestVisible = false;
        SnapsToDevicePixels = false;
    }

    private Brush Ink      => Frozen(Dark ? Color.FromArgb(0xF2, 0xFF, 0xFF, 0xFF) : Color.FromArgb(0xEE, 0x10, 0x10, 0x10));
    private Brush DimInk   => Frozen(Dark ? Color.FromArgb(0xAA, 0xFF, 0xFF, 0xFF) : Color.FromArgb(0xA0, 0x00, 0x00, 0x00));
    private Brush Hollow   => Frozen(Dark ? Color.FromArgb(0x22, 0xFF, 0xFF, 0xFF) : Color.FromArgb(0x1A, 0x00, 0x00, 0x00));

    protected override void OnRender(DrawingContext dc)
    {
        // Nothing is drawn while there are no tiles, which is the case between sessions.
        if (Tiles.Count == 0) return;

        double ppd = VisualTreeHelper.GetDpi(this).PixelsPerDip;
        Color accent = WindowEffects.GetAccentColor();

        for (int i = 0; i < Tiles.Count; i++)
        {
            ExposeTile tile = Tiles[i];
            bool hot = i == HoverIndex;

            // A faint frame where the window is, so the slot exists even over a dark desktop, before
            // the DWM thumbnail has given it anything to show.
            dc.DrawRoundedRectangle(Hollow, null, tile.Current, 6, 6);

            if (hot)
            {
                Rect ring = tile.Current;
                ring.Inflate(3, 3);
                dc.DrawRoundedRectangle(null, Pen(Color.FromArgb(0xDC, accent.R, accent.G, accent.B), 2.5), ring, 8, 8);
            }

            // A caption with no width gets no text or icon.
            if (tile.Caption.Width <= 0) continue;

            // A caption only once the layout has settled. While tiles are mid-flight the title row is
            // hidden rather than chasing every tile every frame.
            double progress = Math.Abs(tile.Current.Width - tile.Source.Width);
            double total = Math.Abs(tile.Target.Width - tile.Source.Width);
            if (total > 1 && progress / total < 0.55) continue;

            // The title, and the window's icon beside it. The icon means "this is this app's window",
            // and it also makes the choice a person has to make ("which Edge window is this one")
            // answerable without reading every word of every title.
            double iconBox = Math.Min(16, tile.Caption.Height);
            double room = tile.Caption.Width;
            // When there is an icon, the space it takes plus a 5 DIP gap is subtracted from the
            // room left for the title.
            if (tile.Icon is not null) room -= iconBox + 5;

            // The text is built once per tile, using the room available the first time it is
            // drawn. After that, hover only swaps its brush.
            tile.Text ??= new FormattedText(tile.Title, System.Globalization.CultureInfo.CurrentCulture,
                FlowDirection.LeftToRight, Face, 12, Ink, ppd)
            {
                MaxLineCount = 1,
                Trimming = TextTrimming.CharacterEllipsis,
                MaxTextWidth = Math.Max(8, room),
            };
            tile.Text.SetForegroundBrush(hot ? Ink : DimInk);

            double width = tile.Text.Width + (tile.Icon is null ? 0 : iconBox + 5);
            double x = tile.Caption.X + (tile.Caption.Width - width) / 2;
            double y = tile.Caption.Y + (tile.Caption.Height - tile.Text.Height) / 2;

            if (tile.Icon is not null)
            {
                dc.DrawImage(tile.Icon, new Rect(x, tile.Caption.Y + (tile.Caption.Height - iconBox) / 2, iconBox, iconBox));
                x += iconBox + 5;
            }

            dc.DrawText(tile.Text, new Point(x, y));
        }
    }

    private static Brush Frozen(Color c)
    {
        // Packs the colour as ARGB in one uint, so the same colour always hits the same cached
        // brush.
        uint key = (uint)c.A << 24 | (uint)c.R << 16 | (uint)c.G << 8 | c.B;
        if (BrushCache.TryGetValue(key, out Brush? b)) return b;
        var brush = new SolidColorBrush(c);
        brush.Freeze();
        BrushCache[key] = brush;
        return brush;
    }

    private static Pen Pen(Color c, double thickness = 1)
    {
        // The colour is shifted up 8 bits and thickness × 8 fills the low byte. A 2.5 DIP ring
        // gives 20. Keys stay distinct only while thickness × 8 is below 256.
        long key = ((long)((uint)(c.A << 24 | c.R << 16 | c.G << 8 | c.B)) << 8) | (long)(thickness * 8);
        if (PenCache.TryGetValue(key, out Pen? p)) return p;
        var pen = new Pen(Frozen(c), thickness);
        pen.Freeze();
        PenCache[key] = pen;
        return pen;
    }
}
