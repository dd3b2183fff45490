using System.Globalization;
using System.Management;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using Microsoft.Win32;
using ValvoTo.Interop;
using Windows.Devices.Radios;

namespace ValvoTo.MenuBar;

/// <summary>
/// The Control Center: Wi-Fi, Bluetooth and Dark Mode tiles over the Display and Sound sliders.
/// Unlike the title menus it takes activation like a window, and it never closes itself:
/// MenuBarWindow closes it on a click outside it and the bar.
/// </summary>
internal sealed class ControlCenterPopup
{
    private const double PanelWidth = 300;
    private const string PersonalizeKey = @"Software\Microsoft\Windows\CurrentVersion\Themes\Personalize";
    private static readonly FontFamily Family = new("SF Pro Text, Segoe UI Variable Text, Segoe UI");

    private readonly MenuBarStrip _strip;
    private readonly Border _root;
    private readonly Tile _wifi, _bluetooth, _darkMode;
    private readonly MacSlider _brightness = new(), _sound = new();
    private readonly Border _displayRow, _soundRow;
    /// <summary>Created on the first Show and kept hidden between shows; null again once it is closed.</summary>
    private Window? _window;
    private bool _open;
    /// <summary>WMI is slow and the slider reports every mouse move, so only a new percent is sent.</summary>
    private int _sentBrightness = -1;

    public event Action? Closed;
    public bool IsOpen => _open;

    public ControlCenterPopup(MenuBarStrip strip)
    {
        _strip = strip;
        _wifi = new Tile("Wi-Fi", MacGlyphs.DrawWifiPlain, tile => ToggleRadio(tile, RadioKind.WiFi));
        _bluetooth = new Tile("Bluetooth", MacGlyphs.DrawBluetooth, tile => ToggleRadio(tile, RadioKind.Bluetooth));
        _darkMode = new Tile("Dark Mode", MacGlyphs.DrawAppearance, _ => ToggleDarkMode());
        var tiles = new UniformGrid { Columns = 3 };
        tiles.Children.Add(_wifi);
        tiles.Children.Add(_bluetooth);
        tiles.Children.Add(_darkMode);

        _brightness.Glyph = MacGlyphs.DrawSun;
        _brightness.ValueChanged = (level, _) => SetBrightness(level);
        _sound.Glyph = (dc, box, brush) => MacGlyphs.DrawSpeaker(dc, box, _sound.Value, false, brush);
        _sound.ValueChanged = (level, _) => SystemStatus.SetVolume(level);
        _displayRow = Module("Display", _brightness);
        _soundRow = Module("Sound", _sound);

        var stack = new StackPanel();
        stack.Children.Add(tiles);
        stack.Children.Add(_displayRow);
        stack.Children.Add(_soundRow);
        _root = new Border
        {
            CornerRadius = new CornerRadius(14),
            BorderThickness = new Thickness(1),
            Padding = new Thickness(9),
            Child = stack,
        };
        TextElement.SetFontFamily(_root, Family);
        TextElement.SetFontSize(_root, 12);

        // The bar is rebuilt on display changes; closing this window with it keeps a hidden
        // popup from outliving its bar.
        Window.GetWindow(strip)?.Closed += (_, _) => _window?.Close();
    }

    /// <summary>
    /// Right edge at rightDip and top at topDip in the strip's coordinates. This window has a DPI
    /// of its own, so the corner goes through screen pixels rather than the strip's DIPs.
    /// </summary>
    public void Show(double rightDip, double topDip, bool dark, StatusSnapshot status)
    {
        _window ??= CreateWindow();
        // The handle has to exist before the window's DPI can be read for placing it.
        new WindowInteropHelper(_window).EnsureHandle();

        _darkMode.On = WindowEffects.IsSystemInDarkMode();
        RefreshRadios((_wifi, RadioKind.WiFi), (_bluetooth, RadioKind.Bluetooth));
        var brightness = ReadBrightness();
        _displayRow.Visibility = brightness is null ? Visibility.Collapsed : Visibility.Visible;
        _brightness.Value = (brightness ?? 0) / 100.0;
        _sentBrightness = brightness ?? -1;
        // The bar reads the volume only while it shows its volume item; otherwise it is read here.
        _sound.Value = (_strip.Config.MenuBar.ShowVolume ? status : SystemStatus.Read(true, false)).Volume;
        ApplyTheme(dark);

        var corner = _strip.PointToScreen(new Point(rightDip, topDip));
        Place(_window, corner);
        _open = true;
        _window.Show();
        // Landing on a monitor with another DPI rescales the window, which moves its DIP grid, so
        // it is placed again with the DPI it has there.
        Place(_window, corner);
    }

    /// <summary>Hides the window for the next Show rather than destroying it.</summary>
    public void Close()
    {
        if (!_open) return;
        _open = false;
        _window!.Hide();
        Closed?.Invoke();
    }

    /// <summary>
    /// screenDip is screen pixels over the bar's scale. The popup hangs from the bar on the bar's
    /// monitor, so its Left and Top are in that same space.
    /// </summary>
    public bool ContainsScreenPoint(Point screenDip) =>
        _open && _window is { } w && new Rect(w.Left, w.Top, w.ActualWidth, w.ActualHeight).Contains(screenDip);

    private Window CreateWindow()
    {
        var window = new Window
        {
            WindowStyle = WindowStyle.None,
            ResizeMode = ResizeMode.NoResize,
            AllowsTransparency = true,
            Background = Brushes.Transparent,
            Topmost = true,
            ShowInTaskbar = false,
            Width = PanelWidth,
            SizeToContent = SizeToContent.Height,
            Content = _root,
        };
        // The tool-window style keeps it off the taskbar and Alt+Tab; unlike the bar it stays
        // activatable, so it takes clicks and focus as a window does.
        window.SourceInitialized += (_, _) =>
            WindowEffects.MakeToolWindow(new WindowInteropHelper(window).Handle, clickThrough: false, noActivate: false);
        window.Closed += (_, _) =>
        {
            // Closed otherwise than through Close (Alt+F4, its bar closing): the content is freed
            // for the next window, and Closed raised if it was showing.
            window.Content = null;
            _window = null;
            if (!_open) return;
            _open = false;
            Closed?.Invoke();
        };
        return window;
    }

    private static void Place(Window window, Point cornerPx)
    {
        var dpi = VisualTreeHelper.GetDpi(window);
        window.Left = cornerPx.X / dpi.DpiScaleX - PanelWidth;
        window.Top = cornerPx.Y / dpi.DpiScaleY;
    }

    private static Border Module(string title, MacSlider slider)
    {
        var panel = new StackPanel();
        panel.Children.Add(new TextBlock { Text = title, FontWeight = FontWeights.SemiBold, Margin = new Thickness(2, 0, 0, 7) });
        panel.Children.Add(slider);
        return new Border
        {
            CornerRadius = new CornerRadius(10),
            Padding = new Thickness(10, 8, 10, 10),
            Margin = new Thickness(3),
            Child = panel,
        };
    }

    private void ApplyTheme(bool dark)
    {
        // Panel, rim and text are MacMenuTheme's menu colours, so the popup reads as one of the
        // bar's menus.
        var palette = new Palette
        {
            Panel = Frozen(dark ? Color.FromRgb(42, 42, 46) : Color.FromRgb(247, 247, 249)),
            Rim = Frozen(dark ? Color.FromArgb(38, 255, 255, 255) : Color.FromArgb(28, 0, 0, 0)),
            Text = Frozen(dark ? Color.FromArgb(240, 255, 255, 255) : Color.FromArgb(235, 0, 0, 0)),
            Dim = Frozen(dark ? Color.FromArgb(140, 255, 255, 255) : Color.FromArgb(130, 0, 0, 0)),
            Module = Frozen(dark ? Color.FromArgb(20, 255, 255, 255) : Color.FromArgb(14, 0, 0, 0)),
            Off = Frozen(dark ? Color.FromArgb(46, 255, 255, 255) : Color.FromArgb(24, 0, 0, 0)),
            Accent = Frozen(WindowEffects.GetAccentColor()),
        };
        _root.Background = palette.Panel;
        _root.BorderBrush = palette.Rim;
        TextElement.SetForeground(_root, palette.Text);
        _displayRow.Background = _soundRow.Background = palette.Module;
        foreach (var tile in new[] { _wifi, _bluetooth, _darkMode })
        {
            tile.Palette = palette;
            tile.InvalidateVisual();
        }
        foreach (var slider in new[] { _brightness, _sound })
        {
            slider.Dark = dark;
            slider.InvalidateVisual();
        }
    }

    private static Brush Frozen(Color c) { var b = new SolidColorBrush(c); b.Freeze(); return b; }

    /// <summary>
    /// One after the other: RadioControl asks for radio access once per run, and a call made while
    /// that request is pending gets no radio. async void as an event handler is; its failures are
    /// logged here.
    /// </summary>
    private static async void RefreshRadios(params (Tile Tile, RadioKind Kind)[] radios)
    {
        foreach (var (tile, kind) in radios)
        {
            try
            {
                tile.On = await RadioControl.IsOnAsync(kind);
                tile.InvalidateVisual();
            }
            catch (Exception ex)
            {
                ConfigService.Log($"Radio {kind} reading failed: {ex.Message}");
            }
        }
    }

    private static async void ToggleRadio(Tile tile, RadioKind kind)
    {
        if (tile.On is not bool on) return;
        // SetAsync logs its own failures; reading back shows the state the radio really has.
        await RadioControl.SetAsync(kind, !on);
        RefreshRadios((tile, kind));
    }

    private void ToggleDarkMode()
    {
        bool dark = _darkMode.On != true;
        try
        {
            using var key = Registry.CurrentUser.CreateSubKey(PersonalizeKey);
            key.SetValue("AppsUseLightTheme", dark ? 0 : 1, RegistryValueKind.DWord);
            key.SetValue("SystemUsesLightTheme", dark ? 0 : 1, RegistryValueKind.DWord);
        }
        catch (Exception ex)
        {
            ConfigService.Log($"Dark Mode switch failed: {ex.Message}");
            return;
        }
        // Explorer and apps re-read the theme only when told the colour set changed. The bar's own
        // window gets this synchronously, so it has re-themed by the time this returns.
        Native.SendMessageTimeoutW(Native.HWND_BROADCAST, Native.WM_SETTINGCHANGE, 0, "ImmersiveColorSet",
            Native.SMTO_ABORTIFHUNG, 100, out _);
        _darkMode.On = dark;
        // The popup follows the bar, which follows the system only when its theme is Auto.
        ApplyTheme(_strip.Config.Theme switch { "Dark" => true, "Light" => false, _ => dark });
    }

    /// <summary>The active display's brightness in percent, or null where there is none to set.</summary>
    private static int? ReadBrightness()
    {
        try
        {
            using var searcher = new ManagementObjectSearcher(@"root\WMI",
                "SELECT CurrentBrightness FROM WmiMonitorBrightness WHERE Active = TRUE");
            using var monitors = searcher.Get();
            foreach (ManagementBaseObject monitor in monitors)
                using (monitor) return Convert.ToInt32(monitor["CurrentBrightness"]);
        }
        catch (ManagementException ex) when (ex.ErrorCode == ManagementStatus.NotSupported)
        {
            // Where no display has a brightness control (most desktops) WMI refuses the class
            // instead of listing no instances; that is the row left out, not a failure.
        }
        catch (Exception ex)
        {
            ConfigService.Log($"Brightness reading failed: {ex.Message}");
        }
        return null;
    }

    private void SetBrightness(double level)
    {
        int percent = (int)Math.Round(level * 100);
        if (percent == _sentBrightness) return;
        _sentBrightness = percent;
        try
        {
            using var methods = new ManagementClass(@"root\WMI", "WmiMonitorBrightnessMethods", null);
            using var monitors = methods.GetInstances();
            // WmiSetBrightness(Timeout in seconds, Brightness in percent).
            foreach (ManagementObject monitor in monitors)
                using (monitor) monitor.InvokeMethod("WmiSetBrightness", [(uint)1, (byte)percent]);
        }
        catch (Exception ex)
        {
            ConfigService.Log($"Brightness change failed: {ex.Message}");
        }
    }

    private sealed class Palette
    {
        public Brush Panel = null!, Rim = null!, Text = null!, Dim = null!;
        public Brush Module = null!, Off = null!, Accent = null!;
    }

    /// <summary>A round toggle with its name and state under it, drawn like the bar in OnRender.</summary>
    private sealed class Tile : FrameworkElement
    {
        private const double Disc = 34;
        private static readonly Typeface NameFace = new(Family, FontStyles.Normal, FontWeights.SemiBold, FontStretches.Normal);
        private static readonly Typeface StateFace = new(Family, FontStyles.Normal, FontWeights.Normal, FontStretches.Normal);

        private readonly string _name;
        private readonly Action<DrawingContext, Rect, Brush> _glyph;
        private readonly Action<Tile> _clicked;
        /// <summary>null until read, or when there is nothing to toggle; the tile is then disabled.</summary>
        public bool? On;
        public Palette? Palette;

        public Tile(string name, Action<DrawingContext, Rect, Brush> glyph, Action<Tile> clicked)
        {
            _name = name;
            _glyph = glyph;
            _clicked = clicked;
            Height = 84;
            Margin = new Thickness(3);
        }

        protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e)
        {
            e.Handled = true;
            if (On is not null) _clicked(this);
        }

        protected override void OnRender(DrawingContext dc)
        {
            if (Palette is not { } p) return;
            double w = ActualWidth;
            // The module fills the whole tile, which also makes all of it hit-testable.
            dc.DrawRoundedRectangle(p.Module, null, new Rect(0, 0, w, ActualHeight), 10, 10);
            if (On is null) dc.PushOpacity(0.4);
            var disc = new Rect((w - Disc) / 2, 10, Disc, Disc);
            var center = new Point(disc.X + Disc / 2, disc.Y + Disc / 2);
            dc.DrawEllipse(On == true ? p.Accent : p.Off, null, center, Disc / 2, Disc / 2);
            // The glyphs fill most of their box, so they get a smaller one to sit inside the disc.
            double g = Disc * 0.72;
            _glyph(dc, new Rect(center.X - g / 2, center.Y - g / 2, g, g), On == true ? Brushes.White : p.Text);
            double pixelsPerDip = VisualTreeHelper.GetDpi(this).PixelsPerDip;
            DrawCentered(dc, _name, NameFace, p.Text, w, disc.Bottom + 7, pixelsPerDip);
            DrawCentered(dc, On switch { true => "On", false => "Off", null => "Unavailable" },
                StateFace, p.Dim, w, disc.Bottom + 23, pixelsPerDip);
            if (On is null) dc.Pop();
        }

        private static void DrawCentered(DrawingContext dc, string text, Typeface face, Brush brush,
                                         double width, double y, double pixelsPerDip)
        {
            var ft = new FormattedText(text, CultureInfo.CurrentCulture, FlowDirection.LeftToRight, face, 11.5,
                brush, pixelsPerDip)
            {
                MaxTextWidth = Math.Max(1, width - 8),
                MaxLineCount = 1,
                Trimming = TextTrimming.CharacterEllipsis,
                TextAlignment = TextAlignment.Center,
            };
            dc.DrawText(ft, new Point(4, y));
        }
    }
}
