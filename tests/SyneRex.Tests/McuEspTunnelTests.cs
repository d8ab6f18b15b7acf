using System.Net;
using System.Text;
using SyneRex.McuStand;
using Velnetra.EspProvisioning;

namespace SyneRex.Tests;

/// <summary>
/// The host's ESP delegates (SerialPortManager ExchangeEspTunnel, ReadMcuWirelessStatus,
/// ReadMcuNetworkProfile, SaveMcuNetworkProfile, ResetEspViaMcu) against the MCU stand-in with the
/// ESP module on its UART5, through a fed transport.
/// </summary>
public sealed class McuEspTunnelTests
{
    /// <summary>
    /// Static, so it is created once when the class is first used, and every test shares the same
    /// 60-second deadline.
    /// </summary>
    private static readonly CancellationToken Timeout = new CancellationTokenSource(TimeSpan.FromSeconds(60)).Token;

    [Fact]
    public async Task EspIsReachedThroughTheTunnelAndTheBoardsStatusAndResetFollowIt()
    {
        var (host, mcu) = Board();
        using var _ = mcu;
        var client = new EspSerialProvisioningClient();

        Assert.Equal("ESP32-C3", (await client.ConnectViaMcuAsync(host.ExchangeEspTunnel, 3, Timeout)).Chip);
        Assert.Equal(4, (await client.ScanWifiAsync(Timeout)).Count);
        Assert.Equal(IPAddress.Loopback, await client.ConfigureWifiAsync("Line3-AP", "line3-pass", TimeSpan.FromSeconds(10), Timeout));
        await client.DisposeAsync();

        byte[] status = host.ReadMcuWirelessStatus();
        // Status layout as checked here: 21 bytes long, phase at byte 2, flags at byte 3 and error
        // at byte 6, with the IP address the ESP got at bytes 8 to 11.
        Assert.Equal((21, 1, 3, 0x02 | 0x04, 0), (status.Length, status[0], status[2], status[3], status[5]));
        Assert.Equal([127, 0, 0, 1], status.Skip(8).Take(4));

        // A failed test leaves the ESP off the network with its error (phase 4, error 2) until the reset.
        await client.ConnectViaMcuAsync(host.ExchangeEspTunnel, 3, Timeout);
        await Assert.ThrowsAsync<InvalidOperationException>(() =>
            client.ConfigureWifiAsync("Line3-AP", "not-the-password", TimeSpan.FromSeconds(10), Timeout, commit: false));
        await client.DisposeAsync();
        status = host.ReadMcuWirelessStatus();
        Assert.Equal((4, 0, 2), (status[2], status[3], status[6]));

        host.ResetEspViaMcu();
        // After the reset the board needs time to bring the ESP back, so the test polls until the
        // phase is 3 again with both flags set and the error cleared.
        await Until(() => host.ReadMcuWirelessStatus() is var after && (after[2], after[3], after[6]) == (3, 0x02 | 0x04, 0));
    }

    [Fact]
    public async Task NetworkProfileIsKeptOnTheBoardReadBackAndAppliedToTheEsp()
    {
        var (host, mcu) = Board();
        using var _ = mcu;
        // Byte 7 of the read-back profile counts saves: 0 before any save, 1 after the first and 2
        // after the second (see the last line of this test).
        Assert.Equal([1, 0, 0, 0, 0, 0, 0, 0], host.ReadMcuNetworkProfile());

        Assert.True(host.SaveMcuNetworkProfile(Profile(0x01, "Workshop-2G", "workshop2024", "127.0.0.1", 3333, channel: 6)));
        byte[] saved = host.ReadMcuNetworkProfile();
        Assert.Equal([1, 1, 1, 0x01, 0, 0, 0, 1, 11, 9, 0, 6, 0], saved.Take(13));
        // The port is read big-endian from bytes 19 and 20, so 3333 (0x0D05) comes back as 0x0D,
        // 0x05; the text from byte 23 holds only the SSID and the host, so the password is not
        // read back.
        Assert.Equal((3333, "Workshop-2G127.0.0.1"), ((saved[19] << 8) | saved[20], Encoding.UTF8.GetString(saved, 23, saved.Length - 23)));

        // The board tests the Wi-Fi on the ESP, then stages the server and commits: applied revision 1.
        await Until(() => host.ReadMcuWirelessStatus() is var status && status[19] == 1 && (status[3] & 0x04) != 0);
        var client = new EspSerialProvisioningClient();
        await client.ConnectViaMcuAsync(host.ExchangeEspTunnel, 3, Timeout);
        var profile = await client.GetProvisioningProfileAsync(Timeout);
        Assert.Equal(("Workshop-2G", "workshop2024", (byte)6, "127.0.0.1", (ushort)3333),
            (profile.Ssid, profile.Password, profile.PreferredChannel, profile.Servers.LocalServer.Host, profile.Servers.LocalServer.Port));
        await client.DisposeAsync();

        // 0x80 with no password keeps the saved one.
        Assert.True(host.SaveMcuNetworkProfile(Profile(0x80, "Workshop-2G", "", "", 0)));
        Assert.Equal([1, 1, 1, 0, 0, 0, 0, 2], host.ReadMcuNetworkProfile().Take(8));
    }

    [Fact]
    public void TunnelNeedsThePhysicalLinkAndABadProfileLeavesTheSavedOne()
    {
        var (host, mcu) = Board();
        using var _ = mcu;
        // With the physical-link check failing, both the tunnel and the ESP reset refuse with
        // InvalidOperationException, but a 17-byte profile, one byte shorter than the header,
        // fails argument checks with ArgumentException.
        host.PhysicalSerialCheck = () => false;
        Assert.Contains("物理串口", Assert.Throws<InvalidOperationException>(() => host.ExchangeEspTunnel([0x00, 3])).Message);
        Assert.Throws<InvalidOperationException>(() => host.ResetEspViaMcu());
        Assert.Throws<ArgumentException>(() => host.SaveMcuNetworkProfile(new byte[17]));

        // A 5-byte password is refused at commit; the session is aborted and config mode left.
        Assert.Contains("提交网络配置失败",
            Assert.Throws<InvalidOperationException>(() => host.SaveMcuNetworkProfile(Profile(0x01, "Line3-AP", "short", "127.0.0.1", 3333))).Message);
        // The refused commit left no profile saved, so the save counter is still 0 and the next
        // valid save takes it to 1.
        Assert.Equal(0, host.ReadMcuNetworkProfile()[7]);
        Assert.True(host.SaveMcuNetworkProfile(Profile(0x01, "Line3-AP", "line3-pass", "127.0.0.1", 3333)));
        Assert.Equal(1, host.ReadMcuNetworkProfile()[7]);
    }

    /// <summary>The save layout of the tool's BuildMcuNetworkProfile, with no remote server and no BSSID.</summary>
    private static byte[] Profile(byte flags, string ssid, string password, string hostName, ushort port, byte channel = 0)
    {
        byte[] name = Encoding.UTF8.GetBytes(ssid), secret = Encoding.UTF8.GetBytes(password), address = Encoding.UTF8.GetBytes(hostName);
        // Header: version 1 at byte 0, flags at 1, the SSID, password and host lengths at 2 to 4,
        // the channel at 6 and the port big-endian at 14 and 15, with every other byte zero.
        var header = new byte[18];
        (header[0], header[1], header[2], header[3], header[4], header[6]) = (1, flags, (byte)name.Length, (byte)secret.Length, (byte)address.Length, channel);
        (header[14], header[15]) = ((byte)(port >> 8), (byte)port);
        // The three strings follow the header in the same order as their lengths, so "Line3-AP"
        // takes 8 bytes right after byte 17.
        return [.. header, .. name, .. secret, .. address];
    }

    private static (SerialPortManager Host, McuDevice Mcu) Board()
    {
        var board = new McuStandIn(new McuDevice.Options { HeartbeatMs = 50 }, standIn =>
        {
            standIn.Host.PhysicalSerialCheck = () => true;
            standIn.Mcu.AttachEsp();
        });
        return (board.Host, board.Mcu);
    }

    private static async Task Until(Func<bool> condition)
    {
        // Polls at most 100 times, 100 ms apart, so about ten seconds; the condition is checked
        // once more afterwards so that running out of time fails the test.
        for (int wait = 0; wait < 100 && !condition(); wait++)
            await Task.Delay(100);
        Assert.True(condition());
    }
}
