/*
 * Immutable snapshot of a database's path, byte size, three row counts and integrity text.
 */
namespace SyneRex;

internal sealed record HostDatabaseStatus(string DatabasePath, long DatabaseBytes, int MachineCount,
    int AutomationCount, int TemplateCount, string Integrity);
