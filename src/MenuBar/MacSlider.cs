/*
 * Provides a horizontal drag control whose value runs from 0 to 1 and is reported through
 * callbacks. A left-button press captures the mouse and starts a drag. Each move during the drag,
 * and the final release, maps the pointer's x to a fraction of the width in Apply. Apply sets
 * Value and then invokes ValueChanged, passing final as true only on release. Value clamps its
 * input and redraws only when the value actually moves.
 */
using System;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;

namespace ValvoTo.MenuBar;

/// <summary>Pill-style drag slider with a translucent track and a filled body.</summary>
internal sealed class MacSlider : FrameworkElement
{
    public Action<DrawingContext, Rect, Brush>? Glyph;   // draws an inner symbol (choice markers)
    public Action<double, bool>? ValueChanged;           // (normalized value, final)

    private double _value;                               // 0..1
    public bool Dark;
    private bool _dragging;

    public double Value
    {
        get => _value;
        set
        {
            double v = Math.Clamp(value, 0, 1);
            // Changes smaller than 0.0005 are dropped so they cause no redraw, but Apply still
            // fires ValueChanged with the unchanged value.
            if (Math.Abs(v - _value) < 0.0005) return;
            _value = v;
            InvalidateVisual();
        }
    }

    public MacSlider()
    {
        Height = 30;
        Cursor = Cursors.Arrow;
    }

    protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
    {
        _dragging = true;
        CaptureMouse();
        Apply(e.GetPosition(this).X, false);
        e.Handled = true;
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        if (!_dragging) return;
        Apply(e.GetPosition(this).X, false);
    }

    protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e)
    {
        if (!_dragging) return;
        _dragging = false;
        ReleaseMouseCapture();
        Apply(e.GetPosition(this).X, true);
        e.Handled = true;
    }

    private void Apply(double x, bool final)
    {
        // Guards against a zero width before layout. For example, x=150 on a 300-wide slider gives
        // 0.5, and an x outside the control clamps to 0 or 1.
        double w = Math.Max(1, ActualWidth);
        Value = x / w;
        ValueChanged?.Invoke(_value, final);
    }

    protected override void OnRender(DrawingContext dc)
    {
        double w = ActualWidth, h = ActualHeight;
        if (w <= 0 || h <= 0) return;
        // The corner radius is 28% of the height, so the default height of 30 gives 8.4.
        double r = h * 0.28;
        var full = new Rect(0, 0, w, h);

        var track = new SolidColorBrush(Dark ? Color.FromArgb(48, 255, 255, 255) : Color.FromArgb(30, 0, 0, 0));
        track.Freeze();
        dc.DrawRoundedRectangle(track, null, full, r, r);

        double fill = Math.Clamp(_value, 0, 1) * w;
        var body = new SolidColorBrush(Dark ? Color.FromArgb(238, 255, 255, 255) : Color.FromArgb(255, 255, 255, 255));
        body.Freeze();
        // filled body up to the value
        if (fill > 0.5)
        {
            // Clipping the full rounded shape to the fill width keeps the rounded left end while
            // cutting the right edge straight.
            dc.PushClip(new RectangleGeometry(new Rect(0, 0, fill, h)));
            dc.DrawRoundedRectangle(body, null, full, r, r);
            dc.Pop();
        }
        // glyph, clipped: dark on the fill, theme-contrasting after it
        if (Glyph != null)
        {
            var g = new Rect(h * 0.12, 0, h, h);
            var left = new SolidColorBrush(Color.FromArgb(150, 0, 0, 0));
            left.Freeze();
            var right = new SolidColorBrush(Dark ? Color.FromArgb(190, 255, 255, 255) : Color.FromArgb(150, 0, 0, 0));
            right.Freeze();
            // The glyph is drawn twice under complementary clips, so each side of the fill edge
            // gets its own brush.
            dc.PushClip(new RectangleGeometry(new Rect(0, 0, fill, h)));
            Glyph(dc, g, left);
            dc.Pop();
            dc.PushClip(new RectangleGeometry(new Rect(fill, 0, Math.Max(0, w - fill), h)));
            Glyph(dc, g, right);
            dc.Pop();
        }
    }
}
