using System.Diagnostics;
using System.IO;
using ValvoTo.Interop;

namespace ValvoTo.MenuBar;

/// <summary>The foreground application: the bar's title, and the window its menus act on.</summary>
internal sealed record ActiveApp(string Name, int ProcessId, nint Window)
{
    public static ActiveApp None { get; } = new("", 0, 0);
}

/// <summary>
/// Follows the foreground window. The program's own windows (dock, bar, overlays, settings) never
/// become Current, so clicking the bar still names and acts on the app the user was in.
/// </summary>
internal sealed class ActiveAppWatcher : IDisposable
{
    private static readonly uint OwnPid = (uint)Environment.ProcessId;

    /// <summary>Held in a field: the hook calls it long after SetWinEventHook returns.</summary>
    private readonly Native.WinEventProc _proc;
    /// <summary>Per executable path, since FileVersionInfo reads the file.</summary>
    private readonly Dictionary<string, string> _names = new(StringComparer.OrdinalIgnoreCase);
    private IntPtr _hook;

    public ActiveApp Current { get; private set; } = ActiveApp.None;
    public event Action? Changed;

    public ActiveAppWatcher() => _proc = (_, _, hwnd, _, _, _, _) => Follow(hwnd);

    public void Start()
    {
        // Out of context, so the callback arrives on this (UI) thread.
        _hook = Native.SetWinEventHook(Native.EVENT_SYSTEM_FOREGROUND, Native.EVENT_SYSTEM_FOREGROUND,
            IntPtr.Zero, _proc, 0, 0, Native.WINEVENT_OUTOFCONTEXT | Native.WINEVENT_SKIPOWNPROCESS);
        if (_hook == IntPtr.Zero) ConfigService.Log("ActiveAppWatcher: SetWinEventHook failed.");
        Follow(Native.GetForegroundWindow());
    }

    private void Follow(IntPtr hwnd)
    {
        // The foreground is empty for a moment while activation passes between windows.
        if (hwnd == IntPtr.Zero) return;
        Native.GetWindowThreadProcessId(hwnd, out uint pid);
        if (pid == 0 || pid == OwnPid) return;
        if (Current.Window == hwnd && Current.ProcessId == (int)pid) return;

        string path = WindowTracker.ProcessPathOf(pid);
        Current = new ActiveApp(NameOf(path), (int)pid, hwnd);
        Changed?.Invoke();
    }

    private string NameOf(string path)
    {
        if (path.Length == 0) return "";
        if (_names.TryGetValue(path, out var name)) return name;
        string? description = null;
        try
        {
            description = FileVersionInfo.GetVersionInfo(path).FileDescription;
        }
        catch (Exception e)
        {
            ConfigService.Log($"ActiveAppWatcher: no version info for {path}: {e.Message}");
        }
        name = string.IsNullOrWhiteSpace(description) ? Path.GetFileNameWithoutExtension(path) : description.Trim();
        _names[path] = name;
        return name;
    }

    public void Dispose()
    {
        if (_hook != IntPtr.Zero) Native.UnhookWinEvent(_hook);
        _hook = IntPtr.Zero;
    }
}
