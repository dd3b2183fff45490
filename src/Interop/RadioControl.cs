/*
 * Reads and switches a radio adapter of a given kind through Windows.Devices.Radios, and opens a
 * settings URI through the shell. Both IsOnAsync and SetAsync go through FindAsync, which requests
 * radio access only on its first call and then reuses that answer. Errors are logged and reported
 * as null or false.
 */
using System.Windows.Interop;
using Windows.Devices.Radios;

namespace ValvoTo.Interop;

internal static class RadioControl
{
    /// <summary>
    /// Set before the access request is awaited and never reset, so a denial or a failed request is
    /// not asked again.
    /// </summary>
    private static bool _accessChecked;
    private static bool _accessAllowed;

    /// <summary>null if the adapter is absent (no radio of that kind) or access was denied.</summary>
    public static async Task<bool?> IsOnAsync(RadioKind kind)
    {
        var radio = await FindAsync(kind);
        // Off and any other non-On state give false.
        return radio is null ? null : radio.State == RadioState.On;
    }

    public static async Task<bool> SetAsync(RadioKind kind, bool on)
    {
        try
        {
            var radio = await FindAsync(kind);
            if (radio is null) return false;
            var status = await radio.SetStateAsync(on ? RadioState.On : RadioState.Off).AsTask();
            // Any status other than Allowed, a missing radio or an exception gives false.
            return status == RadioAccessStatus.Allowed;
        }
        catch (Exception ex)
        {
            ConfigService.Log($"Radio {kind} set failed: {ex.Message}");
            return false;
        }
    }

    private static async Task<Radio?> FindAsync(RadioKind kind)
    {
        try
        {
            if (!_accessChecked)
            {
                _accessChecked = true;
                _accessAllowed = await Radio.RequestAccessAsync().AsTask() == RadioAccessStatus.Allowed;
            }
            if (!_accessAllowed) return null;
            var radios = await Radio.GetRadiosAsync().AsTask();
            // With several radios of one kind, only the first is used.
            return radios.FirstOrDefault(r => r.Kind == kind);
        }
        catch (Exception ex)
        {
            ConfigService.Log("Radio enumeration failed: " + ex.Message);
        }
        return null;
    }

    public static void OpenSettings(string uri)
    {
        try
        {
            // UseShellExecute lets the shell resolve URIs, not only executables.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo { FileName = uri, UseShellExecute = true });
        }
        catch (Exception ex)
        {
            ConfigService.Log($"Could not open '{uri}': {ex.Message}");
        }
    }
}
