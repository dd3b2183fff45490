using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media.Imaging;
using ValvoTo.Interop;

namespace ValvoTo;

/// <summary>
/// The Dock on one screen: a transparent, never-activating band along the bottom edge that carries
/// the <see cref="DockStrip"/>, with a <see cref="BackdropWindow"/> under the slab for the blur.
/// Everything that moves (magnification, bounces, the auto-hide slide) runs on the frame tick; the
/// window itself only turns presses into clicks.
/// </summary>
internal sealed class DockWindow : Window, IFrameSubscriber
{
    // The slow tick costs nothing at rest and still notices the cursor reaching a hidden dock's edge.
    private const int FastMs = 16, SlowMs = 120, DisabledMs = 1000;
    private const double MagnifySeconds = 0.07, SlideSeconds = 0.08, BounceSeconds = 0.6, MaxBounces = 4, RestackSeconds = 10;
    // Headroom over the magnified icons for the hover label: its 12 DIP gap and the bubble.
    private const double LabelRoom = 44;

    // Windows a dock click already flew into an icon before minimizing them. The minimize comes back
    // through the tracker to whichever dock the controller asks first, so the set is shared.
    private static readonly HashSet<nint> Flown = [];

    private readonly DockConfig _config;
    private readonly FrameClock _frames;
    private readonly WindowTracker _tracker;
    private readonly MinimizeAnimator _animator;
    private readonly Action _openSettings;
    private readonly DockStrip _strip = new();
    private readonly BackdropWindow _backdrop = new();
    private readonly PreviewPanel _panel;

    private Screen _screen;
    private IntPtr _handle, _panelHandle, _monitor;
    private Native.RECT _monitorRect, _band, _slab, _reservedRect;
    private int _reservedPx;
    private double _scale = 1;
    private AppBarRegistration? _appBar;
    private bool _enabled = true, _shown = true, _dark, _fullscreen, _hiding;
    private double _hideT, _leftAt, _restackedAt;

    // Pinned items in config order; running apps no pinned item claims, in order of arrival.
    private List<DockItem> _pinned = [];
    private readonly List<DockItem> _transients = [];

    private DockItem? _pressItem, _restItem, _previewItem;
    private double _pressStart, _restSince;
    private bool _pressFired;
    private IReadOnlyList<nint> _previewWindows = [];
    private int _clockMinute = -1;
    private (double Magnify, double? Offset, int Hover, double Bounce, bool NoLabel) _drawn;

    public DockWindow(DockConfig config, Screen screen, FrameClock frames, WindowTracker tracker,
                      MinimizeAnimator animator, Action openSettings)
    {
        _config = config;
        _screen = screen;
        _frames = frames;
        _tracker = tracker;
        _animator = animator;
        _openSettings = openSettings;
        _panel = new PreviewPanel(tracker);
        // The panel also closes itself (a click on a card); the dock's view of it follows.
        _panel.Dismissed += () => { _previewItem = null; _strip.SuppressLabel = false; };

        WindowStyle = WindowStyle.None;
        ResizeMode = ResizeMode.NoResize;
        AllowsTransparency = true;
        Background = System.Windows.Media.Brushes.Transparent;
        Topmost = true;
        ShowInTaskbar = false;
        ShowActivated = false;
        Focusable = false;
        // Parked off-screen at a token size until OnSourceInitialized places it in pixels.
        Left = Top = -4000;
        Width = Height = 10;

        _strip.Config = config;
        Content = _strip;
        UpdateMonitorMetrics();
        BuildItems();
    }

    public Screen Screen => _screen;

    /// <summary>False on a screen that only carries a menu bar: the dock stays hidden and reserves nothing.</summary>
    public bool DockEnabled
    {
        get => _enabled;
        set { _enabled = value; UpdateReservation(); UpdateVisibility(); }
    }

    /// <summary>A press held on a running icon: App Exposé for that app's windows.</summary>
    public Action<IReadOnlyList<nint>>? AppExposeRequested { get; set; }

    /// <summary>On while Mission Control is open, so an auto-hiding dock stays up.</summary>
    public bool SuppressHiding { get; set; }

    /// <summary>This screen's Mission Control overlay; the dock stays above it while it is open.</summary>
    public IntPtr OverlayHandle { get; set; }

    private double BounceHeight => _config.IconSize * 0.5;
    private double MaxIconDip => Math.Max(_config.IconSize, _config.MaxIconSize);
    private double BandHeightDip => MaxIconDip + DockStrip.IconBottomInset + BounceHeight + LabelRoom;
    /// <summary>Icons are prepared once, at the pixel size they reach fully magnified.</summary>
    private int IconPx => (int)Math.Round(MaxIconDip * _scale);
    private bool ReservesSpace => _enabled && _config.HideMode == DockHideMode.Never && _config.ReserveSpace;
    private DockItem? HoveredItem => _strip.HoverIndex >= 0 ? _strip.Items[_strip.HoverIndex] : null;

    protected override void OnSourceInitialized(EventArgs e)
    {
        base.OnSourceInitialized(e);
        _handle = new WindowInteropHelper(this).Handle;
        WindowEffects.MakeToolWindow(_handle, clickThrough: false, noActivate: true);
        WindowEffects.DisableTransitions(_handle);
        HwndSource.FromHwnd(_handle)?.AddHook(WndProc);

        // Both companions need handles before the first placement and fullscreen check.
        _backdrop.Show();
        _panel.Prime();
        _panelHandle = new WindowInteropHelper(_panel).Handle;
        // Reserving waits for the first tick, after the host has said whether this screen has a
        // dock at all: reserving now would jolt the desktop of a menu-bar-only screen.
        _appBar = new AppBarRegistration(_handle, Native.ABE_BOTTOM);
        ApplyAppearance();
        Place();
        WindowEffects.RestackDockPair(_backdrop.Handle, _handle);
        _frames.Add(this, SlowMs);
    }

    private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
    {
        switch (msg)
        {
            case Native.WM_MOUSEACTIVATE:
                // A click on the dock leaves the app in front where it is.
                handled = true;
                return Native.MA_NOACTIVATE;
            case Native.WM_MOUSEMOVE:
                // The resting tick is slow; a cursor arriving asks for frames so magnifying starts at once.
                _frames.RequestInterval(this, FastMs);
                break;
            case Native.WM_LBUTTONDOWN:
                handled = true;
                OnPress();
                return IntPtr.Zero;
            case Native.WM_LBUTTONUP:
                handled = true;
                try { OnRelease(); }
                catch (Exception ex) { ConfigService.Log($"Dock click failed: {ex}"); }
                return IntPtr.Zero;
            case Native.WM_RBUTTONUP:
                // The Dock's own settings, where a Mac's Dock menu leads to them.
                handled = true;
                _openSettings();
                return IntPtr.Zero;
            case Native.WM_DISPLAYCHANGE:
            case Native.WM_DPICHANGED:
                // Deferred: WPF answers WM_DPICHANGED by resizing to the suggested rect after this
                // hook returns, and the pixel placement has to land after that.
                Dispatcher.InvokeAsync(RefreshDisplayMetrics);
                break;
            case Native.WM_SETTINGCHANGE:
                // A theme flip; work-area changes are read by the tick's Place.
                if (IsDark() != _dark) ApplyAppearance();
                break;
        }
        return IntPtr.Zero;
    }

    // ---- Items ----------------------------------------------------------------------------

    /// <summary>Re-reads the items from the config file into the shared config (the tray's "Reload config").</summary>
    public void RebuildItems()
    {
        _config.Items = ConfigService.Load().Items;
        BuildItems();
    }

    private void BuildItems()
    {
        ClosePreview();
        _pressItem = null;
        var configs = _config.Items.Where(c => c.Kind != DockItemKind.Trash || _config.ShowTrash).ToList();
        // One shell object resolves every shortcut; anything that isn't a .lnk passes through.
        var resolved = ShellIcons.ResolveShortcuts(configs.Select(c => c.Kind == DockItemKind.App ? c.Path : ""));
        _pinned = configs.Select((c, i) => MakeItem(c, resolved[i])).ToList();
        // Made again too, so their icons follow a new size or scale.
        _transients.Clear();
        NotifyWindowsChanged();
    }

    private DockItem MakeItem(DockItemConfig cfg, string resolved, bool transient = false)
    {
        var item = new DockItem { Config = cfg, ResolvedTargetPath = resolved, IsTransient = transient };
        if (cfg.Kind == DockItemKind.Trash)
        {
            item.DisplayLabel = cfg.Label ?? "Trash";
            item.Icon = LoadIcon("shell:RecycleBinFolder");
        }
        else if (cfg.Kind == DockItemKind.App)
        {
            item.DisplayLabel = cfg.Label ?? Path.GetFileNameWithoutExtension(cfg.Path);
            if (SettingsIcon.IsForced(cfg.IconPath) || SettingsIcon.IsSettingsApp(cfg.Path))
                (item.Icon, item.DisplayLabel) = (SettingsIcon.Current(IconPx), cfg.Label ?? SettingsIcon.DisplayName);
            else if (ClockIcon.IsForced(cfg.IconPath) || ClockIcon.IsClockApp(cfg.Path))
                (item.Icon, item.UsesClockFace) = (ClockIcon.Current(IconPx), true);
            // A packaged app is stored by its parsing name, which the shell knows only inside AppsFolder.
            else item.Icon = LoadIcon(cfg.IconPath ?? (new ShellApp(item.DisplayLabel, cfg.Path).IsPackaged
                ? @"shell:AppsFolder\" + cfg.Path : cfg.Path));
        }
        return item;
    }

    private BitmapSource? LoadIcon(string path) =>
        ShellIcons.Load(path) is { } icon ? ShellIcons.Prepare(icon, IconPx) : null;

    /// <summary>Maps the tracker's windows onto the items: running state, window lists, and the
    /// transient icons of running apps nothing pinned claims.</summary>
    public void NotifyWindowsChanged()
    {
        foreach (var item in _pinned) item.Windows = [];
        var unclaimed = new List<TrackedWindow>();
        foreach (var w in _tracker.Windows)
        {
            var owner = _pinned.FirstOrDefault(i => Claims(i, w));
            if (owner is not null) owner.Windows.Add(w.Hwnd);
            else if (_config.ShowRunningApps && w.ProcessPath.Length > 0) unclaimed.Add(w);
        }

        // Transients keep their places and newcomers join at the end, so icons don't shuffle as
        // focus moves between apps (the tracker lists windows in z-order).
        var groups = unclaimed.GroupBy(w => w.ProcessPath, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.Select(w => w.Hwnd).ToList(), StringComparer.OrdinalIgnoreCase);
        _transients.RemoveAll(t => !groups.ContainsKey(t.ResolvedTargetPath));
        foreach (var path in groups.Keys)
            if (!_transients.Exists(t => string.Equals(t.ResolvedTargetPath, path, StringComparison.OrdinalIgnoreCase)))
                _transients.Add(MakeItem(new DockItemConfig { Kind = DockItemKind.App, Path = path }, path, transient: true));
        foreach (var t in _transients) t.Windows = groups[t.ResolvedTargetPath];

        // Running apps follow the last pinned app, ahead of a trailing separator and the Trash.
        var split = _pinned.FindLastIndex(i => i.Kind == DockItemKind.App) + 1;
        var items = _pinned.Take(split).Concat(_transients).Concat(_pinned.Skip(split)).ToList();
        foreach (var item in items)
        {
            item.WindowCount = item.Windows.Count;
            item.IsRunning = item.WindowCount > 0;
        }
        if (!items.SequenceEqual(_strip.Items))
        {
            _strip.SetItems(items);
            // Hit tests index the slots by item, so the layout must match the new list at once.
            _strip.ComputeLayout();
            _strip.UpdateHover(null);
        }
        // Windows' own minimize animation gives way to the genie only while the genie is on.
        if (_config.MinimizeAnimation) _animator.PrepareWindows(items);

        // A panel whose windows came or went closes; still rested on, it opens afresh on the next tick.
        if (_previewItem is not null && !_previewItem.Windows.SequenceEqual(_previewWindows)) ClosePreview();
        _strip.InvalidateVisual();
    }

    private static bool Claims(DockItem item, TrackedWindow w)
    {
        if (item.Kind != DockItemKind.App) return false;
        if (string.Equals(item.ResolvedTargetPath, w.ProcessPath, StringComparison.OrdinalIgnoreCase)) return true;
        // Process names may be written with or without ".exe".
        var process = Path.GetFileNameWithoutExtension(w.ProcessPath);
        return item.Config.MatchProcesses?.Exists(m =>
            string.Equals(Path.GetFileNameWithoutExtension(m), process, StringComparison.OrdinalIgnoreCase)) == true;
    }

    // ---- Screen, placement and appearance ---------------------------------------------------

    /// <summary>Whether the window lies on this dock's screen; hidden docks answer too.</summary>
    public bool OwnsWindow(nint hwnd) => Native.MonitorFromWindow(hwnd, Native.MONITOR_DEFAULTTONEAREST) == _monitor;

    public void SetScreen(Screen screen)
    {
        _screen = screen;
        ClosePreview();
        RefreshDisplayMetrics();
    }

    public void RefreshDisplayMetrics()
    {
        var scale = _scale;
        UpdateMonitorMetrics();
        // The icons were prepared for the old pixel size.
        if (scale != _scale) BuildItems();
        // Forgotten so both are redone even when the numbers look the same: WPF may have resized the
        // window behind our back, and the shell may have dropped the reservation (the tick redoes it).
        _band = default;
        _reservedPx = 0;
        Place();
    }

    private void UpdateMonitorMetrics()
    {
        // AllScreens hands out fresh objects after a display change; the device name ties them together.
        foreach (var s in Screen.AllScreens)
            if (s.DeviceName == _screen.DeviceName) { _screen = s; break; }
        var b = _screen.Bounds;
        _monitorRect = new Native.RECT(b.Left, b.Top, b.Right, b.Bottom);
        _monitor = Native.MonitorFromPoint(new Native.POINT((b.Left + b.Right) / 2, (b.Top + b.Bottom) / 2),
            Native.MONITOR_DEFAULTTONEAREST);
        _scale = _monitor != IntPtr.Zero
            && Native.GetDpiForMonitor(_monitor, Native.MDT_EFFECTIVE_DPI, out var dpi, out _) == 0 && dpi > 0
                ? dpi / 96.0
                : 1.0;
        _strip.CanvasWidth = b.Width / _scale;
    }

    /// <summary>Moves the band, and the backdrop under the slab, when either rect changed.</summary>
    private void Place()
    {
        if (_handle == IntPtr.Zero) return;
        var slabH = (int)Math.Round(_strip.SlabHeight * _scale);
        // A dock reserving its own space stands in the strip the shell granted it, or it would chase
        // the working area its reservation just shrank.
        var floor = ReservesSpace && _reservedPx > 0 ? _reservedRect.Bottom : _screen.WorkingArea.Bottom;
        var bottom = floor - (int)Math.Round(_config.ScreenMargin * _scale);
        // Fully hidden, the slab's top sits on the screen's bottom edge.
        bottom += (int)Math.Round(_hideT * (_monitorRect.Bottom - bottom + slabH));
        var band = new Native.RECT(_monitorRect.Left, bottom - (int)Math.Round(BandHeightDip * _scale), _monitorRect.Right, bottom);
        var left = band.Left + (int)Math.Round(_strip.DrawOffsetX * _scale);
        var slab = new Native.RECT(left, bottom - slabH, left + (int)Math.Round(_strip.CurrentLayout.SlabWidth * _scale), bottom);
        if (Same(band, _band) && Same(slab, _slab)) return;
        _band = band;
        _slab = slab;
        WindowEffects.MoveTogether(_backdrop.Handle, slab, _handle, band);
    }

    private static bool Same(Native.RECT a, Native.RECT b) =>
        a.Left == b.Left && a.Top == b.Top && a.Right == b.Right && a.Bottom == b.Bottom;

    private void UpdateReservation()
    {
        if (_appBar is null) return;
        var thickness = ReservesSpace ? (int)Math.Round((_strip.SlabHeight + _config.ScreenMargin * 2) * _scale) : 0;
        if (thickness == _reservedPx) return;
        _reservedPx = thickness;
        if (thickness > 0)
        {
            _appBar.Register();
            _reservedRect = _appBar.Reserve(_monitorRect, thickness);
            return;
        }
        // Disposing gives the space back; a fresh registration stays ready for a later reserve.
        _appBar.Dispose();
        _appBar = new AppBarRegistration(_handle, Native.ABE_BOTTOM);
    }

    private void UpdateVisibility()
    {
        var show = _enabled && !_fullscreen && !(_hiding && _hideT >= 1);
        if (show == _shown || _handle == IntPtr.Zero) return;
        _shown = show;
        Native.ShowWindow(_handle, show ? Native.SW_SHOWNA : Native.SW_HIDE);
        Native.ShowWindow(_backdrop.Handle, show ? Native.SW_SHOWNA : Native.SW_HIDE);
        if (show) WindowEffects.RestackDockPair(_backdrop.Handle, _handle);
        else ClosePreview();
    }

    /// <summary>Re-applies the shared config in place; hiding and the reservation follow on the next tick.</summary>
    public void ApplyConfig()
    {
        ApplyAppearance();
        BuildItems();
        Place();
    }

    private bool IsDark() => _config.Theme switch
    {
        "Dark" => true,
        "Light" => false,
        _ => WindowEffects.IsSystemInDarkMode(),
    };

    private void ApplyAppearance()
    {
        _dark = IsDark();
        _backdrop.ApplyAppearance(_dark, _config.TintOpacity, _config.CornerRadius);
        _strip.InvalidatePalette();
        _strip.InvalidateVisual();
    }

    public void ShutdownDock()
    {
        _frames.Remove(this);
        // Disposing the registration gives back any reserved space.
        _appBar?.Dispose();
        _panel.Dispose();
        _backdrop.Close();
        Close();
    }

    // ---- Frame tick -----------------------------------------------------------------------

    public int Tick(double now, double dt)
    {
        if (!_enabled || _handle == IntPtr.Zero) return DisabledMs;
        Native.GetCursorPos(out var pt);

        // Judged against the layout last drawn, which is what the cursor is actually over.
        var cx = (pt.X - _band.Left) / _scale;
        var over = IsOverDock(pt, cx);
        var inSpan = _shown && pt.X >= _slab.Left && pt.X < _slab.Right && pt.Y < _monitorRect.Bottom;
        UpdateHiding(now, pt, over || inSpan && pt.Y >= _slab.Top);
        var hideTarget = _hiding ? 1.0 : 0.0;
        _hideT = Settle(DockLayout.Approach(_hideT, hideTarget, dt, SlideSeconds), hideTarget);

        _strip.CursorOffsetFromCenter = over ? cx - _strip.DrawOffsetX - _strip.CurrentLayout.SlabWidth / 2 : null;
        var magnifyTarget = over ? 1.0 : 0.0;
        _strip.MagnifyAmount = Settle(DockLayout.Approach(_strip.MagnifyAmount, magnifyTarget, dt, MagnifySeconds), magnifyTarget);
        var bouncing = AdvanceBounces(now, dt);
        var layout = _strip.ComputeLayout();
        _strip.UpdateHover(over ? cx - _strip.DrawOffsetX : null);
        Place();
        RecordIconPositions(layout);

        UpdatePress(now);
        // The band above the slab counts as the dock here: it is the way from an icon up to its panel.
        UpdatePreview(now, pt, over, over || inSpan && pt.Y >= _band.Top);
        var facesChanged = RefreshClockFaces();
        _fullscreen = FullscreenDetector.IsFullscreenOn(in _monitorRect, _handle, _backdrop.Handle, _panelHandle, OverlayHandle);
        Restack(now);
        UpdateReservation();
        UpdateVisibility();

        var bounce = 0.0;
        foreach (var item in _strip.Items) bounce += item.BounceOffset;
        var drawn = (_strip.MagnifyAmount, _strip.CursorOffsetFromCenter, _strip.HoverIndex, bounce, _strip.SuppressLabel);
        if (drawn != _drawn || facesChanged)
        {
            _drawn = drawn;
            _strip.InvalidateVisual();
        }

        var moving = over || bouncing || _strip.MagnifyAmount != magnifyTarget || _hideT != hideTarget
                     || _pressItem is not null && !_pressFired;
        return moving ? FastMs : SlowMs;
    }

    private static double Settle(double value, double target) => Math.Abs(value - target) < 0.002 ? target : value;

    /// <summary>Over the slab, or over an icon standing above it (magnified or bouncing).</summary>
    private bool IsOverDock(Native.POINT pt, double cx)
    {
        if (!_shown || pt.Y < _band.Top || pt.Y >= _band.Bottom) return false;
        var layout = _strip.CurrentLayout;
        var lx = cx - _strip.DrawOffsetX;
        if (lx < 0 || lx > layout.SlabWidth) return false;
        if (pt.Y >= _slab.Top) return true;
        var i = _strip.HitTest(lx, 0);
        return i >= 0 && pt.Y >= _band.Bottom
            - (DockStrip.IconBottomInset + layout.Slots[i].Size + _strip.Items[i].BounceOffset) * _scale;
    }

    private void UpdateHiding(double now, Native.POINT pt, bool nearDock)
    {
        if (_config.HideMode != DockHideMode.Always || SuppressHiding || nearDock || _panel.IsOpen || _pressItem is not null
            // The cursor resting on this screen's bottom edge brings it back (the slow tick is the dwell) and keeps it up.
            || pt.Y >= _monitorRect.Bottom - 1 && pt.X >= _monitorRect.Left && pt.X < _monitorRect.Right)
        {
            _hiding = false;
            _leftAt = now;
        }
        else if (!_hiding && (now - _leftAt) * 1000 >= _config.AutoHideDelayMs)
        {
            _hiding = true;
        }
    }

    private bool AdvanceBounces(double now, double dt)
    {
        var any = false;
        foreach (var item in _strip.Items)
        {
            if (item.BounceStart == -1) continue;
            if (double.IsNaN(item.BounceStart)) item.BounceStart = now;
            var t = (now - item.BounceStart) / BounceSeconds;
            var phase = t - Math.Floor(t);
            // A window showing up ends the bounce at its next landing, not in mid-air.
            if (t >= MaxBounces || item.IsRunning && phase < dt / BounceSeconds)
            {
                item.BounceStart = -1;
                item.BounceOffset = 0;
                continue;
            }
            item.BounceOffset = BounceHeight * Math.Sin(Math.PI * phase);
            any = true;
        }
        return any;
    }

    private void RecordIconPositions(LayoutResult layout)
    {
        var originX = _band.Left + _strip.DrawOffsetX * _scale;
        var restBottom = _band.Bottom - DockStrip.IconBottomInset * _scale;
        for (var i = 0; i < _strip.Items.Count; i++)
        {
            var item = _strip.Items[i];
            var slot = layout.Slots[i];
            item.LastScreenCenterX = originX + slot.CenterX * _scale;
            item.LastScreenTopY = restBottom - (slot.Size + item.BounceOffset) * _scale;
            item.LastScreenSize = slot.Size * _scale;
        }
    }

    private bool RefreshClockFaces()
    {
        var minute = DateTime.Now.Minute;
        if (minute == _clockMinute) return false;
        _clockMinute = minute;
        var faces = _strip.Items.Where(i => i.UsesClockFace).ToList();
        foreach (var item in faces) item.Icon = ClockIcon.Current(IconPx);
        return faces.Count > 0;
    }

    private void Restack(double now)
    {
        if (!_shown) return;
        // A closed overlay is parked off-screen rather than hidden, so "open" means it covers this screen.
        var overlayOpen = OverlayHandle != IntPtr.Zero && Native.IsWindowVisible(OverlayHandle)
            && Native.GetWindowRect(OverlayHandle, out var o)
            && o.Left < _monitorRect.Right && o.Right > _monitorRect.Left && o.Top < _monitorRect.Bottom && o.Bottom > _monitorRect.Top;
        if (!overlayOpen && now - _restackedAt < RestackSeconds) return;
        _restackedAt = now;
        WindowEffects.RestackDockPair(_backdrop.Handle, _handle);
    }

    // ---- Clicks ---------------------------------------------------------------------------

    private DockItem? ItemAtCursor()
    {
        if (!Native.GetCursorPos(out var pt)) return null;
        var i = _strip.HitTest((pt.X - _band.Left) / _scale - _strip.DrawOffsetX, 0);
        return i >= 0 ? _strip.Items[i] : null;
    }

    private void OnPress()
    {
        ClosePreview();
        // A press answers the rest on this icon: no preview until the cursor moves to another one.
        _restSince = double.PositiveInfinity;
        _pressItem = ItemAtCursor();
        // NaN: the hold is timed from the next frame tick, on the clock the tick runs on.
        _pressStart = double.NaN;
        _pressFired = false;
        _frames.RequestInterval(this, FastMs);
    }

    private void UpdatePress(double now)
    {
        if (_pressItem is null || _pressFired && HoveredItem == _pressItem) return;
        // Dragged off the icon, or released somewhere the dock never heard about.
        if (HoveredItem != _pressItem) { _pressItem = null; return; }
        if (double.IsNaN(_pressStart)) _pressStart = now;
        if (!_pressItem.IsRunning || (now - _pressStart) * 1000 < _config.AppExposeHoldMs) return;
        _pressFired = true;
        AppExposeRequested?.Invoke(_pressItem.Windows);
    }

    private void OnRelease()
    {
        var item = _pressItem;
        _pressItem = null;
        // A hold that opened App Exposé has done all its release would.
        if (item is null || _pressFired || ItemAtCursor() != item) return;
        if (item.Kind == DockItemKind.Trash) Process.Start("explorer.exe", "shell:RecycleBinFolder")?.Dispose();
        else if (!item.IsRunning) Launch(item);
        else if (IsInFront(item)) Minimize(item);
        // Backwards through the z-ordered list, so the app's front window ends up in front again.
        else for (var i = item.Windows.Count - 1; i >= 0; i--) WindowTracker.Activate(item.Windows[i]);
    }

    private void Launch(DockItem item)
    {
        var cfg = item.Config;
        var app = new ShellApp(item.DisplayLabel, cfg.Path);
        try
        {
            // ShellApps.Launch logs its own failure.
            if (app.IsPackaged) { if (!ShellApps.Launch(app)) return; }
            else Process.Start(new ProcessStartInfo { FileName = cfg.Path, Arguments = cfg.Arguments ?? "", UseShellExecute = true })?.Dispose();
        }
        catch (Exception ex)
        {
            ConfigService.Log($"Launch failed for '{cfg.Path}': {ex.Message}");
            return;
        }
        if (!_config.BounceOnLaunch) return;
        // NaN: the bounce starts on the next frame tick, on the clock it is timed by.
        item.BounceStart = double.NaN;
        _frames.RequestInterval(this, FastMs);
    }

    /// <summary>The app is in front when the foreground window's process owns one of the item's windows.</summary>
    private bool IsInFront(DockItem item)
    {
        Native.GetWindowThreadProcessId(Native.GetForegroundWindow(), out var pid);
        return _tracker.Windows.Any(w => w.ProcessId == pid && item.Windows.Contains(w.Hwnd));
    }

    private void Minimize(DockItem item)
    {
        foreach (var hwnd in item.Windows.Where(h => !Native.IsIconic(h)))
        {
            if (_config.MinimizeAnimation && PlayGenie(item, hwnd)) Flown.Add(hwnd);
            // Posted, as the minimize button does: a hung app can't stall the dock.
            Native.PostMessageW(hwnd, Native.WM_SYSCOMMAND, Native.SC_MINIMIZE, IntPtr.Zero);
        }
    }

    /// <summary>The genie for a window minimizing: flies it into its icon when this dock is showing one.</summary>
    public bool TryPlayMinimize(nint hwnd)
    {
        if (Flown.Remove(hwnd)) return true;
        if (!_config.MinimizeAnimation || !_shown || _hiding) return false;
        var item = _strip.Items.FirstOrDefault(i => i.Windows.Contains(hwnd));
        return item is not null && PlayGenie(item, hwnd);
    }

    private bool PlayGenie(DockItem item, nint hwnd)
    {
        if (!_tracker.TryGetRestoredRect(hwnd, out var r)) return false;
        var size = item.LastScreenSize;
        _animator.Play(hwnd, new Rect(r.Left, r.Top, r.Width, r.Height),
            new Rect(item.LastScreenCenterX - size / 2, item.LastScreenTopY, size, size));
        return true;
    }

    // ---- Window previews ------------------------------------------------------------------

    private void UpdatePreview(double now, Native.POINT pt, bool over, bool inDock)
    {
        var hovered = HoveredItem;
        var candidate = _config.ShowWindowPreviews && hovered is { IsRunning: true } ? hovered : null;
        if (candidate != _restItem)
        {
            _restItem = candidate;
            _restSince = now;
        }

        if (_panel.IsOpen)
        {
            var pressed = (Native.GetAsyncKeyState(Native.VK_LBUTTON) & 0x8000) != 0;
            if (!_panel.ContainsScreenPoint(pt) && (!inDock || pressed && !over)) ClosePreview();
            // An open panel follows the cursor to the next running icon without a second wait, and
            // gives way on an icon with no windows.
            else if (hovered is not null && hovered != _previewItem)
            {
                if (candidate is not null) OpenPreview(candidate);
                else ClosePreview();
            }
        }
        else if (candidate is not null && _pressItem is null && (now - _restSince) * 1000 >= _config.WindowPreviewDelayMs)
        {
            OpenPreview(candidate);
        }
    }

    private void OpenPreview(DockItem item)
    {
        var windows = _tracker.Windows.Where(w => item.Windows.Contains(w.Hwnd)).ToList();
        if (windows.Count == 0) return;
        _previewItem = item;
        _previewWindows = item.Windows;
        // The panel stands where the hover label would be.
        _strip.SuppressLabel = true;
        _panel.ShowFor(_screen, windows, item.LastScreenCenterX, item.LastScreenTopY, _dark);
    }

    public void ClosePreview() => _panel.Close();
}
