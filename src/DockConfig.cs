/*
 * Plain settings classes that System.Text.Json reads and writes as the dock's configuration:
 * DockConfig holds the dock's own options plus a HotCornersConfig, a MenuBarConfig and the list of
 * pinned DockItemConfig entries. Property initializers supply the defaults, so a key missing from
 * the file keeps its initial value, and an enum property missing from the file keeps its zero
 * member. HotCornersConfig also answers which action a screen corner is bound to.
 */
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

using IoPath = System.IO.Path;

namespace ValvoTo;

/// <summary>
/// Kind of a pinned entry; App is the zero member, so an item saved without Kind reads as an app.
/// </summary>
public enum DockItemKind { App, Separator, Trash }

/// <summary>Never is the default, so a config without the value keeps the dock shown.</summary>
public enum DockHideMode { Never, Always }

/// <summary>
/// AllDisplays is value 0: a config written before DisplayMode existed reads as it.
/// </summary>
public enum DockDisplayMode { AllDisplays, Specific, FollowCursor }

/// <summary>
/// One pinned entry as stored in the config; Path starts as an empty string rather than null, while
/// the other text fields stay null when absent.
/// </summary>
public sealed class DockItemConfig
{
    public DockItemKind Kind { get; set; }
    public string Path { get; set; } = "";
    public string? Arguments { get; set; }
    public string? Label { get; set; }
    public string? IconPath { get; set; }
    // Processes whose windows belong to this app.
    public List<string>? MatchProcesses { get; set; }
}

public sealed class DockConfig
{
    public DockHideMode HideMode { get; set; }
    public double IconSize { get; set; } = 48;
    public double MaxIconSize { get; set; } = 96;
    public double Spacing { get; set; } = 10;
    public double Padding { get; set; } = 14;
    public double MagnificationRange { get; set; } = 1.7;
    public bool Magnification { get; set; } = true;
    /// <summary>
    /// Nullable, so a file that leaves the key out reads as null rather than false.
    /// </summary>
    public bool? AutoHide { get; set; }
    public double ScreenMargin { get; set; } = 10;
    public double CornerRadius { get; set; } = 20;
    public int AutoHideDelayMs { get; set; } = 350;
    public bool ReserveSpace { get; set; } = false;
    public bool ShowRunningIndicators { get; set; } = true;
    public bool ShowLabels { get; set; } = true;
    public bool ShowWindowPreviews { get; set; } = true;
    public int WindowPreviewDelayMs { get; set; } = 300;
    public DockDisplayMode DisplayMode { get; set; }
    public bool BounceOnLaunch { get; set; } = true;
    public bool MinimizeAnimation { get; set; } = true;
    public bool ShowTrash { get; set; } = true;
    public bool ShowRunningApps { get; set; } = true;
    public bool RunOnStartup { get; set; } = false;
    public int MonitorIndex { get; set; } = -1;
    public int DisplaySwitchDelayMs { get; set; } = 220;
    public string Theme { get; set; } = "Auto";
    public double TintOpacity { get; set; } = 0.42;
    // Hotkeys, "Ctrl+F3" style.
    public string MissionControlHotkey { get; set; } = "F3";
    public string AppExposeHotkey { get; set; } = "Ctrl+F3";
    public int AppExposeHoldMs { get; set; } = 450;
    // On, Mission Control shows only the current desktop's windows; off, every desktop's.
    public bool MissionControlCurrentDesktopOnly { get; set; } = true;
    /// <summary>
    /// Both sections start as fresh objects, so a config without them still deserializes with their
    /// defaults in place.
    /// </summary>
    public HotCornersConfig HotCorners { get; set; } = new();
    public MenuBarConfig MenuBar { get; set; } = new();
    // Apps the dock shows permanently.
    public List<DockItemConfig> Items { get; set; } = [];
}

/// What each screen corner does when the pointer rests in it.
public sealed class HotCornersConfig
{
    public MissionControl.HotCornerAction TopLeft { get; set; }
    public MissionControl.HotCornerAction TopRight { get; set; }
    public MissionControl.HotCornerAction BottomLeft { get; set; }
    public MissionControl.HotCornerAction BottomRight { get; set; }

    /// <summary>
    /// Computed from the four corners and left out of the JSON; true when at least one corner has
    /// an action other than None.
    /// </summary>
    [JsonIgnore]
    public bool Any => TopLeft != MissionControl.HotCornerAction.None
                    || TopRight != MissionControl.HotCornerAction.None
                    || BottomLeft != MissionControl.HotCornerAction.None
                    || BottomRight != MissionControl.HotCornerAction.None;

    /// <summary>
    /// Maps a corner to its stored action; any ScreenCorner value not matched by the first three
    /// arms, BottomRight included, falls to the BottomRight action.
    /// </summary>
    public MissionControl.HotCornerAction ActionFor(MissionControl.ScreenCorner corner) => corner switch
    {
        MissionControl.ScreenCorner.TopLeft => TopLeft,
        MissionControl.ScreenCorner.TopRight => TopRight,
        MissionControl.ScreenCorner.BottomLeft => BottomLeft,
        _ => BottomRight,
    };
}

public sealed class MenuBarConfig
{
    public bool Enabled { get; set; } = true;
    public bool OnEveryDisplay { get; set; } = true;
    public double Height { get; set; } = 24;
    public double TintOpacity { get; set; } = 0.55;
    public bool ReserveSpace { get; set; } = true;
    public bool HideInFullscreen { get; set; } = true;
    public bool ShowAppMenus { get; set; } = true;
    public bool MacKeyGlyphs { get; set; } = true;
    public bool ShowBattery { get; set; } = true;
    public bool ShowBatteryPercent { get; set; } = true;
    public bool ShowWifi { get; set; } = true;
    /// <summary>
    /// ShowVolume and ShowSeconds have no initializer, so unlike the other menu-bar toggles they
    /// default to false.
    /// </summary>
    public bool ShowVolume { get; set; }
    public bool ShowControlCenter { get; set; } = true;
    public bool ShowSpotlight { get; set; } = true;
    public bool ShowDate { get; set; } = true;
    public bool ShowSeconds { get; set; }
    public string TimeFormat { get; set; } = "Auto";
}
