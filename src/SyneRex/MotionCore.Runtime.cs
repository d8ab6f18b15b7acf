/*
 * Holds one immutable snapshot row for a managed machine. The row carries its identity, state,
 * link and device summaries, traffic counters and counts, and the channel connections bound to it.
 * Optional local and backend identities and states sit beside the route preference and active
 * route.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO.Ports;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text.Json;
using Microsoft.Data.Sqlite;

namespace SyneRex;

/// <summary>
/// Parameters after MachineProtocolManager have defaults, so callers may omit them;
/// ControlLeaseSummary defaults to a dash, while the other string defaults are null.
/// </summary>
internal sealed record MachineFarmRow(
    string Key,
    Guid? MachineId,
    string DisplayName,
    string McuUniqueId,
    ManagedMachineState State,
    string ChannelSummary,
    string UartRoleSummary,
    string GatewayIdentity,
    string RemoteEndpoint,
    string DeviceSummary,
    string LinkSummary,
    DateTime LastActivityAt,
    long BytesReceived,
    long BytesSent,
    long ProtocolFrames,
    DateTime? LastHeartbeatAt,
    MachineOperatingState OperatingState,
    long? CurrentCount,
    long? TotalCount,
    string LastCommand,
    IMachineChannelConnection? ActiveConnection,
    IMachineChannelConnection? PendingConnection,
    SerialPortManager MachineProtocolManager,
    IReadOnlyList<IMachineChannelConnection>? AvailableConnections = null,
    Guid? LocalMachineId = null,
    Guid? BackendMachineId = null,
    string BackendConnectionKey = null,
    MachineRoutePreference RoutePreference = MachineRoutePreference.Automatic,
    MachineAccessRoute ActiveRoute = MachineAccessRoute.None,
    ManagedMachineState? LocalState = null,
    ManagedMachineState? BackendState = null,
    string ControlLeaseSummary = "—",
    string RegisteredBluetoothMacAddress = null)
{
    /// <summary>
    /// Not a constructor parameter, so it is set only through an object initializer or a with
    /// expression; if left unset it is null.
    /// </summary>
    internal IMachineChannelConnection FirmwareRecoveryConnection { get; init; }
}
