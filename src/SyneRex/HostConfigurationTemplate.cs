using System.Text.Json;

namespace SyneRex;

/// <summary>A stored configuration template of one section (e.g. "Program.Points").</summary>
internal sealed record HostConfigurationTemplate(
    Guid TemplateId,
    string Section,
    string Name,
    string Description,
    JsonElement Data,
    DateTimeOffset CreatedAtUtc);
