/*
 * Immutable records that pair a JSON payload with a checksum string, a version or creation time,
 * and an author, for one machine slot, a whole machine project, or a reusable template.
 */
using System.Text.Json;

namespace SyneRex;

internal sealed record HostMachineUserDataSlot(
    Guid MachineId,
    int SlotIndex,
    int Version,
    string Crc32,
    string Source,
    JsonElement Data,
    DateTimeOffset UpdatedAtUtc,
    string UpdatedBy);

internal sealed record HostMachineUserDataProject(
    Guid MachineId,
    int Version,
    string Crc32,
    string Source,
    JsonElement Data,
    DateTimeOffset UpdatedAtUtc,
    string UpdatedBy);

internal sealed record HostProgramTemplate(
    Guid TemplateId,
    string Name,
    string Description,
    string Scope,
    int? SlotIndex,
    bool IncludesSystemSettings,
    Guid? SourceMachineId,
    string SourceMachineName,
    string SourceMcuUid,
    string Crc32,
    JsonElement Data,
    DateTimeOffset CreatedAtUtc,
    string CreatedBy)
{
    /// <summary>
    /// Not a constructor parameter, so it stays empty unless set in an object initializer or a with
    /// expression.
    /// </summary>
    public string PublicId { get; init; } = "";
}
