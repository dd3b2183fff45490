using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using ValvoTo.Interop;

namespace ValvoTo.MenuBar;

/// <summary>
/// Re-tints the shared menu brushes to the current light/dark + accent scheme.
/// </summary>
internal static class MacMenuTheme
{
    public static void Apply(bool dark)
    {
        // Without a running application there are no resources to tint, so nothing changes.
        ResourceDictionary res = Application.Current?.Resources;
        if (res == null) return;
        // Each key gets a new frozen brush instead of a mutated one, so anything referencing the
        // key dynamically picks up the change.
        res["MacMenuBackground"] = Frozen(dark ? Color.FromRgb(42, 42, 46) : Color.FromRgb(247, 247, 249));
        res["MacMenuBorderBrush"] = Frozen(dark ? Color.FromArgb(38, 255, 255, 255) : Color.FromArgb(28, 0, 0, 0));
        res["MacMenuForeground"] = Frozen(dark ? Color.FromArgb(240, 255, 255, 255) : Color.FromArgb(235, 0, 0, 0));
        res["MacMenuSeparatorBrush"] = Frozen(dark ? Color.FromArgb(34, 255, 255, 255) : Color.FromArgb(26, 0, 0, 0));
        // The highlight follows the system accent colour, and its text is always white.
        res["MacMenuHighlight"] = Frozen(WindowEffects.GetAccentColor());
        res["MacMenuHighlightForeground"] = Frozen(Colors.White);
    }

    private static Brush Frozen(Color c)
    {
        var b = new SolidColorBrush(c);
        b.Freeze();
        return b;
    }

    /// <summary>A context menu using the shared menu, item and separator styles.</summary>
    public static ContextMenu NewMenu()
    {
        var app = Application.Current;
        var menu = new ContextMenu
        {
            Style = app?.TryFindResource("MacMenuStyle") as Style,
            HasDropShadow = SystemParameters.DropShadow,
        };
        // Item and separator styles go into the menu's own resources, so every item added later
        // picks them up: the item's as its implicit style, the separator's under the key a menu
        // gives its separators in place of an implicit style. A missing style leaves the defaults.
        var pool = new ResourceDictionary();
        if (app?.TryFindResource("MacMenuItemStyle") is Style itemStyle)
            pool[typeof(MenuItem)] = itemStyle;
        if (app?.TryFindResource("MacMenuSeparatorStyle") is Style sepStyle)
            pool[MenuItem.SeparatorStyleKey] = sepStyle;
        menu.Resources = pool;
        return menu;
    }

    /// <summary>A menu item that runs <paramref name="action"/> on click and logs any failure.</summary>
    public static MenuItem Item(string header, Action action, string gesture = "")
    {
        var item = new MenuItem { Header = header, InputGestureText = gesture };
        item.Click += (_, _) =>
        {
            // Exceptions from the action are logged and swallowed, so a failing menu action never
            // escapes the click handler.
            try { action(); } catch (Exception e) { ConfigService.Log($"Menu action failed: {e}"); }
        };
        return item;
    }
}
