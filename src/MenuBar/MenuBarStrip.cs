/*
 * Lays out and paints a one-row menu bar inside a single WPF element. EnsureLayout turns the
 * configuration, app name, clock text and status snapshot into a list of BarItem slots. Left items
 * are placed forward from the left edge and right items backward from the right edge, and the list
 * is rebuilt only when the width or a key built from those inputs changes. OnRender runs that
 * layout, picks a palette for the current theme, and draws each slot, using OpenIndex and
 * HoverIndex to choose highlight or hover. HitTest maps an x position to an index in the same
 * list, and measured text is cached and shared by layout and drawing.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Media;
using ValvoTo.Interop;

namespace ValvoTo.MenuBar;

/// <summary>
/// The menu bar strip: a logo, the app name and its menus on the left; the clock and
/// the status items (battery, wifi, volume, Control Center, Spotlight) on the right.
/// Everything is drawn in <see cref="OnRender"/>.
/// </summary>
internal sealed class MenuBarStrip : FrameworkElement
{
    /// <summary>
    /// A brush with alpha 1 is practically invisible but still fills the bar, so empty stretches
    /// between items take mouse hits.
    /// </summary>
    private static readonly Brush HitMask = Frozen(Color.FromArgb(1, 0, 0, 0));
    private static readonly FontFamily Family = new("SF Pro Text, Segoe UI Variable Text, Segoe UI");

    private const double EdgePadLeft = 8, EdgePadRight = 10;
    private const double TitlePadX = 9;
    private const double StatusPadX = 6, StatusGap = 3;
    private const double FontSize = 12.5;

    /// <summary>
    /// Brushes for one theme; Dark records which theme they were built for, so GetPalette can reuse
    /// them until the theme flips.
    /// </summary>
    private sealed class Palette
    {
        public bool Dark;
        public Brush Text = null!, Dim = null!;
        public Brush Highlight = null!, HighlightText = null!;
        public Brush HoverWash = null!, Hairline = null!;
    }
    private Palette? _palette;

    public DockConfig Config = new();
    public StatusSnapshot Status;
    public string AppName = "";
    public string ClockText = "";

    /// <summary>
    /// Both are indices into Items, with -1 meaning none; EnsureLayout rebuilds the list, so they
    /// only make sense against the current layout.
    /// </summary>
    public int OpenIndex = -1;
    public int HoverIndex = -1;

    public IReadOnlyList<BarItem> Items => _items;
    private readonly List<BarItem> _items = [];

    /// <summary>
    /// Floors the configured height at 18 DIPs, so a 12 setting still yields an 18-high bar.
    /// </summary>
    private double BarHeight => Math.Max(18, Config.MenuBar.Height);

    /// <summary>
    /// Starts at -1 so the first EnsureLayout call never matches and always builds the list.
    /// </summary>
    private double _laidOutWidth = -1;
    private string _layoutKey = "";

    private readonly Dictionary<string, FormattedText> _textCache = [];

    public MenuBarStrip()
    {
        SnapsToDevicePixels = false;
        RenderOptions.SetEdgeMode(this, EdgeMode.Unspecified);
        TextOptions.SetTextRenderingMode(this, TextRenderingMode.ClearType);
        TextOptions.SetTextFormattingMode(this, TextFormattingMode.Ideal);
    }

    /// <summary>
    /// Rebuilds only when no palette is cached or the cached one is for the other theme; the accent
    /// color is read from the system at build time, so later accent changes need InvalidatePalette.
    /// </summary>
    private Palette GetPalette(bool dark)
    {
        if (_palette is Palette p && p.Dark == dark)
            return p;

        Color accent = WindowEffects.GetAccentColor();
        _palette = new Palette
        {
            Dark = dark,
            Text = Frozen(dark ? Color.FromArgb(240, 255, 255, 255) : Color.FromArgb(232, 0, 0, 0)),
            Dim = Frozen(dark ? Color.FromArgb(80, 255, 255, 255) : Color.FromArgb(70, 0, 0, 0)),
            Highlight = Frozen(accent),
            HighlightText = Frozen(Colors.White),
            HoverWash = Frozen(dark ? Color.FromArgb(38, 255, 255, 255) : Color.FromArgb(28, 0, 0, 0)),
            Hairline = Frozen(dark ? Color.FromArgb(46, 0, 0, 0) : Color.FromArgb(28, 0, 0, 0)),
        };
        return _palette;
    }

    public void InvalidatePalette()
    {
        // Clearing the layout key makes the next EnsureLayout rebuild even at an unchanged width.
        _palette = null;         // accent or theme changed
        _textCache.Clear();
        _layoutKey = "";
    }

    private static Brush Frozen(Color c) { var b = new SolidColorBrush(c); b.Freeze(); return b; }

    /// <summary>Text measurement, cached.</summary>
    private FormattedText Measure(string text, bool bold)
    {
        // Weight is part of the key, so "b|File" and "n|File" are measured separately.
        string key = (bold ? "b|" : "n|") + text;
        if (_textCache.TryGetValue(key, out var hit)) return hit;

        var tf = new Typeface(Family, FontStyles.Normal,
            bold ? FontWeights.SemiBold : FontWeights.Normal, FontStretches.Normal);
        // The white brush is a placeholder: DrawText sets the real foreground on the cached object
        // before each draw.
        var ft = new FormattedText(text, CultureInfo.CurrentCulture, FlowDirection.LeftToRight,
            tf, FontSize, Brushes.White, VisualTreeHelper.GetDpi(this).PixelsPerDip)
        { MaxLineCount = 1, Trimming = TextTrimming.CharacterEllipsis };

        // Once more than 128 entries pile up, the whole cache is dropped rather than evicting
        // single entries.
        if (_textCache.Count > 128) _textCache.Clear();
        _textCache[key] = ft;
        return ft;
    }

    public void EnsureLayout(double widthDip)
    {
        var m = Config.MenuBar;
        // The key holds every input that changes which items exist or how wide they are;
        // BatteryPercent is included because the width of the percent text varies with it.
        string layoutKey = string.Join("|", AppName, ClockText,
            m.ShowAppMenus, m.ShowBattery, m.ShowBatteryPercent, m.ShowWifi, m.ShowVolume, m.ShowControlCenter, m.ShowSpotlight,
            m.Height, Status.HasBattery, Status.BatteryPercent, Status.WifiPresent);
        // Widths within half a DIP count as unchanged, so tiny layout jitter does not rebuild the
        // list.
        if (Math.Abs(widthDip - _laidOutWidth) < 0.5 && layoutKey == _layoutKey)
            return;

        _laidOutWidth = widthDip;
        _layoutKey = layoutKey;
        _items.Clear();

        double barH = BarHeight;

        // ---- left, in reading order ----------------------------------------
        double x = EdgePadLeft;
        // The logo slot is scaled from the bar height: at 22 it is 25.96 wide.
        Add(BarItemKind.Apple, "", "apple", ref x, barH * 1.18);

        if (m.ShowAppMenus && !string.IsNullOrEmpty(AppName))
        {
            AddTitle(BarItemKind.AppName, AppName, "app", ref x, bold: true);
            // Menu titles follow in the fixed AppMenuTitles order, each starting where the
            // previous one ended.
            foreach (var (menuId, title) in AppMenuTitles)
                AddTitle(BarItemKind.Menu, title, menuId, ref x, bold: false);
        }

        // ---- right ----------------------------------------------------------
        // Built right to left, starting with the clock at the far right.
        double r = widthDip - EdgePadRight;

        // The clock is placed first, so it sits at the far right, and each later AddRight lands to
        // its left; the battery, added last, ends up leftmost.
        if (!string.IsNullOrEmpty(ClockText)) AddRightText(BarItemKind.Clock, ClockText, ref r);

        if (m.ShowSpotlight) AddRight(BarItemKind.Spotlight, barH * 0.86, ref r);
        if (m.ShowControlCenter) AddRight(BarItemKind.ControlCenter, barH * 0.92, ref r);
        if (m.ShowVolume) AddRight(BarItemKind.Volume, barH * 0.92, ref r);
        if (m.ShowWifi && Status.WifiPresent) AddRight(BarItemKind.Wifi, barH * 0.92, ref r);

        if (m.ShowBattery && Status.HasBattery)
        {
            double bodyW = barH * 1.28;
            // The percent text width plus a 4-DIP gap is reserved here; DrawItem advances by the
            // same amount, so the two must change together.
            double pctW = m.ShowBatteryPercent ? Measure($"{Status.BatteryPercent}%", false).Width + 4 : 0;
            AddRight(BarItemKind.Battery, bodyW + pctW, ref r);
        }
    }

    private void Add(BarItemKind kind, string text, string menuId, ref double x, double width)
    {
        _items.Add(new BarItem { Kind = kind, Text = text, MenuId = menuId, Left = x, Width = width });
        x += width;
    }

    private void AddTitle(BarItemKind kind, string text, string menuId, ref double x, bool bold)
    {
        double w = Measure(text, bold).Width + TitlePadX * 2;
        _items.Add(new BarItem { Kind = kind, Text = text, MenuId = menuId, Left = x, Width = w, Bold = bold });
        x += w;
    }

    private void AddRight(BarItemKind kind, double glyphWidth, ref double r)
    {
        // Example: r = 990 and glyph 20 give w = 32, Left = 958, then r moves to 955 after the
        // 3-DIP gap.
        double w = glyphWidth + StatusPadX * 2;
        r -= w;
        _items.Add(new BarItem { Kind = kind, Left = r, Width = w });
        r -= StatusGap;
    }

    private void AddRightText(BarItemKind kind, string text, ref double r)
    {
        double textW = Measure(text, false).Width;
        double w = textW + StatusPadX * 2;
        r -= w;
        _items.Add(new BarItem { Kind = kind, Text = text, Left = r, Width = w });
        r -= StatusGap;
    }

    /// <summary>Which item, if any, this x falls on.</summary>
    public int HitTest(double x)
    {
        // Right edges are exclusive, so an x on the boundary between two adjacent slots hits the
        // later one; if several slots contain x, the first in list order wins.
        for (int i = 0; i < _items.Count; i++)
            if (x >= _items[i].Left && x < _items[i].Right) return i;
        return -1;
    }

    protected override void OnRender(DrawingContext dc)
    {
        double w = ActualWidth;
        double h = BarHeight;
        // With no width yet, nothing is laid out or drawn.
        if (w <= 0) return;

        EnsureLayout(w);
        Palette p = GetPalette(IsDark());

        // Full-size hit-test area.
        dc.DrawRectangle(HitMask, null, new Rect(0, 0, w, h));
        // A 1-DIP line along the bottom edge separates the bar from what lies below.
        dc.DrawRectangle(p.Hairline, null, new Rect(0, h - 1, w, 1));

        for (int i = 0; i < _items.Count; i++)
        {
            var item = _items[i];
            bool open = i == OpenIndex;
            // Hover is ignored on the open item, so it keeps its accent highlight.
            bool hover = i == HoverIndex && !open;

            if (open)
            {
                // The pill is inset 1.5 DIPs top and bottom with a 5-DIP corner radius.
                dc.DrawRoundedRectangle(p.Highlight, null,
                    new Rect(item.Left, 1.5, item.Width, h - 3), 5, 5);
            }
            else if (hover && IsStatusItem(item.Kind))
            {
                // A faint wash says "this is a control" without making the bar a toolbar.
                dc.DrawRoundedRectangle(p.HoverWash, null,
                    new Rect(item.Left, 1.5, item.Width, h - 3), 5, 5);
            }

            // Text on the accent highlight switches to white; everything else uses the theme text
            // brush.
            Brush ink = open ? p.HighlightText : p.Text;
            DrawItem(dc, item, ink, p, h);
        }
    }

    private static bool IsStatusItem(BarItemKind kind) => kind is
        BarItemKind.Battery or BarItemKind.Wifi or BarItemKind.Volume or
        BarItemKind.ControlCenter or BarItemKind.Spotlight or BarItemKind.Clock;

    private void DrawItem(DrawingContext dc, BarItem item, Brush ink, Palette p, double h)
    {
        switch (item.Kind)
        {
            case BarItemKind.Apple:
                MacGlyphs.DrawApple(dc, new Rect(item.Left, 0, item.Width, h), ink);
                break;

            case BarItemKind.AppName:
            case BarItemKind.Menu:
                DrawText(dc, item.Text, item.Bold, item.Left + TitlePadX, h, ink);
                break;

            case BarItemKind.Clock:
                DrawText(dc, item.Text, false, item.Left + StatusPadX, h, ink);
                break;

            case BarItemKind.Battery:
            {
                double x = item.Left + StatusPadX;
                if (Config.MenuBar.ShowBatteryPercent)
                {
                    string pct = $"{Status.BatteryPercent}%";
                    DrawText(dc, pct, false, x, h, ink);
                    x += Measure(pct, false).Width + 4;   // the % sits to the LEFT of the body
                }
                // The body width, h * 1.28, matches bodyW from EnsureLayout. The fill fraction is
                // the percent over 100, so 45 gives 0.45.
                MacGlyphs.DrawBattery(dc,
                    new Rect(x, 0, h * 1.28, h),
                    fraction: Status.BatteryPercent / 100.0, charging: Status.Charging, low: Status.BatteryLow,
                    stroke: ink, fill: ink);
                break;
            }

            case BarItemKind.Wifi:
                // The glyph gets the slot minus its padding on both sides; the Dim brush is passed
                // for the parts that are off.
                MacGlyphs.DrawWifi(dc,
                    new Rect(item.Left + StatusPadX, 0, item.Width - StatusPadX * 2, h),
                    quality: Status.WifiQuality, connected: Status.WifiConnected, on: ink, off: p.Dim);
                break;

            case BarItemKind.Volume:
                MacGlyphs.DrawSpeaker(dc,
                    new Rect(item.Left + StatusPadX, 0, item.Width - StatusPadX * 2, h),
                    level: Status.Volume, muted: Status.Muted, brush: ink);
                break;

            case BarItemKind.ControlCenter:
                MacGlyphs.DrawControlCenter(dc, new Rect(item.Left + StatusPadX, 0, item.Width - StatusPadX * 2, h), ink);
                break;

            case BarItemKind.Spotlight:
                MacGlyphs.DrawSpotlight(dc, new Rect(item.Left + StatusPadX, 0, item.Width - StatusPadX * 2, h), ink);
                break;
        }
    }

    /// <summary>
    /// The cached FormattedText is shared, so its foreground is reset on every draw. The text is
    /// centered vertically: a bar of 22 and text 16 high gives y = 3.
    /// </summary>
    private void DrawText(DrawingContext dc, string text, bool bold, double x, double h, Brush ink)
    {
        var ft = Measure(text, bold);
        ft.SetForegroundBrush(ink);
        dc.DrawText(ft, new Point(x, (h - ft.Height) / 2));
    }

    /// <summary>
    /// "Dark" and "Light" force a theme; any other value follows the system setting.
    /// </summary>
    private bool IsDark() => Config.Theme switch
    {
        "Dark" => true,
        "Light" => false,
        _ => WindowEffects.IsSystemInDarkMode()
    };

    /// <summary>Menu ids and titles shown after the app name.</summary>
    private static readonly (string MenuId, string Title)[] AppMenuTitles =
    [
        ("file", "File"), ("edit", "Edit"), ("view", "View"),
        ("window", "Window"), ("help", "Help"),
    ];
}
