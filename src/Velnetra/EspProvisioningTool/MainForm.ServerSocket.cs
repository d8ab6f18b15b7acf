/*
 * Builds and runs the form's Server Socket section, where the ESP device's TCP server target is
 * set and tested. It can run a local test TCP server (`_testServer`) or detect another process
 * already listening on the configured port. `SaveAndConnectServerAsync` first brings the ESP onto
 * Wi-Fi if it reports no AP link. It then stages the server settings, has the ESP test the TCP
 * connection, and commits to flash only after that test succeeds. The client drop-down is shared
 * state with two meanings: `TcpBridgeClientInfo` items are sockets owned by `_testServer`, while
 * plain strings are display-only connections held by an external service. `SendBusinessDataAsync`
 * tells them apart by item type. Server events can arrive off the UI thread, so they reach the
 * form through `UiInvoke`.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using Velnetra.EspProvisioning;

namespace Velnetra.EspProvisioningTool;

public partial class MainForm : Form
{
    private void InitializeTcpServerUi()
    {
        // The panel has three rows. Row 0 holds the client combo across columns 1–6 and the toggle
        // button in column 7. Row 1 holds the send text across columns 1–5, the HEX box in column
        // 6 and the send button in column 7. Row 2 holds the self-test button across columns 1–7.
        TableLayoutPanel panel = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 8,
            RowCount = 3,
            Padding = new Padding(6)
        };
        panel.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 90f));
        // The two Percent columns (32 and 68) split whatever width is left after the fixed
        // columns, so the middle area grows with the window.
        panel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 32f));
        panel.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 42f));
        panel.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 78f));
        panel.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 92f));
        panel.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 58f));
        panel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 68f));
        panel.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 110f));
        panel.RowStyles.Add(new RowStyle(SizeType.Absolute, 34f));
        panel.RowStyles.Add(new RowStyle(SizeType.Absolute, 28f));
        panel.RowStyles.Add(new RowStyle(SizeType.Absolute, 34f));

        _saveAndConnectServer = CreateMcuActionButton("保存并连接 Server", Color.FromArgb(28, 112, 201));
        _toggleListener = CreateMcuActionButton("开启服务", Color.FromArgb(93, 106, 120));
        _serverClients = new ComboBox { Dock = DockStyle.Fill, DropDownStyle = ComboBoxStyle.DropDownList };

        _businessSend = new TextBox { Dock = DockStyle.Fill, PlaceholderText = "输入HOST-MCU业务报文；十六进制示例：55 AA ..." };
        _businessSendHex = new CheckBox { Text = "HEX", Checked = true, Anchor = AnchorStyles.Left, AutoSize = true };
        _sendBusiness = CreateMcuActionButton("发送业务报文", Color.FromArgb(36, 126, 82));
        _duplexSelfTest = CreateMcuActionButton("双向透传自检（电脑模拟 MCU）", Color.FromArgb(113, 72, 170));

        AddServerLabel(panel, "ESP连接", 0, 0);
        panel.Controls.Add(_serverClients, 1, 0);
        panel.SetColumnSpan(_serverClients, 6);
        panel.Controls.Add(_toggleListener, 7, 0);

        AddServerLabel(panel, "发送", 0, 1);
        panel.Controls.Add(_businessSend, 1, 1);
        panel.SetColumnSpan(_businessSend, 5);
        panel.Controls.Add(_businessSendHex, 6, 1);
        panel.Controls.Add(_sendBusiness, 7, 1);
        panel.Controls.Add(_duplexSelfTest, 1, 2);
        panel.SetColumnSpan(_duplexSelfTest, 7);

        // This sets the existing settings row's height and places the save-and-connect button in
        // columns 3–4 beside the narrowed status label.
        serverSettingsLayoutPanel.RowStyles[2].Height = 36;
        serverSettingsLayoutPanel.SetColumnSpan(backendConnectionStatusLabel, 3);
        serverSettingsLayoutPanel.Controls.Add(_saveAndConnectServer, 3, 2);
        serverSettingsLayoutPanel.SetColumnSpan(_saveAndConnectServer, 2);
        serverSettingsLayoutPanel.RowCount = 4;
        // 108 equals the inner panel's rows (34 + 28 + 34 = 96) plus its 6 px padding on top and
        // bottom, so the new row fits the panel without clipping.
        serverSettingsLayoutPanel.RowStyles.Add(new RowStyle(SizeType.Absolute, 108f));
        serverSettingsLayoutPanel.Controls.Add(panel, 0, 3);
        serverSettingsLayoutPanel.SetColumnSpan(panel, 5);

        contentLayoutPanel.SuspendLayout();
        // The log box is removed and re-added at row 3 so it stays the last row after the row
        // styles are rebuilt.
        contentLayoutPanel.Controls.Remove(logGroupBox);
        contentLayoutPanel.RowCount = 4;
        contentLayoutPanel.RowStyles.Clear();
        // The four fixed rows add up to 160 + 326 + 264 + 150 = 900 px. Together with
        // `AutoScrollMinSize`, this makes the content scroll rather than shrink when the window is
        // smaller.
        contentLayoutPanel.RowStyles.Add(new RowStyle(SizeType.Absolute, 160f));
        contentLayoutPanel.RowStyles.Add(new RowStyle(SizeType.Absolute, 326f));
        contentLayoutPanel.RowStyles.Add(new RowStyle(SizeType.Absolute, 264f));
        contentLayoutPanel.RowStyles.Add(new RowStyle(SizeType.Absolute, 150f));
        contentLayoutPanel.Controls.Add(logGroupBox, 0, 3);
        contentLayoutPanel.AutoScroll = true;
        contentLayoutPanel.AutoScrollMargin = new Size(0, 12);
        contentLayoutPanel.AutoScrollMinSize = new Size(0, 944);
        contentLayoutPanel.ResumeLayout(performLayout: true);
        ClientSize = new Size(900, 700);
        MinimumSize = new Size(760, 520);

        _saveAndConnectServer.Click += async (_, _) => await SaveAndConnectServerAsync();
        _toggleListener.Click += async (_, _) => await ToggleServerListenerAsync();
        _sendBusiness.Click += async (_, _) => await SendBusinessDataAsync();
        _duplexSelfTest.Click += async (_, _) => await OpenDuplexSelfTestWindowAsync();
        localServerHostTextBox.TextChanged += (_, _) => RefreshExistingListenerStatus();
        localServerPortNumeric.ValueChanged += (_, _) => RefreshExistingListenerStatus();
        // `_testServer` raises `Log` and `ClientsChanged` from its own context, so both handlers
        // go through `UiInvoke` before touching controls.
        _testServer.Log += message => UiInvoke(() => AppendLog(message));
        _testServer.ClientsChanged += () => UiInvoke(RefreshServerClients);
        FormClosed += async (_, _) => await _testServer.DisposeAsync();
        // Called once at the end so that a listener already running on the configured host and
        // port shows up as soon as the form opens.
        RefreshExistingListenerStatus();
    }

    private async Task SaveAndConnectServerAsync()
    {
        // Either an MCU exchange or a connected serial client must exist before any ESP command is
        // sent.
        if (_mcuExchange is null && _serialClient?.IsConnected != true)
        {
            ProvisioningMessageBox.Show(this, "请先点击“自动检测 ESP”连接串口。", "尚未连接 ESP", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        if (!TryReadDeviceSettings(out DeviceNetworkSettings settings, out string error) || !settings.LocalServer.Enabled)
        {
            // If the settings read fails, or the server is disabled, the reader's error text is
            // shown; when that text is empty, a generic prompt is shown instead.
            ProvisioningMessageBox.Show(this, error.Length > 0 ? error : "请填写并启用 Server Socket。", "Server 设置无效", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        // The 100 s budget covers the optional 70 s Wi-Fi recovery plus the stage, test and commit
        // steps.
        await RunOperationAsync("保存并连接 Server", TimeSpan.FromSeconds(100), async token =>
        {
            ServerEndpointSettings server = settings.LocalServer;
            string endpoint = $"{server.Host}:{server.Port}";
            EspSerialProvisioningClient client = RequireSerialClient();
            EspProvisioningProfile profile = await client.TryGetProvisioningProfileAsync(token);
            // When the profile can't be read (null) or shows no AP link, Wi-Fi is restored first,
            // because the ESP cannot reach the server without it.
            if (profile?.AccessPointConnected != true)
            {
                string ssid = ssidComboBox.Text.Trim();
                string password = passwordTextBox.Text;
                if (string.IsNullOrWhiteSpace(ssid))
                {
                    throw new InvalidOperationException("ESP 尚未连接 AP，请先选择或输入 Wi-Fi 名称。");
                }
                // An empty password box does not mean an open network when the ESP reports a
                // stored password; in that case the stored password from the profile is reused.
                if (string.IsNullOrEmpty(password) && profile?.PasswordPresent == true)
                {
                    password = profile.Password;
                }
                if (string.IsNullOrEmpty(password) && profile?.PasswordPresent == true)
                {
                    throw new InvalidOperationException("ESP 尚未连接 AP，并且界面中没有可用的 Wi-Fi 密码。");
                }
                WifiScanResult target = BuildCurrentWifiTarget(ssid);
                SetBackendConnectionStatus("ESP未连接AP，正在先连接 " + ssid, System.Drawing.Color.DarkOrange);
                AppendLog($"[保存并连接 Server] ESP 当前未连接 AP；" +
                          $"先恢复 Wi-Fi {ssid}，成功后再测试 {endpoint}。");
                var progress = new Progress<EspStatus>(UpdateWifiProgress);
                System.Net.IPAddress wifiAddress = await client.ConfigureWifiAsync(
                    ssid,
                    password,
                    TimeSpan.FromSeconds(70),
                    token,
                    progress,
                    target,
                    false);
                AppendLog($"[ESP-MCU配网协议] Wi-Fi 已恢复，Station IP {wifiAddress}；继续测试 Server Socket。");
            }
            SetBackendConnectionStatus("正在测试 ESP → " + endpoint, System.Drawing.Color.DarkOrange);
            // Only a literal IP address is checked against this machine. A host name skips the
            // local-listener handling and goes straight to staging.
            if (System.Net.IPAddress.TryParse(server.Host, out System.Net.IPAddress? listenerAddress))
            {
                bool localTarget = System.Net.IPAddress.IsLoopback(listenerAddress) ||
                                   GetLocalIpv4Addresses().Contains(listenerAddress.ToString(), StringComparer.Ordinal);
                if (localTarget)
                {
                    // If any process already listens on this port, it is shown rather than started
                    // again. The in-app test server is auto-started only when no MCU exchange is
                    // active.
                    if (TryFindExistingListener(listenerAddress, server.Port, out System.Net.IPEndPoint existing))
                    {
                        ShowExistingListener(listenerAddress, server.Port, existing);
                    }
                    else if (_mcuExchange is null)
                    {
                        _testServer.Start(listenerAddress, server.Port);
                        _toggleListener.Text = "停止服务";
                        AppendLog($"[Server Socket] 已自动开启测试服务 {endpoint}。");
                    }
                }
            }
            // The order matters. The settings are staged, then tested, and an exception on test
            // failure stops the method before `CommitNetworkAsync`, so a target that can't be
            // reached is never written to flash.
            await client.StageDeviceSettingsAsync(settings, token);
            AppendLog($"[ESP-MCU配网协议] 已下发 Server Socket {endpoint}，正在测试连接。");
            if (!await client.TestBackendAsync(token))
            {
                throw new InvalidOperationException($"ESP 已连接 AP，但无法建立到 {endpoint} 的 TCP 连接。请检查地址、端口、服务状态和 AP 客户端隔离。");
            }
            SetBackendConnectionStatus($"ESP测试连接成功 · {endpoint}，正在保存", System.Drawing.Color.ForestGreen);
            await client.CommitNetworkAsync(token);
            // On the MCU path, the Wi-Fi record is saved locally and the MCU completion flow
            // reports the result, so the message box below is skipped.
            if (_mcuExchange is not null)
            {
                SaveLocalWifiRecord(ssidComboBox.Text.Trim(), passwordTextBox.Text);
                await CompleteMcuSaveAsync("配置已保存 · " + endpoint + "；等待 ESP 重启连接",
                    "ESP 已确认配置写入 Flash，将重启并连接 " + endpoint + "。连接结果以实时状态为准。");
                return;
            }
            SetBackendConnectionStatus($"已保存 · {endpoint}；等待ESP重连", System.Drawing.Color.ForestGreen);
            AppendLog($"[ESP-MCU配网协议] Server Socket 已保存到 ESP Flash；ESP 正在重启并主动连接 {endpoint}。");
            ProvisioningMessageBox.Show(
                this,
                $"Server Socket 已保存到 ESP Flash。\n\nESP 将重启并主动连接：{endpoint}",
                "Server 配置完成",
                MessageBoxButtons.OK,
                MessageBoxIcon.Information);
        }, true);
    }

    /// <summary>
    /// 保存 Wi-Fi 时把配网页面确定的 AP 一并写给 ESP，避免 ESP 再做一次
    /// SSID 扫描。ESP 仍会用当前 SSID/BSSID 动态确认信道；此处仅保存无歧义的
    /// AP 身份、安全类型和用户选定信道。
    /// </summary>
    private WifiScanResult BuildCurrentWifiTarget(string ssid)
    {
        // A selection in the scan list takes priority over the combo's selected item. Either is
        // dropped if its SSID doesn't exactly (ordinally, case-sensitively) match the typed SSID.
        WifiChoice selected = wifiNetworksListView.SelectedItems.Count > 0
            ? wifiNetworksListView.SelectedItems[0].Tag as WifiChoice
            : ssidComboBox.SelectedItem as WifiChoice;
        if (selected is not null && !string.Equals(selected.Ssid, ssid, StringComparison.Ordinal))
        {
            selected = null;
        }

        // A channel of 0 means no manual choice. For example, a scanned AP on channel 6 with
        // selected channel 0 stays on 6, while a selected channel 11 overrides it.
        byte channel = GetSelectedChannel();
        if (selected is not null)
        {
            return new WifiScanResult(
                selected.Ssid,
                selected.Rssi,
                selected.Encryption,
                channel == 0 ? selected.Channel : channel,
                selected.Bssid);
        }
        // Without a matching scan entry, a minimal target (RSSI 0, encryption 0, empty BSSID) is
        // built only for channels 1–14; otherwise null is returned and no target is passed on.
        return channel is >= 1 and <= 14 ? new WifiScanResult(ssid, 0, 0, channel, string.Empty) : null;
    }

    private async Task ToggleServerListenerAsync()
    {
        // Stopping re-enables the device settings, which were locked while the server ran so that
        // the host and port could not change under a live listener.
        if (_testServer.IsListening)
        {
            await _testServer.StopAsync();
            _toggleListener.Text = "开启服务";
            SetDeviceSettingsEnabled(true);
            SetBackendConnectionStatus("服务未开启", System.Drawing.Color.DimGray);
            return;
        }
        try
        {
            if (!localServerEnabledCheckBox.Checked)
            {
                throw new InvalidOperationException("请先启用 Server Socket。");
            }
            if (!System.Net.IPAddress.TryParse(localServerHostTextBox.Text.Trim(), out System.Net.IPAddress address))
            {
                throw new InvalidOperationException("Server IP 必须是本机 IPv4 地址。");
            }
            string[] localAddresses = GetLocalIpv4Addresses().ToArray();
            // The address must be loopback or one of this machine's non-loopback IPv4 addresses.
            // The list is materialized once because it is used both for this check and for the
            // error text.
            if (!System.Net.IPAddress.IsLoopback(address) && !localAddresses.Contains(address.ToString(), StringComparer.Ordinal))
            {
                throw new InvalidOperationException($"{address} 不是本机当前可用的 IPv4 地址。可用地址：{string.Join("、", localAddresses)}");
            }
            int port = (int)localServerPortNumeric.Value;
            // If another listener holds the port, it is reported and nothing is started, which
            // avoids a bind conflict.
            if (TryFindExistingListener(address, port, out System.Net.IPEndPoint existing))
            {
                ShowExistingListener(address, port, existing);
                return;
            }
            _testServer.Start(address, port);
            _toggleListener.Text = "停止服务";
            SetDeviceSettingsEnabled(false);
            SetBackendConnectionStatus($"服务运行中 {address}:{port}；等待ESP连接", System.Drawing.Color.ForestGreen);
        }
        catch (Exception exception)
        {
            ProvisioningMessageBox.Show(this, "Server Socket启动失败：" + exception.Message, "服务启动失败",
                MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    private void RefreshExistingListenerStatus()
    {
        // Skipped while the own server runs, because its state comes from `RefreshServerClients`.
        // The null check covers calls made before the toggle button exists.
        if (_testServer.IsListening || _toggleListener is null)
        {
            return;
        }
        if (!System.Net.IPAddress.TryParse(localServerHostTextBox.Text.Trim(), out System.Net.IPAddress configuredAddress))
        {
            return;
        }
        int port = (int)localServerPortNumeric.Value;
        if (TryFindExistingListener(configuredAddress, port, out System.Net.IPEndPoint existing))
        {
            ShowExistingListener(configuredAddress, port, existing);
        }
        else
        {
            _toggleListener.Text = "开启服务";
            SetBackendConnectionStatus("服务未开启", System.Drawing.Color.DimGray);
        }
    }

    private void ShowExistingListener(System.Net.IPAddress configuredAddress, int port,
        System.Net.IPEndPoint existingListener)
    {
        _toggleListener.Text = "服务已开启";
        System.Net.IPEndPoint[] connectedClients = FindExistingServiceClients(configuredAddress, port);
        string connectionState = connectedClients.Length == 0
            ? "等待ESP连接"
            : "已连接ESP " + string.Join("、", connectedClients.Select(item => item.ToString()));
        string status = $"本机已有服务运行于 {existingListener}；{connectionState}";
        // The comparison runs before the label is updated, so the log line is written only when
        // the status text actually changes and not on every host or port edit.
        bool statusChanged = !string.Equals(backendConnectionStatusLabel.Text, status, StringComparison.Ordinal);
        SetBackendConnectionStatus(status, connectedClients.Length == 0
            ? System.Drawing.Color.DarkOrange
            : System.Drawing.Color.ForestGreen);

        // 这些连接由后台服务拥有。配网工具只能显示连接状态，不得把 Listener Stream
        // 误当作业务 Socket，否则“发送”会制造第二条 ESP 连接。
        _serverClients.BeginUpdate();
        _serverClients.Items.Clear();
        // The items are plain strings, not `TcpBridgeClientInfo`. `SendBusinessDataAsync` relies
        // on this to refuse sending on these connections.
        _serverClients.Items.AddRange(connectedClients
            .Select(item => (object)$"后台服务 · {item}")
            .ToArray());
        _serverClients.EndUpdate();
        if (_serverClients.Items.Count > 0)
        {
            _serverClients.SelectedIndex = 0;
        }
        if (statusChanged)
        {
            AppendLog($"[Server Socket] {status}；ESP目标 {configuredAddress}:{port}。");
        }
    }

    /// <summary>
    /// 从操作系统 TCP 表读取当前已建立连接。不能侦听、接受或关闭这些
    /// 连接；它们分别属于后台服务和 ESP 固件拥有的 Socket。
    /// </summary>
    private static System.Net.IPEndPoint[] FindExistingServiceClients(
        System.Net.IPAddress configuredAddress, int port)
    {
        return System.Net.NetworkInformation.IPGlobalProperties.GetIPGlobalProperties()
            .GetActiveTcpConnections()
            .Where(connection =>
                connection.State == System.Net.NetworkInformation.TcpState.Established &&
                connection.LocalEndPoint.Port == port &&
                connection.LocalEndPoint.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork &&
                (connection.LocalEndPoint.Address.Equals(configuredAddress) ||
                 configuredAddress.Equals(System.Net.IPAddress.Any)))
            .Select(connection => connection.RemoteEndPoint)
            .Distinct()
            .OrderBy(endpoint => endpoint.Address.ToString(), StringComparer.Ordinal)
            .ThenBy(endpoint => endpoint.Port)
            .ToArray();
    }

    private static bool TryFindExistingListener(System.Net.IPAddress configuredAddress, int port, out System.Net.IPEndPoint existingListener)
    {
        var properties = System.Net.NetworkInformation.IPGlobalProperties.GetIPGlobalProperties();
        // Mono lists every TCP socket as a listener, TIME_WAIT ones too; its connection table
        // marks the real listeners.
        existingListener = (Type.GetType("Mono.Runtime") is null
                ? properties.GetActiveTcpListeners()
                : properties.GetActiveTcpConnections()
                    .Where(connection => connection.State == System.Net.NetworkInformation.TcpState.Listen)
                    .Select(connection => connection.LocalEndPoint))
            .FirstOrDefault(endpoint => endpoint.Port == port &&
                endpoint.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork &&
                (endpoint.Address.Equals(System.Net.IPAddress.Any) ||
                 endpoint.Address.Equals(configuredAddress)));
        return existingListener is not null;
    }

    private async Task SendBusinessDataAsync()
    {
        // There are three cases. A `TcpBridgeClientInfo` item is sent to. A string item belongs to
        // an external service and only its ownership is explained. An empty selection means there
        // is no client at all.
        if (_serverClients.SelectedItem is not TcpBridgeClientInfo client)
        {
            string message = _serverClients.SelectedItem is string ? "该ESP连接由后台服务管理，配网工具只能显示连接状态；业务发送请在机器农场/HOST中进行。" : "当前没有已连接的ESP Client Socket。";
            ProvisioningMessageBox.Show(
                this,
                    message,
                "无法发送",
                MessageBoxButtons.OK,
                MessageBoxIcon.Information);
            return;
        }

        try
        {
            // With HEX checked, the text is parsed by `ParseHex`; otherwise it is sent as UTF-8
            // bytes. Parse errors and send errors both end in the error box.
            byte[] payload = _businessSendHex.Checked
                ? ParseHex(_businessSend.Text)
                : System.Text.Encoding.UTF8.GetBytes(_businessSend.Text);
            await _testServer.SendAsync(client.Id, payload, _lifetime.Token);
        }
        catch (Exception exception)
        {
            ProvisioningMessageBox.Show(
                this,
                exception.Message,
                "发送失败",
                MessageBoxButtons.OK,
                MessageBoxIcon.Error);
        }
    }

    private void RefreshServerClients()
    {
        // The list is rebuilt on every change, so the previous selection is restored by client
        // `Id`. If that client is gone, the first client is selected.
        Guid? selected = (_serverClients.SelectedItem as TcpBridgeClientInfo)?.Id;
        var clients = _testServer.GetClients().ToArray();
        _serverClients.BeginUpdate();
        _serverClients.Items.Clear();
        _serverClients.Items.AddRange(clients);
        _serverClients.EndUpdate();
        int selectedIndex = selected is null
            ? -1
            : Array.FindIndex(clients, item => item.Id == selected.Value);
        if (clients.Length > 0)
        {
            _serverClients.SelectedIndex = selectedIndex >= 0 ? selectedIndex : 0;
        }
        if (_testServer.IsListening)
        {
            string endpoint = $"{localServerHostTextBox.Text.Trim()}:{localServerPortNumeric.Value:0}";
            SetBackendConnectionStatus(
                clients.Length == 0
                    ? $"服务运行中 {endpoint}；等待ESP连接"
                    : $"服务运行中 {endpoint}；已连接 {clients.Length} 个ESP",
                clients.Length == 0 ? System.Drawing.Color.DarkOrange : System.Drawing.Color.ForestGreen);
        }
    }

    /// <summary>
    /// Uses the non-blocking `BeginInvoke` when called off the UI thread, and does nothing once the
    /// form is disposed.
    /// </summary>
    private void UiInvoke(Action action)
    {
        if (IsDisposed)
        {
            return;
        }
        if (InvokeRequired)
        {
            BeginInvoke(action);
        }
        else
        {
            action();
        }
    }

    private static IEnumerable<string> GetLocalIpv4Addresses()
    {
        // Returns distinct, ordinally sorted IPv4 addresses from interfaces that are up, excluding
        // loopback. The query is lazy, so each enumeration reads the interfaces again.
        return System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces()
            .Where(item => item.OperationalStatus == System.Net.NetworkInformation.OperationalStatus.Up)
            .SelectMany(item => item.GetIPProperties().UnicastAddresses)
            .Where(item => item.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork &&
                           !System.Net.IPAddress.IsLoopback(item.Address))
            .Select(item => item.Address.ToString())
            .Distinct(StringComparer.Ordinal)
            .OrderBy(item => item, StringComparer.Ordinal);
    }

    private static string FindDefaultServerIpv4Address()
    {
        // Besides loopback, this also excludes tunnel interfaces and `169.254.` link-local
        // addresses. Candidates are ranked by `ScoreServerInterface`, with ties broken by address
        // text, and the result is null when none remain.
        return System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces()
            .Where(item => item.OperationalStatus == System.Net.NetworkInformation.OperationalStatus.Up &&
                           item.NetworkInterfaceType != System.Net.NetworkInformation.NetworkInterfaceType.Loopback &&
                           item.NetworkInterfaceType != System.Net.NetworkInformation.NetworkInterfaceType.Tunnel)
            .SelectMany(item => item.GetIPProperties().UnicastAddresses
                .Where(address => address.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork &&
                                  !System.Net.IPAddress.IsLoopback(address.Address) &&
                                  !address.Address.ToString().StartsWith("169.254.", StringComparison.Ordinal))
                .Select(address => new
                {
                    Address = address.Address.ToString(),
                    Score = ScoreServerInterface(item, address.Address)
                }))
            .OrderByDescending(item => item.Score)
            .ThenBy(item => item.Address, StringComparer.Ordinal)
            .Select(item => item.Address)
            .FirstOrDefault();
    }
}
