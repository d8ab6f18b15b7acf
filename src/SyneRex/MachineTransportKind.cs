namespace SyneRex;

/// <summary>How a SerialPortManager reaches its MCU.</summary>
internal enum MachineTransportKind
{
    Serial,
    WifiTcp,
    Bluetooth,
    Proxy,
    External,
}
