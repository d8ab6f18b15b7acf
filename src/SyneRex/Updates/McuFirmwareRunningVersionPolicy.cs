/*
 * How a running MCU firmware version mismatch is handled: require a match, or only report it.
 */
namespace SyneRex.Updates;

internal enum McuFirmwareRunningVersionPolicy
{
    RequireMatch = 0,
    ReportMismatch = 1,
}
