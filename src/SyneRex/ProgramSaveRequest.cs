namespace SyneRex;

/// <summary>
/// Intent to persist program data, optionally downloading it as well.
/// </summary>
internal sealed record ProgramSaveRequest(
    ProgramDataScope Scope,
    bool Download);
