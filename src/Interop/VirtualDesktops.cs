using System.Runtime.InteropServices;

namespace ValvoTo.Interop;

/// <summary>Asks the shell's documented IVirtualDesktopManager which desktop a window is on.</summary>
internal static class VirtualDesktops
{
    private static readonly Guid ManagerClsid = new("aa509086-5ca9-4c25-8f95-589d3c07b48a");
    private static IVirtualDesktopManager? _manager;
    private static bool _created;

    /// <summary>True when the manager can't answer, so a failure never hides windows.</summary>
    public static bool IsOnCurrentDesktop(IntPtr hwnd)
    {
        try
        {
            if (!_created)
            {
                // Set first, so a failed creation is not retried for every window.
                _created = true;
                _manager = (IVirtualDesktopManager?)Activator.CreateInstance(Type.GetTypeFromCLSID(ManagerClsid, true)!);
            }
            return _manager is null || _manager.IsWindowOnCurrentVirtualDesktop(hwnd, out bool onCurrent) != 0 || onCurrent;
        }
        catch (Exception ex)
        {
            ConfigService.Log("Virtual desktop query failed: " + ex.Message);
            return true;
        }
    }

    /// <summary>Declared in vtable order; only the first method is called.</summary>
    [ComImport, Guid("a5cd92ff-29be-454c-8d04-d82879fb3f1b"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IVirtualDesktopManager
    {
        [PreserveSig] int IsWindowOnCurrentVirtualDesktop(IntPtr topLevelWindow, [MarshalAs(UnmanagedType.Bool)] out bool onCurrentDesktop);
        [PreserveSig] int GetWindowDesktopId(IntPtr topLevelWindow, out Guid desktopId);
        [PreserveSig] int MoveWindowToDesktop(IntPtr topLevelWindow, ref Guid desktopId);
    }
}
