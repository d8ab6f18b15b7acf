using System.Net;

namespace SyneRex;

/// <summary>
/// MachineSimulator HOST PORT COUNT: connects COUNT simulated machines to the host's Wi-Fi
/// listener at HOST:PORT; they run until the program is stopped (Ctrl+C).
/// </summary>
internal static class MachineSimulatorProgram
{
    private static async Task<int> Main(string[] args)
    {
        if (args.Length != 3 || !IPAddress.TryParse(args[0], out var address)
            || !int.TryParse(args[1], out var port) || !int.TryParse(args[2], out var count) || count < 1)
        {
            Console.Error.WriteLine("usage: MachineSimulator HOST PORT COUNT");
            return 2;
        }

        try
        {
            for (int sequence = 1; sequence <= count; sequence++)
            {
                var simulator = await MachineClientSimulator.ConnectAsync(address, port, sequence);
                Console.WriteLine($"{simulator.DeviceId} connected to {address}:{port}, MCU ID {simulator.McuUniqueIdHex}");
            }
        }
        catch (Exception error)
        {
            Console.Error.WriteLine("MachineSimulator: " + error.Message);
            return 1;
        }
        Console.WriteLine("Running; Ctrl+C stops.");
        await Task.Delay(Timeout.Infinite);
        return 0;
    }
}
