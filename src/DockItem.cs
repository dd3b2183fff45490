/*
 * Runtime state of one dock entry: the stored DockItemConfig plus its resolved target, icon,
 * label, open window handles, running state, bounce and launch animation values, and the icon's
 * last on-screen position.
 */
using System.Windows.Media.Imaging;

namespace ValvoTo;

public sealed class DockItem
{
    public DockItemConfig Config = new();
    public string ResolvedTargetPath = "";
    public BitmapSource? Icon;
    public string DisplayLabel = "";
    public List<IntPtr> Windows = [];
    public bool IsTransient;

    public bool UsesClockFace;
    public DockItemKind Kind => Config.Kind;
    public bool IsRunning;
    public int WindowCount;

    public double BounceOffset;
    public double BounceStart = -1;
    public double LaunchPulse;

    // Last-known on-screen position of the icon.
    public double LastScreenCenterX;
    public double LastScreenTopY;
    public double LastScreenSize;
}
