namespace SyneRex;

/// <summary>
/// Status byte of an MCU RESULT frame (type 0x03). RES_OK and RES_FAIL match the simulator's
/// bytes (success 0x00, unknown command 0x02); RES_FAIL, RES_BUSY and RES_DENY keep one name
/// each, because "RESULT={status}" texts are compared.
/// </summary>
public enum RESULT_STATUS : byte
{
    RES_OK = 0,
    RS_SUCCESS = RES_OK,
    RESULT_OK = RES_OK,
    OK = RES_OK,
    ERROR = 1,
    RES_FAIL = 2,
    RES_BUSY = 3,
    RES_DENY = 4,
    FLASH_ERROR = 5,
    RESULT_STATUS_NAK = 6,
}
