/*
 * Keeps the machine management form's wireless status, BLE candidate list, action buttons and HOST
 * windows in step with the machine service and the cached machine rows. The status refresh counts
 * BLE connections from `_service.Snapshot()` and checks them against the MACs registered in
 * `_machineRowsSnapshot`. `ShowBluetoothCandidates` lists the same unidentified, unregistered
 * devices that the status label counts. Opening a HOST runs from `OpenSelectedHost` through
 * `OpenMachineHostWithGuardAsync` into `OpenMachineHostAsync`. The guard flag `_openingHost`
 * blocks a second open and is read by `UpdateActionButtons`. Each opened window and its
 * protocol-session lease share one route key in `_hostWindows` and `_localHostLeases`, and both
 * entries are dropped when the window closes.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace SyneRex;

internal sealed partial class MachineManagementForm : Form
{
    /// <summary>
    /// Rewrites the WiFi and BLE labels and toggle buttons directly on the controls, so it must run
    /// on the UI thread. Callers on other threads go through `RefreshWirelessStatusThreadSafe`.
    /// </summary>
    private void RefreshListenerStatus()
    {
        // A refresh that arrives while the form is shutting down would otherwise touch disposed
        // controls.
        if (_closing || IsDisposed)
        {
            return;
        }
        var listening = _service.IsListening;
        _userValue.Text = listening
            ? $"WiFi运行中 {_service.ListeningAddress}:{_service.ListeningPort}"
            : "WiFi已停止";
        _userValue.ForeColor = listening ? Accent : Color.Orange;
        _listenerToggleButton.Text = listening ? "停止WiFi" : ListenerStartButtonText;
        var bluetoothSupported = BluetoothCentralService.IsSupported;
        var bluetoothRunning = _bluetoothService.IsRunning;
        var bluetoothReady = _bluetoothService.ConnectedCount;
        var bluetoothLinking = _bluetoothService.ConnectingCount;
        // Connections awaiting reset or confirmation are left out of every BLE count below.
        // `ShowBluetoothCandidates` applies the same filter, so the label and the candidate list
        // agree.
        var bluetoothMachines = _service.Snapshot()
            .Where(IsBluetoothConnection)
            .Where(connection => connection.State is not (ManagedMachineState.AwaitingReset or ManagedMachineState.AwaitingConfirmation))
            .ToArray();
        var registeredBluetoothMacAddresses = RegisteredBluetoothMacAddresses();
        // Counts distinct machines, not connections. The key is the normalized MCU UID, or
        // `MachineIdentity` when normalization returns null. Two BLE links reporting "ab12" and
        // "AB12" count as one machine.
        var bluetoothIdentifiedCount = bluetoothMachines
            .Where(connection => !string.IsNullOrWhiteSpace(connection.McuUniqueId))
            .Select(connection => MachineIdentityComparer.NormalizeMcuUid(connection.McuUniqueId) ?? connection.MachineIdentity)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Count();
        // A candidate has no MCU UID yet and a MAC that no registered row claims. This is exactly
        // the set that `ShowBluetoothCandidates` displays.
        var bluetoothCandidateCount = bluetoothMachines.Count(connection =>
            string.IsNullOrWhiteSpace(connection.McuUniqueId)
            && !IsRegisteredBluetoothConnection(connection, registeredBluetoothMacAddresses));
        // Same missing UID, but the MAC belongs to a registered row: a bound device that is linked
        // but has not reported its UID yet.
        var bluetoothBoundLinkingCount = bluetoothMachines.Count(connection =>
            string.IsNullOrWhiteSpace(connection.McuUniqueId)
            && IsRegisteredBluetoothConnection(connection, registeredBluetoothMacAddresses));
        // Works on the machine rows rather than on raw connections. It counts registered rows
        // (`MachineId` set) that wait for firmware and can be reached through a recovery
        // connection or through any BLE connection.
        var bluetoothFirmwareWaitingCount = AttachBluetoothRecoveryRoutes(_machineRowsSnapshot)
            .Count(machine => machine.MachineId.HasValue
                              && IsWaitingForFirmware(machine)
                              && (machine.FirmwareRecoveryConnection != null
                                  || (machine.AvailableConnections ?? []).Any(IsBluetoothConnection)));
        // The first matching case wins. For example, with 1 candidate and 3 identified machines
        // the label only reports the candidate. Service-level connected and connecting counts are
        // shown only when no identified or bound machine is found.
        _bluetoothStatusValue.Text = !bluetoothSupported
            ? "Windows 7不支持BLE Central"
            : !bluetoothRunning
                ? "BLE已停止"
                : bluetoothCandidateCount > 0
                    ? $"发现 {bluetoothCandidateCount} 个未识别 BLE 设备"
                    : bluetoothIdentifiedCount > 0
                    ? $"BLE运行中：已连接{bluetoothIdentifiedCount}台机器"
                        : bluetoothBoundLinkingCount > 0
                            ? "BLE运行中：已绑定设备连接中"
                            : bluetoothReady > 0
                            ? $"BLE运行中：已连接{bluetoothReady}"
                            : bluetoothLinking > 0
                            ? $"正在发现Peripheral（连接中{bluetoothLinking}）"
                            : "正在发现Peripheral";
        // The firmware suffix is added only while BLE runs, so it can follow any of the running
        // texts but never the stopped or unsupported ones.
        if (bluetoothRunning && bluetoothFirmwareWaitingCount > 0)
        {
            _bluetoothStatusValue.Text += $" · {bluetoothFirmwareWaitingCount}台等待固件写入";
        }
        // The candidate count is also kept as a boxed int in `Tag`, next to the text.
        _bluetoothStatusValue.Tag = bluetoothCandidateCount;
        _bluetoothStatusValue.ForeColor = bluetoothRunning ? Accent : Color.Orange;
        // When BLE is unsupported the button says so and is disabled on the next line, whatever
        // the running state.
        _bluetoothToggleButton.Text = bluetoothSupported
            ? bluetoothRunning ? "停止BLE" : "启用BLE"
            : "BLE不可用";
        _bluetoothToggleButton.Enabled = bluetoothSupported;
    }

    /// <summary>
    /// Shows the unidentified, unregistered BLE devices in a message box. Strongest RSSI comes
    /// first, then the most recent activity. Null RSSI values sort last under the descending order.
    /// </summary>
    private void ShowBluetoothCandidates()
    {
        var registeredMacAddresses = RegisteredBluetoothMacAddresses();
        var candidates = _service.Snapshot()
            .Where(IsBluetoothConnection)
            .Where(connection => string.IsNullOrWhiteSpace(connection.McuUniqueId))
            .Where(connection => !IsRegisteredBluetoothConnection(connection, registeredMacAddresses))
            .Where(connection => connection.State is not (ManagedMachineState.AwaitingReset or ManagedMachineState.AwaitingConfirmation))
            .OrderByDescending(connection => connection.WifiRssi)
            .ThenByDescending(connection => connection.LastActivityAt)
            .ToArray();
        // Nothing to list: show an information box instead of an empty list.
        if (candidates.Length == 0)
        {
            AppMessageBox.Show(
                this,
                "当前没有尚未取得 MCU ID 的 BLE 候选设备。",
                "BLE 候选设备",
                MessageBoxButtons.OK,
                MessageBoxIcon.Information);
            return;
        }
        // Entries are numbered from 1. The MAC is shown normalized, falling back to the raw
        // `PeerAddress` when normalization yields null. A missing RSSI is shown as an unknown
        // marker instead of a number.
        var text = string.Join(
            Environment.NewLine + Environment.NewLine,
            candidates.Select((connection, index) =>
                $"{index + 1}. {connection.DisplayName}{Environment.NewLine}" +
                $"   MAC：{MachineFarmRepository.NormalizeBluetoothMac(connection.PeerMacAddress) ?? connection.PeerAddress}{Environment.NewLine}" +
                $"   RSSI：{(connection.WifiRssi is { } value ? $"{value} dBm" : "未知")}{Environment.NewLine}" +
                $"   状态：{connection.StatusDetail}"));
        AppMessageBox.Show(
            this,
            "以下设备尚未取得 MCU ID，因此不进入机器主列表：" + Environment.NewLine + Environment.NewLine + text,
            $"BLE 候选设备（{candidates.Length}）",
            MessageBoxButtons.OK,
            MessageBoxIcon.Information);
    }

    /// <summary>
    /// Builds a case-insensitive set of normalized MACs from rows that have a `MachineId`. Rows
    /// without an id, and MACs that normalize to null, are skipped.
    /// </summary>
    private HashSet<string> RegisteredBluetoothMacAddresses()
    {
        return _machineRowsSnapshot
            .Where(machine => machine.MachineId.HasValue)
            .Select(machine => MachineFarmRepository.NormalizeBluetoothMac(machine.RegisteredBluetoothMacAddress))
            .Where(mac => mac != null)
            .Select(mac => mac!)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// A connection counts as registered purely by its peer MAC. Its UID and state are not
    /// considered here.
    /// </summary>
    internal static bool IsRegisteredBluetoothConnection(
        IMachineChannelConnection connection,
        ISet<string> registeredMacAddresses)
    {
        return IsRegisteredBluetoothMac(connection.PeerMacAddress, registeredMacAddresses);
    }

    /// <summary>
    /// The MAC is normalized first so that raw format differences still match the normalized set
    /// entries. A MAC that cannot be normalized is never registered. `Contains` uses the set's own
    /// comparer, which is case-insensitive for sets built by `RegisteredBluetoothMacAddresses`.
    /// </summary>
    internal static bool IsRegisteredBluetoothMac(
        string? peerMacAddress,
        ISet<string> registeredMacAddresses)
    {
        var mac = MachineFarmRepository.NormalizeBluetoothMac(peerMacAddress);
        return mac != null && registeredMacAddresses.Contains(mac);
    }

    /// <summary>
    /// May be called from any thread. Off the UI thread it re-posts itself with `BeginInvoke`, and
    /// the closing check runs again when the posted call executes.
    /// </summary>
    private void ShowBluetoothBindingUpdate(BluetoothBindingUpdateNotice notice)
    {
        if (_closing || IsDisposed)
        {
            return;
        }
        if (InvokeRequired)
        {
            BeginInvoke(() => ShowBluetoothBindingUpdate(notice));
            return;
        }
        // True only when an earlier UID was known and `SameMcu` says it differs from the current
        // one. That case reports a MAC moved to a new MCU. Otherwise the same MCU got a new MAC,
        // and a null previous MAC is shown as not recorded.
        var knownUidChanged = !string.IsNullOrWhiteSpace(notice.PreviousMcuUniqueId)
                              && !MachineIdentityComparer.SameMcu(
                                  notice.PreviousMcuUniqueId,
                                  notice.CurrentMcuUniqueId);
        var message = knownUidChanged
            ? $"BLE MAC：{notice.CurrentMacAddress}{Environment.NewLine}" +
              $"原 MCU ID：{notice.PreviousMcuUniqueId}{Environment.NewLine}" +
              $"当前 MCU ID：{notice.CurrentMcuUniqueId}{Environment.NewLine}" +
              "该 MAC 已自动改绑到当前 MCU，原 MCU 的绑定已失效。"
            : $"机器：{notice.DisplayName}{Environment.NewLine}" +
              $"MCU ID：{notice.CurrentMcuUniqueId}{Environment.NewLine}" +
              $"原 MAC：{notice.PreviousMacAddress ?? "未记录"}{Environment.NewLine}" +
              $"当前 MAC：{notice.CurrentMacAddress}{Environment.NewLine}" +
              "系统已自动保存当前 MAC，原 MAC 已失效。";
        // The log line is written before the modal box, so it appears while the box is still open.
        AppendLog(notice.DisplayName + "：BLE 绑定已自动更新为 " + notice.CurrentMacAddress + "。 ");
        AppMessageBox.Show(
            this,
            "检测到 BLE 绑定发生变化，已自动完成更新。" + Environment.NewLine + Environment.NewLine + message,
            "BLE 绑定已更新",
            MessageBoxButtons.OK,
            MessageBoxIcon.Information);
    }

    /// <summary>
    /// Entry point for status refreshes from non-UI threads. `IsHandleCreated` is checked because
    /// `BeginInvoke` needs a window handle.
    /// </summary>
    private void RefreshWirelessStatusThreadSafe()
    {
        if (_closing || IsDisposed || !IsHandleCreated)
        {
            return;
        }
        try
        {
            if (InvokeRequired)
            {
                BeginInvoke(RefreshListenerStatus);
            }
            else
            {
                RefreshListenerStatus();
            }
        }
        catch (InvalidOperationException)
        {
            // 窗口句柄在关闭边界消失；不能把这个竞态变成异常源。
        }
    }

    /// <summary>
    /// The selected row's active connection, or null when no row is selected.
    /// </summary>
    private IMachineChannelConnection? SelectedMachine()
    {
        return SelectedRow()?.ActiveConnection;
    }

    private IMachineChannelConnection? SelectedPendingConnection()
    {
        return SelectedRow()?.PendingConnection;
    }

    /// <summary>
    /// Picks the first physical connection of the selected row that is still in `UnknownMachine`
    /// state. With no selection the empty fallback yields null.
    /// </summary>
    private IMachineChannelConnection? SelectedAwaitingIdentityConnection()
    {
        return (SelectedRow()?.AvailableConnections ?? [])
            .FirstOrDefault(connection => connection.State == ManagedMachineState.UnknownMachine
                                          && IsPhysicalConnection(connection));
    }

    /// <summary>
    /// Recomputes enablement and visibility of every action button from the selected row, the
    /// permission flags, `_openingHost` and the open HOST windows. It runs again when an open or a
    /// serial probe ends.
    /// </summary>
    private void UpdateActionButtons()
    {
        var row = SelectedRow();
        var active = row?.ActiveConnection;
        var pending = row?.PendingConnection;
        var firmwareRecoveryCandidate = IsFirmwareRecoveryCandidate(row);
        var firmwareWriting = IsFirmwareWriting(row);
        var canOperate = CanOperateMachine;
        var canConfigure = CanConfigureMachine;
        // Routes a HOST could use even when the row has no active connection, filtered by
        // `IsHostRouteSelectableState`.
        var hostRoutes = (row?.AvailableConnections ?? [])
            .Where(value => IsHostRouteSelectableState(value.State))
            .ToArray();
        // Disabled during any open or firmware write. Otherwise a firmware recovery candidate
        // enables it without operate permission. A normal row needs operate permission, a
        // registered id, a UID, and either an active connection or a selectable route.
        _openHostButton.Enabled = !_openingHost
                                  && !firmwareWriting
                                  && ((canOperate
                                       && row?.MachineId is not null
                                       && !string.IsNullOrWhiteSpace(row.McuUniqueId)
                                       && (active is not null || hostRoutes.Length > 0))
                                      || firmwareRecoveryCandidate);
        _openHostButton.Text = AppLocalization.Translate(HostConnectionButtonText(row));
        // Disabled while a live HOST window exists under this row's route key. A disposed entry
        // counts as absent.
        _routeButton.Enabled = canConfigure
                               && row is not null
                               && !firmwareWriting
                               && !IsWaitingForFirmware(row)
                               && row.State is not (ManagedMachineState.UnknownMachine or ManagedMachineState.UnassociatedMachine)
                               && (!_hostWindows.TryGetValue(RouteIdentity(row), out var existingHost)
                                   || existingHost.IsDisposed);
        _renameMachineButton.Enabled = canConfigure
                                       && row?.MachineId is not null
                                       && !string.IsNullOrWhiteSpace(row.McuUniqueId);
        _automationButton.Enabled = canConfigure;
        _wifiProvisionButton.Enabled = canConfigure;
        _listenerSettingsButton.Enabled = canConfigure;
        _listenerToggleButton.Enabled = canConfigure;
        _databaseButton.Enabled = canConfigure;
        _templateButton.Enabled = canConfigure;
        _userManagementButton.Visible = HostAccountContext.IsUiSuperAdministrator;
        _userManagementButton.Enabled = HostAccountContext.IsUiSuperAdministrator;
        // Approve and reject appear only for a pending connection on an unregistered row. Approve
        // also needs the UID that the device reported.
        var showApprove = pending != null && row?.MachineId == null;
        _approveButton.Enabled = canConfigure
                                 && showApprove
                                 && !string.IsNullOrWhiteSpace(row?.McuUniqueId);
        _approveButton.Visible = showApprove;
        _rejectButton.Enabled = canConfigure && showApprove;
        _rejectButton.Visible = showApprove;
        // Forget applies to registered rows that are not unknown, and to unknown rows that still
        // hold a physical unknown connection.
        var showForget = row?.MachineId is not null && row.State != ManagedMachineState.UnknownMachine;
        var showAwaitingForget = row is not null
                                 && row.State == ManagedMachineState.UnknownMachine
                                 && (row.AvailableConnections ?? []).Any(item => item.State == ManagedMachineState.UnknownMachine
                                                                                 && IsPhysicalConnection(item));
        _forgetButton.Enabled = canConfigure && (showForget || showAwaitingForget);
        _forgetButton.Visible = showForget || showAwaitingForget;
        // Sending a test needs an online row, an active connection and non-empty input text.
        _sendTestButton.Enabled = canOperate
                                  && row?.State == ManagedMachineState.Online
                                  && active is not null
                                  && !string.IsNullOrEmpty(_testSendInput.Text);
        // Probing is offered only while serial discovery runs and a port string is selected.
        _probeSerialButton.Enabled = canConfigure
                                     && _service.IsSerialDiscoveryRunning
                                     && _serialPortInput.SelectedItem is string;
    }

    /// <summary>
    /// The button is disabled for the whole probe. The rows reload only on success, and a failure
    /// is logged instead of thrown. The `finally` block restores the button by the normal rules.
    /// </summary>
    private async Task ProbeSelectedSerialPortAsync()
    {
        if (_serialPortInput.SelectedItem is not string port)
        {
            return;
        }
        _probeSerialButton.Enabled = false;
        try
        {
            await _service.ProbeSerialPortNowAsync(port);
            RefreshMachineRows();
        }
        catch (Exception ex)
        {
            AppendLog($"{port} 探测失败：{ex.Message}");
        }
        finally
        {
            UpdateActionButtons();
        }
    }

    /// <summary>
    /// Uses async void as a UI entry point. The order is: skip during an open or firmware write,
    /// divert recovery candidates, reuse a window for the same UID, pick a connection, ask which
    /// program to load, then open.
    /// </summary>
    private async void OpenSelectedHost(Action<MainForm>? afterOpened = null)
    {
        if (_openingHost)
        {
            return;
        }
        var selected = SelectedRow();
        if (IsFirmwareWriting(selected))
        {
            return;
        }
        if (IsFirmwareRecoveryCandidate(selected))
        {
            OpenFirmwareRecoveryHost(selected!);
            return;
        }
        // Reuse by workspace UID happens only without a callback. With a callback the flow goes on
        // to `OpenMachineHostAsync`, which reuses by route key and still runs the callback.
        if (afterOpened is null
            && selected?.McuUniqueId is { } selectedUid)
        {
            var existingWindow = _hostWindows.Values.FirstOrDefault(window =>
                !window.IsDisposed
                && string.Equals(
                    window.WorkspaceMcuUid,
                    selectedUid,
                    StringComparison.OrdinalIgnoreCase));
            if (existingWindow is not null)
            {
                existingWindow.Show();
                if (existingWindow.WindowState == FormWindowState.Minimized)
                {
                    existingWindow.WindowState = FormWindowState.Normal;
                }
                existingWindow.Activate();
                return;
            }
        }
        // A null result ends the open silently.
        selected = SelectConnectionForHost(selected);
        if (selected is null)
        {
            return;
        }

        ProgramLoadRequest? initialLoad = null;
        // The load dialog is skipped when a callback is given. Cancelling returns before
        // `_openingHost` is set, so the buttons stay untouched.
        if (afterOpened is null)
        {
            using var dialog = new ProgramLoadDialog(ProgramDataScope.Machine, true, selected.DisplayName);
            if (dialog.ShowDialog(this) != DialogResult.OK)
            {
                return;
            }
            initialLoad = dialog.Request;
        }
        await OpenMachineHostWithGuardAsync(selected, afterOpened, initialLoad);
    }

    /// <summary>
    /// Sets `_openingHost` and refreshes the buttons before awaiting, so repeated clicks are
    /// ignored. Any exception becomes a warning box unless the form is closing. The `finally` block
    /// clears the flag even on failure.
    /// </summary>
    private async Task OpenMachineHostWithGuardAsync(
        MachineFarmRow selected,
        Action<MainForm>? afterOpened = null,
        ProgramLoadRequest? initialLoad = null)
    {
        if (_openingHost)
        {
            return;
        }
        _openingHost = true;
        UpdateActionButtons();
        try
        {
            await OpenMachineHostAsync(selected, afterOpened, initialLoad);
        }
        catch (Exception ex)
        {
            if (!_closing && !IsDisposed)
            {
                AppMessageBox.Show(
                    this,
                    ex.Message,
                    "打开 HOST",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Warning);
            }
        }
        finally
        {
            _openingHost = false;
            if (!_closing && !IsDisposed)
            {
                UpdateActionButtons();
            }
        }
    }

    /// <summary>
    /// Opens or reuses the HOST window for an online, registered row with a UID and an active
    /// connection. Anything else gets an information box.
    /// </summary>
    private async Task OpenMachineHostAsync(
        MachineFarmRow selected,
        Action<MainForm>? afterOpened = null,
        ProgramLoadRequest? initialLoad = null)
    {
        var route = selected.ActiveConnection;
        if (selected.State != ManagedMachineState.Online
            || selected.MachineId is not { } onlineMachineId
            || string.IsNullOrWhiteSpace(selected.McuUniqueId)
            || route is null)
        {
            AppMessageBox.Show(
                this,
                "该机器当前没有可用的在线控制通道。",
                "打开 HOST",
                MessageBoxButtons.OK,
                MessageBoxIcon.Information);
            return;
        }

        // The route key identifies the window. An existing live window is restored before being
        // shown, and the callback is posted to that window's message loop.
        var key = RouteIdentity(selected);
        if (_hostWindows.TryGetValue(key, out var existing) && !existing.IsDisposed)
        {
            if (existing.WindowState == FormWindowState.Minimized)
            {
                existing.WindowState = FormWindowState.Normal;
            }
            existing.Show();
            existing.Activate();
            if (afterOpened is not null)
            {
                existing.BeginInvoke(() => afterOpened(existing));
            }
            return;
        }

        var failureReason = "当前通道已经离线。";
        // The local id is preferred over `MachineId` when opening the local protocol session.
        var localMachineId = selected.LocalMachineId ?? onlineMachineId;
        var local = await _service.TryOpenLocalProtocolSessionAsync(
            localMachineId,
            route,
            CancellationToken.None);
        failureReason = local.FailureReason;
        // All four parts of the session result must be present. Otherwise the service's failure
        // reason is shown.
        if (!local.Success || local.Manager is null || local.Disposable is null || local.Connection is null)
        {
            AppMessageBox.Show(
                this,
                failureReason,
                "打开 HOST",
                MessageBoxButtons.OK,
                MessageBoxIcon.Warning);
            return;
        }
        var serial = local.Manager;
        var leaseDispose = local.Disposable;
        var leasedConnection = local.Connection;
        // The lease is stored before the window is built. If the constructor throws, the catch
        // removes and disposes it and rethrows, so the guard shows the error and no session is
        // left behind.
        _localHostLeases[key] = leaseDispose;
        MainForm host;
        try
        {
            // The delegate given to the HOST brings this management form back, restoring it if it
            // is minimized.
            host = new MainForm(
                serial,
                selected.DisplayName,
                () =>
                {
                    Show();
                    if (WindowState == FormWindowState.Minimized)
                    {
                        WindowState = FormWindowState.Normal;
                    }
                    Activate();
                },
                backendMachineId: selected.LocalMachineId ?? selected.MachineId,
                mcuUid: selected.McuUniqueId,
                accessRoute: selected.ActiveRoute,
                connectionEndpoint: IsPhysicalConnection(leasedConnection)
                    ? leasedConnection.ProtocolManager.CurrentPortName
                      ?? leasedConnection.RemoteEndpoint
                    : leasedConnection.RemoteEndpoint,
                initialLoad: initialLoad);
            host.Owner = this;
            host.StartPosition = FormStartPosition.CenterScreen;
        }
        catch
        {
            if (_localHostLeases.Remove(key, out var leaseToDispose))
            {
                leaseToDispose.Dispose();
            }
            throw;
        }
        // Window and lease share the key. `FormClosed` removes both and disposes the lease, so the
        // session lasts exactly as long as the window.
        _hostWindows[key] = host;
        AppLocalization.Apply(host);
        host.FormClosed += (_, _) =>
        {
            _hostWindows.Remove(key);
            if (_localHostLeases.Remove(key, out var lease))
            {
                lease.Dispose();
            }
        };
        host.Show();
        host.Activate();
        // The callback is posted instead of called, so it runs after `Show` and `Activate` have
        // been processed on the window's message loop.
        if (afterOpened is not null)
        {
            host.BeginInvoke(() => afterOpened(host));
        }
        // The logged channel is a direct port route for physical links, otherwise BLE or WiFi.
        AppendLog($"已打开 {selected.DisplayName} 的 HOST，通道={(
            IsPhysicalConnection(leasedConnection)
                ? FormatDirectRoute(leasedConnection.ProtocolManager.McuUartPortId)
                : IsBluetoothConnection(leasedConnection)
                    ? "BLE"
                    : "Wifi")}。 ");
    }

    /// <summary>
    /// True only for an open BLE connection in `UnknownMachine` state that has no machine id and no
    /// MCU UID.
    /// </summary>
    private static bool IsBluetoothRecoveryTransport(IMachineChannelConnection connection)
    {
        return connection.State == ManagedMachineState.UnknownMachine
               && IsBluetoothConnection(connection)
               && connection.ProtocolManager.IsPortOpen
               && connection.MachineId is null
               && string.IsNullOrWhiteSpace(connection.McuUniqueId);
    }
}
