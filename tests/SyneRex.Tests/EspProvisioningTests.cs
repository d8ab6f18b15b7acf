/*
 * Drives EspSerialProvisioningClient through an exchange delegate whose first byte picks the
 * operation. EspTunnel passes writes (0x01) into an EspModule's UART and returns the module's
 * collected output on polls (0x02); in the codec test, a scripted delegate answers by frame type
 * instead. The full test runs discovery, scan, Wi-Fi refusals, staged settings, backend test,
 * commit, profile read, disconnect and clear in that order, with TcpBridgeTestServer receiving the
 * backend connection. Other tests cover the fallback when the module refuses request types, the
 * frame format and resync past bad frames, and the test server's per-client counters, sends and
 * stop.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using EspStandIn;
using Velnetra.EspProvisioning;
using Velnetra.EspProvisioningTool;

namespace SyneRex.Tests;

/// <summary>
/// The ESP provisioning client through its MCU-tunnel exchange delegate (ops 00 select, 01 write,
/// 02 poll, 03 release), against the ESP stand-in's module or a scripted reply stream, and the
/// tool's local TCP test server.
/// </summary>
public sealed class EspProvisioningTests
{
    /// <summary>
    /// The field is static, so one source is created when the type initializes, and the 30 seconds
    /// run for all tests in the class together, not for each test separately.
    /// </summary>
    private static readonly CancellationToken Timeout = new CancellationTokenSource(TimeSpan.FromSeconds(30)).Token;

    [Fact]
    public async Task Client_runs_every_request_pair_against_the_esp()
    {
        // Every operation except polls is recorded in tunnel.Operations for the checks at the end.
        var tunnel = new EspTunnel();
        await using var server = new TcpBridgeTestServer();
        // A free loopback port for the test server, which the device settings below point the
        // module at.
        int port = PostgresCluster.FreePort();
        server.Start(IPAddress.Loopback, port);
        var client = new EspSerialProvisioningClient();

        // The delegate is passed as a method group, so every operation the client sends goes
        // through EspTunnel.Exchange.
        var identity = await client.ConnectViaMcuAsync(tunnel.Exchange, 3, Timeout);
        Assert.Equal(("ESP32-C3", "esp-bridge-2a3b", "24:6F:28:5A:2A:3B"), (identity.Chip, identity.Hostname, identity.MacAddress));
        Assert.True(client.SupportsEspBackendDiscovery);
        // The module starts with its local server disabled.
        Assert.False((await client.GetDeviceSettingsAsync(Timeout)).LocalServer.Enabled);

        var networks = await client.ScanWifiAsync(Timeout);
        // The module's scan lists four networks: the first is on channel 6, the second on channel
        // 1.
        Assert.Equal(4, networks.Count);
        Assert.Equal(("Workshop-2G", (byte)6, "24:6F:28:10:20:06"), (networks[0].Ssid, networks[0].Channel, networks[0].Bssid));
        Assert.Equal((byte)1, networks[1].Channel);

        // With commit: false, a wrong password is refused with InvalidOperationException whose
        // message carries the reason.
        var wrongPassword = await Assert.ThrowsAsync<InvalidOperationException>(() =>
            client.ConfigureWifiAsync("Line3-AP", "not-the-password", TimeSpan.FromSeconds(10), Timeout, commit: false));
        Assert.Contains("密码错误", wrongPassword.Message);
        // The target's channel is changed from 6 to 11, so no scanned network matches it and the
        // client reports it cannot be found.
        var missing = await Assert.ThrowsAsync<InvalidOperationException>(() =>
            client.ConfigureWifiAsync("Workshop-2G", "workshop2024", TimeSpan.FromSeconds(10), Timeout, target: networks[0] with { Channel = 11 }, commit: false));
        Assert.Contains("找不到", missing.Message);

        // Enables the local server at the test server's loopback address and port, and leaves the
        // second server entry disabled.
        var settings = new DeviceNetworkSettings(new ServerEndpointSettings(true, "127.0.0.1", (ushort)port), new ServerEndpointSettings(false, "", 3333));
        await client.StageDeviceSettingsAsync(settings, Timeout);
        // When the connection succeeds, the configure call returns the module's IP address, here
        // loopback.
        Assert.Equal(IPAddress.Loopback, await client.ConfigureWifiAsync("Workshop-2G", "workshop2024", TimeSpan.FromSeconds(10), Timeout, target: networks[0], commit: false));
        // The backend test makes the module connect to the test server, which should then list
        // exactly one client.
        Assert.True(await client.TestBackendAsync(Timeout));
        await Until(() => server.GetClients().Count() == 1);
        // The network is committed only after the settings are staged and the connection is
        // tested.
        await client.CommitNetworkAsync(Timeout);

        var profile = await client.GetProvisioningProfileAsync(Timeout);
        // The profile keeps the SSID, the password, and the channel and BSSID of the scanned
        // target.
        Assert.Equal((true, "Workshop-2G", "workshop2024", (byte)6, "24:6F:28:10:20:06", true), (profile.Configured, profile.Ssid, profile.Password, profile.PreferredChannel, profile.PreferredBssid, profile.AccessPointConnected));
        Assert.Equal(settings.LocalServer, profile.Servers.LocalServer);
        Assert.Equal(EspNetworkState.StationConnected, (await client.GetStatusAsync(Timeout)).State);

        // Disconnecting drops the module back to its provisioning access point.
        await client.DisconnectWifiAsync(Timeout);
        Assert.Equal(EspNetworkState.ProvisioningAccessPoint, (await client.GetStatusAsync(Timeout)).State);
        // Clearing and restarting leaves the profile unconfigured.
        await client.ClearConfigurationAndRestartAsync(Timeout);
        Assert.False((await client.GetProvisioningProfileAsync(Timeout)).Configured);
        await client.DisposeAsync();
        // Polls aren't recorded, so the first entry is the select carrying the 3 given to
        // ConnectViaMcuAsync, and the last is the release sent by DisposeAsync.
        Assert.Equal([0x00, 0x03], tunnel.Operations.First());
        Assert.Equal([0x03], tunnel.Operations.Last());
    }

    [Fact]
    public async Task Older_firmware_answering_error_6_makes_the_client_fall_back()
    {
        // The module answers the three listed request types as unsupported.
        var tunnel = new EspTunnel(0x0D, 0x0A, 0x12);
        var client = new EspSerialProvisioningClient();

        Assert.Equal("ESP32-C3", (await client.ConnectViaMcuAsync(tunnel.Exchange, 3, Timeout)).Chip);
        // With one of those types refused, the client reports no backend discovery.
        Assert.False(client.SupportsEspBackendDiscovery);
        // The Try methods turn the refusal into null instead of throwing.
        Assert.Null(await client.TryGetProvisioningProfileAsync(Timeout));
        Assert.Null(await client.TryGetDeviceSettingsAsync(Timeout));
        // After the refused settings read, the client reports no device-settings support.
        Assert.False(client.SupportsDeviceSettings);
        var unsupported = await Assert.ThrowsAsync<InvalidOperationException>(() => client.ScanWifiAsync(Timeout));
        Assert.Contains("不支持此 TLV", unsupported.Message);
    }

    [Fact]
    public async Task Codec_writes_modbus_crc_frames_and_skips_bad_frames_in_replies()
    {
        // Builds a frame: A5 5A, then version, type, a little-endian 16-bit length and the value,
        // then CRC-16/MODBUS over that body (start 0xFFFF, polynomial 0xA001), low byte first.
        static byte[] Frame(byte version, byte type, byte[] value, int crcFix = 0)
        {
            // For example, a 300-byte value gives the length bytes 0x2C, 0x01.
            byte[] body = [version, type, (byte)value.Length, (byte)(value.Length >> 8), .. value];
            ushort crc = 0xFFFF;
            foreach (byte item in body)
            {
                crc ^= item;
                for (int bit = 0; bit < 8; bit++)
                    crc = (crc & 1) != 0 ? (ushort)((crc >> 1) ^ 0xA001) : (ushort)(crc >> 1);
            }
            // A non-zero crcFix flips CRC bits, so the frame fails its check.
            crc ^= (ushort)crcFix;
            return [0xA5, 0x5A, .. body, (byte)crc, (byte)(crc >> 8)];
        }
        // Payload: a length-prefixed chip name, then a one-byte hostname with its length, then six
        // bytes.
        static byte[] Identity(string chip) => [(byte)chip.Length, .. Encoding.ASCII.GetBytes(chip), 1, (byte)'h', 1, 2, 3, 4, 5, 6];

        var written = new List<byte>();
        var pending = new List<byte>();
        // Replies are keyed by the type of the host's frame. Type 0x0D gets text lines, a stray A5
        // byte and a valid frame. Type 0x01 gets four candidate frames ahead of "GOOD": one with a
        // bad CRC, one with version 2, and one header claiming 0x00F1 bytes when far fewer follow.
        var replies = new Dictionary<byte, byte[]>
        {
            [0x0D] = [.. Encoding.ASCII.GetBytes("boot\r\n[bridge] uart ready\r\n"), 0xA5, 0x41, .. Frame(1, 0x8F, [])],
            [0x01] = [.. Frame(1, 0x81, Identity("BADCRC"), crcFix: 1), .. Frame(2, 0x81, Identity("VERSION2")),
                      0xA5, 0x5A, 0x01, 0x81, 0xF1, 0x00, .. Frame(1, 0x81, Identity("GOOD"))],
        };
        // Writes queue the scripted reply and are recorded, and polls drain the queue; any other
        // operation returns nothing.
        byte[] Exchange(byte[] operation)
        {
            if (operation[0] == 0x01)
            {
                // The length check keeps index 4 in range, and only a write that starts with a
                // frame header is matched to a reply.
                if (operation.Length > 5 && operation[1] == 0xA5 && replies.TryGetValue(operation[4], out var reply))
                    pending.AddRange(reply);
                // The operation byte is dropped, so written holds only the bytes sent on the wire.
                written.AddRange(operation.Skip(1));
            }
            // Replies reach the client only through polls, never as the answer to a write.
            if (operation[0] != 0x02)
                return [];
            byte[] polled = pending.ToArray();
            pending.Clear();
            return polled;
        }
        var client = new EspSerialProvisioningClient();
        var lines = new List<string>();
        client.DiagnosticLineReceived += lines.Add;

        // The client must skip the three bad candidates and accept only the final version-1 frame
        // with a correct CRC.
        Assert.Equal("GOOD", (await client.ConnectViaMcuAsync(Exchange, 3, Timeout)).Chip);
        // Of the text before the first frame, only the bracketed line comes out as a diagnostic
        // line.
        Assert.Equal(["[bridge] uart ready"], lines);
        // Exactly two frames go out: type 0x0D with a four-byte value, then type 0x01 with an
        // empty value, each followed by its CRC.
        Assert.Equal([0xA5, 0x5A, 0x01, 0x0D, 0x04, 0x00, 0x4C, 0x59, 0x58, 0x50, 0xA1, 0xFC, 0xA5, 0x5A, 0x01, 0x01, 0x00, 0x00, 0x50, 0x18], written);
        // A five-character password is rejected with ArgumentException.
        await Assert.ThrowsAsync<ArgumentException>(() => client.ConfigureWifiAsync("Workshop-2G", "short", TimeSpan.FromSeconds(1), Timeout));
    }

    [Fact]
    public async Task Test_server_counts_and_sends_per_client_and_stops()
    {
        await using var server = new TcpBridgeTestServer();
        int port = PostgresCluster.FreePort();
        server.Start(IPAddress.Loopback, port);
        // Starting a server that is already listening throws.
        Assert.Throws<InvalidOperationException>(() => server.Start(IPAddress.Loopback, port));
        var received = new List<(TcpBridgeClientInfo Client, byte[] Data)>();
        // The handler runs on the server's threads, so the list is locked both here and where it
        // is read.
        server.BusinessDataReceived += (client, data) => { lock (received) received.Add((client, data)); };
        using var esp = new TcpClient();
        await esp.ConnectAsync(IPAddress.Loopback, port);
        var stream = esp.GetStream();
        await Until(() => server.GetClients().Any());
        var info = server.GetClients().Single();

        // Data is sent to one client, chosen by its Id.
        await server.SendAsync(info.Id, [0x55, 0xAA, 0xD1], Timeout);
        var buffer = new byte[3];
        Assert.Equal(3, await stream.ReadAsync(buffer, 0, 3));
        Assert.Equal([0x55, 0xAA, 0xD1], buffer);
        await stream.WriteAsync([0xE2, 0x08, 0xA1, 0xB2], 0, 4);
        await Until(() => server.GetClients().Single().ReceivedBytes == 4);
        // The per-client counters show 4 bytes received and 3 bytes sent.
        Assert.Equal((4L, 3L), (server.GetClients().Single().ReceivedBytes, server.GetClients().Single().SentBytes));
        lock (received)
            Assert.Equal([0xE2, 0x08, 0xA1, 0xB2], received.Where(item => item.Client.Id == info.Id).SelectMany(item => item.Data));

        // Stopping closes the listener and the connections and forgets the clients.
        await server.StopAsync();
        Assert.False(server.IsListening);
        Assert.Empty(server.GetClients());
        // The remote side sees the close as a read of 0 bytes.
        Assert.Equal(0, await stream.ReadAsync(buffer, 0, 3));
        // Sending to a client of the stopped server throws.
        await Assert.ThrowsAsync<InvalidOperationException>(() => server.SendAsync(info.Id, [1], Timeout));
    }

    /// <summary>
    /// Polls up to 100 times at 50 ms (about 5 seconds), then asserts once more, so a condition
    /// that never holds fails the test.
    /// </summary>
    private static async Task Until(Func<bool> condition)
    {
        for (int wait = 0; wait < 100 && !condition(); wait++)
            await Task.Delay(50);
        Assert.True(condition());
    }

    /// <summary>The MCU tunnel in front of the ESP stand-in's module: writes go to its UART, polls return what it sent.</summary>
    private sealed class EspTunnel
    {
        /// <summary>
        /// This module's UART output reaches the test only through polls of Exchange.
        /// </summary>
        private readonly EspModule _esp;
        private readonly List<byte> _fromEsp = new();

        public EspTunnel(params byte[] unsupported)
        {
            // Output is added to the list and drained from it under the same lock.
            _esp = new EspModule(data => { lock (_fromEsp) _fromEsp.AddRange(data); });
            // Adds the request types this module should refuse as unsupported.
            _esp.Unsupported.UnionWith(unsupported);
        }

        /// <summary>
        /// Select, write and release operations, in the order they were sent.
        /// </summary>
        public List<byte[]> Operations { get; } = new();

        public byte[] Exchange(byte[] operation)
        {
            // Polls are left out so the record stays short and can be checked by position.
            if (operation[0] != 0x02)
                Operations.Add(operation);
            // The bytes after the operation code go to the module as UART input.
            if (operation[0] == 0x01)
                _esp.FromUart(operation.Skip(1).ToArray());
            if (operation[0] != 0x02)
                return [];
            // Takes everything the module has sent since the last poll and clears it, so no byte
            // is returned twice.
            lock (_fromEsp)
            {
                byte[] polled = _fromEsp.ToArray();
                _fromEsp.Clear();
                return polled;
            }
        }
    }
}
