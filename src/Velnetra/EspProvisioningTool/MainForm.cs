/*
 * Provisions an ESP over a serial port from the main window. Auto-detect probes each COM port with
 * a TLV handshake, keeps the first client that answers, then reads the device's server settings
 * and the last SSID saved for that device. Wi-Fi scan results fill both the SSID combo box and the
 * list view. Choosing an SSID fills in its stored password. An already open serial handle can be
 * handed to a separate duplex self-test window, which relies on either this tool's TCP test server
 * or a backend diagnostics channel. Long operations run through RunOperationAsync with a name, a
 * timeout and a delegate that takes a cancellation token, while _busy and _activeOperation let
 * window closing cancel the running operation.
 */
using System.Net;
using System.Drawing;
using System.IO.Ports;
using System.Windows.Forms;
using Velnetra.EspProvisioning;
using SyneRex;

namespace Velnetra.EspProvisioningTool;

public partial class MainForm : Form
{
    /// <summary>
    /// Kept so that a second open request brings the existing window forward instead of creating
    /// another; the window's FormClosed handler sets it back to null.
    /// </summary>
    private BridgeSelfTestForm? _bridgeSelfTestWindow;
    /// <summary>
    /// Set only after a port answers the handshake; it is set to null when disposed on disconnect
    /// or when its port is handed to the self-test window.
    /// </summary>
    private EspSerialProvisioningClient? _serialClient;
    /// <summary>
    /// While true, the FormClosing handler cancels _activeOperation and refuses to close the form.
    /// </summary>
    private bool _busy;
    private bool _operationCancelledByUser;
    private CancellationTokenSource? _activeOperation;
    /// <summary>
    /// Trimmed SSID whose stored password was last looked up, so repeated TextChanged events for
    /// the same SSID do not overwrite a password the user typed.
    /// </summary>
    private string? _passwordSsid;
    private (EspNetworkState, byte)? _lastProgressStatus;
    /// <summary>
    /// Untranslated status text, kept so a language change can render it again in the new language.
    /// </summary>
    private string? _backendConnectionStatusSource;
    private TableLayoutPanel rootLayoutPanel;
    private Panel headerPanel;
    private Label titleLabel;
    private Label subtitleLabel;
    private TableLayoutPanel contentLayoutPanel;
    private GroupBox connectionGroupBox;
    private TableLayoutPanel connectionLayoutPanel;
    private Label comPortLabel;
    private ComboBox serialPortComboBox;
    private Button connectSerialButton;
    private Label hostLabel;
    private TextBox hostTextBox;
    private Button refreshButton;
    private Button openPageButton;
    private Label statusLabel;
    private Label connectionStatusLabel;
    private GroupBox wifiGroupBox;
    private TableLayoutPanel wifiLayoutPanel;
    private Label ssidLabel;
    private ComboBox ssidComboBox;
    private Button scanButton;
    private ListView wifiNetworksListView;
    private ColumnHeader wifiNameColumnHeader;
    private ColumnHeader signalColumnHeader;
    private ColumnHeader securityColumnHeader;
    private Label passwordLabel;
    private TextBox passwordTextBox;
    private CheckBox showPasswordCheckBox;
    private ProgressBar progressBar;
    private Button configureButton;
    private Button stopWifiButton;
    private Button clearButton;
    private GroupBox logGroupBox;
    private RichTextBox logTextBox;
    private CheckBox localServerEnabledCheckBox;
    private TextBox localServerHostTextBox;
    private NumericUpDown localServerPortNumeric;
    private CheckBox remoteServerEnabledCheckBox;
    private TextBox remoteServerHostTextBox;
    private NumericUpDown remoteServerPortNumeric;
    private Label backendConnectionStatusLabel;
    private Label channelLabel;
    private ComboBox channelComboBox;
    private GroupBox serverSettingsGroupBox;
    private TableLayoutPanel serverSettingsLayoutPanel;
    /// <summary>
    /// When set, the tool is on the MCU-relayed channel: connecting goes through ConnectMcuEspAsync
    /// and the self-test window refuses to open.
    /// </summary>
    private Func<byte[], byte[]>? _mcuExchange;
    private Label? _mcuUart;
    private Func<byte[]>? _candidatePorts;
    private Func<byte[]>? _readMcuProfile;
    private Func<byte[]>? _readMcuWirelessStatus;
    private Func<byte[], bool>? _saveMcuProfile;
    private Action? _resetEsp;
    private bool _mcuWifiReady;
    private bool _mcuConfigurationUnlocked;
    private string? _connectedEspIdentity;
    private EspProvisioningProfile? _lastProvisioningProfile;
    private Button _findBackend;
    private Button _saveWifi;
    private Button _saveBackend;
    private Button _finishProvisioning;
    private Button _resetWifi;
    private bool _mcuRuntimeStatusPolling;
    private string? _lastMcuRuntimeDescription;
    private byte _mcuSavedChannel;
    private bool _mcuSavedBssidValid;
    private bool _mcuSavedPasswordPresent;
    private Button _saveAndConnectServer;
    private Button _toggleListener;
    private ComboBox _serverClients;
    private TextBox _businessSend;
    private CheckBox _businessSendHex;
    private Button _sendBusiness;
    private Button _duplexSelfTest;

    private async Task OpenDuplexSelfTestWindowAsync()
    {
        // A window that was closed but not yet cleared counts as gone, so a fresh one is created.
        if (_bridgeSelfTestWindow != null && !_bridgeSelfTestWindow.IsDisposed)
        {
            _bridgeSelfTestWindow.Activate();
            return;
        }
        if (_mcuExchange != null)
        {
            ProvisioningMessageBox.Show(this, "当前是 Host→MCU→ESP 生产配网通道。此测试窗口只用于 COM 口直接连接 ESP、电脑模拟 MCU 的场景。", "无法打开测试窗口", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        // The list is refreshed before falling back to the combo box selection, so the selection
        // reflects ports that are present now; a connected client's own port takes priority.
        RefreshSerialPortList();
        string? portName = _serialClient?.PortName ?? serialPortComboBox.SelectedItem as string;
        if (string.IsNullOrWhiteSpace(portName))
        {
            ProvisioningMessageBox.Show(this, "没有可用的 COM 口。请插入 USB 串口模块并在 ESP 串口下拉框中选择端口。", "没有串口", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        // Without this tool's own listener, the window can still run if a listener already exists
        // at the configured local host and port; a host that does not parse as an IP address
        // counts as no listener.
        if (!_testServer.IsListening)
        {
            bool hasSharedListener = System.Net.IPAddress.TryParse(localServerHostTextBox.Text.Trim(), out var bridgeHost)
                && TryFindExistingListener(bridgeHost, decimal.ToInt32(localServerPortNumeric.Value), out _);
            if (!hasSharedListener)
            {
                ProvisioningMessageBox.Show(this, "请先启动本工具的 Server Socket，或者启动本机后台服务。测试窗口可以先打开并等待 ESP Client，不需要重新配置 ESP 端口。", "需要 Server Socket", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            try
            {
                SetBackendConnectionStatus("正在接入本机后台诊断通道（不重连ESP）", Color.DarkOrange);
                // Uses the form-lifetime token, so closing the main form cancels this connection
                // attempt.
                await _testServer.ConnectToBackendDiagnosticsAsync(new Uri("ws://127.0.0.1:5080/api/v1/diagnostics/raw-bridge"), _lifetime.Token);
                _toggleListener.Text = "后台诊断";
                SetBackendConnectionStatus("已复用后台 Server Socket；等待或保持现有ESP连接", Color.ForestGreen);
                AppendLog("[双向自检] 已接入本机后台诊断通道；不修改ESP目标端口，不关闭已有Client Socket。 ");
            }
            catch (Exception exception)
            {
                // On failure the status label is restored from whatever listener exists, and the
                // self-test window is not opened.
                RefreshExistingListenerStatus();
                ProvisioningMessageBox.Show(this, "本机后台尚不支持双向透传诊断，或者后台需要更新并重启。\n\n" + exception.Message, "无法接入后台诊断", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
        }
        // _serialClient is set to null before the handoff so that no main-window operation can use
        // the port while the test window holds it.
        var oldClient = _serialClient;
        System.IO.Ports.SerialPort? transferredPort = null;
        _serialClient = null;
        if (oldClient is not null)
        {
            // Detach the open SerialPort from its parser and hand the same handle over;
            // the port is neither closed nor reopened.
            oldClient.DiagnosticLineReceived -= AppendEspDiagnosticLine;
            transferredPort = oldClient.DetachSerialPortForRawBridgeTest();
        }
        SetSelectedSerialPort(portName);
        connectSerialButton.Text = "自动检测 ESP";
        connectSerialButton.Enabled = false;
        stopWifiButton.Enabled = false;
        connectionStatusLabel.Text = transferredPort != null
            ? portName + " 原句柄已转交测试窗口；TCP保持连接"
            : portName + " 将由测试窗口独占打开";
        connectionStatusLabel.ForeColor = Color.FromArgb(113, 72, 170);
        AppendLog(oldClient != null
            ? "[双向自检] 主窗口已把 " + portName + " 的原句柄直接转交测试窗口（未关闭/重开、未发送退出配网命令）；保留既有 ESP Client Socket。 "
            : "[双向自检] 主窗口未占用 " + portName + "；测试窗口将直接打开。 ");

        try
        {
            var form = new BridgeSelfTestForm(portName, _testServer, transferredPort);
            // If the constructor throws, transferredPort is still set and the catch block disposes
            // it; once the constructor succeeds, the port is no longer disposed here, even if Show
            // fails.
            transferredPort = null; // ownership is now accepted by the test window.
            _bridgeSelfTestWindow = form;
            _duplexSelfTest.Enabled = false;
            // The handler may run after the main form is gone, hence the IsDisposed check before
            // touching its controls.
            form.FormClosed += (_, _) =>
            {
                _bridgeSelfTestWindow = null;
                if (!IsDisposed)
                {
                    connectSerialButton.Enabled = true;
                    _duplexSelfTest.Enabled = true;
                    connectionStatusLabel.Text = portName + " 测试窗口已关闭；可重新自动检测 ESP";
                    connectionStatusLabel.ForeColor = Color.DimGray;
                    AppendLog("[双向自检] 测试窗口已关闭并释放 " + portName + "。 ");
                }
            };
            form.Show(this);
        }
        catch (Exception exception)
        {
            transferredPort?.Dispose();
            // Buttons are re-enabled, but _serialClient stays null, so the ESP must be
            // auto-detected again.
            connectSerialButton.Enabled = true;
            _duplexSelfTest.Enabled = true;
            ProvisioningMessageBox.Show(this, exception.Message, "无法打开测试窗口", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    private readonly CancellationTokenSource _lifetime = new();
    private readonly WifiPasswordStore _passwordStore = WifiPasswordStore.Load();
    private readonly List<(DateTime Time, string Message)> _logEntries = new();
    private readonly EspProvisioningHistoryStore _historyStore = EspProvisioningHistoryStore.Load();
    private readonly System.Windows.Forms.Timer _mcuKeepAlive = new() { Interval = 30000 };
    private readonly System.Windows.Forms.Timer _mcuRuntimeStatusTimer = new() { Interval = 3000 };
    private readonly byte[] _mcuSavedBssid = new byte[6];
    private readonly TcpBridgeTestServer _testServer = new();

    public MainForm()
    {
        InitializeComponent();
        InitializeDeviceSettingsUi();
        InitializeTcpServerUi();
        RefreshSerialPortList();

        connectSerialButton.Click += async (_, _) => await ToggleAutomaticSerialAsync();
        scanButton.Click += async (_, _) => await ScanWifiAsync();
        configureButton.Click += async (_, _) => await ConfigureWifiAsync();
        stopWifiButton.Click += async (_, _) => await StopOrDisconnectWifiAsync();
        clearButton.Click += async (_, _) => await ClearConfigurationAsync();
        refreshButton.Click += async (_, _) => await QueryProvisioningProfileAsync();
        openPageButton.Click += async (_, _) => await RefreshStatusAsync();
        wifiNetworksListView.SelectedIndexChanged += (_, _) => SelectNetworkFromList();
        ssidComboBox.TextChanged += (_, _) => LoadSavedPasswordForCurrentSsid();
        showPasswordCheckBox.CheckedChanged += (_, _) => passwordTextBox.UseSystemPasswordChar = !showPasswordCheckBox.Checked;

        // Closing while busy only requests cancellation and aborts this close, so the user has to
        // close again after the operation unwinds; _lifetime is cancelled only on a close that
        // proceeds.
        FormClosing += (_, e) =>
        {
            if (_busy)
            {
                _activeOperation?.Cancel();
                e.Cancel = true;
                return;
            }
            _lifetime.Cancel();
        };
        AppendLog("生产配网请从 Host 物理直连 MCU 后进入；独立工具保留 ESP 直连调试功能。");
        // The log box is left out of automatic translation because OnSharedLanguageChanged
        // rebuilds its whole text from _logEntries.
        AppLocalization.ExcludeText(logTextBox);
        AppLocalization.LanguageChanged += OnSharedLanguageChanged;
    }

    private void OnSharedLanguageChanged(object? sender, EventArgs e)
    {
        if (IsDisposed || Disposing) return;
        if (_backendConnectionStatusSource != null)
            SetBackendConnectionStatus(_backendConnectionStatusSource, backendConnectionStatusLabel.ForeColor);

        // Each stored entry is formatted again with its original time and a freshly translated
        // message, for example a message logged at 14:03:09 becomes "[14:03:09] " plus its
        // translation; any text that was not recorded in _logEntries is lost.
        logTextBox.Text = string.Concat(_logEntries.Select(entry => $"[{entry.Time:HH:mm:ss}] {ProvisioningMessageBox.Translate(entry.Message)}{Environment.NewLine}"));
        logTextBox.SelectionStart = logTextBox.TextLength;
        logTextBox.ScrollToCaret();
    }

    private async Task ToggleAutomaticSerialAsync()
    {
        // Disconnect path: both MCU readiness flags are reset, and the port selection is cleared
        // only in direct-ESP mode, because in MCU mode the combo box is left as is.
        if (_serialClient?.IsConnected == true)
        {
            _mcuWifiReady = false;
            _mcuConfigurationUnlocked = false;
            await _serialClient.DisposeAsync();
            _serialClient = null;
            if (_mcuExchange == null)
                SetSelectedSerialPort(null);
            if (_mcuUart != null)
                _mcuUart.Enabled = true;
            connectSerialButton.Text = _mcuExchange == null ? "自动检测 ESP" : "自动识别 ESP";
            stopWifiButton.Enabled = false;
            connectionStatusLabel.Text = "串口已断开";
            connectionStatusLabel.ForeColor = Color.DimGray;
            AppendLog("ESP 串口已断开。");
            SetBusy(false);
            return;
        }
        if (_mcuExchange != null)
            await ConnectMcuEspAsync();
        else
            await AutoDetectSerialAsync();
    }

    private async Task AutoDetectSerialAsync()
    {
        // Ports are sorted case-insensitively, and the previously selected port, if any, is moved
        // to the front so it is probed first.
        string[] ports = SerialPort.GetPortNames().OrderBy(name => name, StringComparer.OrdinalIgnoreCase).ToArray();
        string? preferredPort = serialPortComboBox.SelectedItem as string;
        if (!string.IsNullOrWhiteSpace(preferredPort))
            ports = ports.OrderBy(name => string.Equals(name, preferredPort, StringComparison.OrdinalIgnoreCase) ? 0 : 1)
                .ThenBy(name => name, StringComparer.OrdinalIgnoreCase)
                .ToArray();
        // Allows about 4 s per port plus 2 s, with at least 8 s overall: 3 ports give max(8, 14) =
        // 14 s, and 1 port gives max(8, 6) = 8 s.
        var timeout = TimeSpan.FromSeconds(Math.Max(8, ports.Length * 4 + 2));

        await RunOperationAsync("自动识别 ESP 串口", timeout, async token =>
        {
            if (ports.Length == 0)
            {
                RefreshSerialPortList();
                throw new InvalidOperationException("没有发现 COM 口，请插入 USB 串口模块后重试。");
            }
            AppendLog($"发现 {ports.Length} 个 COM 口，开始逐个发送 TLV 握手。");
            foreach (string portName in ports)
            {
                token.ThrowIfCancellationRequested();
                SetSelectedSerialPort(portName);
                var client = new EspSerialProvisioningClient();
                client.DiagnosticLineReceived += AppendEspDiagnosticLine;
                // The linked source ends a single probe after 3.5 s, and it also ends when the
                // overall operation is cancelled.
                using var probeSource = CancellationTokenSource.CreateLinkedTokenSource(token);
                probeSource.CancelAfter(TimeSpan.FromMilliseconds(3500));
                try
                {
                    EspSerialIdentity identity = await client.ConnectAsync(portName, probeSource.Token);
                    _serialClient = client;
                    // The MAC address identifies the device; the hostname is used instead when the
                    // MAC is blank. This value is the key for the SSID history lookup.
                    _connectedEspIdentity = string.IsNullOrWhiteSpace(identity.MacAddress) ? identity.Hostname : identity.MacAddress;
                    SetSelectedSerialPort(portName);
                    connectSerialButton.Text = "断开串口";
                    stopWifiButton.Enabled = true;
                    connectionStatusLabel.Text = "串口已连接 · " + identity.Chip + " · " + identity.Hostname;
                    connectionStatusLabel.ForeColor = Color.ForestGreen;
                    AppendLog($"电脑模拟 MCU 应答成功：{portName}；ESP MAC {identity.MacAddress}。");

                    try
                    {
                        // Uses the outer token rather than the probe token, so the settings read
                        // is not bound by the 3.5 s probe limit; a failure here is only logged and
                        // the connection stays.
                        var serverSettings = await client.GetDeviceSettingsAsync(token);
                        ApplyDeviceSettings(serverSettings);
                        AppendLog("已从 ESP Flash 读取服务器设置。");
                    }
                    catch (Exception settingsException)
                    {
                        AppendLog("设备设置读取失败（可能需要升级 ESP 固件）：" + settingsException.Message);
                    }
                    if (_historyStore.TryGetLastSsid(_connectedEspIdentity, out var history)) { ssidComboBox.Text = history; AppendLog("已显示该 ESP 上次成功保存的 Wi-Fi：" + history + "。"); }
                    return;
                }
                catch (OperationCanceledException) when (!token.IsCancellationRequested)
                {
                    await client.DisposeAsync();
                    AppendLog($"{portName} 未收到 ESP TLV 应答。");
                }
                catch (Exception exception)
                {
                    await client.DisposeAsync();
                    AppendLog($"跳过 {portName}：{exception.Message}");
                }
            }
            RefreshSerialPortList();
            // Reached only when every port either timed out or failed.
            throw new InvalidOperationException("COM 口均已检查，但没有收到合法的 ESP-MCU 配网协议 A5 5A 应答。请确认 ESP 已烧录本版固件。");
        }, true);
    }

    private async Task RefreshStatusAsync()
    {
        await RunOperationAsync("读取 ESP 状态", TimeSpan.FromSeconds(12), async token =>
        {
            LogProtocolTranslation("NETWORK_STATUS_QUERY", "GET_STATUS(0x04)");
            await ReadEspConnectionStatusAsync(RequireSerialClient(), token);
        }, true);
    }
    private async Task ScanWifiAsync()
    {
        await RunOperationAsync("向 ESP 查询附近 Wi-Fi", TimeSpan.FromSeconds(105), async token =>
        {
            LogProtocolTranslation("NETWORK_SCAN", "SCAN_WIFI(0x02)");
            AppendLog("ESP 正在扫描全部 2.4 GHz 信道（共 3 轮，最多约 1 分钟）…");
            // Drops entries with blank SSIDs, keeps the strongest entry for each case-sensitive
            // SSID, and sorts the survivors strongest first; two "Lab" entries at -70 and -55 dBm
            // leave one at -55.
            WifiChoice[] choices = (await RequireSerialClient().ScanWifiAsync(token))
                .Where(item => !string.IsNullOrWhiteSpace(item.Ssid))
                .GroupBy(item => item.Ssid, StringComparer.Ordinal)
                .Select(group => group.OrderByDescending(item => item.Rssi).First())
                .OrderByDescending(item => item.Rssi)
                .Select(item => new WifiChoice(item.Ssid, item.Rssi, item.Encryption, item.Channel, item.Bssid))
                .ToArray();
            PopulateNetworks(choices);
            AppendLog($"ESP 扫描完成：发现 {choices.Length} 个 Wi-Fi。");
        }, true);
    }

    private void PopulateNetworks(WifiChoice[] choices)
    {
        // The SSID text is captured before the items are cleared, so the user's choice can be
        // restored afterwards.
        string previous = ssidComboBox.Text;
        ssidComboBox.BeginUpdate();
        ssidComboBox.Items.Clear();
        ssidComboBox.Items.AddRange(choices);
        ssidComboBox.EndUpdate();

        wifiNetworksListView.BeginUpdate();
        wifiNetworksListView.Items.Clear();
        foreach (WifiChoice choice in choices)
        {
            var item = new ListViewItem(choice.Ssid) { Tag = choice };
            item.SubItems.Add($"{choice.Rssi} dBm");
            item.SubItems.Add($"{choice.SecurityDescription} · CH{choice.Channel}");
            wifiNetworksListView.Items.Add(item);
        }
        wifiNetworksListView.EndUpdate();

        WifiChoice? sameSsid = choices.FirstOrDefault(item => string.Equals(item.Ssid, previous, StringComparison.Ordinal));
        if (sameSsid != null)
            ssidComboBox.SelectedItem = sameSsid;
        else
            ssidComboBox.Text = string.IsNullOrWhiteSpace(previous) && choices.Length > 0 ? choices[0].Ssid : previous;
        // Selecting the kept SSID's row, or the first row when the box was empty, raises
        // SelectedIndexChanged, which also sets the SSID text and the channel.
        int selectedIndex = sameSsid != null ? Array.IndexOf(choices, sameSsid) : string.IsNullOrWhiteSpace(previous) ? 0 : -1;
        // The bounds check covers an empty scan with an empty previous SSID, where index 0 does
        // not exist.
        if (selectedIndex >= 0 && selectedIndex < choices.Length)
            wifiNetworksListView.Items[selectedIndex].Selected = true;
    }

    private void SelectNetworkFromList()
    {
        // Setting the SSID text here raises TextChanged, which in turn loads the saved password
        // for it.
        if (wifiNetworksListView.SelectedItems.Count > 0 && wifiNetworksListView.SelectedItems[0].Tag is WifiChoice choice)
        {
            ssidComboBox.Text = choice.Ssid;
            SelectChannel(choice.Channel);
        }
    }

    private void LoadSavedPasswordForCurrentSsid()
    {
        string ssid = ssidComboBox.Text.Trim();
        // TextChanged fires on every keystroke; returning when the trimmed SSID has not changed,
        // for example after only a trailing space, keeps the current password intact.
        if (string.Equals(_passwordSsid, ssid, StringComparison.Ordinal))
            return;

        _passwordSsid = ssid;
        if (!string.IsNullOrEmpty(ssid) && _passwordStore.TryGet(ssid, out string password))
        {
            passwordTextBox.Text = password;
            AppendLog("已从中央数据库自动填入 " + ssid + " 的保存密码。");
        }
        else
        {
            // An empty SSID, or one with no stored password, clears the box so the previous
            // network's password is not sent by mistake.
            passwordTextBox.Clear();
        }
    }
}
