namespace SyneRex;

/// <summary>
/// What a machine is doing, from its heartbeat or the last accepted control command. Automation
/// programs store these names as text. Paused is the short pause the heartbeat reports; Suspended
/// is a fault that needs a reset.
/// </summary>
internal enum MachineOperatingState
{
    Unknown,
    Offline,
    Idle,
    Running,
    ShortPaused,
    Paused = ShortPaused,
    Stopped,
    ActionOutput,
    EmergencyStopped,
    Fault,
    Suspended = Fault,
}
