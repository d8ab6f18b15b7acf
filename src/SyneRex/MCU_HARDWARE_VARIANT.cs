namespace SyneRex;

/// <summary>
/// Board model byte from discovery V3 and the handshake capability: 1 has 24 Y outputs, 2 has 32.
/// </summary>
public enum MCU_HARDWARE_VARIANT : byte
{
    UNKNOWN = 0,
    Unknown = UNKNOWN,
    MODEL_24Y = 1,
    Legacy24Y = MODEL_24Y,
    Axis24 = MODEL_24Y,
    MODEL_32Y = 2,
    Dalbezo32Y = MODEL_32Y,
    Axis32 = MODEL_32Y,
}
