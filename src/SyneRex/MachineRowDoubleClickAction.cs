/*
 * What double-clicking a machine row does: nothing, open the host, or show pending details.
 */
namespace SyneRex;

internal enum MachineRowDoubleClickAction
{
    None = 0,
    OpenHost = 1,
    ShowPendingDetails = 2,
}
