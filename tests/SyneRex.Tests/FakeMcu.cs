using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using SyneRex.McuStand;

namespace SyneRex.Tests;

/// <summary>
/// Test MCU: collects the host's 55 AA frames, hands each command (type 0x01) to Handler and
/// sends back the frames it returns. By default every command gets ACK_OK and an empty RES_OK.
/// </summary>
internal sealed class FakeMcu
{
    private readonly object _sync = new();
    private readonly List<byte> _pending = new();
    private readonly List<(byte Command, byte[] Parameters)> _commands = new();
    private readonly Action<byte[]> _send;

    internal FakeMcu(Action<byte[]> send) => _send = send;

    internal Func<byte, byte[], byte[][]> Handler { get; set; } = (command, _) => Reply(command, 0, []);

    internal List<(byte Command, byte[] Parameters)> Commands
    {
        get { lock (_sync) return _commands.ToList(); }
    }

    /// <summary>A manager on an external transport whose writes reach this MCU; replies are fed
    /// back on a thread of their own (the pool may be starved by other tests).</summary>
    internal static (SerialPortManager Manager, FakeMcu Mcu) Attach(MCU_UART_ROLE requestedRole = MCU_UART_ROLE.UNKNOWN)
    {
        SerialPortManager? manager = null;
        FakeMcu? mcu = null;
        mcu = new FakeMcu(reply => new Thread(() => manager!.FeedExternalData(reply)).Start());
        manager = new SerialPortManager(0, "fake", "TCP fake", () => true, mcu.Accept, requestedRole);
        return (manager, mcu);
    }

    internal static byte[] Frame(byte type, params byte[] data)
    {
        byte[] frame = [0x55, 0xAA, type, (byte)data.Length, .. data, 0, 0];
        ushort crc = 0xFFFF;
        for (int index = 2; index < frame.Length - 2; index++)
        {
            crc ^= frame[index];
            for (int bit = 0; bit < 8; bit++)
                crc = (crc & 1) != 0 ? (ushort)((crc >> 1) ^ 0xA001) : (ushort)(crc >> 1);
        }
        frame[^2] = (byte)crc;
        frame[^1] = (byte)(crc >> 8);
        return frame;
    }

    /// <summary>ACK [command, ackStatus], then RESULT [command, resultStatus, payload…] when
    /// <paramref name="resultStatus"/> is given.</summary>
    internal static byte[][] Reply(byte command, byte? resultStatus, byte[] payload, byte ackStatus = 0)
        => resultStatus is byte status
            ? [Frame(0x02, command, ackStatus), Frame(0x03, [command, status, .. payload])]
            : [Frame(0x02, command, ackStatus)];

    /// <summary>The run interlock reads the e-stop button configuration: this answers none assigned
    /// (33-byte layout) and hands every other command to <paramref name="otherwise"/> (else ACK_OK and an empty RES_OK).</summary>
    internal static Func<byte, byte[], byte[][]> NoEStopButtons(Func<byte, byte[], byte[][]>? otherwise = null) =>
        (command, parameters) => command == 0x04 && parameters is [0x0C, ..]
            ? Reply(command, 0, [0x0C, .. new byte[32]])
            : otherwise?.Invoke(command, parameters) ?? Reply(command, 0, []);

    internal void Accept(byte[] bytes)
    {
        var replies = new List<byte[]>();
        lock (_sync)
        {
            _pending.AddRange(bytes);
            while (_pending.Count >= 6)
            {
                if (_pending[0] != 0x55 || _pending[1] != 0xAA)
                {
                    _pending.RemoveAt(0);
                    continue;
                }
                int total = _pending[3] + 6;
                if (_pending.Count < total)
                    break;
                byte[] frame = _pending.GetRange(0, total).ToArray();
                _pending.RemoveRange(0, total);
                if (frame[2] != 0x01 || frame[3] == 0 || !frame.SequenceEqual(Frame(0x01, frame.Skip(4).Take(frame[3]).ToArray())))
                    continue;
                byte[] parameters = frame.Skip(5).Take(frame[3] - 1).ToArray();
                _commands.Add((frame[4], parameters));
                replies.AddRange(Handler(frame[4], parameters));
            }
        }
        if (replies.Count > 0)
            _send(replies.SelectMany(reply => reply).ToArray());
    }
}

/// <summary>The MCU stand-in behind a host transport, on the host's USB-serial UART; its log lines
/// are kept. <paramref name="beforeLinkUp"/> wires what else the board needs before it links up.</summary>
internal sealed class McuStandIn : IDisposable
{
    private readonly BlockingCollection<byte[]> _toHost = new();
    internal readonly McuDevice Mcu;
    internal readonly SerialPortManager Host;
    internal readonly ConcurrentQueue<string> Log = new();

    internal McuStandIn(McuDevice.Options? options = null, Action<McuStandIn>? beforeLinkUp = null)
    {
        Mcu = new McuDevice(options ?? new McuDevice.Options(), _toHost.Add);
        Host = new SerialPortManager(0, "stand-in", "TCP stand-in", () => true, Mcu.Receive);
        Mcu.Log += Log.Enqueue;
        new Thread(() =>
        {
            foreach (byte[] bytes in _toHost.GetConsumingEnumerable())
                Host.FeedExternalData(bytes);
        }) { IsBackground = true }.Start();
        beforeLinkUp?.Invoke(this);
        Mcu.LinkUp(McuWireLayout.HostSerialUartPort, announceIdentity: false);
    }

    public void Dispose()
    {
        _toHost.CompleteAdding();
        Mcu.Dispose();
    }
}

/// <summary>The MCU stand-in on the Wi-Fi route, as <c>McuStandIn.exe HOST PORT</c> runs it: a TCP
/// client of the host's machine listener on 127.0.0.1:<paramref name="port"/>, on the ESP's UART,
/// announcing its MCU ID. <paramref name="slotImage"/> is kept in program slot 0 before it connects.</summary>
internal sealed class McuOnWifi : IDisposable
{
    private readonly TcpClient _client;
    internal readonly McuDevice Mcu;

    internal McuOnWifi(int port, byte[]? slotImage = null)
    {
        NetworkStream? stream = null;
        Mcu = new McuDevice(new McuDevice.Options { Name = "wifi-" + port, HeartbeatMs = 200 }, bytes =>
        {
            try { stream?.Write(bytes, 0, bytes.Length); }
            catch (Exception error) when (error is IOException or ObjectDisposedException) { }
        });
        if (slotImage is not null)
            Mcu.Receive(FakeMcu.Frame(0x01, [(byte)MotionCommandId.LOAD_PROGRAM, 0, 1, 0, 0, (byte)slotImage.Length, 0, 0,
                (byte)slotImage.Length, .. slotImage]));
        // The host's window starts its listener once shown.
        for (var until = DateTime.UtcNow.AddSeconds(10); ; Thread.Sleep(100))
        {
            try
            {
                _client = new TcpClient();
                _client.Connect(IPAddress.Loopback, port);
                break;
            }
            catch (SocketException) when (DateTime.UtcNow < until)
            {
                _client.Close();
            }
        }
        stream = _client.GetStream();
        Mcu.LinkUp(McuWireLayout.BackendUartPort, announceIdentity: true);
        new Thread(() =>
        {
            var buffer = new byte[512];
            try
            {
                for (int count; (count = stream.Read(buffer, 0, buffer.Length)) > 0;)
                    Mcu.Receive(buffer.Take(count).ToArray());
            }
            catch (Exception error) when (error is IOException or ObjectDisposedException) { }
            Mcu.LinkDown();
        }) { IsBackground = true }.Start();
    }

    public void Dispose()
    {
        _client.Close();
        Mcu.Dispose();
    }
}
