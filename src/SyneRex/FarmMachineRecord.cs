/*
 * Immutable record of one machine: its identifiers, display name, first and last seen times,
 * channel summary and Bluetooth address.
 */
using System;

namespace SyneRex;

internal sealed record FarmMachineRecord(
    Guid MachineId,
    string McuUniqueId,
    string DisplayName,
    DateTime FirstSeenAt,
    DateTime LastSeenAt,
    string ChannelSummary,
    string BluetoothMacAddress);
