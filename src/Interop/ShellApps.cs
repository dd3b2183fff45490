using System.Runtime.InteropServices;

namespace ValvoTo.Interop;

/// <summary>An installed app as discovered by the shell.</summary>
/// <param name="Name">Display name, e.g. "Microsoft Word".</param>
/// <param name="ParsingName">What to hand to the shell to launch it: a .lnk path for classic apps, an AUMID for packaged ones.</param>
internal sealed record ShellApp(string Name, string ParsingName)
{
    /// <summary>
    /// AUMIDs contain '!' and never a backslash. File-system .lnk paths contain backslashes, so
    /// they are never treated as packaged.
    /// </summary>
    public bool IsPackaged => ParsingName.Contains('!') && !ParsingName.Contains('\\');
}

/// <summary>
/// Enumerates what's actually installed, the way the shell's own Start menu does:
/// everything under shell:AppsFolder (shortcuts, Store apps and PWAs).
/// Results are cached and read off the calling thread — COM enumeration is too slow to do live.
/// </summary>
internal static class ShellApps
{
    private static readonly object Gate = new();
    private static IReadOnlyList<ShellApp> _apps = Array.Empty<ShellApp>();
    private static bool _stale = true;
    private static bool _building;

    private const string AppsFolder = "shell:AppsFolder";

    /// <summary>Raised on the build thread when a fresh list is ready.</summary>
    public static event Action? Updated;

    /// <summary>Cached list; kicks off a background scan if stale. Never blocks.</summary>
    public static IReadOnlyList<ShellApp> Get()
    {
        lock (Gate)
        {
            // The _building check keeps repeated calls during a scan from starting a second
            // thread.
            if (_stale && !_building)
            {
                _building = true;
                // Cleared as the scan starts, so an Invalidate during it marks the list stale again.
                _stale = false;
                StartBuild();
            }
            // While the scan runs, this returns the previous list, which is empty on the first
            // call.
            return _apps;
        }
    }

    public static void Invalidate()
    {
        // This only marks the list stale. The rescan waits until the next Get.
        lock (Gate) _stale = true;
    }

    private static void StartBuild()
    {
        var t = new Thread(() =>
        {
            List<ShellApp>? result = null;
            try { result = Enumerate(); }
            catch (Exception ex) { ConfigService.Log("App enumeration failed: " + ex.Message); }

            lock (Gate)
            {
                _building = false;
                // On failure _stale is set again, so the next Get starts another scan.
                if (result is null) { _stale = true; return; }     // keep the old list, stay stale, retry later
                _apps = result;
            }
            // This is raised outside the lock, so handlers can call Get without deadlocking.
            Updated?.Invoke();
        })
        { IsBackground = true, Name = "ValvoTo.AppScan" };
        // The shell COM objects are created on this thread, so it runs in a single-threaded
        // apartment.
        t.SetApartmentState(ApartmentState.STA);
        t.Start();
    }

    private static List<ShellApp> Enumerate()
    {
        var list = new List<ShellApp>(256);

        // 1) Classic apps: shell:AppsFolder contains all the Start menu .lnk shortcuts too
        //    (it's how the real Start menu's "all apps" view is populated), so we get them,
        //    Microsoft Store apps (by AUMID), and PWAs from one enumeration.
        var iid = typeof(Native.IShellItem).GUID;
        Native.SHCreateShellItem(AppsFolder, IntPtr.Zero, ref iid, out var folder);
        if (folder is null) return list;

        try
        {
            var handler = Native.BHID_EnumItems;
            var iidEnum = typeof(Native.IEnumShellItems).GUID;
            int hr = folder.BindToHandler(IntPtr.Zero, ref handler, ref iidEnum, out var ptr);
            // Any non-zero HRESULT, including success codes other than S_OK, gives up and returns
            // whatever the list holds.
            if (hr != 0 || ptr == IntPtr.Zero) return list;

            var enumerator = (Native.IEnumShellItems)Marshal.GetObjectForIUnknown(ptr);
            // The RCW holds its own reference, so the one returned by BindToHandler is released
            // here.
            Marshal.Release(ptr);
            try
            {
                var batch = new Native.IShellItem[1];
                // Items are fetched one at a time. The loop ends on S_FALSE or on a short batch.
                while (enumerator.Next(1, batch, out var fetched) == 0 && fetched == 1)
                {
                    var item = batch[0];
                    batch[0] = null!;          // we own the ref; stop the array pinning it
                    if (item is null) continue;
                    try
                    {
                        string? name = DisplayName(item, Native.SIGDN_NORMALDISPLAY);
                        string? parsing = DisplayName(item, Native.SIGDN_DESKTOPABSOLUTEPARSING);
                        // Items with no display name or no parsing name are skipped, so every
                        // ShellApp has both.
                        if (!string.IsNullOrEmpty(name) && !string.IsNullOrEmpty(parsing))
                            list.Add(new ShellApp(name!, parsing!));
                    }
                    finally { Marshal.ReleaseComObject(item); }
                }
            }
            finally { Marshal.ReleaseComObject(enumerator); }
        }
        finally { Marshal.ReleaseComObject(folder); }

        // The list is sorted by name in the current culture, ignoring case, to match the order
        // users see in Start.
        list.Sort((a, b) => string.Compare(a.Name, b.Name, StringComparison.CurrentCultureIgnoreCase));
        return list;
    }

    private static string? DisplayName(Native.IShellItem item, uint sigdn)
    {
        int hr = item.GetDisplayName(sigdn, out var ptr);
        if (hr != 0 || ptr == IntPtr.Zero) return null;
        // The shell allocates the string with CoTaskMemAlloc, so this side must free it with
        // CoTaskMemFree.
        try { return Marshal.PtrToStringUni(ptr); }
        finally { Native.CoTaskMemFree(ptr); }
    }

    /// <summary>Launch by parsing name like Explorer does. Returns false if the shell refuses.</summary>
    public static bool Launch(ShellApp app)
    {
        try
        {
            // Packaged (Store) apps go through the AppsFolder URI; everything else is
            // handed over verbatim for the shell to resolve itself.
            string target = app.IsPackaged ? "shell:AppsFolder\\" + app.ParsingName : app.ParsingName;
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo { FileName = target, UseShellExecute = true });
            return true;
        }
        catch (Exception ex)
        {
            ConfigService.Log($"Launch failed for '{app.Name}': {ex.Message}");
            return false;
        }
    }
}
