/*
 * Machine list filters: all machines, approved only, or only those with an MCU id.
 */
namespace SyneRex;

internal enum MachineListFilter
{
    All = 0,
    ApprovedOnly = 1,
    WithMcuIdOnly = 2,
}
