/*
 * Builds the farm and automation stores, each repository given a null argument.
 */
namespace SyneRex;

internal static class MachineDataStoreFactory
{
    internal static IMachineFarmStore CreateMachineFarmStore() =>
        new MachineFarmRepository(null);

    internal static IAutomationStore CreateAutomationStore() =>
        new MachineAutomationRepository(null);
}
