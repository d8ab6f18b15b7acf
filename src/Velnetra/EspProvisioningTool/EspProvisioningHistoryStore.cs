/*
 * Keeps the last SSID provisioned for each device, keyed by device identity without regard to
 * case. Load reads the map once from a shared configuration section, and each change that takes
 * effect writes the whole map back through Save, so the in-memory dictionary is the source of
 * truth between calls.
 */
using System;
using System.Collections.Generic;
using SyneRex;

namespace Velnetra.EspProvisioningTool;

internal sealed class EspProvisioningHistoryStore
{
    private const string DatabaseSection = "EspProvisioning.DeviceHistory";
    private readonly Dictionary<string, string> _lastSsidByDevice;

    private EspProvisioningHistoryStore(Dictionary<string, string> lastSsidByDevice)
    {
        _lastSsidByDevice = lastSsidByDevice;
    }

    internal static EspProvisioningHistoryStore Load()
    {
        try
        {
            HostCentralDatabase.Shared.TryLoadConfiguration(DatabaseSection, out Dictionary<string, string>? lastSsidByDevice);
            if (lastSsidByDevice is not null)
            {
                // Copying into a new dictionary applies case-insensitive keys whatever comparer
                // the loaded map had, so "AB" and "ab" name one device.
                return new EspProvisioningHistoryStore(new Dictionary<string, string>(
                    lastSsidByDevice,
                    StringComparer.OrdinalIgnoreCase));
            }
        }
        catch
        {
            // First run or unavailable database: start from an empty history.
        }

        return new EspProvisioningHistoryStore(new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase));
    }

    internal bool TryGetLastSsid(string deviceIdentity, out string ssid)
    {
        return _lastSsidByDevice.TryGetValue(deviceIdentity, out ssid!);
    }

    internal void SaveLastSsid(string deviceIdentity, string ssid)
    {
        if (string.IsNullOrWhiteSpace(deviceIdentity) || string.IsNullOrWhiteSpace(ssid))
        {
            return;
        }

        // Only the SSID is trimmed; the identity key is stored as given.
        _lastSsidByDevice[deviceIdentity] = ssid.Trim();
        Save();
    }

    internal void RemoveDevice(string deviceIdentity)
    {
        // Skips the write when nothing was removed.
        if (string.IsNullOrWhiteSpace(deviceIdentity) || !_lastSsidByDevice.Remove(deviceIdentity))
        {
            return;
        }

        Save();
    }

    private void Save()
    {
        HostCentralDatabase.Shared.SaveConfiguration(DatabaseSection, _lastSsidByDevice);
    }
}
