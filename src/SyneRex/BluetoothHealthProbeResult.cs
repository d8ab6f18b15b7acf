namespace SyneRex;

internal enum BluetoothHealthProbeStatus
{
    SkippedBusy,
    SkippedIneligible,
    Succeeded,
    Failed,
}

/// <summary>Outcome of one BLE link health probe, with the link's last heartbeat.</summary>
internal sealed record BluetoothHealthProbeResult(
    BluetoothHealthProbeStatus Status,
    SyncCommandFailureKind FailureKind,
    DateTime? LastHeartbeatAt,
    TimeSpan HeartbeatTimeout);
