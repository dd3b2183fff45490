using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using ValvoTo.Interop;
using Forms = System.Windows.Forms;

namespace ValvoTo.MenuBar;

/// <summary>
/// The bar's title menus. Windows apps have no shared menu model to read, so File, Edit, View and
/// Help stand in for the app's own menus by typing the standard Windows shortcut into its window.
/// </summary>
internal sealed class MenuBuilder
{
    /// <summary>VK_OEM_PLUS and VK_OEM_MINUS, the main-keyboard keys that Ctrl+Plus/Minus zoom with.</summary>
    private const VirtualKey OemPlus = (VirtualKey)0xBB, OemMinus = (VirtualKey)0xBD;

    /// <summary>In the order macOS writes them: ⌃⌥⇧⌘.</summary>
    private static readonly (KeyMods Mod, string Glyph, string Name)[] ModNames =
    [
        (KeyMods.Ctrl, "⌃", "Ctrl"), (KeyMods.Alt, "⌥", "Alt"),
        (KeyMods.Shift, "⇧", "Shift"), (KeyMods.Win, "⌘", "Win"),
    ];

    private readonly DockConfig _config;
    private readonly Action _openDockSettings;

    /// <summary>Build is handed the app each time, so the watcher itself is not kept.</summary>
    public MenuBuilder(DockConfig config, ActiveAppWatcher apps, Action openDockSettings)
    {
        _config = config;
        _openDockSettings = openDockSettings;
    }

    /// <summary>The menu for a bar title's id, or null for an id it doesn't know.</summary>
    public ContextMenu? Build(string menuId, nint window, ActiveApp app) => menuId switch
    {
        "apple" => Menu(
            MacMenuTheme.Item("About This PC", () => RadioControl.OpenSettings("ms-settings:about")),
            null,
            MacMenuTheme.Item("System Settings…", () => RadioControl.OpenSettings("ms-settings:")),
            MacMenuTheme.Item("Dock Settings…", _openDockSettings),
            null,
            MacMenuTheme.Item("Force Quit…", () => RadioControl.OpenSettings("taskmgr.exe")),
            null,
            MacMenuTheme.Item("Sleep",
                () => Forms.Application.SetSuspendState(Forms.PowerState.Suspend, false, false)),
            MacMenuTheme.Item("Restart…", () => ConfirmShutdown("Restart", "restart", "/r /t 0")),
            MacMenuTheme.Item("Shut Down…", () => ConfirmShutdown("Shut Down", "shut down", "/s /t 0")),
            null,
            MacMenuTheme.Item("Lock Screen", () => Native.LockWorkStation()),
            MacMenuTheme.Item("Log Out", () => Native.ExitWindowsEx(Native.EWX_LOGOFF, 0))),
        "app" => Menu(
            MacMenuTheme.Item($"Hide {app.Name}", () =>
            {
                foreach (var hwnd in WindowsOf(app.ProcessId)) Native.ShowWindow(hwnd, Native.SW_MINIMIZE);
            }),
            null,
            // A request, as the title bar's close button makes it: the app may still ask to save.
            MacMenuTheme.Item($"Quit {app.Name}", () =>
            {
                foreach (var hwnd in WindowsOf(app.ProcessId)) Native.PostMessageW(hwnd, Native.WM_CLOSE, 0, 0);
            })),
        "file" => Menu(
            Shortcut("New", window, KeyMods.Ctrl, VirtualKey.N),
            Shortcut("Open…", window, KeyMods.Ctrl, VirtualKey.O),
            null,
            Shortcut("Save", window, KeyMods.Ctrl, VirtualKey.S),
            Shortcut("Print…", window, KeyMods.Ctrl, VirtualKey.P),
            null,
            Shortcut("Close Window", window, KeyMods.Ctrl, VirtualKey.W)),
        "edit" => Menu(
            Shortcut("Undo", window, KeyMods.Ctrl, VirtualKey.Z),
            Shortcut("Redo", window, KeyMods.Ctrl, VirtualKey.Y),
            null,
            Shortcut("Cut", window, KeyMods.Ctrl, VirtualKey.X),
            Shortcut("Copy", window, KeyMods.Ctrl, VirtualKey.C),
            Shortcut("Paste", window, KeyMods.Ctrl, VirtualKey.V),
            Shortcut("Select All", window, KeyMods.Ctrl, VirtualKey.A),
            null,
            Shortcut("Find", window, KeyMods.Ctrl, VirtualKey.F)),
        "view" => Menu(
            Shortcut("Enter Full Screen", window, KeyMods.None, VirtualKey.F11),
            null,
            Shortcut("Zoom In", window, KeyMods.Ctrl, OemPlus),
            Shortcut("Zoom Out", window, KeyMods.Ctrl, OemMinus),
            Shortcut("Actual Size", window, KeyMods.Ctrl, VirtualKey.Number0)),
        "window" => Menu(
            MacMenuTheme.Item("Minimize", () => Native.ShowWindow(window, Native.SW_MINIMIZE)),
            MacMenuTheme.Item("Zoom", () => Native.ShowWindow(window,
                Native.IsZoomed(window) ? Native.SW_RESTORE : Native.SW_MAXIMIZE)),
            null,
            MacMenuTheme.Item("Bring All to Front", () =>
            {
                // EnumWindows lists front to back, so activating back to front keeps the app's own
                // stacking; the window the menu was opened for goes last and ends up on top.
                var windows = WindowsOf(app.ProcessId);
                for (int i = windows.Count - 1; i >= 0; i--) WindowTracker.Activate(windows[i]);
                WindowTracker.Activate(window);
            })),
        "help" => Menu(Shortcut("Help", window, KeyMods.None, VirtualKey.F1)),
        _ => null,
    };

    /// <summary>A null entry stands for a separator.</summary>
    private static ContextMenu Menu(params MenuItem?[] items)
    {
        var menu = MacMenuTheme.NewMenu();
        foreach (var item in items) menu.Items.Add(item ?? (object)new Separator());
        return menu;
    }

    /// <summary>
    /// Keys go to whatever has the focus, so the window the menu was opened for is brought
    /// forward first, in case the focus moved while the menu was open.
    /// </summary>
    private MenuItem Shortcut(string header, nint window, KeyMods mods, VirtualKey key) =>
        MacMenuTheme.Item(header, () =>
        {
            WindowTracker.Activate(window);
            InputSender.Send(mods, key);
        }, Gesture(mods, key));

    /// <summary>"⌃C" with MacKeyGlyphs on, "Ctrl+C" with it off.</summary>
    private string Gesture(KeyMods mods, VirtualKey key)
    {
        bool glyphs = _config.MenuBar.MacKeyGlyphs;
        var held = ModNames.Where(m => mods.HasFlag(m.Mod)).ToList();
        string name = key switch
        {
            OemPlus => glyphs ? "+" : "Plus",
            OemMinus => glyphs ? "−" : "Minus",
            VirtualKey.Number0 => "0",
            _ => key.ToString(),
        };
        return glyphs
            ? string.Concat(held.Select(m => m.Glyph)) + name
            : string.Join("+", held.Select(m => m.Name).Append(name));
    }

    /// <summary>
    /// The process's visible top-level windows that have no owner: minimizing or closing an owner
    /// takes its owned dialogs and palettes with it. Explorer's desktop and taskbars are left out:
    /// closing the desktop asks to shut Windows down.
    /// </summary>
    private static List<nint> WindowsOf(int processId)
    {
        var found = new List<nint>();
        Native.EnumWindows((hwnd, _) =>
        {
            Native.GetWindowThreadProcessId(hwnd, out var pid);
            if ((int)pid == processId && Native.IsWindowVisible(hwnd)
                && Native.GetWindow(hwnd, Native.GW_OWNER) == 0 && !FullscreenDetector.IsShellWindow(hwnd))
                found.Add(hwnd);
            return true;
        }, 0);
        return found;
    }

    private static void ConfirmShutdown(string title, string verb, string arguments)
    {
        if (MessageBox.Show($"Are you sure you want to {verb} your computer now?", title,
                MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
            return;
        Process.Start(new ProcessStartInfo("shutdown.exe", arguments) { CreateNoWindow = true })?.Dispose();
    }
}
