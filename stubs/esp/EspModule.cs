// Stand-in: an ESP Wi-Fi bridge module (the bridge firmware on an ESP32-C3) in place of the real
// device. It speaks the TLV provisioning protocol on its UART (A5 5A | ver 1 | type | len u16 LE |
// value | CRC-16/MODBUS over ver..value), keeps the profile it is given, scans a fixed list of
// networks it holds and joins one when the SSID (and channel/BSSID if given) and password match.
// On a network it is a TCP client of its server (the staged one after a backend test, else the
// saved one, retried every second) and relays bytes both ways: UART bytes outside frames go to TCP,
// TCP bytes go to the UART unchanged. Its "Wi-Fi" is this machine's loopback, so its station
// address is 127.0.0.1 and the backend search asks 127.0.0.1:3334 only.
// It has no transport of its own: FromUart feeds it, the writer given to it is its UART output.
// Program.cs puts it on stdin/stdout (socat links those to a pty); an MCU stand-in can put it
// behind its tunnel commands the same way.
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace EspStandIn;

internal sealed class EspModule : IDisposable
{
    private sealed class Network(string ssid, short rssi, byte security, byte channel, byte[] bssid, string password)
    {
        public readonly string Ssid = ssid, Password = password;
        public readonly short Rssi = rssi;
        public readonly byte Security = security, Channel = channel;
        public readonly byte[] Bssid = bssid;
    }

    /// <summary>The networks this module "sees"; a test joins only with the password listed here.</summary>
    private static readonly Network[] Networks =
    [
        new("Workshop-2G", -41, 3, 6, [0x24, 0x6F, 0x28, 0x10, 0x20, 0x06], "workshop2024"),
        new("Workshop-2G", -73, 3, 1, [0x24, 0x6F, 0x28, 0x10, 0x20, 0x01], "workshop2024"),
        new("Line3-AP", -58, 3, 11, [0x3C, 0x71, 0xBF, 0x33, 0x00, 0x0B], "line3-pass"),
        new("Office-Guest", -66, 0, 1, [0x3C, 0x71, 0xBF, 0x44, 0x00, 0x01], ""),
    ];

    // Arduino-style Wi-Fi status codes, as the firmware reports them.
    private const byte WifiIdle = 0, WifiNoSsid = 1, WifiConnected = 3, WifiConnectFailed = 4, WifiDisconnected = 6;
    private static readonly byte[] StationAddress = [127, 0, 0, 1];
    private static readonly (bool Enabled, ushort Port, string Host) NoServer = (false, 3333, "");

    private readonly object _sync = new();
    private readonly Action<byte[]> _toUart;
    private readonly List<byte> _input = new();
    private readonly System.Threading.Timer _maintain;
    private byte _state, _wifiStatus = WifiIdle, _lastTestWifiStatus, _failureReason;
    private Network? _joined;
    private int _testRun;
    // The saved profile ("flash"), the Wi-Fi last tested and the servers staged but not saved.
    private bool _configured, _channelLocked;
    private string _ssid = "", _password = "";
    private byte _channel;
    private byte[] _bssid = new byte[6];
    private (Network Network, string Password, bool Locked)? _tested;
    private (bool Enabled, ushort Port, string Host)[] _saved = [NoServer, NoServer];
    private (bool Enabled, ushort Port, string Host)[]? _staged;
    private TcpClient? _tcp;
    private int _serverConnections;

    public EspModule(Action<byte[]> toUart)
    {
        _toUart = toUart;
        _maintain = new System.Threading.Timer(_ => KeepServerConnection(), null, 1000, 1000);
    }

    public event Action<string>? Log;

    /// <summary>Request types answered with error 6 (unsupported), as older firmware does.</summary>
    public HashSet<byte> Unsupported { get; } = new();

    /// <summary>A faulty bridge: the first byte of every chunk from TCP never reaches the UART.</summary>
    public bool DropRelayByte { get; set; }

    /// <summary>Server connections made so far: the MCU's side of the UART sees a new one come up.</summary>
    public int ServerConnections => Volatile.Read(ref _serverConnections);

    public void FromUart(byte[] data)
    {
        lock (_sync)
        {
            _input.AddRange(data);
            var raw = new List<byte>();
            while (_input.Count > 0)
            {
                if (_input[0] != 0xA5 || (_input.Count >= 2 && _input[1] != 0x5A))
                {
                    raw.Add(_input[0]);
                    _input.RemoveAt(0);
                    continue;
                }
                if (_input.Count < 6)
                    break;
                int length = _input[4] | _input[5] << 8;
                if (_input[2] != 1 || length > 240)
                {
                    _input.RemoveRange(0, 6);
                    continue;
                }
                if (_input.Count < length + 8)
                    break;
                byte[] body = _input.GetRange(2, length + 4).ToArray();
                int crc = _input[length + 6] | _input[length + 7] << 8;
                _input.RemoveRange(0, length + 8);
                if (crc == Crc16(body))
                    Handle(body[1], body.Skip(4).ToArray());
            }
            if (raw.Count > 0 && _tcp is { } tcp)
            {
                Log?.Invoke($"UART -> TCP {raw.Count} bytes");
                try { tcp.GetStream().Write(raw.ToArray(), 0, raw.Count); }
                catch (Exception exception) when (exception is IOException or ObjectDisposedException or InvalidOperationException) { }
            }
        }
    }

    /// <summary>A hardware reset (the MCU's reset line): what is in RAM goes, the saved profile stays;
    /// about a second later the firmware has booted and rejoins its saved network.</summary>
    public void Restart()
    {
        int run;
        lock (_sync)
        {
            LeaveNetwork();
            _staged = null;
            _input.Clear();
            _wifiStatus = WifiIdle;
            _lastTestWifiStatus = _failureReason = 0;
            run = _testRun;
        }
        Log?.Invoke("restarting");
        Task.Delay(1000).ContinueWith(_ =>
        {
            lock (_sync)
                if (run == _testRun)
                    RejoinSavedNetwork();
        });
    }

    public void Dispose()
    {
        _maintain.Dispose();
        lock (_sync)
            CloseServerConnection();
    }

    private void Handle(byte type, byte[] value)
    {
        Log?.Invoke($"TLV 0x{type:X2} ({value.Length} bytes)");
        if (Unsupported.Contains(type))
        {
            Reply(0xFF, 6);
            return;
        }
        switch (type)
        {
            case 0x0D: Reply(0x8F); break;
            case 0x0E: RejoinSavedNetwork(); break;
            case 0x01:
            case 0x11: Reply(0x81, [8, .. Encoding.ASCII.GetBytes("ESP32-C3"), 15, .. Encoding.ASCII.GetBytes("esp-bridge-2a3b"), 0x24, 0x6F, 0x28, 0x5A, 0x2A, 0x3B]); break;
            case 0x04: Reply(0x86, [_state, _wifiStatus, _lastTestWifiStatus, _failureReason, (byte)(_joined?.Channel ?? 0), (byte)(_configured ? 1 : 0), .. JoinedAddress()]); break;
            case 0x02: Scan(); break;
            case 0x03 when value.Length >= 1 && value[0] is >= 1 and <= 32 && value.Length >= 1 + value[0]:
                StartWifiTest(Encoding.UTF8.GetString(value, 1, value[0]), Encoding.UTF8.GetString(value, 1 + value[0], value.Length - 1 - value[0]), 0, null);
                break;
            case 0x08 when value.Length >= 8 && value[0] is >= 1 and <= 14 && value[7] is >= 1 and <= 32 && value.Length >= 8 + value[7]:
                StartWifiTest(Encoding.UTF8.GetString(value, 8, value[7]), Encoding.UTF8.GetString(value, 8 + value[7], value.Length - 8 - value[7]), value[0], value.Skip(1).Take(6).ToArray());
                break;
            case 0x05: Commit(); break;
            case 0x06:
                _configured = _channelLocked = false;
                _ssid = _password = "";
                _saved = [NoServer, NoServer];
                LeaveNetwork();
                Reply(0x88);
                break;
            case 0x07: LeaveNetwork(); Reply(0x89); break;
            case 0x09:
                _staged = DecodeServers(value);
                if (_staged is null) Reply(0xFF, 2);
                else Reply(0x8B);
                break;
            case 0x0A: Reply(0x8C, EncodeServers(_saved)); break;
            case 0x0F: DiscoverBackends(); break;
            case 0x10: Reply(0x92, (byte)(TestBackend() ? 1 : 0)); break;
            case 0x12: Reply(0x93, Profile()); break;
            case 0x03 or 0x08: Reply(0xFF, 2); break;
            default: Reply(0xFF, 6); break;
        }
    }

    private void Scan()
    {
        Reply(0x82);
        foreach (var network in Networks)
        {
            byte[] ssid = Encoding.UTF8.GetBytes(network.Ssid);
            Reply(0x83, [(byte)network.Rssi, (byte)(network.Rssi >> 8), network.Security, .. ssid]);
            Reply(0x8A, [network.Channel, .. network.Bssid, .. ssid]);
        }
        Reply(0x84);
    }

    /// <summary>Answers at once; the join is decided about a second later (state 3, then 4 or 5).</summary>
    private void StartWifiTest(string ssid, string password, byte channel, byte[]? bssid)
    {
        LeaveNetwork();
        _state = 3;
        int run = _testRun;
        Reply(0x85);
        Task.Delay(1200).ContinueWith(_ =>
        {
            lock (_sync)
            {
                if (run != _testRun)
                    return;
                bool anyBssid = bssid is null || bssid.All(item => item == 0);
                var network = Networks.Where(item => item.Ssid == ssid && (channel == 0 || item.Channel == channel) && (anyBssid || item.Bssid.SequenceEqual(bssid!)))
                    .OrderByDescending(item => item.Rssi).FirstOrDefault();
                if (network is null || (network.Security != 0 && network.Password != password))
                {
                    _state = 5;
                    _wifiStatus = _lastTestWifiStatus = network is null ? WifiNoSsid : WifiConnectFailed;
                    _failureReason = (byte)(network is null ? 1 : 2);
                    Log?.Invoke($"Wi-Fi test of {ssid} failed ({_failureReason})");
                    return;
                }
                _joined = network;
                _tested = (network, password, channel != 0);
                _state = 4;
                _wifiStatus = _lastTestWifiStatus = WifiConnected;
                _failureReason = 0;
                Log?.Invoke($"joined {ssid} on channel {network.Channel}");
            }
        });
    }

    /// <summary>Saves the tested Wi-Fi and the staged servers, then "restarts": the server connection comes back by itself.</summary>
    private void Commit()
    {
        if (_joined is null)
        {
            Reply(0xFF, 4);
            return;
        }
        if (_tested is { } tested)
        {
            (_ssid, _password, _channel, _bssid, _channelLocked) = (tested.Network.Ssid, tested.Password, tested.Network.Channel, tested.Network.Bssid, tested.Locked);
            _tested = null;
        }
        if (_staged is not null)
            _saved = _staged;
        _staged = null;
        _configured = true;
        _state = 2;
        Reply(0x87, JoinedAddress());
        CloseServerConnection();
        Log?.Invoke($"saved {_ssid}, server {(_saved[0].Enabled ? _saved[0].Host + ":" + _saved[0].Port : "none")}");
    }

    private void LeaveNetwork()
    {
        _testRun++;
        _joined = null;
        _tested = null;
        _state = 0;
        _wifiStatus = WifiDisconnected;
        CloseServerConnection();
    }

    /// <summary>Closing the control session lets the firmware rejoin its saved network.</summary>
    private void RejoinSavedNetwork()
    {
        if (!_configured || _joined is not null || _state != 0)
            return;
        _joined = Networks.Where(item => item.Ssid == _ssid && (item.Security == 0 || item.Password == _password) && (!_channelLocked || item.Channel == _channel))
            .OrderByDescending(item => item.Rssi).FirstOrDefault();
        if (_joined is null)
            return;
        _state = 2;
        _wifiStatus = WifiConnected;
    }

    private byte[] Profile()
    {
        byte[] ssid = Encoding.UTF8.GetBytes(_ssid), password = Encoding.UTF8.GetBytes(_password);
        byte flags = (byte)((_configured ? 0x01 : 0) | (password.Length > 0 ? 0x02 : 0) | (_channelLocked ? 0x04 : 0) |
                            (_joined is not null ? 0x08 : 0) | (_tcp?.Connected == true ? 0x10 : 0));
        return [2, flags, _channel, .. _bssid, (byte)ssid.Length, (byte)password.Length, .. ssid, .. password, .. EncodeServers(_saved)];
    }

    private byte[] JoinedAddress() => _joined is null ? new byte[4] : StationAddress;

    /// <summary>Backend test: connects to the staged (else saved) server and keeps that connection.</summary>
    private bool TestBackend()
    {
        var servers = _staged ?? _saved;
        var server = servers[0].Enabled ? servers[0] : servers[1];
        if (_joined is null || !server.Enabled)
            return false;
        CloseServerConnection();
        return ConnectToServer(server.Host, server.Port);
    }

    private void KeepServerConnection()
    {
        lock (_sync)
        {
            var server = _saved[0].Enabled ? _saved[0] : _saved[1];
            if (_joined is not null && _tcp is null && server.Enabled)
                ConnectToServer(server.Host, server.Port);
        }
    }

    private bool ConnectToServer(string host, ushort port)
    {
        var tcp = new TcpClient { NoDelay = true };
        try
        {
            if (!tcp.ConnectAsync(host, port).Wait(3000))
                throw new SocketException((int)SocketError.TimedOut);
        }
        catch (Exception exception) when (exception is SocketException or AggregateException)
        {
            tcp.Close();
            return false;
        }
        _tcp = tcp;
        Interlocked.Increment(ref _serverConnections);
        Log?.Invoke($"TCP connected to {host}:{port}");
        new Thread(() => RelayToUart(tcp)) { IsBackground = true }.Start();
        return true;
    }

    private void RelayToUart(TcpClient tcp)
    {
        var buffer = new byte[1024];
        try
        {
            var stream = tcp.GetStream();
            int count;
            while ((count = stream.Read(buffer, 0, buffer.Length)) > 0)
            {
                int skip = DropRelayByte ? 1 : 0;
                Log?.Invoke($"TCP -> UART {count - skip} of {count} bytes");
                if (count > skip)
                    _toUart(buffer.Skip(skip).Take(count - skip).ToArray());
            }
        }
        catch (Exception exception) when (exception is IOException or ObjectDisposedException or InvalidOperationException) { }
        lock (_sync)
        {
            if (_tcp == tcp)
                CloseServerConnection();
        }
    }

    private void CloseServerConnection()
    {
        if (_tcp is null)
            return;
        _tcp.Close();
        _tcp = null;
        Log?.Invoke("TCP connection closed");
    }

    /// <summary>The backend search of the firmware (JUNO-FIND1 / JUNO-HERE1 on UDP 3334), on loopback only.</summary>
    private void DiscoverBackends()
    {
        using var udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        byte[] request = [.. Encoding.ASCII.GetBytes("JUNO-FIND1"), .. Guid.NewGuid().ToByteArray().Take(4)];
        udp.Send(request, request.Length, new IPEndPoint(IPAddress.Loopback, 3334));
        var found = new HashSet<string>();
        var until = DateTime.UtcNow.AddMilliseconds(1500);
        while (DateTime.UtcNow < until)
        {
            udp.Client.ReceiveTimeout = Math.Max(1, (int)(until - DateTime.UtcNow).TotalMilliseconds);
            IPEndPoint? from = null;
            byte[] reply;
            try { reply = udp.Receive(ref from); }
            catch (SocketException) { break; }
            if (reply.Length == 16 && reply.Take(10).SequenceEqual(Encoding.ASCII.GetBytes("JUNO-HERE1")) && reply.Skip(10).Take(4).SequenceEqual(request.Skip(10)) &&
                found.Add(from + "/" + reply[14] + reply[15]))
                Reply(0x90, [.. from!.Address.GetAddressBytes(), reply[14], reply[15]]);
        }
        Reply(0x91);
    }

    internal static (bool Enabled, ushort Port, string Host)[]? DecodeServers(byte[] value)
    {
        var servers = new (bool, ushort, string)[2];
        int offset = 0;
        for (int index = 0; index < 2; index++)
        {
            if (offset + 4 > value.Length || value[offset + 3] > 63 || offset + 4 + value[offset + 3] > value.Length)
                return null;
            servers[index] = (value[offset] != 0, (ushort)(value[offset + 1] | value[offset + 2] << 8), Encoding.UTF8.GetString(value, offset + 4, value[offset + 3]));
            offset += 4 + value[offset + 3];
        }
        return offset == value.Length ? servers : null;
    }

    internal static byte[] EncodeServers((bool Enabled, ushort Port, string Host)[] servers) =>
        servers.SelectMany(server =>
        {
            byte[] host = Encoding.UTF8.GetBytes(server.Host);
            return new byte[] { (byte)(server.Enabled ? 1 : 0), (byte)server.Port, (byte)(server.Port >> 8), (byte)host.Length }.Concat(host);
        }).ToArray();

    private void Reply(byte type, params byte[] value) => _toUart(Frame(type, value));

    /// <summary>One TLV frame (a request or a reply: the layout is the same both ways).</summary>
    internal static byte[] Frame(byte type, params byte[] value)
    {
        byte[] body = [1, type, (byte)value.Length, (byte)(value.Length >> 8), .. value];
        ushort crc = Crc16(body);
        return [0xA5, 0x5A, .. body, (byte)crc, (byte)(crc >> 8)];
    }

    internal static ushort Crc16(byte[] data)
    {
        ushort crc = 0xFFFF;
        foreach (byte value in data)
        {
            crc ^= value;
            for (int bit = 0; bit < 8; bit++)
                crc = (crc & 1) != 0 ? (ushort)((crc >> 1) ^ 0xA001) : (ushort)(crc >> 1);
        }
        return crc;
    }
}
