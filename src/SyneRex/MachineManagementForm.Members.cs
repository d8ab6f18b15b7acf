/*
 * Runs the machine list window: the constructor lays out the bars, grid and log from builder
 * methods, shares one approval store and one set of listener settings with the Wi-Fi/serial hub,
 * and then wires events. On Load the saved route preferences are read in. On Shown the rows are
 * filled, the one-second timer starts, and the Wi-Fi listener is awaited before BLE starts (BLE
 * only where it is supported). Hub log and data events can arrive on any thread and are re-posted
 * to the UI thread, then appended to text boxes with a size cap. Approve, reject, forget and
 * rename work through the approval store and the hub's links, then rebuild the rows. The _closing
 * flag, set once by CloseMachineList, makes late hub events drop out while the hub is stopped and
 * disposed.
 */
using System.Globalization;
using System.Text;
using Dalbezo.Data;

namespace SyneRex;

/// <summary>
/// The machine list window's own state and start: the constructor composing the builders of the
/// other parts, the 1 s refresh, Load/Shown/Resize/FormClosing, the event wiring, and the
/// handlers for approve, reject, forget, rename, send test data and the pending details.
/// </summary>
internal sealed partial class MachineManagementForm : Form
{
    private const int MachineMetadataRefreshSeconds = 5;
    private const string RoutePreferenceDatabaseSection = "MachineRoutePreferences";
    /// <summary>
    /// Initial caption of the Wi-Fi toggle button, applied in BuildStatusRow.
    /// </summary>
    private const string ListenerStartButtonText = "启用WiFi";
    /// <summary>
    /// Character cap for the receive and log boxes: past 64,000, AppendMonitorLine keeps only the
    /// last 32,000 before adding the next line.
    /// </summary>
    private const int MonitorTextLimit = 64_000;
    /// <summary>
    /// Dark palette shared by the panels, labels and buttons built in this class.
    /// </summary>
    private static readonly Color WindowBack = Color.FromArgb(22, 24, 26);
    private static readonly Color PanelBack = Color.FromArgb(30, 33, 36);
    private static readonly Color BorderColor = Color.FromArgb(58, 62, 66);
    private static readonly Color TextPrimary = Color.FromArgb(228, 232, 230);
    private static readonly Color TextMuted = Color.FromArgb(150, 158, 155);
    private static readonly Color Accent = Color.FromArgb(46, 170, 112);

    private readonly MachineApprovalStore _approvals;
    private readonly MachineTcpListenerService _service;
    private readonly BluetoothCentralService _bluetoothService = new();
    private HostListenerSettings _listenerSettings;
    /// <summary>
    /// Horizontal DPI divided by 96, measured once in the constructor; at 144 DPI it is 1.5, so
    /// ScaleToDpi(100) gives 150.
    /// </summary>
    private readonly float _dpiScale;
    /// <summary>
    /// A WinForms timer, so Tick runs on the UI thread; it is started in Shown and stopped by
    /// CloseMachineList.
    /// </summary>
    private readonly System.Windows.Forms.Timer _refreshTimer = new() { Interval = 1000 };

    private readonly DataGridView _machineGrid = new();
    private readonly Label _databaseAddress = new();
    private readonly Label _totalValue = new();
    private readonly Label _onlineValue = new();
    private readonly Label _pendingValue = new();
    private readonly Label _userValue = new() { AutoSize = true, Margin = new Padding(0, 8, 8, 0) };
    private readonly Label _bluetoothStatusValue = new() { AutoSize = true, Margin = new Padding(16, 8, 8, 0), Cursor = Cursors.Hand };
    private readonly Button _databaseConnectionButton = new();
    private readonly Button _openHostButton = new();
    private readonly Button _routeButton = new();
    private readonly Button _renameMachineButton = new();
    private readonly Button _approveButton = new();
    private readonly Button _rejectButton = new();
    private readonly Button _forgetButton = new();
    private readonly Button _automationButton = new();
    private readonly Button _databaseButton = new();
    private readonly Button _templateButton = new();
    private readonly Button _userManagementButton = new();
    private readonly Button _wifiProvisionButton = new();
    private readonly Button _listenerSettingsButton = new();
    private readonly Button _listenerToggleButton = new();
    private readonly Button _bluetoothToggleButton = new();
    private readonly Button _probeSerialButton = new();
    private readonly Button _sendTestButton = new();
    private readonly TextBox _receiveBox = new();
    private readonly TextBox _logBox = new();
    private readonly TextBox _testSendInput = new() { Width = 260, Margin = new Padding(0, 6, 6, 0) };
    private readonly ComboBox _serialPortInput = new() { Width = 160, DropDownStyle = ComboBoxStyle.DropDownList, Margin = new Padding(0, 6, 6, 0) };
    private readonly RadioButton _showAllConnectionsRadio = new() { Text = "全部", AutoSize = true, Checked = true };
    private readonly RadioButton _showApprovedConnectionsRadio = new() { Text = "已添加", AutoSize = true };
    private readonly RadioButton _showConnectionsWithMcuIdRadio = new() { Text = "有 MCU ID", AutoSize = true };

    /// <summary>
    /// Open controller windows, keyed case-insensitively; each one still open is closed by
    /// CloseMachineList.
    /// </summary>
    private readonly Dictionary<string, MainForm> _hostWindows = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Local control leases, keyed case-insensitively; CloseMachineList disposes all of them and
    /// then empties the map.
    /// </summary>
    private readonly Dictionary<string, IDisposable> _localHostLeases = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Last route chosen per machine, keyed by RouteIdentity(row) ignoring case;
    /// LoadRoutePreferences fills it on Load, WithRoutePreferences applies it, and ForgetMachine
    /// removes an entry.
    /// </summary>
    private readonly Dictionary<string, MachineRoutePreference> _routePreferences = new(StringComparer.OrdinalIgnoreCase);
    private MachineAutomationForm? _automationForm;
    /// <summary>
    /// Set once by CloseMachineList; later log and data events return early, and a second close
    /// does nothing.
    /// </summary>
    private bool _closing;
    private bool _openingHost;
    private bool _updatingMachineActionSizes;
    private bool _machineRowsRefreshBusy;
    private int _machineRefreshQueued;
    private int _machineMetadataRevision;
    private DateTime _machineMetadataRefreshAfter = DateTime.MinValue;
    private MachineFarmMetadata? _machineMetadata;
    /// <summary>
    /// Starts as an empty array rather than null, so readers have a list before the first refresh
    /// finishes.
    /// </summary>
    private IReadOnlyList<MachineFarmRow> _machineRowsSnapshot = Array.Empty<MachineFarmRow>();
    private Task? _machineRowsRefreshTask;

    /// <summary>
    /// Default path: a fresh approval store plus listener settings read by
    /// HostListenerSettings.Load.
    /// </summary>
    internal MachineManagementForm()
        : this(new MachineApprovalStore(), HostListenerSettings.Load())
    {
    }

    internal MachineManagementForm(MachineApprovalStore approvals, HostListenerSettings listenerSettings)
    {
        _approvals = approvals;
        _listenerSettings = listenerSettings;
        // The hub gets the same store and settings objects as the window, so approvals made here
        // and by the hub go to one store.
        _service = new MachineTcpListenerService(approvals, listenerSettings);
        // The Graphics object is disposed right after the DPI is read; only the ratio is kept.
        using (var graphics = CreateGraphics()) _dpiScale = graphics.DpiX / 96F;
        Text = "SyneRex 机器管理";
        Icon = AppBranding.LoadIcon();
        Font = new Font("Microsoft YaHei UI", 9F);
        BackColor = WindowBack;
        ForeColor = TextPrimary;
        StartPosition = FormStartPosition.CenterScreen;
        MinimumSize = new Size(1100, 680);
        Size = new Size(1440, 860);
        Padding = new Padding(16, 8, 16, 8);

        // Six rows: a 44 px database bar, three auto-sized rows (toolbar, status, connection),
        // then the remaining height split 64/36 between the machine grid and the log panel.
        var layout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 6, BackColor = WindowBack };
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 44));
        layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 64));
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 36));
        layout.Controls.Add(BuildDatabaseConnectionBar(), 0, 0);
        layout.Controls.Add(BuildToolbar(), 0, 1);
        layout.Controls.Add(BuildStatusRow(), 0, 2);
        layout.Controls.Add(BuildConnectionRow(), 0, 3);
        layout.Controls.Add(BuildMachineGrid(), 0, 4);
        // Mono's grid paints only cell styles that carry a font.
        _machineGrid.DefaultCellStyle.Font = Font;
        layout.Controls.Add(BuildLogPanel(), 0, 5);
        Controls.Add(layout);
        // Labels filled with run-time values are registered with AppLocalization.ExcludeText, as
        // are the test-data input and the name box in AskMachineName.
        AppLocalization.ExcludeText(_userValue);
        AppLocalization.ExcludeText(_bluetoothStatusValue);
        // Wiring comes last, once every control and the hub service exist.
        WireEvents();
    }

    /// <summary>
    /// The permission properties query HostAccountContext on every read, so they follow the current
    /// account without any cached value.
    /// </summary>
    private bool IsSuperAdministrator => HostAccountContext.IsUiSuperAdministrator;

    private bool CanOperateMachine => HostAccountContext.HasUiPermission("MACHINE.OPERATE");

    private bool CanConfigureMachine => HostAccountContext.HasUiPermission("MACHINE.CONFIGURE");

    /// <summary>
    /// Rounds to the nearest pixel, e.g. 44 at a scale of 1.25 is 55.
    /// </summary>
    private int ScaleToDpi(int logical) => (int)Math.Round(logical * _dpiScale);

    /// <summary>The summary cards, the Wi-Fi and BLE status with their switches, and the ESP setup.</summary>
    private Control BuildStatusRow()
    {
        // The cards start at "0" until the first refresh; the wireless column stacks the Wi-Fi row
        // above the BLE row.
        var row = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoSize = true, WrapContents = false, Padding = new Padding(0, 6, 0, 6), BackColor = WindowBack };
        row.Controls.Add(CreateSummaryCard("机器总数", _totalValue, "0"));
        row.Controls.Add(CreateSummaryCard("在线", _onlineValue, "0", Accent));
        row.Controls.Add(CreateSummaryCard("待批准", _pendingValue, "0", Color.Orange));
        var wireless = new FlowLayoutPanel { AutoSize = true, FlowDirection = FlowDirection.TopDown, WrapContents = false, Margin = new Padding(8, 0, 0, 0) };
        var wifi = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = Padding.Empty };
        ConfigureButton(_listenerToggleButton, ListenerStartButtonText, Color.FromArgb(48, 112, 122));
        ConfigureButton(_listenerSettingsButton, "连接设置", Color.FromArgb(78, 82, 88));
        ConfigureButton(_wifiProvisionButton, "WIFI配置", Color.FromArgb(73, 105, 130));
        wifi.Controls.AddRange([_userValue, _listenerToggleButton, _listenerSettingsButton, _wifiProvisionButton]);
        var ble = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = new Padding(0, 6, 0, 0) };
        ConfigureButton(_bluetoothToggleButton, "启用BLE", Color.FromArgb(48, 112, 122));
        // Overrides the 16 px left margin set in the field initializer, because this label now
        // starts the BLE row.
        _bluetoothStatusValue.Margin = new Padding(0, 8, 8, 0);
        ble.Controls.AddRange([_bluetoothStatusValue, _bluetoothToggleButton]);
        wireless.Controls.AddRange([wifi, ble]);
        row.Controls.Add(wireless);
        return row;
    }

    /// <summary>The list filter, the manual serial probe and the test data sender.</summary>
    private Control BuildConnectionRow()
    {
        var row = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoSize = true, WrapContents = true, Padding = new Padding(0, 0, 0, 6), BackColor = WindowBack };
        foreach (var radio in new[] { _showAllConnectionsRadio, _showApprovedConnectionsRadio, _showConnectionsWithMcuIdRadio })
        {
            radio.ForeColor = TextPrimary;
            radio.Margin = new Padding(0, 8, 12, 0);
            // Switching radios raises CheckedChanged on both the old and the new one; refreshing
            // only for the newly checked one gives a single refresh per switch.
            radio.CheckedChanged += (_, _) => { if (radio.Checked) RefreshMachineRowsCached(); };
        }
        var filter = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = new Padding(0, 0, 24, 0) };
        filter.Controls.Add(new Label { Text = "显示：", AutoSize = true, ForeColor = TextMuted, Margin = new Padding(0, 8, 4, 0) });
        filter.Controls.AddRange([_showAllConnectionsRadio, _showApprovedConnectionsRadio, _showConnectionsWithMcuIdRadio]);
        ConfigureButton(_probeSerialButton, "探测串口", Color.FromArgb(73, 105, 130));
        ConfigureButton(_sendTestButton, "发送测试数据", Color.FromArgb(73, 105, 130));
        _probeSerialButton.Margin = new Padding(0, 0, 24, 0);
        _sendTestButton.Margin = Padding.Empty;
        AppLocalization.ExcludeText(_testSendInput);
        row.Controls.Add(filter);
        row.Controls.Add(new Label { Text = "串口：", AutoSize = true, ForeColor = TextMuted, Margin = new Padding(0, 8, 4, 0) });
        row.Controls.AddRange([_serialPortInput, _probeSerialButton]);
        row.Controls.Add(new Label { Text = "测试数据：", AutoSize = true, ForeColor = TextMuted, Margin = new Padding(0, 8, 4, 0) });
        row.Controls.AddRange([_testSendInput, _sendTestButton]);
        return row;
    }

    /// <summary>
    /// Hooks control events, hub events, the static database state event, the timer and the form's
    /// lifecycle; hub events may fire off the UI thread and are marshalled by their handlers.
    /// </summary>
    private void WireEvents()
    {
        _databaseConnectionButton.Click += (_, _) => OpenDatabaseConnection();
        _openHostButton.Click += (_, _) => OpenSelectedHost(null);
        _routeButton.Click += (_, _) => ShowRouteMenu();
        _renameMachineButton.Click += (_, _) => RenameSelectedMachine();
        _approveButton.Click += async (_, _) => await ApproveSelectedMachineAsync();
        _rejectButton.Click += (_, _) => RejectMachine(SelectedRow());
        _forgetButton.Click += (_, _) => ForgetSelectedMachine();
        _automationButton.Click += (_, _) => OpenAutomationCenter();
        _databaseButton.Click += (_, _) => OpenDatabaseManagement();
        _templateButton.Click += (_, _) => OpenTemplateLibrary();
        _userManagementButton.Click += (_, _) => OpenUserManagement();
        _wifiProvisionButton.Click += (_, _) => OpenUartWifiProvisioning();
        _listenerSettingsButton.Click += async (_, _) => await OpenListenerSettingsAsync();
        _listenerToggleButton.Click += async (_, _) => await ToggleListenerAsync();
        _bluetoothToggleButton.Click += async (_, _) => await ToggleBluetoothAsync();
        _bluetoothStatusValue.Click += (_, _) => ShowBluetoothCandidates();
        _probeSerialButton.Click += async (_, _) => await ProbeSelectedSerialPortAsync();
        _sendTestButton.Click += async (_, _) => await SendTestDataAsync();
        // Typing test data or picking a port re-evaluates which action buttons are enabled.
        _testSendInput.TextChanged += (_, _) => UpdateActionButtons();
        _serialPortInput.SelectedIndexChanged += (_, _) => UpdateActionButtons();
        _machineGrid.CellDoubleClick += MachineGridCellDoubleClick;
        _machineGrid.CellContentClick += async (_, eventArgs) => await HandleMachineGridActionAsync(eventArgs);
        _machineGrid.SelectionChanged += (_, _) => UpdateActionButtons();

        // The hub's events are not unsubscribed; closing disposes the hub instead.
        _service.ConnectionsChanged += OnConnectionsChanged;
        _service.Log += AppendLog;
        _service.RawDataReceived += AppendReceivedData;
        _service.BluetoothBindingUpdated += ShowBluetoothBindingUpdate;
        // A static event holds a reference to this form until CloseMachineList unsubscribes.
        DatabaseSettings.StateChanged += OnDatabaseConnectionStateChanged;
        _refreshTimer.Tick += (_, _) =>
        {
            // Each tick refreshes the rows and the listener status.
            RefreshMachineRowsCached();
            RefreshListenerStatus();
        };

        Load += (_, _) =>
        {
            // Route preferences are loaded here, before Shown builds the first rows that use them.
            LoadRoutePreferences();
            RefreshDatabaseAddress();
            RefreshListenerStatus();
            UpdateMachineActionButtonSizes();
        };
        Shown += async (_, _) =>
        {
            // Mono keeps a docked multiline TextBox one line high until its parent lays out again
            // once the handles exist.
            _receiveBox.Parent?.PerformLayout();
            // Both parents are laid out again first, so the boxes have their full height before
            // anything is appended.
            _logBox.Parent?.PerformLayout();
            UpdateMachineActionButtonSizes();
            // The rows are filled once before the timer starts, then the Wi-Fi listener is
            // awaited, and BLE starts after it if supported; the last status refresh reflects
            // both.
            RefreshMachineRows();
            _refreshTimer.Start();
            await StartListenerAsync(showError: false);
            if (BluetoothCentralService.IsSupported) await StartBluetoothAsync(showError: false);
            RefreshListenerStatus();
        };
        Resize += (_, _) => UpdateMachineActionButtonSizes();
        FormClosing += (_, _) => CloseMachineList();
    }

    /// <summary>
    /// Stops the refresh, closes the controller windows, gives back their control leases and
    /// stops the hub (Wi-Fi, serial discovery, every link) and BLE.
    /// </summary>
    private void CloseMachineList()
    {
        // Also reached again if the window closes a second time; the flag makes it run once.
        if (_closing) return;
        _closing = true;
        _refreshTimer.Stop();
        DatabaseSettings.StateChanged -= OnDatabaseConnectionStateChanged;
        _automationForm?.Close();
        // Iterates a copy so the dictionary can change while the windows close.
        foreach (var host in _hostWindows.Values.ToArray())
        {
            if (!host.IsDisposed) host.Close();
        }
        foreach (var lease in _localHostLeases.Values.ToArray()) lease.Dispose();
        _localHostLeases.Clear();
        // The background task captures the two services through locals.
        var service = _service;
        var bluetooth = _bluetoothService;
        // BLE stops first, then the hub is disposed on the thread pool; the UI thread waits at
        // most 10 seconds, after which closing goes on even if the task is still running.
        Task.Run(async () =>
        {
            await bluetooth.StopAsync().ConfigureAwait(false);
            await service.DisposeAsync().ConfigureAwait(false);
        }).Wait(TimeSpan.FromSeconds(10));
    }

    /// <summary>
    /// Safe to call from any thread; off the UI thread it re-posts itself with BeginInvoke, and an
    /// InvalidOperationException (no window handle) drops the line.
    /// </summary>
    private void AppendLog(string text)
    {
        if (_closing || IsDisposed) return;
        if (InvokeRequired)
        {
            try { BeginInvoke(() => AppendLog(text)); } catch (InvalidOperationException) { }
            return;
        }
        // Prefixes local time as HH:mm:ss and trims surrounding whitespace from the message.
        AppendMonitorLine(_logBox, $"{DateTime.Now:HH:mm:ss} {text.Trim()}");
    }

    /// <summary>
    /// Renders the received bytes as space-separated hex pairs, e.g. {0x01, 0xAB} becomes "01 AB",
    /// after the link's display name and an arrow.
    /// </summary>
    private void AppendReceivedData(IMachineChannelConnection source, byte[] data)
    {
        if (_closing || IsDisposed) return;
        if (InvokeRequired)
        {
            try { BeginInvoke(() => AppendReceivedData(source, data)); } catch (InvalidOperationException) { }
            return;
        }
        AppendMonitorLine(_receiveBox, $"{DateTime.Now:HH:mm:ss} {source.DisplayName} ← {BitConverter.ToString(data).Replace('-', ' ')}");
    }

    /// <summary>Appends a line, keeping only the newer half once the box passes the limit.</summary>
    private static void AppendMonitorLine(TextBox box, string line)
    {
        // E.g. a box at 64,001 characters is cut to its last 32,000 and then gets the new line;
        // the cut can start in the middle of a line.
        if (box.TextLength > MonitorTextLimit) box.Text = box.Text.Substring(box.TextLength - MonitorTextLimit / 2);
        box.AppendText(line + Environment.NewLine);
    }

    /// <summary>The RSSI a signal cell shows ("-60 dBm"), or null for "—" and anything else.</summary>
    internal static int? BleRssiSortKey(object value)
    {
        // "−72 dBm" (typographic minus) becomes "-72" and parses to -72; "—", an empty string or
        // null leave nothing parseable, so the result is null.
        var text = (Convert.ToString(value, CultureInfo.InvariantCulture) ?? string.Empty)
            .Replace("dBm", string.Empty).Replace('−', '-').Trim();
        return int.TryParse(text, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out var rssi) ? rssi : null;
    }

    /// <summary>
    /// An approved machine opens its controller window; an unapproved one that has reported or is
    /// still reporting its identity shows the link's details.
    /// </summary>
    internal static MachineRowDoubleClickAction ResolveMachineRowDoubleClick(Guid? machineId, ManagedMachineState state) =>
        machineId.HasValue ? MachineRowDoubleClickAction.OpenHost
            : state is ManagedMachineState.PendingApproval or ManagedMachineState.AwaitingIdentity
                ? MachineRowDoubleClickAction.ShowPendingDetails
                : MachineRowDoubleClickAction.None;

    /// <summary>
    /// Uses the pending link, or else the first available one; with neither, nothing is shown.
    /// </summary>
    private void ShowPendingConnectionDetails(MachineFarmRow machine)
    {
        var connection = machine.PendingConnection ?? machine.AvailableConnections?.FirstOrDefault();
        if (connection is null) return;
        var details = new StringBuilder()
            .AppendLine("设备：" + connection.DisplayName)
            .AppendLine("MCU ID：" + (string.IsNullOrWhiteSpace(connection.McuUniqueId) ? "未获取" : connection.McuUniqueId))
            .AppendLine("通道：" + connection.ChannelLabel + " · " + connection.RemoteEndpoint)
            .AppendLine("MAC：" + (string.IsNullOrWhiteSpace(connection.PeerMacAddress) ? "—" : connection.PeerMacAddress))
            .AppendLine("主机名：" + Join(connection.Hostname, connection.Chip))
            .AppendLine("固件：" + Join(connection.FirmwareVersion, null))
            .AppendLine("状态：" + TranslateMachineStatus(StateText(connection.State)) + " · " + connection.StatusDetail)
            .AppendLine("最近活动：" + connection.LastActivityAt.ToString("G"));
        AppMessageBox.Show(this, details.ToString(), "待批准连接", MessageBoxButtons.OK, MessageBoxIcon.Information);
    }

    /// <summary>
    /// The chosen route's link as it stands now: the same link while the hub still holds it, else
    /// the link of the same kind that the machine's MCU came back on.
    /// </summary>
    private MachineRouteChoice ResolveLatestHostRouteChoice(MachineFarmRow machine, MachineRouteChoice choice)
    {
        // A choice without a link is returned unchanged.
        if (choice.Connection is not { } chosen) return choice;
        var live = _service.Snapshot().ToArray();
        // If the chosen link is still in the hub's current snapshot, the choice stands.
        if (live.Contains(chosen)) return choice;
        // Uses the row's MCU id, falling back to the one the stale link reported.
        var uid = string.IsNullOrWhiteSpace(machine.McuUniqueId) ? chosen.McuUniqueId : machine.McuUniqueId;
        // Takes the first live link of the same channel type whose MCU matches; if none matches,
        // the original and now stale choice is returned.
        var replacement = live.FirstOrDefault(connection => connection.ChannelType == chosen.ChannelType
            && MachineIdentityComparer.SameMcu(connection.McuUniqueId, uid));
        return replacement is null ? choice : choice with { Connection = replacement };
    }

    /// <summary>The rows with the route each machine's user last chose.</summary>
    private IReadOnlyList<MachineFarmRow> WithRoutePreferences(IReadOnlyList<MachineFarmRow> rows) =>
        rows.Select(row => _routePreferences.TryGetValue(RouteIdentity(row), out var preference)
            ? row with { RoutePreference = preference }
            : row).ToList();

    /// <summary>Approves ("添加") the selected machine's pending link under a name the user gives.</summary>
    private async Task ApproveSelectedMachineAsync()
    {
        var row = SelectedRow();
        // Returns silently unless the row has a pending link, is not yet approved (no machine id),
        // and has a known MCU id.
        if (row?.PendingConnection is not { } pending || row.MachineId.HasValue || string.IsNullOrWhiteSpace(row.McuUniqueId)) return;
        if (AskMachineName("添加机器", pending.DisplayName) is not { } name) return;
        // Disabled for the duration so a second click cannot start another approval.
        _approveButton.Enabled = false;
        try
        {
            await ApproveMachineAsync(row, name);
        }
        catch (Exception ex)
        {
            AppMessageBox.Show(this, "添加失败：" + ex.Message, "添加机器", MessageBoxButtons.OK, MessageBoxIcon.Error);
            // After a failure the rows are rebuilt so the grid matches the hub again.
            RefreshMachineRows();
        }
    }

    /// <summary>
    /// Requires a row with a pending link. Approve runs on the thread pool; a failure is logged and
    /// rethrown so the caller can show it.
    /// </summary>
    internal async Task ApproveMachineAsync(MachineFarmRow row, string name)
    {
        var pending = row.PendingConnection!;
        try
        {
            await Task.Run(() => _service.Approve(pending, name));
        }
        catch (Exception ex)
        {
            AppendLog(name + "：添加失败：" + ex.Message);
            throw;
        }
        // IsApproved, read after Approve returns, tells a finished add from an approval that is
        // saved but still waits for the channel.
        AppendLog(pending.IsApproved
            ? $"{name}：已添加（MCU ID {row.McuUniqueId}）。"
            : $"{name}：批准已保存，等待通道完成连接。");
        RefreshMachineRows();
    }

    /// <summary>
    /// A null row, a row without a pending link, or one already approved is ignored.
    /// </summary>
    internal void RejectMachine(MachineFarmRow? row)
    {
        if (row?.PendingConnection is not { } pending || row.MachineId.HasValue) return;
        pending.Reject();
        AppendLog(pending.DisplayName + "：连接已拒绝。");
        RefreshMachineRows();
    }

    private void ForgetSelectedMachine()
    {
        var row = SelectedRow();
        if (row is null || AppMessageBox.Show(this, $"确定删除机器“{row.DisplayName}”？\r\n删除后该机器需要重新添加。", "删除",
                MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) != DialogResult.Yes) return;
        try
        {
            ForgetMachine(row);
        }
        catch (Exception ex)
        {
            AppMessageBox.Show(this, "删除失败：" + ex.Message, "删除", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    /// <summary>
    /// Deletes ("删除") an approved machine (its approval and every channel's trust) and closes its
    /// links, or forgets the trust of a serial port whose MCU has not identified itself.
    /// </summary>
    internal void ForgetMachine(MachineFarmRow row)
    {
        // A row with a machine id goes to the approved-machine branch unless its state is
        // UnknownMachine; such a row takes the serial-trust branch instead.
        if (row.MachineId is { } machineId && row.State != ManagedMachineState.UnknownMachine)
        {
            _approvals.RemoveMachine(machineId);
            // Every live link carrying this machine id is rejected, whatever its channel.
            foreach (var connection in _service.Snapshot().Where(connection => connection.MachineId == machineId))
                connection.Reject();
        }
        else
        {
            // Only physical links in the UnknownMachine state lose their trust, keyed by channel
            // type and device id.
            foreach (var connection in (row.AvailableConnections ?? []).Where(connection =>
                         connection.State == ManagedMachineState.UnknownMachine && IsPhysicalConnection(connection)))
            {
                _approvals.Remove(connection.ChannelType, connection.DeviceId);
                connection.Reject();
            }
        }
        // The route preference is dropped and saved in both branches.
        _routePreferences.Remove(RouteIdentity(row));
        SaveRoutePreferences();
        AppendLog(row.DisplayName + "：已删除。");
        RefreshMachineRows();
    }

    private void RenameSelectedMachine()
    {
        var row = SelectedRow();
        // Needs an approved row; cancel, an empty name, or the same name leaves it unchanged. The
        // comparison is ordinal and case-sensitive, so a change of case alone still renames.
        if (row?.MachineId is null || AskMachineName("修改机器名称", row.DisplayName) is not { } name || name == row.DisplayName) return;
        try
        {
            RenameMachine(row, name);
        }
        catch (Exception ex)
        {
            AppMessageBox.Show(this, ex.Message, "修改机器名称", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }

    /// <summary>
    /// row.MachineId must be set; errors from the store reach RenameSelectedMachine, which shows
    /// them.
    /// </summary>
    internal void RenameMachine(MachineFarmRow row, string name)
    {
        _approvals.RenameMachine(row.MachineId!.Value, name);
        AppendLog($"{row.DisplayName}：已改名为 {name}。");
        RefreshMachineRows();
    }

    private async Task SendTestDataAsync()
    {
        var row = SelectedRow();
        var text = _testSendInput.Text;
        // Needs an active link and non-empty text; the text is not trimmed, so spaces alone are
        // sent.
        if (row?.ActiveConnection is not { } connection || text.Length == 0) return;
        _sendTestButton.Enabled = false;
        try
        {
            // The count logged is bytes, not characters: "AB" is 2 bytes, and a single CJK
            // character is 3.
            var data = Encoding.UTF8.GetBytes(text);
            AppendLog(await connection.SendApprovedAsync(data)
                ? $"{row.DisplayName}：已发送测试数据 {data.Length} 字节。"
                : $"{row.DisplayName}：测试数据发送失败：{connection.StatusDetail}");
        }
        catch (Exception ex)
        {
            AppendLog(row.DisplayName + "：测试数据发送失败：" + ex.Message);
        }
        finally
        {
            // The finally block recomputes button states with UpdateActionButtons rather than
            // setting Enabled back directly.
            UpdateActionButtons();
        }
    }

    /// <summary>Asks for a machine name (1 to 100 characters); null when cancelled.</summary>
    private string? AskMachineName(string title, string current)
    {
        // The dialog is disposed on return through using.
        using var dialog = new Form
        {
            Text = title,
            StartPosition = FormStartPosition.CenterParent,
            FormBorderStyle = FormBorderStyle.FixedDialog,
            MaximizeBox = false,
            MinimizeBox = false,
            ShowInTaskbar = false,
            ClientSize = new Size(420, 110),
            Font = Font
        };
        // MaxLength caps the input at 100 characters; the trimmed-length check in the return gives
        // the lower bound of 1.
        var input = new TextBox { Text = current, MaxLength = 100, Location = new Point(16, 20), Width = 388 };
        AppLocalization.ExcludeText(input);
        var ok = new Button { Text = "确定", DialogResult = DialogResult.OK, Location = new Point(232, 64), Size = new Size(82, 30) };
        var cancel = new Button { Text = "取消", DialogResult = DialogResult.Cancel, Location = new Point(322, 64), Size = new Size(82, 30) };
        dialog.Controls.AddRange([input, ok, cancel]);
        dialog.AcceptButton = ok;
        dialog.CancelButton = cancel;
        // The name box is excluded before Apply runs on the dialog.
        AppLocalization.Apply(dialog);
        return dialog.ShowDialog(this) == DialogResult.OK && input.Text.Trim().Length > 0 ? input.Text.Trim() : null;
    }
}
