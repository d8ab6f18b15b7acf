using System;

namespace SyneRex;

/// <summary>
/// Intent to reload program data from a chosen source.
/// </summary>
internal sealed record ProgramLoadRequest(
    ProgramDataScope Scope,
    ProgramLoadSource Source,
    Guid? TemplateId = null,
    string? TemplateSection = null);
