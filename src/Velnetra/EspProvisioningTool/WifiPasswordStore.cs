using System;
using System.Collections.Generic;
using SyneRex;

namespace Velnetra.EspProvisioningTool;

/// <summary>
/// Wi-Fi passwords per SSID, kept in plain text in the central database so they travel with a
/// copy of the database to another computer.
/// </summary>
internal sealed class WifiPasswordStore
{
    private const string DatabaseSection = "EspProvisioning.WifiPasswords";
    private readonly Dictionary<string, string> _passwordBySsid;

    private WifiPasswordStore(Dictionary<string, string> passwordBySsid)
    {
        _passwordBySsid = passwordBySsid;
    }

    /// <summary>Never throws: an unreadable store starts empty.</summary>
    internal static WifiPasswordStore Load()
    {
        try
        {
            if (HostCentralDatabase.Shared.TryLoadConfiguration(DatabaseSection, out Dictionary<string, string>? passwordBySsid))
            {
                return new WifiPasswordStore(new Dictionary<string, string>(passwordBySsid, StringComparer.Ordinal));
            }
        }
        catch
        {
        }

        return new WifiPasswordStore(new Dictionary<string, string>(StringComparer.Ordinal));
    }

    /// <summary>SSIDs are compared exactly, since networks may differ only by letter case.</summary>
    internal bool TryGet(string ssid, out string password) => _passwordBySsid.TryGetValue(ssid, out password!);

    /// <summary>May throw when the database can't be written; callers report it.</summary>
    internal void Save(string ssid, string password)
    {
        _passwordBySsid[ssid] = password;
        HostCentralDatabase.Shared.SaveConfiguration(DatabaseSection, _passwordBySsid);
    }
}
