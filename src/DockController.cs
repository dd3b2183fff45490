using System.Text;
using System.Windows.Threading;
using ValvoTo.Interop;
using ValvoTo.MissionControl;
using Microsoft.Win32;

namespace ValvoTo;

/// <summary>
/// Owns one DisplayHost per screen that carries a Dock or a menu bar, and routes tracker, app,
/// display and hotkey events to them. Background events are marshalled onto the UI dispatcher and
/// dropped once shutdown has begun.
/// </summary>
internal sealed class DockController : IFrameSubscriber, IDisposable
{
    /// <summary>
    /// The scrim mode. Blur is the macOS default look.
    /// </summary>
    private const OverlayBackdrop ScrimStyle = OverlayBackdrop.Blur;

    private readonly FrameClock _frames;
    /// <summary>
    /// Captured at construction, so the controller must be created on the UI thread for the
    /// BeginInvoke calls below to land there.
    /// </summary>
    private readonly Dispatcher _ui = Dispatcher.CurrentDispatcher;
    private readonly WindowTracker _tracker = new();
    private readonly MinimizeAnimator _animator = new();
    private readonly MenuBar.ActiveAppWatcher _apps = new();
    private readonly HotkeyService _hotkeys = new();
    private readonly List<DisplayHost> _hosts = [];

    private DockConfig _config = new();
    private string _topology = "";
    private HotCorners? _corners;
    private SettingsWindow? _settings;
    private bool _shuttingDown;

    /// <summary>
    /// How often to poll the cursor when following it between monitors. The hot-corner evaluator
    /// rides the same tick, which is why there is no second timer.
    /// </summary>
    private const int FollowPollMs = 60;

    /// <summary>
    /// Follow-cursor debounce state: the screen the Dock may move to, and the tick time it first
    /// qualified.
    /// </summary>
    private string? _candidateDevice;
    private double _candidateSince;

    /// <summary>True while any host is exposing. Everything defers hiding on this.</summary>
    public bool OverlayOpen
    {
        get
        {
            foreach (var host in _hosts)
            {
                var expose = host.Expose;
                if (expose is not null && expose.IsOpen) return true;
            }
            return false;
        }
    }

    /// <summary>
    /// The first host is the first Dock screen when any exists, because RebuildHosts orders Dock
    /// screens before menu-bar-only screens.
    /// </summary>
    public DockWindow? PrimaryDock => _hosts.Count > 0 ? _hosts[0].Dock : null;
    public DockConfig Config => _config;

    public DockController(FrameClock frames)
    {
        _frames = frames;
    }

    public void Start()
    {
        _config = ConfigService.Load();

        _tracker.Changed += OnWindowsChanged;
        _tracker.WindowMinimizing += OnWindowMinimizing;
        _tracker.Start();

        _apps.Changed += OnActiveAppChanged;
        _apps.Start();

        SystemEvents.DisplaySettingsChanged += OnDisplaySettingsChanged;

        // Hosts are built before the hot corners exist; the first tick that reaches them comes
        // later, when the frame subscription is made.
        RebuildHosts();

        _corners = new HotCorners(() => _config.HotCorners, OnHotCorner);
        ApplyHotkeys();
        UpdateFrameSubscription();
    }

    /// <summary>Subscribes to the frame clock only when there is something to do each tick.</summary>
    private void UpdateFrameSubscription()
    {
        // Removing first keeps the controller from being registered twice when settings are
        // applied again.
        _frames.Remove(this);
        if (_config.DisplayMode == DockDisplayMode.FollowCursor || _config.HotCorners.Any)
            _frames.Add(this, FollowPollMs);
    }

    /// <summary>
    /// Registers the configured desktop hotkeys. The settings window asks back for each one to
    /// show its status.
    /// </summary>
    private void ApplyHotkeys()
    {
        _hotkeys.Register(
            "missionControl", _config.MissionControlHotkey,
            () => ToggleMissionControl(false));
        _hotkeys.Register(
            "appExpose", _config.AppExposeHotkey,
            () => ToggleMissionControl(true));
    }

    /// <summary>The result of the last registration attempt for a binding, for the settings window.</summary>
    public HotkeyState HotkeyStateOf(string id) => _hotkeys.StateOf(id);

    /// <summary>
    /// The displays the Dock should live on under the current setting. "Follow display with
    /// cursor" starts on the display under the cursor and moves itself from the frame tick.
    /// </summary>
    private List<Screen> DockScreens()
    {
        var all = Screen.AllScreens;
        var result = new List<Screen>();

        switch (_config.DisplayMode)
        {
            case DockDisplayMode.AllDisplays:
                result.AddRange(all);
                break;
            case DockDisplayMode.Specific:
                result.Add(all[ConfigService.ResolveMonitorIndex(_config.MonitorIndex)]);
                break;
            case DockDisplayMode.FollowCursor:
                // Falls back to the index resolved from -1 when the cursor position cannot be
                // read.
                result.Add(ScreenUnderCursor() ?? all[ConfigService.ResolveMonitorIndex(-1)]);
                break;
            default:
                result.Add(all[ConfigService.ResolveMonitorIndex(-1)]);
                break;
        }
        return result;
    }

    /// <summary>The screens that should get a menu bar under the current setting.</summary>
    private HashSet<string> MenuBarScreens()
    {
        // Device names are compared ignoring case here and in every other device set in this
        // class.
        var result = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        if (!_config.MenuBar.Enabled) return result;

        if (_config.MenuBar.OnEveryDisplay)
        {
            foreach (var screen in Screen.AllScreens) result.Add(screen.DeviceName);
        }
        else
        {
            result.Add(Screen.AllScreens[ConfigService.ResolveMonitorIndex(_config.MonitorIndex)].DeviceName);
        }
        return result;
    }

    private void RebuildHosts()
    {
        var screens = DockScreens();
        var menuScreens = MenuBarScreens();

        // Dock screens first, then the screens that only host a menu bar.
        var devices = new List<string>();
        foreach (var screen in screens)
            if (!devices.Contains(screen.DeviceName)) devices.Add(screen.DeviceName);
        foreach (var screen in Screen.AllScreens)
            if (menuScreens.Contains(screen.DeviceName) && !devices.Contains(screen.DeviceName))
                devices.Add(screen.DeviceName);

        var dockScreens = new HashSet<string>(screens.Select(s => s.DeviceName), StringComparer.OrdinalIgnoreCase);

        // The old hosts are disposed only after the new device list is computed, so a screen that
        // stays in the set gets a fresh host.
        TearDownHosts();

        foreach (var device in devices)
        {
            var screen = Screen.AllScreens.FirstOrDefault(s => s.DeviceName == device);
            // A screen can disappear between the snapshot above and this lookup; it is skipped
            // instead of failing.
            if (screen is null) continue;

            try
            {
                var host = new DisplayHost(_config, screen, _frames, _tracker, _animator, _apps,
                    OpenSettings, menuScreens.Contains(device));
                // A screen that is only in the set to host its menu bar must not get a Dock.
                host.Dock.DockEnabled = dockScreens.Contains(device);
                host.Dock.AppExposeRequested = ShowAppExpose;
                _hosts.Add(host);
            }
            catch (Exception e)
            {
                ConfigService.Log($"Display host failed on {device}: {e}");
            }
        }

        // Recording the signature here keeps the next DisplaySettingsChanged for the same layout
        // from triggering another rebuild.
        _topology = TopologySignature();
        // New hosts start empty, so the window list and the active app are pushed to them right
        // away.
        OnWindowsChangedCore();
        OnActiveAppChangedCore();
    }

    private void TearDownHosts()
    {
        foreach (var host in _hosts) host.Dispose();
        _hosts.Clear();
    }

    private void OnWindowsChanged() => _ui.BeginInvoke(OnWindowsChangedCore);

    private void OnWindowsChangedCore()
    {
        if (_shuttingDown) return;
        foreach (var host in _hosts) host.Dock.NotifyWindowsChanged();
    }

    private void OnActiveAppChanged() => _ui.BeginInvoke(OnActiveAppChangedCore);

    private void OnActiveAppChangedCore()
    {
        if (_shuttingDown) return;
        foreach (var host in _hosts) host.MenuBar?.NotifyActiveAppChanged();
    }

    private void OnWindowMinimizing(nint hwnd) => _ui.BeginInvoke(() =>
    {
        if (_shuttingDown) return;

        // Prefer the host that owns the window, then any host that can play the animation.
        foreach (var host in _hosts)
        {
            if (host.Dock.OwnsWindow(hwnd) && host.Dock.TryPlayMinimize(hwnd)) return;
        }
        foreach (var host in _hosts)
        {
            if (host.Dock.TryPlayMinimize(hwnd)) return;
        }
    });

    private static string TopologySignature()
    {
        var builder = new StringBuilder();
        foreach (var s in Screen.AllScreens)
            builder.Append(s.DeviceName).Append('|').Append(s.Bounds).Append('|').Append(s.Primary).Append(';');
        return builder.ToString();
    }

    private void OnDisplaySettingsChanged(object? sender, EventArgs e) =>
        _ui.BeginInvoke(() =>
        {
            if (_shuttingDown) return;

            var signature = TopologySignature();
            // DisplaySettingsChanged can fire repeatedly for a single change; an unchanged
            // signature is ignored.
            if (signature == _topology) return;
            _topology = signature;

            // Resolution or scale change on the same display set: re-measure, keep the hosts.
            if (SameDeviceSet(_hosts.Where(h => h.Dock.DockEnabled).Select(h => h.DeviceName),
                              DockScreens().Select(s => s.DeviceName)) &&
                SameDeviceSet(_hosts.Where(h => h.HasMenuBar).Select(h => h.DeviceName),
                              MenuBarScreens()))
            {
                ConfigService.Log("Display geometry changed; re-measuring in place.");
                foreach (var host in _hosts) host.RefreshDisplayMetrics();
                return;
            }

            ConfigService.Log($"Displays changed; rebuilding for {Screen.AllScreens.Length} display(s).");
            RebuildHosts();
        });

    // ---- Mission Control --------------------------------------------------

    public void ToggleMissionControl(bool appOnly)
    {
        // The hotkey and the hot corner act as a toggle: a second trigger closes every open
        // overlay instead of opening another one.
        if (OverlayOpen)
        {
            CloseOverlays();
            return;
        }

        // Process id 0 is never compared when appOnly is false, because the filter short-circuits
        // on !appOnly.
        var wantPid = appOnly ? (uint)_apps.Current.ProcessId : 0;
        ShowOverlays(w => !appOnly || w.ProcessId == wantPid);
    }

    /// <summary>App Exposé for a specific icon: this app's windows only.</summary>
    public void ShowAppExpose(IReadOnlyList<nint> windows)
    {
        if (OverlayOpen)
        {
            CloseOverlays();
            return;
        }
        if (windows.Count == 0) return;

        var wanted = new HashSet<nint>(windows);
        ShowOverlays(w => wanted.Contains(w.Hwnd));
    }

    private void ShowOverlays(Func<TrackedWindow, bool> filter)
    {
        // Any open Dock preview is closed first so it does not remain over the overlay.
        foreach (var host in _hosts) host.Dock.ClosePreview();

        var dark = IsDark();
        // Each screen gets an overlay showing only its own windows.
        var shown = false;
        foreach (var host in _hosts)
        {
            var slice = WindowsFor(host, filter);
            if (slice.Count == 0) continue;

            var overlay = host.EnsureExpose(_frames, OnOverlayChoice);
            // Unsubscribing before subscribing keeps a reused overlay from raising
            // OnOverlayDismissed twice.
            overlay.Dismissed -= OnOverlayDismissed;
            overlay.Dismissed += OnOverlayDismissed;
            overlay.ShowFor(host.Dock.Screen, slice, dark, ScrimStyle);
            shown = true;
        }

        // When no screen had a window to show, hiding is not suppressed, because no dismissal
        // would ever clear the flag.
        if (!shown)
        {
            ConfigService.Log("Mission Control: nothing to show.");
            return;
        }

        // Docks stay visible while any overlay is open; OnOverlayDismissed clears this only after
        // the last overlay closes.
        foreach (var host in _hosts) host.Dock.SuppressHiding = true;
    }

    /// <summary>
    /// The windows an overlay on this host's screen should get from one snapshot of the tracker.
    /// A window is assigned to exactly one host, so per-screen overlays never compete to lay out
    /// the same window.
    /// </summary>
    private List<TrackedWindow> WindowsFor(DisplayHost host, Func<TrackedWindow, bool> filter)
    {
        var list = new List<TrackedWindow>();
        var seen = new HashSet<nint>();
        foreach (var window in _tracker.Windows)
        {
            if (window.IsMinimized || IsCloaked(window.Hwnd)) continue;
            if (_config.MissionControlCurrentDesktopOnly &&
                !VirtualDesktops.IsOnCurrentDesktop(window.Hwnd)) continue;
            // Only windows that belong to this host's screen.
            if (!host.Dock.OwnsWindow(window.Hwnd)) continue;
            // The filter runs before seen.Add, so a window rejected by the filter is never
            // recorded as seen.
            if (!filter(window) || !seen.Add(window.Hwnd)) continue;
            list.Add(window);
        }
        return list;
    }

    /// <summary>
    /// True for DWM-cloaked windows, such as those on other virtual desktops and hidden UWP
    /// shells.
    /// </summary>
    internal static bool IsCloaked(nint hwnd)
    {
        // The call succeeds with 0 (S_OK). If the attribute cannot be read, the window is treated
        // as not cloaked and stays in the list.
        return Native.DwmGetWindowAttribute(hwnd, (int)Native.DWMWA_CLOAKED, out var cloaked, 4) == 0
               && cloaked != 0;
    }

    private void CloseOverlays()
    {
        foreach (var host in _hosts) host.Expose?.BeginClose();
    }

    private void OnOverlayDismissed()
    {
        // With several per-screen overlays, each one fires its own dismissal; docks are released
        // only once all of them have closed.
        if (OverlayOpen) return;
        foreach (var host in _hosts) host.Dock.SuppressHiding = false;
    }

    private void OnOverlayChoice(nint hwnd)
    {
        // Close first so the window is no longer topmost when it comes forward.
        CloseOverlays();
        WindowTracker.Activate(hwnd);
    }

    // ---- Hot corners ------------------------------------------------------

    private void OnHotCorner(HotCornerAction action, Screen? screen)
    {
        switch (action)
        {
            case HotCornerAction.MissionControl:
                ToggleMissionControl(false);
                break;
            case HotCornerAction.AppExpose:
                ToggleMissionControl(true);
                break;
            case HotCornerAction.ShowDesktop:
                InputSender.Send(KeyMods.Win, VirtualKey.D);
                break;
            case HotCornerAction.LockScreen:
                Native.LockWorkStation();
                break;
            case HotCornerAction.Launchpad:
            case HotCornerAction.Spotlight:
                ConfigService.Log($"Hot corner: {action} is not built yet.");
                break;
        }
    }

    private bool IsDark() => _config.Theme switch
    {
        "Dark" => true,
        "Light" => false,
        _ => WindowEffects.IsSystemInDarkMode()
    };

    // ---- Frame tick: follow-cursor routing and hot corners ----------------

    public int Tick(double now, double dt)
    {
        // If the cursor position cannot be read, this tick does nothing and the poll interval is
        // kept.
        if (!Native.GetCursorPos(out var point)) return FollowPollMs;

        _corners?.Update(now, point);

        if (_config.DisplayMode != DockDisplayMode.FollowCursor || _hosts.Count == 0)
            return FollowPollMs;
        var cursorScreen = Screen.FromPoint(new System.Drawing.Point(point.X, point.Y));
        // FollowCursor keeps exactly one dock, on the first host.
        var host = _hosts[0];
        if (cursorScreen.DeviceName == host.DeviceName)
        {
            _candidateDevice = null;
            return FollowPollMs;
        }

        // Only a cursor at the candidate's own bottom edge counts. Otherwise dragging a window by
        // its title bar across a monitor row drags the Dock along with it.
        var scale = ScaleOf(cursorScreen);
        // The edge zone is one icon size in physical pixels; for example, a 48 icon at 150% scale
        // gives a 72 px band above the bottom edge.
        var zone = _config.IconSize * scale;
        var atBottom = point.Y >= cursorScreen.Bounds.Bottom - zone;
        if (!atBottom)
        {
            _candidateDevice = null;
            return FollowPollMs;
        }

        // A new candidate starts the delay clock; the Dock moves only after the cursor has stayed
        // at that screen's bottom for DisplaySwitchDelayMs.
        if (_candidateDevice != cursorScreen.DeviceName)
        {
            _candidateDevice = cursorScreen.DeviceName;
            _candidateSince = now;
            return FollowPollMs;
        }

        // now is in seconds, hence the ×1000 to compare it with the millisecond delay.
        if ((now - _candidateSince) * 1000.0 < _config.DisplaySwitchDelayMs)
            return FollowPollMs;

        // Cleared after the move so the next switch has to wait the full delay again.
        _candidateDevice = null;
        host.Retarget(cursorScreen);
        return FollowPollMs;
    }

    private static Screen? ScreenUnderCursor()
    {
        return Native.GetCursorPos(out var point)
            ? Screen.FromPoint(new System.Drawing.Point(point.X, point.Y))
            : null;
    }

    private static double ScaleOf(Screen screen)
    {
        // The DPI is looked up from the monitor at the screen's center point. If the lookup fails,
        // the scale falls back to 1.0, which is 96 DPI.
        var monitor = Native.MonitorFromPoint(
            new Native.POINT((screen.Bounds.Left + screen.Bounds.Right) / 2,
                             (screen.Bounds.Top + screen.Bounds.Bottom) / 2),
            Native.MONITOR_DEFAULTTONEAREST);
        return monitor != IntPtr.Zero &&
               Native.GetDpiForMonitor(monitor, Native.MDT_EFFECTIVE_DPI, out var dpiX, out _) == 0 &&
               dpiX > 0
            ? dpiX / 96.0
            : 1.0;
    }

    // ---- Settings ---------------------------------------------------------

    /// <summary>
    /// Opens the Settings window, or brings the existing one forward.
    /// </summary>
    public void OpenSettings()
    {
        if (_settings is not null)
        {
            _settings.Activate();
            return;
        }

        _settings = new SettingsWindow(_config, ApplyConfig, HotkeyStateOf);
        // Clearing the field on close lets the next OpenSettings create a new window rather than
        // activating a closed one.
        _settings.Closed += (_, _) => _settings = null;
        _settings.Show();
    }

    private void ApplyConfig()
    {
        // The config is saved before it is applied, so the settings persist even if the rebuild
        // fails.
        ConfigService.Save(_config);

        // Rebuild when the display set or the menu bar's screens change: those need new hosts.
        // Everything else applies in place.
        var needsRebuild =
            !SameDeviceSet(_hosts.Where(h => h.Dock.DockEnabled).Select(h => h.DeviceName),
                           DockScreens().Select(s => s.DeviceName)) ||
            !SameDeviceSet(_hosts.Where(h => h.HasMenuBar).Select(h => h.DeviceName),
                           MenuBarScreens());

        if (needsRebuild)
        {
            RebuildHosts();
        }
        else
        {
            foreach (var host in _hosts)
            {
                host.Dock.ApplyConfig();
                host.MenuBar?.ApplyConfig(_config);
            }
        }

        ApplyHotkeys();
        UpdateFrameSubscription();
    }

    private static bool SameDeviceSet(IEnumerable<string> a, IEnumerable<string> b)
    {
        var left = new HashSet<string>(a, StringComparer.OrdinalIgnoreCase);
        var right = new HashSet<string>(b, StringComparer.OrdinalIgnoreCase);
        return left.SetEquals(right);
    }

    public void ReloadItems()
    {
        foreach (var host in _hosts) host.Dock.RebuildItems();
    }

    public void Dispose()
    {
        if (_shuttingDown) return;
        _shuttingDown = true;
        // Closed first, while the hosts are up: closing commits a shortcut typed in it, which
        // applies the config in place rather than rebuilding torn-down hosts.
        _settings?.Close();
        _settings = null;

        SystemEvents.DisplaySettingsChanged -= OnDisplaySettingsChanged;
        _frames.Remove(this);
        _hotkeys.Dispose();
        TearDownHosts();
        _tracker.Dispose();
        _apps.Dispose();
        _animator.Dispose();
    }
}
