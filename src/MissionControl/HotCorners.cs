using System;
using System.Drawing;
using System.Windows.Forms;
using ValvoTo.Interop;

namespace ValvoTo.MissionControl;

/// <summary>
/// Which corner of the screen a poll landed in, seen through a dwell and a re-arm.
///
/// Both exist to keep this from fighting ordinary use of the screen. A corner sensor of one pixel turns the
/// moment the pointer passes through it into a misfire, so the cursor has to sit there for a beat first.
/// And once a corner has fired, it won't fire again until the pointer has actually left that corner and come
/// back - otherwise holding it against the edge would fire the action again the instant it finishes.
/// </summary>
internal sealed class HotCorners
{
    const int CornerPx = 6;
    const double DwellSeconds = 0.18;
    const int RearmPx = 40;

    readonly Func<HotCornersConfig> _config;
    readonly Action<HotCornerAction, Screen> _fire;

    ScreenCorner? _armedCorner;
    string? _armedDevice;
    Rectangle _armedBounds;
    double _armedSince;
    bool _fired;

    public HotCorners(Func<HotCornersConfig> config, Action<HotCornerAction, Screen> fire)
    { _config = config; _fire = fire; }

    public void Update(double now, Native.POINT cursor)
    {
        var cfg = _config();
        if (cfg == null || !cfg.Any) return;

        // The corner is judged on whichever monitor holds the cursor, so every display has its own
        // four corners.
        var screen = Screen.FromPoint(new Point(cursor.X, cursor.Y));
        var b = screen.Bounds;
        var corner = CornerAt(cursor, b, CornerPx);

        if (corner == null)
        {
            // Re-arming needs the pointer more than 40 pixels from the fired corner, on the monitor it
            // fired on, on either axis, well past the 6-pixel sensor, so jitter at the edge can't refire.
            if (_fired && _armedCorner != null && FarFrom(cursor, _armedBounds, _armedCorner.Value, RearmPx))
            {
                _fired = false;
                _armedCorner = null;
                _armedDevice = null;
            }
            // A corner left before its dwell finished forgets its count, so a later pass has to
            // wait the full dwell again.
            if (!_fired) { _armedCorner = null; _armedDevice = null; }
            return;
        }

        // The pointer is in a corner. Start counting, unless it was already counting this one.
        if (_armedCorner != corner || _armedDevice != screen.DeviceName)
        { _armedCorner = corner; _armedDevice = screen.DeviceName; _armedBounds = b; _armedSince = now; _fired = false; return; }

        if (_fired) return;
        // The cursor must stay 0.18 seconds in one corner before its action fires.
        if (now - _armedSince < DwellSeconds) return;

        // Marked fired even when the corner has no action, so it stays quiet until re-armed.
        _fired = true;
        var action = cfg.ActionFor(corner.Value);
        if (action != HotCornerAction.None) _fire(action, screen);
    }

    /// <summary>Any point of an <paramref name="slack"/>-pixel square in the corner counts, so the whole visible
    /// corner is live rather than only the single pixel the geometry names.</summary>
    static ScreenCorner? CornerAt(Native.POINT p, Rectangle b, int slack)
    {
        // Right and Bottom are exclusive, hence the minus one: on a 1920-wide screen, X from 1913
        // to 1919 counts as the right edge.
        bool left = p.X <= b.Left + slack, right = p.X >= b.Right - 1 - slack;
        bool top = p.Y <= b.Top + slack, bottom = p.Y >= b.Bottom - 1 - slack;
        if (top && left) return ScreenCorner.TopLeft;
        if (top && right) return ScreenCorner.TopRight;
        if (bottom && left) return ScreenCorner.BottomLeft;
        if (bottom && right) return ScreenCorner.BottomRight;
        return null;
    }

    static bool FarFrom(Native.POINT p, Rectangle b, ScreenCorner c, int distance)
    {
        (int cx, int cy) = c switch
        {
            ScreenCorner.TopLeft => (b.Left, b.Top),
            ScreenCorner.TopRight => (b.Right - 1, b.Top),
            ScreenCorner.BottomLeft => (b.Left, b.Bottom - 1),
            _ => (b.Right - 1, b.Bottom - 1),
        };
        // Distance is per axis, not diagonal: leaving along either axis alone is enough.
        return Math.Abs(p.X - cx) > distance || Math.Abs(p.Y - cy) > distance;
    }
}
