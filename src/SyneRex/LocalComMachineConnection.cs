namespace SyneRex;

/// <summary>
/// A machine wired to one of this computer's serial ports (the MCU's HOST direct UART). The
/// channel's own protocol manager owns the port and finds the MCU by port discovery; once approved,
/// its raw bytes pass through to the machine's session and the session writes through it.
/// </summary>
internal sealed class LocalComMachineConnection : IMachineChannelConnection, IAsyncDisposable
{
    /// <summary>A board may reset when the port opens; nothing is sent before this has passed.</summary>
    private const int PortSettleMilliseconds = 1200;
    private readonly object _sync = new();
    private int _closed;

    private LocalComMachineConnection(string portName, SerialPortManager protocolManager)
    {
        DeviceId = portName;
        ProtocolManager = protocolManager;
        DisplayName = "HOST 直连 " + portName;
        protocolManager.OnRawBytesReceived += OnRawBytesReceived;
        protocolManager.OnHeartbeat += _ => LastHeartbeatAt = DateTime.Now;
        protocolManager.OnFrameReceived += _ => ProtocolFrames++;
    }

    public event Action<IMachineChannelConnection, string>? Log;
    public event Action<IMachineChannelConnection>? Disconnected;
    public event Action<IMachineChannelConnection, byte[]>? RawDataReceived;

    public string ChannelType => MachineFarmRepository.LocalComChannelType;
    public string ChannelLabel => "HOST 直连串口（" + DeviceId + "）";
    public int ChannelPriority => 200;
    public string DeviceId { get; }
    public Guid? MachineId { get; private set; }
    public Guid? ChannelId { get; private set; }
    public string? McuUniqueId => ProtocolManager.McuUniqueId;
    public string MachineIdentity => McuUniqueId ?? ChannelType + ":" + DeviceId;
    public string DisplayName { get; private set; }
    public string Hostname => string.Empty;
    public string Chip => string.Empty;
    public string FirmwareVersion => string.Empty;
    public string WifiAddress => string.Empty;
    public int? WifiRssi => null;
    public string PeerAddress => DeviceId;
    public string PeerMacAddress => string.Empty;
    public string RemoteEndpoint => DeviceId;
    public DateTime? LastHeartbeatAt { get; private set; }
    public DateTime LastActivityAt { get; private set; } = DateTime.Now;
    public long BytesReceived { get; private set; }
    public long BytesSent { get; private set; }
    public long ProtocolFrames { get; private set; }
    public ManagedMachineState State { get; private set; } = ManagedMachineState.UnknownMachine;
    public string StatusDetail { get; private set; } = "等待 MCU ID";
    public bool IsApproved => State == ManagedMachineState.Online;
    public SerialPortManager ProtocolManager { get; }

    /// <summary>
    /// Opens the port and looks for an MCU: a bootloader leaves the link without identity, but on a
    /// port approved for a machine the link belongs to that machine (its firmware recovery route);
    /// an application MCU is discovered and claimed for the HOST direct role, and goes Online at
    /// once when its UID belongs to an approved machine. Null when the port can't be opened or
    /// nothing answers.
    /// </summary>
    internal static LocalComMachineConnection? TryOpen(string portName, MachineApprovalStore approvals)
    {
        var manager = new SerialPortManager(0, "LocalCom-" + portName) { AutoReconnectEnabled = false };
        if (!manager.OpenPort(portName, promptOnFailure: false))
            return null;
        var connection = new LocalComMachineConnection(portName, manager);
        Thread.Sleep(PortSettleMilliseconds);
        if (manager.TryDetectUnidentifiedBootloader())
        {
            connection.StatusDetail = "等待固件写入";
            if (TryGetPortApproval(approvals, portName) is { } owner)
            {
                connection.MachineId = owner.MachineId;
                connection.ChannelId = owner.ChannelId;
                connection.DisplayName = owner.DisplayName;
            }
            return connection;
        }
        if (!manager.TryRefreshMcuIdentity(ManagedMachineConnection.RegistrationCommandTimeoutMsFor(connection.ChannelType)))
        {
            manager.ClosePort();
            return null;
        }
        connection.Identify(approvals);
        return connection;
    }

    /// <summary>
    /// A link opened on a board in its bootloader, once the board runs an application again (the
    /// firmware written through it and the upgrader's handshake done, so its UID is known), takes
    /// that identity as a link opened on an application would: Online under the approved machine
    /// its UID belongs to, else pending approval. False while the board is still in its
    /// bootloader, a firmware update runs, or the link has an identity already.
    /// </summary>
    internal bool TryIdentifyAfterBootloader(MachineApprovalStore approvals)
    {
        lock (_sync)
        {
            if (_closed != 0 || State != ManagedMachineState.AwaitingIdentity
                || ProtocolManager is not { IsPortOpen: true, IsBootloaderMode: false, IsFirmwareUpdateInProgress: false }
                || string.IsNullOrWhiteSpace(ProtocolManager.McuUniqueId))
                return false;
            Identify(approvals);
        }
        Log?.Invoke(this, "MCU 已运行用户程序：" + StatusDetail);
        return true;
    }

    /// <summary>The approved machine whose HOST direct channel is this port; null when none is, or the store can't be read.</summary>
    private static ApprovedMachineRecord? TryGetPortApproval(MachineApprovalStore approvals, string portName)
    {
        try
        {
            return approvals.TryGet(MachineFarmRepository.LocalComChannelType, portName, out var approved) ? approved : null;
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>The MCU answered with its UID: Online when it belongs to an approved machine, else pending approval.</summary>
    private void Identify(MachineApprovalStore approvals)
    {
        ProtocolManager.MarkConnectedAfterDiscovery();
        string uid = McuUniqueId!;
        if (approvals.TryRestoreApprovedLocalCom(DeviceId, uid, out var approved, out _) && approved is not null)
        {
            ApplyApproval(approved);
        }
        else
        {
            // A board that was not the port's machine: the link no longer belongs to it.
            MachineId = null;
            ChannelId = null;
            DisplayName = $"{uid} / HOST 直连 {DeviceId}";
            State = ManagedMachineState.PendingApproval;
            StatusDetail = "待批准";
        }
    }

    public void Approve(MachineApprovalStore approvals, string displayName)
    {
        lock (_sync)
        {
            if (State != ManagedMachineState.PendingApproval || string.IsNullOrWhiteSpace(McuUniqueId))
                throw new InvalidOperationException("MCU 尚未报告有效 ID，不能批准为在线连接。");
            ApplyApproval(approvals.Approve(ChannelType, DeviceId,
                string.IsNullOrWhiteSpace(displayName) ? DeviceId : displayName.Trim(), McuUniqueId!));
        }
        Log?.Invoke(this, "设备 " + DisplayName + " 已批准，开始串口协议通讯。");
    }

    private void ApplyApproval(ApprovedMachineRecord approved)
    {
        MachineId = approved.MachineId;
        ChannelId = approved.ChannelId;
        DisplayName = approved.DisplayName;
        State = ManagedMachineState.Online;
        StatusDetail = "已批准";
    }

    public void Reject()
    {
        lock (_sync)
        {
            State = ManagedMachineState.Rejected;
            StatusDetail = "连接已拒绝";
        }
        Close();
    }

    public Task<bool> SendApprovedAsync(ReadOnlyMemory<byte> data, CancellationToken cancellationToken = default)
    {
        if (!IsApproved)
            return Task.FromResult(false);
        try
        {
            WriteApprovedProtocolBytes(data.ToArray());
            return Task.FromResult(true);
        }
        catch (Exception error)
        {
            StatusDetail = error.Message;
            return Task.FromResult(false);
        }
    }

    public void WriteApprovedProtocolBytes(byte[] data)
    {
        if (!IsApproved)
            throw new InvalidOperationException("连接尚未批准，禁止发送控制数据。");
        ProtocolManager.WriteRawTransportBytes(data);
        BytesSent += data.Length;
        LastActivityAt = DateTime.Now;
    }

    private void OnRawBytesReceived(byte[] data)
    {
        BytesReceived += data.Length;
        LastActivityAt = DateTime.Now;
        if (IsApproved)
            RawDataReceived?.Invoke(this, data);
    }

    /// <summary>Closes the port once; the link is then Offline (or stays Rejected).</summary>
    internal void Close()
    {
        if (Interlocked.Exchange(ref _closed, 1) != 0)
            return;
        lock (_sync)
        {
            if (State != ManagedMachineState.Rejected)
            {
                State = ManagedMachineState.Offline;
                StatusDetail = "串口已关闭";
            }
        }
        ProtocolManager.ClosePort();
        Disconnected?.Invoke(this);
    }

    public ValueTask DisposeAsync()
    {
        Close();
        return default;
    }
}
