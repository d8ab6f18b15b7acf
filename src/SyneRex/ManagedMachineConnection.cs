/*
 * Wraps one accepted TCP socket, or a wireless channel described by a profile, as a machine
 * channel. Its serial protocol traffic is driven by its own SerialPortManager, and an approval
 * state machine gates what may be sent. The constructor builds the profile and manager, and
 * InitializeAsync starts the read loop. The host then stays silent until the MCU reports its ID:
 * HandleCommandFromMcu either matches it against stored approvals for automatic re-registration or
 * leaves it pending for Approve. Both registration paths end in CompleteTrustedApproval, which
 * switches to Online; _sync guards state and parser buffers, and _sendGate serializes every socket
 * write.
 */
using System.Net;
using System.Net.Sockets;

namespace SyneRex;

/// <summary>必须由历史批准记录主动绑定的一台串口自动化机器。</summary>
internal sealed class ManagedMachineConnection : IMachineChannelConnection, IAsyncDisposable
{
    /// <summary>
    /// Cap on bytes held in _pendingBytes while the connection is not approved; anything beyond 64
    /// KiB is dropped by BufferPending.
    /// </summary>
    private const int PendingBufferLimit = 64 * 1024;
    private const int BluetoothRegistrationCommandTimeoutMs = 1500;
    private const int DefaultRegistrationCommandTimeoutMs = 5000;
    private readonly TcpClient _client;
    private readonly NetworkStream _stream;
    /// <summary>
    /// Cancelled by BeginReject and DisposeAsync; its token ends the read loop, the registration
    /// retry loop and blocked synchronous writers, and IsApproved turns false once it is cancelled.
    /// </summary>
    private readonly CancellationTokenSource _lifetime = new();
    /// <summary>
    /// Holds bytes received before approval so CompleteTrustedApproval can replay them into the
    /// frame parser.
    /// </summary>
    private readonly MemoryStream _pendingBytes = new();
    /// <summary>
    /// Guards State and StatusDetail transitions, identity fields, _pendingBytes and
    /// _protocolBuffer; events and long-running calls are kept outside it.
    /// </summary>
    private readonly object _sync = new();
    /// <summary>
    /// Single-slot gate shared by SendRawAsync and WriteProtocolBytes, so async and synchronous
    /// writes never interleave on the stream.
    /// </summary>
    private readonly SemaphoreSlim _sendGate = new(1, 1);
    private Task? _readTask;
    /// <summary>
    /// Reassembly buffer for the local frame parser; it persists across reads so a frame split
    /// between two chunks is completed on the next call.
    /// </summary>
    private readonly List<byte> _protocolBuffer = new(8192);
    private bool _protocolReady;
    private MachineApprovalStore? _approvals;
    private readonly bool _rawBridgeDiagnostic;
    /// <summary>
    /// A 0 or 1 flag taken with Interlocked.CompareExchange; while it is 1, either Approve's
    /// synchronous registration or the background retry loop owns registration, and the other backs
    /// off.
    /// </summary>
    private int _trustedReconnectRegistrationActive;
    private Func<Guid, (bool Acquired, IDisposable? Lease)>? _tryAcquireReconnectRegistration;
    private Action<ManagedMachineConnection>? _identityReady;
    private Action<ManagedMachineConnection>? _onlineReady;
    private string? _localCloseReason;
    private DateTime? _lastReceiveAt;
    private DateTime? _lastSendAt;
    /// <summary>
    /// Time of the last traced heartbeat, used to throttle heartbeat trace lines to one per five
    /// seconds.
    /// </summary>
    private DateTime _lastDiagnosticHeartbeatAt;
    private readonly WirelessChannelProfile _profile;
    /// <summary>
    /// Set only by the BLE firmware-upgrade recovery path; the next valid ID report must match it
    /// or the connection is rejected, and a match clears it.
    /// </summary>
    private string? _firmwareUpgradeExpectedMcuUniqueId;
    /// <summary>
    /// Writes one TCP-DIAG line carrying identity, state, age since ConnectedAt, byte counters and
    /// the last receive, send and heartbeat times, followed by the caller's detail text.
    /// </summary>
    private void TraceTransport(string eventName, string detail = "")
    {
        SerialLogger.Shared.Log("TCP-DIAG",
            $"id={DiagnosticId:N} peer={RemoteEndpoint} uid={McuUniqueId ?? "unknown"} " +
            $"event={eventName} state={State} ageMs={(DateTime.Now - ConnectedAt).TotalMilliseconds:F0} " +
            $"rx={BytesReceived} tx={BytesSent} lastRx={_lastReceiveAt:HH:mm:ss.fff} " +
            $"lastTx={_lastSendAt:HH:mm:ss.fff} lastHeartbeat={LastHeartbeatAt:HH:mm:ss.fff} {detail}");
    }

    /// <summary>
    /// Looks for a SocketException either as the error itself or as its inner exception, because
    /// stream I/O commonly wraps socket failures in an IOException; the socket fields print empty
    /// when none is found.
    /// </summary>
    private static string DescribeTransportError(Exception error)
    {
        var socket = error as SocketException ?? error.InnerException as SocketException;
        return $"exception={error.GetType().Name} hresult=0x{error.HResult:X8} " +
               $"socket={socket?.SocketErrorCode} native={socket?.NativeErrorCode} message={error.Message}";
    }

    internal Guid DiagnosticId { get; } = Guid.NewGuid();
    internal DateTime ConnectedAt { get; } = DateTime.Now;

    internal bool IsRawBridgeDiagnostic => _rawBridgeDiagnostic;
    /// <summary>
    /// Assigned from outside; the retry loop calls it with the machine ID and must get Acquired
    /// true and a lease before registering, otherwise it waits 500 ms and asks again.
    /// </summary>
    internal Func<Guid, (bool Acquired, IDisposable? Lease)>? TryAcquireReconnectRegistration
    {
        get => _tryAcquireReconnectRegistration;
        set => _tryAcquireReconnectRegistration = value;
    }
    /// <summary>
    /// Invoked outside _sync after the connection reaches Online through Approve or the retry loop.
    /// </summary>
    internal Action<ManagedMachineConnection>? OnlineReady
    {
        get => _onlineReady;
        set => _onlineReady = value;
    }

    public event Action<IMachineChannelConnection, string>? Log;
    public event Action<IMachineChannelConnection>? Disconnected;
    public event Action<IMachineChannelConnection, byte[]>? RawDataReceived;

    /// <summary>
    /// Invoked when an ID report leaves the connection in PendingApproval, whether the machine is
    /// known or not.
    /// </summary>
    internal Action<ManagedMachineConnection>? IdentityReady
    {
        get => _identityReady;
        set => _identityReady = value;
    }

    /// <summary>
    /// Raised after an ID report when a BLE binding was reassigned to another machine or its MAC
    /// changed.
    /// </summary>
    internal event Action<BluetoothBindingUpdateNotice>? BluetoothBindingUpdated;

    public string ChannelType => _profile.ChannelType;
    public string ChannelLabel => _profile.ChannelLabel;
    public int ChannelPriority => _profile.ChannelPriority;
    public string DeviceId { get; private set; }
    public Guid? MachineId { get; private set; }
    public Guid? ChannelId { get; private set; }
    public string? McuUniqueId => ProtocolManager.McuUniqueId;
    /// <summary>
    /// Prefers the MCU unique ID. Before one is reported, it falls back to the channel type plus
    /// the peer MAC when known, else the channel type plus the peer address, so an unidentified
    /// link still has a distinct key.
    /// </summary>
    public string MachineIdentity => McuUniqueId
        ?? (string.IsNullOrWhiteSpace(PeerMacAddress)
            ? ChannelType + ":" + PeerAddress
            : ChannelType + "-MAC:" + PeerMacAddress);
    public string DisplayName { get; set; }
    public string Hostname { get; private set; }
    public string Chip { get; private set; }
    public string FirmwareVersion { get; private set; }
    public string WifiAddress { get; private set; }
    public int? WifiRssi { get; private set; }
    public string PeerAddress { get; }
    public string PeerMacAddress { get; }
    public string RemoteEndpoint { get; }
    public DateTime? LastHeartbeatAt { get; private set; }
    public DateTime LastActivityAt { get; private set; } = DateTime.Now;
    public long BytesReceived { get; private set; }
    public long BytesSent { get; private set; }
    public long ProtocolFrames { get; private set; }
    public ManagedMachineState State { get; private set; }
    public string StatusDetail { get; private set; } = "等待设备信息";
    /// <summary>
    /// Case-insensitive check: a "BluetoothLe" channel gets 1500 ms per registration command and
    /// every other channel type gets 5000 ms; used by both Approve and the retry loop.
    /// </summary>
    internal static int RegistrationCommandTimeoutMsFor(string channelType)
        => string.Equals(channelType, "BluetoothLe", StringComparison.OrdinalIgnoreCase)
            ? BluetoothRegistrationCommandTimeoutMs
            : DefaultRegistrationCommandTimeoutMs;
    /// <summary>
    /// True only when the state is Online, an ID report has made the protocol ready and the
    /// lifetime is not cancelled. The firmware recovery path sets both flags before the MCU ID is
    /// rechecked.
    /// </summary>
    public bool IsApproved => State == ManagedMachineState.Online && _protocolReady && !_lifetime.IsCancellationRequested;

    /// <summary>Each channel owns an independent external-mode manager.</summary>
    public SerialPortManager ProtocolManager { get; }

    /// <summary>
    /// Enables NoDelay and keep-alive, derives the peer address from the remote endpoint, and
    /// builds a default ESP-over-TCP profile when none is given; its DeviceId uses the resolved MAC
    /// when available and the IP otherwise. The SerialPortManager gets a liveness predicate and
    /// WriteProtocolBytes as its writer, so every protocol command it sends passes through the
    /// shared send gate. The connection starts in AwaitingIdentity.
    /// </summary>
    internal ManagedMachineConnection(TcpClient client, bool rawBridgeDiagnostic = false,
        WirelessChannelProfile? profile = null)
    {
        _rawBridgeDiagnostic = rawBridgeDiagnostic;
        _client = client;
        _client.NoDelay = true;
        ConfigureTcpKeepAlive(_client.Client);
        _stream = client.GetStream();
        RemoteEndpoint = client.Client.RemoteEndPoint?.ToString() ?? "未知";
        var remoteAddress = RemoteAddress(RemoteEndpoint);
        var resolvedMac = EspMacAddressResolver.TryResolve(remoteAddress);
        _profile = profile ?? new WirelessChannelProfile(
            "WifiTcp",
            "ESP 串口（ESP UART）",
            200,
            !string.IsNullOrWhiteSpace(resolvedMac)
                ? "esp-mac:" + resolvedMac!
                : "esp-ip:" + remoteAddress,
            "ESP",
            remoteAddress,
            resolvedMac,
            SerialPortManager.DedicatedBackendUartPortId,
            (MCU_UART_ROLE)2);
        PeerAddress = _profile.PeerAddress;
        PeerMacAddress = _profile.PeerMacAddress;
        ProtocolManager = new SerialPortManager(
            0,
            "MachineFarm-" + _profile.DisplayPrefix,
            _profile.DisplayPrefix + " " + PeerAddress,
            () => _client.Connected && !_lifetime.IsCancellationRequested,
            WriteProtocolBytes,
            _profile.McuUartRole,
            null);
        ProtocolManager.BluetoothGattPayloadMaximum = _profile.BluetoothGattPayloadMaximum;
        DeviceId = _profile.DeviceId;
        DisplayName = "新设备";
        Hostname = "";
        Chip = "";
        FirmwareVersion = "";
        WifiAddress = "";
        WifiRssi = _profile.Rssi;
        State = ManagedMachineState.AwaitingIdentity;
        TraceTransport("accepted", $"local={client.Client.LocalEndPoint}");
    }

    /// <summary>
    /// Subscribes to MCU commands before starting the read loop, so an ID report in the first chunk
    /// is not missed. A raw bridge diagnostic connection skips identity entirely: it sits in
    /// PendingApproval with a diagnostic DeviceId, and the read loop forwards its data anyway.
    /// Otherwise the host sends nothing and waits for the MCU's unsolicited ID report. Both paths
    /// return an already completed task.
    /// </summary>
    internal Task InitializeAsync(MachineApprovalStore approvals, CancellationToken cancellationToken)
    {
        _ = cancellationToken;
        _approvals = approvals;
        ProtocolManager.OnCommandFromMcu += HandleCommandFromMcu;
        if (_rawBridgeDiagnostic)
        {
            DeviceId = "diagnostic:" + RemoteEndpoint;
            DisplayName = "ESP 双向透传测试";
            State = ManagedMachineState.PendingApproval;
            StatusDetail = "本机双向透传诊断通道";
            _readTask = Task.Run(ReadLoopAsync);
            Log?.Invoke(this, "ESP " + RemoteEndpoint + " 已进入本机双向透传诊断；"
                                                           + "不执行 MCU 身份查询。 ");
            return Task.CompletedTask;
        }
        State = ManagedMachineState.AwaitingIdentity;
        DisplayName = _profile.DisplayPrefix + " " + PeerAddress;
        StatusDetail = _profile.DisplayPrefix + " 已连接，等待 MCU 主动上报 ID";
        _readTask = Task.Run(ReadLoopAsync);
        Log?.Invoke(this, _profile.DisplayPrefix + " " + PeerAddress
                                  + " 已连接；HOST 保持静默，等待 MCU 主动上报 ID。 ");
        return Task.CompletedTask;
    }

    /// <summary>
    /// Temporarily marks a not-yet-identified BLE channel as Online for a known machine during
    /// firmware-upgrade recovery. It returns false for non-BLE channels, a blank expected ID, a
    /// closed connection or any state other than AwaitingIdentity or PendingApproval. The expected
    /// ID is stored so HandleCommandFromMcu can reject a different MCU later.
    /// </summary>
    internal bool TryActivateFirmwareUpgradeBluetoothRecovery(Guid machineId, Guid? channelId,
        string expectedMcuUniqueId, string displayName)
    {
        if (!string.Equals(ChannelType, "BluetoothLe", StringComparison.OrdinalIgnoreCase)
            || string.IsNullOrWhiteSpace(expectedMcuUniqueId))
        {
            return false;
        }

        lock (_sync)
        {
            if (_lifetime.IsCancellationRequested
                || State is not ManagedMachineState.AwaitingIdentity
                    and not ManagedMachineState.PendingApproval)
            {
                return false;
            }

            MachineId = machineId;
            ChannelId = channelId;
            DisplayName = displayName;
            _firmwareUpgradeExpectedMcuUniqueId = expectedMcuUniqueId;
            _protocolReady = true;
            State = ManagedMachineState.Online;
            StatusDetail = "固件升级 BLE 通道已临时恢复，等待 MCU 身份复核";
        }

        // Done outside the lock; the manager is marked connected without a unique ID, because none
        // has been reported on this link yet.
        ProtocolManager.MarkExternalConnected(
            null,
            _profile.McuUartPortId,
            _profile.McuUartRole,
            MCU_HARDWARE_VARIANT.UNKNOWN,
            0);
        return true;
    }

    /// <summary>
    /// Runs only for a registered BLE MAC and waits identityWaitMs for an ID report. If the channel
    /// is still AwaitingIdentity, it runs the manager's blocking bootloader check (2500 ms) on the
    /// thread pool. When a bootloader answers and there is still no ID, it reports the resume
    /// offset as waiting for firmware. Cancellation by the caller or by connection close ends it
    /// silently; other errors are only logged.
    /// </summary>
    internal async Task ProbeBluetoothFirmwareRecoveryAsync(
        bool registeredMac,
        CancellationToken cancellationToken,
        int identityWaitMs = 2000)
    {
        if (!registeredMac
            || !string.Equals(ChannelType, "BluetoothLe", StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        // Linked token, so either the caller's token or the connection lifetime stops the delay
        // and the detection.
        using var lifetime = CancellationTokenSource.CreateLinkedTokenSource(
            cancellationToken,
            _lifetime.Token);
        try
        {
            await Task.Delay(identityWaitMs, lifetime.Token).ConfigureAwait(false);
            if (State != ManagedMachineState.AwaitingIdentity)
            {
                return;
            }

            var bootloaderDetected = await Task.Run(
                () => ProtocolManager.TryDetectUnidentifiedBootloader(2500),
                lifetime.Token).ConfigureAwait(false);
            // State and ID are rechecked after the awaits because an ID report may have arrived
            // during the detection.
            if (bootloaderDetected
                && !lifetime.IsCancellationRequested
                && State == ManagedMachineState.AwaitingIdentity
                && string.IsNullOrWhiteSpace(McuUniqueId))
            {
                StatusDetail = "等待固件写入";
                Log?.Invoke(
                    this,
                    $"BLE {PeerAddress}：等待固件写入"
                    + $"（Bootloader 已响应只读 INFO，续传位置 {ProtocolManager.BootloaderResumeOffset} 字节）。");
            }
        }
        catch (OperationCanceledException) when (lifetime.IsCancellationRequested)
        {
            // Host shutdown / channel close.
        }
        catch (Exception error)
        {
            Log?.Invoke(this, "BLE 固件恢复状态查询失败：" + error.Message);
        }
    }

    /// <summary>
    /// Handles the MCU's unsolicited ID report (command 61) and drives identity and approval. The
    /// 14 parameter bytes must start with version 1 and this profile's UART port, followed by 12 ID
    /// bytes rendered as 24 hex characters; an all-zero ID is dropped. The first lock reads the
    /// expected recovery ID, and the second assigns identity and chooses between trusted reconnect
    /// and manual approval. Callbacks, events and registration run after the lock is released.
    /// </summary>
    private void HandleCommandFromMcu(byte command, byte[] parameters)
    {
        if (command != 61)
        {
            return;
        }

        if (ProtocolManager.IsFirmwareUpdateInProgress)
        {
            // Firmware Packets are opaque binary; a byte sequence that resembles
            // CMD_PLC_REPORT_ID must not disturb an active BLE transfer or swap
            // its public UID to bootloader/null prematurely.
            // The sender observes the real Firmware Packet timeout and aborts.
            return;
        }

        if (parameters.Length != 14
            || parameters[0] != 1
            || parameters[1] != _profile.McuUartPortId)
        {
            Log?.Invoke(this, "忽略无效 MCU ID 主动上报：版本、端口或长度不符合 "
                                   + _profile.ChannelLabel + " 协议。 ");
            return;
        }

        var uid = Convert.ToHexString(parameters.AsSpan(2, 12));
        if (uid.All(character => character == '0'))
        {
            Log?.Invoke(this, "忽略全零 MCU ID 主动上报。 ");
            return;
        }

        // A valid ID means normal firmware is answering, so any earlier bootloader detection is
        // cleared.
        ProtocolManager.ClearBootloaderDetection();

        string? firmwareUpgradeExpectedMcuUniqueId;
        bool notify;
        ApprovedMachineRecord? trustedReconnect;
        BluetoothBindingUpdateNotice? bluetoothBindingUpdate;
        lock (_sync)
        {
            firmwareUpgradeExpectedMcuUniqueId = _firmwareUpgradeExpectedMcuUniqueId;
        }

        // A recovered BLE channel that reports a different MCU is closed immediately through
        // Reject.
        if (!string.IsNullOrWhiteSpace(firmwareUpgradeExpectedMcuUniqueId)
            && !MachineIdentityComparer.SameMcu(firmwareUpgradeExpectedMcuUniqueId, uid))
        {
            Log?.Invoke(this, "固件升级恢复后的 BLE 通道上报了不同 MCU ID，已立即断开。 ");
            Reject("firmware-upgrade-recovery-uid-mismatch");
            return;
        }

        notify = false;
        trustedReconnect = null;
        bluetoothBindingUpdate = null;
        lock (_sync)
        {
            // A report arriving after the connection was rejected or went offline changes nothing.
            if (State is ManagedMachineState.Rejected or ManagedMachineState.Offline)
            {
                return;
            }

            // Once a connection has an ID, a different ID on the same connection is ignored rather
            // than replacing it.
            if (!string.IsNullOrWhiteSpace(McuUniqueId)
                && !MachineIdentityComparer.SameMcu(McuUniqueId, uid))
            {
                StatusDetail = "同一连接上报了不同 MCU ID，已忽略";
                Log?.Invoke(this, StatusDetail);
                return;
            }
            ProtocolManager.AssignExternalIdentity(
                uid,
                _profile.McuUartPortId,
                _profile.McuUartRole,
                MCU_HARDWARE_VARIANT.UNKNOWN,
                0);
            if (_firmwareUpgradeExpectedMcuUniqueId is not null)
            {
                _firmwareUpgradeExpectedMcuUniqueId = null;
                StatusDetail = "固件升级 BLE 恢复通道身份已复核";
            }
            // Marks the protocol ready, which Approve requires and IsApproved checks.
            _protocolReady = true;

            // An Online connection, such as one restored by firmware recovery, only gets its
            // identity refreshed; the approval choice runs just for AwaitingIdentity and
            // PendingApproval.
            if (State is ManagedMachineState.AwaitingIdentity or ManagedMachineState.PendingApproval)
            {
                // A known UID leads to automatic re-registration. The machine stays in
                // PendingApproval while a record for this channel is obtained, and the queued
                // registration later moves it to Online through CompleteTrustedApproval.
                if (_approvals is not null && _approvals.TryFindMachineByUid(uid, out var known))
                {
                    MachineId = known.MachineId;
                    DisplayName = known.DisplayName;
                    State = ManagedMachineState.PendingApproval;
                    notify = true;
                    var knownBluetoothMac = MachineFarmRepository.NormalizeBluetoothMac(
                        known.BluetoothMacAddress);
                    var actualBluetoothMac = MachineFarmRepository.NormalizeBluetoothMac(PeerMacAddress);
                    // True for BLE when the stored machine has a MAC that differs, after
                    // normalization and ignoring case, from the peer's MAC.
                    var automaticBluetoothBinding = ChannelType == "BluetoothLe" && knownBluetoothMac is not null
                        && !string.Equals(knownBluetoothMac, actualBluetoothMac, StringComparison.OrdinalIgnoreCase);
                    ApprovedMachineRecord? oldRecord = null;
                    // True for BLE when this DeviceId is already stored for a different machine;
                    // such a record is reassigned rather than approved anew.
                    var oldBluetoothBinding = ChannelType == "BluetoothLe"
                        && _approvals.TryGet(ChannelType, DeviceId, out oldRecord)
                        && oldRecord.MachineId != known.MachineId;
                    ApprovedMachineRecord approval;
                    // Wi-Fi builds the record locally with no channel ID and an "MCU:" device key,
                    // without writing to the store.
                    if (ChannelType == "WifiTcp")
                    {
                        approval = new ApprovedMachineRecord(
                            known.MachineId,
                            null,
                            "MCU:" + uid,
                            uid,
                            known.DisplayName);
                    }
                    else if (oldBluetoothBinding)
                    {
                        // The notice carries the previous record's MCU ID and, if the MAC also
                        // changed, the old MAC.
                        approval = _approvals.Reassign(ChannelType, DeviceId, known.DisplayName, uid);
                        bluetoothBindingUpdate = new BluetoothBindingUpdateNotice(
                            known.DisplayName,
                            uid,
                            actualBluetoothMac ?? PeerMacAddress,
                            oldRecord!.McuUniqueId,
                            automaticBluetoothBinding ? knownBluetoothMac : null);
                    }
                    else
                    {
                        approval = _approvals.Approve(
                            ChannelType,
                            DeviceId,
                            known.DisplayName,
                            uid,
                            PeerMacAddress);
                        // A fresh BLE approval only produces a notice when the MAC changed, and
                        // its old MCU ID field is null.
                        if (automaticBluetoothBinding)
                        {
                            bluetoothBindingUpdate = new BluetoothBindingUpdateNotice(
                                known.DisplayName,
                                uid,
                                actualBluetoothMac ?? PeerMacAddress,
                                null,
                                knownBluetoothMac);
                        }
                    }
                    ApplyApproval(approval);
                    StatusDetail = ChannelType == "BluetoothLe"
                        ? bluetoothBindingUpdate is null
                            ? "已批准 MCU，正在注册当前 BLE 通道"
                            : "BLE 绑定已自动更新，正在注册当前通道"
                        : "已批准 MCU，正在注册当前 ESP 通道";
                    trustedReconnect = approval;
                }
                else
                {
                    // Unknown UID: the connection is shown as the UID plus the channel prefix and
                    // address, with no machine ID, until Approve is called.
                    DisplayName = $"{uid} / {_profile.DisplayPrefix} {PeerAddress}";
                    MachineId = null;
                    State = ManagedMachineState.PendingApproval;
                    StatusDetail = "待批准";
                    notify = true;
                }
            }
        }

        // Callbacks and events are raised outside _sync, so handlers can call back into this
        // connection without deadlocking.
        if (notify)
        {
            _identityReady?.Invoke(this);
        }

        if (bluetoothBindingUpdate is not null)
        {
            BluetoothBindingUpdated?.Invoke(bluetoothBindingUpdate);
        }

        // The trusted path and the pending path log separately; nothing is logged when the state
        // was neither AwaitingIdentity nor PendingApproval.
        if (trustedReconnect is not null)
        {
            Log?.Invoke(this, $"MCU {uid} 已主动上报 ID；已批准机器正在通过当前 {_profile.DisplayPrefix} 恢复注册。 ");
            QueueTrustedReconnectRegistration(trustedReconnect, uid);
        }
        else if (notify)
        {
            Log?.Invoke(this, StatusDetail);
        }
    }

    /// <summary>
    /// Manual approval of a PendingApproval connection that has an ID. The display name falls back
    /// from the trimmed argument to Hostname to DeviceId. Wi-Fi approves by MCU ID; other channels
    /// approve by channel type and DeviceId with the peer MAC. The approval is saved before
    /// registration, so every later throw still leaves it stored. Registration runs synchronously
    /// on the caller's thread; failure queues the retry loop and throws, and success brings the
    /// connection Online and fires OnlineReady.
    /// </summary>
    public void Approve(MachineApprovalStore approvals, string displayName)
    {
        if (!_protocolReady)
        {
            throw new InvalidOperationException("MCU 尚未主动上报有效 ID，不能批准为在线连接。");
        }
        ApprovedMachineRecord approved;
        string expectedUid;
        bool registered;
        lock (_sync)
        {
            // Cheap early exit; the state is checked again below because it may change between the
            // two locks.
            if (State != ManagedMachineState.PendingApproval)
            {
                return;
            }
        }

        // Captured before the second lock so that, after the blocking registration, completion can
        // verify the same MCU is still attached.
        expectedUid = McuUniqueId!;
        lock (_sync)
        {
            if (State != ManagedMachineState.PendingApproval)
            {
                return;
            }

            DisplayName = string.IsNullOrWhiteSpace(displayName) ? Hostname : displayName.Trim();
            if (string.IsNullOrWhiteSpace(DisplayName))
            {
                DisplayName = DeviceId;
            }

            approved = ChannelType == "WifiTcp"
                ? approvals.ApproveMachine(DisplayName, McuUniqueId!)
                : approvals.Approve(ChannelType, DeviceId, DisplayName, McuUniqueId!, PeerMacAddress);
            ApplyApproval(approved);
            StatusDetail = "批准已保存，正在注册 MCU 通道";
        }

        // Shares the flag with the retry loop. If a background registration is already running,
        // this call throws instead of issuing overlapping commands, though the approval stays
        // saved.
        if (Interlocked.CompareExchange(ref _trustedReconnectRegistrationActive, 1, 0) != 0)
        {
            throw new InvalidOperationException("批准已保存，自动恢复通道注册正在进行，请稍候。");
        }

        try
        {
            registered = ProtocolManager.TryRefreshMcuIdentity(
                RegistrationCommandTimeoutMsFor(ChannelType));
        }
        finally
        {
            // Released before any follow-up, so the retry loop queued below can take the flag.
            Interlocked.Exchange(ref _trustedReconnectRegistrationActive, 0);
        }

        if (!registered)
        {
            StatusDetail = "批准已保存，但 MCU 通道注册未完成："
                           + ProtocolManager.LastSyncError + "；连接保持后将自动重试";
            QueueTrustedReconnectRegistration(approved, expectedUid);
            throw new InvalidOperationException(StatusDetail);
        }

        if (!CompleteTrustedApproval(approved, expectedUid))
        {
            throw new InvalidOperationException("批准已保存，但连接在通道注册完成前已经断开；下次连接将自动恢复。");
        }

        _onlineReady?.Invoke(this);
        Log?.Invoke(this, "设备 " + DisplayName + " 已批准，开始串口协议通讯。");
    }

    /// <summary>
    /// Starts at most one background loop per connection, guarded by the same flag as Approve. Each
    /// pass stops when the state leaves PendingApproval, the machine ID changes or a different MCU
    /// is attached. With a lease callback, a lease for the machine ID is needed before refreshing
    /// the identity, retried every 500 ms; a failed refresh retries every 2 s. Lifetime
    /// cancellation ends the loop quietly, other exceptions go to StatusDetail, and the flag is
    /// cleared in finally.
    /// </summary>
    private void QueueTrustedReconnectRegistration(ApprovedMachineRecord approved, string expectedUid)
    {
        if (Interlocked.CompareExchange(ref _trustedReconnectRegistrationActive, 1, 0) != 0)
        {
            return;
        }

        _ = Task.Run(async () =>
        {
            try
            {
                while (!_lifetime.IsCancellationRequested)
                {
                    lock (_sync)
                    {
                        if (State != ManagedMachineState.PendingApproval
                            || MachineId != approved.MachineId
                            || !MachineIdentityComparer.SameMcu(McuUniqueId, expectedUid))
                        {
                            return;
                        }
                    }

                    IDisposable? registrationLease = null;
                    if (MachineId is { } approvedMachineId
                        && _tryAcquireReconnectRegistration is not null)
                    {
                        var acquisition = _tryAcquireReconnectRegistration(approvedMachineId);
                        if (!acquisition.Acquired)
                        {
                            var changed = false;
                            lock (_sync)
                            {
                                // The waiting message is set and logged only when it changes, so a
                                // long wait does not log every 500 ms.
                                if (State == ManagedMachineState.PendingApproval
                                    && !string.Equals(
                                        StatusDetail,
                                        "HOST 配置会话正在使用旧通道；新通道等待注册",
                                        StringComparison.Ordinal))
                                {
                                    StatusDetail = "HOST 配置会话正在使用旧通道；新通道等待注册";
                                    changed = true;
                                }
                            }

                            if (changed)
                            {
                                Log?.Invoke(this, StatusDetail + "。 ");
                            }
                            await Task.Delay(TimeSpan.FromMilliseconds(500), _lifetime.Token).ConfigureAwait(false);
                            continue;
                        }

                        // The using block below disposes the lease after one registration attempt,
                        // whether it succeeds or not.
                        registrationLease = acquisition.Lease!;
                    }

                    using (registrationLease)
                    {
                        // Short-circuit: completion is attempted only after the identity refresh
                        // succeeds.
                        if (ProtocolManager.TryRefreshMcuIdentity(
                                RegistrationCommandTimeoutMsFor(ChannelType))
                            && CompleteTrustedApproval(approved, expectedUid))
                        {
                            _onlineReady?.Invoke(this);
                            Log?.Invoke(this, "已批准设备 " + DisplayName + " 自动重连成功。 ");
                            return;
                        }

                        lock (_sync)
                        {
                            if (State == ManagedMachineState.PendingApproval)
                            {
                                StatusDetail = "已批准，等待自动重连："
                                               + ProtocolManager.LastSyncError;
                            }
                        }
                    }

                    Log?.Invoke(this, StatusDetail);
                    await Task.Delay(TimeSpan.FromSeconds(2), _lifetime.Token).ConfigureAwait(false);
                }
            }
            catch (OperationCanceledException) when (_lifetime.IsCancellationRequested)
            {
                // Connection lifetime ended; the persisted approval is retained for the next link.
            }
            catch (Exception error)
            {
                lock (_sync)
                {
                    if (State == ManagedMachineState.PendingApproval)
                    {
                        StatusDetail = "自动恢复通道注册失败：" + error.Message;
                    }
                }
                Log?.Invoke(this, StatusDetail);
            }
            finally
            {
                Interlocked.Exchange(ref _trustedReconnectRegistrationActive, 0);
            }
        });
    }

    /// <summary>
    /// The final step of both registration paths. Under _sync it rechecks PendingApproval, the
    /// lifetime and the MCU ID, then sets Online, replays bytes held while unapproved into the
    /// frame parser, and marks the manager connected. Returns false when any check fails, for
    /// example after a disconnect during registration.
    /// </summary>
    private bool CompleteTrustedApproval(ApprovedMachineRecord approved, string expectedUid)
    {
        lock (_sync)
        {
            if (State != ManagedMachineState.PendingApproval
                || _lifetime.IsCancellationRequested
                || !MachineIdentityComparer.SameMcu(McuUniqueId, expectedUid))
            {
                return false;
            }

            ApplyApproval(approved);
            DisplayName = approved.DisplayName;
            State = ManagedMachineState.Online;
            StatusDetail = "已批准";
            // Replayed while still holding _sync, so no newly read chunk can be parsed ahead of
            // the buffered bytes.
            var pending = _pendingBytes.ToArray();
            _pendingBytes.SetLength(0);
            ProcessProtocolBytes(pending);
            ProtocolManager.MarkExternalConnected(
                McuUniqueId,
                ProtocolManager.McuUartPortId,
                MCU_UART_ROLE.UNKNOWN,
                MCU_HARDWARE_VARIANT.UNKNOWN,
                0);
            return true;
        }
    }

    public void Reject()
    {
        Reject("explicit-reject");
    }

    internal void Reject(string reason)
    {
        BeginReject(reason, onlyIfIncomplete: false);
    }

    /// <summary>
    /// Retires the connection unless it is already Online; returns false only in that case.
    /// </summary>
    internal bool TryRetireIfIncomplete(string reason)
    {
        return BeginReject(reason, onlyIfIncomplete: true);
    }

    /// <summary>
    /// State changes happen under the lock, and a connection already Rejected or Offline is left
    /// untouched and reports true. Otherwise it becomes Rejected before the manager is marked
    /// disconnected, the lifetime is cancelled and the socket is closed, so the read loop's finally
    /// keeps Rejected instead of overwriting it with Offline.
    /// </summary>
    private bool BeginReject(string reason, bool onlyIfIncomplete)
    {
        var shouldClose = false;
        lock (_sync)
        {
            if (onlyIfIncomplete && State == ManagedMachineState.Online)
            {
                return false;
            }

            if (State == ManagedMachineState.Rejected || State == ManagedMachineState.Offline)
            {
                return true;
            }
            _localCloseReason = reason;
            State = ManagedMachineState.Rejected;
            StatusDetail = "连接已拒绝";
            shouldClose = true;
        }

        if (!shouldClose)
        {
            return true;
        }

        TraceTransport("local-close-request", _localCloseReason);
        ProtocolManager.MarkExternalDisconnected();
        _lifetime.Cancel();
        _client.Close();
        return true;
    }

    /// <summary>
    /// Strips the port from an endpoint string. A parseable IP endpoint yields its address, and
    /// anything else is cut at the last colon, so "host:port" gives "host". A string with no colon,
    /// or one starting with it, is returned whole.
    /// </summary>
    private static string RemoteAddress(string endpoint)
    {
        if (IPEndPoint.TryParse(endpoint, out var ipEndPoint))
        {
            return ipEndPoint.Address.ToString();
        }

        var separator = endpoint.LastIndexOf(':');
        return separator > 0 ? endpoint[..separator] : endpoint;
    }

    /// <summary>
    /// Turns keep-alive on unconditionally, then tightens it with .NET's second-based options. An
    /// idle link is probed after 10 s and then every 2 s, and the connection is given up after 3
    /// missed probes, so a silent peer is detected in roughly 16 s.
    /// </summary>
    private static void ConfigureTcpKeepAlive(Socket socket)
    {
        socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.KeepAlive, true);

        try
        {
            // Conservative platform-specific values. Unsupported options fall back
            // to the operating-system defaults rather than aborting the accepted channel.
            socket.SetSocketOption(SocketOptionLevel.Tcp, SocketOptionName.TcpKeepAliveTime, 10);
            socket.SetSocketOption(SocketOptionLevel.Tcp, SocketOptionName.TcpKeepAliveInterval, 2);
            socket.SetSocketOption(SocketOptionLevel.Tcp, SocketOptionName.TcpKeepAliveRetryCount, 3);
        }
        catch (SocketException)
        {
        }
        catch (PlatformNotSupportedException)
        {
        }
    }

    /// <summary>
    /// Returns false without sending unless IsApproved and the socket is connected; otherwise it
    /// behaves like SendRawAsync.
    /// </summary>
    public async Task<bool> SendApprovedAsync(ReadOnlyMemory<byte> data, CancellationToken cancellationToken = default)
    {
        if (!IsApproved || !_client.Connected)
        {
            return false;
        }

        return await SendRawAsync(data, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Bypasses the approval check and writes and flushes under _sendGate. Any failure, including
    /// cancellation, is traced, copied into StatusDetail and returned as false rather than thrown.
    /// </summary>
    internal async Task<bool> SendRawAsync(ReadOnlyMemory<byte> data,
        CancellationToken cancellationToken = default)
    {
        if (!_client.Connected || _lifetime.IsCancellationRequested)
        {
            return false;
        }

        var gateAcquired = false;
        try
        {
            await _sendGate.WaitAsync(cancellationToken).ConfigureAwait(false);
            // gateAcquired keeps the finally from releasing a gate this call never entered when
            // WaitAsync is cancelled.
            gateAcquired = true;
            await _stream.WriteAsync(data, cancellationToken).ConfigureAwait(false);
            await _stream.FlushAsync(cancellationToken).ConfigureAwait(false);
            BytesSent += data.Length;
            LastActivityAt = DateTime.Now;
            _lastSendAt = LastActivityAt;
            TraceTransport("write-ok", $"bytes={data.Length}");
            return true;
        }
        catch (Exception error)
        {
            TraceTransport("async-write-failed", DescribeTransportError(error));
            StatusDetail = error.Message;
            return false;
        }
        finally
        {
            if (gateAcquired)
            {
                _sendGate.Release();
            }
        }
    }

    /// <summary>
    /// Copies the machine and channel IDs from the record. The record's MCU ID is assigned to the
    /// manager only when the manager has none yet, so a reported ID is never overwritten.
    /// </summary>
    private void ApplyApproval(ApprovedMachineRecord approved)
    {
        MachineId = approved.MachineId;
        ChannelId = approved.ChannelId;
        if (ProtocolManager.McuUniqueId is null && approved.McuUniqueId is not null)
        {
            ProtocolManager.AssignExternalIdentity(
                approved.McuUniqueId,
                ProtocolManager.McuUartPortId,
                MCU_UART_ROLE.UNKNOWN,
                MCU_HARDWARE_VARIANT.UNKNOWN,
                0);
        }
    }

    /// <summary>
    /// Synchronous writer used by SerialPortManager. Unlike SendRawAsync it throws: an IOException
    /// when the lifetime is cancelled or the socket is closed, and any write error is rethrown
    /// after tracing so the manager sees the failure. The trace shows byte 4 as the command when
    /// the data is longer than four bytes.
    /// </summary>
    private void WriteProtocolBytes(byte[] data)
    {
        if (_lifetime.IsCancellationRequested || !_client.Connected)
        {
            TraceTransport("write-rejected", "transport-not-open");
            throw new IOException(_profile.ChannelLabel + "通道已断开。");
        }

        const string phase = "write-start";
        TraceTransport(phase, $"bytes={data.Length} cmd={(data.Length > 4 ? data[4].ToString("X2") : "none")}");
        // Waiting with the lifetime token means a close releases a blocked writer with
        // OperationCanceledException instead of leaving it stuck.
        _sendGate.Wait(_lifetime.Token);
        try
        {
            _stream.Write(data, 0, data.Length);
            _stream.Flush();
            BytesSent += data.Length;
            LastActivityAt = DateTime.Now;
            _lastSendAt = LastActivityAt;
            TraceTransport("write-ok", $"bytes={data.Length}");
        }
        catch (Exception error)
        {
            TraceTransport("write-failed", DescribeTransportError(error));
            throw;
        }
        finally
        {
            _sendGate.Release();
        }
    }

    /// <summary>
    /// Public entry point for control data; throws InvalidOperationException unless IsApproved.
    /// </summary>
    public void WriteApprovedProtocolBytes(byte[] data)
    {
        if (!IsApproved)
        {
            throw new InvalidOperationException("连接尚未批准，禁止发送控制数据。");
        }
        WriteProtocolBytes(data);
    }

    /// <summary>
    /// Reads 4096-byte chunks until EOF, cancellation or error. Every chunk goes to the manager
    /// first, so the unsolicited ID report is parsed even before approval. Approved chunks go to
    /// the local frame counter and RawDataReceived, and unapproved ones are buffered up to the
    /// limit. A raw bridge diagnostic connection forwards every chunk without parsing or buffering.
    /// phase records the step in progress for the final trace.
    /// </summary>
    private async Task ReadLoopAsync()
    {
        var buffer = new byte[4096];
        var disconnectReason = "ESP 已关闭 TCP 连接";
        var phase = "read";
        TraceTransport("read-loop-start");
        try
        {
            while (!_lifetime.IsCancellationRequested)
            {
                phase = "socket-read";
                var read = await _stream.ReadAsync(buffer, _lifetime.Token).ConfigureAwait(false);
                if (read == 0)
                {
                    TraceTransport("peer-eof", "ReadAsync=0; peer orderly close, not proof of MCU reset");
                    break;
                }

                BytesReceived += read;
                LastActivityAt = DateTime.Now;
                _lastReceiveAt = LastActivityAt;
                // Copied out because the buffer is reused by the next read while this data is kept
                // or passed to subscribers.
                var data = buffer.AsSpan(0, read).ToArray();
                phase = "protocol-feed";
                ProtocolManager.FeedExternalData(data);
                phase = "protocol-buffer";
                bool approved;
                lock (_sync)
                {
                    approved = IsApproved;
                    if (_rawBridgeDiagnostic)
                    {
                        // Keep the local TCP-to-ESP-RAW route usable while
                        // the server is independently offline.
                        approved = true;
                    }
                    else if (approved)
                    {
                        ProcessProtocolBytes(data);
                    }
                    else
                    {
                        BufferPending(data);
                    }
                }
                phase = "runtime-subscriber";
                // The subscriber is invoked outside _sync.
                if (approved)
                {
                    RawDataReceived?.Invoke(this, data);
                }
            }
        }
        catch (OperationCanceledException) when (_lifetime.IsCancellationRequested)
        {
            TraceTransport("local-cancel", "phase=" + phase + " reason=" + (_localCloseReason ?? "unspecified"));
            disconnectReason = "Host 服务或网络连接已关闭";
        }
        catch (Exception error)
        {
            TraceTransport("read-loop-failed", $"phase={phase} localClose={_localCloseReason ?? "none"} {DescribeTransportError(error)}");
            disconnectReason = error.Message;
            StatusDetail = error.Message;
            Log?.Invoke(this, "连接异常：" + error.Message);
        }
        finally
        {
            // Clears protocol readiness, closes the socket, sets Offline with the reason unless
            // the connection was Rejected, marks the manager disconnected and raises Disconnected
            // once per loop.
            TraceTransport("read-loop-end", $"phase={phase} localClose={_localCloseReason ?? "none"} reason={disconnectReason}");
            _protocolReady = false;
            _client.Close();
            if (State != ManagedMachineState.Rejected)
            {
                State = ManagedMachineState.Offline;
                StatusDetail = "连接已断开：" + disconnectReason;
            }
            ProtocolManager.MarkExternalDisconnected();
            Disconnected?.Invoke(this);
        }
    }

    /// <summary>
    /// Appends as much of the chunk as fits under PendingBufferLimit and drops the rest. For
    /// example, with 65,000 bytes already held and a 1,000-byte chunk, 536 bytes are kept. When the
    /// buffer is full, only StatusDetail is updated.
    /// </summary>
    private void BufferPending(ReadOnlySpan<byte> data)
    {
        var remaining = PendingBufferLimit - (int)_pendingBytes.Length;
        if (remaining <= 0)
        {
            StatusDetail = "待批准数据已达上限";
            return;
        }
        _pendingBytes.Write(data[..Math.Min(data.Length, remaining)]);
    }

    /// <summary>
    /// Counts valid frames and heartbeats, with callers holding _sync. A frame is 0x55 0xAA, a type
    /// byte, a payload length byte, the payload and a little-endian CRC-16 over type, length and
    /// payload. The scan slides one byte past bad headers and CRC mismatches, and it stops at an
    /// incomplete frame, keeping its bytes for the next call. Example: length 3 gives a 9-byte
    /// frame, with the CRC computed over bytes 2 to 6 and stored in bytes 7 and 8.
    /// </summary>
    private void ProcessProtocolBytes(ReadOnlySpan<byte> data)
    {
        if (data.Length == 0)
        {
            return;
        }

        _protocolBuffer.AddRange(data.ToArray());
        var offset = 0;
        // 6 bytes is the smallest frame, one with an empty payload.
        while (_protocolBuffer.Count - offset >= 6)
        {
            if (_protocolBuffer[offset] != 0x55 || _protocolBuffer[offset + 1] != 0xAA)
            {
                offset++;
                continue;
            }

            var payloadLength = _protocolBuffer[offset + 3];
            var frameLength = 6 + payloadLength;
            if (_protocolBuffer.Count - offset < frameLength)
            {
                break;
            }

            var frame = _protocolBuffer.Skip(offset).Take(frameLength).ToArray();
            var expectedChecksum = (ushort)(frame[^2] | (frame[^1] << 8));
            var actualChecksum = CalculateCrc16(frame, 2, 2 + payloadLength);
            if (expectedChecksum == actualChecksum)
            {
                ProtocolFrames++;
                // Type 4 is treated as a heartbeat and refreshes LastHeartbeatAt.
                if (frame[2] == 4)
                {
                    LastHeartbeatAt = DateTime.Now;
                    if ((LastHeartbeatAt.Value - _lastDiagnosticHeartbeatAt).TotalSeconds >= 5)
                    {
                        _lastDiagnosticHeartbeatAt = LastHeartbeatAt.Value;
                        TraceTransport("heartbeat", $"payloadBytes={payloadLength}");
                    }
                }
                offset += frameLength;
            }
            else
            {
                offset++;
            }
        }

        // Consumed and skipped bytes are removed in one call rather than per frame.
        if (offset > 0)
        {
            _protocolBuffer.RemoveRange(0, offset);
        }

        // Anything above 8192 bytes left after trimming is discarded entirely.
        if (_protocolBuffer.Count > 8192)
        {
            _protocolBuffer.Clear();
        }
    }

    /// <summary>
    /// Bitwise CRC-16, least significant bit first. It starts at 0xFFFF, XORs each byte into the
    /// low bits, then shifts right eight times, XOR-ing 0xA001 whenever the shifted-out bit was 1,
    /// with no final XOR; these are the CRC-16/MODBUS parameters.
    /// </summary>
    private static ushort CalculateCrc16(byte[] data, int offset, int length)
    {
        var crc = (ushort)0xFFFF;
        for (var index = offset; index < offset + length; index++)
        {
            crc ^= data[index];
            for (var bit = 0; bit < 8; bit++)
            {
                crc = (ushort)((crc & 1) != 0 ? (crc >> 1) ^ 0xA001 : crc >> 1);
            }
        }
        return crc;
    }

    /// <summary>
    /// Records "dispose" as the close reason unless one was set, then cancels and closes. It waits
    /// for the read loop, ignoring its exceptions, so that loop's finally block, including
    /// Disconnected, finishes before the stream, token source, pending buffer and send gate are
    /// disposed.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        _localCloseReason ??= "dispose";
        TraceTransport("local-close-request", _localCloseReason);
        _lifetime.Cancel();
        _client.Close();
        if (_readTask is not null)
        {
            try { await _readTask.ConfigureAwait(false); } catch { }
        }

        _stream.Dispose();
        _lifetime.Dispose();
        _pendingBytes.Dispose();
        _sendGate.Dispose();
    }
}
