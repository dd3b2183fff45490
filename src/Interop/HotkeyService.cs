using System.Runtime.InteropServices;
using System.Windows.Interop;

namespace ValvoTo.Interop;

/// <summary>
/// Global hotkeys written "Ctrl+F3" style, registered on a message-only window. The parser is
/// static and free of WPF types so it can be tested without a desktop.
/// </summary>
internal sealed class HotkeyService : IDisposable
{
    /// <summary>Modifier keys are part of a chord, never its key.</summary>
    private static readonly HashSet<VirtualKey> ModifierKeys =
    [
        VirtualKey.None, VirtualKey.Control, VirtualKey.Shift, VirtualKey.Menu,
        VirtualKey.LeftWindows, VirtualKey.RightWindows, VirtualKey.LeftControl, VirtualKey.RightControl,
        VirtualKey.LeftShift, VirtualKey.RightShift, VirtualKey.LeftMenu, VirtualKey.RightMenu,
    ];

    /// <summary>One per id; Number is the RegisterHotKey id, Action set only while registered.</summary>
    private sealed class Binding
    {
        public readonly int Number;
        public Binding(int number) => Number = number;
        public Action? Action;
        public HotkeyState State;
    }

    private readonly Dictionary<string, Binding> _bindings = [];
    private HwndSource? _source;

    public void Register(string id, string text, Action action)
    {
        if (!_bindings.TryGetValue(id, out var binding))
            _bindings[id] = binding = new Binding(_bindings.Count + 1);
        if (binding.Action is not null)
        {
            Native.UnregisterHotKey(_source!.Handle, binding.Number);
            binding.Action = null;
        }
        if (!TryParse(text, out var mods, out var key))
        {
            binding.State = HotkeyState.Unparseable;
            return;
        }
        _source ??= CreateSource();
        if (Native.RegisterHotKey(_source.Handle, binding.Number, (uint)mods | Native.MOD_NOREPEAT, (uint)key))
        {
            binding.Action = action;
            binding.State = HotkeyState.Registered;
        }
        else
        {
            ConfigService.Log($"Hotkey {id} '{text}' refused: error {Marshal.GetLastWin32Error()}");
            binding.State = HotkeyState.InUseByAnotherApp;
        }
    }

    /// <summary>An id never registered has no key, so it reads as Unparseable.</summary>
    public HotkeyState StateOf(string id) =>
        _bindings.TryGetValue(id, out var binding) ? binding.State : HotkeyState.Unparseable;

    /// <summary>
    /// Modifiers Ctrl/Control, Alt, Shift, Win (any case) joined by '+', then exactly one key
    /// named as a VirtualKey member; a digit stands for its NumberN key.
    /// </summary>
    internal static bool TryParse(string? text, out KeyMods mods, out VirtualKey key)
    {
        mods = KeyMods.None;
        key = VirtualKey.None;
        if (string.IsNullOrWhiteSpace(text)) return false;
        var parts = text.Split('+', StringSplitOptions.TrimEntries);
        for (int i = 0; i < parts.Length - 1; i++)
        {
            var mod = parts[i].ToUpperInvariant() switch
            {
                "CTRL" or "CONTROL" => KeyMods.Ctrl,
                "ALT" => KeyMods.Alt,
                "SHIFT" => KeyMods.Shift,
                "WIN" => KeyMods.Win,
                _ => KeyMods.None,
            };
            if (mod == KeyMods.None) { mods = KeyMods.None; return false; }
            mods |= mod;
        }
        var name = parts[^1];
        if (name.Length == 1 && char.IsAsciiDigit(name[0])) name = "Number" + name;
        // Letters and digits only, starting with a letter: Enum.TryParse would also take numbers
        // and comma-joined lists.
        if (name.Length > 0 && char.IsAsciiLetter(name[0]) && name.All(char.IsAsciiLetterOrDigit)
            && Enum.TryParse(name, true, out key) && !ModifierKeys.Contains(key))
            return true;
        mods = KeyMods.None;
        key = VirtualKey.None;
        return false;
    }

    public void Dispose()
    {
        foreach (var binding in _bindings.Values)
            if (binding.Action is not null) Native.UnregisterHotKey(_source!.Handle, binding.Number);
        _bindings.Clear();
        _source?.Dispose();
        _source = null;
    }

    private HwndSource CreateSource()
    {
        var source = new HwndSource(new HwndSourceParameters("ValvoTo.Hotkeys")
        {
            ParentWindow = new IntPtr(-3), // HWND_MESSAGE
            WindowStyle = 0,
        });
        source.AddHook(WndProc);
        return source;
    }

    private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
    {
        if (msg != Native.WM_HOTKEY) return IntPtr.Zero;
        int number = wParam.ToInt32();
        foreach (var binding in _bindings.Values)
            if (binding.Number == number && binding.Action is { } action)
            {
                handled = true;
                action();
                break;
            }
        return IntPtr.Zero;
    }
}
