/*
 * Checks how ConfigService seeds, migrates, repairs and saves the dock configuration, each test
 * against a config root of its own. The constructor points XDG_CONFIG_HOME at a fresh temporary
 * folder, and Dispose puts the old value back and deletes that folder. Because every test gets a
 * different root, ConfigService.ConfigPath and ConfigDir must follow the variable rather than keep
 * a path found earlier. WriteConfig plants raw JSON before Load runs, so each test sees exactly
 * the file it wrote.
 */
using System.IO;
using System.Text.Json;

namespace ValvoTo.Tests;

/// <summary>
/// ApplicationData lies under XDG_CONFIG_HOME on Linux, so each test gets a folder of its own.
/// The tests of this class run one at a time, which keeps the variable theirs.
/// </summary>
public sealed class ConfigServiceTests : IDisposable
{
    private readonly string _root = Directory.CreateTempSubdirectory("valvoto-tests").FullName;
    /// <summary>
    /// May be null when the variable was unset; setting it back to null in Dispose removes the
    /// variable again.
    /// </summary>
    private readonly string? _saved = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");

    public ConfigServiceTests() => Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", _root);

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", _saved);
        // Recursive because Load leaves the config, its log and any .broken copy under the root.
        Directory.Delete(_root, recursive: true);
    }

    private static void WriteConfig(string json)
    {
        // Load has not run yet in the tests that call this, so the config folder may not exist.
        Directory.CreateDirectory(ConfigService.ConfigDir);
        File.WriteAllText(ConfigService.ConfigPath, json);
    }

    [Fact]
    public void FirstRunSeedsTheDockAndSavedSettingsComeBack()
    {
        // Guards the rest of the test: were the path not under the temporary root, it would read
        // and overwrite a real configuration.
        Assert.StartsWith(_root, ConfigService.ConfigPath);

        var seeded = ConfigService.Load();

        Assert.True(File.Exists(ConfigService.ConfigPath));
        // A first run must seed a default list that ends with a separator followed by the trash.
        Assert.Equal(DockItemKind.Separator, seeded.Items[^2].Kind);
        Assert.Equal(DockItemKind.Trash, seeded.Items[^1].Kind);

        seeded.IconSize = 60;
        seeded.HideMode = DockHideMode.Always;
        seeded.HotCorners.TopLeft = MissionControl.HotCornerAction.MissionControl;
        // Inserting at the front leaves the seeded separator and trash at the end, and the count
        // check below confirms the round trip neither adds nor drops items.
        seeded.Items.Insert(0, new DockItemConfig { Kind = DockItemKind.App, Path = @"C:\Tools\app.exe", MatchProcesses = ["app"] });
        ConfigService.Save(seeded);

        var loaded = ConfigService.Load();
        Assert.Equal(60, loaded.IconSize);
        Assert.Equal(DockHideMode.Always, loaded.HideMode);
        Assert.Equal(MissionControl.HotCornerAction.MissionControl, loaded.HotCorners.TopLeft);
        Assert.Equal(@"C:\Tools\app.exe", loaded.Items[0].Path);
        Assert.Equal(["app"], loaded.Items[0].MatchProcesses!);
        Assert.Equal(seeded.Items.Count, loaded.Items.Count);
        // The save is atomic: nothing is left of its temporary file.
        Assert.False(File.Exists(ConfigService.ConfigPath + ".tmp"));
        // Enums are written by name, and the derived HotCorners.Any is not written at all.
        var json = File.ReadAllText(ConfigService.ConfigPath);
        Assert.Contains("\"Always\"", json);
        Assert.DoesNotContain("\"Any\"", json);
    }

    [Fact]
    public void OldAutoHideBecomesHideModeAlwaysAndIsDroppedOnSave()
    {
        // The older AutoHide flag with no HideMode at all.
        WriteConfig("""{ "AutoHide": true, "Items": [ { "Kind": "Trash" } ] }""");

        var config = ConfigService.Load();
        Assert.Equal(DockHideMode.Always, config.HideMode);
        // Load clears the old flag to null after turning it into HideMode, which is what keeps it
        // out of the saved file.
        Assert.Null(config.AutoHide);

        ConfigService.Save(config);
        Assert.DoesNotContain("\"AutoHide\"", File.ReadAllText(ConfigService.ConfigPath));
    }

    [Fact]
    public void AChosenMonitorFromBeforeDisplayModeBecomesTheSpecificDisplay()
    {
        // A MonitorIndex with no DisplayMode stands for a display chosen before display modes
        // existed.
        WriteConfig("""{ "MonitorIndex": 1, "Items": [ { "Kind": "Trash" } ] }""");
        var chosen = ConfigService.Load();
        Assert.Equal(DockDisplayMode.Specific, chosen.DisplayMode);
        Assert.Equal(1, chosen.MonitorIndex);

        WriteConfig("""{ "Items": [ { "Kind": "Trash" } ] }""");
        Assert.Equal(DockDisplayMode.AllDisplays, ConfigService.Load().DisplayMode);
    }

    [Fact]
    public void AnEmptyItemListIsReseeded()
    {
        // An empty list is replaced by the seeded items while the other settings, here IconSize
        // 40, are kept.
        WriteConfig("""{ "IconSize": 40, "Items": [] }""");

        var config = ConfigService.Load();

        Assert.Equal(40, config.IconSize);
        Assert.Equal(DockItemKind.Trash, config.Items[^1].Kind);
    }

    [Fact]
    public void ABrokenFileIsKeptAsBrokenAndDefaultsAreUsed()
    {
        // Truncated JSON, so parsing fails.
        WriteConfig("{ \"IconSize\": 60, ");

        var config = ConfigService.Load();

        // Compared with a fresh DockConfig's value so that the 60 in the broken text is shown to
        // be ignored, whatever the default is.
        Assert.Equal(new DockConfig().IconSize, config.IconSize);
        Assert.NotEmpty(config.Items);
        // The unreadable text is kept verbatim beside the config under a .broken suffix.
        Assert.Equal("{ \"IconSize\": 60, ", File.ReadAllText(ConfigService.ConfigPath + ".broken"));
        // The defaults are written back, so the next start reads a good file.
        using var _ = JsonDocument.Parse(File.ReadAllText(ConfigService.ConfigPath));
        Assert.Contains("Config load failed", File.ReadAllText(Path.Combine(ConfigService.ConfigDir, "valvoto.log")));
    }

    [Fact]
    public void TheLegacyMacDockFileIsImportedOnce()
    {
        // The older file sits in a sibling folder directly under the root.
        var legacy = Path.Combine(_root, "MacDock", "config.json");
        Directory.CreateDirectory(Path.GetDirectoryName(legacy)!);
        File.WriteAllText(legacy, """{ "IconSize": 64, "Items": [ { "Kind": "Trash" } ] }""");

        // With no config of its own, Load takes the older file's values and leaves that file in
        // place.
        Assert.Equal(64, ConfigService.Load().IconSize);
        Assert.True(File.Exists(legacy));

        // Once imported, the app's own file is read instead, so the changed 30 must not come
        // through.
        File.WriteAllText(legacy, """{ "IconSize": 30, "Items": [ { "Kind": "Trash" } ] }""");
        Assert.Equal(64, ConfigService.Load().IconSize);
    }
}
