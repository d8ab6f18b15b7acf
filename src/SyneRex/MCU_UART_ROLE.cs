namespace SyneRex;

/// <summary>
/// Role of a board UART, one byte on the wire (discovery, claim, role snapshot); roles above 4
/// are rejected. 0 means no role requested. 2 is the role the Wi-Fi (ESP) route claims; no
/// caller names it.
/// </summary>
public enum MCU_UART_ROLE : byte
{
    UNKNOWN = 0,
    MCU_UART_ROLE_UNKNOWN = UNKNOWN,
    HOST_DIRECT = 1,
    BluetoothUART = 3,
    A58 = 4,
}
