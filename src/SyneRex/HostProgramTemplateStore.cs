using System.Text.Json;

namespace SyneRex;

/// <summary>The controller window's access to the program templates of the central database.</summary>
internal sealed class HostProgramTemplateStore : IDisposable
{
    private readonly HostCentralDatabase _database = HostCentralDatabase.Shared;

    internal HostProgramTemplate SaveTemplate(string name, string description, string scope, int? slotIndex, bool includesSystemSettings,
        Guid? sourceMachineId, string sourceMachineName, string sourceMcuUid, JsonElement data) =>
        _database.SaveTemplate(name, description, scope, slotIndex, includesSystemSettings, sourceMachineId, sourceMachineName, sourceMcuUid, data);

    internal HostProgramTemplate OverwriteWholeMachineTemplate(HostProgramTemplate existing, string description, bool includesSystemSettings,
        Guid? sourceMachineId, string sourceMachineName, string sourceMcuUid, JsonElement data) =>
        _database.OverwriteWholeMachineTemplate(existing, description, includesSystemSettings, sourceMachineId, sourceMachineName, sourceMcuUid, data);

    internal IReadOnlyList<HostProgramTemplate> LoadTemplates(string scope) => _database.LoadTemplates(scope);

    /// <summary>Every call opens and closes its own connection, so there is nothing to release.</summary>
    public void Dispose()
    {
    }
}
