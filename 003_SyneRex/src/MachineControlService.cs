namespace SyneRex;

internal enum MachineControlAction
{
    Pause,
    Continue,
    Stop,
    Reboot,
    EmergencyStop,
}

/// <summary>
/// Succeeded and Confirmed are separate flags, so a command can be sent successfully without the
/// machine confirming it.
/// </summary>
internal sealed record MachineControlResult(
    Guid RequestId,
    MachineControlAction Action,
    bool Succeeded,
    bool Confirmed,
    string Message,
    DateTime SentAt,
    DateTime CompletedAt);

internal sealed record ApprovedMachineRecord(
    Guid MachineId,
    Guid? ChannelId,
    string DeviceId,
    string McuUniqueId,
    string DisplayName);
