/*
 * Defines two enums, four screen corners and seven corner actions; None is zero, the action's
 * default value.
 */
namespace ValvoTo.MissionControl;

public enum ScreenCorner
{
    TopLeft,
    TopRight,
    BottomLeft,
    BottomRight,
}

public enum HotCornerAction
{
    None,

    MissionControl,

    AppExpose,

    ShowDesktop,

    Launchpad,

    Spotlight,

    LockScreen,
}
