using System;
using System.Windows;
using System.Windows.Forms;
using ValvoTo.Interop;

namespace ValvoTo;

/// <summary>
/// One visible dock/menu-bar/overlay set (legacy single-dock config or a per-display role).
/// </summary>
internal sealed class DisplayHost : IDisposable
{
    public DockWindow Dock { get; }
    public MenuBar.MenuBarWindow? MenuBar { get; private set; }
    public MissionControl.MissionControlOverlay? Expose { get; private set; }

    /// <summary>
    /// The overlay is created lazily once per host and reused; onChosen is attached only on first
    /// creation.
    /// </summary>
    public MissionControl.MissionControlOverlay? EnsureExpose(FrameClock frames, Action<IntPtr> onChosen)
    {
        if (Expose is not null) return Expose;
        Expose = new MissionControl.MissionControlOverlay(frames);
        Expose.WindowChosen += onChosen;
        Expose.Prime();
        // The dock is given the overlay handle only once that overlay exists.
        Dock.OverlayHandle = new System.Windows.Interop.WindowInteropHelper(Expose).Handle;
        return Expose;
    }

    public string DeviceName { get; private set; }

    public DisplayHost(DockConfig config, Screen screen, FrameClock frames,
        WindowTracker tracker, MinimizeAnimator animator, MenuBar.ActiveAppWatcher apps, Action openSettings,
        bool withMenuBar)
    {
        DeviceName = screen.DeviceName;
        Dock = new DockWindow(config, screen, frames, tracker, animator, openSettings);
        // The dock is shown before the menu bar is attempted, so a failed bar still leaves a
        // visible dock.
        Dock.Show();
        if (withMenuBar)
        {
            try
            {
                MenuBar = new MenuBar.MenuBarWindow(config, screen, frames, apps, openSettings);
                MenuBar.Show();
            }
            catch (Exception ex)
            {
                // A bar that can't start must not cost the whole host — the dock
                // is the primary surface and is already shown.
                ConfigService.Log($"Menu bar failed to start on {screen.DeviceName}: {ex}");
                MenuBar = null;
            }
        }
    }

    /// <summary>True when this role actually drew a bar (withMenuBar asked AND the
    /// bar started).</summary>
    public bool HasMenuBar => MenuBar is not null;

    public void RefreshDisplayMetrics()
    {
        Dock.RefreshDisplayMetrics();
        MenuBar?.RefreshDisplayMetrics();
    }

    /// <summary>
    /// Only the dock moves; the menu bar and overlay keep the screen they were created on.
    /// </summary>
    public void Retarget(Screen screen)
    {
        DeviceName = screen.DeviceName;
        Dock.SetScreen(screen);
    }

    public void Dispose()
    {
        // Shut each surface down independently so one failure can't leak the
        // others.
        try { Expose?.Dispose(); } catch (Exception ex) { ConfigService.Log($"Overlay teardown failed on {DeviceName}: {ex}"); }
        Expose = null;
        try { MenuBar?.ShutdownBar(); } catch (Exception ex) { ConfigService.Log($"Menu bar teardown failed on {DeviceName}: {ex}"); }
        MenuBar = null;
        try { Dock.ShutdownDock(); } catch (Exception ex) { ConfigService.Log($"Dock teardown failed on {DeviceName}: {ex}"); }
    }
}
