/*
 * Modifier-key bit flags that combine with OR, e.g. Ctrl | Shift gives 0x0006.
 */
namespace ValvoTo.Interop;

[System.Flags]
internal enum KeyMods
{
    None  = 0x0000,
    Alt   = 0x0001,
    Ctrl  = 0x0002,
    Shift = 0x0004,
    Win   = 0x0008,
}
