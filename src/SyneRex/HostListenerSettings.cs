using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace SyneRex;

/// <summary>
/// Where the host listens for ESP (Wi-Fi) machines, and which serial ports the HOST direct
/// discovery probes (none listed: every port the system lists). Kept in the central database.
/// </summary>
internal sealed class HostListenerSettings
{
    internal const string DatabaseSection = "HostListenerSettings";

    public string Address { get; set; } = "127.0.0.1";

    public int Port { get; set; } = 3333;

    public List<string> SerialPorts { get; set; } = [];

    /// <summary>A blank address or "*" listens on every interface.</summary>
    internal IPAddress ResolveAddress()
        => string.IsNullOrWhiteSpace(Address) || Address.Trim() == "*" ? IPAddress.Any : IPAddress.Parse(Address.Trim());

    /// <summary>The address an ESP is given: for "every interface", this computer's IPv4 addresses.</summary>
    internal static string DisplayAddresses(IPAddress address)
    {
        if (!address.Equals(IPAddress.Any))
            return address.ToString();
        var local = NetworkInterface.GetAllNetworkInterfaces()
            .Where(network => network.OperationalStatus == OperationalStatus.Up)
            .SelectMany(network => network.GetIPProperties().UnicastAddresses)
            .Select(unicast => unicast.Address)
            .Where(item => item.AddressFamily == AddressFamily.InterNetwork && !IPAddress.IsLoopback(item))
            .Select(item => item.ToString())
            .ToArray();
        return local.Length == 0 ? address.ToString() : string.Join(" / ", local);
    }

    /// <summary>The saved settings, or the defaults when none are saved or the database can't be read.</summary>
    internal static HostListenerSettings Load(HostCentralDatabase? database = null)
    {
        try
        {
            if ((database ?? HostCentralDatabase.Shared).TryLoadConfiguration<HostListenerSettings>(DatabaseSection, out var settings))
                return settings;
        }
        catch (Exception)
        {
        }
        return new HostListenerSettings();
    }

    internal void Save(HostCentralDatabase? database = null)
        => (database ?? HostCentralDatabase.Shared).SaveConfiguration(DatabaseSection, this);
}
