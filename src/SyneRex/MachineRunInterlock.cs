/*
 * Finds which X inputs a system button configuration payload assigns to its emergency slots and
 * tests them against an X input bitmap. PressedInputs takes the numbers from
 * TryReadEmergencyInputs together with an X snapshot.
 */
namespace SyneRex;

internal static class MachineRunInterlock
{
    private const byte SystemButtonConfiguration = 12;
    private const int XInputCount = 40;
    private const int EmergencyResetSlot = 9;
    private const int EmergencyInitializeSlot = 15;

    /// <summary>
    /// True only for the listed command codes; every other byte gives false.
    /// </summary>
    internal static bool IsRunStartCommand(byte command) => command switch
    {
        9 or 10 or 11 or 12 or 13 or 15 or 18 or 19 or
        23 or 25 or 26 or 32 or 37 => true,
        _ => false,
    };

    internal static bool TryReadEmergencyInputs(byte[] payload, out int[] inputs)
    {
        inputs = Array.Empty<int>();
        if (payload is null || payload.Length == 0 ||
            payload[0] != SystemButtonConfiguration)
            return false;

        var values = new List<int>(2);
        // Three layouts are accepted: 99 bytes with bytes 1 and 2 equal to 1 and 2, 33 bytes, or a
        // table of equal slots after the first byte.
        if (payload.Length == 99)
        {
            if (payload[1] != 1 || payload[2] != 2 ||
                !ReadInput(payload, 15, values) ||
                !ReadInput(payload, 87, values))
                return false;
        }
        else if (payload.Length == 33)
        {
            if (!ReadInput(payload, 25, values))
                return false;
        }
        else
        {
            int slotBytes;
            int slots;
            int payloadBytes = payload.Length - 1;
            // Twelve-byte slots are tried first: 121 bytes leave 10 slots, so slot 9 starts at 1 +
            // 9 × 12 = 109; 97 bytes fail that count and take 12 eight-byte slots.
            if (payloadBytes % 12 == 0 && payloadBytes / 12 is >= 10 and <= 16)
            {
                slotBytes = 12;
                slots = payloadBytes / 12;
            }
            else if (payloadBytes % 8 == 0 && payloadBytes / 8 is >= 10 and <= 16)
            {
                slotBytes = 8;
                slots = payloadBytes / 8;
            }
            else
            {
                return false;
            }

            if (!ReadInput(payload, 1 + (EmergencyResetSlot * slotBytes), values) ||
                (slots > EmergencyInitializeSlot &&
                    !ReadInput(payload, 1 + (EmergencyInitializeSlot * slotBytes), values)))
                return false;
        }

        // Duplicates are dropped, so two slots wired to one input give one entry.
        inputs = values.Distinct().ToArray();
        return true;
    }

    internal static int[] PressedInputs(int[] inputs, byte[] xBytes)
    {
        ArgumentNullException.ThrowIfNull(inputs);
        ArgumentNullException.ThrowIfNull(xBytes);
        foreach (int input in inputs)
        {
            if (input < 0 || input >= XInputCount || input / 8 >= xBytes.Length)
                throw new ArgumentException(
                    "The X input snapshot does not cover every emergency input.");
        }
        // Inputs are active low: input 13 is byte 1, bit 5, and counts as pressed when that bit is
        // clear.
        return inputs
            .Where(input => (xBytes[input / 8] & (1 << (input % 8))) == 0)
            .Distinct()
            .ToArray();
    }

    private static bool ReadInput(
        byte[] payload, int offset, List<int> inputs)
    {
        uint kind = ReadUInt32BigEndian(payload, offset);
        uint channel = ReadUInt32BigEndian(payload, offset + 4);
        // A zero kind adds nothing but still succeeds; a channel of 40 or more rejects the whole
        // payload.
        if (kind == 0)
            return true;
        if (channel >= XInputCount)
            return false;
        inputs.Add((int)channel);
        return true;
    }

    private static uint ReadUInt32BigEndian(byte[] payload, int offset)
        => ((uint)payload[offset] << 24) |
           ((uint)payload[offset + 1] << 16) |
           ((uint)payload[offset + 2] << 8) |
           payload[offset + 3];
}
