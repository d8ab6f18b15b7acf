namespace SyneRex;

/// <summary>
/// The channel a controller window reaches its machine through. The host-direct serial route is
/// Physical (Serial), the ESP Wi-Fi route Wifi (Cloud).
/// </summary>
internal enum MachineAccessRoute
{
    None,
    Unknown = None,
    Physical,
    Serial = Physical,
    Wifi,
    Cloud = Wifi,
    Bluetooth,
}

/// <summary>
/// The route the user prefers for a machine, kept as a number in the central database.
/// </summary>
internal enum MachineRoutePreference
{
    Automatic = 0,
    Auto = Automatic,
    PhysicalDirect = 1,
    Physical = PhysicalDirect,
    Local = PhysicalDirect,
    Wifi = 2,
    Bluetooth = 3,
}
