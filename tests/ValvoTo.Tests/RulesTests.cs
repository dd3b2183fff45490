/*
 * Small rule checks: which action each hot corner maps to, how hotkey text parses into
 * RegisterHotKey modifier bits and a key, and when a shell app counts as packaged.
 */
using ValvoTo.Interop;
using ValvoTo.MissionControl;
using VirtualKey = Windows.System.VirtualKey;

namespace ValvoTo.Tests;

public class HotCornersConfigTests
{
    [Fact]
    public void EachCornerHasItsOwnActionAndAnyTellsWhetherOneIsSet()
    {
        // A fresh config has no action on any corner, so Any is false until one is set.
        var corners = new HotCornersConfig();
        Assert.False(corners.Any);
        corners.BottomRight = HotCornerAction.LockScreen;
        Assert.True(corners.Any);

        corners.TopLeft = HotCornerAction.MissionControl;
        corners.TopRight = HotCornerAction.AppExpose;
        corners.BottomLeft = HotCornerAction.ShowDesktop;

        Assert.Equal(HotCornerAction.MissionControl, corners.ActionFor(ScreenCorner.TopLeft));
        Assert.Equal(HotCornerAction.AppExpose, corners.ActionFor(ScreenCorner.TopRight));
        Assert.Equal(HotCornerAction.ShowDesktop, corners.ActionFor(ScreenCorner.BottomLeft));
        Assert.Equal(HotCornerAction.LockScreen, corners.ActionFor(ScreenCorner.BottomRight));
        // An undefined corner value such as 42 must give the bottom-right action.
        Assert.Equal(HotCornerAction.LockScreen, corners.ActionFor((ScreenCorner)42));
    }
}

public class HotkeyTextTests
{
    /// <summary>
    /// Modifier names parse in any case and order, with "Control" taken like "Ctrl"; bits are Alt
    /// 0x1, Ctrl 0x2, Shift 0x4, Win 0x8, so Alt+Shift expects 5.
    /// </summary>
    [Theory]
    [InlineData("F3", 0, VirtualKey.F3)]
    [InlineData("Ctrl+F3", 0x2, VirtualKey.F3)]
    [InlineData("Alt+Shift+F3", 0x1 | 0x4, VirtualKey.F3)]
    [InlineData("Control+alt+SHIFT+Win+m", 0x1 | 0x4 | 0x2 | 0x8, VirtualKey.M)]
    [InlineData("Win+5", 0x8, VirtualKey.Number5)]
    public void TextsThatParse(string text, int mods, VirtualKey key)
    {
        // KeyMods is internal, so the cases carry its RegisterHotKey bits.
        Assert.True(HotkeyService.TryParse(text, out var parsedMods, out var parsedKey));
        Assert.Equal((KeyMods)mods, parsedMods);
        Assert.Equal(key, parsedKey);
    }

    /// <summary>
    /// Rejected: empty text, modifiers without a key, two keys, and a two-digit number as the key.
    /// </summary>
    [Theory]
    [InlineData("")]
    [InlineData("Ctrl+Alt")]
    [InlineData("F3+F4")]
    [InlineData("Ctrl+Shift")]
    [InlineData("Win+65")]
    public void TextsThatDoNot(string? text) =>
        Assert.False(HotkeyService.TryParse(text, out _, out _));
}

public class ShellAppTests
{
    [Fact]
    public void APackagedAppIsAnAppIdWithoutAPath()
    {
        // An id containing "!" without a path is packaged; a path to a shortcut is not, nor a path
        // that merely contains "!".
        Assert.True(new ShellApp("Calculator", "Microsoft.WindowsCalculator_8wekyb3d8bbwe!App").IsPackaged);
        Assert.False(new ShellApp("Notepad", @"C:\ProgramData\Microsoft\Windows\Start Menu\Programs\Notepad.lnk").IsPackaged);
        Assert.False(new ShellApp("Odd", @"C:\Games\Wow!\game.exe").IsPackaged);
    }
}
