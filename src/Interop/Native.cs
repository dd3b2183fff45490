/*
 * Gathers the platform declarations the rest of the program calls through: message, key, style and
 * flag constants, the structs those calls read and write, three shell COM interfaces, and extern
 * entry points into user32, shcore, dwmapi, gdi32, kernel32, shell32 and ole32. The class holds no
 * mutable state. Apart from the two window-long wrappers, which pick an entry point by pointer
 * size, each call goes straight to the native function. Callers such as AppBarRegistration,
 * FullscreenDetector, HotkeyService and InputSender build the structs here, pass them by ref or by
 * value, and read results back from the same structs or from out parameters.
 */
using System.Runtime.InteropServices;
using System.Text;

namespace ValvoTo.Interop;

/// <summary>
/// Every Win32, DWM and shell call the program makes, with the constants and structs they take.
/// </summary>
internal static class Native
{
    // ---- Messages (switch cases need const int) ------------------------------------------

    public const int WM_CLOSE = 0x0010;
    public const int WM_SETTINGCHANGE = 0x001A;
    public const int WM_MOUSEACTIVATE = 0x0021;
    public const int WM_DISPLAYCHANGE = 0x007E;
    public const int WM_SYSCOMMAND = 0x0112;
    public const int WM_MOUSEMOVE = 0x0200;
    public const int WM_LBUTTONDOWN = 0x0201;
    public const int WM_LBUTTONUP = 0x0202;
    public const int WM_RBUTTONUP = 0x0205;
    public const int WM_MOUSELEAVE = 0x02A3;
    public const int WM_DPICHANGED = 0x02E0;
    /// <summary>
    /// HotkeyService's window hook compares each message with this; wParam then carries the id
    /// given to RegisterHotKey, which it matches against Binding.Number.
    /// </summary>
    public const int WM_HOTKEY = 0x0312;
    /// <summary>
    /// Returned from a WM_MOUSEACTIVATE handler, this tells Windows to pass the click on without
    /// activating the window.
    /// </summary>
    public const int MA_NOACTIVATE = 3;
    public const int SC_MINIMIZE = 0xF020;

    // ---- Keys ----------------------------------------------------------------------------

    public const int VK_LBUTTON = 0x01;
    /// <summary>
    /// These stay int for switch cases and GetAsyncKeyState; as constants within ushort range they
    /// also convert implicitly into InputSender's (KeyMods, ushort) table without a cast.
    /// </summary>
    public const int VK_RBUTTON = 0x02;
    public const int VK_SHIFT = 0x10;
    public const int VK_CONTROL = 0x11;
    public const int VK_MENU = 0x12;
    public const int VK_ESCAPE = 0x1B;
    /// <summary>
    /// InputSender sends the Win modifier as the left Windows key, so Win+D goes out as VK_LWIN
    /// down, D down, D up, VK_LWIN up.
    /// </summary>
    public const int VK_LWIN = 0x5B;

    public const uint INPUT_MOUSE = 0;
    /// <summary>
    /// Set in INPUT.type so SendInput reads the union's ki member; INPUT_MOUSE would make it read
    /// mi.
    /// </summary>
    public const uint INPUT_KEYBOARD = 1;
    /// <summary>
    /// A KEYBDINPUT with dwFlags 0 is a key press; with this flag it is the matching release.
    /// </summary>
    public const uint KEYEVENTF_KEYUP = 0x0002;
    /// <summary>
    /// ORed onto the modifier mask passed to RegisterHotKey so that holding the chord down yields
    /// one WM_HOTKEY rather than a stream of auto-repeats.
    /// </summary>
    public const uint MOD_NOREPEAT = 0x4000;

    // ---- Window styles, placement and show states -----------------------------------------

    public const int GWL_EXSTYLE = -20;
    /// <summary>
    /// Declared long so a style read through GetWindowLongPtr can be combined with them by | and
    /// &amp; ~ and written back through SetWindowLongPtr without casts.
    /// </summary>
    public const long WS_EX_TRANSPARENT = 0x00000020;
    public const long WS_EX_TOOLWINDOW = 0x00000080;
    public const long WS_EX_APPWINDOW = 0x00040000;
    public const long WS_EX_LAYERED = 0x00080000;
    public const long WS_EX_NOACTIVATE = 0x08000000;
    public const uint GW_OWNER = 4;
    public const uint LWA_ALPHA = 0x00000002;

    /// <summary>
    /// Passed as insertAfter to SetWindowPos or DeferWindowPos to place the window above all
    /// non-topmost windows.
    /// </summary>
    public static readonly IntPtr HWND_TOPMOST = new(-1);
    /// <summary>
    /// As the target of PostMessageW or SendMessageTimeoutW, this addresses every top-level window.
    /// </summary>
    public static readonly IntPtr HWND_BROADCAST = new(0xFFFF);

    /// <summary>
    /// These flags combine with |; SWP_NOSIZE and SWP_NOMOVE make SetWindowPos ignore cx/cy and
    /// x/y, so a pure z-order change can pass zeros.
    /// </summary>
    public const uint SWP_NOSIZE = 0x0001;
    public const uint SWP_NOMOVE = 0x0002;
    public const uint SWP_NOZORDER = 0x0004;
    public const uint SWP_NOACTIVATE = 0x0010;
    public const uint SWP_SHOWWINDOW = 0x0040;
    public const uint SWP_HIDEWINDOW = 0x0080;

    public const int SW_HIDE = 0;
    public const int SW_MAXIMIZE = 3;
    public const int SW_MINIMIZE = 6;
    public const int SW_SHOWNA = 8;
    public const int SW_RESTORE = 9;

    /// <summary>
    /// Asks TrackMouseEvent for a single WM_MOUSELEAVE; the request ends when that message arrives
    /// and has to be made again after the pointer re-enters.
    /// </summary>
    public const uint TME_LEAVE = 0x00000002;
    /// <summary>
    /// With SendMessageTimeoutW, the call returns at once instead of waiting out the timeout when
    /// the receiving window is not responding.
    /// </summary>
    public const uint SMTO_ABORTIFHUNG = 0x0002;

    // ---- Monitors ------------------------------------------------------------------------

    public const uint MONITOR_DEFAULTTONEAREST = 2;
    /// <summary>
    /// Asks GetDpiForMonitor for the DPI the user's scale setting gives the monitor, where 96 means
    /// 100 percent.
    /// </summary>
    public const int MDT_EFFECTIVE_DPI = 0;

    // ---- App bars ------------------------------------------------------------------------

    public const uint ABM_NEW = 0;
    /// <summary>
    /// AppBarRegistration sends these in order: ABM_NEW once on Register, ABM_QUERYPOS then
    /// ABM_SETPOS on each Reserve, and ABM_REMOVE on Dispose.
    /// </summary>
    public const uint ABM_REMOVE = 1;
    public const uint ABM_QUERYPOS = 2;
    public const uint ABM_SETPOS = 3;
    /// <summary>
    /// AppBarRegistration compares its edge only with ABE_TOP; any other value is laid out as a
    /// bottom strip.
    /// </summary>
    public const uint ABE_TOP = 1;
    public const uint ABE_BOTTOM = 3;

    // ---- WinEvents -----------------------------------------------------------------------

    public const uint EVENT_SYSTEM_FOREGROUND = 0x0003;
    /// <summary>
    /// Event ids for SetWinEventHook, which delivers every event between its eventMin and eventMax,
    /// so a single event is hooked by passing its id as both bounds.
    /// </summary>
    public const uint EVENT_SYSTEM_MOVESIZEEND = 0x000B;
    public const uint EVENT_SYSTEM_MINIMIZESTART = 0x0016;
    public const uint EVENT_SYSTEM_MINIMIZEEND = 0x0017;
    public const uint EVENT_OBJECT_CREATE = 0x8000;
    public const uint EVENT_OBJECT_HIDE = 0x8003;
    public const uint EVENT_OBJECT_NAMECHANGE = 0x800C;
    public const uint EVENT_OBJECT_CLOAKED = 0x8017;
    public const uint EVENT_OBJECT_UNCLOAKED = 0x8018;
    /// <summary>
    /// WINEVENT_OUTOFCONTEXT delivers callbacks through the hooking thread's message loop, so that
    /// thread has to pump messages; SKIPOWNPROCESS drops events raised by this process's own
    /// windows.
    /// </summary>
    public const uint WINEVENT_OUTOFCONTEXT = 0x0000;
    public const uint WINEVENT_SKIPOWNPROCESS = 0x0002;
    /// <summary>
    /// A WinEvent about a window itself has idObject OBJID_WINDOW and idChild CHILDID_SELF; other
    /// values describe parts inside it, such as the caret or a scroll bar.
    /// </summary>
    public const int OBJID_WINDOW = 0;
    public const int CHILDID_SELF = 0;

    /// <summary>
    /// The delegate given to SetWinEventHook has to stay referenced from managed code until
    /// UnhookWinEvent, because native code holds only a function pointer and the collector may
    /// reclaim an unreferenced delegate.
    /// </summary>
    public delegate void WinEventProc(IntPtr hook, uint eventType, IntPtr hwnd, int idObject, int idChild,
        uint eventThread, uint eventTime);
    /// <summary>
    /// EnumWindows keeps calling back while this returns true and stops at the first false.
    /// </summary>
    public delegate bool EnumWindowsProc(IntPtr hwnd, IntPtr lParam);

    // ---- Processes and sessions ----------------------------------------------------------

    public const uint PROCESS_QUERY_LIMITED_INFORMATION = 0x1000;
    /// <summary>
    /// Zero, so ExitWindowsEx given this flag alone signs the user out rather than shutting down or
    /// restarting.
    /// </summary>
    public const uint EWX_LOGOFF = 0x00000000;

    // ---- DWM -----------------------------------------------------------------------------

    public const int DWMWA_TRANSITIONS_FORCEDISABLED = 3;
    /// <summary>
    /// DwmGetWindowAttribute reports a nonzero value for this when DWM has cloaked the window,
    /// which can be the case even while IsWindowVisible returns true.
    /// </summary>
    public const uint DWMWA_CLOAKED = 14;
    public const int DWMWA_WINDOW_CORNER_PREFERENCE = 33;
    /// <summary>
    /// Values written through DwmSetWindowAttribute with DWMWA_WINDOW_CORNER_PREFERENCE, passed by
    /// ref as a 4-byte int.
    /// </summary>
    public const int DWMWCP_DONOTROUND = 1;
    public const int DWMWCP_ROUND = 2;
    public const int DWMWCP_ROUNDSMALL = 3;

    /// <summary>
    /// These bits tell DwmUpdateThumbnailProperties which fields of DWM_THUMBNAIL_PROPERTIES to
    /// apply; fields whose bit is clear are ignored.
    /// </summary>
    public const uint DWM_TNP_RECTDESTINATION = 0x00000001;
    public const uint DWM_TNP_OPACITY = 0x00000004;
    public const uint DWM_TNP_VISIBLE = 0x00000008;
    public const uint DWM_TNP_SOURCECLIENTAREAONLY = 0x00000010;

    /// <summary>
    /// The Attrib of WINDOWCOMPOSITIONATTRIBDATA when pvData points to an ACCENT_POLICY and cbData
    /// holds that struct's size.
    /// </summary>
    public const int WCA_ACCENT_POLICY = 19;

    // ---- Shell ---------------------------------------------------------------------------

    public const uint SIGDN_NORMALDISPLAY = 0x00000000;
    /// <summary>
    /// Choose the form of name that IShellItem.GetDisplayName returns; the string it hands back in
    /// ppszName is allocated by the shell and freed with CoTaskMemFree.
    /// </summary>
    public const uint SIGDN_DESKTOPABSOLUTEPARSING = 0x80028000;
    /// <summary>
    /// Passed by ref to IShellItem.BindToHandler to bind a folder item to an IEnumShellItems over
    /// its children.
    /// </summary>
    public static readonly Guid BHID_EnumItems = new("94f60519-2850-4924-aa5a-d15e84868039");

    [Flags]
    public enum SIIGBF
    {
        /// <summary>
        /// Flags for IShellItemImageFactory.GetImage: BIGGERSIZEOK lets it return an image larger
        /// than asked for, and ICONONLY keeps it from producing a thumbnail.
        /// </summary>
        BIGGERSIZEOK = 0x01,
        ICONONLY = 0x04,
    }

    // ---- Structs -------------------------------------------------------------------------

    [StructLayout(LayoutKind.Sequential)]
    public struct RECT
    {
        /// <summary>
        /// Right and Bottom lie just past the last pixel, so Width and Height are plain
        /// differences: a top strip on a monitor with Top 0 and thickness 40 is Top 0, Bottom 40,
        /// Height 40.
        /// </summary>
        public int Left, Top, Right, Bottom;
        public RECT(int left, int top, int right, int bottom) { Left = left; Top = top; Right = right; Bottom = bottom; }
        public readonly int Width => Right - Left;
        public readonly int Height => Bottom - Top;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct POINT
    {
        /// <summary>
        /// Passed by value to WindowFromPoint and MonitorFromPoint, in screen pixels.
        /// </summary>
        public int X, Y;
        public POINT(int x, int y) { X = x; Y = y; }
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct SIZE
    {
        public int cx, cy;
        public SIZE(int cx, int cy) { this.cx = cx; this.cy = cy; }
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct MARGINS
    {
        /// <summary>
        /// The field order is left, right, top, bottom, which differs from RECT's; negative margins
        /// make DwmExtendFrameIntoClientArea extend the frame over the whole window.
        /// </summary>
        public int cxLeftWidth, cxRightWidth, cyTopHeight, cyBottomHeight;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct TRACKMOUSEEVENT
    {
        /// <summary>
        /// cbSize has to hold Marshal.SizeOf of this struct before TrackMouseEvent is called.
        /// </summary>
        public int cbSize;
        public uint dwFlags;
        public IntPtr hwndTrack;
        public uint dwHoverTime;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct DWM_THUMBNAIL_PROPERTIES
    {
        /// <summary>
        /// The two bools are marshaled as 4-byte BOOLs to match the native layout; opacity runs
        /// from 0 (clear) to 255 (opaque) and applies only when DWM_TNP_OPACITY is set.
        /// </summary>
        public uint dwFlags;
        public RECT rcDestination;
        public RECT rcSource;
        public byte opacity;
        [MarshalAs(UnmanagedType.Bool)] public bool fVisible;
        [MarshalAs(UnmanagedType.Bool)] public bool fSourceClientAreaOnly;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct APPBARDATA
    {
        /// <summary>
        /// AppBarRegistration fills cbSize, hWnd and uEdge for every message; rc goes in and comes
        /// back adjusted from ABM_QUERYPOS and ABM_SETPOS.
        /// </summary>
        public int cbSize;
        public IntPtr hWnd;
        public uint uCallbackMessage;
        public uint uEdge;
        public RECT rc;
        public IntPtr lParam;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct ACCENT_POLICY
    {
        /// <summary>
        /// Reached by SetWindowCompositionAttribute only through the IntPtr in
        /// WINDOWCOMPOSITIONATTRIBDATA.pvData, so it has to sit in unmanaged or pinned memory for
        /// the call.
        /// </summary>
        public int AccentState;
        public int AccentFlags;
        public uint GradientColor;
        public int AnimationId;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct WINDOWCOMPOSITIONATTRIBDATA
    {
        public int Attrib;
        public IntPtr pvData;
        public int cbData;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct KEYBDINPUT
    {
        /// <summary>
        /// InputSender sets only wVk and dwFlags; wScan, time and dwExtraInfo stay zero, which
        /// leaves the system to stamp the time.
        /// </summary>
        public ushort wVk;
        public ushort wScan;
        public uint dwFlags;
        public uint time;
        public IntPtr dwExtraInfo;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct MOUSEINPUT
    {
        public int dx, dy;
        public uint mouseData, dwFlags, time;
        public IntPtr dwExtraInfo;
    }

    /// <summary>The mouse member is never used; it is there so the union, and so the struct,
    /// has the size SendInput checks against cbSize.</summary>
    [StructLayout(LayoutKind.Explicit)]
    public struct InputUnion
    {
        [FieldOffset(0)] public MOUSEINPUT mi;
        [FieldOffset(0)] public KEYBDINPUT ki;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct INPUT
    {
        /// <summary>
        /// type says which union member SendInput reads: INPUT_KEYBOARD for ki, INPUT_MOUSE for mi.
        /// </summary>
        public uint type;
        public InputUnion U;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct BITMAP
    {
        public int bmType, bmWidth, bmHeight, bmWidthBytes;
        public ushort bmPlanes, bmBitsPixel;
        public IntPtr bmBits;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct BITMAPINFOHEADER
    {
        /// <summary>
        /// A negative biHeight marks a top-down bitmap, whose first row in memory is the top row of
        /// the image.
        /// </summary>
        public uint biSize;
        public int biWidth, biHeight;
        public ushort biPlanes, biBitCount;
        public uint biCompression, biSizeImage;
        public int biXPelsPerMeter, biYPelsPerMeter;
        public uint biClrUsed, biClrImportant;
    }

    /// <summary>
    /// Begins with BITMAP's fields inline, so the one GetObject overload serves both sizes:
    /// asked for a BITMAP's size, GDI fills only those first fields.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct DIBSECTION
    {
        public int bmType, bmWidth, bmHeight, bmWidthBytes;
        public ushort bmPlanes, bmBitsPixel;
        public IntPtr bmBits;
        public BITMAPINFOHEADER dsBmih;
        public uint dsBitfields0, dsBitfields1, dsBitfields2;
        public IntPtr dshSection;
        public uint dsOffset;
    }

    // ---- COM interfaces (declared in vtable order) ------------------------------------------

    [ComImport, Guid("43826d1e-e718-42ee-bc55-a1e261c37bfe"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IShellItem
    {
        /// <summary>
        /// PreserveSig keeps each HRESULT as the int return instead of throwing, so callers test
        /// for negative results themselves.
        /// </summary>
        [PreserveSig] int BindToHandler(IntPtr pbc, ref Guid bhid, ref Guid riid, out IntPtr ppv);
        [PreserveSig] int GetParent(out IShellItem ppsi);
        [PreserveSig] int GetDisplayName(uint sigdnName, out IntPtr ppszName);
        [PreserveSig] int GetAttributes(uint sfgaoMask, out uint psfgaoAttribs);
        [PreserveSig] int Compare(IShellItem psi, uint hint, out int piOrder);
    }

    [ComImport, Guid("70629033-e363-4a28-a567-0db78006e6d7"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IEnumShellItems
    {
        /// <summary>
        /// Fills up to celt items into rgelt and reports how many in pceltFetched; a return of
        /// S_FALSE (1) with fewer items marks the end of the enumeration.
        /// </summary>
        [PreserveSig] int Next(uint celt, [Out, MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 0)] IShellItem[] rgelt, out uint pceltFetched);
        [PreserveSig] int Skip(uint celt);
        [PreserveSig] int Reset();
        [PreserveSig] int Clone(out IEnumShellItems ppenum);
    }

    [ComImport, Guid("bcc18b79-ba16-442f-80c4-8a59c30c463b"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IShellItemImageFactory
    {
        /// <summary>
        /// phbm receives an HBITMAP that the caller owns and releases with DeleteObject.
        /// </summary>
        [PreserveSig] int GetImage(SIZE size, SIIGBF flags, out IntPtr phbm);
    }

    // ---- user32 ----------------------------------------------------------------------------

    [DllImport("user32.dll")] [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool GetCursorPos(out POINT point);

    [DllImport("user32.dll")]
    public static extern IntPtr WindowFromPoint(POINT point);

    /// <summary>
    /// The sign bit of the result is set while the key is down, so a negative value means pressed.
    /// </summary>
    [DllImport("user32.dll")]
    public static extern short GetAsyncKeyState(int vKey);

    /// <summary>
    /// Returns how many events were inserted into the input stream, zero if another thread blocked
    /// input.
    /// </summary>
    [DllImport("user32.dll")]
    public static extern uint SendInput(uint count, INPUT[] inputs, int size);

    [DllImport("user32.dll")] [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool TrackMouseEvent(ref TRACKMOUSEEVENT tme);

    [DllImport("user32.dll")] [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool SetWindowPos(IntPtr hwnd, IntPtr insertAfter, int x, int y, int cx, int cy, uint flags);

    /// <summary>
    /// The three defer calls move several windows in one step: each DeferWindowPos may return a new
    /// handle that the next call has to use, and EndDeferWindowPos applies them all.
    /// </summary>
    [DllImport("user32.dll")]
    public static extern IntPtr BeginDeferWindowPos(int count);

    [DllImport("user32.dll")]
    public static extern IntPtr DeferWindowPos(IntPtr winPosInfo, IntPtr hwnd, IntPtr insertAfter,
        int x, int y, int cx, int cy, uint flags);

    [DllImport("user32.dll")] [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool EndDeferWindowPos(IntPtr winPosInfo);

    [DllImport("user32.dll")] [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool ShowWindow(IntPtr hwnd, int cmd);

    [DllImport("user32.dll")] [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool GetWindowRect(IntPtr hwnd, out RECT rect);

    [DllImport("user32.dll")] [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool IsWindow(IntPtr hwnd);

    [DllImport("user32.dll")] [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool IsWindowVisible(IntPtr hwnd);

    [DllImport("user32.dll")] [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool IsIconic(IntPtr hwnd);

    [DllImport("user32.dll")] [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool IsZoomed(IntPtr hwnd);

    [DllImport("user32.dll")]
    public static extern IntPtr GetWindow(IntPtr hwnd, uint cmd);

    [DllImport("user32.dll")]
    public static extern IntPtr GetForegroundWindow();

    [DllImport("user32.dll")] [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool SetForegroundWindow(IntPtr hwnd);

    [DllImport("user32.dll")]
    public static extern IntPtr GetShellWindow();

    [DllImport("user32.dll")]
    public static extern IntPtr GetDesktopWindow();

    /// <summary>
    /// The result is the thread id; the process id arrives through processId, which
    /// FullscreenDetector compares with Environment.ProcessId.
    /// </summary>
    [DllImport("user32.dll")]
    public static extern uint GetWindowThreadProcessId(IntPtr hwnd, out uint processId);

    /// <summary>
    /// maxCount counts the terminating null, so a buffer's Capacity can be passed as is, as
    /// FullscreenDetector does for GetClassNameW.
    /// </summary>
    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    public static extern int GetWindowTextW(IntPtr hwnd, StringBuilder text, int maxCount);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    public static extern int GetClassNameW(IntPtr hwnd, StringBuilder className, int maxCount);

    [DllImport("user32.dll")] [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool EnumWindows(EnumWindowsProc callback, IntPtr lParam);

    /// <summary>
    /// Private so callers go through GetWindowLongPtr and SetWindowLongPtr, which choose between
    /// these by IntPtr.Size.
    /// </summary>
    [DllImport("user32.dll", EntryPoint = "GetWindowLongW")]
    private static extern int GetWindowLong32(IntPtr hwnd, int index);

    [DllImport("user32.dll", EntryPoint = "GetWindowLongPtrW")]
    private static extern IntPtr GetWindowLongPtr64(IntPtr hwnd, int index);

    [DllImport("user32.dll", EntryPoint = "SetWindowLongW")]
    private static extern int SetWindowLong32(IntPtr hwnd, int index, int value);

    [DllImport("user32.dll", EntryPoint = "SetWindowLongPtrW")]
    private static extern IntPtr SetWindowLongPtr64(IntPtr hwnd, int index, IntPtr value);

    /// <summary>user32 exports GetWindowLongPtr only in 64-bit builds.</summary>
    public static long GetWindowLongPtr(IntPtr hwnd, int index) =>
        IntPtr.Size == 8 ? GetWindowLongPtr64(hwnd, index).ToInt64() : GetWindowLong32(hwnd, index);

    /// <summary>
    /// The 32-bit path keeps the low 32 bits with an unchecked cast; extended styles such as
    /// WS_EX_NOACTIVATE (0x08000000) fit there unchanged.
    /// </summary>
    public static void SetWindowLongPtr(IntPtr hwnd, int index, long value)
    {
        if (IntPtr.Size == 8) SetWindowLongPtr64(hwnd, index, new IntPtr(value));
        else SetWindowLong32(hwnd, index, unchecked((int)value));
    }

    /// <summary>
    /// Alpha runs from 0 to 255 and is applied with LWA_ALPHA; the window needs WS_EX_LAYERED set
    /// beforehand.
    /// </summary>
    [DllImport("user32.dll")] [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool SetLayeredWindowAttributes(IntPtr hwnd, uint colorKey, byte alpha, uint flags);

    [DllImport("user32.dll")] [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool PostMessageW(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam);

    /// <summary>
    /// The string lParam is marshaled as a UTF-16 pointer, which suits messages such as
    /// WM_SETTINGCHANGE sent with a section name; a zero return means failure or timeout.
    /// </summary>
    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    public static extern IntPtr SendMessageTimeoutW(IntPtr hwnd, int msg, IntPtr wParam, string lParam,
        uint flags, uint timeoutMs, out IntPtr result);

    /// <summary>
    /// Returns zero on failure; with WINEVENT_OUTOFCONTEXT the module is IntPtr.Zero, and a zero
    /// processId and threadId hook every process and thread.
    /// </summary>
    [DllImport("user32.dll")]
    public static extern IntPtr SetWinEventHook(uint eventMin, uint eventMax, IntPtr module, WinEventProc callback,
        uint processId, uint threadId, uint flags);

    [DllImport("user32.dll")] [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool UnhookWinEvent(IntPtr hook);

    /// <summary>
    /// SetLastError is what lets HotkeyService read a meaningful Marshal.GetLastWin32Error after a
    /// refused registration.
    /// </summary>
    [DllImport("user32.dll", SetLastError = true)] [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool RegisterHotKey(IntPtr hwnd, int id, uint modifiers, uint vk);

    [DllImport("user32.dll")] [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool UnregisterHotKey(IntPtr hwnd, int id);

    /// <summary>
    /// Given MONITOR_DEFAULTTONEAREST, these return the nearest monitor even for a point or window
    /// that lies off every screen.
    /// </summary>
    [DllImport("user32.dll")]
    public static extern IntPtr MonitorFromPoint(POINT point, uint flags);

    [DllImport("user32.dll")]
    public static extern IntPtr MonitorFromWindow(IntPtr hwnd, uint flags);

    [DllImport("user32.dll")]
    public static extern int SetWindowCompositionAttribute(IntPtr hwnd, ref WINDOWCOMPOSITIONATTRIBDATA data);

    [DllImport("user32.dll")] [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool LockWorkStation();

    [DllImport("user32.dll")] [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool ExitWindowsEx(uint flags, uint reason);

    // ---- shcore, dwmapi, gdi32, kernel32, shell32, ole32 -----------------------------------

    [DllImport("shcore.dll")]
    public static extern int GetDpiForMonitor(IntPtr monitor, int dpiType, out uint dpiX, out uint dpiY);

    /// <summary>
    /// Declared with an out int, so size has to be 4 and only int-sized attributes such as
    /// DWMWA_CLOAKED can be read through it.
    /// </summary>
    [DllImport("dwmapi.dll")]
    public static extern int DwmGetWindowAttribute(IntPtr hwnd, int attribute, out int value, int size);

    [DllImport("dwmapi.dll")]
    public static extern int DwmSetWindowAttribute(IntPtr hwnd, int attribute, ref int value, int size);

    [DllImport("dwmapi.dll")]
    public static extern int DwmExtendFrameIntoClientArea(IntPtr hwnd, ref MARGINS margins);

    [DllImport("dwmapi.dll")]
    public static extern int DwmGetColorizationColor(out uint colorization, [MarshalAs(UnmanagedType.Bool)] out bool opaqueBlend);

    /// <summary>
    /// Returns an HRESULT and a thumbnail handle that stays live until it is passed to
    /// DwmUnregisterThumbnail.
    /// </summary>
    [DllImport("dwmapi.dll")]
    public static extern int DwmRegisterThumbnail(IntPtr destination, IntPtr source, out IntPtr thumbnail);

    [DllImport("dwmapi.dll")]
    public static extern int DwmUnregisterThumbnail(IntPtr thumbnail);

    [DllImport("dwmapi.dll")]
    public static extern int DwmUpdateThumbnailProperties(IntPtr thumbnail, ref DWM_THUMBNAIL_PROPERTIES props);

    [DllImport("gdi32.dll", EntryPoint = "GetObjectW")]
    public static extern int GetObject(IntPtr handle, int size, out DIBSECTION result);

    [DllImport("gdi32.dll")] [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool DeleteObject(IntPtr handle);

    /// <summary>
    /// Returns zero on failure; a nonzero handle has to be released with CloseHandle.
    /// </summary>
    [DllImport("kernel32.dll")]
    public static extern IntPtr OpenProcess(uint access, [MarshalAs(UnmanagedType.Bool)] bool inherit, uint processId);

    /// <summary>
    /// size goes in as the buffer's capacity in characters and comes back as the number written,
    /// not counting the null.
    /// </summary>
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, EntryPoint = "QueryFullProcessImageNameW")]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool QueryFullProcessImageName(IntPtr process, uint flags, StringBuilder path, ref uint size);

    [DllImport("kernel32.dll")] [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool CloseHandle(IntPtr handle);

    /// <summary>
    /// The return value depends on the message; AppBarRegistration tests it only for ABM_NEW, where
    /// zero means the shell refused the registration.
    /// </summary>
    [DllImport("shell32.dll")]
    public static extern IntPtr SHAppBarMessage(uint message, ref APPBARDATA data);

    /// <summary>
    /// riid has to hold IShellItemImageFactory's interface id, because the returned pointer is
    /// marshaled as that interface.
    /// </summary>
    [DllImport("shell32.dll", CharSet = CharSet.Unicode, PreserveSig = true)]
    public static extern int SHCreateItemFromParsingName(string path, IntPtr bindCtx, ref Guid riid,
        out IShellItemImageFactory factory);

    /// <summary>The same shell32 entry point as SHCreateItemFromParsingName, asking for IShellItem.</summary>
    [DllImport("shell32.dll", CharSet = CharSet.Unicode, EntryPoint = "SHCreateItemFromParsingName", PreserveSig = true)]
    public static extern int SHCreateShellItem(string path, IntPtr bindCtx, ref Guid riid, out IShellItem item);

    /// <summary>
    /// Frees memory the shell allocated, such as the name from IShellItem.GetDisplayName.
    /// </summary>
    [DllImport("ole32.dll")]
    public static extern void CoTaskMemFree(IntPtr ptr);
}
