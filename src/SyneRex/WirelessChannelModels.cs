/*
 * Immutable records that describe a wireless channel profile bound to an MCU UART port and role.
 */
namespace SyneRex
{
    internal sealed record WirelessChannelProfile(
        string ChannelType,
        string ChannelLabel,
        int ChannelPriority,
        string DeviceId,
        string DisplayPrefix,
        string PeerAddress,
        string? PeerMacAddress,
        byte McuUartPortId,
        MCU_UART_ROLE McuUartRole,
        int? Rssi = null,
        int? BluetoothGattPayloadMaximum = null);

    /// <summary>
    /// Reports a Bluetooth binding's current MCU id and MAC address, plus optional previous values
    /// for each.
    /// </summary>
    internal sealed record BluetoothBindingUpdateNotice(
        string DisplayName,
        string CurrentMcuUniqueId,
        string CurrentMacAddress,
        string? PreviousMcuUniqueId = null,
        string? PreviousMacAddress = null);
}
