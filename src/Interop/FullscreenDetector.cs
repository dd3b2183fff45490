using System.Text;

namespace ValvoTo.Interop;

/// <summary>Tells whether a full-screen app (a game, a video, a presentation) owns a monitor.</summary>
internal static class FullscreenDetector
{
    /// <summary>The desktop and taskbars cover the monitor too, but are not full-screen apps.</summary>
    private static readonly string[] ShellClasses = ["Progman", "WorkerW", "Shell_TrayWnd", "Shell_SecondaryTrayWnd"];

    /// <summary>The desktop or a taskbar: the shell's own windows, not an app's.</summary>
    internal static bool IsShellWindow(IntPtr hwnd)
    {
        var cls = new StringBuilder(64);
        Native.GetClassNameW(hwnd, cls, cls.Capacity);
        return ShellClasses.Contains(cls.ToString());
    }

    public static bool IsFullscreenOn(in Native.RECT monitor, params IntPtr[] ignore)
    {
        IntPtr fg = Native.GetForegroundWindow();
        if (fg == IntPtr.Zero || Array.IndexOf(ignore, fg) >= 0
            || fg == Native.GetShellWindow() || fg == Native.GetDesktopWindow()) return false;
        Native.GetWindowThreadProcessId(fg, out uint pid);
        if (pid == (uint)Environment.ProcessId) return false;
        // A maximized window overhangs its monitor by its frame, yet is no full-screen app.
        if (IsShellWindow(fg) || Native.IsZoomed(fg)) return false;
        return Native.GetWindowRect(fg, out var r)
               && r.Left <= monitor.Left && r.Top <= monitor.Top && r.Right >= monitor.Right && r.Bottom >= monitor.Bottom;
    }
}
