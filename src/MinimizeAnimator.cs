/*
 * Animates a window shrinking into its dock icon by registering a DWM thumbnail of it on a hidden
 * topmost host window and moving the thumbnail's destination rectangle each frame. Play sets the
 * start and end rectangles, sizes the host to cover both and starts a 16 ms render-priority timer;
 * OnFrame eases position, size and opacity; Stop unregisters the thumbnail and hides the host.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Threading;
using ValvoTo.Interop;

namespace ValvoTo;

/// <summary>
/// The genie effect: a live DWM thumbnail of a window flies from its own frame into its dock icon,
/// shrinking and fading as it goes.
/// </summary>
public sealed class MinimizeAnimator : IDisposable
{
    private const double DurationSeconds = 0.28;
    private const int DWMWA_TRANSITIONS_FORCEDISABLED = 3;

    private readonly Window _host;
    private IntPtr _hostHandle, _thumb;
    private Rect _from, _to;
    private Stopwatch? _clock;
    private bool _running;
    private DispatcherTimer? _timer;
    private readonly HashSet<IntPtr> _prepared = [];

    public MinimizeAnimator()
    {
        // A 10px offscreen hwnd that hosts the DWM thumbnail; its frame is extended over the whole client area.
        _host = new Window
        {
            WindowStyle = WindowStyle.None,
            ResizeMode = ResizeMode.NoResize,
            ShowInTaskbar = false,
            AllowsTransparency = false,
            Background = System.Windows.Media.Brushes.Black,
            Topmost = true,
            ShowActivated = false,
            Left = -4000,
            Top = -4000,
            Width = 10,
            Height = 10,
        };
        _host.SourceInitialized += (_, _) =>
        {
            _hostHandle = new WindowInteropHelper(_host).Handle;
            WindowEffects.MakeToolWindow(_hostHandle, true, true);
            WindowEffects.DisableTransitions(_hostHandle);
            var glass = new Native.MARGINS { cxLeftWidth = -1, cxRightWidth = -1, cyTopHeight = -1, cyBottomHeight = -1 };
            Native.DwmExtendFrameIntoClientArea(_hostHandle, ref glass);
        };
        // Showing and then hiding forces the hwnd to be created, so SourceInitialized has set
        // _hostHandle before any Play call.
        _host.Show();
        _host.Hide();
    }

    /// <summary>Turns off DWM's own transitions for every dock item's windows, once per window.</summary>
    public void PrepareWindows(IReadOnlyList<DockItem> items)
    {
        foreach (var item in items)
            foreach (var h in item.Windows)
                if (_prepared.Add(h))
                {
                    int on = 1; Native.DwmSetWindowAttribute(h, DWMWA_TRANSITIONS_FORCEDISABLED, ref on, 4);
                }

        // Once more than 256 handles are remembered, entries for windows that no longer exist are
        // dropped so the set doesn't keep growing.
        if (_prepared.Count > 256) _prepared.RemoveWhere(h => !Native.IsWindow(h));
    }

    /// Flies a thumbnail of <paramref name="sourceWindow"/> (currently at <paramref name="sourceRect"/>) into
    /// <paramref name="targetIconRect"/>. Call once per minimized window, immediately before minimizing it.
    public void Play(IntPtr sourceWindow, Rect sourceRect, Rect targetIconRect)
    {
        // A new flight cancels any one in progress, releasing its thumbnail before a new one is
        // registered.
        if (_running) Stop();
        if (!Native.IsWindow(sourceWindow)) return;
        if (sourceRect.Width < 1 || sourceRect.Height < 1) return;
        _from = sourceRect; _to = targetIconRect;

        if (Native.DwmRegisterThumbnail(_hostHandle, sourceWindow, out _thumb) != 0 || _thumb == IntPtr.Zero) return;

        // Bound the host to the start/end union so the flight never resizes it.
        var bounds = Rect.Union(_from, _to);
        bounds.Inflate(4, 4);
        Native.SetWindowPos(_hostHandle, Native.HWND_TOPMOST, (int)bounds.X, (int)bounds.Y, (int)bounds.Width, (int)bounds.Height, Native.SWP_NOACTIVATE | Native.SWP_SHOWWINDOW);

        _clock = Stopwatch.StartNew();
        _running = true;
        _timer ??= new DispatcherTimer(DispatcherPriority.Render) { Interval = TimeSpan.FromMilliseconds(16) };
        // The timer is reused across calls; removing the handler before adding it keeps a single
        // OnFrame subscription.
        _timer.Tick -= OnFrame; _timer.Tick += OnFrame;
        _timer.Start();
    }

    private void OnFrame(object? sender, EventArgs e)
    {
        if (!_running || _clock is null) return;
        // t is the fraction of the 0.28 s flight elapsed; at t = 1 or beyond the flight ends
        // through Stop.
        var t = _clock.Elapsed.TotalSeconds / DurationSeconds;
        if (t >= 1) { Stop(); return; }
        var k = EaseInOutCubic(t);
        var x = Lerp(_from.X, _to.X, k); var y = Lerp(_from.Y, _to.Y, k);
        var w = Lerp(_from.Width, _to.Width, k); var h = Lerp(_from.Height, _to.Height, k);

        // The thumbnail rectangle is relative to the host window, so the interpolated screen
        // position is offset by the host's top-left corner.
        Native.GetWindowRect(_hostHandle, out var hr);
        // Opacity falls linearly with eased progress: k = 0.5 gives 255 × 0.725 ≈ 184, and k = 1
        // gives 114.
        var props = new Native.DWM_THUMBNAIL_PROPERTIES
        {
            dwFlags = Native.DWM_TNP_RECTDESTINATION | Native.DWM_TNP_OPACITY | Native.DWM_TNP_VISIBLE | Native.DWM_TNP_SOURCECLIENTAREAONLY,
            rcDestination = new Native.RECT((int)Math.Round(x - hr.Left), (int)Math.Round(y - hr.Top), (int)Math.Round(x - hr.Left + w), (int)Math.Round(y - hr.Top + h)),
            opacity = (byte)Math.Clamp(255 * (1 - k * 0.55), 0, 255),
            fVisible = true,
            fSourceClientAreaOnly = false,
        };
        Native.DwmUpdateThumbnailProperties(_thumb, ref props);
    }

    private void Stop()
    {
        _running = false;
        _timer?.Stop();
        _clock = null;
        if (_thumb != IntPtr.Zero) { Native.DwmUnregisterThumbnail(_thumb); _thumb = IntPtr.Zero; }
        Native.SetWindowPos(_hostHandle, IntPtr.Zero, 0, 0, 0, 0, Native.SWP_NOMOVE | Native.SWP_NOSIZE | Native.SWP_NOZORDER | Native.SWP_NOACTIVATE | Native.SWP_HIDEWINDOW);
    }

    private static double Lerp(double a, double b, double t) => a + (b - a) * t;
    /// <summary>
    /// Cubic ease-in-out: t = 0.25 gives 0.0625, t = 0.5 gives 0.5, t = 0.75 gives 0.9375, so the
    /// flight starts and ends slowly.
    /// </summary>
    private static double EaseInOutCubic(double t) => t < 0.5 ? 4 * t * t * t : 1 - Math.Pow(-2 * t + 2, 3) / 2;

    public void Dispose()
    {
        Stop();
        _host.Close();
    }
}
