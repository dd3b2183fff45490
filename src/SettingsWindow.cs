/*
 * Builds a tabbed settings window whose controls read their starting value from the shared
 * DockConfig through a getter and write changes back through a setter. Every control helper takes
 * such a getter/setter pair and, after writing, runs Apply, which calls the owner's apply action
 * and then refreshes each hotkey's status line, since the apply registers the hotkeys again.
 * Handlers are attached only after each control's starting value is set, so building the window
 * never triggers an apply. The Apps tab keeps two index-aligned lists: the Dock list mirrors
 * _config.Items one-to-one, and the installed-app box mirrors _apps, which is reloaded whenever
 * the shell app scan reports an update.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using ValvoTo.Interop;
using ValvoTo.MissionControl;

namespace ValvoTo;

/// <summary>
/// Every option of the shared DockConfig. Controls write the config in place and call the apply
/// action after each change, which saves it and pushes it to the docks and menu bars.
/// </summary>
internal sealed class SettingsWindow : Window
{
    /// <summary>
    /// Edited in place; every control writes straight into this object or into its MenuBar and
    /// HotCorners members.
    /// </summary>
    private readonly DockConfig _config;
    /// <summary>
    /// Supplied by the owner and run after every change, before the hotkey status lines are
    /// refreshed.
    /// </summary>
    private readonly Action _apply;
    /// <summary>
    /// Maps a hotkey id ("missionControl" or "appExpose") to its registration state, read after
    /// each apply.
    /// </summary>
    private readonly Func<string, HotkeyState> _hotkeyStateOf;

    // Every apply registers both hotkeys again, so every status line is refreshed after any apply.
    private readonly List<(string Id, TextBlock State)> _hotkeyStates = [];

    /// <summary>
    /// Row i shows _config.Items[i], so the Remove button's selected index is also the config index
    /// to remove.
    /// </summary>
    private readonly ListBox _items = new() { Height = 240, Margin = new Thickness(0, 0, 0, 6) };
    /// <summary>
    /// Row i shows the name of _apps[i], so AddSelectedApp and LoadApps translate its selected
    /// index through _apps.
    /// </summary>
    private readonly ComboBox _installed = new() { MinWidth = 220 };
    private IReadOnlyList<ShellApp> _apps = [];

    /// <summary>
    /// One shared list of options for all four corner boxes, so every corner offers the same
    /// actions in the same order.
    /// </summary>
    private static readonly (HotCornerAction, string)[] CornerActions =
    [
        (HotCornerAction.None, "Nothing"),
        (HotCornerAction.MissionControl, "Mission Control"),
        (HotCornerAction.AppExpose, "App Exposé"),
        (HotCornerAction.ShowDesktop, "Show Desktop"),
        (HotCornerAction.Launchpad, "Launchpad"),
        (HotCornerAction.Spotlight, "Spotlight"),
        (HotCornerAction.LockScreen, "Lock Screen"),
    ];

    /// <summary>
    /// The hotkey status lines are filled in only after the whole tab tree is built, because Hotkey
    /// registers each line in _hotkeyStates while the tabs are being built.
    /// </summary>
    public SettingsWindow(DockConfig config, Action apply, Func<string, HotkeyState> hotkeyStateOf)
    {
        _config = config;
        _apply = apply;
        _hotkeyStateOf = hotkeyStateOf;

        Title = "ValvoTo Settings";
        Width = 580;
        Height = 640;
        MinWidth = 480;
        MinHeight = 400;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;

        // The lambdas below read and write through these two sub-objects of the config.
        var menu = _config.MenuBar;
        var corners = _config.HotCorners;
        Content = new TabControl
        {
            Margin = new Thickness(8),
            Items =
            {
                Tab("Dock",
                    Slide("Icon size", 24, 128, 0, () => _config.IconSize, v => _config.IconSize = v),
                    Check("Magnification", () => _config.Magnification, v => _config.Magnification = v),
                    Slide("Magnified size", 32, 256, 0, () => _config.MaxIconSize, v => _config.MaxIconSize = v),
                    Slide("Magnification range", 0.5, 4, 1, () => _config.MagnificationRange, v => _config.MagnificationRange = v),
                    Slide("Spacing", 0, 30, 0, () => _config.Spacing, v => _config.Spacing = v),
                    Slide("Padding", 0, 40, 0, () => _config.Padding, v => _config.Padding = v),
                    Slide("Distance from the screen edge", 0, 60, 0, () => _config.ScreenMargin, v => _config.ScreenMargin = v),
                    Check("Show labels", () => _config.ShowLabels, v => _config.ShowLabels = v),
                    Check("Show indicators for open apps", () => _config.ShowRunningIndicators, v => _config.ShowRunningIndicators = v),
                    Check("Show running apps that are not in the Dock", () => _config.ShowRunningApps, v => _config.ShowRunningApps = v),
                    Check("Show the Trash", () => _config.ShowTrash, v => _config.ShowTrash = v),
                    Check("Bounce apps when they open", () => _config.BounceOnLaunch, v => _config.BounceOnLaunch = v),
                    Check("Animate windows into the Dock when minimized", () => _config.MinimizeAnimation, v => _config.MinimizeAnimation = v),
                    Check("Show window previews", () => _config.ShowWindowPreviews, v => _config.ShowWindowPreviews = v),
                    Slide("Preview delay (ms)", 0, 2000, 0, () => _config.WindowPreviewDelayMs, v => _config.WindowPreviewDelayMs = (int)v),
                    Choice("Hide the Dock", [(DockHideMode.Never, "Never"), (DockHideMode.Always, "Automatically")],
                        () => _config.HideMode, v => _config.HideMode = v),
                    Slide("Auto-hide delay (ms)", 0, 2000, 0, () => _config.AutoHideDelayMs, v => _config.AutoHideDelayMs = (int)v),
                    Check("Reserve screen space (maximized windows stop above the Dock)", () => _config.ReserveSpace, v => _config.ReserveSpace = v),
                    Slide("Background opacity", 0, 1, 2, () => _config.TintOpacity, v => _config.TintOpacity = v),
                    Slide("Corner radius", 0, 40, 0, () => _config.CornerRadius, v => _config.CornerRadius = v),
                    Choice("Appearance", [("Auto", "Automatic"), ("Light", "Light"), ("Dark", "Dark")],
                        () => _config.Theme, v => _config.Theme = v),
                    Slide("Hold for App Exposé (ms)", 150, 2000, 0, () => _config.AppExposeHoldMs, v => _config.AppExposeHoldMs = (int)v)),
                Tab("Display", DisplayRows()),
                Tab("Mission Control",
                    Hotkey("Mission Control shortcut", "missionControl", () => _config.MissionControlHotkey, v => _config.MissionControlHotkey = v),
                    Hotkey("App Exposé shortcut", "appExpose", () => _config.AppExposeHotkey, v => _config.AppExposeHotkey = v),
                    Check("Show only the current desktop's windows", () => _config.MissionControlCurrentDesktopOnly, v => _config.MissionControlCurrentDesktopOnly = v),
                    Choice("Top-left corner", CornerActions, () => corners.TopLeft, v => corners.TopLeft = v),
                    Choice("Top-right corner", CornerActions, () => corners.TopRight, v => corners.TopRight = v),
                    Choice("Bottom-left corner", CornerActions, () => corners.BottomLeft, v => corners.BottomLeft = v),
                    Choice("Bottom-right corner", CornerActions, () => corners.BottomRight, v => corners.BottomRight = v)),
                Tab("Menu bar",
                    Check("Show the menu bar", () => menu.Enabled, v => menu.Enabled = v),
                    Check("On every display", () => menu.OnEveryDisplay, v => menu.OnEveryDisplay = v),
                    Slide("Height", 18, 40, 0, () => menu.Height, v => menu.Height = v),
                    Slide("Background opacity", 0, 1, 2, () => menu.TintOpacity, v => menu.TintOpacity = v),
                    Check("Reserve screen space", () => menu.ReserveSpace, v => menu.ReserveSpace = v),
                    Check("Hide when an app is fullscreen", () => menu.HideInFullscreen, v => menu.HideInFullscreen = v),
                    Check("Show the front app's menus", () => menu.ShowAppMenus, v => menu.ShowAppMenus = v),
                    Check("Show shortcuts with Mac key symbols", () => menu.MacKeyGlyphs, v => menu.MacKeyGlyphs = v),
                    Check("Show battery", () => menu.ShowBattery, v => menu.ShowBattery = v),
                    Check("Show battery percentage", () => menu.ShowBatteryPercent, v => menu.ShowBatteryPercent = v),
                    Check("Show Wi-Fi", () => menu.ShowWifi, v => menu.ShowWifi = v),
                    Check("Show volume", () => menu.ShowVolume, v => menu.ShowVolume = v),
                    Check("Show Control Center", () => menu.ShowControlCenter, v => menu.ShowControlCenter = v),
                    Check("Show Spotlight", () => menu.ShowSpotlight, v => menu.ShowSpotlight = v),
                    Check("Show the date", () => menu.ShowDate, v => menu.ShowDate = v),
                    Check("Show seconds", () => menu.ShowSeconds, v => menu.ShowSeconds = v),
                    Choice("Time format", [("Auto", "As the system"), ("12", "12-hour"), ("24", "24-hour")],
                        () => menu.TimeFormat, v => menu.TimeFormat = v)),
                Tab("General",
                    // The Run value is the truth, not the config flag: something outside the app
                    // can remove the registration.
                    Check("Open at login", ConfigService.IsRunOnStartup, v =>
                    {
                        // The registration is written before the config flag.
                        ConfigService.SetRunOnStartup(v);
                        _config.RunOnStartup = v;
                    })),
                Tab("Apps in the Dock", AppRows()),
            },
        };

        // Fills each status line that the Hotkey rows registered during construction.
        RefreshHotkeyStates();
        // Fills the Dock list from the config before anything can be selected in it.
        RefreshItems();
        // Subscribed before the first Get, so a scan that Get starts cannot finish unheard.
        ShellApps.Updated += OnAppsUpdated;
        LoadApps();
    }

    protected override void OnClosed(EventArgs e)
    {
        // Detaching from the static event stops scans from queueing LoadApps for a closed window
        // and from keeping it reachable.
        ShellApps.Updated -= OnAppsUpdated;
        base.OnClosed(e);
    }

    /// <summary>
    /// Shared by every control, so each change is saved and pushed at once rather than on closing.
    /// </summary>
    private void Apply()
    {
        _apply();
        RefreshHotkeyStates();
    }

    // ---- Display ----------------------------------------------------------

    private UIElement[] DisplayRows()
    {
        // Box position i is screen i in this array, which is why the selected index is stored
        // directly as MonitorIndex.
        var screens = Screen.AllScreens;
        var screenBox = new ComboBox
        {
            ItemsSource = screens.Select(s => s.Primary ? $"{s.DeviceName} (primary)" : s.DeviceName).ToList(),
            SelectedIndex = ConfigService.ResolveMonitorIndex(_config.MonitorIndex),
            IsEnabled = _config.DisplayMode == DockDisplayMode.Specific,
        };
        // Picking a display switches the mode to One display, although the box can only be used
        // while that mode is already chosen.
        screenBox.SelectionChanged += (_, _) =>
        {
            // Skips a cleared selection so that -1 is never written as a monitor index.
            if (screenBox.SelectedIndex < 0) return;
            _config.MonitorIndex = screenBox.SelectedIndex;
            _config.DisplayMode = DockDisplayMode.Specific;
            Apply();
        };

        return
        [
            Choice("Show the Dock on",
                [
                    (DockDisplayMode.AllDisplays, "All displays"),
                    (DockDisplayMode.Specific, "One display"),
                    (DockDisplayMode.FollowCursor, "The display with the cursor"),
                ],
                () => _config.DisplayMode, v =>
                {
                    // The mode Choice runs this setter before its own Apply, so the monitor index
                    // below is already set when the config is pushed.
                    _config.DisplayMode = v;
                    // No specific monitor: ConfigService.Migrate reads All displays with a chosen
                    // monitor as a config from before DisplayMode and makes it Specific. One display
                    // takes the display the box shows, which may be left from before All displays.
                    if (v == DockDisplayMode.AllDisplays) _config.MonitorIndex = -1;
                    else if (v == DockDisplayMode.Specific) _config.MonitorIndex = screenBox.SelectedIndex;
                    // The display box is usable only in One display mode; in the other modes it
                    // just shows the last choice.
                    screenBox.IsEnabled = v == DockDisplayMode.Specific;
                }),
            Row("Display", screenBox),
            Slide("Switch delay (ms)", 0, 2000, 0, () => _config.DisplaySwitchDelayMs, v => _config.DisplaySwitchDelayMs = (int)v),
        ];
    }

    // ---- Apps in the Dock -------------------------------------------------

    private UIElement[] AppRows()
    {
        var add = new Button { Content = "Add", Padding = new Thickness(12, 2, 12, 2), Margin = new Thickness(6, 0, 0, 0) };
        add.Click += (_, _) => AddSelectedApp();
        var remove = new Button { Content = "Remove", Padding = new Thickness(12, 2, 12, 2), HorizontalAlignment = HorizontalAlignment.Left };
        remove.Click += (_, _) =>
        {
            // Example: with five items and the last one (index 4) selected, removal leaves four,
            // and the selection moves to index 3.
            var index = _items.SelectedIndex;
            if (index < 0) return;
            // Valid only because the list rows match the config items index for index.
            _config.Items.RemoveAt(index);
            RefreshItems();
            // Clamps to the new last item; when the list becomes empty this gives -1, which means
            // no selection.
            _items.SelectedIndex = Math.Min(index, _config.Items.Count - 1);
            Apply();
        };

        var addRow = new DockPanel { Margin = new Thickness(0, 10, 0, 0) };
        DockPanel.SetDock(add, Dock.Right);
        addRow.Children.Add(add);
        addRow.Children.Add(_installed);
        return [_items, remove, addRow];
    }

    /// <summary>
    /// Rebuilds the whole list from the config, so it must run after any change to Items for the
    /// indices to stay aligned.
    /// </summary>
    private void RefreshItems() => _items.ItemsSource = _config.Items.Select(i => i.Kind switch
    {
        DockItemKind.Separator => "Separator",
        DockItemKind.Trash => "Trash",
        _ => string.IsNullOrEmpty(i.Label) ? Path.GetFileNameWithoutExtension(i.Path) : i.Label,
    }).ToList();

    private void AddSelectedApp()
    {
        if (_installed.SelectedIndex < 0) return;
        // Works because the box's items were built from _apps in the same order.
        var app = _apps[_installed.SelectedIndex];

        // New apps go before the trailing separator and Trash, where the Dock's pinned apps end.
        var at = _config.Items.Count;
        while (at > 0 && _config.Items[at - 1].Kind is DockItemKind.Separator or DockItemKind.Trash) at--;
        // Example: for [App, App, Separator, Trash] the loop stops with at = 2, so the app goes
        // just before the separator; an empty list gives 0.
        _config.Items.Insert(at, new DockItemConfig { Kind = DockItemKind.App, Path = app.ParsingName, Label = app.Name });

        RefreshItems();
        // Selects the newly inserted row, which sits at the insert position.
        _items.SelectedIndex = at;
        Apply();
    }

    // Raised on the scan thread.
    private void OnAppsUpdated() => Dispatcher.BeginInvoke(LoadApps);

    private void LoadApps()
    {
        // Remembers the selected app by its parsing name, because its index can change after a
        // rescan; on the first call nothing is selected, so this is null.
        var kept = _installed.SelectedIndex >= 0 ? _apps[_installed.SelectedIndex].ParsingName : null;
        // Replaces the snapshot that index lookups in AddSelectedApp depend on.
        _apps = ShellApps.Get();
        // Names, not the records, so the ComboBox shows them without a template.
        _installed.ItemsSource = _apps.Select(a => a.Name).ToList();
        // Restores the previous choice if that app is still listed; otherwise FindIndex returns -1
        // and the box is left empty.
        _installed.SelectedIndex = _apps.ToList().FindIndex(a => a.ParsingName == kept);
    }

    // ---- Mission Control hotkeys ------------------------------------------

    private UIElement Hotkey(string label, string id, Func<string> get, Action<string> set)
    {
        // Shows the stored shortcut as text; it is trimmed only when committed.
        var box = new TextBox { Text = get(), VerticalContentAlignment = VerticalAlignment.Center };
        var state = new TextBlock { Margin = new Thickness(8, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
        // Keeps the status line so that every later Apply can rewrite it.
        _hotkeyStates.Add((id, state));

        // Enter followed by a loss of focus, or a close, can call this twice; the second call sees
        // text equal to the stored value and returns.
        void Commit()
        {
            var text = box.Text.Trim();
            // An unchanged shortcut is not written and causes no apply, so leaving the box without
            // editing re-registers nothing.
            if (text == get()) return;
            set(text);
            Apply();
        }
        box.LostFocus += (_, _) => Commit();
        box.KeyDown += (_, e) => { if (e.Key == Key.Enter) Commit(); };
        // WPF raises no LostFocus when the window closes, so a shortcut typed last is committed then.
        Closing += (_, _) => Commit();
        return Row(label, box, state);
    }

    /// <summary>
    /// Rewrites every hotkey status line, not only the one just edited, because any apply registers
    /// all hotkeys again.
    /// </summary>
    private void RefreshHotkeyStates()
    {
        // Any state other than Registered or Unparseable is shown as taken by another app.
        foreach (var (id, state) in _hotkeyStates)
            state.Text = _hotkeyStateOf(id) switch
            {
                HotkeyState.Registered => "Registered",
                HotkeyState.Unparseable => "Not a key combination it can read",
                _ => "In use by another app",
            };
    }

    // ---- Control helpers --------------------------------------------------

    private static TabItem Tab(string header, params UIElement[] rows)
    {
        // Rows are stacked in the order given, inside a scroll viewer so that long tabs such as
        // Dock fit a short window.
        var panel = new StackPanel { Margin = new Thickness(12) };
        foreach (var row in rows) panel.Children.Add(row);
        return new TabItem
        {
            Header = header,
            Content = new ScrollViewer { Content = panel, VerticalScrollBarVisibility = ScrollBarVisibility.Auto },
        };
    }

    /// <summary>Label, control, and an optional note in a third column.</summary>
    private static Grid Row(string label, UIElement control, UIElement? note = null)
    {
        var grid = new Grid { Margin = new Thickness(0, 3, 0, 3) };
        // A fixed 190-DIP label column keeps controls lined up across rows; the middle column
        // takes the remaining width and the note column sizes to its content.
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(190) });
        grid.ColumnDefinitions.Add(new ColumnDefinition());
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        // Long labels wrap within the label column instead of pushing the control to the right.
        grid.Children.Add(new TextBlock { Text = label, VerticalAlignment = VerticalAlignment.Center, TextWrapping = TextWrapping.Wrap });
        Grid.SetColumn(control, 1);
        grid.Children.Add(control);
        if (note is not null)
        {
            Grid.SetColumn(note, 2);
            grid.Children.Add(note);
        }
        return grid;
    }

    private UIElement Check(string label, Func<bool> get, Action<bool> set)
    {
        // Dock options use the checkbox's own content as the label, so they are not wrapped in a
        // Row.
        var box = new CheckBox { Content = label, IsChecked = get(), Margin = new Thickness(0, 4, 0, 4) };
        // Click, unlike Checked/Unchecked, comes only from the user.
        box.Click += (_, _) =>
        {
            set(box.IsChecked == true);
            Apply();
        };
        return box;
    }

    /// <summary>A slider snapping to 10^-decimals, with its value shown beside it.</summary>
    private UIElement Slide(string label, double min, double max, int decimals, Func<double> get, Action<double> set)
    {
        // Example: 0 decimals gives a step of 1 and 2 decimals gives 0.01, so Background opacity
        // moves in hundredths between 0 and 1.
        var step = Math.Pow(10, -decimals);
        // Minimum and Maximum come before Value so the initial value is not clamped to 0–10.
        var slider = new Slider
        {
            Minimum = min, Maximum = max, Value = get(),
            SmallChange = step, LargeChange = step * 10, TickFrequency = step,
            IsSnapToTickEnabled = true, VerticalAlignment = VerticalAlignment.Center,
        };
        // The readout starts from the getter, formatted to the same number of decimals as later
        // values.
        var readout = new TextBlock
        {
            Text = get().ToString("F" + decimals), MinWidth = 44, TextAlignment = TextAlignment.Right,
            VerticalAlignment = VerticalAlignment.Center,
        };
        // Attached after Value is set, so the starting value does not write to the config or
        // apply.
        slider.ValueChanged += (_, e) =>
        {
            // Rounded because snapping leaves binary fractions like 0.43000000000000005.
            var value = Math.Round(e.NewValue, decimals);
            // The readout and the config receive the same rounded value.
            readout.Text = value.ToString("F" + decimals);
            set(value);
            Apply();
        };
        return Row(label, slider, readout);
    }

    private UIElement Choice<T>(string label, (T Value, string Text)[] options, Func<T> get, Action<T> set)
    {
        // If the current value matches none of the options, FindIndex gives -1 and the box starts
        // empty.
        var box = new ComboBox
        {
            ItemsSource = options.Select(o => o.Text).ToList(),
            SelectedIndex = Array.FindIndex(options, o => EqualityComparer<T>.Default.Equals(o.Value, get())),
        };
        box.SelectionChanged += (_, _) =>
        {
            // Ignores a cleared selection, which has no option to write.
            if (box.SelectedIndex < 0) return;
            set(options[box.SelectedIndex].Value);
            Apply();
        };
        return Row(label, box);
    }
}
