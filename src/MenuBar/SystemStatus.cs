using System.Net.NetworkInformation;
using NAudio.CoreAudioApi;
using Windows.Networking.Connectivity;
using Forms = System.Windows.Forms;

namespace ValvoTo.MenuBar;

/// <summary>Reads battery, Wi-Fi and volume for the bar, and sets the volume for the Control Center.</summary>
internal static class SystemStatus
{
    /// <summary>
    /// Only the Wi-Fi fields are used. The connection profiles are slow to walk, so they are read
    /// when the caller asks for it or after a network change, not on every poll.
    /// </summary>
    private static StatusSnapshot _wifi;

    /// <summary>Volatile because NetworkChange raises its events on a pool thread.</summary>
    private static volatile bool _wifiStale = true;

    public static StatusSnapshot Read(bool readVolume, bool refreshWifi)
    {
        if (refreshWifi || _wifiStale)
        {
            // Cleared before reading, so a change that arrives during the read is read again.
            _wifiStale = false;
            _wifi = ReadWifi();
        }
        var status = ReadBattery(_wifi);
        return readVolume ? ReadVolume(status) : status;
    }

    public static void InvalidateWifi() => _wifiStale = true;

    public static void SetVolume(double level) =>
        WithEndpoint("set", volume => volume.MasterVolumeLevelScalar = (float)level);

    private static StatusSnapshot ReadBattery(StatusSnapshot status)
    {
        try
        {
            var power = Forms.SystemInformation.PowerStatus;
            // Unknown (255) carries this bit too, so a battery whose state can't be read is hidden.
            if (power.BatteryChargeStatus.HasFlag(Forms.BatteryChargeStatus.NoSystemBattery)) return status;
            // BatteryLifePercent is a 0–1 fraction.
            int percent = (int)Math.Round(power.BatteryLifePercent * 100);
            return status with
            {
                HasBattery = true,
                BatteryPercent = percent,
                Charging = power.PowerLineStatus == Forms.PowerLineStatus.Online
                           || power.BatteryChargeStatus.HasFlag(Forms.BatteryChargeStatus.Charging),
                BatteryLow = percent <= 20,
            };
        }
        catch (Exception ex)
        {
            ConfigService.Log($"Battery reading failed: {ex.Message}");
            return status;
        }
    }

    private static StatusSnapshot ReadWifi()
    {
        var wifi = new StatusSnapshot { WifiQuality = -1, WifiSsid = "" };
        try
        {
            wifi = wifi with
            {
                WifiPresent = NetworkInterface.GetAllNetworkInterfaces()
                    .Any(n => n.NetworkInterfaceType == NetworkInterfaceType.Wireless80211),
            };
        }
        catch (Exception ex)
        {
            ConfigService.Log($"Wi-Fi adapter reading failed: {ex.Message}");
        }
        try
        {
            // A profile stays listed after it disconnects; a connectivity level other than None
            // is what marks the one in use.
            var profile = NetworkInformation.GetConnectionProfiles().FirstOrDefault(p =>
                p.IsWlanConnectionProfile && p.GetNetworkConnectivityLevel() != NetworkConnectivityLevel.None);
            if (profile is not null)
            {
                // Windows reports 0–5 bars, so 20 per bar gives the 0–100 quality.
                var bars = profile.GetSignalBars();
                wifi = wifi with
                {
                    WifiConnected = true,
                    WifiSsid = profile.WlanConnectionProfileDetails.GetConnectedSsid(),
                    WifiQuality = bars is byte b ? b * 20 : -1,
                };
            }
        }
        catch (Exception ex)
        {
            ConfigService.Log($"Wi-Fi connection reading failed: {ex.Message}");
        }
        return wifi;
    }

    private static StatusSnapshot ReadVolume(StatusSnapshot status)
    {
        WithEndpoint("read", volume => status = status with
        {
            Volume = volume.MasterVolumeLevelScalar,
            Muted = volume.Mute,
        });
        return status;
    }

    /// <summary>
    /// A fresh enumerator and device each time, so a change of default output device is followed;
    /// disposing the device also releases its endpoint volume.
    /// </summary>
    private static void WithEndpoint(string what, Action<AudioEndpointVolume> use)
    {
        try
        {
            using var enumerator = new MMDeviceEnumerator();
            using var device = enumerator.GetDefaultAudioEndpoint(DataFlow.Render, Role.Multimedia);
            use(device.AudioEndpointVolume);
        }
        catch (Exception ex)
        {
            ConfigService.Log($"Could not {what} the volume: {ex.Message}");
        }
    }
}
