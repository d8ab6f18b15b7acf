using System.Text.Json;

namespace SyneRex;

/// <summary>
/// An editor draft of one component ("Slot:3", "Points" …) of a machine. Data is null for a
/// cleared draft; Version goes up with every write.
/// </summary>
internal sealed record HostEditorDraft(
    Guid MachineId,
    string Component,
    int Version,
    JsonElement? Data,
    DateTimeOffset UpdatedAtUtc,
    string UpdatedBy);
