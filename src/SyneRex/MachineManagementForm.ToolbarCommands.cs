/*
 * Backs the machine-management window's toolbar and grid. It builds status and button text for
 * grid rows and lets the operator pin a machine to a WiFi, BLE or physical channel, saving that
 * choice in the shared host database. Run, pause, stop and emergency commands go through the
 * service, and the file opens the child windows: automation, WiFi provisioning over the MCU UART,
 * listener settings, database, users and template library. Template host windows are tracked in
 * _hostWindows by key and removed when they close. The WiFi and BLE toggles disable their button
 * during a start or stop and refresh the status in a finally block.
 */
using System.IO.Ports;
using System.Drawing.Drawing2D;
using Dalbezo.Accounts;
using Dalbezo.Data;

namespace SyneRex;

internal sealed partial class MachineManagementForm : Form
{
    /// <summary>
    /// Orders two grid values by their BLE RSSI sort key. A value with a key sorts above one
    /// without, and two without keys compare equal. For example, keys -60 and -70 give 1, and a key
    /// against no key also gives 1.
    /// </summary>
    private static int CompareRssiValues(object left, object right)
    {
        var leftRssi = BleRssiSortKey(left);
        var rightRssi = BleRssiSortKey(right);
        if (leftRssi is not null && rightRssi is not null) return leftRssi.Value.CompareTo(rightRssi.Value);
        if (leftRssi is not null) return 1;
        return rightRssi is not null ? -1 : 0;
    }

    private static string FormatCounter(long? value) =>
        value?.ToString() ?? "—";

    /// <summary>
    /// Firmware writing and waiting for firmware take priority over the managed state. A pending
    /// row that already has a MachineId shows as approved and connecting. Every other unmatched
    /// state, Approved included, falls through to the operating-state text.
    /// </summary>
    private static string DisplayState(MachineFarmRow machine)
    {
        // "等待固件写入" is where the host offers the download; it must read distinctly
        // from the firmware download the operator explicitly started.
        var state = IsFirmwareWriting(machine) ? "固件写入中"
            : IsWaitingForFirmware(machine) ? "等待固件写入"
            : machine.State == ManagedMachineState.PendingApproval && machine.MachineId.HasValue
                ? "已批准/连接中"
                : machine.State switch
                {
                    ManagedMachineState.AwaitingIdentity => "等待MCU ID",
                    ManagedMachineState.PendingApproval => "待批准",
                    ManagedMachineState.Offline => "离线",
                    ManagedMachineState.Rejected => "已拒绝",
                    _ => MachineStateText.Chinese(machine.OperatingState)
                };
        // 锁止显示 0，未锁止显示 1
        var lockStatus = 2; // 默认未知
        // Without an MCU ID no lookup is made and the suffix stays 2. A missing access record or a
        // database exception also leaves it at 2, so the column still renders, for example "…-2".
        if (!string.IsNullOrWhiteSpace(machine.McuUniqueId))
        {
            try
            {
                var accessState = HostCentralDatabase.Shared.LoadMachineAccessState(machine.McuUniqueId);
                if (accessState != null) lockStatus = accessState.IsLocked ? 0 : 1;
            }
            catch { }
        }
        // Only the state text is translated; the lock suffix is appended after translation, so it
        // never becomes part of the translation key.
        return $"{AppLocalization.Translate(state)}-{lockStatus}";
    }

    /// <summary>
    /// Paused shows the continue text, but HandleMachineGridActionAsync maps every non-Running
    /// state to Run, so continue resumes through the Run action.
    /// </summary>
    private static string RunPauseButtonText(MachineFarmRow machine) => machine.OperatingState switch
    { MachineOperatingState.Running => "暂停", MachineOperatingState.Paused => "继续", _ => "运行" };
    /// <summary>
    /// The Fault state is the only one that turns this button into reset, matching the Reset action
    /// chosen in HandleMachineGridActionAsync.
    /// </summary>
    private static string EmergencyResetButtonText(MachineFarmRow machine) => machine.OperatingState == MachineOperatingState.Fault ? "复位" : "急停";
    /// <summary>
    /// Unlike DisplayState, Approved maps to the online text here, and any state not listed shows
    /// as offline.
    /// </summary>
    private static string StateText(ManagedMachineState state) => state switch
    {
        ManagedMachineState.AwaitingIdentity => "等待MCU ID",
        ManagedMachineState.PendingApproval => "待批准",
        ManagedMachineState.Approved => "在线",
        ManagedMachineState.Rejected => "已拒绝",
        _ => "离线"
    };

    /// <summary>
    /// Reads only the first selected row; a row whose Tag is not a MachineFarmRow yields null.
    /// </summary>
    private MachineFarmRow? SelectedRow() => _machineGrid.SelectedRows.Count == 0
        ? null
        : _machineGrid.SelectedRows[0].Tag as MachineFarmRow;

    private void ShowRouteMenu()
    {
        var machine = SelectedRow();
        // Machines still awaiting identity or approval get no route menu at all.
        if (machine is null || machine.State is ManagedMachineState.AwaitingIdentity or ManagedMachineState.PendingApproval) return;
        var hostKey = RouteIdentity(machine);
        // The route cannot change while a host window registered under this machine's route
        // identity is open, because that window is using the current channel.
        if (_hostWindows.TryGetValue(hostKey, out var host) && !host.IsDisposed)
        {
            AppMessageBox.Show(this, "该机器的 HOST 窗口正在使用当前通道。请关闭 HOST 后再切换。",
                "切换通道", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        // Each explicit route is enabled only when at least one approved connection of that kind
        // exists; Automatic is always enabled.
        var wifiAvailable = (machine.AvailableConnections ?? Array.Empty<IMachineChannelConnection>())
            .Any(connection => connection.IsApproved && IsWifiConnection(connection));
        var bleAvailable = (machine.AvailableConnections ?? Array.Empty<IMachineChannelConnection>())
            .Any(connection => connection.IsApproved && IsBluetoothConnection(connection));
        var physicalAvailable = (machine.AvailableConnections ?? Array.Empty<IMachineChannelConnection>())
            .Any(connection => connection.IsApproved && IsPhysicalConnection(connection));
        var menu = new ContextMenuStrip { ShowImageMargin = false, Font = Font };
        AddRouteMenuItem(menu, machine, "自动（推荐）", MachineRoutePreference.Automatic, true);
        AddRouteMenuItem(menu, machine, "Wifi", MachineRoutePreference.Wifi, wifiAvailable);
        AddRouteMenuItem(menu, machine, "BLE", MachineRoutePreference.Bluetooth, bleAvailable);
        // When no physical connection is selected, the port ID passed to FormatDirectRoute is
        // null.
        AddRouteMenuItem(menu, machine, FormatDirectRoute(SelectPhysicalConnection(machine)?.ProtocolManager.McuUartPortId),
            MachineRoutePreference.PhysicalDirect, physicalAvailable);
        // Disposal is queued through DeferContextMenuDisposal rather than performed inside the
        // menu's own Closed handler.
        menu.Closed += (_, _) => DisposeRouteMenuAfterClose(menu);
        menu.Show(_routeButton, new Point(0, _routeButton.Height));
    }

    private void DisposeRouteMenuAfterClose(ContextMenuStrip menu)
    {
        DeferContextMenuDisposal(this, menu, _closing);
    }

    /// <summary>
    /// Queues menu.Dispose on the dispatcher's UI thread. When the window is closing, disposed or
    /// has no handle, BeginInvoke cannot be used, so the menu is left undisposed here.
    /// </summary>
    internal static void DeferContextMenuDisposal(Control dispatcher, ContextMenuStrip menu, bool closing)
    {
        if (closing || dispatcher.IsDisposed || !dispatcher.IsHandleCreated) return;
        try { dispatcher.BeginInvoke(() => menu.Dispose()); }
        // The host may close between these two checks.
        catch (InvalidOperationException) { }
    }

    private void AddRouteMenuItem(
        ContextMenuStrip menu,
        MachineFarmRow machine,
        string text,
        MachineRoutePreference preference,
        bool enabled)
    {
        var item = new ToolStripMenuItem(text)
        {
            Enabled = enabled,
            Checked = machine.RoutePreference == preference
        };
        item.Click += (_, _) => SelectRoute(machine, preference);
        menu.Items.Add(item);
    }

    /// <summary>
    /// For an explicit route, this picks the most recently active approved connection of that kind
    /// and asks the service to make it active. On any failure it shows a warning and returns
    /// without touching the stored preference. Automatic skips the service call and is simply
    /// recorded.
    /// </summary>
    private void SelectRoute(MachineFarmRow machine, MachineRoutePreference preference)
    {
        if (preference != MachineRoutePreference.Automatic)
        {
            var target = (machine.AvailableConnections ?? Array.Empty<IMachineChannelConnection>())
                .Where(candidate => candidate.IsApproved
                    && preference switch
                    {
                        MachineRoutePreference.Bluetooth => IsBluetoothConnection(candidate),
                        MachineRoutePreference.PhysicalDirect => IsPhysicalConnection(candidate),
                        _ => IsWifiConnection(candidate)
                    })
                .OrderByDescending(candidate => candidate.LastActivityAt)
                .FirstOrDefault();
            var selectionName = preference == MachineRoutePreference.PhysicalDirect ? "直连"
                : preference == MachineRoutePreference.Bluetooth ? "BLE"
                : "Wifi";
            // If LocalMachineId is null, TrySelectActiveConnection is never called, so this
            // default text is what the warning shows.
            var gate = "选择的" + selectionName + "通道当前不可用。";
            if (machine.LocalMachineId is not { } machineId
                || target is null
                || !_service.TrySelectActiveConnection(
                    machineId,
                    target,
                    out gate))
            {
                AppMessageBox.Show(this, target is null
                        ? "选择的" + selectionName + "通道当前不可用。"
                        : gate, "切换通道",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
        }
        // The preference is keyed by the same RouteIdentity that ShowRouteMenu uses for
        // host-window lookup. It is persisted immediately, and then the rows are refreshed.
        _routePreferences[RouteIdentity(machine)] = preference;
        SaveRoutePreferences();
        AppendLog(machine.DisplayName + "：通道首选项已切换为 "
            + RoutePreferenceText(preference) + "。 ");
        RefreshMachineRows();
    }

    /// <summary>
    /// Merges saved preferences into the existing dictionary, normalizing each value. A missing
    /// section or a null result leaves the dictionary as it was. Any exception clears the whole
    /// dictionary, so no partly loaded set is kept.
    /// </summary>
    private void LoadRoutePreferences()
    {
        try
        {
            if (!HostCentralDatabase.Shared.TryLoadConfiguration<Dictionary<string, MachineRoutePreference>>(
                RoutePreferenceDatabaseSection,
                out var saved)) return;
            if (saved is null) return;
            foreach (var (machineId, preference) in saved)
                _routePreferences[machineId] = NormalizeRoutePreference(preference);
        }
        catch
        {
            _routePreferences.Clear();
        }
    }

    private void SaveRoutePreferences()
    {
        try
        {
            HostCentralDatabase.Shared.SaveConfiguration(
                RoutePreferenceDatabaseSection,
                _routePreferences);
        }
        catch (Exception ex)
        {
            // A save failure is only logged; the in-memory preference stays in effect for this
            // session.
            AppendLog("通道首选项保存失败：" + ex.Message);
        }
    }

    private static string RoutePreferenceText(MachineRoutePreference preference) => preference switch
    {
        MachineRoutePreference.Wifi => "Wifi",
        MachineRoutePreference.Bluetooth => "BLE",
        MachineRoutePreference.PhysicalDirect => "物理直连",
        _ => "自动"
    };

    private async Task HandleMachineGridActionAsync(DataGridViewCellEventArgs eventArgs)
    {
        // Header clicks arrive with negative indexes and are ignored.
        if (eventArgs.RowIndex < 0 || eventArgs.ColumnIndex < 0) return;
        var machine = _machineGrid.Rows[eventArgs.RowIndex].Tag as MachineFarmRow;
        // 只有在线（Approved）的机器才允许控制
        if (machine is not { State: ManagedMachineState.Approved, MachineId: not null }
            || IsWaitingForFirmware(machine) || IsFirmwareWriting(machine)) return;
        // The column name chooses the action, and the current operating state decides between the
        // toggle pairs. Clicks on any other column produce null and do nothing.
        MachineControlAction? action = _machineGrid.Columns[eventArgs.ColumnIndex].Name switch
        {
            "runPause" => machine.OperatingState == MachineOperatingState.Running
                ? MachineControlAction.Pause : MachineControlAction.Run,
            "stop" => MachineControlAction.Stop,
            "emergency" => machine.OperatingState == MachineOperatingState.Fault
                ? MachineControlAction.Reset : MachineControlAction.EmergencyStop,
            _ => null
        };
        if (action is null) return;
        MachineControlResult result;
        try
        {
            result = await _service.ExecuteControlAsync(machine.MachineId!.Value, action.Value, "机器中心");
        }
        catch (Exception ex)
        {
            AppendLog(machine.DisplayName + "：控制失败：" + ex.Message);
            AppMessageBox.Show(this, ex.Message, MachineRuntimeSession.ActionText(action.Value),
                MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }
        AppendLog(machine.DisplayName + "：" + result.Message);
        if (!result.Succeeded)
        {
            // A failed Stop gets an extra hint about upgrading the firmware; other failed actions
            // show the service message as it is.
            var message = action.Value == MachineControlAction.Stop
                ? result.Message + Environment.NewLine
                    + "如果该机器仍使用旧 Firmware，请先升级到支持正常减速停机的版本。"
                : result.Message;
            AppMessageBox.Show(this, message,
                MachineRuntimeSession.ActionText(action.Value),
                MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
        RefreshMachineRows();
    }

    private void OpenAutomationCenter()
    {
        // An open automation form is brought forward instead of creating a second one.
        if (_automationForm is { IsDisposed: false })
        {
            _automationForm.Show();
            _automationForm.Activate();
            return;
        }
        try
        {
            _automationForm = new MachineAutomationForm(_service)
            {
                Owner = this,
                StartPosition = FormStartPosition.CenterParent
            };
        }
        catch (Exception ex)
        {
            AppMessageBox.Show(this, "无法打开联动程序：" + ex.Message + Environment.NewLine
                + "请检查 Host 本地数据库。",
                "联动程序", MessageBoxButtons.OK, MessageBoxIcon.Error);
            return;
        }
        // Clearing the field on close makes the next request build a fresh form.
        _automationForm.FormClosed += (_, _) => _automationForm = null;
        _automationForm.Show(this);
    }

    private void OpenUartWifiProvisioning()
    {
        var machine = SelectedRow();
        var physical = machine is null ? null : PhysicalDirectConnection(machine);
        // The machine ID prefers the physical connection's own MachineId and falls back to the
        // row's LocalMachineId.
        Guid? machineId = physical?.MachineId ?? machine?.LocalMachineId;
        if (machineId is not { } mid || physical is not { IsApproved: true }
            || !IsPhysicalConnection(physical))
        {
            AppMessageBox.Show(this, "请选中物理直连的 MCU，并将当前通道切换为 Host 直连，再进行 WIFI配置。",
                "WIFI配置");
            return;
        }
        IDisposable? recovery = null;
        try
        {
            // An open failure or a null session is turned into an exception that carries the
            // service's failure text, and the catch block shows it.
            if (!_service.TryOpenLocalProtocolSession(
                mid,
                physical,
                out var uart,
                out recovery,
                out var openFailure)
                || uart is null)
                throw new InvalidOperationException(openFailure);

            // The provisioning dialog talks to the ESP only through the delegates wired below from
            // the UART session. The using scope disposes it at the end of try, before finally
            // disposes the recovery handle.
            using var dialog = new Velnetra.EspProvisioningTool.MainForm
            {
                StartPosition = FormStartPosition.CenterParent
            };
            dialog.UseMcuConnection(
                physical.ProtocolManager.CurrentPortName ?? "Host 直连",
                uart.ExchangeEspTunnel,
                uart.McuUartPortId,
                () => uart.GetEspProvisioningCandidates(),
                () => uart.ReadMcuNetworkProfile(),
                uart.SaveMcuNetworkProfile,
                uart.ReadMcuWirelessStatus,
                uart.ResetEspViaMcu);
            dialog.ShowDialog(this);
        }
        catch (Exception ex)
        {
            AppMessageBox.Show(this, ex.Message, "WIFI配置");
        }
        finally { recovery?.Dispose(); }
    }

    private async Task OpenListenerSettingsAsync()
    {
        using var dialog = new HostListenerSettingsDialog(_listenerSettings);
        if (dialog.ShowDialog(this) != DialogResult.OK) return;
        // Settings change only on OK. A running WiFi listener is stopped and not restarted, so the
        // new address and port apply on the next manual start.
        _listenerSettings = dialog.Settings;
        if (_service.IsListening)
        {
            await _service.StopWifiAsync();
            AppendLog("连接设置已保存；请点击“启用WiFi”重新启动。 ");
        }
        RefreshListenerStatus();
    }

    private void OpenDatabaseManagement()
    {
        using var dialog = new DatabaseMaintenanceForm();
        dialog.ShowDialog(this);
    }

    private void OpenUserManagement()
    {
        if (HostAccountContext.CurrentUser is null)
        {
            AppMessageBox.Show(this, "当前没有登录用户。", "用户管理",
                MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }
        // The dialog needs both a logged-in user and the super-administrator flag.
        if (!IsSuperAdministrator)
        {
            AppMessageBox.Show(this, "只有超级管理员可以打开用户管理。", "用户管理",
                MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }
        using var dialog = new UserManagementForm(
            HostAccountContext.Service,
            HostAccountContext.CurrentUser);
        dialog.ShowDialog(this);
        // Cached UI permissions are invalidated and the buttons updated, so that account changes
        // made in the dialog take effect here.
        HostAccountContext.InvalidateUiPermissions();
        UpdateActionButtons();
    }

    private void OpenTemplateLibrary()
    {
        using var dialog = new ProgramTemplateLibraryForm();
        // A host opens only when the dialog returns OK and a template is selected.
        if (dialog.ShowDialog(this) is not DialogResult.OK || dialog.SelectedTemplate is not { } template) return;
        OpenTemplateHost(template);
    }

    /// <summary>
    /// Gives template windows their own key in _hostWindows, formatted as "template:" followed by
    /// the GUID in D format.
    /// </summary>
    internal static string TemplateWindowKey(Guid templateId) => $"template:{templateId:D}";

    private void OpenTemplateHost(HostProgramTemplate template)
    {
        var key = TemplateWindowKey(template.TemplateId);
        // An existing window for this template is restored from minimized and activated instead of
        // opening a duplicate.
        if (_hostWindows.TryGetValue(key, out var existing) && !existing.IsDisposed)
        {
            if (existing.WindowState == FormWindowState.Minimized) existing.WindowState = FormWindowState.Normal;
            existing.Show();
            existing.Activate();
            return;
        }

        // The new host gets a callback that brings this form back to the front, plus the callback
        // that starts a whole-machine template download.
        var host = new MainForm(
            template,
            () =>
            {
                Show();
                if (WindowState == FormWindowState.Minimized) WindowState = FormWindowState.Normal;
                Activate();
            },
            DownloadTemplateToMcuMachine)
        {
            Owner = this,
            StartPosition = FormStartPosition.CenterScreen
        };
        _hostWindows[key] = host;
        AppLocalization.Apply(host);
        // Removing the entry on close lets the next request open a new window.
        host.FormClosed += (_, _) => _hostWindows.Remove(key);
        host.Show();
        host.Activate();
        AppendLog($"已从整机模板“{template.Name}”打开 HOST。 ");
    }

    internal static bool IsWholeMachineTemplateTargetEligible(
        ManagedMachineState state,
        bool hasMachineId,
        bool hasMcuId,
        bool hasApprovedOnlineConnection)
    {
        // All four conditions are required. For example, an Approved row with a machine ID and an
        // MCU ID but no approved online connection gives false.
        return state == ManagedMachineState.Approved
            && hasMachineId
            && hasMcuId
            && hasApprovedOnlineConnection;
    }

    internal static bool CanReceiveWholeMachineTemplate(MachineFarmRow machine)
    {
        return IsWholeMachineTemplateTargetEligible(
            machine.State,
            machine.MachineId is not null,
            !string.IsNullOrWhiteSpace(machine.McuUniqueId),
            (machine.AvailableConnections ?? Array.Empty<IMachineChannelConnection>())
                .Any(connection => connection.IsApproved
                    && connection.State == ManagedMachineState.Approved));
    }

    /// <summary>
    /// Runs as the host window's download callback, so it first brings this form to the front. It
    /// keeps one eligible row per MCU ID, compared case-insensitively: if "ab12" and "AB12" both
    /// qualify, the one with the later LastActivityAt survives. The survivors are sorted by display
    /// name.
    /// </summary>
    private async void DownloadTemplateToMcuMachine(HostProgramTemplate template)
    {
        Show();
        if (WindowState == FormWindowState.Minimized) WindowState = FormWindowState.Normal;
        Activate();
        var candidates = _service.SnapshotFarmRows()
            .Where(CanReceiveWholeMachineTemplate)
            .GroupBy(machine => machine.McuUniqueId!, StringComparer.OrdinalIgnoreCase)
            .Select(group => group.OrderByDescending(machine => machine.LastActivityAt).First())
            .OrderBy(machine => machine.DisplayName, StringComparer.CurrentCultureIgnoreCase)
            .ToArray();
        if (candidates.Length == 0)
        {
            AppMessageBox.Show(this, "当前没有带 MCU ID 且拥有已批准在线通道的机器。", "下载整机模板",
                MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        using var dialog = new TemplateMcuTargetSelectionDialog(template, candidates);
        if (dialog.ShowDialog(this) is not DialogResult.OK || dialog.SelectedMachine is not { } physicalMachine) return;
        // 整机模板不区分 Wifi/BLE：同一 MCU ID 多条通道时自动取拥有已批准在线路由的。
        var selectedMachine = SelectConnectionForHost(physicalMachine);
        // A null connection choice ends the download silently; otherwise the download runs through
        // the guarded host-opening path.
        if (selectedMachine == null) return;
        await OpenMachineHostWithGuardAsync(selectedMachine,
            host => host.DownloadWholeMachineTemplateToConnectedMcuAsync(template));
    }

    private async Task ToggleListenerAsync()
    {
        // Disabling the button blocks a second toggle while a start or stop is in progress. The
        // finally block re-enables it and refreshes the status even when the call throws.
        _listenerToggleButton.Enabled = false;
        try
        {
            if (_service.IsListening)
            {
                await _service.StopWifiAsync();
                AppendLog("WiFi 已停止；BLE 与本机 COM 扫描不受影响。 ");
            }
            else
            {
                await StartListenerAsync(showError: true);
            }
        }
        finally
        {
            _listenerToggleButton.Enabled = true;
            RefreshListenerStatus();
        }
    }

    private async Task ToggleBluetoothAsync()
    {
        // When BLE is unsupported this returns before touching the button or the status.
        if (!BluetoothCentralService.IsSupported) return;
        _bluetoothToggleButton.Enabled = false;
        try
        {
            if (_bluetoothService.IsRunning)
                await _bluetoothService.StopAsync();
            else
                await StartBluetoothAsync(showError: true);
        }
        finally
        {
            _bluetoothToggleButton.Enabled = true;
            RefreshListenerStatus();
        }
    }

    private async Task StartBluetoothAsync(bool showError)
    {
        // This early return happens before the try block, so an already running service causes no
        // status refresh.
        if (_bluetoothService.IsRunning) return;
        try
        {
            await _bluetoothService.StartAsync();
        }
        catch (Exception ex)
        {
            // Failures are always logged; the dialog appears only when showError is true.
            AppendLog("BLE Central 启动失败：" + ex.Message);
            if (showError)
                AppMessageBox.Show(this, "BLE Central 启动失败：" + ex.Message
                    + "\r\n\r\n请确认本机蓝牙 Central 适配器已启用并支持 BLE。",
                    "BLE Central", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
        finally
        {
            RefreshListenerStatus();
        }
    }

    private async Task StartListenerAsync(bool showError)
    {
        try
        {
            // The logged address and port are read back from the service after it starts, not
            // taken from the settings. This method does not refresh the status itself;
            // ToggleListenerAsync does that in its finally block.
            await _service.StartAsync(_listenerSettings.ResolveAddress(), _listenerSettings.Port, true);
            AppendLog($"ESP 连接服务已开启：{HostListenerSettings.DisplayAddresses(_service.ListeningAddress)}:{_service.ListeningPort}。 ");
        }
        catch (Exception ex)
        {
            AppendLog("ESP 连接服务启动失败：" + ex.Message);
            if (showError)
                AppMessageBox.Show(this, "ESP 连接服务启动失败：" + ex.Message + "\r\n\r\n请确认端口未被其他程序占用。",
                    "ESP 连接服务", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }
}
