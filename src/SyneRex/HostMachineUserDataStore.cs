using System.Text.Json;

namespace SyneRex;

/// <summary>
/// The controller window's access to a machine's stored components, MCU images and editor drafts:
/// the program and draft half of the central database.
/// </summary>
internal sealed class HostMachineUserDataStore : IDisposable
{
    private readonly HostCentralDatabase _database = HostCentralDatabase.Shared;

    internal IReadOnlyDictionary<string, string> LoadComponents(Guid machineId, IEnumerable<string> components) =>
        _database.LoadComponents(machineId, components);

    internal void SaveComponents(Guid machineId, Dictionary<string, string> components, string source) =>
        _database.SaveComponents(machineId, components, source);

    internal HostMachineUserDataSlot? LoadSlot(Guid machineId, int slotIndex) => _database.LoadSlot(machineId, slotIndex);

    internal IReadOnlyList<HostEditorDraft> LoadDrafts(Guid machineId) => _database.LoadDrafts(machineId);

    internal HostEditorDraft SaveDraft(Guid machineId, string component, int expectedVersion, JsonElement? data) =>
        _database.SaveDraft(machineId, component, expectedVersion, data);

    internal void DeleteDraft(Guid machineId, string component) => _database.DeleteDraft(machineId, component);

    /// <summary>Every call opens and closes its own connection, so there is nothing to release.</summary>
    public void Dispose()
    {
    }
}
