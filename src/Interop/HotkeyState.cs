/*
 * Names three possible hotkey states, numbered from zero in declaration order.
 */
namespace ValvoTo.Interop;

internal enum HotkeyState
{
    Registered,
    Unparseable,
    InUseByAnotherApp,
}
