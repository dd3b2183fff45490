using System;
using System.Windows;
using System.Windows.Interop;
using ValvoTo.Interop;

namespace ValvoTo;

/// <summary>
/// Invisible, input-transparent window that holds the acrylic blur for software-composition
/// docks. Every visible part of a Dock/MenuBar/Overlay window stays fully opaque so the
/// renderer doesn't ghost stale content while its Popup child animates on top; this window
/// supplies the translucency instead, stretched to the visible bounds via WindowEffects.
/// WS_EX_LAYERED + WS_EX_TRANSPARENT + WS_EX_NOACTIVATE keeps hit-testing and focus
/// entirely on the parent window, which sits directly above it in Z-order.
/// </summary>
public sealed class BackdropWindow : System.Windows.Window
{
    /// <summary>
    /// Window message and return constants from the Win32 API.
    /// </summary>
    private const int WM_MOUSEACTIVATE = 0x0021;
    private const int WM_NCHITTEST = 0x0084;
    private const int MA_NOACTIVATE = 3;
    private const int HTTRANSPARENT = -1;

    public IntPtr Handle { get; private set; }

    public BackdropWindow()
    {
        WindowStyle = WindowStyle.None;
        ResizeMode = ResizeMode.NoResize;
        ShowInTaskbar = false;
        AllowsTransparency = false;
        // Transparent, not black: the acrylic accent's tint is what supplies
        // this window's colour.
        Background = System.Windows.Media.Brushes.Transparent;
        Topmost = true;
        // Parked off-screen at a token size until ApplyAppearance and the owner place it over the
        // visible bounds.
        Left = -4000;
        Top = -4000;
        Width = 10;
        Height = 10;
        Focusable = false;
        ShowActivated = false;
    }

    protected override void OnSourceInitialized(EventArgs e)
    {
        base.OnSourceInitialized(e);
        Handle = new WindowInteropHelper(this).Handle;
        // Turns the window into a tool window so it stays out of Alt+Tab and the taskbar.
        WindowEffects.MakeToolWindow(Handle, clickThrough: true, noActivate: true);
        WindowEffects.DisableTransitions(Handle);
        // Soak WM_MOUSEACTIVATE: with NOACTIVATE alone the mouse subsystem still activates the
        // window under the cursor on first contact.
        HwndSource.FromHwnd(Handle)?.AddHook(WndProc);
    }

    private static IntPtr WndProc(IntPtr hwnd, int msg, IntPtr w, IntPtr l, ref bool handled)
    {
        // MA_NOACTIVATE lets the click through without activating this window.
        if (msg == WM_MOUSEACTIVATE) { handled = true; return MA_NOACTIVATE; }
        // Never return a drag target; let every hit test fall through.
        if (msg == WM_NCHITTEST) { handled = true; return HTTRANSPARENT; }
        return IntPtr.Zero;
    }

    public void ApplyAppearance(bool dark, double tintOpacity, double cornerRadiusDip, System.Windows.Media.Color? tintOverride = null)
    {
        // Before OnSourceInitialized there is no HWND, so the call is a no-op until the window has
        // been shown.
        if (Handle == IntPtr.Zero) return;
        var tint = tintOverride ?? (dark
            ? System.Windows.Media.Color.FromRgb(40, 40, 44)
            : System.Windows.Media.Color.FromRgb(242, 242, 244));
        WindowEffects.ApplyAcrylic(Handle, tint, tintOpacity);
        WindowEffects.ApplyCornerRadius(Handle, cornerRadiusDip);
    }
}
