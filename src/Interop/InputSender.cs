using System.Runtime.InteropServices;

namespace ValvoTo.Interop;

/// <summary>Types a key chord into whatever has focus, e.g. Win+D for Show Desktop.</summary>
internal static class InputSender
{
    private static readonly (KeyMods Mod, ushort Vk)[] Modifiers =
    [
        (KeyMods.Ctrl, Native.VK_CONTROL),
        (KeyMods.Alt, Native.VK_MENU),
        (KeyMods.Shift, Native.VK_SHIFT),
        (KeyMods.Win, Native.VK_LWIN),
    ];

    /// <summary>One SendInput batch, so no real keystroke can land between the chord's events.</summary>
    public static void Send(KeyMods mods, VirtualKey key)
    {
        var held = Modifiers.Where(m => mods.HasFlag(m.Mod)).Select(m => m.Vk).ToList();
        var inputs = new List<Native.INPUT>(held.Count * 2 + 2);
        inputs.AddRange(held.Select(vk => Key(vk, false)));
        inputs.Add(Key((ushort)key, false));
        inputs.Add(Key((ushort)key, true));
        for (int i = held.Count - 1; i >= 0; i--) inputs.Add(Key(held[i], true));
        Native.SendInput((uint)inputs.Count, inputs.ToArray(), Marshal.SizeOf<Native.INPUT>());
    }

    private static Native.INPUT Key(ushort vk, bool up) => new()
    {
        type = Native.INPUT_KEYBOARD,
        U = new Native.InputUnion { ki = new Native.KEYBDINPUT { wVk = vk, dwFlags = up ? Native.KEYEVENTF_KEYUP : 0 } },
    };
}
