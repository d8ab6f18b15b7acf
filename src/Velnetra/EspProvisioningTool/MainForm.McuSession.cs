/*
 * Runs the provisioning session with an ESP module reached through the MCU's UART5 tunnel, and
 * shows the ESP's Wi-Fi and backend state in the form. A session client is opened through the MCU
 * exchange and used to test, stage and commit settings. It is disposed when a save completes, when
 * the tunnel is released, or when the channel stops answering. Runtime status comes from the open
 * client when one is connected, or else from a raw MCU wireless-status read whose 21-byte payload
 * is decoded into labels and a log line. Byte-level helpers parse the MCU's stored network profile
 * into the form and build the profile the MCU sends on. The _busy flag keeps the keep-alive and
 * the status poll from overlapping.
 */
using System.Buffers.Binary;
using System.Drawing;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using Velnetra.EspProvisioning;

using Npgsql;

namespace Velnetra.EspProvisioningTool;

partial class MainForm
{
    /// <summary>
    /// Saves the tested settings to the ESP inside a 12-second operation. It refuses when the
    /// firmware reports no device-settings support, or when the test step has not succeeded. A null
    /// client is not stopped by the first check, because a null-conditional comparison with false
    /// yields false when the client is null.
    /// </summary>
    private async Task SaveWifiAsync()
    {
        if (_serialClient?.SupportsDeviceSettings == false)
        {
            ProvisioningMessageBox.Show(
                this,
                "当前 ESP 固件过旧，不支持 ESP-MCU 配网协议的完整配置。请先烧录本项目最新版 ESP 固件，再保存 Wi-Fi；否则重启后配置会丢失。",
                "需要升级 ESP 固件",
                MessageBoxButtons.OK,
                MessageBoxIcon.Warning);
            return;
        }

        if (!_mcuWifiReady)
        {
            ProvisioningMessageBox.Show(this, "请先点击“测试 Wi-Fi”，确认热点名称和密码正确。",
                "Wi-Fi 尚未测试", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        var ssid = ssidComboBox.Text.Trim();
        var password = passwordTextBox.Text;
        await RunOperationAsync("保存 Wi-Fi", TimeSpan.FromSeconds(12), async token =>
        {
            if (!TryReadDeviceSettings(out var settings, out var validationError))
                throw new InvalidOperationException(validationError);
            var client = RequireSerialClient();
            // Settings are staged and then committed in that order. Only after the commit returns
            // is anything recorded locally or reported as saved.
            await client.StageDeviceSettingsAsync(settings, token);
            await client.CommitNetworkAsync(token);
            // 配置已在提交返回前写入 ESP Flash，因此之后的本机记录或日志失败
            // 不能把已完成的配置回滚成失败。
            SaveLocalWifiRecord(ssid, password);
            // Success is shown only after the commit and the local record. An exception before
            // this point leaves the session open and shows no success dialog.
            await CompleteMcuSaveAsync(
                "Wi-Fi 已保存到 ESP Flash，等待 ESP 重启连接",
                "Wi-Fi 保存成功。ESP 已确认写入 Flash，将重启并自动连接；连接结果以实时状态为准。");
        });
    }

    private void FinishProvisioning()
    {
        // Every save path here clears _mcuWifiReady, so a true value means settings were tested
        // but never saved. Closing is blocked in that state.
        if (_mcuWifiReady)
        {
            ProvisioningMessageBox.Show(this,
                "Wi-Fi 已测试成功，但还没有保存。\n请先点击“保存 Wi-Fi”或“保存服务器设置”。",
                "存在未保存配置", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        Close();
    }

    /// <summary>
    /// 仅在空闲时查询一次 ESP 状态以保持配网通道；无响应时释放该通道。
    /// </summary>
    private async Task KeepMcuSessionAsync()
    {
        // Skips while another operation holds _busy, when no connected client exists, or during
        // shutdown. Comparing with true treats a null client as disconnected.
        if (_busy || _serialClient?.IsConnected != true || _lifetime.IsCancellationRequested) return;
        _busy = true;
        SetBusy(true);
        // The 8-second limit is linked to the form lifetime, so closing the form also cancels the
        // status query.
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(_lifetime.Token);
        timeout.CancelAfter(TimeSpan.FromMilliseconds(8000));
        try
        {
            try
            {
                await _serialClient.GetStatusAsync(timeout.Token);
            }
            catch (Exception ex)
            {
                // Any failure, including the timeout, discards the client and clears both
                // readiness flags. A later save must therefore reconnect and test again.
                await _serialClient.DisposeAsync();
                _serialClient = null;
                _mcuWifiReady = false;
                _mcuConfigurationUnlocked = false;
                connectionStatusLabel.Text = "UART5 暂未响应；点击查询配网参数可自动重试";
                connectSerialButton.Text = "自动识别 ESP";
                AppendLog("配网通道失去响应：" + ex.Message);
            }
        }
        finally
        {
            // Cleared in finally, so the form is not left busy even when disposal throws.
            _busy = false;
            SetBusy(false);
        }
    }

    /// <summary>
    /// 持续反映 ESP 在 UART5 上的 Wi-Fi 状态。
    /// 配网串口控制期间暂停轮询；完成后恢复。
    /// </summary>
    private async Task PollMcuRuntimeStatusAsync()
    {
        // Only one poll runs at a time: _mcuRuntimeStatusPolling guards against re-entry, and
        // _busy makes the poll yield to any operation or keep-alive already using the channel.
        // Unlike the keep-alive, the poll does not call SetBusy, so the UI stays enabled during
        // background polls.
        if (_readMcuWirelessStatus == null || _busy || _mcuRuntimeStatusPolling || _lifetime.IsCancellationRequested || IsDisposed)
            return;
        _mcuRuntimeStatusPolling = true;
        _busy = true;
        try
        {
            if (_serialClient?.IsConnected == true)
            {
                // 配网隧道自身拥有串口；复用已经建立的 GET_STATUS 与配置读取。
                // 不要再原始读取 UART5 缓存，否则会把活动配网帧误判为旧状态。
                using var timeout = CancellationTokenSource.CreateLinkedTokenSource(_lifetime.Token);
                // A timeout here throws a cancellation exception, which the outer catch reports as
                // a failed status read.
                timeout.CancelAfter(TimeSpan.FromSeconds(5));
                await ReadEspConnectionStatusAsync(_serialClient, timeout.Token);
                return;
            }

            byte[]? payload = null;
            Exception? readFailure = null;
            // The raw read runs on the thread pool so a blocking read does not freeze the UI. Its
            // exception is captured rather than rethrown, so the ESP-specific message below is
            // used instead of the generic one in the outer catch.
            await Task.Run(() =>
            {
                try { payload = _readMcuWirelessStatus(); }
                catch (Exception ex) { readFailure = ex; }
            });
            if (readFailure != null)
            {
                connectionStatusLabel.Text = "ESP 未响应 · MCU UART5 无法读取无线状态";
                connectionStatusLabel.ForeColor = Color.Firebrick;
                SetBackendConnectionStatus("ESP 未联通", Color.Firebrick);
                RefreshSummaryConnectionStatus("ESP 串口无响应；可继续查看 MCU 缓存配置");
                var message = "ESP 未响应 · MCU UART5 无法读取无线状态：" + readFailure.Message;
                // Logs only when the text changes, so a failure that repeats adds one log line
                // rather than one line per poll.
                if (!string.Equals(message, _lastMcuRuntimeDescription, StringComparison.Ordinal))
                {
                    AppendLog(message);
                    _lastMcuRuntimeDescription = message;
                }
                return;
            }
            // A null result becomes an empty array, which DescribeMcuWirelessStatus reports as an
            // unsupported format.
            payload ??= [];
            var description = DescribeMcuWirelessStatus(payload);
            // Only a 21-byte version-1 payload is used here. Bit 0x02 of byte 3 sets the AP flag
            // and bit 0x10 sets the socket flag on a copy of the last profile. Bytes 8–11 give the
            // ESP's IPv4 address, so 192,168,1,50 becomes 192.168.1.50. Because this runs after
            // DescribeMcuWirelessStatus, its backend status replaces the one that method set.
            if (_lastProvisioningProfile != null && payload.Length == 21 && payload[0] == 1)
            {
                var currentProfile = _lastProvisioningProfile with
                {
                    AccessPointConnected = (payload[3] & 0x02) != 0,
                    ServerSocketConnected = (payload[3] & 0x10) != 0
                };
                var (socketText, socketColor) = VerifyServerConnection(currentProfile, new IPAddress(payload.AsSpan(8, 4).ToArray()));
                SetBackendConnectionStatus(socketText, socketColor);
                RefreshSummaryConnectionStatus((currentProfile.AccessPointConnected ? "已连接到AP" : "未连接AP") + "，" + socketText);
            }
            if (!string.Equals(description, _lastMcuRuntimeDescription, StringComparison.Ordinal))
            {
                AppendLog(description);
                _lastMcuRuntimeDescription = description;
            }
        }
        catch (Exception ex)
        {
            // Any other failure, including the tunnel path timing out, marks the state as unknown
            // rather than disconnected.
            connectionStatusLabel.Text = "Wi-Fi 状态读取失败 · " + ex.Message;
            connectionStatusLabel.ForeColor = Color.Firebrick;
            SetBackendConnectionStatus("状态读取失败", Color.Firebrick);
            RefreshSummaryConnectionStatus("状态未知：本次读取失败");
        }
        finally
        {
            // Both flags are cleared together so the next tick can poll again.
            _mcuRuntimeStatusPolling = false;
            _busy = false;
        }
    }

    /// <summary>
    /// Reads status and then the provisioning profile over the same client. When no profile comes
    /// back, only the Wi-Fi progress is updated.
    /// </summary>
    private async Task ReadEspConnectionStatusAsync(EspSerialProvisioningClient client, CancellationToken token)
    {
        var status = await client.GetStatusAsync(token);
        UpdateWifiProgress(status);
        var profile = await client.TryGetProvisioningProfileAsync(token);
        if (profile != null)
        {
            var (socketText, socketColor) = VerifyServerConnection(profile, status.StationAddress);
            SetBackendConnectionStatus(socketText, socketColor);
            RefreshSummaryConnectionStatus((profile.AccessPointConnected ? "已连接到AP" : "未连接AP") + "，" + socketText);
        }
    }

    private async Task FindBackendsAsync()
    {
        await RunOperationAsync("由 ESP 搜索同一局域网的后台", TimeSpan.FromSeconds(10), async token =>
        {
            var client = RequireSerialClient();
            // Prefers discovery run by the ESP itself. Firmware without that support falls back to
            // a search from this host, which only covers the host's own network.
            var servers = client.SupportsEspBackendDiscovery
                ? await client.DiscoverBackendsAsync(token)
                : await SearchServersAsync(token);
            if (!client.SupportsEspBackendDiscovery)
            {
                AppendLog("当前 ESP 为旧版兼容模式：由 Host 在当前局域网搜索后台；保存后 ESP 将按所选地址自动连接。");
            }
            if (servers.Count == 0)
            {
                ProvisioningMessageBox.Show(this,
                    "未找到后台。请检查后台已启动、UDP 3334 防火墙和 Wi-Fi 客户端隔离；也可以手工填写 IP 和机器端口。");
                return;
            }

            // The dialog lists the servers as host:port in the same order as servers, so the list
            // index maps straight back to the chosen entry. Index 0 is preselected, and it exists
            // because the list was checked to be nonempty.
            using var choiceForm = new Form
            {
                Text = "选择后台服务器",
                Width = 440,
                Height = 260,
                StartPosition = FormStartPosition.CenterParent
            };
            var list = new ListBox { Dock = DockStyle.Fill };
            foreach (var server in servers)
                list.Items.Add($"{server.Host}:{server.Port}");
            list.SelectedIndex = 0;
            var choose = new Button { Text = "选择", Dock = DockStyle.Bottom, DialogResult = DialogResult.OK };
            choiceForm.Controls.Add(list);
            choiceForm.Controls.Add(choose);
            choiceForm.AcceptButton = choose;
            // Closing the dialog any way other than the button leaves the form fields untouched.
            if (choiceForm.ShowDialog(this) != DialogResult.OK) return;
            var selected = servers[list.SelectedIndex];
            // The choice only fills the local-server fields and labels the server as selected but
            // not yet connected.
            localServerEnabledCheckBox.Checked = true;
            localServerHostTextBox.Text = selected.Host;
            localServerPortNumeric.Value = selected.Port;
            SetBackendConnectionStatus($"已选择 {selected.Host}:{selected.Port}，尚未连接", Color.DarkOrange);
        });
    }

    /// <summary>
    /// Saving the backend uses the same save-and-connect path as the server settings.
    /// </summary>
    private Task SaveBackendAsync() => SaveAndConnectServerAsync();

    /// <summary>
    /// 仅在 ESP Flash 配置已经提交后记录上次连接信息。这条记录绝不能成为
    /// Wi-Fi 提交是否成功的来源；否则记录保存失败会误导操作者认为设备
    /// 未保存配置，并可能重复提交成功配置。
    /// </summary>
    private void SaveLocalWifiRecord(string ssid, string password)
    {
        // A blank SSID records nothing. Any failure is caught and only logged, because the ESP has
        // already committed by the time this runs.
        if (string.IsNullOrWhiteSpace(ssid)) return;
        try
        {
            // 只保存非空密码；空密码表示沿用 MCU 中已有的密码。
            if (!string.IsNullOrEmpty(password))
            {
                _passwordStore.Save(ssid, password);
                _passwordSsid = ssid;
            }
            // The last-SSID history is keyed by ESP identity, so it is skipped when no identity is
            // known.
            if (!string.IsNullOrWhiteSpace(_connectedEspIdentity))
            {
                _historyStore.SaveLastSsid(_connectedEspIdentity, ssid);
            }
            AppendLog(string.IsNullOrEmpty(password)
                ? "Wi-Fi 名称已按 ESP 设备记录；MCU 中已有密码保持不变。"
                : "Wi-Fi 名称已按 ESP 设备记录；密码已明文保存到中央数据库。");
        }
        catch (Exception ex)
        {
            AppendLog("ESP 配置已提交，但本机回显记录保存失败：" + ex.Message);
        }
    }

    /// <summary>
    /// Ends the session after a committed save. It disposes and drops the client, clears the tested
    /// and unlocked flags so FinishProvisioning lets the form close, and re-enables the MCU UART
    /// control. Newlines are flattened for the single-line log entry, while the dialog keeps them.
    /// </summary>
    private async Task CompleteMcuSaveAsync(string status, string message)
    {
        if (_serialClient != null)
            await _serialClient.DisposeAsync();
        _serialClient = null;
        _mcuWifiReady = false;
        _mcuConfigurationUnlocked = false;
        if (_mcuUart != null) _mcuUart.Enabled = true;
        connectSerialButton.Text = "自动识别 ESP";
        connectionStatusLabel.Text = status;
        connectionStatusLabel.ForeColor = Color.ForestGreen;
        AppendLog(message.Replace("\n", " "));
        ProvisioningMessageBox.Show(this, message,
            "保存成功", MessageBoxButtons.OK, MessageBoxIcon.Information);
    }

    private async Task EndEspConfigurationTunnelAsync()
    {
        // Does nothing when no session exists. Otherwise it drops the client and both flags, as
        // the log line says, so the MCU can submit configuration itself.
        if (_serialClient == null) return;
        await _serialClient.DisposeAsync();
        _serialClient = null;
        _mcuWifiReady = false;
        _mcuConfigurationUnlocked = false;
        connectSerialButton.Text = "自动识别 ESP";
        AppendLog("临时配网隧道已释放；MCU开始通过ESP-MCU配网协议提交配置并等待ESP Flash ACK。");
    }

    private async Task ConnectMcuEspAsync()
    {
        // Does nothing without an MCU exchange or when a client is already connected. ESP
        // detection gets a 15-second budget.
        if (_mcuExchange == null || _serialClient?.IsConnected == true) return;
        await RunOperationAsync(
            "检测 UART5 上的 ESP",
            TimeSpan.FromSeconds(15),
            token => ConnectSerialAsync(token),
            openMcuSession: false);
    }

    /// <summary>
    /// 通过 MCU 隧道连接 ESP；连接成功后才接管该客户端，失败时将其释放。
    /// </summary>
    private async Task OpenMcuSessionAsync(CancellationToken token)
    {
        if (_mcuExchange == null || _serialClient?.IsConnected == true) return;
        var client = new EspSerialProvisioningClient();
        // The diagnostic handler is attached before connecting, so lines emitted during the
        // handshake also reach the log.
        client.DiagnosticLineReceived += AppendEspDiagnosticLine;
        try
        {
            // The client is stored and marked unlocked only after the connect succeeds. A failed
            // attempt is disposed and rethrown, so _serialClient never holds a half-connected
            // client.
            await Task.Run(() => client.ConnectViaMcuAsync(_mcuExchange, 3, token), token);
            _serialClient = client;
            _mcuConfigurationUnlocked = true;
        }
        catch
        {
            await client.DisposeAsync();
            throw;
        }
    }

    private async Task ReleaseMcuSessionAsync()
    {
        if (_mcuExchange == null || _serialClient == null) return;
        // The field is cleared before disposal, so code running during the await does not see a
        // client that is being torn down. Unlike the other teardowns, this one leaves the
        // readiness flags as they are.
        var client = _serialClient;
        _serialClient = null;
        await client.DisposeAsync();
    }

    private bool ApplyMcuNetworkProfile(byte[] payload)
    {
        // Accepts only version-1 payloads with a nonzero byte 1, and anything shorter than the
        // 23-byte header is rejected. The header holds the saved-password flag (byte 2), mode bits
        // (byte 3), three string lengths (bytes 8–10), channel (11), BSSID flag and value (12–18),
        // and the big-endian server and remote ports (19–22).
        if (payload is not { Length: >= 8 } || payload[0] != 1 || payload[1] == 0)
            return false;
        if (payload.Length >= 23)
        {
            _mcuSavedPasswordPresent = payload[2] != 0;
            var ssidLen = payload[8];
            var localHostLen = payload[9];
            var remoteHostLen = payload[10];
            var expectedLen = 23 + ssidLen + localHostLen + remoteHostLen;
            // The length must match exactly. For example, a 3-byte SSID, a 12-byte local host and
            // an empty remote host need 23 + 3 + 12 + 0 = 38 bytes; any other length applies
            // nothing.
            if (ssidLen is < 1 or > 32 || localHostLen > 63 || remoteHostLen > 63 || payload.Length != expectedLen)
                return false;
            // The saved channel and BSSID are kept so BuildMcuNetworkProfile can reuse them.
            _mcuSavedChannel = payload[11];
            _mcuSavedBssidValid = payload[12] != 0;
            Buffer.BlockCopy(payload, 13, _mcuSavedBssid, 0, 6);
            var offset = 23;
            var ssid = Encoding.UTF8.GetString(payload, offset, ssidLen);
            offset += ssidLen;
            var localHost = Encoding.UTF8.GetString(payload, offset, localHostLen);
            offset += localHostLen;
            var remoteHost = Encoding.UTF8.GetString(payload, offset, remoteHostLen);
            ssidComboBox.Text = ssid;
            // The saved channel is used directly as the combo index; 0 or any value above 14
            // selects index 0.
            channelComboBox.SelectedIndex = _mcuSavedChannel is >= 1 and <= 14 ? _mcuSavedChannel : 0;
            var localMode = (payload[3] & 0x01) != 0;
            var remoteMode = (payload[3] & 0x02) != 0;
            // Local mode takes precedence. With only remote mode set, the remote host and port are
            // shown in the local fields, and the remote fields are reset below.
            var serverText = localMode ? localHost : remoteMode ? remoteHost : string.Empty;
            var serverPort = BinaryPrimitives.ReadUInt16BigEndian(payload.AsSpan(19, 2));
            var remotePort = BinaryPrimitives.ReadUInt16BigEndian(payload.AsSpan(21, 2));
            var port = localMode ? serverPort : remotePort;
            localServerEnabledCheckBox.Checked = localMode || remoteMode;
            localServerHostTextBox.Text = serverText;
            // A zero port falls back to 3333, and the result is clamped to the control's range so
            // setting Value stays within bounds.
            localServerPortNumeric.Value = Math.Max(localServerPortNumeric.Minimum, Math.Min(localServerPortNumeric.Maximum, port == 0 ? 3333 : port));
            remoteServerEnabledCheckBox.Checked = false;
            remoteServerHostTextBox.Clear();
            remoteServerPortNumeric.Value = 3333;
            return true;
        }
        return false;
    }

    private string DescribeMcuWirelessStatus(byte[] payload)
    {
        // Anything other than a 21-byte version-1 payload is reported as unsupported, and the
        // backend status is reset to unknown.
        if (payload is not { Length: 21 } || payload[0] != 1)
        {
            SetBackendConnectionStatus("状态未知", Color.DimGray);
            return "MCU 无线状态格式不受当前 Host 支持。";
        }
        var phaseNames = new[] { "未启用", "初始化中", "准备中", "就绪", "故障", "链路丢失" };
        var serverNames = new[] { "未配置", "连接中", "在线", "等待重连" };
        // Phase or server codes outside the name tables are shown with their raw number instead of
        // indexing past the array.
        var phase = payload[2] < phaseNames.Length ? phaseNames[payload[2]] : $"未知({payload[2]})";
        var serverState = payload[5] < serverNames.Length ? serverNames[payload[5]] : $"未知({payload[5]})";
        var ip = $"{payload[8]}.{payload[9]}.{payload[10]}.{payload[11]}";
        var wifiReady = (payload[3] & 0x04) != 0;
        var revision = BinaryPrimitives.ReadUInt32BigEndian(payload.AsSpan(12, 4));
        var appliedRevision = BinaryPrimitives.ReadUInt32BigEndian(payload.AsSpan(16, 4));
        var lastError = payload[6];
        // The Wi-Fi-ready bit (0x04 of byte 3) takes priority over the phase. Phases 1–2 show as
        // connecting, 4–5 as failed with byte 6 added as an error code when nonzero, and the rest
        // as not connected.
        if (wifiReady)
        {
            connectionStatusLabel.Text = "Wi-Fi 已连接 · ESP IP " + ip + " · UART5 " + phase;
            connectionStatusLabel.ForeColor = Color.ForestGreen;
        }
        else if (payload[2] is 1 or 2)
        {
            connectionStatusLabel.Text = "Wi-Fi 正在连接 · UART5 " + phase;
            connectionStatusLabel.ForeColor = Color.DarkOrange;
        }
        else if (payload[2] is 4 or 5)
        {
            connectionStatusLabel.Text = "Wi-Fi 连接失败 · UART5 " + phase + (lastError == 0 ? string.Empty : $" · 错误 {lastError}");
            connectionStatusLabel.ForeColor = Color.Firebrick;
        }
        else
        {
            connectionStatusLabel.Text = "Wi-Fi 未连接 · UART5 " + phase;
            connectionStatusLabel.ForeColor = Color.DimGray;
        }
        // The backend label uses the host and port currently in the form, not values from the
        // payload.
        var serverHost = localServerEnabledCheckBox.Checked && !string.IsNullOrWhiteSpace(localServerHostTextBox.Text)
            ? $"{localServerHostTextBox.Text.Trim()}:{localServerPortNumeric.Value:0}"
            : "未设置地址";
        switch (payload[5])
        {
        case 2:
            SetBackendConnectionStatus("连接成功 · " + serverHost, Color.ForestGreen);
            break;
        case 1:
            SetBackendConnectionStatus("正在连接 · " + serverHost, Color.DarkOrange);
            break;
        case 3:
            SetBackendConnectionStatus("连接失败，等待重连 · " + serverHost + (lastError == 0 ? string.Empty : $" · 错误 {lastError}"), Color.Firebrick);
            break;
        default:
            SetBackendConnectionStatus("未设置或未连接", Color.DimGray);
            break;
        }
        // The two big-endian words from bytes 12 and 16 are shown side by side, for example 7/6.
        var applyLabel = $"配置修订 {revision}/{appliedRevision}";
        return $"MCU 无线状态：UART5 {phase}；Wi-Fi {(wifiReady ? "已连接 " + ip : "未就绪")}；Host通道 {serverState}；{applyLabel}。";
    }

    /// <summary>
    /// Builds an 18-byte header: version, mode bits, four string lengths, channel, BSSID flag and
    /// value, and the big-endian local and remote ports. The SSID, password, local host and remote
    /// host follow in that order.
    /// </summary>
    private byte[] BuildMcuNetworkProfile(string ssid, string password, DeviceNetworkSettings settings)
    {
        var ssidBytes = Encoding.UTF8.GetBytes(ssid);
        var passwordBytes = Encoding.UTF8.GetBytes(password);
        var hostBytes = Encoding.UTF8.GetBytes(settings.LocalServer.Host ?? string.Empty);
        var remoteHostBytes = Encoding.UTF8.GetBytes(settings.RemoteServer.Host ?? string.Empty);
        // The SSID must be 1–32 UTF-8 bytes and each host at most 63. The password must be empty
        // or 8–63 bytes, so a 5-byte password throws.
        if (ssidBytes.Length is < 1 or > 32 || passwordBytes.Length > 63 ||
            passwordBytes.Length is > 0 and < 8 || hostBytes.Length > 63 || remoteHostBytes.Length > 63)
        {
            throw new InvalidOperationException("Wi-Fi 或后台地址长度不符合 MCU 网络配置格式。");
        }
        var payload = new byte[18 + ssidBytes.Length + passwordBytes.Length + hostBytes.Length + remoteHostBytes.Length];
        payload[0] = 1; // ESP-MCU protocol version
        // Bit 0x80 is set only when the password is empty and the MCU reported a saved one. It
        // marks that the existing password is kept.
        payload[1] = (byte)((settings.LocalServer.Enabled ? 0x01 : 0) |
                            (settings.RemoteServer.Enabled ? 0x02 : 0) |
                            (passwordBytes.Length == 0 && _mcuSavedPasswordPresent ? 0x80 : 0));
        payload[2] = (byte)ssidBytes.Length;
        payload[3] = (byte)passwordBytes.Length;
        payload[4] = (byte)hostBytes.Length;
        payload[5] = (byte)remoteHostBytes.Length;
        var selectedChannel = GetSelectedChannel();
        // A picker value of 0 falls back to the saved channel.
        payload[6] = selectedChannel != 0 ? selectedChannel : _mcuSavedChannel;
        // The saved BSSID is sent only when it was valid and the outgoing channel equals the saved
        // one; otherwise bytes 8–13 stay zero.
        payload[7] = _mcuSavedBssidValid && payload[6] == _mcuSavedChannel ? (byte)1 : (byte)0;
        if (payload[7] != 0)
            Buffer.BlockCopy(_mcuSavedBssid, 0, payload, 8, 6);
        BinaryPrimitives.WriteUInt16BigEndian(payload.AsSpan(14, 2), settings.LocalServer.Port);
        BinaryPrimitives.WriteUInt16BigEndian(payload.AsSpan(16, 2), settings.RemoteServer.Port);
        var offset = 18;
        ssidBytes.CopyTo(payload, offset);
        offset += ssidBytes.Length;
        passwordBytes.CopyTo(payload, offset);
        offset += passwordBytes.Length;
        hostBytes.CopyTo(payload, offset);
        offset += hostBytes.Length;
        remoteHostBytes.CopyTo(payload, offset);
        return payload;
    }

    /// <summary>
    /// The host's TCP table is checked only in one case: the local server is enabled, its host
    /// parses as an IP that is loopback or one of this machine's IPv4 addresses, and the ESP
    /// address is not 0.0.0.0. A match needs an established connection from the server address and
    /// port to the ESP. A match shows green and no match shows red; otherwise the ESP's own report
    /// is shown in orange.
    /// </summary>
    private static (string Text, Color Color) VerifyServerConnection(EspProvisioningProfile profile, IPAddress espAddress)
    {
        var server = profile.Servers.LocalServer;
        var socketText = FormatServerSocket(server);
        if (server.Enabled && IPAddress.TryParse(server.Host, out var serverAddress) &&
            (IPAddress.IsLoopback(serverAddress) ||
             GetLocalIpv4Addresses().Contains(serverAddress.ToString())) &&
            !espAddress.Equals(IPAddress.Any))
        {
            try
            {
                var serverOnHost = IPGlobalProperties.GetIPGlobalProperties().GetActiveTcpConnections()
                    .Any(connection => connection.State == TcpState.Established &&
                                       connection.LocalEndPoint.Address.Equals(serverAddress) &&
                                       connection.LocalEndPoint.Port == server.Port &&
                                       connection.RemoteEndPoint.Address.Equals(espAddress));
                return serverOnHost
                    ? ("Host 已确认 TCP 连接 · " + socketText + "（MCU 上线请看机器列表）", Color.ForestGreen)
                    : (profile.ServerSocketConnected ? "状态不一致：ESP 报告已连接，Host 未检测到 TCP 连接 · " + socketText : "未连接Server Socket · " + socketText, Color.Firebrick);
            }
            catch (NetworkInformationException)
            {
                // If the TCP table cannot be read, the ESP's own report is shown instead, in
                // orange.
                return ("Host TCP 状态查询失败；ESP 回报" + (profile.ServerSocketConnected ? "已连接" : "未连接") + " · " + socketText,
                    Color.DarkOrange);
            }
        }
        return ("ESP 回报" + (profile.ServerSocketConnected ? "已连接Server Socket" : "未连接Server Socket") + " · " + socketText,
            Color.DarkOrange);
    }
}
