namespace SyneRex;

/// <summary>
/// The kind of a machine link; its names are the channel type strings the links and the farm
/// database carry (MachineFarmRepository.LocalComChannelType, WifiChannelType, BluetoothChannelType).
/// </summary>
internal enum MachineChannelType
{
    LocalCom,
    WifiTcp,
    BluetoothLe,
}
