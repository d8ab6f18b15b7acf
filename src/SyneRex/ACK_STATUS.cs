namespace SyneRex;

/// <summary>
/// Status byte of an MCU ACK frame (type 0x02). ACK_INVALID is also the value before any ACK
/// arrives.
/// </summary>
public enum ACK_STATUS : byte
{
    ACK_OK = 0,
    ACK_INVALID = 1,
}
