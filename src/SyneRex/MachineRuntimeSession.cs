/*
 * Multiplexes several channel connections for one machine onto a single SerialPortManager.
 * Outgoing bytes go to whichever approved connection is active, and only that connection's
 * incoming bytes reach the manager's parser. State is guarded by two locks. _sync covers the
 * connection list, the active connection, the session flags and the recovery ticket. _snapshotSync
 * covers the heartbeat snapshot and the last-command text. A one-permit semaphore serialises
 * synchronous commands, probes and reconnect registration. Host configuration sessions and
 * reconnect registrations are handed out as disposable leases that block channel switching until
 * disposed, and a BLE drop during a firmware upgrade leaves a short-lived ticket that lets a
 * matching replacement connection take over.
 */
using Microsoft.Win32;
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.IO.Ports;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security.Cryptography;

namespace SyneRex;

internal sealed class MachineRuntimeSession
{
    /// <summary>
    /// How long the recovery ticket stays valid after the active BLE connection drops during a
    /// firmware upgrade; TryAdoptFirmwareUpgradeBluetoothReplacement refuses a replacement that
    /// arrives after ExpiresAtUtc.
    /// </summary>
    private static readonly TimeSpan FirmwareUpgradeBleRecoveryWindow = TimeSpan.FromMilliseconds(96500);
    /// <summary>
    /// The only MCU-initiated command byte OnCommandFromMcu acts on; every other command from the
    /// MCU is ignored there.
    /// </summary>
    private const byte RequestHostRegisterCommand = 61;
    /// <summary>
    /// Lock order where both are needed: the command gate is taken before _sync (see
    /// TryAcquireReconnectRegistration), never the reverse while waiting.
    /// </summary>
    private readonly object _sync = new();
    private readonly object _snapshotSync = new();
    /// <summary>
    /// One permit. Held for the whole of each synchronous command, handshake, health probe,
    /// reconnect and reconnect registration; TrySelectActiveConnection only reads CurrentCount to
    /// refuse switching while a command runs.
    /// </summary>
    private readonly SemaphoreSlim _commandGate = new(1, 1);
    private readonly List<IMachineChannelConnection> _connections = new();
    private IMachineChannelConnection? _activeConnection;
    private MachineRuntimeSnapshot _snapshot = MachineRuntimeSnapshot.Empty;
    /// <summary>
    /// Written by the heartbeat handler without a lock; OnCommandFromMcu reads it to require that
    /// heartbeats have been silent for a while before starting identity recovery.
    /// </summary>
    private DateTime _lastHeartbeatAtUtc = DateTime.MinValue;
    /// <summary>
    /// Set by a successful emergency stop and cleared by a successful reset; while set, every
    /// parsed heartbeat whose state is not Fault is reported as EmergencyStopped.
    /// </summary>
    private bool _emergencyStopLatched;
    /// <summary>
    /// True while a Host configuration session holds the channel; blocks reconnect registration,
    /// channel selection, promotion and health probes, and changes how OnDisconnected picks a
    /// successor.
    /// </summary>
    private bool _protocolSessionActive;
    /// <summary>
    /// Distinguishes a remote session from a local one; only a remote session makes
    /// ExecuteControlAsync refuse actions other than emergency stop and reset.
    /// </summary>
    private bool _remoteProtocolSessionActive;
    private bool _reconnectRegistrationActive;
    private FirmwareUpgradeBleRecoveryTicket? _firmwareUpgradeBleRecoveryTicket;
    /// <summary>
    /// Used as a 0/1 flag with Interlocked so at most one identity-recovery task runs at a time.
    /// </summary>
    private int _identityRegistrationRecoveryActive;
    private string _lastCommand = "—";
    /// <summary>
    /// The protocol manager receives IsOpen and WriteActive as delegates, so every write is routed
    /// to whichever connection is active at the moment of writing, not at construction.
    /// </summary>
    internal MachineRuntimeSession(Guid machineId, string displayName)
    {
        MachineId = machineId;
        ProtocolManager = new SerialPortManager(0, "Farm-" + displayName, "农场/" + displayName,
            IsOpen, WriteActive, default(MCU_UART_ROLE));
        // Evaluated on each call against the currently approved active connection's own manager;
        // with no approved active connection the null pattern fails and the check returns false.
        ProtocolManager.PhysicalSerialCheck = () =>
        {
            var protocolManager = ActiveConnection?.ProtocolManager;
            return protocolManager is { IsPhysicalSerial: true, McuUartRole: MCU_UART_ROLE.HOST_DIRECT };
        };
        ProtocolManager.OnHeartbeat += OnHeartbeat;
        ProtocolManager.OnCommandFromMcu += OnCommandFromMcu;
    }

    /// <summary>
    /// TCP connections are identified by diagnostic id and peer endpoint; other kinds by channel
    /// type and device id, which print as empty when the connection is null.
    /// </summary>
    private void TraceSession(string eventName, IMachineChannelConnection? connection)
    {
        string endpoint = connection is ManagedMachineConnection tcp
            ? $"tcp={tcp.DiagnosticId:N} peer={tcp.RemoteEndpoint}"
            : "channel=" + connection?.ChannelType + " device=" + connection?.DeviceId;
        SerialLogger.Shared.Log("SESSION-DIAG",
            $"machine={MachineId} {ProtocolManager.DiagnosticContext} event={eventName} {endpoint}");
    }

    /// <summary>
    /// Passing null sets the session manager's GATT payload maximum to null, which OnDisconnected
    /// does when no connection remains.
    /// </summary>
    private void ApplyTransportCapabilities(IMachineChannelConnection? connection)
        => ProtocolManager.BluetoothGattPayloadMaximum = connection?.ProtocolManager.BluetoothGattPayloadMaximum;

    internal Guid MachineId { get; }
    internal SerialPortManager ProtocolManager { get; }
    internal MachineRuntimeSnapshot Snapshot
    {
        get
        {
            // The snapshot is a record replaced as a whole, so the reader gets one consistent
            // instance.
            lock (_snapshotSync) return _snapshot;
        }
    }
    internal string LastCommand
    {
        get
        {
            lock (_snapshotSync) return _lastCommand;
        }
    }
    /// <summary>
    /// Subscribes each connection only once, so repeated attaches do not double the handlers. The
    /// new connection becomes active only if the current one is null or unapproved, so an approved
    /// active connection is never displaced here. The newcomer itself need not be approved to
    /// become active.
    /// </summary>
    internal void Attach(IMachineChannelConnection connection)
    {
        bool becameActive = false;
        lock (_sync)
        {
            if (!_connections.Contains(connection))
            {
                _connections.Add(connection);
                connection.RawDataReceived += OnRawDataReceived;
                connection.Disconnected += OnDisconnected;
            }
            if (_activeConnection is not { IsApproved: true })
            {
                _activeConnection = connection;
                becameActive = true;
            }
        }
        // Manager notifications run outside _sync so the manager's callbacks cannot deadlock
        // against session locks.
        if (becameActive)
        {
            TraceSession("attach-active", connection);
            ApplyTransportCapabilities(connection);
            ProtocolManager.MarkExternalConnected(connection.McuUniqueId, connection.ProtocolManager.McuUartPortId,
                connection.ProtocolManager.McuUartRole, connection.ProtocolManager.McuHardwareVariant,
                connection.ProtocolManager.McuYOutputCount);
        }
    }

    /// <summary>
    /// Returns false only when a Host session is active or the connection is unapproved; otherwise
    /// it returns true even if nothing changed. An approved active connection is replaced only by
    /// one of the same channel type, compared case-insensitively. Example: active approved
    /// BluetoothLe plus a new approved TCP connection keeps BLE active, returns true and leaves
    /// changed false.
    /// </summary>
    internal bool TryPromoteOnlineConnection(IMachineChannelConnection connection)
    {
        bool changed;
        lock (_sync)
        {
            if (_protocolSessionActive || !connection.IsApproved) return false;
            if (!_connections.Contains(connection))
            {
                _connections.Add(connection);
                connection.RawDataReceived += OnRawDataReceived;
                connection.Disconnected += OnDisconnected;
            }
            bool shouldPreferCurrent = _activeConnection?.IsApproved != true
                || string.Equals(_activeConnection.ChannelType, connection.ChannelType, StringComparison.OrdinalIgnoreCase);
            changed = shouldPreferCurrent && !ReferenceEquals(_activeConnection, connection);
            if (shouldPreferCurrent) _activeConnection = connection;
        }
        if (changed)
        {
            TraceSession("promote-active", connection);
            ApplyTransportCapabilities(connection);
            // Identity is always reassigned on a switch, but MarkExternalConnected is called only
            // when the manager is not already connected, so an existing connected state is kept.
            ProtocolManager.AssignExternalIdentity(connection.McuUniqueId, connection.ProtocolManager.McuUartPortId,
                connection.ProtocolManager.McuUartRole, connection.ProtocolManager.McuHardwareVariant,
                connection.ProtocolManager.McuYOutputCount);
            if (!ProtocolManager.IsConnected)
            {
                ProtocolManager.MarkExternalConnected(connection.McuUniqueId, connection.ProtocolManager.McuUartPortId,
                    connection.ProtocolManager.McuUartRole, connection.ProtocolManager.McuHardwareVariant,
                    connection.ProtocolManager.McuYOutputCount);
            }
        }
        return true;
    }
    internal IMachineChannelConnection? ActiveConnection
    {
        get
        {
            // An active connection that has lost approval is reported as null to callers.
            lock (_sync) return _activeConnection?.IsApproved == true ? _activeConnection : null;
        }
    }
    internal bool HasProtocolSession
    {
        get
        {
            lock (_sync) return _protocolSessionActive;
        }
    }

    /// <summary>
    /// Succeeds only if every condition holds: an unexpired ticket, a Host session still open, a
    /// firmware update in progress, no active connection, a BluetoothLe channel type, and MAC and
    /// device id matching the ticket. The connection must then accept recovery activation, which is
    /// attempted last and only after all other checks pass.
    /// </summary>
    internal bool TryAdoptFirmwareUpgradeBluetoothReplacement(ManagedMachineConnection connection)
    {
        FirmwareUpgradeBleRecoveryTicket? ticket;
        lock (_sync)
        {
            ticket = _firmwareUpgradeBleRecoveryTicket;
            string mac = MachineFarmRepository.NormalizeBluetoothMac(connection.PeerMacAddress);
            if (ticket is null || ticket.ExpiresAtUtc < DateTime.UtcNow || !_protocolSessionActive
                || !ProtocolManager.IsFirmwareUpdateInProgress || _activeConnection is not null
                || !string.Equals(connection.ChannelType, "BluetoothLe", StringComparison.OrdinalIgnoreCase)
                || !string.Equals(mac, ticket.NormalizedMac, StringComparison.OrdinalIgnoreCase)
                || !string.Equals(connection.DeviceId, ticket.DeviceId, StringComparison.OrdinalIgnoreCase)
                || !connection.TryActivateFirmwareUpgradeBluetoothRecovery(MachineId, ticket.ChannelId,
                    ticket.McuUniqueId, ticket.DisplayName))
            {
                return false;
            }
            if (!_connections.Contains(connection))
            {
                _connections.Add(connection);
                connection.RawDataReceived += OnRawDataReceived;
                connection.Disconnected += OnDisconnected;
            }
            // The ticket is cleared in the same locked step, so it can be redeemed by only one
            // connection.
            _activeConnection = connection;
            _firmwareUpgradeBleRecoveryTicket = null;
        }
        TraceSession("firmware-upgrade-ble-route-recovered", connection);
        ApplyTransportCapabilities(connection);
        // Identity comes from the ticket's MCU id rather than the replacement connection's, with
        // the variant unknown and zero Y outputs.
        ProtocolManager.AssignExternalIdentity(ticket.McuUniqueId, connection.ProtocolManager.McuUartPortId,
            connection.ProtocolManager.McuUartRole, MCU_HARDWARE_VARIANT.UNKNOWN, 0);
        ProtocolManager.MarkExternalConnected(ticket.McuUniqueId, connection.ProtocolManager.McuUartPortId,
            connection.ProtocolManager.McuUartRole, MCU_HARDWARE_VARIANT.UNKNOWN, 0);
        return true;
    }

    internal bool IsReconnectRegistrationActive
    {
        get { lock (_sync) return _reconnectRegistrationActive; }
    }

    /// <summary>
    /// Takes the command gate without waiting and keeps it until the lease is disposed, so no
    /// command runs during registration. If a Host session or another registration is active, the
    /// permit is returned at once and false is reported.
    /// </summary>
    internal bool TryAcquireReconnectRegistration(out IDisposable? lease)
    {
        lease = null;
        if (!_commandGate.Wait(0)) return false;
        lock (_sync)
        {
            if (_protocolSessionActive || _reconnectRegistrationActive)
            {
                _commandGate.Release();
                return false;
            }
            _reconnectRegistrationActive = true;
        }
        lease = new ReconnectRegistrationLease(this);
        return true;
    }

    /// <summary>
    /// Clears the flag before returning the permit, so a waiter that gets the gate never sees the
    /// registration still marked active.
    /// </summary>
    private void ReleaseReconnectRegistration()
    {
        lock (_sync) _reconnectRegistrationActive = false;
        _commandGate.Release();
    }
    /// <summary>
    /// Refuses when no approved equivalent connection can be resolved, when a Host session is open,
    /// or when the gate is currently taken. Selecting the connection that is already active
    /// succeeds without touching the manager.
    /// </summary>
    internal bool TrySelectActiveConnection(IMachineChannelConnection connection, out string error)
    {
        lock (_sync)
        {
            IMachineChannelConnection? selected = ResolveApprovedConnectionLocked(connection);
            if (selected is null)
            {
                error = "选择的通信通道已经离线或未批准。";
                return false;
            }
            if (_protocolSessionActive)
            {
                error = "HOST 配置窗口正在使用当前通道，请关闭窗口后再切换。";
                return false;
            }
            if (_commandGate.CurrentCount == 0)
            {
                error = "机器命令正在执行，请等待命令结束后再切换通道。";
                return false;
            }
            if (ReferenceEquals(_activeConnection, selected))
            {
                error = string.Empty;
                return true;
            }
            _activeConnection = selected;
            // The resolved connection may be a different object from the one passed in, so the
            // trace and identity below use the resolved one.
            connection = selected;
        }
        TraceSession("user-select-channel", connection);
        // Unlike promotion, a user switch always marks the manager disconnected and then connected
        // with the new connection's identity.
        ProtocolManager.MarkExternalDisconnected();
        ApplyTransportCapabilities(connection);
        ProtocolManager.MarkExternalConnected(connection.McuUniqueId, connection.ProtocolManager.McuUartPortId,
            connection.ProtocolManager.McuUartRole, connection.ProtocolManager.McuHardwareVariant,
            connection.ProtocolManager.McuYOutputCount);
        error = string.Empty;
        return true;
    }

    /// <summary>
    /// Caller must hold _sync. A wrong machine id or blank MCU id yields null. LocalCom accepts
    /// only that exact owned, approved connection. For other types, an owned approved connection is
    /// returned as is. An owned one still in Connected or Approved state but not yet approved
    /// yields null. Otherwise an approved same-machine, same-type connection to the same MCU is
    /// substituted.
    /// </summary>
    private IMachineChannelConnection? ResolveApprovedConnectionLocked(IMachineChannelConnection preferredConnection)
    {
        if (preferredConnection.MachineId != MachineId || string.IsNullOrWhiteSpace(preferredConnection.McuUniqueId))
        {
            return null;
        }
        bool owned = _connections.Contains(preferredConnection);
        if (string.Equals(preferredConnection.ChannelType, "LocalCom", StringComparison.OrdinalIgnoreCase))
        {
            return owned && preferredConnection.IsApproved ? preferredConnection : null;
        }
        if (owned && preferredConnection.IsApproved) return preferredConnection;
        if (owned && preferredConnection.State is ManagedMachineState.Connected or ManagedMachineState.Approved) return null;
        // Deferred query, enumerated again by each of the two lines below.
        IEnumerable<IMachineChannelConnection> equivalent = _connections.Where(candidate =>
            candidate.IsApproved && candidate.MachineId == MachineId
            && string.Equals(candidate.ChannelType, preferredConnection.ChannelType, StringComparison.OrdinalIgnoreCase)
            && MachineIdentityComparer.SameMcu(candidate.McuUniqueId, preferredConnection.McuUniqueId));
        // Prefers keeping the current active connection; otherwise the equivalent with the latest
        // LastActivityAt wins. Example: a stale TCP object from a list resolves to the newer TCP
        // connection to the same MCU.
        if (_activeConnection is not null && equivalent.Contains(_activeConnection)) return _activeConnection;
        return equivalent.OrderByDescending(candidate => candidate.LastActivityAt).FirstOrDefault();
    }
    /// <summary>
    /// Emergency stop and reset go through the priority path. The other actions run as synchronous
    /// commands under the gate. A successful result is written into the snapshot optimistically
    /// before the result record is built.
    /// </summary>
    internal async Task<MachineControlResult> ExecuteControlAsync(
        MachineControlAction action,
        string source,
        CancellationToken cancellationToken = default)
    {
        var operationId = Guid.NewGuid();
        var requestedAt = DateTime.UtcNow;
        if (!IsOpen())
            return new MachineControlResult(operationId, action, false, false,
                "机器当前没有可用的在线控制通道。", requestedAt, DateTime.UtcNow);
        lock (_sync)
        {
            // Only a remote session blocks here; a local Host session does not keep the gate after
            // opening, so list controls still run alongside it.
            if (_remoteProtocolSessionActive && action != MachineControlAction.EmergencyStop
                && action != MachineControlAction.Reset)
            {
                return new MachineControlResult(operationId, action, false, false,
                    "该机器正在由 Host 编辑窗口配置；除急停/复位外，机器列表暂不并发发送控制命令。",
                    requestedAt, DateTime.UtcNow);
            }
        }
        bool confirmed = true;
        bool ok;
        string detail;
        // These two bypass the command gate, so they are not queued behind a running command such
        // as a controlled stop waiting up to 35 seconds.
        if (action is MachineControlAction.EmergencyStop or MachineControlAction.Reset)
        {
            (ok, confirmed, detail) = action == MachineControlAction.EmergencyStop
                ? await SendEmergencyStopAsync(cancellationToken).ConfigureAwait(false)
                : await SendEmergencyResetAsync(cancellationToken).ConfigureAwait(false);
        }
        else
        {
            await _commandGate.WaitAsync(cancellationToken).ConfigureAwait(false);
            try
            {
                // An unsupported action throws inside the try, so the gate is still released.
                var (command, timeout) = action switch
                {
                    MachineControlAction.RunOrResume => ((byte)MotionCommandId.RUN_OR_RESUME, 5000),
                    MachineControlAction.ShortPause => ((byte)MotionCommandId.SHORT_PAUSE, 5000),
                    MachineControlAction.ControlledStop => ((byte)MotionCommandId.CONTROLLED_STOP, 30000),
                    _ => throw new InvalidOperationException("不支持的机器控制命令。")
                };
                // SendCommandSync blocks, so it runs on the thread pool; the token only prevents
                // the task from starting and does not interrupt a send already in progress.
                ok = await Task.Run(() => ProtocolManager.SendCommandSync(command, Array.Empty<byte>(), timeout), cancellationToken)
                    .ConfigureAwait(false);
                // An acknowledged controlled stop is not enough: a heartbeat received after the
                // ack must report Stopped or Idle within 35 seconds. Capturing the time after the
                // ack keeps older snapshots from counting.
                if (ok && action == MachineControlAction.ControlledStop)
                {
                    var commandAcceptedAt = DateTime.UtcNow;
                    ok = await WaitForOperatingStateAsync(
                        new[] { MachineOperatingState.Stopped, MachineOperatingState.Idle },
                        commandAcceptedAt, TimeSpan.FromSeconds(35), cancellationToken).ConfigureAwait(false);
                }
                // Success text on ok. A controlled stop that failed with no sync error means the
                // ack arrived but no heartbeat confirmed it. Otherwise the manager's sync error is
                // shown, or a generic failure text when that is blank.
                detail = ok
                    ? ActionSuccessText(action)
                    : action == MachineControlAction.ControlledStop
                        && string.IsNullOrWhiteSpace(ProtocolManager.LastSyncError)
                        ? "正常停机已受理，但未在35秒内从心跳确认停机状态。"
                        : string.IsNullOrWhiteSpace(ProtocolManager.LastSyncError)
                            ? ActionText(action) + "失败。" : ProtocolManager.LastSyncError;
            }
            finally { _commandGate.Release(); }
        }

        // Also runs for an emergency stop or reset reported as sent but unconfirmed; then
        // confirmed is false and the last-command text gets a pending suffix.
        if (ok)
            ApplySuccessfulCommandState(action, source, confirmed);
        return new MachineControlResult(operationId, action, ok, confirmed,
            detail, requestedAt, DateTime.UtcNow);
    }
    /// <summary>
    /// With no preferred connection, the current active connection must already be approved.
    /// </summary>
    internal bool TryOpenRemoteProtocolSession(out SerialPortManager? protocolManager,
        out IDisposable? lease, out string error)
        => TryOpenProtocolSession(null, remote: true, out protocolManager, out lease, out error,
            out _, out _);

    internal bool TryOpenLocalProtocolSession(IMachineChannelConnection? preferredConnection,
        out SerialPortManager? protocolManager, out IDisposable? lease, out string error)
        => TryOpenProtocolSession(preferredConnection, remote: false, out protocolManager, out lease, out error,
            out _, out _);

    internal ProtocolSessionOpenAttempt TryOpenLocalProtocolSessionAttempt(IMachineChannelConnection? preferredConnection)
    {
        // The manager is exposed only when the session opened, while the lease and error pass
        // through unchanged.
        bool opened = TryOpenProtocolSession(preferredConnection, remote: false,
            out SerialPortManager? protocolManager, out IDisposable? lease, out string error, out bool attempted,
            out SyncCommandFailureKind failureKind);
        return new ProtocolSessionOpenAttempt(opened, opened ? protocolManager : null, lease, error, attempted, failureKind);
    }

    /// <summary>
    /// The session flags are claimed under _sync before the gate is tried, so a concurrent open
    /// fails immediately. They are undone if the gate is busy or the handshake fails. The handshake
    /// goes through the chosen channel's own manager because that channel may not yet be active.
    /// Once it succeeds, the gate is released and the session is held by the flag alone until the
    /// lease is disposed.
    /// </summary>
    private bool TryOpenProtocolSession(IMachineChannelConnection? preferredConnection, bool remote,
        out SerialPortManager? protocolManager, out IDisposable? lease, out string error,
        out bool handshakeAttempted, out SyncCommandFailureKind failureKind)
    {
        // Set before any check, so the two non-attempt wrappers return the manager even on
        // failure.
        protocolManager = ProtocolManager;
        lease = null;
        handshakeAttempted = false;
        failureKind = SyncCommandFailureKind.None;
        IMachineChannelConnection? channel;
        lock (_sync)
        {
            if (_protocolSessionActive)
            {
                error = "该机器已被另一个 Host 配置会话占用。";
                return false;
            }
            if (_reconnectRegistrationActive)
            {
                error = "机器的新通信通道正在完成注册，请稍后再打开 HOST。";
                return false;
            }
            IMachineChannelConnection? connectionToUse = _activeConnection;
            if (preferredConnection is not null)
            {
                connectionToUse = ResolveApprovedConnectionLocked(preferredConnection);
                if (connectionToUse is null)
                {
                    error = "选择的通信通道已经离线或未批准。";
                    return false;
                }
            }
            if (connectionToUse is not { IsApproved: true })
            {
                error = "机器当前没有可用的在线控制通道。";
                return false;
            }
            channel = connectionToUse;
            _protocolSessionActive = true;
            _remoteProtocolSessionActive = remote;
        }

        // Wait(0) never blocks; a busy gate fails the open rather than queueing behind a command.
        if (!_commandGate.Wait(0))
        {
            lock (_sync)
            {
                _protocolSessionActive = false;
                _remoteProtocolSessionActive = false;
            }
            error = "机器命令正在执行，请等待命令结束后再打开 HOST。";
            return false;
        }
        try
        {
            // Set before sending, so callers can tell a failed MCU exchange from a refusal on
            // preconditions.
            handshakeAttempted = true;
            bool sessionOpened = channel.ProtocolManager.SendCommandSync((byte)MotionCommandId.HANDSHAKE, Array.Empty<byte>(), 3000);
            failureKind = sessionOpened ? SyncCommandFailureKind.None : channel.ProtocolManager.LastSyncFailureKind;
            if (!sessionOpened)
            {
                lock (_sync)
                {
                    _protocolSessionActive = false;
                    _remoteProtocolSessionActive = false;
                }
                string? handshakeError = channel.ProtocolManager.LastSyncError;
                error = string.IsNullOrWhiteSpace(handshakeError)
                    ? "所选通道未能取得 MCU 控制权。"
                    : "所选通道未能取得 MCU 控制权：" + handshakeError;
                return false;
            }
            // The active connection changes only after the MCU accepted the handshake on that
            // channel.
            lock (_sync) _activeConnection = channel;
        }
        finally { _commandGate.Release(); }

        TraceSession("open-host-session", channel);
        ProtocolManager.MarkExternalDisconnected();
        ApplyTransportCapabilities(channel);
        ProtocolManager.MarkExternalConnected(channel.McuUniqueId, channel.ProtocolManager.McuUartPortId,
            channel.ProtocolManager.McuUartRole, channel.ProtocolManager.McuHardwareVariant,
            channel.ProtocolManager.McuYOutputCount);
        // Disposing the lease runs CloseProtocolSession at most once.
        lease = new ProtocolSessionLease(this);
        error = string.Empty;
        return true;
    }

    /// <summary>
    /// Reports SkippedBusy when a command holds the gate. Eligibility is checked both before and
    /// after the role refresh, because the refresh runs outside _sync and the connection may lose
    /// eligibility meanwhile. A late loss yields SkippedIneligible even after a successful refresh,
    /// still carrying the failure kind.
    /// </summary>
    internal BluetoothHealthProbeResult TryProbeBluetoothHealth(IMachineChannelConnection source, int timeoutMilliseconds)
    {
        if (!_commandGate.Wait(0))
            return new BluetoothHealthProbeResult(BluetoothHealthProbeStatus.SkippedBusy,
                SyncCommandFailureKind.None, source.LastHeartbeatAt, source.ProtocolManager.HeartbeatTimeout);
        try
        {
            lock (_sync)
            {
                if (!IsBluetoothHealthProbeEligibleLocked(source))
                    return new BluetoothHealthProbeResult(BluetoothHealthProbeStatus.SkippedIneligible,
                        SyncCommandFailureKind.None, source.LastHeartbeatAt, source.ProtocolManager.HeartbeatTimeout);
            }

            bool ok = source.ProtocolManager.TryRefreshMcuUartRoles(timeoutMilliseconds);
            var failureKind = ok ? SyncCommandFailureKind.None : source.ProtocolManager.LastSyncFailureKind;
            // Heartbeat time and timeout are read after the refresh, so the result reflects any
            // heartbeat that arrived during it.
            var currentHeartbeatAt = source.LastHeartbeatAt;
            var currentHeartbeatTimeout = source.ProtocolManager.HeartbeatTimeout;
            lock (_sync)
            {
                if (!IsBluetoothHealthProbeEligibleLocked(source))
                    return new BluetoothHealthProbeResult(BluetoothHealthProbeStatus.SkippedIneligible,
                        failureKind, currentHeartbeatAt, currentHeartbeatTimeout);
            }
            return new BluetoothHealthProbeResult(
                ok ? BluetoothHealthProbeStatus.Succeeded : BluetoothHealthProbeStatus.Failed,
                failureKind, currentHeartbeatAt, currentHeartbeatTimeout);
        }
        finally { _commandGate.Release(); }
    }

    /// <summary>
    /// Holds the gate across the whole reconnect so no command interleaves with it. Returns true
    /// whenever reconnect finishes without cancellation, whatever bool it returns. Cancellation
    /// throws OperationCanceledException, and the gate is still released.
    /// </summary>
    internal async Task<bool> TryRecoverBluetoothHealthAsync(
        IMachineChannelConnection source,
        Func<string, CancellationToken, Task<bool>> reconnect,
        CancellationToken cancellationToken)
    {
        if (!_commandGate.Wait(0)) return false;
        try
        {
            string mac;
            lock (_sync)
            {
                if (!IsBluetoothHealthProbeEligibleLocked(source) || string.IsNullOrWhiteSpace(source.PeerMacAddress))
                    return false;
                mac = source.PeerMacAddress;
            }
            cancellationToken.ThrowIfCancellationRequested();
            await reconnect(mac, cancellationToken).ConfigureAwait(false);
            cancellationToken.ThrowIfCancellationRequested();
            return true;
        }
        finally { _commandGate.Release(); }
    }

    /// <summary>
    /// Caller must hold _sync. Both the session's manager and the source's own manager must be
    /// outside firmware update and bootloader mode.
    /// </summary>
    private bool IsBluetoothHealthProbeEligibleLocked(IMachineChannelConnection source)
        => !_protocolSessionActive && !_reconnectRegistrationActive && _connections.Contains(source)
            && source.IsApproved && source.MachineId == MachineId
            && !ProtocolManager.IsFirmwareUpdateInProgress && !ProtocolManager.IsBootloaderMode
            && !source.ProtocolManager.IsFirmwareUpdateInProgress
            && !source.ProtocolManager.IsBootloaderMode;

    /// <summary>
    /// Clears both session flags. A still-approved active connection is kept. Otherwise the
    /// approved connection with the highest ChannelPriority becomes active, with ties broken by
    /// latest activity. The active connection stays null when none is approved, and then the
    /// manager is not notified.
    /// </summary>
    private void CloseProtocolSession()
    {
        IMachineChannelConnection? selected = null;
        lock (_sync)
        {
            _protocolSessionActive = false;
            _remoteProtocolSessionActive = false;
            if (_activeConnection is not { IsApproved: true })
            {
                _activeConnection = _connections.Where(item => item.IsApproved)
                    .OrderByDescending(item => item.ChannelPriority)
                    .ThenByDescending(item => item.LastActivityAt)
                    .FirstOrDefault();
                selected = _activeConnection;
            }
        }
        if (selected is not null) ApplyTransportCapabilities(selected);
        if (selected is not null)
        {
            ProtocolManager.MarkExternalConnected(selected.McuUniqueId, selected.ProtocolManager.McuUartPortId,
                selected.ProtocolManager.McuUartRole, selected.ProtocolManager.McuHardwareVariant,
                selected.ProtocolManager.McuYOutputCount);
        }
    }

    /// <summary>
    /// Waits for the gate asynchronously rather than failing when busy. On success only the
    /// last-command text changes, not the snapshot state.
    /// </summary>
    internal async Task<(bool Ok, string Detail)> EnterEspProvisioningAsync(CancellationToken cancellationToken = default)
    {
        if (!IsOpen()) return (false, "机器当前没有可用的在线控制通道。");
        await _commandGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            bool ok = await Task.Run(() => ProtocolManager.SendCommandSync(
                (byte)MotionCommandId.WIFI_PROVISIONING, "LYXP"u8.ToArray(), 5000), cancellationToken).ConfigureAwait(false);
            if (ok)
            {
                lock (_snapshotSync) _lastCommand = "进入无线配网 · 机器中心";
                return (true, "进入配网命令已发送，ESP 将重启并建立 Juno Lane ESP AP 热点。");
            }
            return (false, string.IsNullOrWhiteSpace(ProtocolManager.LastSyncError)
                ? "进入无线配网失败：未找到唯一的 ESP 串口，或者机器当前正在运行。"
                : ProtocolManager.LastSyncError);
        }
        finally { _commandGate.Release(); }
    }
    /// <summary>
    /// Polls the snapshot every 100 ms until the deadline. Returns false as soon as the active
    /// connection is lost. Only snapshots received at or after notBefore count. Cancellation
    /// surfaces as an exception from Task.Delay.
    /// </summary>
    private async Task<bool> WaitForOperatingStateAsync(
        IReadOnlyCollection<MachineOperatingState> acceptedStates,
        DateTime notBefore, TimeSpan timeout, CancellationToken cancellationToken)
    {
        var deadline = DateTime.UtcNow + timeout;
        while (DateTime.UtcNow < deadline)
        {
            if (!IsOpen()) return false;
            var snapshot = Snapshot;
            if (snapshot.ReceivedAt is DateTime received && received >= notBefore
                && acceptedStates.Contains(snapshot.State)) return true;
            await Task.Delay(100, cancellationToken).ConfigureAwait(false);
        }
        return false;
    }

    private async Task<(bool Ok, bool Confirmed, string Detail)> SendEmergencyStopAsync(CancellationToken cancellationToken)
        => await SendPrioritySystemCommandAsync((byte)MotionCommandId.EMERGENCY_STOP, "急停",
            "急停已执行。", cancellationToken).ConfigureAwait(false);

    private async Task<(bool Ok, bool Confirmed, string Detail)> SendEmergencyResetAsync(CancellationToken cancellationToken)
        => await SendPrioritySystemCommandAsync((byte)MotionCommandId.SYSTEM_RESET, "复位",
            "复位命令已执行，MCU 正在重启。", cancellationToken).ConfigureAwait(false);

    /// <summary>
    /// Subscribes before sending so an immediate result is not missed. Continuations run
    /// asynchronously, so the event thread does not run the awaiting code. Send failure gives
    /// (false, false). A result within 2 s gives success or rejection with confirmed true. No
    /// result gives (true, false), counted as sent but unconfirmed. A cancelled token completes the
    /// delay first and yields that same unconfirmed result.
    /// </summary>
    private async Task<(bool Ok, bool Confirmed, string Detail)> SendPrioritySystemCommandAsync(
        byte command, string actionText, string successText, CancellationToken cancellationToken)
    {
        var completion = new TaskCompletionSource<RESULT_STATUS>(TaskCreationOptions.RunContinuationsAsynchronously);
        // Results for other commands can arrive on the same event, so only the matching command
        // byte completes the task; TrySetResult ignores later duplicates.
        void OnResult(byte receivedCommand, RESULT_STATUS result, byte[] _)
        {
            if (receivedCommand == command)
                completion.TrySetResult(result);
        }

        ProtocolManager.OnCommandResult += OnResult;
        try
        {
            if (!ProtocolManager.SendCommand(0x01, new byte[] { command }))
                return (false, false, actionText + "命令发送失败。");
            if (await Task.WhenAny(completion.Task, Task.Delay(2000, cancellationToken)).ConfigureAwait(false) == completion.Task)
            {
                var result = await completion.Task.ConfigureAwait(false);
                return result == RESULT_STATUS.RS_SUCCESS
                    ? (true, true, successText)
                    : (false, true, $"{actionText}被MCU拒绝：{result}。");
            }
            return (true, false, actionText + "命令已发出，未在2秒内收到结果确认。");
        }
        finally { ProtocolManager.OnCommandResult -= OnResult; }
    }

    /// <summary>
    /// Writes the state each action is expected to produce, without waiting for a heartbeat; the
    /// next parsed heartbeat replaces it, subject to the emergency-stop latch.
    /// </summary>
    private void ApplySuccessfulCommandState(MachineControlAction action, string source, bool confirmed)
    {
        lock (_snapshotSync)
        {
            if (action == MachineControlAction.EmergencyStop)
                _emergencyStopLatched = true;
            else if (action == MachineControlAction.Reset)
                _emergencyStopLatched = false;
            var state = action switch
            {
                MachineControlAction.RunOrResume => MachineOperatingState.Running,
                MachineControlAction.ShortPause => MachineOperatingState.ShortPaused,
                MachineControlAction.ControlledStop => MachineOperatingState.Stopped,
                MachineControlAction.EmergencyStop => MachineOperatingState.EmergencyStopped,
                MachineControlAction.Reset => MachineOperatingState.Idle,
                _ => _snapshot.State
            };
            _snapshot = _snapshot with { State = state, ReceivedAt = DateTime.UtcNow };
            _lastCommand = ActionText(action) + " · " + source + (confirmed ? "" : " · 待确认");
        }
    }

    /// <summary>
    /// Payloads that fail to parse are dropped without touching the timestamp. Bootloader detection
    /// is cleared on each valid heartbeat unless a firmware update is in progress.
    /// </summary>
    private void OnHeartbeat(byte[] payload)
    {
        if (!MachineHeartbeatParser.TryParse(payload, out var snapshot)) return;
        if (!ProtocolManager.IsFirmwareUpdateInProgress) ProtocolManager.ClearBootloaderDetection();
        _lastHeartbeatAtUtc = DateTime.UtcNow;
        lock (_snapshotSync)
        {
            if (_emergencyStopLatched && snapshot.State != MachineOperatingState.Fault)
                snapshot = snapshot with { State = MachineOperatingState.EmergencyStopped };
            _snapshot = snapshot;
        }
    }

    /// <summary>
    /// Acts only while a Host session holds an approved connection and heartbeats have been silent
    /// for at least 2 s. A background task waits 250 ms and rechecks with a 1 s threshold, also
    /// skipping firmware update and bootloader mode. It then refreshes the MCU identity with a 5 s
    /// timeout and, only if that succeeds, repeats the handshake with a 3 s timeout.
    /// </summary>
    private void OnCommandFromMcu(byte command, byte[] parameters)
    {
        if (command != RequestHostRegisterCommand) return;
        bool sessionActive;
        lock (_sync) sessionActive = _protocolSessionActive && _activeConnection?.IsApproved == true;
        if (!sessionActive || DateTime.UtcNow - _lastHeartbeatAtUtc < TimeSpan.FromSeconds(2)) return;
        // CompareExchange returns 0 only to the caller that claimed the flag; any other caller
        // sees 1 and returns.
        if (Interlocked.CompareExchange(ref _identityRegistrationRecoveryActive, 1, 0) != 0) return;
        _ = Task.Run(async () =>
        {
            try
            {
                await Task.Delay(250).ConfigureAwait(false);
                lock (_sync) sessionActive = _protocolSessionActive && _activeConnection?.IsApproved == true;
                if (!sessionActive || ProtocolManager.IsFirmwareUpdateInProgress || ProtocolManager.IsBootloaderMode
                    || DateTime.UtcNow - _lastHeartbeatAtUtc < TimeSpan.FromSeconds(1)) return;
                bool identityRefreshed = ProtocolManager.TryRefreshMcuIdentity(5000);
                if (identityRefreshed) identityRefreshed = ProtocolManager.SendCommandSync((byte)MotionCommandId.HANDSHAKE, Array.Empty<byte>(), 3000);
                TraceSession(identityRefreshed ? "identity-register-recovered" : "identity-register-recovery-failed",
                    ActiveConnection);
            }
            finally { Interlocked.Exchange(ref _identityRegistrationRecoveryActive, 0); }
        });
    }
    /// <summary>
    /// Actions without a label fall back to the enum member name.
    /// </summary>
    internal static string ActionText(MachineControlAction action) => action switch
    {
        MachineControlAction.RunOrResume => "运行/继续",
        MachineControlAction.ShortPause => "暂停",
        MachineControlAction.ControlledStop => "停机",
        MachineControlAction.EmergencyStop => "急停",
        MachineControlAction.Reset => "复位",
        _ => action.ToString()
    };

    private static string ActionSuccessText(MachineControlAction action) => action switch
    {
        MachineControlAction.RunOrResume => "运行/继续命令已执行。",
        MachineControlAction.ShortPause => "暂停命令已执行。",
        MachineControlAction.ControlledStop => "机器已减速停机。",
        MachineControlAction.EmergencyStop => "急停已执行。",
        MachineControlAction.Reset => "复位命令已执行，MCU 正在重启。",
        _ => "命令已执行。"
    };
    private bool IsOpen() { lock (_sync) return _activeConnection?.IsApproved == true; }
    /// <summary>
    /// The write runs outside _sync, so a slow transport does not hold the lock. With no approved
    /// active connection it throws IOException into the manager's write path.
    /// </summary>
    private void WriteActive(byte[] data)
    {
        IMachineChannelConnection channel;
        lock (_sync)
        {
            if (_activeConnection?.IsApproved != true) throw new IOException("机器当前没有可用的控制通道。");
            channel = _activeConnection;
        }
        channel.WriteApprovedProtocolBytes(data);
    }
    private void OnRawDataReceived(IMachineChannelConnection source, byte[] data)
    {
        // Bytes from non-active connections are dropped, so the single parser only ever sees one
        // stream.
        lock (_sync) { if (!ReferenceEquals(source, _activeConnection)) return; }
        ProtocolManager.FeedExternalData(data);
    }
    /// <summary>
    /// Any disconnecting connection is removed and unsubscribed; for a non-active one nothing else
    /// happens. If the active BLE connection drops during a Host session with a firmware update
    /// running and a known MAC and MCU id, a recovery ticket is stored. During a Host session the
    /// active slot is left null, so only ticket redemption can fill it. Otherwise the approved
    /// connection with the best priority and then latest activity takes over.
    /// </summary>
    private void OnDisconnected(IMachineChannelConnection source)
    {
        TraceSession("channel-disconnected", source);
        bool noneLeft = false;
        IMachineChannelConnection? newActive;
        lock (_sync)
        {
            _connections.Remove(source);
            source.RawDataReceived -= OnRawDataReceived;
            source.Disconnected -= OnDisconnected;
            if (!ReferenceEquals(source, _activeConnection)) return;
            string normalizedMac = MachineFarmRepository.NormalizeBluetoothMac(source.PeerMacAddress);
            // The MCU id comes from the session's manager, not from the dropped connection.
            string mcuUniqueId = ProtocolManager.McuUniqueId;
            if (_protocolSessionActive && ProtocolManager.IsFirmwareUpdateInProgress
                && string.Equals(source.ChannelType, "BluetoothLe", StringComparison.OrdinalIgnoreCase)
                && !string.IsNullOrWhiteSpace(normalizedMac) && !string.IsNullOrWhiteSpace(mcuUniqueId))
            {
                _firmwareUpgradeBleRecoveryTicket = new(normalizedMac, source.DeviceId, mcuUniqueId,
                    source.ChannelId, source.DisplayName, DateTime.UtcNow.Add(FirmwareUpgradeBleRecoveryWindow));
            }
            _activeConnection = _protocolSessionActive ? null : _connections
                .Where(item => !ReferenceEquals(item, source) && item.IsApproved)
                .OrderByDescending(item => item.ChannelPriority)
                .ThenByDescending(item => item.LastActivityAt)
                .FirstOrDefault();
            noneLeft = _activeConnection is null;
            newActive = _activeConnection;
        }
        // With no successor, the GATT limit is cleared and the manager marked disconnected; a
        // successor gets its identity assigned, and is marked connected only if the manager is not
        // already connected.
        if (noneLeft) { ApplyTransportCapabilities(null); ProtocolManager.MarkExternalDisconnected(); }
        else if (newActive is not null)
        {
            ApplyTransportCapabilities(newActive);
            ProtocolManager.AssignExternalIdentity(newActive.McuUniqueId, newActive.ProtocolManager.McuUartPortId,
                newActive.ProtocolManager.McuUartRole, newActive.ProtocolManager.McuHardwareVariant,
                newActive.ProtocolManager.McuYOutputCount);
            if (!ProtocolManager.IsConnected)
            {
                ProtocolManager.MarkExternalConnected(newActive.McuUniqueId, newActive.ProtocolManager.McuUartPortId,
                    newActive.ProtocolManager.McuUartRole, newActive.ProtocolManager.McuHardwareVariant,
                    newActive.ProtocolManager.McuYOutputCount);
            }
        }
    }

    /// <summary>
    /// Ties a replacement BLE connection to the dropped one by normalised MAC and device id, and
    /// carries the MCU id, channel id and display name to restore.
    /// </summary>
    private sealed record FirmwareUpgradeBleRecoveryTicket(
        string NormalizedMac, string DeviceId, string McuUniqueId, Guid? ChannelId,
        string DisplayName, DateTime ExpiresAtUtc);

    /// <summary>
    /// Interlocked.Exchange makes Dispose idempotent; a second Dispose finds null and does not
    /// release the gate twice.
    /// </summary>
    private sealed class ReconnectRegistrationLease : IDisposable
    {
        private MachineRuntimeSession? _owner;
        internal ReconnectRegistrationLease(MachineRuntimeSession owner) { _owner = owner; }
        public void Dispose() => Interlocked.Exchange(ref _owner, null)?.ReleaseReconnectRegistration();
    }
    /// <summary>
    /// Same idempotent pattern, so a session is closed at most once per lease.
    /// </summary>
    private sealed class ProtocolSessionLease : IDisposable
    {
        private MachineRuntimeSession? _owner;
        internal ProtocolSessionLease(MachineRuntimeSession owner) => _owner = owner;
        public void Dispose() => Interlocked.Exchange(ref _owner, null)?.CloseProtocolSession();
    }
}
