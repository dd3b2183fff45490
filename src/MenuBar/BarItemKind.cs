/*
 * Enumerates nine bar item kinds, numbered from zero in declaration order.
 */
namespace ValvoTo.MenuBar;

internal enum BarItemKind
{
    Apple,

    AppName,

    Menu,

    Battery,

    Wifi,

    Volume,

    ControlCenter,

    Spotlight,

    Clock,
}
