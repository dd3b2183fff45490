using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ValvoTo;

public static class ConfigService
{
    private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string RunValue = "ValvoTo";
    private const string LegacyRunValue = "MacDock";

    public static string ConfigDir => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), RunValue);
    public static string ConfigPath => Path.Combine(ConfigDir, "config.json");

    private static string LegacyConfigDir => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), LegacyRunValue);

    /// <summary>
    /// One-shot migration from the MacDock era's %APPDATA%\MacDock\config.json.
    /// Copies (not moves), so the old file stays; afterward the ValvoTo dir is the
    /// only one that's ever written. Idempotent: once ValvoTo\config.json exists
    /// this never runs again.
    /// </summary>
    private static void MigrateLegacyConfigDir()
    {
        try
        {
            // Once the new config exists the legacy file is never read again.
            if (File.Exists(ConfigPath)) return;
            var legacy = Path.Combine(LegacyConfigDir, "config.json");
            if (!File.Exists(legacy)) return;
            Directory.CreateDirectory(ConfigDir);
            // A copy, so the legacy file remains.
            File.Copy(legacy, ConfigPath);
            Log($"Imported settings from {legacy}");
        }
        catch (Exception ex) { Log($"Legacy config import failed: {ex.Message}"); }
    }

    public static DockConfig Load()
    {
        // Read-after-migrate so a legacy import landing this same launch is
        // picked up by the branch below without needing a second call.
        MigrateLegacyConfigDir();
        // Runs on every load but returns early when no legacy value exists.
        MigrateLegacyRunValue();
        try
        {
            if (File.Exists(ConfigPath))
            {
                var json = File.ReadAllText(ConfigPath);
                var cfg = JsonSerializer.Deserialize<DockConfig>(json, Options);
                if (cfg is not null)
                {
                    // An existing config with an empty item list is reseeded rather than showing
                    // an empty dock.
                    if (cfg.Items.Count == 0) cfg.Items = SeedItems();
                    Migrate(cfg);
                    return cfg;
                }
            }
        }
        catch (Exception ex)
        {
            // Preserve the broken file so the user can inspect what failed.
            try { if (File.Exists(ConfigPath)) File.Copy(ConfigPath, ConfigPath + ".broken", overwrite: true); }
            catch { /* best-effort; don't mask the original error */ }
            Log($"Config load failed, using defaults: {ex.Message}");
        }

        var defaults = new DockConfig { Items = SeedItems() };
        // Defaults are written so the next launch reads a file instead of seeding again.
        Save(defaults);
        return defaults;
    }

    public static void Save(DockConfig cfg)
    {
        try
        {
            Directory.CreateDirectory(ConfigDir);
            var json = JsonSerializer.Serialize(cfg, Options);
            var tmp = ConfigPath + ".tmp";
            File.WriteAllText(tmp, json);
            // Writing a temp file then moving it over the target means a crash mid-write leaves
            // the previous config intact.
            File.Move(tmp, ConfigPath, overwrite: true);
        }
        catch (Exception ex)
        {
            Log($"Config save failed: {ex.Message}");
        }
    }

    /// <summary>Bridge configs saved before the Display/Menu Bar split: the old
    /// AutoHide bool becomes HideMode, and a specific-monitor dock becomes
    /// DisplayMode.Specific, preserving where the user actually had it.</summary>
    private static void Migrate(DockConfig cfg)
    {
        // An explicit HideMode set alongside the old flag is kept.
        if (cfg.AutoHide == true && cfg.HideMode == DockHideMode.Never)
            cfg.HideMode = DockHideMode.Always;
        // Nulling AutoHide drops it from the next save because null values are not written.
        cfg.AutoHide = null;
        if (cfg.DisplayMode == DockDisplayMode.AllDisplays && cfg.MonitorIndex >= 0)
            cfg.DisplayMode = DockDisplayMode.Specific;
    }

    /// <summary>
    /// File Explorer first when present, then the user's pinned taskbar shortcuts,
    /// then the Recycle Bin. Only fall back to a generic few when fewer than four
    /// items were found.
    /// </summary>
    private static List<DockItemConfig> SeedItems()
    {
        var items = new List<DockItemConfig>();
        var sysRoot = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        var explorer = Path.Combine(sysRoot, "explorer.exe");
        if (File.Exists(explorer))
        {
            items.Add(new DockItemConfig { Kind = DockItemKind.App, Path = explorer, Label = "File Explorer" });
            // Keyed by stem, so a pinned shortcut named explorer is skipped as a duplicate.
            seen.Add("explorer");
        }

        // The shortcuts behind the user's taskbar pins, at most twelve items in total.
        try
        {
            var pinned = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                @"Microsoft\Internet Explorer\Quick Launch\User Pinned\TaskBar");
            if (Directory.Exists(pinned))
            {
                foreach (var lnk in Directory.GetFiles(pinned, "*.lnk"))
                {
                    var stem = Path.GetFileNameWithoutExtension(lnk);
                    if (seen.Add(stem))
                    {
                        items.Add(new DockItemConfig { Kind = DockItemKind.App, Path = lnk, Label = stem });
                        // The cap counts File Explorer too, so at most eleven pins are taken.
                        if (items.Count >= 12) break;
                    }
                }
            }
        }
        catch { /* no pins is fine */ }

        // Edge and a couple of well-known utilities back up a sparse machine.
        if (items.Count < 4)
        {
            AddIfExists(items, @"C:\Program Files (x86)\Microsoft\Edge\Application\msedge.exe", "Edge");
            AddIfExists(items, Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "notepad.exe"), "Notepad");
            AddIfExists(items, Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "mspaint.exe"), "Paint");
        }

        // Separator and Recycle Bin are always last, so the list is never empty.
        items.Add(new DockItemConfig { Kind = DockItemKind.Separator, Path = "" });
        items.Add(new DockItemConfig { Kind = DockItemKind.Trash, Path = "", Label = "Recycle Bin" });
        return items;
    }

    private static void AddIfExists(List<DockItemConfig> items, string path, string label)
    {
        if (File.Exists(path))
            items.Add(new DockItemConfig { Kind = DockItemKind.App, Path = path, Label = label });
    }

    /// <summary>
    /// Multi-monitor safe: fall back to the primary screen when the configured one
    /// no longer exists, so a removed display can't strand the dock off-screen.
    /// </summary>
    public static int ResolveMonitorIndex(int configured)
    {
        var screens = System.Windows.Forms.Screen.AllScreens;
        if (configured >= 0 && configured < screens.Length) return configured;
        // With no primary flagged, index 0 is returned; it is also returned when no screens are
        // reported.
        for (int i = 0; i < screens.Length; i++) if (screens[i].Primary) return i;
        return 0;
    }

    /// <summary>Append one timestamped line to %AppData%\ValvoTo\valvoto.log.</summary>
    public static void Log(string message)
    {
        try
        {
            Directory.CreateDirectory(ConfigDir);
            File.AppendAllText(Path.Combine(ConfigDir, "valvoto.log"),
                $"{DateTime.Now:yyyy-MM-dd HH:mm:ss}  {message}{Environment.NewLine}");
        }
        catch { /* logging must never throw */ }
    }

    // ---------- Run on startup (HKCU\Software\Microsoft\Windows\CurrentVersion\Run) ----------

    /// <summary>
    /// One-shot rename of the HKCU\...\Run\MacDock value to "ValvoTo": deletes the
    /// old value, then registers this EXE's current location under the new name.
    /// </summary>
    private static void MigrateLegacyRunValue()
    {
        try
        {
            using var rk = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(RunKey, writable: true);
            if (rk?.GetValue(LegacyRunValue) == null) return;
            rk.DeleteValue(LegacyRunValue, throwOnMissingValue: false);
            var exe = Environment.ProcessPath ?? "";
            // Quoted so a path containing spaces is read as one executable.
            if (!string.IsNullOrEmpty(exe)) rk.SetValue(RunValue, $"\"{exe}\"");
            Log("Moved startup registration from MacDock to ValvoTo");
        }
        catch (Exception ex) { Log($"Startup registration migration failed: {ex.Message}"); }
    }

    /// <summary>Set or clear the per-user logon-autostart entry. Uses the same
    /// `"path"` quoting Windows itself writes so the entry survives paths with
    /// spaces and matches any manually-inspected Run value.</summary>
    public static void SetRunOnStartup(bool enabled)
    {
        try
        {
            using var rk = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(RunKey, writable: true);
            // Without the Run key nothing is written.
            if (rk is null) return;
            if (enabled)
            {
                var exe = Environment.ProcessPath ?? "";
                if (!string.IsNullOrEmpty(exe)) rk.SetValue(RunValue, $"\"{exe}\"");
            }
            else
            {
                rk.DeleteValue(RunValue, throwOnMissingValue: false);
            }
        }
        catch (Exception ex) { Log($"Startup registration failed: {ex.Message}"); }
    }

    /// <summary>
    /// Enabled only when the Run value exists; the configured flag alone is not
    /// enough because something outside this app (Task Manager's Startup tab,
    /// Apps settings, antivirus cleanup) can remove the registration without
    /// updating ours.
    /// </summary>
    public static bool IsRunOnStartup()
    {
        try
        {
            using var rk = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(RunKey);
            return rk?.GetValue(RunValue) is not null;
        }
        catch { return false; }
    }

    private static readonly JsonSerializerOptions Options = new()
    {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() },
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
    };
}
