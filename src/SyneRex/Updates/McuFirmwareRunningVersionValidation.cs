/*
 * Outcomes of checking the running MCU firmware version: unconfirmed, matched, mismatch allowed,
 * or mismatch rejected.
 */
namespace SyneRex.Updates;

internal enum McuFirmwareRunningVersionValidation
{
    Unconfirmed = 0,
    Matched = 1,
    MismatchAllowed = 2,
    MismatchRejected = 3,
}
