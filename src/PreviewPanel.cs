using System.Windows;
using System.Windows.Media;
using ValvoTo.Interop;

namespace ValvoTo;

/// <summary>
/// One window in the preview panel: where its card and its thumbnail sit (panel DIPs), its caption,
/// and the DWM thumbnail that shows it live.
/// </summary>
internal sealed class PreviewTile
{
    public IntPtr Hwnd;
    public IntPtr Thumb;                  // DwmRegisterThumbnail handle; zero when DWM refused
    public string Title = "";
    public bool IsForeground;
    /// <summary>The whole card: the caption row on top, the thumbnail slot under it.</summary>
    public Rect Box;
    public Rect Preview;
    /// <summary>Built by the canvas on first draw and kept, so hovering doesn't reshape it.</summary>
    public FormattedText? Text;
}

/// <summary>
/// The panel that rises above a running app's Dock icon with a live thumbnail of each of its windows,
/// in one row that fits the screen. Never activates; a click on a card brings that window forward.
/// </summary>
internal sealed class PreviewPanel : OverlayWindow
{
    private const double Pad = 12, Gutter = 12;
    private const double CaptionHeight = 18, CaptionGap = 4;
    private const double ThumbHeight = 112, MinThumbWidth = 84, MaxThumbWidth = 200;
    private const double NoteRow = 18;
    private const double AnchorGap = 10, EdgeMargin = 8;

    private readonly WindowTracker _tracker;
    private readonly PreviewCanvas _canvas = new();
    private readonly List<PreviewTile> _tiles = [];
    private IReadOnlyList<TrackedWindow> _windows = [];
    private double _anchorX, _anchorTop;

    public PreviewPanel(WindowTracker tracker) : base(activatable: false)
    {
        _tracker = tracker;
        Content = _canvas;
    }

    /// <summary>Opens (or re-opens) the panel for these windows, centred on <paramref name="anchorX"/>
    /// and standing above <paramref name="anchorTop"/> (screen pixels: the icon's centre and top).</summary>
    public void ShowFor(Screen screen, IReadOnlyList<TrackedWindow> windows, double anchorX, double anchorTop, bool dark)
    {
        // A panel switching to another icon drops the previous app's thumbnails first.
        ReleaseThumbnails();
        _windows = windows;
        _anchorX = anchorX;
        _anchorTop = anchorTop;
        _canvas.Dark = dark;
        ShowOn(screen, fullScreen: false);
    }

    protected override Native.RECT ComputeRect(Native.RECT screenRect, bool fullScreen)
    {
        var s = Scale;
        var room = screenRect.Width / s - EdgeMargin * 2;
        var foreground = Native.GetForegroundWindow();
        var x = Pad;
        var slotTop = Pad + CaptionHeight + CaptionGap;
        foreach (var w in _windows)
        {
            // The restored rect gives a minimized window its real shape; its live rect is a sliver.
            var aspect = _tracker.TryGetRestoredRect(w.Hwnd, out var r) && r.Width > 0 && r.Height > 0
                ? (double)r.Width / r.Height : 16.0 / 10.0;
            var width = Math.Clamp(ThumbHeight * aspect, MinThumbWidth, MaxThumbWidth);
            // The first card always fits; the rest only while the row stays on the screen.
            if (_tiles.Count > 0 && x + width + Pad > room) break;
            var thumbW = Math.Min(width, ThumbHeight * aspect);
            var thumbH = thumbW / aspect;
            _tiles.Add(new PreviewTile
            {
                Hwnd = w.Hwnd,
                Title = string.IsNullOrWhiteSpace(w.Title) ? "Untitled window" : w.Title,
                IsForeground = w.Hwnd == foreground,
                Box = new Rect(x, Pad, width, CaptionHeight + CaptionGap + ThumbHeight),
                Preview = new Rect(x + (width - thumbW) / 2, slotTop + (ThumbHeight - thumbH) / 2, thumbW, thumbH),
            });
            x += width + Gutter;
        }

        _canvas.Tiles = _tiles;
        _canvas.Overflow = _windows.Count - _tiles.Count;
        _canvas.HoverIndex = -1;
        _canvas.PanelSize = new Size(x - Gutter + Pad,
            slotTop + ThumbHeight + Pad + (_canvas.Overflow > 0 ? NoteRow : 0));

        var pw = (int)Math.Ceiling(_canvas.PanelSize.Width * s);
        var ph = (int)Math.Ceiling(_canvas.PanelSize.Height * s);
        var left = Math.Clamp((int)Math.Round(_anchorX - pw / 2.0), screenRect.Left, Math.Max(screenRect.Left, screenRect.Right - pw));
        var top = Math.Max(screenRect.Top, (int)Math.Round(_anchorTop - AnchorGap * s) - ph);
        return new Native.RECT(left, top, left + pw, top + ph);
    }

    protected override void OnBeforeShow(Native.RECT target)
    {
        foreach (var tile in _tiles)
        {
            // A window DWM won't thumbnail keeps its empty card and caption.
            if (Native.DwmRegisterThumbnail(Handle, tile.Hwnd, out var thumb) != 0 || thumb == IntPtr.Zero) continue;
            tile.Thumb = thumb;
            var p = tile.Preview;
            var props = new Native.DWM_THUMBNAIL_PROPERTIES
            {
                dwFlags = Native.DWM_TNP_RECTDESTINATION | Native.DWM_TNP_VISIBLE | Native.DWM_TNP_OPACITY |
                          Native.DWM_TNP_SOURCECLIENTAREAONLY,
                // The destination is in this window's client pixels, hence the DIP rect times Scale.
                rcDestination = new Native.RECT((int)Math.Round(p.X * Scale), (int)Math.Round(p.Y * Scale),
                    (int)Math.Round(p.Right * Scale), (int)Math.Round(p.Bottom * Scale)),
                opacity = 255,
                fVisible = true,
                fSourceClientAreaOnly = false,
            };
            Native.DwmUpdateThumbnailProperties(thumb, ref props);
        }

        // The tints match the Dock's own backdrop, so the panel reads as part of it.
        ApplyBackdrop(OverlayBackdrop.Acrylic,
            _canvas.Dark ? Color.FromRgb(40, 40, 44) : Color.FromRgb(242, 242, 244), 0.7);
        _canvas.InvalidateVisual();
    }

    protected override void OnCursorMoved(Native.POINT screenPoint)
    {
        var hit = HitTest(screenPoint);
        if (hit == _canvas.HoverIndex) return;
        _canvas.HoverIndex = hit;
        _canvas.InvalidateVisual();
    }

    protected override void OnClicked(Native.POINT screenPoint)
    {
        var hit = HitTest(screenPoint);
        if (hit < 0) return;
        var hwnd = _tiles[hit].Hwnd;
        // Closed first so the topmost panel is gone when the window comes forward.
        Close();
        WindowTracker.Activate(hwnd);
    }

    private int HitTest(Native.POINT p)
    {
        var x = (p.X - ScreenRect.Left) / Scale;
        var y = (p.Y - ScreenRect.Top) / Scale;
        return _tiles.FindIndex(t => t.Box.Contains(x, y));
    }

    protected override void OnClosing()
    {
        ReleaseThumbnails();
        _canvas.HoverIndex = -1;
    }

    private void ReleaseThumbnails()
    {
        foreach (var tile in _tiles)
            if (tile.Thumb != IntPtr.Zero) Native.DwmUnregisterThumbnail(tile.Thumb);
        _tiles.Clear();
    }
}
