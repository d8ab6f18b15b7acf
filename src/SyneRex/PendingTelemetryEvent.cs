/*
 * Pairs an event identifier with its payload kept as a JSON string.
 */
namespace SyneRex;

internal sealed record PendingTelemetryEvent(string EventId, string DataJson);
