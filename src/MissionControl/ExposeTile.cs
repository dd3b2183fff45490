using System;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace ValvoTo.MissionControl;

/// <summary>
/// One window as Exposé holds it: its thumbnail handle, its title and icon, and the rectangles it is laid
/// out and animated through. Everything here is a drawing, never a control.
/// </summary>
internal sealed class ExposeTile
{
    public IntPtr Hwnd;
    public IntPtr Thumb;                  // DwmRegisterThumbnail handle

    public string Title = "";
    public BitmapSource? Icon;            // the window's own glyph; may be null

    /// <summary>
    /// Source, Target and Current are all in the same coordinate space, so Current can be
    /// interpolated from one toward the other.
    /// </summary>
    public Rect Source;                   // where the thumbnail lands at the assigned size
    public Rect Target;                   // the card slot this tile is animating toward
    public Rect Current;                  // what we have last applied

    public Rect Caption;                  // the title strip laid out beneath the card
    /// <summary>
    /// Built lazily and kept with the tile, so the caption is not reshaped every frame.
    /// </summary>
    public FormattedText? Text;           // the caption glyphs
}
