using System;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using ValvoTo.Interop;
using Native = ValvoTo.Interop.Native;

namespace ValvoTo;

/// <summary>What the OS draws behind an overlay's content.</summary>
internal enum OverlayBackdrop { None, Blur, Acrylic }

/// <summary>
/// Base for full-screen overlays: owns the hwnd, screen rect, DPI scale and open state they share.
/// Subclasses own their content and drawing.
/// </summary>
internal abstract class OverlayWindow : Window, IDisposable
{
    private readonly bool _activatable;

    /// <summary>
    /// Rest position when closed; the hwnd is parked here instead of destroyed so reopening is
    /// cheap.
    /// </summary>
    private const double OffscreenX = -20000, OffscreenY = -20000;
    private const int WM_LBUTTONUP = 0x0202;

    private IntPtr _handle;
    private Native.RECT _rect;
    private bool _open;
    private double _scale = 1;

    protected double Scale => _scale;
    protected Native.RECT ScreenRect => _rect;
    protected IntPtr Handle => _handle;
    protected virtual double CornerRadiusDip => 8;

    /// Raised when the overlay closes.
    public event Action? Dismissed;
    public bool IsOpen => _open;

    protected OverlayWindow(bool activatable = false)
    {
        _activatable = activatable;
        WindowStyle = System.Windows.WindowStyle.None;
        ResizeMode = System.Windows.ResizeMode.NoResize;
        ShowInTaskbar = false;
        AllowsTransparency = false;
        Background = Brushes.Transparent;
        Topmost = true;
        // Non-activatable overlays must not steal focus on show, matching the WM_MOUSEACTIVATE
        // handling.
        ShowActivated = activatable;
        Focusable = activatable;
        Left = OffscreenX; Top = OffscreenY; Width = 10; Height = 10;
    }

    protected override void OnSourceInitialized(EventArgs e)
    {
        base.OnSourceInitialized(e);
        _handle = new WindowInteropHelper(this).Handle;
        // The third argument marks the window non-activating unless the subclass asked to be
        // activatable.
        WindowEffects.MakeToolWindow(_handle, false, !_activatable);
        WindowEffects.DisableTransitions(_handle);
        WindowEffects.ApplyCornerRadius(_handle, CornerRadiusDip);
        // The hook is installed here because the hwnd first exists at this point.
        HwndSource.FromHwnd(_handle)?.AddHook(WndProc);
    }

    /// <summary>Creates the hwnd if it doesn't exist yet.</summary>
    public void Prime()
    {
        if (_handle == IntPtr.Zero) Show();
    }

    private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr w, IntPtr l, ref bool handled)
    {
        switch (msg)
        {
            // A non-activatable overlay never takes focus from a click.
            case Native.WM_MOUSEACTIVATE when !_activatable:
                handled = true;
                return new IntPtr(Native.MA_NOACTIVATE);
            // Uses the live cursor position rather than decoding lParam, so subclasses always get
            // screen coordinates.
            case Native.WM_MOUSEMOVE when _open && Native.GetCursorPos(out var pm):
                OnCursorMoved(pm); break;
            // A click (on release) goes to the subclass.
            case WM_LBUTTONUP when _open:
                // Marked handled so WPF does not also process the release as a normal click.
                handled = true;
                if (Native.GetCursorPos(out var pd)) OnClicked(pd);
                return IntPtr.Zero;
        }
        return IntPtr.Zero;
    }

    /// <summary>Cursor position (screen coords) of a click or mouse move while the overlay is open.</summary>
    protected virtual void OnClicked(Native.POINT screenPoint) { }
    protected virtual void OnCursorMoved(Native.POINT screenPoint) { }

    public void ShowOn(System.Windows.Forms.Screen screen, bool fullScreen)
    {
        // Ensures the hwnd exists before the DPI scale and rect are computed and placed.
        Prime();
        // Scale is refreshed per show, since the target screen may have a different DPI.
        _scale = ScaleOf(screen);
        var b = fullScreen ? screen.Bounds : screen.WorkingArea;
        var rect = ComputeRect(new Native.RECT(b.Left, b.Top, b.Right, b.Bottom), fullScreen);
        OnBeforeShow(rect);
        PlaceAt(rect, true);
        _open = true;
    }

    /// <summary>The rect the subclass wants on this screen (full bounds, working area, a region...).</summary>
    protected virtual Native.RECT ComputeRect(Native.RECT screenRect, bool fullScreen) => screenRect;
    /// <summary>Called after ComputeRect and before PlaceAt - last chance to size content to the target rect.</summary>
    protected virtual void OnBeforeShow(Native.RECT target) { }

    /// <summary>Moves/sizes the hwnd as topmost, showing it if asked; skipped when not showing and the rect hasn't changed.</summary>
    protected void PlaceAt(Native.RECT rect, bool show)
    {
        if (_handle == IntPtr.Zero) return;
        // Repositioning without showing is skipped when nothing moved, avoiding redundant
        // SetWindowPos calls.
        if (!show && rect.Left == _rect.Left && rect.Top == _rect.Top && rect.Right == _rect.Right && rect.Bottom == _rect.Bottom) return;
        _rect = rect;
        Native.SetWindowPos(_handle, Native.HWND_TOPMOST, rect.Left, rect.Top, rect.Width, rect.Height,
            Native.SWP_NOACTIVATE | (show ? Native.SWP_SHOWWINDOW : 0));
    }

    /// <summary>Applies the OS backdrop (acrylic, blur or none) with the given tint and opacity.</summary>
    protected void ApplyBackdrop(OverlayBackdrop style, System.Windows.Media.Color tint, double opacity)
        => WindowEffects.ApplyBackdrop(_handle,
            style switch { OverlayBackdrop.Acrylic => 4, OverlayBackdrop.Blur => 3, _ => 1 },
            tint, opacity);

    private static double ScaleOf(System.Windows.Forms.Screen screen)
    {
        var c = screen.Bounds;
        var m = Native.MonitorFromPoint(new Native.POINT((c.Left + c.Right) / 2, (c.Top + c.Bottom) / 2), Native.MONITOR_DEFAULTTONEAREST);
        // Falls back to 1.0 (96 DPI) when the monitor or DPI query fails; e.g. 144 DPI gives 1.5.
        return m != IntPtr.Zero && Native.GetDpiForMonitor(m, Native.MDT_EFFECTIVE_DPI, out var dx, out _) == 0 && dx > 0 ? dx / 96.0 : 1;
    }

    /// <summary>True if the given screen point is inside this overlay's rect - for outside-click dismissal.</summary>
    public bool ContainsScreenPoint(Native.POINT p)
        => _open && p.X >= _rect.Left && p.X < _rect.Right && p.Y >= _rect.Top && p.Y < _rect.Bottom;

    /// <summary>Moves back to the offscreen rest position; the hwnd stays alive for the next open.</summary>
    public void Close()
    {
        // Closing twice is a no-op, so Dismissed is raised once per open.
        if (!_open) return;
        _open = false;
        OnClosing();
        // Moves offscreen without touching z-order or hiding, so the next ShowOn only repositions.
        Native.SetWindowPos(_handle, IntPtr.Zero, (int)OffscreenX, (int)OffscreenY, 10, 10, Native.SWP_NOZORDER | Native.SWP_NOACTIVATE);
        Dismissed?.Invoke();
    }

    /// <summary>Called when the overlay closes or is disposed.</summary>
    protected virtual void OnClosing() { }

    /// <summary>
    /// Unlike Close, this destroys the window via Window.Close and does not raise Dismissed.
    /// </summary>
    public virtual void Dispose()
    {
        _open = false;
        OnClosing();
        base.Close();
    }
}
