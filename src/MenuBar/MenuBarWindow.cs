/*
 * Runs a top-of-screen menu bar for one monitor, made of this transparent window holding a strip
 * control plus a separate backdrop window that is moved and restacked with it. OnSourceInitialized
 * hooks native messages, creates the menu builder, control-center popup and app-bar registration,
 * measures the monitor, positions both windows, and then subscribes to the frame clock. Tick
 * updates the clock, polls status on timers, restacks, applies visibility and, while a menu or the
 * popup is open, watches cursor, keys and foreground to switch or dismiss it. Its return value
 * sets the next tick interval. Mouse messages from the hook drive hover and clicks, which hit-test
 * physical screen pixels against the strip in DIPs through _scale. ApplyConfig and
 * RefreshDisplayMetrics re-run parts of the setup, and ShutdownBar removes subscriptions and
 * closes both windows.
 */
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Forms;
using System.Windows.Interop;
using System.Windows.Media;
using ValvoTo.Interop;
using AppBarRegistration = ValvoTo.Interop.AppBarRegistration;
using ContextMenu = System.Windows.Controls.ContextMenu;
using Control = System.Windows.Controls.Control;
using HorizontalAlignment = System.Windows.HorizontalAlignment;
using ListBox = System.Windows.Controls.ListBox;
using MenuItem = System.Windows.Controls.MenuItem;
using Native = ValvoTo.Interop.Native;
using VerticalAlignment = System.Windows.VerticalAlignment;

namespace ValvoTo.MenuBar;

/// <summary>The top menu bar slot: clock, status and menu strip on one screen.</summary>
public sealed class MenuBarWindow : Window, IFrameSubscriber
{
    /// <summary>
    /// Kept so ApplyConfig can build a new MenuBuilder with the same callback.
    /// </summary>
    private readonly Action _openDockSettings;
    private readonly ActiveAppWatcher _apps;
    private readonly FrameClock _frames;

    /// <summary>
    /// Replaced in UpdateMonitorMetrics by the entry of Screen.AllScreens with the same DeviceName,
    /// so bounds stay current after display changes.
    /// </summary>
    private Screen _screen;
    /// <summary>
    /// Both are assigned in OnSourceInitialized and hold null until then.
    /// </summary>
    private MenuBuilder _builder = null!;
    private ControlCenterPopup _controlCenter = null!;
    /// <summary>
    /// Null until OnSourceInitialized, and UpdateReservation does nothing while it is null.
    /// </summary>
    private AppBarRegistration? _appBar;
    private DockConfig _config;
    private IntPtr _handle;

    /// <summary>
    /// Physical pixels of the monitor. _barRect is the last rect applied to both windows, and
    /// Reposition compares against it to skip identical moves.
    /// </summary>
    private Native.RECT _monitorRect;
    private Native.RECT _barRect;
    /// <summary>
    /// The strip last reserved through the app bar. The default value means nothing is reserved.
    /// </summary>
    private Native.RECT _reservedRect;
    /// <summary>
    /// Physical pixels per DIP, computed as effective DPI / 96. For example, 144 DPI gives 1.5.
    /// </summary>
    private double _scale = 1;

    // Open menu / popup state.
    private ContextMenu? _openMenu;
    /// <summary>
    /// The foreground window captured when a menu opens. A later foreground of another process
    /// dismisses the menu.
    /// </summary>
    private IntPtr _menuForeground;
    /// <summary>
    /// True only inside CloseMenu, so the Closed handler of a menu being replaced leaves _openMenu
    /// and OpenIndex untouched.
    /// </summary>
    private bool _switchingMenus;
    /// <summary>
    /// Whether a leave-tracking request is active. WM_MOUSELEAVE clears it, so the next move
    /// re-arms tracking.
    /// </summary>
    private bool _tracking;

    // Appearance/visibility.
    private bool _hidden;
    /// <summary>
    /// The theme last applied. WM_SETTINGCHANGE reapplies the appearance only when IsDark differs
    /// from it.
    /// </summary>
    private bool _lastDark;

    // Live readings.
    private string _clock = "";
    /// <summary>
    /// Compared by Equals with each new snapshot, and only a difference marks the strip for redraw.
    /// </summary>
    private StatusSnapshot _status;
    /// <summary>
    /// Holds Environment.TickCount64 values. OnNetworkChanged sets it to 0 so the next tick's
    /// elapsed check passes.
    /// </summary>
    private long _lastStatusPoll;
    private long _lastWifiPoll;
    /// <summary>
    /// Tick returns one of the first two values as the next frame-clock interval in milliseconds.
    /// </summary>
    private const int IdleIntervalMs = 1000;   // clock
    private const int MenuIntervalMs = 60;     // menu open / popup dismissal while active
    private const long StatusPollMs = 5000;
    private const long WifiPollMs = 30000;
    /// <summary>
    /// Period between re-orderings of the backdrop and bar windows.
    /// </summary>
    private const long RestackMs = 10000;
    private long _lastRestack;

    // Two windows form the slot: the strip and the backdrop behind it.
    private readonly MenuBarStrip _strip = new();
    private readonly BackdropWindow _backdrop = new();

    internal MenuBarWindow(DockConfig config, Screen screen, FrameClock frames,
                           ActiveAppWatcher apps, Action openDockSettings)
    {
        _config = config;
        _screen = screen;
        _frames = frames;
        _apps = apps;
        _openDockSettings = openDockSettings;

        // Borderless, transparent, topmost, kept out of the taskbar and not activated when shown.
        WindowStyle = WindowStyle.None;
        ResizeMode = ResizeMode.NoResize;
        AllowsTransparency = true;
        Background = System.Windows.Media.Brushes.Transparent;
        ShowInTaskbar = false;
        Topmost = true;
        ShowActivated = false;
        Focusable = false;
        // Starts far from any monitor at a tiny size until Reposition applies real bounds, which
        // needs the handle.
        Left = -4000;
        Top = -4000;
        Width = 10;
        Height = 10;

        _strip.Config = config;
        Content = _strip;
    }

    protected override void OnSourceInitialized(EventArgs e)
    {
        base.OnSourceInitialized(e);
        // Reposition returns early while this is zero, so it must be set before the first
        // Reposition below.
        _handle = new WindowInteropHelper(this).Handle;

        // Marks the window as no-activate at the native level, which pairs with the
        // WM_MOUSEACTIVATE handling in WndProc.
        WindowEffects.MakeToolWindow(_handle, clickThrough: false, noActivate: true);
        WindowEffects.DisableTransitions(_handle);
        HwndSource.FromHwnd(_handle)?.AddHook(WndProc);

        // The backdrop is shown here, before MoveTogether and RestackDockPair use its handle.
        _backdrop.Show();

        _builder = new MenuBuilder(_config, _apps, _openDockSettings);
        _controlCenter = new ControlCenterPopup(_strip);
        // When the popup closes by any path, the pill highlight is cleared.
        _controlCenter.Closed += () =>
        {
            _strip.OpenIndex = -1;
            _strip.InvalidateVisual();
        };
        // Network changes only invalidate Wi-Fi and force a prompt status poll. They do not redraw
        // directly.
        System.Net.NetworkInformation.NetworkChange.NetworkAddressChanged += OnNetworkChanged;
        System.Net.NetworkInformation.NetworkChange.NetworkAvailabilityChanged += OnNetworkChanged;
        // Creating the registration does not reserve space; UpdateReservation registers and
        // reserves when enabled.
        _appBar = new AppBarRegistration(_handle, Native.ABE_TOP);

        // UpdateMonitorMetrics must run before Reposition, which reads _monitorRect and _scale.
        // The frame subscription starts at the idle interval.
        _lastDark = IsDark();
        ApplyAppearance();
        RefreshApp();
        RefreshStatus();
        UpdateClock();
        UpdateMonitorMetrics();
        Reposition();
        _frames.Add(this, IdleIntervalMs);
        WindowEffects.RestackDockPair(_backdrop.Handle, _handle);
    }

    /// <summary>
    /// Most messages leave handled false and fall through to default processing. Only mouse
    /// activation and left button up are consumed.
    /// </summary>
    private nint WndProc(nint hwnd, int msg, nint wParam, nint lParam, ref bool handled)
    {
        switch (msg)
        {
            // Refusing activation keeps focus on the application whose menus the bar shows.
            case Native.WM_MOUSEACTIVATE:
                handled = true;
                return Native.MA_NOACTIVATE;
            // Each move re-arms leave tracking if it lapsed, then recomputes hover from the real
            // cursor position.
            case Native.WM_MOUSEMOVE:
                TrackLeave();
                UpdateHoverFromCursor();
                break;
            case Native.WM_MOUSELEAVE:
                _tracking = false;
                SetHover(-1);
                break;
            // Clicks act on button up. Exceptions are logged and swallowed so a failing menu build
            // does not escape the message hook.
            case Native.WM_LBUTTONUP:
                handled = true;
                try { HandleClick(); }
                catch (Exception ex) { ConfigService.Log($"Menu bar click failed: {ex}"); }
                return 0;
            // Both messages can change monitor bounds or DPI, so metrics are re-read before
            // moving.
            case Native.WM_DISPLAYCHANGE:
            case Native.WM_DPICHANGED:
                UpdateMonitorMetrics();
                Reposition();
                break;
            // Reposition also re-runs UpdateReservation, even when the theme is unchanged.
            case Native.WM_SETTINGCHANGE:
            {
                var dark = IsDark();
                if (dark != _lastDark)
                {
                    _lastDark = dark;
                    ApplyAppearance();
                }
                Reposition();
                break;
            }
        }
        return 0;
    }

    /// <summary>
    /// TME_LEAVE requests a single WM_MOUSELEAVE. Storing the call's result means a failed request
    /// is retried on the next move.
    /// </summary>
    private void TrackLeave()
    {
        if (_tracking) return;
        var tme = new Native.TRACKMOUSEEVENT
        {
            cbSize = Marshal.SizeOf<Native.TRACKMOUSEEVENT>(),
            dwFlags = Native.TME_LEAVE,
            hwndTrack = _handle
        };
        _tracking = Native.TrackMouseEvent(ref tme);
    }

    /// <summary>
    /// The height in DIPs has a floor of 18. For example, a configured 12 gives 18.
    /// </summary>
    private double BarHeightDip => Math.Max(18, _config.MenuBar.Height);

    public Screen Screen => _screen;

    public void NotifyActiveAppChanged() => RefreshApp();

    /// <summary>
    /// Clearing _reservedRect makes UpdateReservation re-send the reservation even when the
    /// geometry is unchanged.
    /// </summary>
    public void RefreshDisplayMetrics()
    {
        UpdateMonitorMetrics();
        _reservedRect = default;
        Reposition();
    }

    /// <summary>
    /// If no current screen has the stored DeviceName, the old Screen object and its bounds are
    /// kept.
    /// </summary>
    private void UpdateMonitorMetrics()
    {
        var match = _screen;
        foreach (var s in Screen.AllScreens)
        {
            if (s.DeviceName == match.DeviceName) { match = s; _screen = s; break; }
        }
        _monitorRect = new Native.RECT(
            match.Bounds.Left, match.Bounds.Top, match.Bounds.Right, match.Bounds.Bottom);

        // DPI is queried for the monitor nearest the centre point. For example, bounds 1920..3840
        // give cx 2880.
        var cx = (match.Bounds.Left + match.Bounds.Right) / 2;
        var cy = (match.Bounds.Top + match.Bounds.Bottom) / 2;
        var monitor = Native.MonitorFromPoint(new Native.POINT(cx, cy),
            Native.MONITOR_DEFAULTTONEAREST);
        // Falls back to 1.0 when no monitor is found, GetDpiForMonitor returns a nonzero result,
        // or the DPI reads 0.
        _scale = monitor != nint.Zero
            && Native.GetDpiForMonitor(monitor, Native.MDT_EFFECTIVE_DPI, out var dpiX, out _) == 0
            && dpiX > 0
                ? dpiX / 96.0
                : 1.0;
    }

    private void Reposition()
    {
        if (_handle == nint.Zero) return;

        // The bar spans the monitor's full width from its top edge. For example, 24 DIP at scale
        // 1.5 gives a 36 px tall rect.
        var barBackingPx = (int)Math.Round(BarHeightDip * _scale);
        Native.RECT bar = new(
            _monitorRect.Left, _monitorRect.Top,
            _monitorRect.Right, _monitorRect.Top + barBackingPx);

        // Windows are moved and the strip redrawn only when the rect changed, but the reservation
        // is checked on every call.
        if (bar.Left != _barRect.Left || bar.Top != _barRect.Top
            || bar.Right != _barRect.Right || bar.Bottom != _barRect.Bottom)
        {
            _barRect = bar;
            WindowEffects.MoveTogether(_backdrop.Handle, bar, _handle, bar);
            _strip.InvalidateVisual();
        }

        UpdateReservation();
    }

    /// <summary>
    /// When the feature is off but space is reserved, the registration is disposed and replaced
    /// with a fresh one, so re-enabling can register again.
    /// </summary>
    private void UpdateReservation()
    {
        if (_appBar is null) return;
        var want = _config.MenuBar.Enabled && _config.MenuBar.ReserveSpace;
        if (!want)
        {
            if (_reservedRect.Height != 0)
            {
                _appBar.Dispose();
                _appBar = new AppBarRegistration(_handle, Native.ABE_TOP);
                _reservedRect = default;
            }
            return;
        }
        // If the same strip is already reserved, the call is skipped, which avoids re-sending the
        // reservation on every Reposition.
        if (_reservedRect.Left == _monitorRect.Left && _reservedRect.Right == _monitorRect.Right
            && _reservedRect.Top == _monitorRect.Top && _reservedRect.Height == _barRect.Height)
            return;
        // Register runs before Reserve on each new reservation, and the reserved strip is recorded
        // so repeats are skipped.
        _appBar.Register();
        _appBar.Reserve(_monitorRect, _barRect.Height);
        _reservedRect = new Native.RECT(_monitorRect.Left, _monitorRect.Top,
            _monitorRect.Right, _monitorRect.Top + _barRect.Height);
    }

    // ---------------------------------------------------------------------
    // Appearance and visibility
    // ---------------------------------------------------------------------

    private bool IsDark() => _config.Theme switch
    {
        "Dark" => true,
        "Light" => false,
        _ => WindowEffects.IsSystemInDarkMode(),
    };

    /// <summary>
    /// Applies the tint colour and configured opacity to the backdrop, then the shared menu theme,
    /// then the strip's palette and redraw.
    /// </summary>
    private void ApplyAppearance()
    {
        var dark = IsDark();
        var tint = dark ? Color.FromRgb(28, 28, 30) : Color.FromRgb(246, 246, 248);
        _backdrop.ApplyAppearance(dark, _config.MenuBar.TintOpacity, 0, tint);

        MacMenuTheme.Apply(dark);
        _strip.InvalidatePalette();
        _strip.InvalidateVisual();
    }

    /// <summary>
    /// Returns 60 ms while a title menu or the control center is open, and 1000 ms otherwise.
    /// Failures are logged so the subscription keeps ticking.
    /// </summary>
    public int Tick(double now, double dt)
    {
        try
        {
            TickCore();
        }
        catch (Exception ex)
        {
            ConfigService.Log($"Menu bar tick failed: {ex.Message}");
        }
        return _openMenu != null || (_controlCenter?.IsOpen ?? false)
            ? MenuIntervalMs
            : IdleIntervalMs;
    }

    /// <summary>
    /// Menu and popup handling run first, then hover, clock, status and restack. Visibility is
    /// applied last so a hidden bar skips its redraw.
    /// </summary>
    private void TickCore()
    {
        if (_openMenu != null)
        {
            // An open title menu is a cascade: hover switches to the next title,
            // matching the native macOS menu bar.
            FollowCursorAcrossTitles();
            DismissMenuIfAbandoned();
        }
        else if (_controlCenter?.IsOpen == true)
        {
            // This popup doesn't dismiss itself, so close it
            // when the user acts anywhere outside it.
            DismissControlCenterOnOutsideClick();
        }

        // Clear hover if the cursor left the strip between WM_MOUSELEAVE edge cases.
        if (_strip.HoverIndex >= 0 && HitTestCursor() < 0)
            SetHover(-1);

        // dirty collects changes from clock and status, so the strip is invalidated at most once
        // per tick.
        var dirty = UpdateClock();
        var now = Environment.TickCount64;
        // Status is polled every 5 s and Wi-Fi at most every 30 s, so at most every sixth status
        // poll also refreshes Wi-Fi.
        if (now - _lastStatusPoll >= StatusPollMs)
        {
            _lastStatusPoll = now;
            var wifi = now - _lastWifiPoll >= WifiPollMs;
            if (wifi) _lastWifiPoll = now;
            dirty |= RefreshStatus(wifi);
        }

        // The two windows are re-ordered every 10 s, in addition to restacks done at show and
        // startup.
        if (now - _lastRestack >= RestackMs)
        {
            _lastRestack = now;
            WindowEffects.RestackDockPair(_backdrop.Handle, _handle);
        }

        UpdateVisibility();
        if (dirty && !_hidden) _strip.InvalidateVisual();
    }

    /// <summary>
    /// The bar hides when disabled, or when hide-in-fullscreen is on and a fullscreen window covers
    /// this monitor. Both windows change together, with SW_SHOWNA avoiding activation.
    /// </summary>
    private void UpdateVisibility()
    {
        var hide = !_config.MenuBar.Enabled
                   || (_config.MenuBar.HideInFullscreen
                       && FullscreenDetector.IsFullscreenOn(in _monitorRect, _handle, _backdrop.Handle));
        // Only a change of state calls ShowWindow, and a restack follows each re-show.
        if (hide == _hidden) return;
        _hidden = hide;
        Native.ShowWindow(_handle, hide ? Native.SW_HIDE : Native.SW_SHOWNA);
        Native.ShowWindow(_backdrop.Handle, hide ? Native.SW_HIDE : Native.SW_SHOWNA);
        if (!hide) WindowEffects.RestackDockPair(_backdrop.Handle, _handle);
    }

    /// <summary>
    /// Returns true only when the text changed. Without seconds, the per-second call changes the
    /// text once a minute.
    /// </summary>
    private bool UpdateClock()
    {
        var text = FormatClock();
        if (text == _clock) return false;
        _clock = text;
        _strip.ClockText = text;
        return true;
    }

    /// <summary>
    /// "24" and "12" force a format. Otherwise the clock is 24-hour when the culture's short time
    /// lacks a lowercase h, e.g. "HH:mm" gives 24-hour and "h:mm tt" gives 12-hour.
    /// </summary>
    private string FormatClock()
    {
        var cfg = _config.MenuBar;
        var now = DateTime.Now;
        var culture = System.Globalization.CultureInfo.CurrentCulture;

        bool twentyFour = cfg.TimeFormat switch
        {
            "24" => true,
            "12" => false,
            _ => !culture.DateTimeFormat.ShortTimePattern.Contains('h'),
        };
        var time = twentyFour
            ? now.ToString(cfg.ShowSeconds ? "HH:mm:ss" : "HH:mm", culture)
            : now.ToString(cfg.ShowSeconds ? "h:mm:ss tt" : "h:mm tt", culture);
        if (!cfg.ShowDate) return time;

        // After stripping leading quotes, a short date starting with d puts the day first.
        // "dd/MM/yyyy" gives "ddd d MMM" and "M/d/yyyy" gives "ddd MMM d".
        var dayFirst = culture.DateTimeFormat.ShortDatePattern.TrimStart('\'')
            .StartsWith("d", StringComparison.OrdinalIgnoreCase);
        return now.ToString(dayFirst ? "ddd d MMM" : "ddd MMM d", culture) + "  " + time;
    }

    /// <summary>
    /// The default of true makes the startup and ApplyConfig calls refresh Wi-Fi too. Returns
    /// whether the snapshot changed.
    /// </summary>
    private bool RefreshStatus(bool refreshWifi = true)
    {
        var snapshot = SystemStatus.Read(_config.MenuBar.ShowVolume, refreshWifi);
        if (snapshot.Equals(_status)) return false;
        _status = snapshot;
        _strip.Status = snapshot;
        return true;
    }

    private void OnNetworkChanged(object? sender, EventArgs e)
    {
        SystemStatus.InvalidateWifi();
        _lastStatusPoll = 0;  // poll soon rather than up to 5s behind the change
    }

    /// <summary>
    /// The strip is redrawn only when the active app's name differs from the shown one.
    /// </summary>
    private void RefreshApp()
    {
        var info = _apps.Current;
        if (_strip.AppName == info.Name)
            return;
        _strip.AppName = info.Name;
        _strip.InvalidateVisual();
    }

    // ---------------------------------------------------------------------
    // Hit testing
    // ---------------------------------------------------------------------

    private int HitTestCursor()
    {
        // Returns -1 when the cursor position cannot be read.
        if (!Native.GetCursorPos(out var pt)) return -1;
        return HitTestScreen(pt.X, pt.Y);
    }

    /// <summary>
    /// Returns -1 outside the bar (right and bottom edges are exclusive) or before metrics exist.
    /// For example, with left 1920, scale 1.5 and x 2070, it tests 100 DIP.
    /// </summary>
    private int HitTestScreen(int screenX, int screenY)
    {
        if (_scale <= 0 || _barRect.Height == 0) return -1;
        if (screenY < _barRect.Top || screenY >= _barRect.Bottom) return -1;
        if (screenX < _barRect.Left || screenX >= _barRect.Right) return -1;

        // Layout is refreshed for the current width first, so the index matches what is drawn.
        _strip.EnsureLayout(_barRect.Width / _scale);
        return _strip.HitTest((screenX - _barRect.Left) / _scale);
    }

    private void UpdateHoverFromCursor() => SetHover(HitTestCursor());

    /// <summary>
    /// Redraws only when the hovered index changes. -1 means no hover.
    /// </summary>
    private void SetHover(int index)
    {
        if (_strip.HoverIndex == index) return;
        _strip.HoverIndex = index;
        _strip.InvalidateVisual();
    }

    // ---------------------------------------------------------------------
    // Clicks and menus
    // ---------------------------------------------------------------------

    private void HandleClick()
    {
        var idx = HitTestCursor();
        // Indices outside the current item list are ignored.
        if (idx < 0 || idx >= _strip.Items.Count) return;
        var item = _strip.Items[idx];
        // Title items open menus, volume and control center toggle the popup, search and clock
        // send key chords, and Wi-Fi and battery show menus built from the last polled status.
        switch (item.Kind)
        {
            case BarItemKind.Apple:
            case BarItemKind.AppName:
            case BarItemKind.Menu:
                OpenMenu(idx);
                break;
            case BarItemKind.Volume:
            case BarItemKind.ControlCenter:
                ToggleControlCenter(idx);
                break;
            case BarItemKind.Spotlight:
                InputSender.Send(KeyMods.Win, VirtualKey.S);
                break;
            case BarItemKind.Clock:
                // No native Notification Center; Win+N opens the calendar flyout.
                InputSender.Send(KeyMods.Win, VirtualKey.N);
                break;
            case BarItemKind.Wifi:
                OpenStatusMenu(idx, WifiMenu());
                break;
            case BarItemKind.Battery:
                OpenStatusMenu(idx, BatteryMenu());
                break;
        }
    }

    /// <summary>
    /// Shows the SSID, or "Connected" or "Not Connected". Signal is listed only when quality is
    /// non-negative, and a location-settings item appears when connected without an SSID.
    /// </summary>
    private ContextMenu WifiMenu()
    {
        var menu = MacMenuTheme.NewMenu();
        var name = _status.WifiConnected && !string.IsNullOrEmpty(_status.WifiSsid)
            ? _status.WifiSsid
            : (_status.WifiConnected ? "Connected" : "Not Connected");
        menu.Items.Add(new MenuItem { Header = name, IsEnabled = false });
        if (_status.WifiConnected && _status.WifiQuality >= 0)
            menu.Items.Add(new MenuItem { Header = $"Signal {_status.WifiQuality}%", IsEnabled = false });
        menu.Items.Add(new Separator());
        if (_status.WifiConnected && string.IsNullOrEmpty(_status.WifiSsid))
            menu.Items.Add(MacMenuTheme.Item("Show network name (needs Location)…",
                () => RadioControl.OpenSettings("ms-settings:privacy-location")));
        menu.Items.Add(MacMenuTheme.Item("Other Networks…",
            () => RadioControl.OpenSettings("ms-availablenetworks:")));
        menu.Items.Add(MacMenuTheme.Item("Network Settings…",
            () => RadioControl.OpenSettings("ms-settings:network")));
        return menu;
    }

    /// <summary>
    /// Reports power source and percent from the last snapshot, so values can lag by up to one
    /// status poll.
    /// </summary>
    private ContextMenu BatteryMenu()
    {
        var menu = MacMenuTheme.NewMenu();
        menu.Items.Add(new MenuItem
        {
            Header = _status.Charging ? "Power Source: Power Adapter" : "Power Source: Battery",
            IsEnabled = false,
        });
        menu.Items.Add(new MenuItem { Header = $"{_status.BatteryPercent}% remaining", IsEnabled = false });
        menu.Items.Add(new Separator());
        menu.Items.Add(MacMenuTheme.Item("Battery Settings…",
            () => RadioControl.OpenSettings("ms-settings:batterysaver")));
        return menu;
    }

    /// <summary>
    /// A second click closes the popup, and its Closed handler clears the highlight. Opening closes
    /// any title menu, anchors the popup at the item's right edge below the bar, and speeds up
    /// ticks to poll outside clicks.
    /// </summary>
    private void ToggleControlCenter(int idx)
    {
        if (_controlCenter is null) return;
        if (_controlCenter.IsOpen)
        {
            _controlCenter.Close();
            return;
        }
        CloseMenu();
        var item = _strip.Items[idx];
        _strip.OpenIndex = idx;
        _strip.InvalidateVisual();
        _controlCenter.Show(item.Right, BarHeightDip, IsDark(), _status);
        _frames.RequestInterval(this, MenuIntervalMs);
    }

    /// <summary>
    /// The control center is a normal (activating) window, unlike the
    /// -noactivate menus, so it doesn't auto-dismiss — close it when a click
    /// lands outside both it and the bar, matching macOS.
    /// </summary>
    private void DismissControlCenterOnOutsideClick()
    {
        if (_controlCenter is null) return;
        // The high bit of GetAsyncKeyState means the button is down now. Nothing happens unless
        // the left or right button is held.
        if ((Native.GetAsyncKeyState(Native.VK_LBUTTON) & 0x8000) == 0
            && (Native.GetAsyncKeyState(Native.VK_RBUTTON) & 0x8000) == 0)
        {
            return;
        }
        if (!Native.GetCursorPos(out var pt))
            return;
        // The popup tests in DIPs, so screen pixels are divided by this bar's scale.
        var screenDip = new Point(pt.X / _scale, pt.Y / _scale);
        if (_controlCenter.ContainsScreenPoint(screenDip))
            return;
        if (HitTestScreen(pt.X, pt.Y) >= 0)
            return;   // a fresh click on the pill toggles via ToggleControlCenter.
        _controlCenter.Close();
    }

    /// <summary>
    /// If the builder returns null for this item, nothing opens and any current menu stays as it
    /// was.
    /// </summary>
    private void OpenMenu(int idx)
    {
        var item = _strip.Items[idx];
        var app = _apps.Current;
        var menu = _builder.Build(item.MenuId, app.Window, app);
        if (menu is null)
            return;
        ShowMenu(idx, menu);
    }

    private void OpenStatusMenu(int idx, ContextMenu menu) => ShowMenu(idx, menu);

    /// <summary>
    /// Closes the popup and any previous menu first. The new menu is placed relative to the strip,
    /// offset from the item's left edge and the bar height.
    /// </summary>
    private void ShowMenu(int idx, ContextMenu menu)
    {
        _controlCenter?.Close();
        CloseMenu();

        // ContextMenu works in the menu bar's DIP space — the same space the
        // strip was measured and hit-tested in — so its origin is exactly the
        // strip's, anchored just below the bar.
        var item = _strip.Items[idx];
        menu.PlacementTarget = _strip;
        menu.Placement = System.Windows.Controls.Primitives.PlacementMode.Relative;
        menu.HorizontalOffset = item.Left - 8;
        menu.VerticalOffset = BarHeightDip - 8;
        // Ignores closes raised during CloseMenu, and otherwise clears the open state when the
        // menu closes on its own.
        menu.Closed += (_, _) =>
        {
            if (_switchingMenus) return;
            _openMenu = null;
            _strip.OpenIndex = -1;
            _strip.InvalidateVisual();
        };

        _openMenu = menu;
        // The foreground window is recorded before opening, for DismissMenuIfAbandoned to compare
        // against.
        _menuForeground = Native.GetForegroundWindow();
        _strip.OpenIndex = idx;
        _strip.InvalidateVisual();
        menu.IsOpen = true;
        // Faster ticks let hover switching and dismissal respond while the menu is open.
        _frames.RequestInterval(this, MenuIntervalMs);
    }

    /// <summary>
    /// Close the open menu without clearing <see cref="_strip.OpenIndex"/> — used
    /// when switching to an adjacent title so the highlight moves without a flash.
    /// </summary>
    private void CloseMenu()
    {
        // The flag brackets the close so the Closed handler skips state clearing. OpenIndex is
        // left for the caller to set or clear.
        if (_openMenu is null) return;
        _switchingMenus = true;
        _openMenu.IsOpen = false;
        _openMenu = null;
        _switchingMenus = false;
    }

    private void DismissMenu()
    {
        CloseMenu();
        _strip.OpenIndex = -1;
        _strip.InvalidateVisual();
    }

    /// <summary>
    /// Close an open title menu when the user takes real control elsewhere:
    /// Escape, a click outside both the menu and the bar, or another window
    /// becoming foreground.
    /// </summary>
    private void DismissMenuIfAbandoned()
    {
        // Checks in order: Escape, then a foreground window from another process, then a held
        // button outside the bar and outside this process's windows.
        if (_openMenu is null) return;

        if ((Native.GetAsyncKeyState(Native.VK_ESCAPE) & 0x8000) != 0)
        {
            DismissMenu();
            return;
        }
        var foreground = Native.GetForegroundWindow();
        if (foreground != nint.Zero && foreground != _menuForeground && !IsOwnWindow(foreground))
        {
            DismissMenu();
            return;
        }

        if ((Native.GetAsyncKeyState(Native.VK_LBUTTON) & 0x8000) == 0
            && (Native.GetAsyncKeyState(Native.VK_RBUTTON) & 0x8000) == 0)
            return;

        if (!Native.GetCursorPos(out var pt)) return;
        if (HitTestScreen(pt.X, pt.Y) >= 0) return;
        if (IsOwnWindow(Native.WindowFromPoint(pt))) return;
        DismissMenu();
    }

    /// <summary>
    /// Our own windows — the context menu popup and the bar itself — carry this
    /// process's IDs. A click on one must not dismiss the menu.
    /// </summary>
    private static bool IsOwnWindow(nint hwnd)
    {
        // A zero handle is never treated as own. Ownership is decided by comparing the window's
        // process ID with this process.
        if (hwnd == nint.Zero) return false;
        Native.GetWindowThreadProcessId(hwnd, out var pid);
        return (int)pid == Environment.ProcessId;
    }

    /// <summary>
    /// While a title menu is open, hovering another title switches to it —
    /// the cascade the native macOS menu bar has.
    /// </summary>
    private void FollowCursorAcrossTitles()
    {
        // If the tracked menu is no longer open, the bar state is cleared. Switching happens only
        // to a different title-kind item under the cursor.
        if (_openMenu is not { IsOpen: true })
        {
            DismissMenu();   // some other popup, or the menu closed on its own
            return;
        }
        var idx = HitTestCursor();
        if (idx < 0 || idx == _strip.OpenIndex || _strip.Items[idx].Kind is not
            (BarItemKind.Apple or BarItemKind.AppName or BarItemKind.Menu)) return;
        OpenMenu(idx);
    }

    // ---------------------------------------------------------------------
    // Lifecycle
    // ---------------------------------------------------------------------

    public void ApplyConfig(DockConfig config)
    {
        // The builder is rebuilt with the new config, then appearance, metrics, position, status,
        // clock and visibility are re-applied in the same order as at startup.
        _config = config;
        _strip.Config = config;
        _builder = new MenuBuilder(config, _apps, _openDockSettings);
        _lastDark = IsDark();
        ApplyAppearance();
        UpdateMonitorMetrics();
        Reposition();
        RefreshStatus();
        UpdateClock();
        UpdateVisibility();
        _strip.InvalidateVisual();
    }

    /// <summary>
    /// Network handlers and the frame subscription are removed before the windows close, so no
    /// handler or tick reaches closed windows.
    /// </summary>
    public void ShutdownBar()
    {
        System.Net.NetworkInformation.NetworkChange.NetworkAddressChanged -= OnNetworkChanged;
        System.Net.NetworkInformation.NetworkChange.NetworkAvailabilityChanged -= OnNetworkChanged;
        _frames.Remove(this);
        CloseMenu();
        _controlCenter?.Close();
        _appBar?.Dispose();
        _backdrop.Close();
        Close();
    }
}
