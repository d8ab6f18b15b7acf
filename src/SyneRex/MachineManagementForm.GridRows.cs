/*
 * Refreshes the machine management grid from a list of machine rows, reusing existing DataGridView
 * rows by key instead of rebuilding them, then recomputes the summary counters and the serial port
 * list. ApplyMachineRows filters the candidates first, then updates or removes each existing grid
 * row, appends rows for keys it has not seen, and restores selection on appended rows. The
 * per-cell helpers pick one connection from the active, pending, available and firmware recovery
 * connections, ranking them by type, approval, state and last activity. OnConnectionsChanged can
 * be called off the UI thread and uses the _machineRefreshQueued flag so at most one marshalled
 * refresh is waiting at a time. Cell values and styles are written only when they differ from what
 * is already there.
 */
using System.Text.Json;
using System.Windows.Forms;
using System.Drawing;
using Dalbezo.Data;

namespace SyneRex;

internal sealed partial class MachineManagementForm : Form
{
    private void ApplyMachineRows(IReadOnlyList<MachineFarmRow> rows)
    {
        // Capture the selected key before rows are removed or added, so a row appended below for
        // the same key can be selected again.
        var selectedKey = SelectedRow()?.Key;
        var candidates = AttachBluetoothRecoveryRoutes(rows);
        // Maps each normalized registered Bluetooth MAC to the MachineId that owns it, ignoring
        // case; when several machines share a MAC, the first in candidate order wins.
        // DisplayMacAddress uses this map to spot a MAC that is registered to a different machine.
        var registeredBluetoothMacOwners = candidates
            .Where(machine => machine.MachineId.HasValue)
            .Select(machine => (MachineId: machine.MachineId!.Value,
                Mac: MachineFarmRepository.NormalizeBluetoothMac(machine.RegisteredBluetoothMacAddress)))
            .Where(item => item.Mac != null)
            .GroupBy(item => item.Mac!, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(group => group.Key, group => group.First().MachineId, StringComparer.OrdinalIgnoreCase);
        // viewCandidates also drive the counters below, so the counters ignore the radio-button
        // filter but still leave out hidden rejected rows and Bluetooth-only rows without an MCU
        // ID.
        var viewCandidates = candidates
            .Where(machine => ShouldDisplayMachineRow(machine.State, machine.MachineId, machine.McuUniqueId))
            .Where(machine => !IsUnidentifiedBluetoothCandidate(machine))
            .ToList();
        var viewRows = viewCandidates.Where(MatchesCurrentFilter).ToList();
        // ToDictionary throws on keys that are equal ignoring case, so row keys must be unique.
        // The loop below consumes entries from this map, and whatever is left is the set of rows
        // to append.
        var freshRowsByKey = viewRows.ToDictionary(item => item.Key, StringComparer.OrdinalIgnoreCase);
        _machineGrid.SuspendLayout();
        try
        {
            // 同表格复用对应关系设备行：行集合未变化时只刷新单元格，
            // 避免 DataGridView 每一秒重建行导致滚动位置与鼠标操作区域发生跳变。
            for (var index = _machineGrid.Rows.Count - 1; index >= 0; index--)
            {
                var gridRow = _machineGrid.Rows[index];
                // Iterates from the end so RemoveAt does not shift rows that have not been visited
                // yet. A row whose Tag is not a MachineFarmRow, or whose key is no longer present,
                // is removed; any other row is updated in place and its key is taken out of the
                // map.
                if (gridRow.Tag is not MachineFarmRow machine ||
                    !freshRowsByKey.Remove(machine.Key, out var freshMachine))
                {
                    _machineGrid.Rows.RemoveAt(index);
                    continue;
                }

                UpdateMachineGridRow(gridRow, freshMachine, registeredBluetoothMacOwners);
            }

            foreach (var machine in viewRows)
            {
                // Only keys the loop did not consume are new. They are appended in viewRows order
                // at the end of the grid, not at their position in the source list.
                if (!freshRowsByKey.ContainsKey(machine.Key))
                {
                    continue;
                }

                var rowIndex = _machineGrid.Rows.Add();
                UpdateMachineGridRow(_machineGrid.Rows[rowIndex], machine, registeredBluetoothMacOwners);
                if (string.Equals(machine.Key, selectedKey, StringComparison.OrdinalIgnoreCase))
                {
                    _machineGrid.Rows[rowIndex].Selected = true;
                }
            }
        }
        finally
        {
            _machineGrid.ResumeLayout();
        }

        // Total counts every visible candidate except those still identifying without a MachineId,
        // and pending counts exactly those, so total plus pending equals viewCandidates.Count. For
        // example, 5 visible rows with 2 identifying and unapproved give total 3 and pending 2.
        _totalValue.Text = viewCandidates.Count(item => item.State != ManagedMachineState.IdentifyingIdentity || item.MachineId.HasValue).ToString();
        _onlineValue.Text = viewCandidates.Count(item => item.State == ManagedMachineState.Connected).ToString();
        _pendingValue.Text = viewCandidates.Count(item => item.State == ManagedMachineState.IdentifyingIdentity && !item.MachineId.HasValue).ToString();
        RefreshSerialPortCandidates();
        UpdateActionButtons();
    }

    private bool MatchesCurrentFilter(MachineFarmRow machine)
    {
        // The approved radio button takes priority over the MCU ID radio button; when neither is
        // checked, every row passes.
        var filter = _showApprovedConnectionsRadio.Checked
            ? MachineListFilter.ApprovedOnly
            : _showConnectionsWithMcuIdRadio.Checked
                ? MachineListFilter.WithMcuIdOnly
                : MachineListFilter.All;
        return MatchesMachineFilter(machine.MachineId, machine.McuUniqueId, filter);
    }

    /// <summary>
    /// A rejected row stays visible only when it has both a MachineId and a non-blank MCU ID; rows
    /// in every other state are shown.
    /// </summary>
    internal static bool ShouldDisplayMachineRow(
        ManagedMachineState state,
        Guid? machineId,
        string? mcuUniqueId) =>
        state != ManagedMachineState.Rejected ||
        (machineId.HasValue && !string.IsNullOrWhiteSpace(mcuUniqueId));

    internal static bool IsUnidentifiedBluetoothCandidate(MachineFarmRow machine)
    {
        if (!string.IsNullOrWhiteSpace(machine.McuUniqueId))
        {
            return false;
        }

        // True only when there is no MCU ID and at least one connection exists, all of them BLE.
        // No connections, or a mix of BLE and WiFi, gives false, and the row stays visible.
        var connections = (machine.AvailableConnections ?? Array.Empty<IMachineChannelConnection>()).ToArray();
        return connections.Length > 0 && connections.All(IsBluetoothConnection);
    }

    /// <summary>
    /// Any filter value outside the two named ones matches every row.
    /// </summary>
    internal static bool MatchesMachineFilter(
        Guid? machineId,
        string? mcuUniqueId,
        MachineListFilter filter) => filter switch
        {
            MachineListFilter.ApprovedOnly => machineId.HasValue,
            MachineListFilter.WithMcuIdOnly => !string.IsNullOrWhiteSpace(mcuUniqueId),
            _ => true
        };

    /// <summary>
    /// Writes all text cells, then stores the machine in Tag, which the refresh loop and the
    /// double-click handler read back, and finally styles the three action-button cells.
    /// </summary>
    private static void UpdateMachineGridRow(
        DataGridViewRow gridRow,
        MachineFarmRow machine,
        IReadOnlyDictionary<string, Guid> registeredBluetoothMacOwners)
    {
        SetMachineCellValue(gridRow, "state", DisplayState(machine));
        SetMachineCellValue(gridRow, "mcuId", string.IsNullOrWhiteSpace(machine.McuUniqueId) ? "未获取" : machine.McuUniqueId!);
        SetMachineCellValue(gridRow, "name", machine.DisplayName);
        SetMachineCellValue(gridRow, "currentCount", FormatCounter(machine.CurrentCount));
        SetMachineCellValue(gridRow, "totalCount", FormatCounter(machine.TotalCount));
        SetMachineCellValue(gridRow, "channel", BuildRouteSummary(machine));
        SetMachineCellValue(gridRow, "controlOwner", machine.ControlLeaseSummary);
        SetMachineCellValue(gridRow, "location", DisplayMacAddress(machine, registeredBluetoothMacOwners));
        SetMachineCellValue(gridRow, "signal", DisplayBluetoothRssi(machine));
        SetMachineCellValue(gridRow, "runPause", RunPauseButtonText(machine));
        SetMachineCellValue(gridRow, "stop", "停机");
        SetMachineCellValue(gridRow, "emergency", EmergencyResetButtonText(machine));
        gridRow.Tag = machine;
        // While firmware is waiting or being written, the state and channel texts get longer, so
        // each column's minimum width is raised to the measured translated text plus 16 pixels.
        // The minimum width is only ever raised here, never lowered.
        var longRouteText = IsWaitingForFirmware(machine) || IsFirmwareWriting(machine);
        if (longRouteText)
        {
            foreach (var columnName in new[] { "state", "channel" })
            {
                var cell = gridRow.Cells[columnName];
                var text = AppLocalization.Translate(Convert.ToString(cell.Value) ?? string.Empty);
                var requiredWidth = TextRenderer.MeasureText(
                    text,
                    gridRow.DataGridView?.Font ?? Control.DefaultFont).Width + 16;
                if (cell.OwningColumn is { } owningColumn &&
                    owningColumn.MinimumWidth < requiredWidth)
                    owningColumn.MinimumWidth = requiredWidth;
                cell.ToolTipText = text;
            }
        }
        // Action buttons look active only for a connected, approved machine that has a protocol
        // manager and is not waiting for or writing firmware.
        var controllable = machine.State == ManagedMachineState.Connected &&
                           machine.MachineId.HasValue &&
                           machine.MachineProtocolManager != null &&
                           !IsWaitingForFirmware(machine) &&
                           !IsFirmwareWriting(machine);
        foreach (var columnName in new[] { "runPause", "stop", "emergency" })
        {
            var style = gridRow.Cells[columnName].Style;
            var foreColor = controllable ? Color.White : TextMuted;
            var (backColor, selectionBackColor) = ActionButtonColors(
                columnName, machine.OperatingState, controllable);
            // Each style property is compared before it is assigned, so an unchanged row does not
            // trigger a repaint.
            if (style.ForeColor != foreColor) style.ForeColor = foreColor;
            if (style.SelectionForeColor != foreColor) style.SelectionForeColor = foreColor;
            if (style.BackColor != backColor) style.BackColor = backColor;
            if (style.SelectionBackColor != selectionBackColor) style.SelectionBackColor = selectionBackColor;
            if (style.Alignment != DataGridViewContentAlignment.MiddleCenter)
                style.Alignment = DataGridViewContentAlignment.MiddleCenter;
        }
    }

    internal static (Color Background, Color SelectionBackground) ActionButtonColors(
        string columnName,
        MachineOperatingState operatingState,
        bool controllable)
    {
        // A row that is not controllable gets the same gray pair in every action column. Otherwise
        // the emergency column turns blue when the machine is Suspended and red in any other
        // state, and an unknown column name falls back to gray.
        if (!controllable)
            return (Color.FromArgb(60, 63, 66), Color.FromArgb(82, 86, 91));
        return columnName switch
        {
            "runPause" => (Color.FromArgb(42, 140, 92), Color.FromArgb(58, 175, 115)),
            "stop" => (Color.FromArgb(160, 100, 35), Color.FromArgb(196, 125, 45)),
            "emergency" => operatingState == MachineOperatingState.Suspended
                ? (Color.FromArgb(52, 105, 168), Color.FromArgb(72, 135, 205))
                : (Color.FromArgb(190, 50, 50), Color.FromArgb(225, 70, 70)),
            _ => (Color.FromArgb(60, 63, 66), Color.FromArgb(82, 86, 91))
        };
    }

    private static void SetMachineCellValue(DataGridViewRow row, string columnName, string value)
    {
        // 只在文本变化时写入，避免重复赋值使拖动与滚动中的表格出现闪烁或位置跳变。
        var cell = row.Cells[columnName];
        // Both sides are compared as strings with an ordinal comparison, so a change in case alone
        // still counts as a change.
        if (!string.Equals(Convert.ToString(cell.Value), value, StringComparison.Ordinal))
            cell.Value = value;
    }

    private void MachineGridCellDoubleClick(object sender, DataGridViewCellEventArgs eventArgs)
    {
        // 行已被后台刷新移除，或用户双击了表头/空白行，必须安静忽略。
        if (eventArgs.RowIndex < 0 || eventArgs.ColumnIndex < 0 || eventArgs.RowIndex >= _machineGrid.Rows.Count) return;
        // A row without a MachineFarmRow tag is ignored.
        if (_machineGrid.Rows[eventArgs.RowIndex].Tag is not MachineFarmRow machine) return;

        // Any action other than the two handled here does nothing.
        switch (ResolveMachineRowDoubleClick(machine.MachineId, machine.State))
        {
            case MachineRowDoubleClickAction.OpenHost:
                OpenSelectedHost(null);
                break;
            case MachineRowDoubleClickAction.ShowPendingDetails:
                ShowPendingConnectionDetails(machine);
                break;
        }
    }

    private void OnConnectionsChanged()
    {
        // 设备连接可能在监听或连接维护线程上变化；InvokeRequired 后仍捕获竞态窗口下的关闭异常。
        if (_closing || IsDisposed || !IsHandleCreated) return;
        // Off the UI thread, the refresh is marshalled with BeginInvoke; on the UI thread it runs
        // directly.
        if (InvokeRequired)
        {
            // Exchange returns the previous flag value, so a nonzero result means a refresh is
            // already queued and this change will be covered by it. The callback clears the flag
            // before refreshing, so changes that arrive during the refresh queue one more.
            if (Interlocked.Exchange(ref _machineRefreshQueued, 1) != 0) return;
            try
            {
                BeginInvoke(() =>
                {
                    Interlocked.Exchange(ref _machineRefreshQueued, 0);
                    RefreshMachineRowsCached();
                });
            }
            catch (InvalidOperationException)
            {
                // BeginInvoke failed, so no callback will clear the flag; it is reset here so that
                // later changes can queue a refresh again.
                Interlocked.Exchange(ref _machineRefreshQueued, 0);
            }
            return;
        }

        RefreshMachineRowsCached();
    }

    /// <summary>
    /// Only approved LocalCom connections qualify. The active connection ranks first, then the most
    /// recent activity wins. The result is null when local is null or nothing qualifies.
    /// </summary>
    private static IMachineChannelConnection? SelectPhysicalConnection(MachineFarmRow? local) =>
        (local?.AvailableConnections ?? Array.Empty<IMachineChannelConnection>())
        .Where(connection => connection.IsApproved && IsPhysicalConnection(connection))
        .OrderByDescending(connection => ReferenceEquals(connection, local?.ActiveConnection))
        .ThenByDescending(connection => connection.LastActivityAt)
        .FirstOrDefault();

    /// <summary>
    /// Label precedence: firmware writing, then waiting for firmware, then a BLE recovery
    /// connection waiting for an MCU ID, then a dash for rejected rows, and only then the list of
    /// channels. For example, a WiFi connection waiting for firmware gives "WiFi · 等待固件写入".
    /// </summary>
    private static string BuildRouteSummary(MachineFarmRow machine)
    {
        var bluetoothConnection = BluetoothFirmwareRecoveryConnection(machine);
        var waitingConnection = FirmwareWaitingConnection(machine) ??
            bluetoothConnection ??
            machine.ActiveConnection;
        // The prefix comes from the waiting connection, falling back to the recovery connection
        // and then the active connection; a missing or non-BLE, non-WiFi connection is labelled
        // 直连.
        var primary = waitingConnection is not null && IsBluetoothConnection(waitingConnection) ? "BLE"
            : waitingConnection is not null && IsWifiConnection(waitingConnection) ? "WiFi"
            : "直连";
        if (IsFirmwareWriting(machine))
            return $"{primary} · 固件写入中";
        if (IsWaitingForFirmware(machine))
            return $"{primary} · 等待固件写入";
        if (bluetoothConnection is not null)
            return "BLE · 等待MCU ID";
        if (machine.State == ManagedMachineState.Rejected)
            return "—";
        var channels = new List<string>();
        var routeConnections = (machine.AvailableConnections ?? Array.Empty<IMachineChannelConnection>()).ToList();
        // The pending connection is added only when it is not already in the list by reference, so
        // it is not counted twice.
        if (machine.PendingConnection is not null &&
            routeConnections.All(connection => !ReferenceEquals(connection, machine.PendingConnection)))
            routeConnections.Add(machine.PendingConnection);
        // Each channel label is added when a connection of that type exists or when ChannelSummary
        // contains one of its markers, ignoring case; labels keep the fixed order 直连, WIFI, BLE,
        // LCD.
        if (routeConnections.Any(IsPhysicalConnection)
            || machine.ChannelSummary.Contains("HOST 直连串口", StringComparison.OrdinalIgnoreCase)
            || machine.ChannelSummary.Contains("LocalCom", StringComparison.OrdinalIgnoreCase))
            channels.Add("直连");
        if (routeConnections.Any(IsWifiConnection)
            || machine.ChannelSummary.Contains("WIFI", StringComparison.OrdinalIgnoreCase)
            || machine.ChannelSummary.Contains("ESP 串口", StringComparison.OrdinalIgnoreCase))
            channels.Add("WIFI");
        if (routeConnections.Any(IsBluetoothConnection)
            || machine.ChannelSummary.Contains("BLE", StringComparison.OrdinalIgnoreCase)
            || machine.ChannelSummary.Contains("BluetoothLe", StringComparison.OrdinalIgnoreCase))
            channels.Add("BLE");
        // LCD is shown when any connection's protocol manager uses A58 as its UART role or has an
        // A58 binding, or when UartRoleSummary mentions LCD.
        if (routeConnections.Any(connection => connection.ProtocolManager.McuUartRole == MCU_UART_ROLE.A58 ||
            connection.ProtocolManager.McuUartBindings.Any(binding => binding.Role == MCU_UART_ROLE.A58))
            || machine.UartRoleSummary.Contains("LCD", StringComparison.OrdinalIgnoreCase))
            channels.Add("LCD");
        // Local plus BLE gives "直连 / BLE". With no label found, the raw ChannelSummary is shown,
        // or a dash when it is blank.
        return channels.Count > 0
            ? string.Join(" / ", channels.Distinct())
            : !string.IsNullOrWhiteSpace(machine.ChannelSummary) ? machine.ChannelSummary : "—";
    }

    private static bool IsPhysicalConnection(IMachineChannelConnection connection)
        => connection.ChannelType == nameof(MachineChannelType.LocalCom);
    private static bool IsWifiConnection(IMachineChannelConnection connection)
        => connection.ChannelType == nameof(MachineChannelType.WifiTcp);
    private static bool IsBluetoothConnection(IMachineChannelConnection connection)
        => connection.ChannelType == nameof(MachineChannelType.BluetoothLe);

    private static IMachineChannelConnection? PhysicalDirectConnection(MachineFarmRow machine)
    {
        // 优先当前活动直连；否则从可用直连连接里选已审批或最近活跃的，
        // 避免后台直连重扫让活动通道短暂回落到 TCP 后工具栏把按钮判成不可用。
        if (machine.ActiveConnection is { } active && IsPhysicalConnection(active))
            return active;
        // Unlike SelectPhysicalConnection, unapproved connections are accepted here; approved ones
        // rank first, then the most recent activity. The pending connection is only the last
        // fallback.
        var fromAvailable = (machine.AvailableConnections ?? Array.Empty<IMachineChannelConnection>())
            .Where(IsPhysicalConnection)
            .OrderByDescending(connection => connection.IsApproved)
            .ThenByDescending(connection => connection.LastActivityAt)
            .FirstOrDefault();
        if (fromAvailable is not null)
            return fromAvailable;
        return machine.PendingConnection is { } pending && IsPhysicalConnection(pending) ? pending : null;
    }

    private static bool HasPhysicalDirectConnection(MachineFarmRow machine) =>
        PhysicalDirectConnection(machine) is not null;

    /// <summary>
    /// Broader than HasPhysicalDirectConnection: matching text in ChannelSummary is enough, so this
    /// can be true while PhysicalDirectConnection returns null.
    /// </summary>
    private static bool HasPhysicalLocalRoute(MachineFarmRow machine) =>
        machine.ActiveConnection is { } active && IsPhysicalConnection(active)
        || machine.PendingConnection is { } pending && IsPhysicalConnection(pending)
        || (machine.AvailableConnections ?? Array.Empty<IMachineChannelConnection>()).Any(IsPhysicalConnection)
        || machine.ChannelSummary.Contains("直连", StringComparison.OrdinalIgnoreCase)
        || machine.ChannelSummary.Contains("HOST 直连串口", StringComparison.OrdinalIgnoreCase)
        || machine.ChannelSummary.Contains("LocalCom", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Any value other than Local, Wifi or Bluetooth, including undefined enum values, becomes
    /// Auto.
    /// </summary>
    private static MachineRoutePreference NormalizeRoutePreference(MachineRoutePreference preference) =>
        preference is MachineRoutePreference.Local or MachineRoutePreference.Wifi or MachineRoutePreference.Bluetooth
            ? preference
            : MachineRoutePreference.Auto;

    /// <summary>
    /// Identity precedence: normalized MCU ID, then backend id, then local id, and finally the row
    /// Key. A row with an MCU ID always gets a "uid:" identity, whatever ids it also has.
    /// </summary>
    private static string RouteIdentity(MachineFarmRow machine)
    {
        if (!string.IsNullOrWhiteSpace(machine.McuUniqueId))
            return $"uid:{MachineIdentityComparer.NormalizeMcuUid(machine.McuUniqueId)}";
        if (machine.BackendMachineId.HasValue)
            return $"backend:{machine.BackendMachineId.Value:D}";
        return machine.LocalMachineId.HasValue ? $"local:{machine.LocalMachineId.Value:D}" : machine.Key;
    }



    private void RefreshSerialPortCandidates()
    {
        var currentPort = _serialPortInput.SelectedItem as string;
        var candidates = _service.AvailableSerialPorts.ToArray();
        // When the combo box already holds the same ports in the same order, ignoring case,
        // nothing is touched, so the current selection survives.
        if (_serialPortInput.Items.Cast<string>().SequenceEqual(candidates, StringComparer.OrdinalIgnoreCase))
            return;

        _serialPortInput.BeginUpdate();
        _serialPortInput.Items.Clear();
        _serialPortInput.Items.AddRange(candidates);
        _serialPortInput.EndUpdate();
        // Reselects the previous port if it is still listed, otherwise the first port; an empty
        // list leaves nothing selected.
        if (currentPort is not null && candidates.Contains(currentPort, StringComparer.OrdinalIgnoreCase))
            _serialPortInput.SelectedItem = currentPort;
        else if (_serialPortInput.Items.Count > 0)
            _serialPortInput.SelectedIndex = 0;
    }

    /// <summary>
    /// Blank parts are dropped: Join("A", null) gives "A", Join("A", "B") gives "A / B", and two
    /// blanks give "—".
    /// </summary>
    private static string Join(string? first, string? second) =>
        string.Join(" / ", new[] { first, second }.Where(value => !string.IsNullOrWhiteSpace(value))) is { Length: > 0 } value
            ? value
            : "—";

    private static string DisplayMacAddress(
        MachineFarmRow machine,
        IReadOnlyDictionary<string, Guid> registeredBluetoothMacOwners)
    {
        var connections = (machine.AvailableConnections ?? Array.Empty<IMachineChannelConnection>()).ToList();
        if (machine.PendingConnection is not null &&
            connections.All(connection => !ReferenceEquals(connection, machine.PendingConnection)))
            connections.Add(machine.PendingConnection);

        // Among connections that are not Disconnected, BLE ranks first, then Connected, then the
        // most recent activity. PeerMacAddress is used when set; otherwise a BLE connection falls
        // back to PeerAddress, and a non-BLE connection without a MAC is skipped.
        var reportedAddress = connections
            .Where(connection => connection.State != ManagedMachineState.Disconnected)
            .OrderByDescending(connection => IsBluetoothConnection(connection))
            .ThenByDescending(connection => connection.State == ManagedMachineState.Connected)
            .ThenByDescending(connection => connection.LastActivityAt)
            .Select(connection => !string.IsNullOrWhiteSpace(connection.PeerMacAddress)
                ? connection.PeerMacAddress.Trim()
                : IsBluetoothConnection(connection) ? connection.PeerAddress.Trim() : string.Empty)
            .FirstOrDefault(value => !string.IsNullOrWhiteSpace(value));
        var normalizedAddress = MachineFarmRepository.NormalizeBluetoothMac(reportedAddress);
        // When the reported MAC is registered to another machine, a rebind prompt is shown instead
        // of the address. An unapproved row with a null MachineId also gets the prompt whenever
        // its MAC is registered to any machine.
        if (normalizedAddress is not null &&
            registeredBluetoothMacOwners.TryGetValue(normalizedAddress, out var ownerId) &&
            machine.MachineId != ownerId)
            return "待确认改绑";

        // The reported address is shown trimmed but not normalized; only the registered fallback
        // is normalized, and a dash is shown when both are missing.
        return reportedAddress
            ?? MachineFarmRepository.NormalizeBluetoothMac(machine.RegisteredBluetoothMacAddress)
            ?? "—";
    }

    private static string DisplayBluetoothRssi(MachineFarmRow machine)
    {
        // Candidates are the available connections plus the firmware recovery, active and pending
        // connections; the active and pending ones are added only when not already present by
        // reference.
        var connections = (machine.AvailableConnections ?? Array.Empty<IMachineChannelConnection>()).ToList();
        if (machine.FirmwareRecoveryConnection is not null)
            connections.Add(machine.FirmwareRecoveryConnection);
        if (machine.ActiveConnection is not null &&
            connections.All(connection => !ReferenceEquals(connection, machine.ActiveConnection)))
            connections.Add(machine.ActiveConnection);
        if (machine.PendingConnection is not null && connections.All(connection => !ReferenceEquals(connection, machine.PendingConnection)))
            connections.Add(machine.PendingConnection);

        // Only BLE connections that are neither rejected nor disconnected count, ranked Connected
        // first and then by the most recent activity. The first one with a WifiRssi value supplies
        // the reading.
        return FormatRssi(connections
            .Where(IsBluetoothConnection)
            .Where(connection => connection.State is not (ManagedMachineState.Rejected or ManagedMachineState.Disconnected))
            .OrderByDescending(connection => connection.State == ManagedMachineState.Connected)
            .ThenByDescending(connection => connection.LastActivityAt)
            .Select(connection => connection.WifiRssi)
            .FirstOrDefault(value => value.HasValue));
    }

    /// <summary>
    /// -67 is shown as "-67 dBm", and a missing reading as a dash.
    /// </summary>
    internal static string FormatRssi(int? rssi) =>
        rssi.HasValue ? $"{rssi.Value} dBm" : "—";
}
