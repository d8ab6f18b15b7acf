/*
 * Builds and rearranges the device-settings part of the main form: a Wi-Fi channel picker, a
 * server socket group and a repurposed query-result box are added to the designer's panels. It
 * also refreshes the serial port list, checks and converts the server controls into a
 * DeviceNetworkSettings value, and fills those controls back from one. UseMcuConnection switches
 * the form to a fixed MCU-attached ESP: it stores the exchange and profile callbacks, adds the
 * action buttons and hooks timers and form lifetime events. _mcuExchange is shared state: once it
 * is set, serial port enumeration stops. InitializeDeviceSettingsUi must run before
 * UseMcuConnection, which finds the server panel through the host text box's parent.
 */
using System.Globalization;
using System.IO.Ports;
using System.Text;
using SyneRex;
using Velnetra.EspProvisioning;

namespace Velnetra.EspProvisioningTool;

public partial class MainForm : Form
{
    /// <summary>
    /// Creates new controls and moves existing designer controls into new rows, so the designer's
    /// panels (wifiLayoutPanel, contentLayoutPanel, connectionLayoutPanel) must already exist when
    /// this runs.
    /// </summary>
    private void InitializeDeviceSettingsUi()
    {
        // The list is rebuilt each time the drop-down opens, so ports plugged in after start-up
        // show up without a restart.
        serialPortComboBox.DropDown += (_, _) => RefreshSerialPortList();

        channelLabel = new Label
        {
            Text = "Wi-Fi 信道",
            Anchor = AnchorStyles.Left,
            AutoSize = true
        };

        channelComboBox = new ComboBox
        {
            Dock = DockStyle.Fill,
            DropDownStyle = ComboBoxStyle.DropDownList
        };
        // Value 0 means no fixed channel, followed by one entry for each channel 1 to 13; index 0
        // is preselected, so the automatic choice is the default.
        channelComboBox.Items.Add(new ChannelChoice(0, "自动（使用扫描结果）"));
        for (byte channel = 1; channel <= 13; channel++)
        {
            channelComboBox.Items.Add(new ChannelChoice(channel, $"信道 {channel}"));
        }
        channelComboBox.SelectedIndex = 0;

        // Layout is suspended so that the six rows, the new channel row 3 and the moves of the
        // progress bar to row 4 and the buttons to row 5 are laid out once at ResumeLayout.
        wifiLayoutPanel.SuspendLayout();
        wifiLayoutPanel.RowCount = 6;
        wifiLayoutPanel.RowStyles.Clear();
        wifiLayoutPanel.RowStyles.Add(new RowStyle(SizeType.Absolute, 40f));
        wifiLayoutPanel.RowStyles.Add(new RowStyle(SizeType.Absolute, 93f));
        wifiLayoutPanel.RowStyles.Add(new RowStyle(SizeType.Absolute, 40f));
        wifiLayoutPanel.RowStyles.Add(new RowStyle(SizeType.Absolute, 40f));
        wifiLayoutPanel.RowStyles.Add(new RowStyle(SizeType.Absolute, 26f));
        wifiLayoutPanel.RowStyles.Add(new RowStyle(SizeType.Absolute, 42f));
        wifiLayoutPanel.Controls.Add(channelLabel, 0, 3);
        wifiLayoutPanel.Controls.Add(channelComboBox, 1, 3);
        wifiLayoutPanel.SetColumnSpan(channelComboBox, 3);
        wifiLayoutPanel.SetRow(progressBar, 4);
        wifiLayoutPanel.SetRow(stopWifiButton, 5);
        wifiLayoutPanel.SetRow(configureButton, 5);
        wifiLayoutPanel.SetRow(clearButton, 5);
        wifiLayoutPanel.ResumeLayout(true);

        serverSettingsGroupBox = new GroupBox
        {
            Text = "Server Socket（ESP连接目标 / HOST-MCU业务通道）",
            Dock = DockStyle.Fill,
            BackColor = Color.White,
            Padding = new Padding(8)
        };
        serverSettingsLayoutPanel = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 5,
            RowCount = 3,
            Padding = new Padding(10, 7, 10, 7)
        };
        serverSettingsLayoutPanel.ColumnStyles.Add(
            new ColumnStyle(SizeType.Absolute, 135f));
        serverSettingsLayoutPanel.ColumnStyles.Add(
            new ColumnStyle(SizeType.Absolute, 85f));
        serverSettingsLayoutPanel.ColumnStyles.Add(
            new ColumnStyle(SizeType.Percent, 100f));
        serverSettingsLayoutPanel.ColumnStyles.Add(
            new ColumnStyle(SizeType.Absolute, 55f));
        serverSettingsLayoutPanel.ColumnStyles.Add(
            new ColumnStyle(SizeType.Absolute, 125f));
        serverSettingsLayoutPanel.RowStyles.Add(new RowStyle(SizeType.Absolute, 34f));
        // Row 1 holds the backup server controls; its height of 0, together with hiding those
        // controls below, keeps the row from taking any space.
        serverSettingsLayoutPanel.RowStyles.Add(new RowStyle(SizeType.Absolute, 0f));
        serverSettingsLayoutPanel.RowStyles.Add(new RowStyle(SizeType.Absolute, 28f));

        localServerEnabledCheckBox = new CheckBox
        {
            Text = "启用",
            Anchor = AnchorStyles.Left,
            AutoSize = true
        };
        localServerHostTextBox = new TextBox
        {
            Dock = DockStyle.Fill,
            PlaceholderText = "主机名或 IP 地址"
        };
        localServerPortNumeric = CreatePortInput(3333);
        // Must follow the creation of the three local server controls, because it writes a
        // detected address into them; if nothing is detected they keep their defaults (unchecked,
        // empty host, port 3333).
        ApplyDefaultLocalServerSettings();

        AddRowLabel(serverSettingsLayoutPanel, "后台服务器", 0);
        serverSettingsLayoutPanel.Controls.Add(localServerEnabledCheckBox, 1, 0);
        serverSettingsLayoutPanel.Controls.Add(localServerHostTextBox, 2, 0);
        serverSettingsLayoutPanel.Controls.Add(new Label
        {
            Text = "端口",
            Anchor = AnchorStyles.Left,
            AutoSize = true
        }, 3, 0);
        serverSettingsLayoutPanel.Controls.Add(localServerPortNumeric, 4, 0);

        remoteServerEnabledCheckBox = new CheckBox
        {
            Text = "启用",
            Anchor = AnchorStyles.Left,
            AutoSize = true
        };
        remoteServerHostTextBox = new TextBox
        {
            Dock = DockStyle.Fill,
            PlaceholderText = "主机名或 IP 地址"
        };
        remoteServerPortNumeric = CreatePortInput(3333);
        var remoteServerLabel = AddRowLabel(
            serverSettingsLayoutPanel, "备用服务器", 1);
        serverSettingsLayoutPanel.Controls.Add(remoteServerEnabledCheckBox, 1, 1);
        serverSettingsLayoutPanel.Controls.Add(remoteServerHostTextBox, 2, 1);
        var remoteServerPortLabel = new Label
        {
            Text = "端口",
            Anchor = AnchorStyles.Left,
            AutoSize = true
        };
        serverSettingsLayoutPanel.Controls.Add(remoteServerPortLabel, 3, 1);
        serverSettingsLayoutPanel.Controls.Add(remoteServerPortNumeric, 4, 1);

        // The backup server controls are created but hidden; TryReadDeviceSettings ignores them
        // and always reports the remote endpoint as disabled.
        remoteServerLabel.Visible = false;
        remoteServerEnabledCheckBox.Visible = false;
        remoteServerHostTextBox.Visible = false;
        remoteServerPortLabel.Visible = false;
        remoteServerPortNumeric.Visible = false;

        backendConnectionStatusLabel = new Label
        {
            Text = "服务器状态：未连接",
            Dock = DockStyle.Fill,
            TextAlign = ContentAlignment.MiddleLeft,
            ForeColor = Color.DimGray,
            AutoEllipsis = true
        };
        serverSettingsLayoutPanel.Controls.Add(backendConnectionStatusLabel, 0, 2);
        serverSettingsLayoutPanel.SetColumnSpan(backendConnectionStatusLabel, 5);
        serverSettingsGroupBox.Controls.Add(serverSettingsLayoutPanel);

        contentLayoutPanel.SuspendLayout();
        // The log group is removed and re-added at row 3, so the server group can take row 2 and
        // the log fills the remaining 100 % row.
        contentLayoutPanel.Controls.Remove(logGroupBox);
        contentLayoutPanel.RowCount = 4;
        contentLayoutPanel.RowStyles.Clear();
        contentLayoutPanel.RowStyles.Add(new RowStyle(SizeType.Absolute, 180f));
        contentLayoutPanel.RowStyles.Add(new RowStyle(SizeType.Absolute, 326f));
        contentLayoutPanel.RowStyles.Add(new RowStyle(SizeType.Absolute, 136f));
        contentLayoutPanel.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
        contentLayoutPanel.Controls.Add(serverSettingsGroupBox, 0, 2);
        contentLayoutPanel.Controls.Add(logGroupBox, 0, 3);
        contentLayoutPanel.ResumeLayout(true);

        // The window grows to fit the extra server group row.
        ClientSize = new Size(820, 858);
        MinimumSize = new Size(760, 818);

        subtitleLabel.Text = "ESP-01S / ESP32-C3 · 串口配网 · TCP 串口桥";
        hostLabel.Text = "配网参数";
        // The summary text box takes over the label's role, so the label is hidden.
        hostLabel.Visible = false;
        // Mono's table layout keeps a cell for a hidden control: the label leaves the summary's cell.
        connectionLayoutPanel.SetCellPosition(hostLabel, new TableLayoutPanelCellPosition(0, 3));
        // hostTextBox becomes a read-only, multi-line display for the queried provisioning
        // parameters instead of an input; TabStop is off because it cannot be edited.
        hostTextBox.Visible = true;
        hostTextBox.ReadOnly = true;
        hostTextBox.TabStop = false;
        hostTextBox.BackColor = SystemColors.Window;
        hostTextBox.Multiline = true;
        hostTextBox.WordWrap = true;
        hostTextBox.ScrollBars = ScrollBars.Vertical;
        hostTextBox.Text = "尚未查询";
        hostTextBox.AccessibleName = "ESP配网参数查询结果";
        connectionLayoutPanel.ColumnStyles[0].Width = 120f;
        connectionLayoutPanel.RowStyles[1].Height = 34f;
        connectionLayoutPanel.RowStyles[2].Height = 28f;
        // The result box spans columns 0 and 1 of row 1, and the two query buttons sit beside it
        // in columns 2 and 3.
        connectionLayoutPanel.SetCellPosition(hostTextBox, new TableLayoutPanelCellPosition(0, 1));
        connectionLayoutPanel.SetColumnSpan(hostTextBox, 2);
        connectionLayoutPanel.SetCellPosition(refreshButton, new TableLayoutPanelCellPosition(2, 1));
        connectionLayoutPanel.SetCellPosition(openPageButton, new TableLayoutPanelCellPosition(3, 1));
        refreshButton.Text = "查询配网参数";
        refreshButton.Visible = true;
        openPageButton.Text = "查询网络状态";
        openPageButton.Visible = true;
    }

    /// <summary>
    /// The 1 to 65535 range makes the later (ushort) cast of Value lossless; defaultPort must lie
    /// in that range, or setting Value throws.
    /// </summary>
    private static NumericUpDown CreatePortInput(decimal defaultPort)
    {
        return new NumericUpDown
        {
            Dock = DockStyle.Fill,
            Minimum = 1,
            Maximum = 65535,
            Value = defaultPort,
            ThousandsSeparator = false
        };
    }

    /// <summary>
    /// Returns the label so a caller can hide it along with the rest of its row, as done for the
    /// backup server row.
    /// </summary>
    private static Label AddRowLabel(
        TableLayoutPanel layout,
        string text,
        int row)
    {
        var label = new Label
        {
            Text = text,
            Anchor = AnchorStyles.Left,
            AutoSize = true
        };
        layout.Controls.Add(label, 0, row);
        return label;
    }
    private void RefreshSerialPortList()
    {
        // The MCU connection uses a fixed UART5 target;
        // COM enumeration must not override that target.
        if (_mcuExchange is not null)
        {
            return;
        }
        // Remembers the current choice, because clearing the items below drops the selection.
        string? selected = serialPortComboBox.SelectedItem as string;
        string[] ports;
        try
        {
            // Names are sorted case-insensitively; a platform without serial port support gives an
            // empty list instead of an exception.
            ports = SerialPort.GetPortNames()
                .OrderBy(static name => name, StringComparer.OrdinalIgnoreCase)
                .ToArray();
        }
        catch (PlatformNotSupportedException)
        {
            ports = [];
        }

        serialPortComboBox.BeginUpdate();
        serialPortComboBox.Items.Clear();
        serialPortComboBox.Items.AddRange(ports);
        serialPortComboBox.EndUpdate();

        // With no ports the box stays empty with nothing selected.
        if (ports.Length == 0)
        {
            return;
        }
        // If the earlier choice is still present it is kept; otherwise, including when nothing was
        // selected and selected is null, the first port is chosen. Example: COM3 was selected and
        // the ports are now COM1, COM4, so COM1 is picked.
        int preferred = Array.FindIndex(
            ports,
            port => string.Equals(port, selected, StringComparison.OrdinalIgnoreCase));
        serialPortComboBox.SelectedIndex = preferred >= 0 ? preferred : 0;
    }

    /// <summary>
    /// A blank name falls back to a fresh enumeration; any other name is selected, and it is
    /// appended first if enumeration did not list it, so a port known from elsewhere can still be
    /// shown.
    /// </summary>
    private void SetSelectedSerialPort(string portName)
    {
        if (string.IsNullOrWhiteSpace(portName))
        {
            RefreshSerialPortList();
            return;
        }

        int existing = serialPortComboBox.FindStringExact(portName);
        if (existing < 0)
        {
            serialPortComboBox.Items.Add(portName);
            existing = serialPortComboBox.Items.Count - 1;
        }

        serialPortComboBox.SelectedIndex = existing;
    }

    /// <summary>
    /// Builds the settings from the local controls only; the remote endpoint is always disabled,
    /// with an empty host and port 3333. Returns false with a message when validation fails.
    /// </summary>
    private bool TryReadDeviceSettings(
        out DeviceNetworkSettings settings,
        out string error)
    {
        // The host is trimmed before validation and storage; the ushort cast cannot overflow
        // because the port control is limited to 1 to 65535.
        settings = new DeviceNetworkSettings(
            new ServerEndpointSettings(
                localServerEnabledCheckBox.Checked,
                localServerHostTextBox.Text.Trim(),
                (ushort)localServerPortNumeric.Value),
            new ServerEndpointSettings(
                false,
                string.Empty,
                3333));

        // An enabled server needs a host; a disabled one may have an empty host.
        if (settings.LocalServer.Enabled &&
            string.IsNullOrWhiteSpace(settings.LocalServer.Host))
        {
            error = "启用后台服务器时必须填写主机名或 IP 地址。";
            return false;
        }

        // The limit is counted in UTF-8 bytes, not characters, and is checked even when the server
        // is disabled. Example: 21 three-byte CJK characters give 63 bytes and pass; 22 give 66
        // and fail. The remote host is always empty here, so it counts 0.
        int hostBytes = Encoding.UTF8.GetByteCount(settings.LocalServer.Host);
        if (hostBytes > 63 ||
            Encoding.UTF8.GetByteCount(settings.RemoteServer.Host) > 63)
        {
            error = "服务器主机名最多为 63 个 UTF-8 字节。";
            return false;
        }

        error = string.Empty;
        return true;
    }

    /// <summary>
    /// Writes device settings back into the visible local controls. The local endpoint is used
    /// unless it is disabled while the remote one is enabled; for example, local off and remote on
    /// at port 4000 puts the remote host and port 4000 into the local controls.
    /// </summary>
    private void ApplyDeviceSettings(DeviceNetworkSettings settings)
    {
        ServerEndpointSettings endpoint =
            settings.LocalServer.Enabled || !settings.RemoteServer.Enabled
                ? settings.LocalServer
                : settings.RemoteServer;

        // A disabled endpoint, or one with a blank host, falls back to the detected default; if
        // detection finds nothing, the controls keep whatever they showed before.
        if (endpoint.Enabled && !string.IsNullOrWhiteSpace(endpoint.Host))
        {
            localServerEnabledCheckBox.Checked = true;
            localServerHostTextBox.Text = endpoint.Host;
            // Clamping keeps the value inside the control's range; a stored port of 0 becomes 1
            // instead of throwing.
            localServerPortNumeric.Value = Math.Clamp(
                endpoint.Port,
                (ushort)1,
                (ushort)65535);
        }
        else
        {
            ApplyDefaultLocalServerSettings();
        }

        // The hidden backup row is always reset, so it never keeps stale values.
        remoteServerEnabledCheckBox.Checked = false;
        remoteServerHostTextBox.Clear();
        remoteServerPortNumeric.Value = 3333;
    }

    /// <summary>
    /// Only acts when a default server IPv4 address is found; it then enables the server with that
    /// host and port 3333, and otherwise changes nothing (it does not uncheck the box).
    /// </summary>
    private void ApplyDefaultLocalServerSettings()
    {
        string? detectedHost = FindDefaultServerIpv4Address();
        if (string.IsNullOrWhiteSpace(detectedHost))
        {
            return;
        }

        localServerEnabledCheckBox.Checked = true;
        localServerHostTextBox.Text = detectedHost;
        localServerPortNumeric.Value = 3333;
    }

    private void SetDeviceSettingsEnabled(bool enabled)
    {
        // The fields stay locked while the test server is listening, even when the caller asks to
        // enable them.
        bool editable = enabled && !_testServer.IsListening;
        localServerEnabledCheckBox.Enabled = editable;
        localServerHostTextBox.Enabled = editable;
        localServerPortNumeric.Enabled = editable;
        remoteServerEnabledCheckBox.Enabled = editable;
        remoteServerHostTextBox.Enabled = editable;
        remoteServerPortNumeric.Enabled = editable;
    }

    private void SetBackendConnectionStatus(string text, Color color)
    {
        // The untranslated source text is kept, while the label shows the translated prefix and
        // the translated text.
        _backendConnectionStatusSource = text;
        backendConnectionStatusLabel.Text = string.Format(
            CultureInfo.CurrentCulture, AppLocalization.Translate("服务器状态：{0}"),
            AppLocalization.Translate(text));
        backendConnectionStatusLabel.ForeColor = color;
    }

    #region Main-controller UART/ESP transport

    /// <summary>
    /// Use the same "current machine" connection card to inspect and configure the ESP
    /// attached to UART5.  Browser URLs and serial-port picking do not apply: the serial
    /// peer and its TCP service are fixed MCU resources.
    /// </summary>
    public void UseMcuConnection(
        string description,
        Func<byte[], byte[]> exchange,
        byte? hostUart,
        Func<byte[]>? candidatePorts = null,
        Func<byte[]>? readMcuProfile = null,
        Func<byte[], bool>? saveMcuProfile = null,
        Func<byte[]>? readMcuWirelessStatus = null,
        Action? resetEsp = null)
    {
        // Setting _mcuExchange makes RefreshSerialPortList return early from now on, so the single
        // MCU entry added below stays in place.
        _mcuExchange = exchange;
        // Without a candidatePorts callback, a fixed one-element array is used.
        _candidatePorts = candidatePorts ?? (() => [3]);

        _readMcuProfile = readMcuProfile; _saveMcuProfile = saveMcuProfile;
        _readMcuWirelessStatus = readMcuWirelessStatus;
        _resetEsp = resetEsp;
        // Only the Tick handlers are attached here; the status timer is started in the Shown
        // handler below, and the keep-alive timer is not started in this method.
        _mcuKeepAlive.Tick += async (_, _) => await KeepMcuSessionAsync().ConfigureAwait(false);
        _mcuRuntimeStatusTimer.Tick += async (_, _) => await PollMcuRuntimeStatusAsync().ConfigureAwait(true);

        connectionGroupBox.Text = "当前机器 · ESP 固定连接 UART5";
        comPortLabel.Text = "当前 MCU";
        // The port box holds just the description and is disabled, because the ESP link goes
        // through the MCU rather than a chosen COM port.
        serialPortComboBox.Items.Clear();
        serialPortComboBox.Items.Add(description);
        serialPortComboBox.SelectedIndex = 0;
        serialPortComboBox.Enabled = false;
        // The connection card gets four rows: MCU, ESP channel label, result box with query
        // buttons, and status.
        connectionLayoutPanel.RowCount = 4;
        connectionLayoutPanel.RowStyles.Clear();
        connectionLayoutPanel.RowStyles.Add(new RowStyle(SizeType.Absolute, 38f));
        connectionLayoutPanel.RowStyles.Add(new RowStyle(SizeType.Absolute, 38f));
        connectionLayoutPanel.RowStyles.Add(new RowStyle(SizeType.Absolute, 64f));
        connectionLayoutPanel.RowStyles.Add(new RowStyle(SizeType.Absolute, 36f));
        hostLabel.Text = "ESP 通道";
        hostLabel.Visible = true;
        // The channel label comes back into view at row 1, next to a fixed UART5 label spanning
        // the other three columns, so the result box and its buttons move down to row 2.
        connectionLayoutPanel.SetCellPosition(hostLabel, new TableLayoutPanelCellPosition(0, 1));
        _mcuUart = new Label
        {
            Dock = DockStyle.Fill,
            Text = "UART5（ESP 串口 / ESP UART）",
            TextAlign = ContentAlignment.MiddleLeft
        };
        connectionLayoutPanel.Controls.Add(_mcuUart, 1, 1);
        connectionLayoutPanel.SetColumnSpan(_mcuUart, 3);
        connectionLayoutPanel.SetCellPosition(hostTextBox, new TableLayoutPanelCellPosition(0, 2));
        connectionLayoutPanel.SetColumnSpan(hostTextBox, 2);
        connectionLayoutPanel.SetCellPosition(refreshButton, new TableLayoutPanelCellPosition(2, 2));
        connectionLayoutPanel.SetCellPosition(openPageButton, new TableLayoutPanelCellPosition(3, 2));
        connectionLayoutPanel.SetCellPosition(statusLabel, new TableLayoutPanelCellPosition(0, 3));
        connectionLayoutPanel.SetCellPosition(connectionStatusLabel, new TableLayoutPanelCellPosition(1, 3));
        connectionLayoutPanel.SetColumnSpan(connectionStatusLabel, 3);
        connectSerialButton.Text = "自动识别 ESP"; connectSerialButton.Visible = false;
        connectionLayoutPanel.SetColumnSpan(serialPortComboBox, 3);
        connectionStatusLabel.Text = "正在通过固定 UART5 读取 ESP 配网参数…";
        subtitleLabel.Text = "Host → MCU UART5 → ESP · 测试连接 → 保存到 ESP Flash → 自动连接服务器";
        configureButton.Text = "测试 Wi-Fi";
        clearButton.Visible = false;
        // The configure button is narrowed to one column, leaving column 2 of row 5 free for the
        // save Wi-Fi button.
        wifiLayoutPanel.SetColumnSpan(configureButton, 1);
        _resetWifi = CreateMcuActionButton("WiFi 重置", Color.FromArgb(160, 102, 35));
        _resetWifi.AutoSize = false; _resetWifi.Dock = DockStyle.Fill;
        // The reset button goes into column 3 of the progress bar's row.
        wifiLayoutPanel.Controls.Add(_resetWifi, 3, 4);
        // Mono's table layout keeps a cell for a hidden control: the progress bar leaves the reset button's cell;
        // and Mono draws no caption taller than the button, which fills the 26-pixel row without margins.
        wifiLayoutPanel.SetColumnSpan(progressBar, 2);
        _resetWifi.Margin = new Padding(4, 0, 4, 0);

        _saveWifi = CreateMcuActionButton("保存 Wi-Fi", Color.FromArgb(36, 126, 82));
        wifiLayoutPanel.Controls.Add(_saveWifi, 2, 5);
        _findBackend = CreateMcuActionButton("搜索 Host", Color.FromArgb(93, 106, 120));
        _saveBackend = CreateMcuActionButton("保存并连接服务器", Color.FromArgb(28, 112, 201));
        _saveAndConnectServer.Visible = false;
        _finishProvisioning = CreateMcuActionButton("完成并关闭", Color.FromArgb(36, 126, 82));
        var serverActions = new FlowLayoutPanel
        {
            Dock = DockStyle.Fill,
            Height = 36,
            WrapContents = false
        };
        serverActions.Controls.AddRange(new Control[] { _findBackend, _saveBackend, _finishProvisioning });
        // Finds the server panel through the parent of the host text box; this depends on
        // InitializeDeviceSettingsUi having placed that box there, because the null-forgiving cast
        // would fail otherwise.
        var serverPanel = (TableLayoutPanel)localServerHostTextBox.Parent!;
        // The post-increment returns the old count as the new row's index: with the 3 rows built
        // earlier, the action bar lands in row 3 and RowCount becomes 4.
        int actionRow = serverPanel.RowCount++;
        serverPanel.RowStyles.Add(new RowStyle(SizeType.Absolute, 36f));
        serverPanel.Controls.Add(serverActions, 0, actionRow);
        serverPanel.SetColumnSpan(serverActions, 5);
        // Row heights are changed so the card, the Wi-Fi group and the server group with its new
        // action bar all fit.
        wifiLayoutPanel.RowStyles[1].Height = 65f;
        contentLayoutPanel.RowStyles[0].Height = 232f;
        contentLayoutPanel.RowStyles[1].Height = 298f;
        contentLayoutPanel.RowStyles[2].Height = 266f;

        _saveWifi.Click += async (_, _) => await SaveWifiAsync().ConfigureAwait(false);
        _findBackend.Click += async (_, _) => await FindBackendsAsync().ConfigureAwait(false);
        _saveBackend.Click += async (_, _) => await SaveBackendAsync().ConfigureAwait(false);
        _finishProvisioning.Click += (_, _) => FinishProvisioning();
        _resetWifi.Click += async (_, _) => await ResetWifiAsync().ConfigureAwait(false);
        AppendLog("配置范围仅限当前HOST直连的MCU。ESP串口固定使用UART5；ESP/Wi-Fi/TCP负责建立传输，不扫描其他MCU UART。");
        SetBusy(false);
        // When the form closes, both timers are stopped before the serial client, if any, is
        // disposed.
        FormClosed += async (_, _) =>
        {
            _mcuKeepAlive.Stop();
            _mcuRuntimeStatusTimer.Stop();
            if (_serialClient is not null)
                await _serialClient.DisposeAsync();
        };
        // Closing is refused while an operation is running.
        FormClosing += (_, e) => { if (_busy) e.Cancel = true; };
        // The ESP connection is attempted first; status polling starts only if the form still
        // exists and its lifetime has not been cancelled.
        Shown += async (_, _) =>
        {
            await ConnectMcuEspAsync().ConfigureAwait(true);
            if (IsDisposed || _lifetime.IsCancellationRequested) return;
            _mcuRuntimeStatusTimer.Start();
        };
    }

    /// <summary>
    /// AutoSize lets the width follow the caption; flat style together with UseVisualStyleBackColor
    /// = false lets the custom back colour show.
    /// </summary>
    private static Button CreateMcuActionButton(string text, Color backColor)
    {
        return new Button
        {
            Text = text,
            AutoSize = true,
            Height = 30,
            BackColor = backColor,
            ForeColor = Color.White,
            FlatStyle = FlatStyle.Flat,
            UseVisualStyleBackColor = false,
            Margin = new Padding(4, 2, 4, 2)
        };
    }

    /// <summary>
    /// Restarts the ESP through the MCU reset callback. Without that callback it only shows a
    /// warning, and the user must confirm; the default button is the second one, so pressing Enter
    /// cancels.
    /// </summary>
    private async Task ResetWifiAsync()
    {
        if (_resetEsp is null)
        {
            ProvisioningMessageBox.Show(
                this,
                "当前入口没有可用的 MCU 物理直连通道。",
                "WiFi 重置",
                MessageBoxButtons.OK,
                MessageBoxIcon.Warning);
            return;
        }

        if (ProvisioningMessageBox.Show(
                this,
                "确定通过 MCU 的 PD7 重启 ESP？\r\n\r\n无线连接会暂时中断，但不会清除 WiFi 和服务器配置。请先停止机器。",
                "WiFi 重置",
                MessageBoxButtons.YesNo,
                MessageBoxIcon.Question,
                MessageBoxDefaultButton.Button2) != DialogResult.Yes)
        {
            return;
        }

        // Runs as a named operation with an 8-second span, and its body receives a cancellation
        // token.
        await RunOperationAsync("WiFi 重置", TimeSpan.FromSeconds(8), async token =>
        {
            // The MCU session is released before the reset is requested.
            await ReleaseMcuSessionAsync().ConfigureAwait(true);
            // The synchronous reset callback runs on a worker thread; ConfigureAwait(true) brings
            // the code back to the UI thread for the label and dialog updates below.
            await Task.Run(_resetEsp, token).ConfigureAwait(true);
            // After the restart the Wi-Fi state, the configuration unlock and the known ESP
            // identity are cleared, so they have to be obtained again.
            _mcuWifiReady = false;
            _mcuConfigurationUnlocked = false;
            _connectedEspIdentity = null;
            connectionStatusLabel.Text = "ESP 正在重启，等待重新连接";
            connectionStatusLabel.ForeColor = Color.DarkOrange;
            AppendLog("MCU 已接受 ESP 重置请求；配置保持不变。等待 ESP 重启后可重新查询配置。");
            ProvisioningMessageBox.Show(
                this,
                "MCU 已接受重置请求。请等待 ESP 重启后重新查询配置。",
                "WiFi 重置",
                MessageBoxButtons.OK,
                MessageBoxIcon.Information);
        }, false).ConfigureAwait(true);
    }

    #endregion
}
