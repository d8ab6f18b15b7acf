namespace SyneRex;

/// <summary>
/// Modbus RTU addressing of the remote "input suggestion" area that ModbusRtuClient polls:
/// function codes 02 (discrete inputs) and 03 (holding registers), unit 1 from address 0, sized to
/// the client's caches (64 inputs, 16 registers).
/// </summary>
internal static class HardwareSerialProtocol
{
    internal const byte RemoteSuggestionUnit = 1;
    internal const byte FcReadDiscrete = 0x02;
    internal const byte FcReadRegisters = 0x03;
    internal const ushort RemoteSuggestionStartAddress = 0;
    internal const ushort RemoteSuggestionDiscreteCount = 64;
    internal const ushort RemoteSuggestionRegisterCount = 16;
}
