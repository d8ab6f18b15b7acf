namespace SyneRex;

/// <summary>
/// A control command from the machine list or an automation program. The list's names stand for
/// the session's: Run and Continue for RunOrResume, Pause for ShortPause, Stop for ControlledStop,
/// Reboot for Reset.
/// </summary>
internal enum MachineControlAction
{
    RunOrResume,
    ShortPause,
    ControlledStop,
    Reset,
    Pause = ShortPause,
    Continue = RunOrResume,
    Stop = ControlledStop,
    Reboot = Reset,
    EmergencyStop,
    Run = RunOrResume,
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
