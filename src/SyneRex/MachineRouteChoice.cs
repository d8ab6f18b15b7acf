namespace SyneRex;

/// <summary>
/// One route offered in MachineRouteSelectionDialog: its title, a line describing it, the route
/// kind, the live link behind it (none for a bare COM port) and whether that link still needs
/// approval.
/// </summary>
internal sealed record MachineRouteChoice(
    string Title,
    string Description,
    MachineAccessRoute Route,
    IMachineChannelConnection? Connection,
    bool RequiresApproval);
