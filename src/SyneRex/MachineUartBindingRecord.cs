/*
 * Immutable record of one port's role and presence for a machine, with two timestamps.
 */
using System;

namespace SyneRex;

internal sealed record MachineUartBindingRecord(
    Guid MachineId,
    byte PortId,
    MCU_UART_ROLE Role,
    bool IsPresent,
    DateTime RoleLastSeenAt,
    DateTime LastSnapshotAt);
