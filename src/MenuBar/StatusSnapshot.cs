namespace ValvoTo.MenuBar;

/// <summary>
/// One reading of the bar's status items. A record struct compares by value, so the bar can
/// redraw only when a reading really changed.
/// </summary>
internal readonly record struct StatusSnapshot
{
    public bool HasBattery { get; init; }
    public int BatteryPercent { get; init; }
    public bool Charging { get; init; }
    public bool BatteryLow { get; init; }
    public bool WifiPresent { get; init; }
    public bool WifiConnected { get; init; }
    /// <summary>0–100, or -1 when Windows reports no signal bars (DrawWifi then shows it full).</summary>
    public int WifiQuality { get; init; }
    /// <summary>Empty without Location permission, which Windows requires for reading it.</summary>
    public string? WifiSsid { get; init; }
    /// <summary>0–1; Volume and Muted stay at their defaults unless the reading asked for them.</summary>
    public double Volume { get; init; }
    public bool Muted { get; init; }
}
