// Stand-in entry: the ESP module (EspModule.cs) with this process's stdin/stdout as its UART. socat
// links them to a pty at a serial-port name Mono lists, e.g.
//   socat pty,rawer,link=/dev/ttyACM20 EXEC:"mono stubs/esp/bin/Debug/net48/EspStandIn.exe"
// --drop-relay-byte makes it a faulty bridge (the first byte of every chunk from TCP is lost);
// --unsupported 12,0A answers those request types with error 6, as older firmware does.
// Its log goes to stderr.
namespace EspStandIn;

internal static class Program
{
    private static void Main(string[] args)
    {
        var output = Console.OpenStandardOutput();
        using var esp = new EspModule(data =>
        {
            lock (output)
            {
                output.Write(data, 0, data.Length);
                output.Flush();
            }
        }) { DropRelayByte = args.Contains("--drop-relay-byte") };
        int unsupported = Array.IndexOf(args, "--unsupported");
        if (unsupported >= 0 && unsupported + 1 < args.Length)
            esp.Unsupported.UnionWith(args[unsupported + 1].Split(',').Select(type => Convert.ToByte(type, 16)));
        esp.Log += line => Console.Error.WriteLine($"[esp {DateTime.Now:HH:mm:ss.fff}] {line}");
        var input = Console.OpenStandardInput();
        var buffer = new byte[512];
        int count;
        while ((count = input.Read(buffer, 0, buffer.Length)) > 0)
            esp.FromUart(buffer.Take(count).ToArray());
    }
}
