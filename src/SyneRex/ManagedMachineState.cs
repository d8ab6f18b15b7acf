namespace SyneRex;

/// <summary>
/// State of one machine link and of a farm row. Names that callers use for the same state share
/// its value: a link that has not reported its MCU ID (AwaitingIdentity), one whose MCU ID is known
/// but not yet approved or registered (PendingApproval), an approved registered link (Online) and a
/// closed one (Offline).
/// </summary>
internal enum ManagedMachineState
{
    AwaitingIdentity,
    UnknownMachine = AwaitingIdentity,
    PendingApproval,
    IdentifyingIdentity = PendingApproval,
    Loading = PendingApproval,
    Online,
    Approved = Online,
    Connected = Online,
    OnlineReady = Online,
    Offline,
    Disconnected = Offline,
    Rejected,
    UnassociatedMachine,
    FirmwareUpdateRequired,
    FirmwareUpdating,
    AwaitingReset,
    AwaitingConfirmation,
}
