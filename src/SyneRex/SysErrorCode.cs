/*
 * Byte-sized system error codes: zero is no error, 1 to 11 are reserved, 12 is a program error,
 * and 13 is CounterFlash.
 */
namespace SyneRex;

public enum SysErrorCode : byte
{
    NoError = 0,
    Reserved1 = 1,
    Reserved2 = 2,
    Reserved3 = 3,
    Reserved4 = 4,
    Reserved5 = 5,
    Reserved6 = 6,
    Reserved7 = 7,
    Reserved8 = 8,
    Reserved9 = 9,
    Reserved10 = 10,
    Reserved11 = 11,
    ProgramError = 12,
    CounterFlash = 13,
}
