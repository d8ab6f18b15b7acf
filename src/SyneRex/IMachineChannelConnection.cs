namespace SyneRex;

/// <summary>
/// One link to a machine's MCU (Wi-Fi TCP through an ESP, BLE, or a host serial port), with its
/// own protocol manager. A link carries control traffic only once approved.
/// </summary>
internal interface IMachineChannelConnection
{
    string ChannelType { get; }

    string ChannelLabel { get; }

    int ChannelPriority { get; }

    string DeviceId { get; }

    Guid? MachineId { get; }

    Guid? ChannelId { get; }

    string? McuUniqueId { get; }

    string MachineIdentity { get; }

    string DisplayName { get; }

    string Hostname { get; }

    string Chip { get; }

    string FirmwareVersion { get; }

    string WifiAddress { get; }

    int? WifiRssi { get; }

    string PeerAddress { get; }

    string PeerMacAddress { get; }

    string RemoteEndpoint { get; }

    DateTime? LastHeartbeatAt { get; }

    DateTime LastActivityAt { get; }

    long BytesReceived { get; }

    long BytesSent { get; }

    long ProtocolFrames { get; }

    ManagedMachineState State { get; }

    string StatusDetail { get; }

    bool IsApproved { get; }

    SerialPortManager ProtocolManager { get; }

    event Action<IMachineChannelConnection, string>? Log;

    event Action<IMachineChannelConnection>? Disconnected;

    event Action<IMachineChannelConnection, byte[]>? RawDataReceived;

    void Approve(MachineApprovalStore approvals, string displayName);

    void Reject();

    Task<bool> SendApprovedAsync(ReadOnlyMemory<byte> data, CancellationToken cancellationToken = default);

    void WriteApprovedProtocolBytes(byte[] data);
}
