/*
 * Drives the Wi-Fi provisioning workflow of the main form: it reads SSID, channel, password and
 * server settings from the controls and sends them to the ESP as device commands. Each command
 * runs through RunOperationAsync, which allows one operation at a time using _busy. That method
 * ties a per-operation timeout to the form's lifetime token and opens and releases the MCU session
 * around the work. It also turns cancellation, timeouts and failures into log lines, status text
 * or dialogs. The code works in two modes: a direct serial client when _mcuExchange is null, or a
 * bridged MCU exchange. The mode decides which guards apply, whether results are saved locally,
 * how errors are shown, and which controls SetBusy unlocks.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Globalization;
using System.Net;
using System.Runtime.InteropServices;
using Velnetra.EspProvisioning;
using Velnetra.EspProvisioningTool;
using Thread = System.Threading.Thread;

namespace Velnetra.EspProvisioningTool
{
    public partial class MainForm : Form
    {
        /// <summary>
        /// Tests and commits the chosen network. In direct mode a success also stores the password
        /// and last SSID. In MCU mode a success only marks Wi-Fi as tested, which enables the
        /// separate save button.
        /// </summary>
        private async Task ConfigureWifiAsync()
        {
            DeviceNetworkSettings? deviceSettings;
            // Cleared before any early return, so the save-Wi-Fi button stays disabled until a
            // fresh test succeeds.
            _mcuWifiReady = false;
            // The guard passes when an MCU exchange exists or the serial client reports a
            // connection; only the direct mode with no link stops here.
            if (_mcuExchange is null && _serialClient?.IsConnected != true)
            {
                ProvisioningMessageBox.Show(this,
                    _mcuExchange is null ? "请先连接 ESP 调试串口。" : "UART5 尚未收到 ESP 应答，请点击查询配网参数重试。",
                    "尚未连接 ESP", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            // A row selected in the scan list wins over the combo box's selected item.
            var selected = wifiNetworksListView.SelectedItems.Count > 0 ? wifiNetworksListView.SelectedItems[0].Tag as WifiChoice : ssidComboBox.SelectedItem as WifiChoice;
            var typedSsid = ssidComboBox.Text.Trim();
            // The pick is dropped when the typed name differs under ordinal, case-sensitive
            // comparison. Example: picking "Lab" and then typing "Lab2" gives selected null and
            // ssid "Lab2", so it is handled as a manual network.
            if (selected is not null && !string.Equals(selected.Ssid, typedSsid, StringComparison.Ordinal))
            {
                selected = null;
            }

            var ssid = selected?.Ssid ?? typedSsid;
            var selectedChannel = GetSelectedChannel();
            // A null target means a plain SSID test. With no pick and manual channel 6, the target
            // has RSSI 0, encryption 0, channel 6 and an empty BSSID. With a pick, its scan data
            // is kept, and a non-zero manual channel replaces the scanned one.
            var selectedNetwork = selected is null
                ? selectedChannel == 0 ? null : new WifiScanResult(ssid, 0, 0, selectedChannel, string.Empty)
                : new WifiScanResult(selected.Ssid, selected.Rssi, selected.Encryption,
                    selectedChannel == 0 ? selected.Channel : selectedChannel, selected.Bssid);
            if (string.IsNullOrWhiteSpace(ssid))
            {
                ProvisioningMessageBox.Show(this, "请从列表选择或手工输入 Wi-Fi 名称。", "缺少 Wi-Fi 名称", MessageBoxButtons.OK, MessageBoxIcon.Information);
                ssidComboBox.Focus();
                return;
            }

            var password = passwordTextBox.Text;
            // Settings are always read, but an invalid result blocks the operation only in direct
            // mode; in MCU mode the error is ignored.
            var deviceSettingsValid = TryReadDeviceSettings(out deviceSettings, out var deviceSettingsError);
            if (_mcuExchange is null && !deviceSettingsValid)
            {
                ProvisioningMessageBox.Show(this, deviceSettingsError, "设备网络设置无效", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            // The 85 s budget covers opening the MCU session, staging settings and the 70 s Wi-Fi
            // test passed below, so the inner call times out first.
            await RunOperationAsync("连接并保存 Wi-Fi", TimeSpan.FromSeconds(85), async token =>
            {
                // The logged translation depends on whether a specific target (BSSID or channel)
                // is sent.
                LogProtocolTranslation("NETWORK_CONFIG_COMMIT", selectedNetwork is null
                    ? "SET_SERVER(0x09) + TEST_WIFI(0x03) + SAVE_CONFIG(0x05)"
                    : "SET_SERVER(0x09) + TEST_WIFI_TARGET(0x08) + SAVE_CONFIG(0x05)");
                AppendLog("正在向 ESP 发送网络：" + ssid);
                var serverSettingsSupported = true;
                try
                {
                    // Settings are staged only in direct mode, where deviceSettings is known to be
                    // valid because of the check above.
                    if (_mcuExchange is null)
                    {
                        await _serialClient!.StageDeviceSettingsAsync(deviceSettings!, token);
                    }
                    AppendLog("服务器设置已写入影子配置，等待 Wi-Fi 测试成功后提交。");
                }
                catch (InvalidOperationException ex) when (ex.Message.Contains("不支持此 TLV", StringComparison.Ordinal))
                {
                    // When older firmware rejects the settings TLV, provisioning continues with
                    // Wi-Fi only; this flag changes the final summary.
                    serverSettingsSupported = false;
                    AppendLog("检测到旧版 ESP 固件：本次跳过服务器设置，仅测试 Wi-Fi 配网。");
                }
                if (selectedNetwork is not null)
                {
                    AppendLog(string.IsNullOrWhiteSpace(selectedNetwork.Bssid)
                        ? $"手工指定信道 {selectedNetwork.Channel}；ESP 将按 SSID 在该信道连接。"
                        : $"锁定目标：{selectedNetwork.Bssid}，信道 {selectedNetwork.Channel}。");
                }
                connectionStatusLabel.Text = "正在提交网络 · " + ssid;
                connectionStatusLabel.ForeColor = Color.FromArgb(190, 112, 0);
                // Clearing the last status makes the first progress report always reach the log.
                _lastProgressStatus = null;
                // Progress<T> posts reports to the synchronization context captured here, so
                // UpdateWifiProgress runs on the UI thread.
                var progress = new Progress<EspStatus>(UpdateWifiProgress);
                // The final argument is true only in direct mode; in MCU mode the call is followed
                // by the early return below instead of the local save.
                var stationAddress = await RequireSerialClient().ConfigureWifiAsync(ssid, password,
                    TimeSpan.FromSeconds(70), token, progress, selectedNetwork, _mcuExchange is null);
                if (_mcuExchange is not null)
                {
                    // Set before returning so that SetBusy(false) in RunOperationAsync's finally
                    // block enables the save-Wi-Fi button.
                    _mcuWifiReady = true;
                    connectionStatusLabel.Text = $"Wi-Fi 已连接 · {stationAddress} · 尚未保存";
                    AppendLog("Wi-Fi 测试成功。可单独保存 Wi-Fi，或填写后台后保存服务器设置。");
                    return;
                }
                connectionStatusLabel.Text = $"配置成功 · Station 地址 {stationAddress}";
                connectionStatusLabel.ForeColor = Color.ForestGreen;
                AppendLog($"配置成功，ESP 已保存网络，Station 地址：{stationAddress}");
                // The device has already saved the network, so a failure in the local password
                // store is only logged and does not fail the operation.
                try
                {
                    _passwordStore.Save(ssid, password);
                    _passwordSsid = ssid;
                    _historyStore.SaveLastSsid(_connectedEspIdentity, ssid);
                    AppendLog("Wi-Fi 密码已明文保存到中央数据库，可随数据库复制到其他电脑。");
                }
                catch (Exception saveException)
                {
                    AppendLog("Wi-Fi 已连接，但中央数据库密码保存失败：" + saveException.Message);
                }
                var result = serverSettingsSupported ? "Wi-Fi 与服务器配置成功！" : "Wi-Fi 配置成功！\n\n当前为旧固件兼容测试，服务器设置未写入。";
                // The reported TCP port is the fixed value 3333, not a value read from the device.
                ProvisioningMessageBox.Show(this, $"{result}\n\nESP 地址：{stationAddress}\nTCP 串口端口：3333",
                        "配置完成", MessageBoxButtons.OK, MessageBoxIcon.Information);
            });
        }

        private async Task ClearConfigurationAsync()
        {
            // The default button is No (Button2), so pressing Enter does not clear the
            // configuration.
            if (ProvisioningMessageBox.Show(this, "将清除 ESP 中保存的路由器名称和密码，并返回串口配置待机。是否继续？",
                    "清除网络配置", MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) != DialogResult.Yes)
            {
                return;
            }

            await RunOperationAsync("清除网络配置", TimeSpan.FromSeconds(12), async token =>
            {
                LogProtocolTranslation("NETWORK_CONFIG_CLEAR", "CLEAR_CONFIG(0x06)");
                // Both flags are reset before the command is sent, so even if it fails,
                // SetBusy(false) re-locks the MCU-mode controls.
                _mcuWifiReady = false;
                _mcuConfigurationUnlocked = false;
                await RequireSerialClient().ClearConfigurationAndRestartAsync(token);
                connectionStatusLabel.Text = "配置已清除，ESP 正在重启";
                connectionStatusLabel.ForeColor = Color.FromArgb(190, 112, 0);
                // Both server endpoints are reset to disabled, with an empty host and port 3333.
                ApplyDeviceSettings(new DeviceNetworkSettings(new ServerEndpointSettings(false, string.Empty, 3333), new ServerEndpointSettings(false, string.Empty, 3333)));
                // History is removed only when the ESP identity is known.
                if (!string.IsNullOrWhiteSpace(_connectedEspIdentity))
                {
                    _historyStore.RemoveDevice(_connectedEspIdentity!);
                }
                ssidComboBox.Text = string.Empty;
                AppendLog("网络配置已清除。");
            });
        }

        private async Task StopOrDisconnectWifiAsync()
        {
            _mcuWifiReady = false;
            if (_mcuExchange is null && _serialClient?.IsConnected != true)
            {
                ProvisioningMessageBox.Show(this, "尚未自动识别到 ESP 串口。", "无法断开 Wi-Fi",
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            // The user-cancel flag is set before Cancel so that the interrupted operation's
            // handler logs a stop rather than a timeout error.
            _operationCancelledByUser = true;
            _activeOperation?.Cancel();
            // Disabled here to block repeated clicks; the finally block's SetBusy(_busy)
            // recomputes its state afterwards.
            stopWifiButton.Enabled = false;
            AppendLog("正在停止当前操作并要求 ESP 断开 Wi-Fi…");
            // The loop polls every 50 ms until the cancelled operation's finally block clears
            // _busy. Without it, RunOperationAsync would see _busy and silently return without
            // sending the disconnect.
            try
            {
                while (_busy) await Task.Delay(50, _lifetime.Token);
                await RunOperationAsync("停止/断开 Wi-Fi", TimeSpan.FromSeconds(12), async token =>
                {
                    LogProtocolTranslation("NETWORK_DISCONNECT", "DISCONNECT_WIFI(0x07)");
                    await RequireSerialClient().DisconnectWifiAsync(token);
                    connectionStatusLabel.Text = "已发送断开命令；保存的网络配置未清除";
                    connectionStatusLabel.ForeColor = Color.FromArgb(190, 112, 0);
                    // Disconnecting does not clear stored credentials, so the device may reconnect
                    // on its own later.
                    AppendLog("ESP 已确认断开；释放配网通道后，固件可能按已保存配置自动重连。");
                });
            }
            catch (OperationCanceledException) when (!_lifetime.IsCancellationRequested)
            {
                ShowError("停止/断开 Wi-Fi", new TimeoutException("ESP 没有在 6 秒内确认断开命令。"));
            }
            catch (Exception exception) when (!_lifetime.IsCancellationRequested)
            {
                ShowError("停止/断开 Wi-Fi", exception);
            }
            finally { SetBusy(_busy); }
        }

        /// <summary>
        /// Turns one device status report into label text and colour, and logs it only when the
        /// state or Wi-Fi status changes.
        /// </summary>
        private void UpdateWifiProgress(EspStatus status)
        {
            // The attempt counter is shown against a fixed total of 7. The SDK reason suffix
            // appears only when the reason is non-zero.
            var text = status.State switch
            {
                EspNetworkState.WifiTestRunning => $"正在连接路由器 · 尝试 {status.WifiAttempt}/7 · Wi-Fi 状态 {status.WifiStatus}" +
                (status.WifiDisconnectReason == 0 ? string.Empty : $" · SDK 原因 {status.WifiDisconnectReason}"),
                EspNetworkState.WifiTestSucceeded => $"连接成功 · {status.StationAddress}",
                EspNetworkState.WifiTestFailed => $"连接失败 · Wi-Fi 状态 {status.LastTestWifiStatus} · " +
                $"SDK 原因 {status.WifiDisconnectReason}",
                EspNetworkState.StationConnected => $"已连接路由器 · {status.StationSsid} · {status.StationAddress}",
                _ => $"{FormatState(status.State)} · Wi-Fi 状态 {status.WifiStatus}"
            };
            connectionStatusLabel.Text = text;
            // Green for connected or test success, red for test failure, amber for every other
            // state.
            connectionStatusLabel.ForeColor = status.State is EspNetworkState.StationConnected or EspNetworkState.WifiTestSucceeded
                ? Color.ForestGreen : status.State == EspNetworkState.WifiTestFailed ? Color.Firebrick : Color.FromArgb(190, 112, 0);
            // Only the (State, WifiStatus) pair is compared. Example: attempt 2 then attempt 3
            // with the same state and status updates the label but adds one log line, not two.
            var currentStatus = (status.State, status.WifiStatus);
            if (_lastProgressStatus is null || !EqualityComparer<(EspNetworkState State, byte WifiStatus)>.Default.Equals(_lastProgressStatus.Value, currentStatus))
            {
                AppendLog(text);
                _lastProgressStatus = currentStatus;
            }
        }

        private void OpenProvisioningPage()
        {
            // TryGetHost accepts any text that IPAddress.TryParse accepts after trimming.
            if (!TryGetHost(out var host))
            {
                ProvisioningMessageBox.Show(this, "请输入有效的 ESP IPv4 地址，例如 192.168.77.1。",
                    "地址错误", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                hostTextBox.Focus();
                return;
            }
            try
            {
                // UseShellExecute lets the shell hand the URL to the registered browser.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo($"http://{host}/") { UseShellExecute = true });
                AppendLog($"已打开 http://{host}/");
            }
            catch (Exception exception)
            {
                ShowError("无法打开浏览器", exception);
            }
        }

        /// <summary>
        /// On success the caller owns and must dispose the returned client. On any connect failure
        /// the client is disposed here and the exception is rethrown.
        /// </summary>
        private async Task<EspProvisioningClient> ConnectHttpClientAsync(CancellationToken cancellationToken)
        {
            if (!TryGetHost(out var host))
            {
                throw new InvalidOperationException("ESP 地址无效，请输入 IPv4 地址，例如 192.168.77.1。");
            }
            var client = new EspProvisioningClient();
            try
            {
                await client.ConnectAsync(host, EspProvisioningClient.DefaultPort, cancellationToken);
                return client;
            }
            catch
            {
                await client.DisposeAsync();
                throw;
            }
        }

        private bool TryGetHost(out string host)
        {
            host = hostTextBox.Text.Trim();
            return IPAddress.TryParse(host, out _);
        }

        /// <summary>
        /// Runs one device operation with exclusive access, a timeout, an optional MCU session, and
        /// uniform error reporting. Callers must be on the UI thread, because the method touches
        /// controls before and after awaits.
        /// </summary>
        private async Task RunOperationAsync(string operationName, TimeSpan timeout, Func<CancellationToken, Task> operation, bool openMcuSession = true)
        {
            // Waits in 25 ms steps for runtime status polling to finish, so the operation does not
            // share the link with a poll. Only form shutdown ends the wait early.
            while (_mcuRuntimeStatusPolling && !_lifetime.IsCancellationRequested)
            {
                await Task.Delay(25);
            }
            if (_busy)
            {
                // A second request made while one is running is dropped without any message.
                return;
            }
            _busy = true;
            _operationCancelledByUser = false;
            SetBusy(true);
            AppendLog(operationName + "...");
            // The linked source is cancelled by form shutdown, by the timeout below, or by
            // StopOrDisconnectWifiAsync through _activeOperation.
            using var timeoutSource = CancellationTokenSource.CreateLinkedTokenSource(_lifetime.Token);
            _activeOperation = timeoutSource;
            timeoutSource.CancelAfter(timeout);
            try
            {
                if (openMcuSession)
                {
                    await OpenMcuSessionAsync(timeoutSource.Token);
                }
                await operation(timeoutSource.Token);
            }
            catch (OperationCanceledException) when (!_lifetime.IsCancellationRequested && _operationCancelledByUser)
            {
                AppendLog($"{operationName}已由用户停止。");
            }
            catch (OperationCanceledException) when (!_lifetime.IsCancellationRequested)
            {
                ShowError(operationName, new TimeoutException("操作超时，请检查 COM 连接或 ESP 配置网络。"));
            }
            catch (HttpRequestException exception)
            {
                // This filter does not check shutdown, so HTTP failures are reported even while
                // the form is closing.
                ShowError(operationName, new InvalidOperationException("无法连接 ESP。请先通过 COM 握手，或连接 ESP 配置热点后使用 HTTP。", exception));
            }
            catch (Exception exception) when (!_lifetime.IsCancellationRequested)
            {
                ShowError(operationName, exception);
            }
            finally
            {
                // The session is released on every path, including failure and cancellation.
                await ReleaseMcuSessionAsync();
                // The field is cleared only if it still points at this operation's source, which
                // is about to be disposed.
                if (ReferenceEquals(_activeOperation, timeoutSource))
                {
                    _activeOperation = null;
                }
                _busy = false;
                SetBusy(false);
            }
        }

        /// <summary>
        /// Enables or disables controls from the busy flag and the connection mode.
        /// RunOperationAsync and StopOrDisconnectWifiAsync call it again after state changes.
        /// </summary>
        private void SetBusy(bool busy)
        {
            // Input controls unlock only when idle and either in direct mode or after the MCU
            // configuration is unlocked.
            var controlsUnlocked = !busy && (_mcuExchange is null || _mcuConfigurationUnlocked);
            if (_findBackend is not null) { _findBackend.Enabled = !busy; }
            // Saving Wi-Fi also requires a successful MCU-mode Wi-Fi test.
            if (_saveWifi is not null) { _saveWifi.Enabled = !busy && _mcuWifiReady; }
            if (_saveBackend is not null) { _saveBackend.Enabled = !busy; }
            if (_finishProvisioning is not null) { _finishProvisioning.Enabled = !busy; }
            if (_resetWifi is not null) { _resetWifi.Enabled = !busy && _resetEsp is not null; }
            if (_duplexSelfTest is not null) { _duplexSelfTest.Enabled = !busy; }
            progressBar.Visible = busy;
            // The stop button ignores busy, so it stays usable to cancel a running operation.
            stopWifiButton.Enabled = _serialClient?.IsConnected == true || (_mcuExchange is not null && _mcuConfigurationUnlocked);
            hostTextBox.Enabled = !busy;
            refreshButton.Enabled = !busy;
            openPageButton.Enabled = !busy;
            wifiNetworksListView.Enabled = controlsUnlocked;
            ssidComboBox.Enabled = controlsUnlocked;
            channelComboBox.Enabled = controlsUnlocked; passwordTextBox.Enabled = controlsUnlocked;
            showPasswordCheckBox.Enabled = controlsUnlocked;
            scanButton.Enabled = controlsUnlocked; configureButton.Enabled = controlsUnlocked;
            clearButton.Enabled = controlsUnlocked; SetDeviceSettingsEnabled(controlsUnlocked);
            UseWaitCursor = busy;
            connectSerialButton.Enabled = !busy;
        }

        /// <summary>
        /// Asks the device for its stored provisioning profile and shows it in the host text box,
        /// which doubles as a summary display.
        /// </summary>
        private async Task QueryProvisioningProfileAsync()
        {
            if (_mcuExchange is null && _serialClient?.IsConnected != true)
            {
                hostTextBox.Text = "查询失败：尚未连接 ESP";
                ProvisioningMessageBox.Show(this, "请先连接ESP。", "尚未连接ESP", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            hostTextBox.Text = "查询中...";
            await RunOperationAsync("查询ESP配网参数", TimeSpan.FromSeconds(12), async token =>
            {
                try
                {
                    LogProtocolTranslation("NETWORK_CONFIG_QUERY", "GET_CONFIG(0x12)");
                    var profile = await RequireSerialClient().TryGetProvisioningProfileAsync(token);
                    // A null profile means the firmware does not answer GET_CONFIG, and this is
                    // reported as an error.
                    if (profile is null)
                    {
                        throw new InvalidOperationException("当前ESP固件不支持GET_CONFIG(0x12)，请烧录本项目最新版固件。");
                    }
                    ApplyEspProvisioningProfile(profile);
                    ShowProvisioningProfile(profile);
                    // The connection status is read after the summary is written, so a later
                    // status update can rewrite the summary's status part.
                    await ReadEspConnectionStatusAsync(RequireSerialClient(), token);
                    var channel = profile.PreferredChannel == 0 ? "自动" : profile.PreferredChannel.ToString();
                    var bssid = string.IsNullOrWhiteSpace(profile.PreferredBssid) ? "未锁定" : profile.PreferredBssid;
                    AppendLog($"[ESP-MCU配网协议] GET_CONFIG响应：已配置={profile.Configured}，" +
                        $"SSID={profile.Ssid}，信道={channel}，BSSID={bssid}，" +
                        $"Server={FormatServerSocket(profile.Servers.LocalServer)}，" +
                        $"状态={FormatProvisioningConnectionState(profile)}");
                }
                catch (OperationCanceledException)
                {
                    // The text is set and the exception rethrown, so RunOperationAsync still
                    // reports the timeout.
                    hostTextBox.Text = "查询超时"; throw;
                }
            });
        }

        /// <summary>
        /// Password lookup order: the password the device returned, then the locally stored one
        /// (only if the device says a password exists), then a placeholder text.
        /// </summary>
        private void ShowProvisioningProfile(EspProvisioningProfile profile)
        {
            _lastProvisioningProfile = profile;
            var channel = profile.PreferredChannel == 0 ? "自动" : profile.PreferredChannel.ToString();
            var password = profile.Password;
            if (string.IsNullOrEmpty(password) && profile.PasswordPresent && _passwordStore.TryGet(profile.Ssid, out var stored))
            {
                password = stored;
            }
            if (string.IsNullOrEmpty(password))
            {
                password = profile.PasswordPresent ? "旧固件未返回明码" : "无";
            }

            // The summary must contain the "；连接状态=" marker, which RefreshSummaryConnectionStatus
            // looks for.
            hostTextBox.Text = $"AP名称={profile.Ssid}；信道={channel}；明码={password}；" +
                $"Server Socket={FormatServerSocket(profile.Servers.LocalServer)}；" +
                $"连接状态={FormatProvisioningConnectionState(profile)}";
            // This immediately rewrites the status part with a timestamp.
            RefreshSummaryConnectionStatus("ESP回报：" + FormatProvisioningConnectionState(profile));
            hostTextBox.SelectionStart = 0;
            hostTextBox.SelectionLength = 0;
        }

        private void RefreshSummaryConnectionStatus(string status)
        {
            // When the box holds other text, such as an address or "查询中...", the marker is absent
            // and nothing changes.
            var marker = hostTextBox.Text.IndexOf("；连接状态=", StringComparison.Ordinal);
            if (marker < 0)
            {
                return;
            }
            // Everything from the marker onward is replaced. For example "…；连接状态=未连接AP" becomes
            // the marker plus the new status and "（更新于 14:05:09）".
            hostTextBox.Text = hostTextBox.Text[..marker] +
                "；连接状态=" + status + $"（更新于 {DateTime.Now:HH:mm:ss}）";
        }

        private static string FormatServerSocket(ServerEndpointSettings server)
        {
            // The host and port are shown only when the endpoint is enabled and has a non-blank
            // host.
            return server.Enabled && !string.IsNullOrWhiteSpace(server.Host)
                ? $"{server.Host}:{server.Port}" : "未配置";
        }

        private static string FormatProvisioningConnectionState(EspProvisioningProfile profile)
        {
            return (profile.AccessPointConnected ? "已连接到AP" : "未连接AP") + "，" +
                (profile.ServerSocketConnected ? "已连接Server Socket" : "未连接Server Socket");
        }

        private void LogProtocolTranslation(string hostCommand, string espCommand)
        {
            AppendLog($"[HOST-MCU业务协议] {hostCommand}");
            AppendLog($"[MCU翻译] {hostCommand} → ESP-MCU配网协议 {espCommand}");
        }

        /// <summary>
        /// Copies the profile into the saved-state fields and the controls, and returns whether the
        /// device reports itself as configured.
        /// </summary>
        private bool ApplyEspProvisioningProfile(EspProvisioningProfile profile)
        {
            _mcuSavedPasswordPresent = profile.PasswordPresent;
            _mcuSavedChannel = profile.PreferredChannel;
            _mcuSavedBssidValid = false;
            // Clearing first ensures a failed parse leaves no bytes from an earlier profile.
            Array.Clear(_mcuSavedBssid);
            // The BSSID is accepted only if splitting on ':' gives exactly one part per byte of
            // _mcuSavedBssid and every part parses as hex. One bad part such as "zz" makes the
            // whole BSSID invalid, though bytes already parsed stay in the array.
            var parts = profile.PreferredBssid.Split(':');
            if (parts.Length == _mcuSavedBssid.Length)
            {
                var valid = true;
                for (var i = 0; i < parts.Length; i++)
                {
                    valid &= byte.TryParse(parts[i], NumberStyles.HexNumber, CultureInfo.InvariantCulture, out _mcuSavedBssid[i]);
                }
                _mcuSavedBssidValid = valid;
            }
            // SSID, channel and password fields are filled only for a configured device, but
            // server settings are always applied below.
            if (profile.Configured)
            {
                ssidComboBox.Text = profile.Ssid;
                SelectChannel(profile.PreferredChannel);
                if (!string.IsNullOrEmpty(profile.Password))
                {
                    passwordTextBox.Text = profile.Password;
                    _passwordSsid = profile.Ssid;
                }
            }
            ApplyDeviceSettings(profile.Servers);
            return profile.Configured;
        }

        /// <summary>
        /// Returns the serial client only while it reports a connection, and throws otherwise even
        /// in MCU mode. The message depends on the mode.
        /// </summary>
        private EspSerialProvisioningClient RequireSerialClient()
        {
            if (_serialClient?.IsConnected != true)
            {
                throw new InvalidOperationException(_mcuExchange is null
                    ? "请先点击“自动检测 ESP”，通过当前 COM 通道连接后再配网。"
                    : "UART5 尚未收到 ESP 应答，请点击查询配网参数重试。");
            }
            return _serialClient;
        }

        /// <summary>
        /// Returns 0, meaning automatic channel selection, when no channel item is selected.
        /// </summary>
        private byte GetSelectedChannel() => channelComboBox.SelectedItem is ChannelChoice choice ? choice.Channel : (byte)0;

        /// <summary>
        /// A channel with no matching item leaves the current selection unchanged.
        /// </summary>
        private void SelectChannel(byte channel)
        {
            var choice = channelComboBox.Items.OfType<ChannelChoice>().FirstOrDefault(item => item.Channel == channel);
            if (choice is not null) channelComboBox.SelectedItem = choice;
        }

        /// <summary>
        /// Can be called off the UI thread. The line is posted with BeginInvoke and skipped if the
        /// form is gone, and disposal is checked again because the form may close before the posted
        /// call runs.
        /// </summary>
        private void AppendEspDiagnosticLine(string message)
        {
            if (IsDisposed || !IsHandleCreated)
            {
                return;
            }
            _ = BeginInvoke(new Action(() => { if (!IsDisposed) AppendLog("ESP " + message); }));
        }

        /// <summary>
        /// In MCU mode errors appear only in the status label; in direct mode a dialog is shown.
        /// </summary>
        private void ShowError(string operationName, Exception exception)
        {
            AppendLog("失败：" + exception.Message);
            if (_mcuExchange is not null)
            {
                connectionStatusLabel.Text = $"{operationName}失败 · {exception.Message}";
                connectionStatusLabel.ForeColor = Color.Firebrick;
                return;
            }
            ProvisioningMessageBox.Show(this, exception.Message, operationName, MessageBoxButtons.OK, MessageBoxIcon.Error);
        }

        /// <summary>
        /// The untranslated message is kept in _logEntries with its timestamp, while the text box
        /// shows the translated form and scrolls to the end.
        /// </summary>
        private void AppendLog(string message)
        {
            var timestamp = DateTime.Now;
            _logEntries.Add((timestamp, message));
            logTextBox.AppendText($"[{timestamp:HH:mm:ss}] {ProvisioningMessageBox.Translate(message)}{Environment.NewLine}");
            logTextBox.SelectionStart = logTextBox.TextLength;
            logTextBox.ScrollToCaret();
        }

        /// <summary>
        /// Unknown states show their numeric value, so unexpected firmware values still appear in
        /// the log.
        /// </summary>
        private static string FormatState(EspNetworkState state) => state switch
        {
            EspNetworkState.ProvisioningAccessPoint => "串口配置待机",
            EspNetworkState.StationConnecting => "正在连接路由器",
            EspNetworkState.StationConnected => "已连接路由器",
            EspNetworkState.WifiTestRunning => "正在测试 Wi-Fi",
            EspNetworkState.WifiTestSucceeded => "Wi-Fi 测试成功",
            EspNetworkState.WifiTestFailed => "Wi-Fi 测试失败",
            _ => $"未知状态 ({(byte)state})"
        };

        protected override void Dispose(bool disposing)
        {
            // Unsubscribes from language changes, disposes the timers, waits synchronously for the
            // serial client to dispose, then disposes the lifetime source.
            if (disposing) { SyneRex.AppLocalization.LanguageChanged -= OnSharedLanguageChanged; _mcuKeepAlive.Dispose(); _mcuRuntimeStatusTimer.Dispose(); _serialClient?.DisposeAsync().AsTask().GetAwaiter().GetResult(); _lifetime.Dispose(); }
            base.Dispose(disposing);
        }
    }
}
