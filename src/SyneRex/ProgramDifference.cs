namespace SyneRex;

/// <summary>
/// One field-level disagreement between the authoritative database program
/// and the MCU's currently executing copy.
/// </summary>
internal sealed record ProgramDifference(
    string Component,
    string Field,
    string DatabaseValue,
    string McuValue);
