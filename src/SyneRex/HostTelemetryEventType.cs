/*
 * Snake_case string names for telemetry events: host opened or closed, MCU connection succeeded,
 * failed or dropped, and faults.
 */
namespace SyneRex;

internal static class HostTelemetryEventType
{
    internal const string HostOpened = "host_opened";
    internal const string HostClosed = "host_closed";
    internal const string McuConnectionSucceeded = "mcu_connection_succeeded";
    internal const string McuConnectionFailed = "mcu_connection_failed";
    internal const string McuDisconnected = "mcu_disconnected";
    internal const string Fault = "fault";
}
