using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Threading;
using ValvoTo.Interop;

namespace ValvoTo;

/// <summary>One top-level application window as the tracker last saw it.</summary>
internal sealed class TrackedWindow
{
    public nint Hwnd { get; init; }
    public uint ProcessId { get; init; }
    public string ProcessPath { get; init; } = "";
    public string Title { get; init; } = "";
    public bool IsMinimized { get; init; }
}

/// <summary>
/// The desktop's application windows, kept current from WinEvents. Events only mark the list
/// stale; one EnumWindows scan per burst rebuilds it, so a window opening (create, show, name
/// change, foreground in quick succession) costs one scan.
/// </summary>
internal sealed class WindowTracker : IDisposable
{
    private const int BurstMs = 80;
    private static readonly uint OwnPid = (uint)Environment.ProcessId;

    /// <summary>Held in a field: the hooks call it long after SetWinEventHook returns, so the
    /// delegate must outlive any GC.</summary>
    private readonly Native.WinEventProc _proc;
    private readonly List<IntPtr> _hooks = [];
    private readonly DispatcherTimer _burst = new(DispatcherPriority.Background) { Interval = TimeSpan.FromMilliseconds(BurstMs) };
    private readonly StringBuilder _title = new(512);
    private Dictionary<nint, TrackedWindow> _known = [];
    private Dictionary<uint, string> _paths = [];
    private readonly Dictionary<nint, Native.RECT> _restored = [];

    /// <summary>Z-order, front first. Replaced whole, never changed in place.</summary>
    public IReadOnlyList<TrackedWindow> Windows { get; private set; } = Array.Empty<TrackedWindow>();

    public event Action? Changed;
    public event Action<nint>? WindowMinimizing;

    public WindowTracker()
    {
        _proc = OnWinEvent;
        _burst.Tick += (_, _) => { _burst.Stop(); Scan(); };
    }

    public void Start()
    {
        // Out of context: the callbacks arrive through this (UI) thread's message loop, so every
        // event below is raised on the UI thread.
        Hook(Native.EVENT_SYSTEM_FOREGROUND, Native.EVENT_SYSTEM_FOREGROUND);
        Hook(Native.EVENT_SYSTEM_MOVESIZEEND, Native.EVENT_SYSTEM_MOVESIZEEND);
        Hook(Native.EVENT_SYSTEM_MINIMIZESTART, Native.EVENT_SYSTEM_MINIMIZEEND);
        // Create, destroy, show and hide are consecutive event ids, so one hook takes all four.
        Hook(Native.EVENT_OBJECT_CREATE, Native.EVENT_OBJECT_HIDE);
        Hook(Native.EVENT_OBJECT_NAMECHANGE, Native.EVENT_OBJECT_NAMECHANGE);
        // A desktop switch or a Store app suspending or coming back cloaks or uncloaks its windows.
        Hook(Native.EVENT_OBJECT_CLOAKED, Native.EVENT_OBJECT_UNCLOAKED);
        Scan();
    }

    private void Hook(uint min, uint max)
    {
        var hook = Native.SetWinEventHook(min, max, IntPtr.Zero, _proc, 0, 0,
            Native.WINEVENT_OUTOFCONTEXT | Native.WINEVENT_SKIPOWNPROCESS);
        if (hook == IntPtr.Zero) ConfigService.Log($"WindowTracker: SetWinEventHook 0x{min:X}-0x{max:X} failed.");
        else _hooks.Add(hook);
    }

    /// <summary>The window's rect the last time it was seen not minimized, in screen pixels.</summary>
    public bool TryGetRestoredRect(nint hwnd, out Native.RECT rect) => _restored.TryGetValue(hwnd, out rect);

    private void OnWinEvent(IntPtr hook, uint type, IntPtr hwnd, int idObject, int idChild, uint thread, uint time)
    {
        if (idObject != Native.OBJID_WINDOW || idChild != Native.CHILDID_SELF || hwnd == IntPtr.Zero) return;
        bool tracked = _known.ContainsKey(hwnd);
        // Tooltips, menus and hidden helper windows come and go all the time; only events that
        // can change the list start a scan.
        if (!tracked && !Qualifies(hwnd, out _, out _)) return;

        // Raised at once: by the time the scan runs the minimize animation is over.
        if (type == Native.EVENT_SYSTEM_MINIMIZESTART && tracked) WindowMinimizing?.Invoke(hwnd);
        // A window the user just brought forward or moved is where it will be minimized from.
        if (type is Native.EVENT_SYSTEM_FOREGROUND or Native.EVENT_SYSTEM_MOVESIZEEND && !Native.IsIconic(hwnd) && Native.GetWindowRect(hwnd, out var rect))
            _restored[hwnd] = rect;

        if (!_burst.IsEnabled) _burst.Start();
    }

    private void Scan()
    {
        var list = new List<TrackedWindow>();
        var known = new Dictionary<nint, TrackedWindow>();
        var paths = new Dictionary<uint, string>();
        Native.EnumWindows((hwnd, _) =>
        {
            if (!Qualifies(hwnd, out uint pid, out string title)) return true;
            if (!paths.TryGetValue(pid, out var path))
                paths[pid] = path = _paths.TryGetValue(pid, out var cached) ? cached : ProcessPathOf(pid);
            var window = new TrackedWindow
            {
                Hwnd = hwnd, ProcessId = pid, ProcessPath = path, Title = title,
                IsMinimized = Native.IsIconic(hwnd),
            };
            if (!window.IsMinimized && Native.GetWindowRect(hwnd, out var rect)) _restored[hwnd] = rect;
            list.Add(window);
            known[hwnd] = window;
            return true;
        }, IntPtr.Zero);

        // Only live pids stay cached, so a reused pid is looked up afresh.
        _paths = paths;
        foreach (var gone in _restored.Keys.Where(h => !known.ContainsKey(h)).ToList()) _restored.Remove(gone);

        // Z-order moves on every focus change; only a window coming, going or changing state is a
        // change worth telling the Dock about.
        bool changed = known.Count != _known.Count || known.Values.Any(w =>
            !_known.TryGetValue(w.Hwnd, out var old) || old.Title != w.Title || old.IsMinimized != w.IsMinimized);
        _known = known;
        Windows = list.ToArray();
        if (changed) Changed?.Invoke();
    }

    /// <summary>Visible, not cloaked, unowned, not a tool window, not ours, and titled or forced onto the taskbar.</summary>
    private bool Qualifies(IntPtr hwnd, out uint pid, out string title)
    {
        pid = 0;
        title = "";
        // The shell's desktop window is visible, unowned and titled "Program Manager"; the shell's
        // hidden windows (the text-input host, suspended Store apps' frames) are visible but cloaked.
        if (!Native.IsWindowVisible(hwnd) || Native.GetWindow(hwnd, Native.GW_OWNER) != IntPtr.Zero ||
            hwnd == Native.GetShellWindow() || DockController.IsCloaked(hwnd)) return false;
        long exStyle = Native.GetWindowLongPtr(hwnd, Native.GWL_EXSTYLE);
        if ((exStyle & Native.WS_EX_TOOLWINDOW) != 0) return false;
        Native.GetWindowThreadProcessId(hwnd, out pid);
        if (pid == OwnPid) return false;
        _title.Clear();
        Native.GetWindowTextW(hwnd, _title, _title.Capacity);
        title = _title.ToString();
        return title.Length > 0 || (exStyle & Native.WS_EX_APPWINDOW) != 0;
    }

    /// <summary>
    /// The process's executable, or "" when it can't be opened. The limited right also answers
    /// for elevated processes.
    /// </summary>
    internal static string ProcessPathOf(uint pid)
    {
        var process = Native.OpenProcess(Native.PROCESS_QUERY_LIMITED_INFORMATION, false, pid);
        if (process == IntPtr.Zero) return "";
        try
        {
            var buffer = new StringBuilder(1024);
            uint size = (uint)buffer.Capacity;
            return Native.QueryFullProcessImageName(process, 0, buffer, ref size) ? buffer.ToString() : "";
        }
        finally
        {
            Native.CloseHandle(process);
        }
    }

    /// <summary>Restores a minimized window and brings it to the front.</summary>
    public static void Activate(nint hwnd)
    {
        if (Native.IsIconic(hwnd)) Native.ShowWindow(hwnd, Native.SW_RESTORE);
        if (Native.GetForegroundWindow() == hwnd) return;

        // Windows lets a background process take the foreground only if it sent the last input.
        // An empty mouse input makes this process that sender without any window seeing a key: an
        // Alt tap would put the target's menu bar into menu mode and swallow a shortcut sent next.
        var input = new[] { new Native.INPUT { type = Native.INPUT_MOUSE } };
        Native.SendInput(1, input, Marshal.SizeOf<Native.INPUT>());
        Native.SetForegroundWindow(hwnd);
    }

    public void Dispose()
    {
        _burst.Stop();
        foreach (var hook in _hooks) Native.UnhookWinEvent(hook);
        _hooks.Clear();
    }
}
