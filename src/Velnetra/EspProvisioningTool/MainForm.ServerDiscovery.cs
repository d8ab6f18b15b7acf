/*
 * Picks and checks network details, parses hex text, builds UI labels, and holds small display
 * records used by the form. ConnectSerialAsync opens an ESP provisioning client through the MCU
 * and then fills the form from ESP flash, the MCU cache, the server settings, or the saved SSID
 * history, in that order of preference. On any failure it disposes the client and resets the
 * connection fields before rethrowing. SearchServersAsync sends one UDP request to a broadcast
 * address and one to loopback, then collects matching replies for 2.5 seconds.
 */
using System.Drawing;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using System.Windows.Forms;
using Velnetra.EspProvisioning;

namespace Velnetra.EspProvisioningTool
{
    public partial class MainForm : Form
    {
        private static int ScoreServerInterface(NetworkInterface network, IPAddress address)
        {
            var score = 0;
            var identity = network.Name + " " + network.Description;
            if (network.NetworkInterfaceType == NetworkInterfaceType.Wireless80211)
            {
                score += 1000;
            }

            // The checks are case-insensitive, and the last term is a Chinese word for wireless.
            if (identity.Contains("Wi-Fi", StringComparison.OrdinalIgnoreCase) ||
                identity.Contains("WiFi", StringComparison.OrdinalIgnoreCase) ||
                identity.Contains("WLAN", StringComparison.OrdinalIgnoreCase) ||
                identity.Contains("Wireless", StringComparison.OrdinalIgnoreCase) ||
                identity.Contains("无线", StringComparison.OrdinalIgnoreCase))
            {
                score += 800;
            }

            var hasGateway = network.GetIPProperties().GatewayAddresses.Any(
                gateway => gateway.Address.AddressFamily == AddressFamily.InterNetwork &&
                           !gateway.Address.Equals(IPAddress.Any));
            if (hasGateway)
            {
                score += 100;
            }

            var bytes = address.GetAddressBytes();
            // These are the private IPv4 blocks 10/8, 192.168/16 and 172.16/12.
            if (bytes[0] is 10 ||
                (bytes[0] == 192 && bytes[1] == 168) ||
                (bytes[0] == 172 && bytes[1] is >= 16 and <= 31))
            {
                score += 50;
            }

            return score;
        }

        private static byte[] ParseHex(string text)
        {
            // 0x prefixes are removed, then every non-hex character is dropped, so separators like
            // spaces, colons or dashes are allowed. Input with no hex digits gives an empty array,
            // not an error.
            var digits = new string(System.Text.RegularExpressions.Regex.Replace(text, @"\b0[xX]", "").Where(Uri.IsHexDigit).ToArray());
            if (digits.Length == 0)
            {
                return [];
            }
            if ((digits.Length & 1) != 0)
            {
                throw new FormatException("HEX字符数量必须为偶数。");
            }
            // Example: "0x1A:FF" becomes "1AFF" and then {0x1A, 0xFF}. "0x12 3" becomes "123",
            // which has an odd digit count and throws.
            return Convert.FromHexString(digits);
        }

        /// <summary>
        /// Adds a left-anchored, auto-sized label to the given cell.
        /// </summary>
        private static void AddServerLabel(TableLayoutPanel layout, string text, int column, int row)
        {
            layout.Controls.Add(new Label
            {
                Text = text,
                Anchor = AnchorStyles.Left,
                AutoSize = true
            }, column, row);
        }

        /// <summary>
        /// ToString returns only the SSID, so a list shows the network name. An Encryption value of
        /// 0 counts as open, and any other value counts as encrypted.
        /// </summary>
        private sealed record WifiChoice(string Ssid, short Rssi, byte Encryption, byte Channel, string Bssid)
        {
            public string SecurityDescription => Encryption == 0 ? "开放" : "加密";
            public override string ToString() => Ssid;
        }

        private sealed record ChannelChoice(byte Channel, string Description)
        {
            /// <summary>
            /// Channel 0 stands for automatic selection, meaning the channel from the scan result
            /// is used.
            /// </summary>
            public override string ToString() => Channel == 0
                ? SyneRex.AppLocalization.Text("自动（使用扫描结果）", "Automatic (scan result)")
                : SyneRex.AppLocalization.Text($"信道 {Channel}", $"Channel {Channel}");
        }

        private sealed record UartChoice(byte Id, string Name)
        {
            public override string ToString() => Name;
        }

        private async Task ConnectSerialAsync(CancellationToken token)
        {
            // The UART id is always the first candidate port.
            var uart = new UartChoice(_candidatePorts!()[0], "UART5（ESP 串口 / ESP UART）");
            var client = new EspSerialProvisioningClient();
            client.DiagnosticLineReceived += AppendEspDiagnosticLine;
            try
            {
                // The MCU handshake runs on the thread pool. ConfigureAwait(true) resumes on the
                // UI thread so the controls below can be updated.
                var identity = await Task.Run(() => client.ConnectViaMcuAsync(_mcuExchange, uart.Id, token), token).ConfigureAwait(true);
                _serialClient = client;
                // This key is used later for the SSID history lookup. It is the MAC address, or
                // the hostname when the MAC is blank.
                _connectedEspIdentity = string.IsNullOrWhiteSpace(identity.MacAddress) ? identity.Hostname : identity.MacAddress;
                if (_mcuUart is not null) _mcuUart.Text = uart.Name;
                connectionStatusLabel.Text = $"MCU → {uart} → {identity.Chip} · {identity.Hostname}";
                connectionStatusLabel.ForeColor = Color.ForestGreen;
                connectSerialButton.Text = "断开配网通道";

                var espProfile = await client.TryGetProvisioningProfileAsync(token);
                // The profile counts as loaded from the ESP only if it exists and applying it
                // succeeds. It is still displayed even when applying it returns false.
                var loadedFromEsp = espProfile is not null && ApplyEspProvisioningProfile(espProfile);
                if (espProfile is not null) ShowProvisioningProfile(espProfile);
                byte[]? mcuProfile = null; var loadedFromMcuCache = false;
                // The MCU cache is read only when the ESP returns no profile and a reader delegate
                // is set.
                if (espProfile is null && _readMcuProfile is not null)
                {
                    mcuProfile = await Task.Run(_readMcuProfile, token); loadedFromMcuCache = ApplyMcuNetworkProfile(mcuProfile);
                }
                // A failed status read is only logged. The connection stays up unless cancellation
                // was requested, in which case the exception propagates to the outer catch.
                try
                {
                    await ReadEspConnectionStatusAsync(client, token);
                }
                catch (Exception statusException) when (!token.IsCancellationRequested)
                {
                    AppendLog("配网参数已读取；ESP 网络状态暂未更新：" + statusException.Message);
                }
                // When neither profile loaded, server settings alone are tried. If those are also
                // missing, the firmware is treated as too old: the status turns orange but the
                // connection is kept for diagnostics.
                if (!loadedFromEsp && !loadedFromMcuCache)
                {
                    var settings = await client.TryGetDeviceSettingsAsync(token);
                    if (settings is not null)
                    {
                        ApplyDeviceSettings(settings);
                        AppendLog("ESP 尚无完整配网记录；当前只读取到服务器设置，首次保存后写入 ESP Flash。");
                    }
                    else
                    {
                        AppendLog("已识别 ESP，但模块固件过旧，不支持读取服务器配置（TLV 0x0A）。界面保持连接供诊断；完整配网前请先烧录本项目最新版 ESP 固件。");
                        connectionStatusLabel.Text += " · 固件过旧，需升级";
                        connectionStatusLabel.ForeColor = Color.DarkOrange;
                    }
                }
                else AppendLog(loadedFromEsp ? "已从 ESP Flash 回读当前 Wi-Fi、明码密码、Server Socket 与连接状态。" : "ESP固件不支持GET_CONFIG；暂由MCU缓存回显，升级ESP后以ESP Flash为准。");
                // Configuration editing is unlocked whichever source, or none, supplied the data.
                _mcuConfigurationUnlocked = true;
                if (!loadedFromEsp && !loadedFromMcuCache && _historyStore.TryGetLastSsid(_connectedEspIdentity, out var history)) { ssidComboBox.Text = history; AppendLog("已显示该 ESP 上次成功保存的 Wi-Fi：" + history + "。"); }
                AppendLog(client.SupportsEspBackendDiscovery
                    ? "ESP 已识别并建立 MCU 串口通道。已有配置可修改，空白项可添加；只有点击保存才会写入 ESP Flash。"
                    : "已兼容识别旧版 ESP 并建立 MCU 串口通道。已有配置可修改，空白项可添加；后台搜索由 Host 完成。");
            }
            catch
            {
                // Any failure, including cancellation, disposes the client, clears the shared
                // connection state and resets the button text, then rethrows to the caller.
                await client.DisposeAsync();
                _serialClient = null;
                _mcuConfigurationUnlocked = false;
                connectSerialButton.Text = "自动识别 ESP";
                throw;
            }
        }

        /// <summary>
        /// Where the backend search broadcasts: 255.255.255.255, or the address set in
        /// SYNEREX_ESP_DISCOVERY_ADDRESS (127.0.0.1 where no broadcast may leave the machine).
        /// </summary>
        private static IPAddress DiscoveryBroadcastAddress =>
            IPAddress.TryParse(Environment.GetEnvironmentVariable("SYNEREX_ESP_DISCOVERY_ADDRESS"), out var address) ? address : IPAddress.Broadcast;

        /// <summary>
        /// The 14-byte request is a 10-byte ASCII prefix followed by a 4-byte random id. A valid
        /// reply is 16 bytes: the 10-byte reply token, the same id, and a little-endian port. For
        /// example, port bytes 0x50 0x00 give port 80.
        /// </summary>
        private async Task<IReadOnlyList<ServerEndpointSettings>> SearchServersAsync(CancellationToken token)
        {
            // Port 0 lets the OS pick the local port, and replies come back to it.
            using var udp = new UdpClient(0) { EnableBroadcast = true };
            var requestId = new byte[4];
            System.Security.Cryptography.RandomNumberGenerator.Fill(requestId);
            var request = new byte[14];
            var prefix = Encoding.ASCII.GetBytes("JUNO-FIND1");
            var expectedToken = Encoding.ASCII.GetBytes("JUNO-HERE1");
            prefix.CopyTo(request, 0);
            requestId.CopyTo(request, 10);
            await udp.SendAsync(request, request.Length, new IPEndPoint(DiscoveryBroadcastAddress, 3334)).ConfigureAwait(false);
            // The loopback copy also reaches a server on this machine, even when the broadcast
            // does not.
            await udp.SendAsync(request, request.Length, new IPEndPoint(IPAddress.Loopback, 3334)).ConfigureAwait(false);
            // The loop below exits only by cancellation. The 2500 ms timeout ends it quietly and
            // returns the results, while cancellation by the caller's token propagates.
            using var searchToken = CancellationTokenSource.CreateLinkedTokenSource(token);
            searchToken.CancelAfter(TimeSpan.FromMilliseconds(2500));
            var discovered = new List<ServerEndpointSettings>();
            try
            {
                while (true)
                {
                    UdpReceiveResult result;
                    try
                    {
                        result = await udp.ReceiveAsync(searchToken.Token).ConfigureAwait(false);
                    }
                    catch (SocketException exception) when (exception.SocketErrorCode == SocketError.ConnectionReset)
                    {
                        continue; // Windows reports ICMP errors for non-backend broadcast destinations.
                    }
                    if (result.Buffer.Length == 16 &&
                        result.Buffer.AsSpan(0, 10).SequenceEqual(expectedToken) &&
                        result.Buffer.AsSpan(10, 4).SequenceEqual(requestId))
                    {
                        var port = System.Buffers.Binary.BinaryPrimitives.ReadUInt16LittleEndian(result.Buffer.AsSpan(14, 2));
                        // A reply with port 0 is dropped.
                        if (port > 0) discovered.Add(new ServerEndpointSettings(true, result.RemoteEndPoint.Address.ToString(), port));
                    }
                }
            }
            catch (OperationCanceledException) when (!token.IsCancellationRequested) { }
            // A server answering both the broadcast and the loopback request can appear twice.
            // Distinct removes repeats according to ServerEndpointSettings equality.
            return discovered.Distinct().ToArray();
        }
    }
}
