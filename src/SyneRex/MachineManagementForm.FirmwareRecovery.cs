/*
 * Works out which machine rows can enter firmware recovery, picks the labels for the host button,
 * and opens recovery host windows. AttachBluetoothRecoveryRoutes gives each snapshot row a copy
 * with at most one unambiguous BLE recovery channel. BluetoothFirmwareRecoveryConnection and
 * FirmwareWaitingConnection read those rows to decide candidacy and which live channel a recovery
 * window adopts. When neither finds a channel, a COM port the user picks is reserved and opened.
 * SelectConnectionForHost separately lets the user pick, approve and commit a channel for an
 * ordinary host session. Open windows are tracked in _hostWindows, and route choices are stored in
 * _routePreferences.
 */
using System.IO.Ports;
using System.Diagnostics;
using System.Windows.Forms.VisualStyles;
using System.Net.Sockets;
using System.Net.NetworkInformation;
using System.Drawing.Drawing2D;
using System.Text.Json;
using BleTrace = System.Diagnostics.Trace;
using Dalbezo.Accounts;
using Dalbezo.Data;

namespace SyneRex
{
    internal sealed partial class MachineManagementForm : Form
    {
        /// <summary>
        /// A row that requires a firmware update and has a known MCU UID gets a
        /// recovery route when exactly one registered row owns its Bluetooth MAC and
        /// exactly one BLE recovery channel currently carries that MAC.  The row's
        /// ordinary online route is left unchanged.
        /// </summary>
        internal static List<MachineFarmRow> AttachBluetoothRecoveryRoutes(
            IReadOnlyList<MachineFarmRow> snapshot)
        {
            // Maps each normalized registered MAC to the single row that owns it. Only rows with a
            // MachineId count, and MACs are grouped ignoring case. A MAC shared by two rows forms
            // a group of two and is dropped, so neither row gets an owner entry or a recovery
            // route.
            Dictionary<string, MachineFarmRow> owners = snapshot
                .Where(static row => row.MachineId.HasValue)
                .Select(row => new
                {
                    Row = row,
                    Mac = MachineFarmRepository.NormalizeBluetoothMac(
                        row.RegisteredBluetoothMacAddress)
                })
                .Where(static item => item.Mac is not null)
                .GroupBy(static item => item.Mac!, StringComparer.OrdinalIgnoreCase)
                .Where(static group => group.Count() == 1)
                .ToDictionary(static group => group.Key, static group => group.Single().Row,
                    StringComparer.OrdinalIgnoreCase);
            // Maps each normalized peer MAC to the single BLE recovery channel that carries it.
            // Channels are gathered from every row and deduplicated by reference, so one channel
            // object listed under several rows counts once. Two distinct channel objects with the
            // same MAC make that MAC ambiguous, and it is dropped.
            Dictionary<string, IMachineChannelConnection> routes = snapshot
                .SelectMany(static row => row.AvailableConnections ?? [])
                .Distinct<IMachineChannelConnection>(ReferenceEqualityComparer.Instance)
                .Where(IsBluetoothRecoveryTransport)
                .Select(static connection => new
                {
                    Connection = connection,
                    Mac = MachineFarmRepository.NormalizeBluetoothMac(connection.PeerMacAddress)
                })
                .Where(static item => item.Mac is not null)
                .GroupBy(static item => item.Mac!, StringComparer.OrdinalIgnoreCase)
                .Where(static group => group.Count() == 1)
                .ToDictionary(static group => group.Key, static group => group.Single().Connection,
                    StringComparer.OrdinalIgnoreCase);
            // Every row is returned as a copy, and its recovery field is set to null unless all
            // the conditions below hold. This also clears any route attached to the incoming row
            // earlier.
            return snapshot.Select(row =>
            {
                IMachineChannelConnection? recovery = null;
                string? targetMac = MachineFarmRepository.NormalizeBluetoothMac(
                    row.RegisteredBluetoothMacAddress);
                // The ReferenceEquals check ensures this exact row is the MAC's sole owner. Rows
                // without a MachineId never enter owners, so they fail here. When routes has no
                // entry for the MAC, TryGetValue leaves recovery null.
                if (row.State == ManagedMachineState.FirmwareUpdateRequired &&
                    !string.IsNullOrWhiteSpace(row.McuUniqueId) &&
                    targetMac is not null &&
                    owners.TryGetValue(targetMac, out MachineFarmRow? owner) &&
                    ReferenceEquals(owner, row))
                    routes.TryGetValue(targetMac, out recovery);
                return row with { FirmwareRecoveryConnection = recovery };
            }).ToList();
        }

        /// <summary>
        /// The recovery channel of a registered, identified row that requires a
        /// firmware update: the attached recovery route while it still carries the
        /// registered MAC, otherwise the only available BLE recovery channel that
        /// carries it.
        /// </summary>
        private static IMachineChannelConnection? BluetoothFirmwareRecoveryConnection(
            MachineFarmRow machine)
        {
            // Only rows that need a firmware update and have both a MachineId and an MCU UID can
            // get a Bluetooth recovery channel.
            if (machine is null ||
                machine.State != ManagedMachineState.FirmwareUpdateRequired ||
                !machine.MachineId.HasValue ||
                string.IsNullOrWhiteSpace(machine.McuUniqueId))
            {
                return null;
            }
            string? registeredMac = MachineFarmRepository.NormalizeBluetoothMac(
                machine.RegisteredBluetoothMacAddress);
            // Returns false whenever the row has no normalized registered MAC. The normalized peer
            // MAC is compared with ordinal == against the normalized registered MAC.
            bool ExactRecoveryRoute(IMachineChannelConnection connection) =>
                registeredMac is not null &&
                IsBluetoothRecoveryTransport(connection) &&
                MachineFarmRepository.NormalizeBluetoothMac(connection.PeerMacAddress) ==
                    registeredMac;
            // The attached route is checked again against the connection's current transport and
            // peer MAC before it is preferred.
            IMachineChannelConnection? attached = machine.FirmwareRecoveryConnection;
            if (attached is not null &&
                IsBluetoothRecoveryTransport(attached) &&
                ExactRecoveryRoute(attached))
            {
                return attached;
            }
            // Take(2) is enough to tell one matching channel from several. One match is returned;
            // zero matches, or two or more distinct matches, give null.
            IMachineChannelConnection[] exactRouteOwners =
                (machine.AvailableConnections ?? [])
                .Where(IsBluetoothRecoveryTransport)
                .Where(ExactRecoveryRoute)
                .Distinct<IMachineChannelConnection>(ReferenceEqualityComparer.Instance)
                .Take(2)
                .ToArray();
            return exactRouteOwners.Length == 1 ? exactRouteOwners[0] : null;
        }

        /// <summary>
        /// An identified row that is not writing firmware qualifies when one of its
        /// channels waits in the bootloader, or when it requires a firmware update
        /// and has a physical local route or an exact BLE recovery route.
        /// </summary>
        private static bool IsFirmwareRecoveryCandidate(MachineFarmRow machine) =>
            machine?.MachineId is { } &&
            !string.IsNullOrWhiteSpace(machine.McuUniqueId) &&
            !IsFirmwareWriting(machine) &&
            (FirmwareWaitingConnection(machine) is not null ||
             (machine.State == ManagedMachineState.FirmwareUpdateRequired &&
              (HasPhysicalLocalRoute(machine) ||
               BluetoothFirmwareRecoveryConnection(machine) is not null)));

        /// <summary>
        /// An open channel that reports bootloader mode, or the ready active channel
        /// when the row's own protocol manager is in bootloader mode.  This channel
        /// can also be the visible pending/active row.
        /// </summary>
        private static IMachineChannelConnection? FirmwareWaitingConnection(
            MachineFarmRow machine) =>
            (machine?.AvailableConnections ?? [])
            .Concat(new[] { machine?.ActiveConnection, machine?.PendingConnection,
                machine?.FirmwareRecoveryConnection }
                .OfType<IMachineChannelConnection>())
            .FirstOrDefault(connection =>
                connection.ProtocolManager.IsPortOpen &&
                connection.State is not ManagedMachineState.FirmwareUpdateRequired and not ManagedMachineState.FirmwareUpdating &&
                connection.ProtocolManager.IsBootloaderMode) ??
            (machine?.MachineProtocolManager is { IsPortOpen: true,
                IsBootloaderMode: true } &&
             machine.ActiveConnection is
             { State: ManagedMachineState.OnlineReady } selectedConnection &&
             selectedConnection.ProtocolManager is { IsPortOpen: true }
                 ? selectedConnection
                 : null);

        /// <summary>
        /// The open protocol managers of the row's channels outside the firmware
        /// update states, together with the row's attached protocol manager while
        /// it is open.  Broadcast updates pass null.
        /// </summary>
        private static IEnumerable<SerialPortManager> FirmwareProtocols(
            MachineFarmRow? machine) =>
            machine is null
                ? Array.Empty<SerialPortManager>()
                : (machine.AvailableConnections ?? [])
                    .Concat(new[] { machine.ActiveConnection, machine.PendingConnection,
                        machine.FirmwareRecoveryConnection }
                        .OfType<IMachineChannelConnection>())
                    .Where(connection => connection.ProtocolManager.IsPortOpen &&
                        connection.State is not ManagedMachineState.FirmwareUpdateRequired and
                        not ManagedMachineState.FirmwareUpdating)
                    .Select(static connection => connection.ProtocolManager)
                    .Concat(machine.MachineProtocolManager is { IsPortOpen: true } attachedProtocol
                        ? new[] { attachedProtocol }
                        : Array.Empty<SerialPortManager>())
                    .Distinct();

        /// <summary>
        /// A null row yields no protocol managers, so the result is false. Otherwise it is true
        /// when any open manager reached through the row reports that a firmware update is in
        /// progress.
        /// </summary>
        internal static bool IsFirmwareWriting(MachineFarmRow? machine) =>
            FirmwareProtocols(machine).Any(static protocol =>
                protocol.IsFirmwareUpdateInProgress);

        /// <summary>
        /// A bootloader wait only counts while no write is running, so a row that is writing never
        /// also reports that it is waiting.
        /// </summary>
        internal static bool IsWaitingForFirmware(MachineFarmRow? machine) =>
            !IsFirmwareWriting(machine) &&
            FirmwareProtocols(machine)
                .Any(static protocol => protocol.IsBootloaderMode);

        /// <summary>
        /// The order of the checks sets the label priority: writing, then waiting in the
        /// bootloader, then recovery candidate, then the ordinary label. For a null row the first
        /// three checks are false, so it gets the ordinary label.
        /// </summary>
        internal static string HostConnectionButtonText(MachineFarmRow? machine) =>
            IsFirmwareWriting(machine) ? "固件写入中…"
                : IsWaitingForFirmware(machine) ? "写入固件"
                : IsFirmwareRecoveryCandidate(machine) ? "连接并加载程序（升级）"
                : "连接并加载程序";

        // Recovery mode is connection-scoped: it opens or adopts one selected
        // channel and allows only manual firmware updates.
        private void OpenFirmwareRecoveryHost(MachineFarmRow machine)
        {
            // The suffix keeps the recovery window's entry in _hostWindows apart from an entry
            // keyed by the bare route identity.
            string key = $"{RouteIdentity(machine)}:firmware-recovery";
            // A live recovery window for the same key is restored if minimized and brought to the
            // front, so no second window or port is opened.
            if (_hostWindows.TryGetValue(key, out MainForm? existingRecovery) &&
                !existingRecovery.IsDisposed)
            {
                if (existingRecovery.WindowState == FormWindowState.Minimized)
                    existingRecovery.WindowState = FormWindowState.Normal;
                existingRecovery.Show();
                existingRecovery.Activate();
                return;
            }
            // A BLE recovery route is tried before a channel already waiting in the bootloader.
            // Either one is adopted without reserving or opening a COM port.
            IMachineChannelConnection? attachedRecovery =
                BluetoothFirmwareRecoveryConnection(machine) ??
                FirmwareWaitingConnection(machine);
            if (attachedRecovery is not null)
            {
                OpenConnectedFirmwareRecoveryHost(machine, attachedRecovery, key);
                return;
            }
            // Ports are sorted by their trailing number, highest first, with ties broken by name
            // ignoring case. For example, COM3, COM12 and COM7 become COM12, COM7, COM3. Names
            // without digits score -1 and sort last.
            string[] ports = _service.AvailableSerialPorts
                .OrderByDescending(SerialPortNumber)
                .ThenBy(static port => port, StringComparer.OrdinalIgnoreCase)
                .ToArray();
            if (ports.Length == 0)
            {
                AppMessageBox.Show(this, "没有检测到可用 COM 口，无法进入固件恢复模式。",
                    "打开 HOST（升级）", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            // Each port becomes a Physical choice with no connection, and the port name is its
            // title, which is read back below as the port to open.
            MachineRouteChoice[] choices = ports.Select(port => new MachineRouteChoice(
                port, $"通过 {port} 进入只允许手动固件升级的恢复模式。",
                MachineAccessRoute.Physical, null, false)).ToArray();
            using MachineRouteSelectionDialog dialog = new(
                $"{machine.DisplayName}：请选择直连 MCU 的 COM 口", choices);
            // Cancelling the dialog, or closing it without a selection, leaves nothing reserved or
            // opened.
            if (dialog.ShowDialog(this) != DialogResult.OK || dialog.SelectedRoute is null) return;
            string port = dialog.SelectedRoute.Title;
            // The reservation must succeed and be non-null. It is held for the life of the
            // recovery window and released on each failure path below.
            if (!_service.TryReserveSerialPortForRecovery(port, out IDisposable? recoveryReservation,
                    out string reason) || recoveryReservation is null)
            {
                AppMessageBox.Show(this, reason, "打开 HOST（升级）",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            // The manager is created here rather than taken from a channel. Auto-reconnect is off
            // and new motion commands are blocked, so the window can only perform manual firmware
            // work over it.
            SerialPortManager recoveryManager = new(0, $"FirmwareRecovery-{port}")
            {
                AutoReconnectEnabled = false,
                BlockNewMotionCommands = true
            };
            // A bootloader reset can transiently keep the previous USB endpoint
            // owned by Windows.
            bool opened = false;
            // Tries up to 20 times with a 100 ms sleep after each failure, so a port that never
            // opens blocks the calling thread for about two seconds.
            for (int attempt = 0; attempt < 20 && !opened; attempt++)
            {
                opened = recoveryManager.OpenPort(port, promptOnFailure: false);
                if (!opened) Thread.Sleep(100);
            }
            // ClosePort is still called and the reservation released before the warning, so a
            // failed open leaves the port free.
            if (!opened)
            {
                recoveryManager.ClosePort();
                recoveryReservation.Dispose();
                AppMessageBox.Show(this, $"无法打开 {port}。请确认端口未被其他程序占用。",
                    "打开 HOST（升级）", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            MainForm recoveryForm;
            try
            {
                // The callback restores and activates this management form. The id passed falls
                // back from LocalMachineId to MachineId. Compared with the adopted-channel case,
                // the first of the two trailing flags differs.
                recoveryForm = new MainForm(recoveryManager,
                    machine.DisplayName,
                    () =>
                    {
                        Show();
                        if (WindowState == FormWindowState.Minimized)
                            WindowState = FormWindowState.Normal;
                        Activate();
                    },
                    machine.LocalMachineId ?? machine.MachineId,
                    machine.McuUniqueId,
                    MachineAccessRoute.Physical,
                    port,
                    true,
                    true)
                { Owner = this, StartPosition = FormStartPosition.Manual };
            }
            catch
            {
                // If the window cannot be constructed, the port and reservation are released
                // before the exception is rethrown, so neither stays held.
                recoveryManager.ClosePort();
                recoveryReservation.Dispose();
                throw;
            }
            // The window is registered before it is shown, so a repeated request finds it. Closing
            // it removes the entry and releases the port reservation.
            _hostWindows[key] = recoveryForm;
            AppLocalization.Apply(recoveryForm);
            recoveryForm.FormClosed += (_, _) =>
            {
                _hostWindows.Remove(key);
                recoveryReservation.Dispose();
            };
            recoveryForm.Show();
            recoveryForm.Activate();
            // The log line is written only after the window is shown on the opened port.
            AppendLog($"已通过 {port} 打开 {machine.DisplayName} 的固件恢复模式；" +
                      "仅允许手动升级，不建立普通控制会话。 ");
        }

        // Adopts an already connected channel for firmware recovery.  Ordinary
        // motion commands stay blocked until the recovery window closes.
        private void OpenConnectedFirmwareRecoveryHost(MachineFarmRow machine,
            IMachineChannelConnection connection, string key)
        {
            // This manager belongs to the live channel and is shared, not created. Its previous
            // motion-block flag is saved so closing the window restores it, and a channel that was
            // already blocked stays blocked.
            SerialPortManager recoveryManager = connection.ProtocolManager;
            bool wasBlocked = recoveryManager.BlockNewMotionCommands;
            recoveryManager.BlockNewMotionCommands = true;
            bool directRouteIsBluetooth = IsBluetoothConnection(connection);
            // The peer MAC is used when present, otherwise the peer address. The same value serves
            // as the title fallback, the route endpoint passed to the window, and the log text.
            string peerReference = !string.IsNullOrWhiteSpace(connection.PeerMacAddress)
                ? connection.PeerMacAddress
                : connection.PeerAddress;
            string targetName = !string.IsNullOrWhiteSpace(machine.DisplayName)
                ? machine.DisplayName
                : $"BLE {peerReference}";
            // The route is Bluetooth first, then Wifi, then Physical, based on the channel's
            // transport.
            MainForm recoveryForm = new(recoveryManager, targetName,
                () =>
                {
                    Show();
                    if (WindowState == FormWindowState.Minimized)
                        WindowState = FormWindowState.Normal;
                    Activate();
                },
                machine.LocalMachineId ?? machine.MachineId,
                machine.McuUniqueId,
                directRouteIsBluetooth ? MachineAccessRoute.Bluetooth
                    : IsWifiConnection(connection)
                        ? MachineAccessRoute.Wifi
                        : MachineAccessRoute.Physical,
                peerReference,
                false,
                true)
            {
                Owner = this,
                StartPosition = FormStartPosition.Manual
            };
            // No port reservation is involved here. Closing the window only removes the entry and
            // restores the block flag, and the channel itself stays connected.
            _hostWindows[key] = recoveryForm;
            AppLocalization.Apply(recoveryForm);
            recoveryForm.FormClosed += (_, _) =>
            {
                _hostWindows.Remove(key);
                recoveryManager.BlockNewMotionCommands = wasBlocked;
            };
            recoveryForm.Show();
            recoveryForm.Activate();
            AppendLog($"已通过 {connection.ChannelLabel} {peerReference} 打开固件恢复模式；" +
                      "MCU 可以停在 Bootloader，无需先取得 MCU ID。 ");
        }

        /// <summary>
        /// Skips characters up to the first digit and parses the remainder. For example, "COM12"
        /// gives 12. "COM1a" leaves "1a", which fails to parse and gives -1, and a name with no
        /// digits also gives -1.
        /// </summary>
        private static int SerialPortNumber(string port)
        {
            string digits = new(port.SkipWhile(static character =>
                !char.IsDigit(character)).ToArray());
            return int.TryParse(digits, out int number) ? number : -1;
        }

        /// <summary>
        /// Returns null for a null row, or when the user cancels or any check fails. With no
        /// selectable channels, the row is returned unchanged. Otherwise it returns a copy with the
        /// chosen channel active and the state set to OnlineReady.
        /// </summary>
        private MachineFarmRow? SelectConnectionForHost(MachineFarmRow machine)
        {
            if (machine is null) return machine;
            List<MachineRouteChoice> choices = [];
            foreach (IMachineChannelConnection connection in
                     (machine.AvailableConnections ?? [])
                     // Only channels in a selectable state are offered.
                     .Where(static value => IsHostRouteSelectableState(value.State)))
            {
                // Physical choices show the channel's MCU UART port, and 255 is passed when the
                // port id is unknown. A channel without its own MachineId is marked as needing
                // approval.
                bool physical = IsPhysicalConnection(connection);
                string endpoint = string.IsNullOrWhiteSpace(connection.RemoteEndpoint)
                    ? connection.ChannelLabel : connection.RemoteEndpoint;
                bool requiresApproval = !connection.MachineId.HasValue;
                MachineAccessRoute choiceRoute = physical
                    ? MachineAccessRoute.Physical
                    : IsBluetoothConnection(connection)
                        ? MachineAccessRoute.Bluetooth
                        : MachineAccessRoute.Wifi;
                choices.Add(new MachineRouteChoice(
                    HostRouteChoiceTitle(choiceRoute, physical
                        ? SerialPortManager.FormatMcuUartPort(
                            connection.ProtocolManager.McuUartPortId ?? 255)
                        : null, requiresApproval),
                    physical
                        ? $"Host 通过本机 {endpoint} 直接连接 MCU；最近活动 {connection.LastActivityAt:G}。"
                        : choiceRoute == MachineAccessRoute.Bluetooth
                            ? $"BLE Central 已连接 Peripheral；对端 {connection.PeerAddress}，最近活动 {connection.LastActivityAt:G}。"
                            : $"ESP/Wifi 已直接连接 Host 服务端口；对端 {endpoint}，最近活动 {connection.LastActivityAt:G}。",
                    choiceRoute, connection, requiresApproval));
            }
            // With no channel in a selectable state, no dialog is shown and the row is returned as
            // it was.
            if (choices.Count == 0) return machine;
            MachineRouteChoice? selectedChoice;
            using (MachineRouteSelectionDialog dialog = new(machine.DisplayName, choices,
                       machine.ActiveRoute))
            {
                if (dialog.ShowDialog(this) != DialogResult.OK ||
                    dialog.SelectedRoute is null) return null;
                selectedChoice = dialog.SelectedRoute;
            }
            // The dialog's choice is passed through ResolveLatestHostRouteChoice, and the rest of
            // the method works only with the choice it returns.
            selectedChoice = ResolveLatestHostRouteChoice(machine, selectedChoice);
            if (selectedChoice.Connection is not null)
            {
                // An unapproved channel must still be Loading, or it is reported offline. The user
                // must confirm, with No as the default button. After Approve, IsApproved is
                // checked again, and a failed or unfinished approval is shown as an error and
                // returns null.
                if (RequiresExplicitHostRouteApproval(selectedChoice.Connection))
                {
                    if (selectedChoice.Connection.State != ManagedMachineState.Loading)
                    {
                        AppMessageBox.Show(this, "选择的通道已离线。", "选择 MCU 连接",
                            MessageBoxButtons.OK, MessageBoxIcon.Warning);
                        return null;
                    }
                    string approvalEndpoint = string.IsNullOrWhiteSpace(
                        selectedChoice.Connection.RemoteEndpoint)
                        ? selectedChoice.Connection.ChannelLabel
                        : selectedChoice.Connection.RemoteEndpoint;
                    if (AppMessageBox.Show(this,
                            $"通道“{selectedChoice.Title} / {approvalEndpoint}”尚未批准。\r\n" +
                            $"MCU UID：{selectedChoice.Connection.McuUniqueId ?? "尚未识别"}\r\n\r\n" +
                            "是否批准此通道并用它打开 HOST？",
                            "批准连接", MessageBoxButtons.YesNo,
                            MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) !=
                        DialogResult.Yes)
                        return null;
                    try
                    {
                        _service.Approve(selectedChoice.Connection, machine.DisplayName);
                        if (!selectedChoice.Connection.IsApproved)
                            throw new InvalidOperationException(
                                "通道未完成批准，请等待通道重新连接后再试。");
                        AppendLog($"{machine.DisplayName}：已批准 {selectedChoice.Title} / {approvalEndpoint}。 ");
                        RefreshMachineRows();
                    }
                    catch (Exception error)
                    {
                        AppMessageBox.Show(this, $"连接批准失败：{error.Message}", "选择 MCU 连接",
                            MessageBoxButtons.OK, MessageBoxIcon.Error);
                        return null;
                    }
                }
                // The default reason is shown when no machine id is available, because
                // TrySelectActiveConnection is not called in that case.
                string selectionReason = "选择的通道当前不可用。";
                Guid? selectionMachineId = selectedChoice.Connection.MachineId
                    ?? machine.LocalMachineId;
                // A snapshot may contain exact, transiently displaceable candidates.
                // Re-run identity/path arbitration at the single user-committed point.
                if (!selectionMachineId.HasValue ||
                    !_service.TrySelectActiveConnection(selectionMachineId.Value,
                        selectedChoice.Connection, out selectionReason))
                {
                    AppMessageBox.Show(this, selectionReason, "选择 MCU 连接",
                        MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return null;
                }
            }
            // The preference follows the chosen route. It is stored under the row's route identity
            // and saved before the updated row is built.
            MachineRoutePreference preference = selectedChoice.Route switch
            {
                MachineAccessRoute.Wifi => MachineRoutePreference.Wifi,
                MachineAccessRoute.Bluetooth => MachineRoutePreference.Bluetooth,
                MachineAccessRoute.Physical => MachineRoutePreference.Physical,
                _ => MachineRoutePreference.Automatic
            };
            _routePreferences[RouteIdentity(machine)] = preference;
            SaveRoutePreferences();
            // MachineId and LocalMachineId both take the channel's id when it has one. Otherwise
            // both fall back to the row's LocalMachineId.
            MachineFarmRow selected = machine with
            {
                MachineId = selectedChoice.Connection?.MachineId ?? machine.LocalMachineId,
                LocalMachineId = selectedChoice.Connection?.MachineId ?? machine.LocalMachineId,
                ActiveConnection = selectedChoice.Connection,
                ActiveRoute = selectedChoice.Route,
                RoutePreference = preference,
                State = ManagedMachineState.OnlineReady
            };
            // The summary is built in a second step so that BuildRouteSummary sees the newly set
            // active connection and route.
            selected = selected with { ChannelSummary = BuildRouteSummary(selected) };
            AppendLog(
                $"{machine.DisplayName}：本次 HOST 配置使用 {selectedChoice.Title}。 ");
            return selected;
        }

        /// <summary>
        /// Physical titles wrap the endpoint in the direct-route form, with UART rewritten as Uart,
        /// and show Uart? when the endpoint is blank. Wifi and BLE use fixed titles, and any other
        /// route gets the automatic-selection title.
        /// </summary>
        internal static string HostRouteChoiceTitle(MachineAccessRoute route,
            string? endpoint, bool requiresApproval)
        {
            string prefix = route switch
            {
                MachineAccessRoute.Physical => "直连(" +
                    (string.IsNullOrWhiteSpace(endpoint) ? "Uart?" : endpoint.Replace("UART", "Uart")) + ")",
                MachineAccessRoute.Wifi => "Wifi",
                MachineAccessRoute.Bluetooth => "BLE",
                _ => "自动选择"
            };
            return prefix;
        }

        /// <summary>
        /// Uses the same direct-route wording as physical choice titles, and passes 255 to the
        /// formatter when the port id is null.
        /// </summary>
        internal static string FormatDirectRoute(byte? portId) =>
            "直连(" + SerialPortManager.FormatMcuUartPort(
                portId ?? 255).Replace("UART", "Uart") + ")";

        /// <summary>
        /// Only OnlineReady and Loading channels are offered in the host route dialog.
        /// </summary>
        internal static bool IsHostRouteSelectableState(ManagedMachineState state) =>
            state is ManagedMachineState.OnlineReady or ManagedMachineState.Loading;

        /// <summary>
        /// A channel needs explicit approval exactly when it is not yet approved.
        /// </summary>
        private static bool RequiresExplicitHostRouteApproval(
            IMachineChannelConnection connection)
        {
            return !connection.IsApproved;
        }
    }
}
