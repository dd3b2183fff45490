using System.Runtime.InteropServices;

namespace ValvoTo.Interop;

/// <summary>
/// Registers a window as a shell app bar along the top or bottom edge (Native.ABE_TOP /
/// ABE_BOTTOM), so maximized windows and the work area leave its strip free.
/// </summary>
internal sealed class AppBarRegistration : IDisposable
{
    private readonly IntPtr _hwnd;
    private readonly uint _edge;
    private bool _registered;

    public AppBarRegistration(IntPtr hwnd, uint edge)
    {
        _hwnd = hwnd;
        _edge = edge;
    }

    public void Register()
    {
        if (_registered) return;
        var data = Data();
        _registered = Native.SHAppBarMessage(Native.ABM_NEW, ref data) != IntPtr.Zero;
    }

    /// <summary>Returns the strip the shell granted, which lies above any bar already on that edge.</summary>
    public Native.RECT Reserve(Native.RECT monitor, int thicknessPx)
    {
        var data = Data();
        data.rc = _edge == Native.ABE_TOP
            ? new Native.RECT(monitor.Left, monitor.Top, monitor.Right, monitor.Top + thicknessPx)
            : new Native.RECT(monitor.Left, monitor.Bottom - thicknessPx, monitor.Right, monitor.Bottom);
        // QUERYPOS moves the outer edge past bars already there (a top taskbar, say) and may leave
        // the strip thinner, so the thickness is measured again from where that edge ended up.
        Native.SHAppBarMessage(Native.ABM_QUERYPOS, ref data);
        if (_edge == Native.ABE_TOP) data.rc.Bottom = data.rc.Top + thicknessPx;
        else data.rc.Top = data.rc.Bottom - thicknessPx;
        Native.SHAppBarMessage(Native.ABM_SETPOS, ref data);
        return data.rc;
    }

    public void Dispose()
    {
        if (!_registered) return;
        _registered = false;
        var data = Data();
        Native.SHAppBarMessage(Native.ABM_REMOVE, ref data);
    }

    private Native.APPBARDATA Data() => new()
    {
        cbSize = Marshal.SizeOf<Native.APPBARDATA>(),
        hWnd = _hwnd,
        uEdge = _edge,
    };
}
