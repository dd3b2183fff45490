using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace ValvoTo.Interop;

/// <summary>
/// Real full-color icons via SHCreateItemFromParsingName → IShellItemImageFactory::GetImage.
/// Handles exes/dlls, .lnk shortcuts, URL shortcuts, packaged AUMIDs and PWAs — the things
/// ExtractAssociatedIcon / GetJumboIconIndex can't. Cached per (path, size).
/// </summary>
public static class ShellIcons
{
    private static readonly Dictionary<string, BitmapSource> Cache = new(StringComparer.OrdinalIgnoreCase);
    // Already-downscaled icons by (source, targetPx): the dock asks for the same icon at the
    // same rounded size on every magnification frame, so recomputing it each time was the cost.
    private static readonly Dictionary<(BitmapSource, int), BitmapSource> Prepared = new();

    public static BitmapSource? Load(string path, int size = 256)
    {
        if (string.IsNullOrWhiteSpace(path)) return null;
        // The key includes the size, so the same path at 48 and 256 pixels gives two separate
        // entries.
        string key = path + "|" + size;
        lock (Cache) if (Cache.TryGetValue(key, out var hit)) return hit;

        BitmapSource? bmp = null;
        // Any load failure becomes a null result.
        try { bmp = LoadCore(path, size); }
        catch { /* fall through to null */ }

        // Null results are cached too, so a failing path is not retried until Invalidate. Two
        // threads that miss at the same moment may both run LoadCore, and the last write wins.
        lock (Cache) Cache[key] = bmp!;
        return bmp;
    }

    /// <summary>Drop the cache (e.g. after a theme change).</summary>
    public static void Invalidate()
    {
        lock (Cache) Cache.Clear();
        lock (Prepared) Prepared.Clear();
    }

    /// <summary>
    /// Cached <see cref="Downscale"/>. Dock icons arrive at a couple of dozen rounded sizes;
    /// downscaling each one on every magnification frame was the whole CPU cost of the dock.
    /// </summary>
    public static BitmapSource Prepare(BitmapSource source, int targetPx)
    {
        // The key compares the bitmap by reference. A reloaded icon gets new entries, and old
        // entries stay until the cap clears them.
        var key = (source, targetPx);
        lock (Prepared) if (Prepared.TryGetValue(key, out var hit)) return hit;

        BitmapSource result;
        try { result = Downscale(source, targetPx); }
        catch { result = source; }

        lock (Prepared)
        {
            // Sources come and go (when an app's icon changes) and each entry holds real bitmap
            // memory; a runaway count past this is never correct, only wasteful.
            if (Prepared.Count > 256) Prepared.Clear();
            Prepared[key] = result;
        }
        return result;
    }

    /// <summary>
    /// Draws at <paramref name="targetPx"/> with high-quality scaling and returns a frozen
    /// bitmap, so the dock renders the icon at its on-screen size up front instead of
    /// letting WPF scale it on every frame.
    /// </summary>
    public static BitmapSource Downscale(BitmapSource source, int targetPx)
    {
        // Only the width is checked. A square target is assumed, so a 256-wide source drawn at 48
        // becomes 48×48.
        if (source.PixelWidth <= targetPx) return source; // never upscale

        var drawing = new System.Windows.Media.DrawingGroup();
        RenderOptions.SetBitmapScalingMode(drawing, BitmapScalingMode.HighQuality);
        using (var ctx = drawing.Open())
            ctx.DrawImage(source, new System.Windows.Rect(0, 0, targetPx, targetPx));

        var visual = new System.Windows.Media.DrawingVisual();
        using (var ctx = visual.RenderOpen())
            ctx.DrawDrawing(drawing);

        // The output is fixed at 96 DPI, so one pixel equals one device-independent unit.
        var rtb = new RenderTargetBitmap(targetPx, targetPx, 96, 96, PixelFormats.Pbgra32);
        rtb.Render(visual);
        // The bitmap is frozen so it can be cached and shared across threads.
        rtb.Freeze();
        return rtb;
    }

    private static BitmapSource? LoadCore(string path, int size)
    {
        // Plain image files (jump list icons, PNG/PWA shortcuts): load directly so their alpha survives.
        string ext = System.IO.Path.GetExtension(path);
        if (ext.Equals(".png", StringComparison.OrdinalIgnoreCase) ||
            ext.Equals(".jpg", StringComparison.OrdinalIgnoreCase))
        {
            var img = new BitmapImage();
            img.BeginInit();
            img.UriSource = new Uri(path, UriKind.Absolute);
            // OnLoad reads the whole file now, so the file is not held open afterwards.
            img.CacheOption = BitmapCacheOption.OnLoad;
            img.EndInit();
            img.Freeze();
            return img;
        }

        var iid = typeof(Native.IShellItemImageFactory).GUID;
        Native.SHCreateItemFromParsingName(path, IntPtr.Zero, ref iid, out var factory);
        if (factory is null) return null;
        IntPtr hbitmap = IntPtr.Zero;
        try
        {
            // BIGGERSIZEOK allows a larger cached image to be returned. The real size is taken
            // from the bitmap, not from size.
            factory.GetImage(new Native.SIZE(size, size), Native.SIIGBF.ICONONLY | Native.SIIGBF.BIGGERSIZEOK, out hbitmap);
            if (hbitmap == IntPtr.Zero) return null;
            return FromHBitmapPreservingAlpha(hbitmap);
        }
        finally
        {
            // The HBITMAP belongs to the caller. It is freed here even after the pixels have been
            // copied out.
            if (hbitmap != IntPtr.Zero) Native.DeleteObject(hbitmap);
            Marshal.ReleaseComObject(factory);
        }
    }

    // Icon HBITMAPs from IShellItemImageFactory are 32bpp with real alpha, but
    // WPF's CreateBitmapSourceFromHBitmap discards it entirely (produces opaque or
    // garbage icons). Read the bits ourselves.
    private static BitmapSource? FromHBitmapPreservingAlpha(IntPtr hbitmap)
    {
        if (Native.GetObject(hbitmap, Marshal.SizeOf<Native.BITMAP>(), out var bm) == 0) return null;
        // Bitmaps that are not 32bpp, or that have no accessible bits, carry no alpha to keep, so
        // the WPF conversion is used for them.
        if (bm.bmBitsPixel != 32 || bm.bmBits == IntPtr.Zero)
        {
            var fallback = System.Windows.Interop.Imaging.CreateBitmapSourceFromHBitmap(
                hbitmap, IntPtr.Zero, Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions());
            fallback.Freeze();
            return fallback;
        }

        int w = bm.bmWidth, h = bm.bmHeight;
        // bmWidthBytes is the padded row stride. A 48px 32bpp row is 192 bytes.
        int stride = bm.bmWidthBytes;
        int byteCount = stride * h;
        var buf = new byte[byteCount];
        Marshal.Copy(bm.bmBits, buf, 0, byteCount);

        // Bottom-up DIBs are stored upside down: positive biHeight means bottom-up.
        bool bottomUp = true;
        if (Native.GetObject(hbitmap, Marshal.SizeOf<Native.DIBSECTION>(), out var ds) != 0)
            bottomUp = ds.dsBmih.biHeight > 0;
        if (bottomUp) FlipVertical(buf, stride, h);

        // If every alpha byte is 0, the source didn't supply alpha for this bitmap —
        // force opaque rather than render an invisible icon.
        if (IsFullyTransparent(buf))
        {
            // Every fourth byte is alpha in BGRA order. Setting it to 255 makes the pixels fully
            // opaque.
            for (int i = 3; i < buf.Length; i += 4) buf[i] = 255;
        }

        // Pbgra32 treats the bytes as premultiplied, which matches the layout the shell supplies.
        var src = BitmapSource.Create(w, h, 96, 96, PixelFormats.Pbgra32, null, buf, stride);
        src.Freeze();
        return src;
    }

    private static void FlipVertical(byte[] buf, int stride, int height)
    {
        var row = new byte[stride];
        // For an odd height the middle row stays where it is.
        for (int y = 0; y < height / 2; y++)
        {
            int top = y * stride, bottom = (height - 1 - y) * stride;
            Buffer.BlockCopy(buf, top, row, 0, stride);
            Buffer.BlockCopy(buf, bottom, buf, top, stride);
            Buffer.BlockCopy(row, 0, buf, bottom, stride);
        }
    }

    private static bool IsFullyTransparent(byte[] buf)
    {
        // Stepping by four reads only alpha bytes, starting at offset 3.
        for (int i = 3; i < buf.Length; i += 4)
            if (buf[i] != 0) return false;
        return true;
    }

    // Resolve a .lnk to its target so multiple shortcuts to the same app share a key.
    // Done via the WScript.Shell COM object (late-bound) — avoids pulling in IWshRuntimeLibrary.
    public static List<string> ResolveShortcuts(IEnumerable<string> paths)
    {
        var result = new List<string>();
        object? shell = null;
        try
        {
            var t = Type.GetTypeFromProgID("WScript.Shell");
            // One shell object serves the whole batch instead of one object per path.
            if (t is not null) shell = Activator.CreateInstance(t);
        }
        catch { /* no shell available; use raw paths */ }

        foreach (string p in paths)
        {
            string resolved = p;
            // Anything that is not a .lnk passes through unchanged. The output keeps the same
            // count and order as the input.
            if (shell is not null && p.EndsWith(".lnk", StringComparison.OrdinalIgnoreCase))
            {
                try
                {
                    dynamic lnk = ((dynamic)shell).CreateShortcut(p);
                    string target = lnk.TargetPath;
                    // Shortcuts with an empty target, such as some packaged-app shortcuts, keep
                    // the .lnk path as their key.
                    if (!string.IsNullOrWhiteSpace(target)) resolved = target;
                }
                catch { /* dangling shortcut; keep the .lnk path itself as the key */ }
            }
            result.Add(resolved);
        }
        if (shell is not null)
        {
            try { System.Runtime.InteropServices.Marshal.FinalReleaseComObject(shell); } catch { }
        }
        return result;
    }

    // Resolves a Windows shortcut (.lnk) to the path it points at via WScript.Shell.
    public static string ResolveShortcut(string path)
    {
        // Paths that are not .lnk are returned as they are, without any COM work.
        if (!path.EndsWith(".lnk", StringComparison.OrdinalIgnoreCase)) return path;
        try
        {
            var t = Type.GetTypeFromProgID("WScript.Shell");
            if (t is null) return path;
            object? shell = Activator.CreateInstance(t);
            if (shell is null) return path;
            try
            {
                dynamic lnk = ((dynamic)shell).CreateShortcut(path);
                string target = lnk.TargetPath;
                return string.IsNullOrWhiteSpace(target) ? path : target;
            }
            finally
            {
                Marshal.FinalReleaseComObject(shell);
            }
        }
        catch { return path; }
    }
}
