/*
 * Immutable value holding a port id, a role and an age in seconds.
 */
namespace SyneRex;

public readonly record struct MCU_UART_BINDING(byte PortId, MCU_UART_ROLE Role, byte AgeSeconds);
