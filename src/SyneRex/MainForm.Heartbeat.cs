/*
 * Decodes each heartbeat (system status) packet from the controller and pushes its contents into
 * the form: axis positions, X and Y IO bits, lifecycle state, counters, error state, system mode
 * and the row each program slot is executing. The callback records home and initialization state
 * first. It then queues the packet when called off the UI thread, or applies it directly through
 * UpdatePos, which runs the readers in a fixed order. Errors come in one of two forms, chosen by a
 * summary byte: a compact code list carried in the packet itself, or a sequence number that
 * triggers a background GET_ERROR_LIST request whose result is applied back on the UI thread. The
 * file also fetches and renders system monitor statistics (pulse interrupt timing and task stack
 * usage) and builds the six-row coordinate compensation grid.
 */
using Dalbezo.Accounts;
using Microsoft.Win32;
using OpenCvSharp;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO.Ports;
using System.Linq;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace SyneRex
{
    public partial class MainForm
    {
        #region 界面初始化
        /// <summary>
        /// 初始化坐标补偿表格
        /// </summary>
        private void InitAffineGrid()
        {
            // Columns and rows are cleared first, so calling this again rebuilds the grid instead
            // of appending a second set of columns.
            DataGridView dgv = dgvMatrixPoints;
            dgv.Columns.Clear();
            dgv.Rows.Clear();

            dgv.RowTemplate.Height = 22;
            // Without the new-row placeholder the grid holds exactly the six rows added below.
            dgv.AllowUserToAddRows = false;
            dgv.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;

            dgv.RowHeadersVisible = true;
            dgv.EnableHeadersVisualStyles = false;
            dgv.RowHeadersWidth = 40;

            dgv.Columns.Add("Vx", "Vx");
            dgv.Columns.Add("Vy", "Vy");
            dgv.Columns.Add("Wx", "Wx");
            dgv.Columns.Add("Wy", "Wy");
            dgv.Columns.Add("Mx", "Mx");
            dgv.Columns.Add("My", "My");

            // Six fixed point rows are created, with row headers numbered 1 to 6.
            for (int i = 0; i < 6; i++)
            {
                int rowIndex = dgv.Rows.Add();
                dgv.Rows[rowIndex].HeaderCell.Value = (i + 1).ToString();
            }

            // The value type is set only after all six columns exist, so every column converts
            // committed cell text to double.
            foreach (DataGridViewColumn column in dgv.Columns)
            {
                column.ValueType = typeof(double);
            }

            dgv.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleCenter;
        }


        #endregion

        #region 心跳与位置/IO状态处理
        /// <summary>
        /// 心跳包命令回调（现改为GetSystemStatus 命令返回）
        /// </summary>
        private void OnHeartbeatGetSystemStatus(byte[] data)
        {
            // Packets below the baseline length are dropped before any reader runs. UpdatePos
            // reads bytes 0 to 15 and the system-error byte without checks of its own, so it
            // depends on this minimum.
            if (data == null || data.Length < HEARTBEAT_BASELINE_BYTES) return;
            // These two recorders run before the thread check, so they run on whichever thread
            // delivered the packet.
            RecordHomeTaskStatesFromHeartbeat(data);
            RecordSystemInitializeLifecycle(data);

            // UpdatePos touches controls, so a packet arriving on a non-UI thread is queued
            // instead of applied here.
            if (InvokeRequired)
            {
                QueueHeartbeatUiUpdate(data);
            }
            else
            {
                UpdatePos(data);
            }
        }

        private static int ParseHeartbeatAxisPosition(
           byte b0,
           byte b1,
           byte b2,
           byte b3)
        {
            // Four little-endian bytes form an unsigned value. For example, 10 27 00 00 gives
            // 10000. Anything above int.MaxValue, including values with the top bit set, becomes
            // int.MaxValue instead of wrapping to a negative int.
            uint value = (uint)(b0 | (b1 << 8) | (b2 << 16) | (b3 << 24));
            return value <= int.MaxValue ? (int)value : int.MaxValue;
        }

        private void UpdatePos(byte[] data)
        {
            // Bytes 0-3 hold X, 4-7 Y, 8-11 Z and 12-15 R, each decoded as a clamped little-endian
            // value.
            machinePos.X = ParseHeartbeatAxisPosition(data[0], data[1], data[2], data[3]);
            machinePos.Y = ParseHeartbeatAxisPosition(data[4], data[5], data[6], data[7]);
            machinePos.Z = ParseHeartbeatAxisPosition(data[8], data[9], data[10], data[11]);
            machinePos.R = ParseHeartbeatAxisPosition(data[12], data[13], data[14], data[15]);
            UpdateJogDisplays(machinePos.X, machinePos.Y, machinePos.Z, machinePos.R);

            //更新连接状态为 已连接
            UpdateHeartbeatStatus(true);

            // The IO buffers and the flag must be refreshed before UpdateIoStatusUI, which reads
            // both.
            hasHeartbeatIoSnapshot = TryReadHeartbeatIoSnapshot(data);
            UpdateIoStatusUI();

            // The lifecycle fields are zeroed first. If the packet is too short for lifecycle
            // info, the display then shows zero instead of the previous packet's values.
            heartbeatLcmId = 0;
            heartbeatLcState = 0;
            heartbeatSysError = SysErrorCode.NoError;
            TryReadHeartbeatLifecycleInfo(data, HEARTBEAT_LCM_INFO_OFFSET);
            // The system error is read from the packet without a length check, so it replaces the
            // NoError set just above.
            heartbeatSysError = (SysErrorCode)(data[HEARTBEAT_SYS_ERROR_OFFSET]);
            TryReadHeartbeatCounter(data);
            ReadHeartbeatErrorSummary(data);
            ReadHeartbeatSystemMode(data);
            ReadHeartbeatMachineAccess(data);
            // The status bar is refreshed only after the lifecycle, counter, error and mode fields
            // are updated, so it reflects this packet alone.
            UpdateLcStatusBar();
            NotifyHeartbeatSysErrorIfNeeded();
            SyncProgramSlotStatesFromHeartbeat(data);
            SyncProgramCurrentRowsFromHeartbeat(data);
        }

        /// <summary>
        /// Low byte first, for example 0x34, 0x12 gives 0x1234 = 4660.
        /// </summary>
        private static ushort ParseUInt16Le(byte b0, byte b1)
        {
            return (ushort)(b0 | (b1 << 8));
        }

        private static short ParseInt16Le(byte b0, byte b1)
        {
            // The same bits are reinterpreted as signed: FF FF gives -1 and 00 80 gives -32768.
            return unchecked((short)ParseUInt16Le(b0, b1));
        }

        private void ReadHeartbeatErrorSummary(byte[] data)
        {
            // A summary byte of 0 selects the compact form, 1 selects the sequence form, and any
            // other value marks the error protocol as unavailable.
            if (data.Length >= HEARTBEAT_SYSTEM_MODE_OFFSET
                && data[HEARTBEAT_ERROR_SUMMARY_OFFSET] == 0)
            {
                _compactErrorsAvailable = true;
                _errorProtocolAvailable = true;
                // In the compact form, bytes 77 to 84 each carry one code. Zeros are dropped,
                // duplicates removed and the rest sorted, so the signature does not depend on slot
                // order. For example, 5,0,3,5,0,0,0,0 gives codes 3 and 5, signature "3,5", count
                // 2 and primary code 3.
                ushort[] activeCodes = data.Skip(77).Take(8).Where(code => code != 0)
                    .Select(code => (ushort)code).Distinct().OrderBy(code => code).ToArray();
                string signature = string.Join(",", activeCodes);
                _heartbeatErrorCount = (byte)activeCodes.Length;
                _heartbeatPrimaryErrorCode = activeCodes.FirstOrDefault();
                // Events are reapplied only when the signature changes, so identical packets do
                // not reopen dialogs or re-report faults.
                if (signature != _compactErrorSignature)
                {
                    _compactErrorSignature = signature;
                    _keptPausedSignalTimeout = string.Empty;
                    ApplyActiveErrorEvents(activeCodes.Select(code => new HostErrorEvent { Code = code }).ToList());
                }
                return;
            }

            // The compact flag is cleared before the legacy check, so FormatErrorEvent and
            // QueueErrorListRefresh take the detailed path.
            _compactErrorsAvailable = false;
            if (data.Length < HEARTBEAT_SYSTEM_MODE_OFFSET
                || data[HEARTBEAT_ERROR_SUMMARY_OFFSET] != 1)
            {
                _errorProtocolAvailable = false;
                return;
            }

            _errorProtocolAvailable = true;
            // Legacy layout: bytes 77-78 hold the sequence, 79 the count, 82-83 the primary code
            // and 84 its severity. Bytes 80-81 are not read here.
            ushort sequence = ParseUInt16Le(data[77], data[78]);
            byte count = data[79];
            ushort primaryCode = NormalizeLegacyErrorCode(ParseUInt16Le(data[82], data[83]));
            byte primarySeverity = data[84];
            // The comparison must happen before the stored sequence is overwritten on the next
            // line.
            bool changed = sequence != _heartbeatErrorSequence;
            _heartbeatErrorSequence = sequence;
            _heartbeatErrorCount = count;
            _heartbeatPrimaryErrorCode = primaryCode;
            _heartbeatPrimaryErrorSeverity = primarySeverity;

            // A zero count empties the local list without a fetch. The status bar refresh later in
            // UpdatePos then shows the empty list.
            if (count == 0)
            {
                _activeErrorEvents.Clear();
                _keptPausedSignalTimeout = string.Empty;
                return;
            }

            // A fetch is also requested when the local list length disagrees with the reported
            // count, for example when an earlier fetch returned nothing.
            if (changed || _activeErrorEvents.Count != count)
            {
                QueueErrorListRefresh();
            }
        }

        private void ReadHeartbeatSystemMode(byte[] data)
        {
            // A packet too short to reach the machine-access offset leaves the mode and owner
            // unchanged.
            if (data.Length < HEARTBEAT_MACHINE_ACCESS_OFFSET) return;
            byte rawMode = data[HEARTBEAT_SYSTEM_MODE_OFFSET];
            byte rawOwner = data[HEARTBEAT_CONFIG_OWNER_OFFSET];
            // Out-of-range mode or owner bytes discard the whole report, keeping the last accepted
            // values.
            if (rawMode > (byte)SYSTEM_MODE.MODE_CONFIG
                || rawOwner > (byte)CONFIG_OWNER.CONFIG_OWNER_SAVING)
            {
                return;
            }
            SYSTEM_MODE reportedMode = (SYSTEM_MODE)rawMode;
            CONFIG_OWNER reportedOwner = (CONFIG_OWNER)rawOwner;
            // While a requested switch into config mode is still within its confirmation window, a
            // NORMAL report is treated as not yet updated and ignored. Once the deadline passes,
            // NORMAL is accepted.
            if (_configModeConfirmationDeadlineUtc > DateTime.UtcNow
                && reportedMode == SYSTEM_MODE.MODE_NORMAL)
            {
                return;
            }

            _mcuSystemMode = reportedMode;
            _mcuConfigOwner = reportedOwner;
            // A config-mode report confirms the switch. Any other mode ends the host config
            // session and stops the keep-alive, and both branches clear the deadline.
            if (_mcuSystemMode == SYSTEM_MODE.MODE_CONFIG)
            {
                _configModeConfirmationDeadlineUtc = DateTime.MinValue;
            }
            else
            {
                _hostConfigSessionAuthorized = false;
                StopConfigModeKeepAlive();
                _configModeConfirmationDeadlineUtc = DateTime.MinValue;
            }
            UpdateMcuModeUi();
        }

        private void QueueErrorListRefresh()
        {
            // Compact errors are complete in the heartbeat itself, so no list is fetched.
            if (_compactErrorsAvailable) return;
            // The lock keeps at most one fetch running. Calls made while one is in progress return
            // immediately.
            lock (_errorFetchSync)
            {
                if (_errorFetchInProgress) return;
                _errorFetchInProgress = true;
            }

            // The manager and session are captured now so the UI callback can detect whether the
            // connection changed while the request was running.
            SerialPortManager requestManager = serial;
            int requestSession = _signalWaitSession;
            // The synchronous serial wait runs on the thread pool, so the UI thread is not blocked
            // for up to the command timeout.
            _ = Task.Run(() =>
            {
                List<HostErrorEvent> events = null;
                ushort sequence = 0;
                try
                {
                    SerialPortManager manager = requestManager;
                    if (manager != null
                        && manager.IsConnected
                        && manager.SendCommandSync(
                            (byte)Command.GET_ERROR_LIST,
                            Array.Empty<byte>(),
                            CMD_TIMEOUT_SET_CONFIG_MS))
                    {
                        byte[] payload = manager.GetLastResultPayloadSnapshot();
                        events = ParseErrorListResponse(payload);
                        if (events != null)
                        {
                            // The sequence sits in payload bytes 2-3. A non-null parse result
                            // guarantees at least 4 bytes.
                            sequence = ParseUInt16Le(payload[2], payload[3]);
                        }
                    }
                }
                finally
                {
                    // Releasing the flag in finally lets later heartbeats request again even if
                    // the send throws.
                    lock (_errorFetchSync)
                    {
                        _errorFetchInProgress = false;
                    }
                }

                // Only a successfully parsed list is posted, and it is marshalled to the UI thread
                // with BeginInvoke.
                if (events == null || IsDisposed || Disposing) return;
                BeginInvoke(new Action(() =>
                {
                    // A result from an older session, or from a serial manager that has since been
                    // replaced, is discarded.
                    if (requestSession != _signalWaitSession
                        || !ReferenceEquals(requestManager, serial))
                    {
                        return;
                    }
                    _activeErrorListSequence = sequence;
                    ApplyActiveErrorEvents(events);
                }));
            });
        }

        private static List<HostErrorEvent> ParseErrorListResponse(byte[] payload)
        {
            // Layout: byte 0 is the protocol version, byte 1 the event count, bytes 2-3 the
            // sequence, then 16 bytes per event. A version mismatch returns null.
            if (payload.Length < 4 || payload[0] != ERROR_PROTOCOL_VERSION) return null;
            int count = payload[1];
            // The length must match exactly. For example, a count of 2 requires 4 + 2 × 16 = 36
            // bytes, and any other length returns null.
            if (payload.Length != 4 + count * 16) return null;
            var events = new List<HostErrorEvent>(count);
            int pos = 4;
            for (int i = 0; i < count; i++)
            {
                // Event bytes: 0-1 id, 2-3 code, 4 severity, 5 source type, 6 source id, 7 state,
                // 8-9 row, 10-11 occurrence count, 12-15 timestamp.
                events.Add(new HostErrorEvent
                {
                    EventId = ParseUInt16Le(payload[pos], payload[pos + 1]),
                    Code = NormalizeLegacyErrorCode(ParseUInt16Le(payload[pos + 2], payload[pos + 3])),
                    Severity = payload[pos + 4],
                    SourceType = payload[pos + 5],
                    SourceId = payload[pos + 6],
                    State = payload[pos + 7],
                    Row = ParseUInt16Le(payload[pos + 8], payload[pos + 9]),
                    OccurrenceCount = ParseUInt16Le(payload[pos + 10], payload[pos + 11]),
                    TimestampMs = ParseUInt32Le(payload, pos + 12)
                });
                pos += 16;
            }
            return events;
        }

        private void ApplyActiveErrorEvents(List<HostErrorEvent> events)
        {
            // The list is replaced wholesale. Fault reporting, the status bar and the dialog then
            // all read the same new list, in that order.
            _activeErrorEvents = events;
            ReportActiveMcuFaults(events);
            UpdateLcStatusBar();
            ShowErrorActionDialogIfRequired();
        }

        private string FormatErrorEvent(HostErrorEvent item)
        {
            // Compact events carry only a code, so only the code key and its text are shown.
            if (_compactErrorsAvailable) return $"{FormatErrorCodeKey(item.Code)}  {GetLocalizedErrorText(item.Code)}";
            // Source types 1 to 5 get specific names, and any other value is shown as System.
            string sourceName = item.SourceType switch
            {
                1 => $"{LocalText("任务", "Task")} {item.SourceId}",
                2 => $"{LocalText("轴", "Axis")} {item.SourceId}",
                3 => $"IO {item.SourceId}",
                4 => LocalText("存储", "Storage"),
                5 => LocalText("视觉", "Vision"),
                _ => LocalText("系统", "System")
            };
            // A row of 0xFFFF means no row and is omitted. The count appears only above 1, for
            // example "(Axis 2, Row 14, ×3)".
            string row = item.Row == 0xFFFF ? string.Empty : $", {LocalText("行", "Row")} {item.Row}";
            string repeated = item.OccurrenceCount > 1 ? $", ×{item.OccurrenceCount}" : string.Empty;
            return $"{FormatErrorCodeKey(item.Code)}  {GetLocalizedErrorText(item.Code)} ({sourceName}{row}{repeated})";
        }

        private void ShowErrorActionDialogIfRequired()
        {
            if (_compactErrorsAvailable)
            {
                // The compact form uses its own dialog and skips the severity logic below.
                ShowCompactErrorDialog();
                return;
            }
            // The flag blocks a second dialog while one is open, including calls arriving from the
            // BeginInvoke repost.
            if (_errorDialogShowing || _activeErrorEvents.Count == 0) return;
            if (IsSignalTimeoutOnly(_activeErrorEvents))
            {
                ShowSignalTimeoutDialog();
                return;
            }
            byte maxSeverity = _activeErrorEvents.Max(item => item.Severity);
            // Severity 0 or 1 never opens a dialog. Severity 2 offers Continue Waiting, and 3 or
            // higher allows only ending all tasks.
            if (maxSeverity < 2) return;

            bool allowContinue = maxSeverity < 3;
            // The most severe events are listed first, and ties are listed oldest timestamp first.
            string message = string.Join(Environment.NewLine,
                _activeErrorEvents.OrderByDescending(item => item.Severity).ThenBy(item => item.TimestampMs)
                    .Select(FormatErrorEvent));

            _errorDialogShowing = true;
            bool sent = false;
            try
            {
                using var dialog = new ErrorActionDialog(
                    LocalText("设备错误", "Machine Error"),
                    message,
                    LocalText("结束全部任务", "End All Tasks"),
                    LocalText("继续等待", "Continue Waiting"),
                    allowContinue);
                dialog.ShowDialog(this);
                // Any close result other than ContinueWaiting, including closing the window, sends
                // action 2.
                byte action = dialog.SelectedAction == ErrorActionDialogResult.ContinueWaiting ? (byte)1 : (byte)2;
                sent = serial != null && serial.IsConnected && serial.SendCommandSync(
                    (byte)Command.ACK_ERROR,
                    new[] { action },
                    CMD_TIMEOUT_SET_CONFIG_MS);
                if (!sent)
                {
                    AppMessageBox.Show(
                        LocalText("错误处理指令发送失败，设备仍保持暂停状态。", "Failed to send the error action. The machine remains paused."),
                        LocalText("设备错误", "Machine Error"),
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Error);
                }
            }
            finally
            {
                // The flag is reset before the repost below, so the reposted call is not blocked
                // by its own guard.
                _errorDialogShowing = false;
            }

            if (!sent && !IsDisposed && !Disposing)
            {
                // While the action cannot be delivered, the dialog is posted again, so the user
                // keeps being asked.
                BeginInvoke(new Action(ShowErrorActionDialogIfRequired));
            }
        }

        private bool RefreshSystemMonitorStatsFromMcu()
        {
            // Both requests are made before their results are combined, so a failed program-usage
            // update does not skip the monitor request.
            bool programUsageOk = UpdateProgramUsageMonitorFromMcu();
            bool systemMonitorOk = RequestSystemMonitorStatsFromMcu(out bool hasData);
            if (programUsageOk && systemMonitorOk)
            {
                SetStatus(hasData ? "系统监控统计已从MCU获取" : "系统监控统计已从MCU获取，部分统计无数据");
            }
            return programUsageOk && systemMonitorOk;
        }

        private void ClearSystemMonitorStats()
        {
            if (serial == null || !serial.IsPortOpen || !serial.IsConnected)
            {
                SetStatus("清除系统监控统计失败: 机器未连接");
                return;
            }

            bool cleared = serial.SendCommandSync(
                (byte)Command.CLR_SYSTEM_MONITOR_STATS,
                Array.Empty<byte>(),
                CMD_TIMEOUT_SET_CONFIG_MS);
            if (!cleared)
            {
                SetStatus("清除系统监控统计失败");
                return;
            }

            // Dropping the stack baselines and setting the capture flag makes the next stats read
            // record fresh baseline free-word counts.
            _taskStackBaselineFreeWords.Clear();
            _captureTaskStackBaseline = true;
            // The grids show a placeholder until the refresh below fills them.
            MarkSystemMonitorStatsNoData("重新统计");
            bool refreshed = RefreshSystemMonitorStatsFromMcu();
            SetStatus(refreshed ? "系统监控统计已清除，已重新统计" : "系统监控统计已清除，刷新失败");
        }

        private bool RequestSystemMonitorStatsFromMcu(out bool hasData)
        {
            hasData = false;
            if (serial == null || !serial.IsPortOpen || !serial.IsConnected)
            {
                SetStatus("系统监控统计失败: 机器未连接");
                return false;
            }

            bool ok = serial.SendCommandSync(
                (byte)Command.GET_SYSTEM_MONITOR_STATS,
                Array.Empty<byte>(),
                CMD_TIMEOUT_SET_CONFIG_MS);
            // A failed command or an unusable payload is reported as "no data" but still returns
            // true. Only a missing connection returns false to the caller.
            if (!ok)
            {
                MarkSystemMonitorStatsNoData("无数据");
                SetStatus("系统监控统计无数据");
                return true;
            }

            byte[] payload = serial.GetLastResultPayloadSnapshot();
            if (!TryApplySystemMonitorStatsPayload(payload, out string error))
            {
                MarkSystemMonitorStatsNoData("无数据");
                SetStatus("系统监控统计无数据: " + error);
                return true;
            }

            hasData = true;
            return true;
        }

        private void MarkSystemMonitorStatsNoData(string text)
        {
            if (dgvPulseIsrStats != null)
            {
                // Row 0 is created if missing, then every column is filled with the placeholder
                // text.
                while (dgvPulseIsrStats.Rows.Count < 1)
                {
                    dgvPulseIsrStats.Rows.Add();
                }
                DataGridViewRow row = dgvPulseIsrStats.Rows[0];
                for (int i = 0; i < dgvPulseIsrStats.Columns.Count; i++)
                {
                    row.Cells[i].Value = text;
                }
                row.DefaultCellStyle.ForeColor = SystemColors.ControlText;
            }
            if (dgvTaskStackStats != null)
            {
                dgvTaskStackStats.Rows.Clear();
                // The stack grid is replaced by a single placeholder row of four cells.
                dgvTaskStackStats.Rows.Add(text, text, text, text);
            }
        }

        private bool TryApplySystemMonitorStatsPayload(byte[] data, out string error)
        {
            error = string.Empty;
            // Fewer than 64 bytes is rejected up front.
            if (data == null || data.Length < 64)
            {
                error = "数据长度不足";
                return false;
            }

            int pos = 0;
            // Fixed header: version byte, two 4-byte cycle counts, four 2-byte fields and one
            // enabled byte, for 18 bytes in total.
            byte version = data[pos++];
            if (version != 1)
            {
                error = $"不支持的版本 {version}";
                return false;
            }

            uint lastCycles = ParseUInt32Le(data, pos);
            pos += 4;
            uint maxCycles = ParseUInt32Le(data, pos);
            pos += 4;
            ushort minIntervalTicks = ParseUInt16Le(data, pos);
            pos += 2;
            ushort maxLoadPermille = ParseUInt16Le(data, pos);
            pos += 2;
            ushort lastUsX100 = ParseUInt16Le(data, pos);
            pos += 2;
            ushort maxUsX100 = ParseUInt16Le(data, pos);
            pos += 2;
            bool enabled = data[pos++] != 0;
            UpdatePulseIsrStats(
                lastCycles,
                maxCycles,
                minIntervalTicks,
                maxLoadPermille,
                lastUsX100,
                maxUsX100,
                enabled);

            // The home-precision block runs from offset 18 for 45 bytes, leaving pos at 63, where
            // the stack count byte sits.
            if (!UpdateHomePrecisionStatsFromMonitorPayload(data, ref pos, out error))
            {
                return false;
            }

            if (pos >= data.Length)
            {
                error = "缺少Stack统计";
                return false;
            }

            int stackCount = data[pos++];
            // Stack items start right after the count byte. For example, with the count at offset
            // 63 and 3 items, the payload needs 64 + 3 × MONITOR_STACK_ITEM_BYTES bytes.
            if (data.Length < pos + stackCount * MONITOR_STACK_ITEM_BYTES)
            {
                error = "Stack统计长度不足";
                return false;
            }

            UpdateTaskStackStats(data, pos, stackCount);
            return true;
        }

        private void UpdatePulseIsrStats(
            uint lastCycles,
            uint maxCycles,
            ushort minIntervalTicks,
            ushort maxLoadPermille,
            ushort lastUsX100,
            ushort maxUsX100,
            bool enabled)
        {
            if (dgvPulseIsrStats == null) return;
            while (dgvPulseIsrStats.Rows.Count < 1)
            {
                dgvPulseIsrStats.Rows.Add();
            }

            DataGridViewRow row = dgvPulseIsrStats.Rows[0];
            // Times arrive in hundredths of a microsecond.
            row.Cells[0].Value = FormatCentValue(lastUsX100);
            row.Cells[1].Value = FormatCentValue(maxUsX100);
            row.Cells[2].Value = minIntervalTicks == 0 ? "-" : $"{minIntervalTicks} tick";
            // Load arrives in permille, so 756 shows as "75.6%". From 800 (80.0%) upward the row
            // turns red, and zero shows as "-".
            row.Cells[3].Value = maxLoadPermille == 0 ? "-" : $"{(double)maxLoadPermille / 10d:0.0}%";
            row.DefaultCellStyle.ForeColor = maxLoadPermille >= 800 ? Color.Red : SystemColors.ControlText;
        }

        private static string FormatCentValue(ushort value)
        {
            // For example, 1234 shows as "12.34" in invariant culture, and zero shows as "-".
            return value == 0
                ? "-"
                : ((double)value / 100d).ToString("0.00", CultureInfo.InvariantCulture);
        }

        private bool UpdateHomePrecisionStatsFromMonitorPayload(byte[] data, ref int pos, out string error)
        {
            error = string.Empty;
            // The block is 1 + 4 + 40 = 45 bytes. Its presence is checked and pos advanced past it
            // without decoding its contents.
            int requiredBytes = 1 + 4 + 40;
            if (data.Length < pos + requiredBytes)
            {
                error = "回零重复定位统计长度不足";
                return false;
            }

            pos += 45;
            return true;
        }

        private void UpdateTaskStackStats(byte[] data, int offset, int stackCount)
        {
            if (dgvTaskStackStats == null) return;
            dgvTaskStackStats.Rows.Clear();
            for (int i = 0; i < stackCount; i++)
            {
                int pos = offset + i * MONITOR_STACK_ITEM_BYTES;
                // Each item holds a handle id at +0, total words at +1 and free words at +3.
                byte handleId = data[pos];
                ushort totalWords = ParseUInt16Le(data, pos + 1);
                ushort freeWords = ParseUInt16Le(data, pos + 3);
                // A handle's baseline free count is stored the first time it is seen, and again
                // for every handle on the first pass after a clear.
                if (_captureTaskStackBaseline || !_taskStackBaselineFreeWords.ContainsKey(handleId))
                {
                    _taskStackBaselineFreeWords[handleId] = freeWords;
                }
                // Usage is measured against the baseline, not the stack size. For example,
                // baseline 200 and current 150 gives 50, and a rise above the baseline is clamped
                // to 0.
                int usedWords =
                    _taskStackBaselineFreeWords.TryGetValue(handleId, out ushort baselineFreeWords)
                        ? Math.Max(0, baselineFreeWords - freeWords)
                        : Math.Max(0, totalWords - freeWords);
                string name = GetTaskStackName(handleId);
                int rowIndex = dgvTaskStackStats.Rows.Add(name, totalWords, freeWords, usedWords);
                // Fewer than 32 free words shows red, fewer than 64 dark orange.
                dgvTaskStackStats.Rows[rowIndex].DefaultCellStyle.ForeColor =
                    freeWords < 32 ? Color.Red :
                    freeWords < 64 ? Color.DarkOrange :
                    SystemColors.ControlText;
            }
            // The capture flag lasts one pass only, so later reads compare against the baseline
            // recorded here.
            _captureTaskStackBaseline = false;
        }

        private static string GetTaskStackName(byte id)
        {
            if (id == 0) return "mtgm_cmd";
            if (id == 1) return "mtgm_hb";
            // Ids 2 to 12 map to program slots 0 to 10. For example, id 5 is slot 3, shown as
            // "mtgm_p3" unless slot 3 is the test slot.
            if (id >= 2 && id < 13)
            {
                int slot = id - 2;
                return IsProgramTestSlot(slot) ? "mtgm_test" : $"mtgm_p{slot}";
            }
            int uartBase = 13;
            // From id 13, each UART receive task is numbered from 1, so 13 is "uart1_rx". The id
            // right after them is the demo transmit task.
            if (id >= uartBase && id < uartBase + MonitorUartTaskCount) return $"uart{id - uartBase + 1}_rx";
            if (id == uartBase + MonitorUartTaskCount) return "uart1_tx_demo";
            return $"task_{id}";
        }

        private void SyncProgramSlotStatesFromHeartbeat(byte[] data)
        {
            ApplyProgramSlotStatesFromHeartbeat(data);
        }

        private void SyncProgramCurrentRowsFromHeartbeat(byte[] data)
        {
            // A packet without the row table resets every slot to -1. Highlights are redrawn only
            // if some slot actually changed.
            if (data.Length < HEARTBEAT_ERROR_SUMMARY_OFFSET)
            {
                bool rowsChanged = false;
                for (int slot = 0; slot < _programCurrentRows.Length; slot++)
                {
                    if (_programCurrentRows[slot] == -1)
                    {
                        continue;
                    }

                    _programCurrentRows[slot] = -1;
                    rowsChanged = true;
                }

                if (rowsChanged)
                {
                    ApplyProgramExecutionRowHighlight();
                    ApplyInstructionTestExecutionRowHighlight();
                }
                return;
            }

            bool mainChanged = false;
            bool instructionTestChanged = false;

            for (int slot = 0; slot < ProgramSlotCount; slot++)
            {
                int rowOffset = HEARTBEAT_PROGRAM_TASK_ROW_OFFSET + slot * HEARTBEAT_PROGRAM_TASK_ROW_BYTES;
                ushort rawRow = ParseUInt16Le(data[rowOffset], data[rowOffset + 1]);
                // A slot's row is hidden (-1) when it has a pending Stopped state or reports the
                // "no row" sentinel.
                int decodedRow = _programSlotPendingStopStates[slot].GetValueOrDefault() != ProgramSlotUiState.Stopped
                    && rawRow != HEARTBEAT_PROGRAM_TASK_ROW_NONE ? rawRow : -1;
                if (_programCurrentRows[slot] == decodedRow)
                {
                    continue;
                }

                _programCurrentRows[slot] = decodedRow;
                // Only grids whose slot changed are redrawn. The main grid follows whichever slot
                // is currently selected for program control.
                mainChanged |= slot == GetProgramControlSlotIndex();
                instructionTestChanged |= slot == ProgramTestSlotIndex;
            }
            if (mainChanged) ApplyProgramExecutionRowHighlight();
            if (instructionTestChanged) ApplyInstructionTestExecutionRowHighlight();
        }

        private void ApplyProgramExecutionRowHighlight()
        {
            ApplyExecutionRowHighlight(
                dgvProgramSequence,
                ref _highlightedProgramRowIndex,
                _programCurrentRows[GetProgramControlSlotIndex()],
                checkBoxFollowProgramExecution.Checked);
        }

        private void ApplyInstructionTestExecutionRowHighlight()
        {
            if (dgvInstructionTestSequence == null)
            {
                return;
            }

            ApplyExecutionRowHighlight(
                dgvInstructionTestSequence,
                ref _highlightedInstructionTestRowIndex,
                _programCurrentRows[ProgramTestSlotIndex],
                followExecution: false);
        }

        private static void ApplyExecutionRowHighlight(
            DataGridView grid,
            ref int highlightedRowIndex,
            int currentRowIndex,
            bool followExecution)
        {
            // The previous highlight is cleared only if its index still fits the grid, because
            // rows may have been removed since.
            if (highlightedRowIndex >= 0 && highlightedRowIndex < grid.Rows.Count)
            {
                DataGridViewRow oldRow = grid.Rows[highlightedRowIndex];
                oldRow.HeaderCell.Value = string.Empty;
                oldRow.DefaultCellStyle.BackColor = Color.Empty;
                oldRow.DefaultCellStyle.SelectionBackColor = Color.Empty;
            }

            highlightedRowIndex = -1;
            // An out-of-range row leaves nothing highlighted, with the stored index at -1.
            if (currentRowIndex < 0 || currentRowIndex >= grid.Rows.Count) return;

            DataGridViewRow executingRow = grid.Rows[currentRowIndex];
            executingRow.HeaderCell.Value = "▶";
            executingRow.DefaultCellStyle.BackColor = ProgramExecutionRowColor;
            executingRow.DefaultCellStyle.SelectionBackColor = ProgramExecutionRowSelectionColor;
            highlightedRowIndex = currentRowIndex;

            // Scrolling happens only when the row is off screen. Two rows are kept above it, so
            // row 10 scrolls to first displayed row 8.
            if (followExecution && grid.Visible && !executingRow.Displayed)
            {
                grid.FirstDisplayedScrollingRowIndex = Math.Max(0, currentRowIndex - 2);
            }
        }

        private void UpdateJogDisplays(int x, int y, int z, int r)
        {
            // Nothing happens when the task editor window is not open.
            _taskEditorWindow?.JogControl.SetPosition(x, y, z, r);
        }

        // 安全读取 IO 数据，数据不足时返回 false
        private bool TryReadHeartbeatIoSnapshot(byte[] data)
        {
            // The Y and X status bytes are copied into persistent buffers. On a short packet both
            // buffers are zeroed, so no stale bits remain.
            if (data.Length >= 32)
            {
                Array.Copy(data, HEARTBEAT_Y_STATUS_OFFSET, heartbeatYBytes, 0, heartbeatYBytes.Length);
                Array.Copy(data, HEARTBEAT_X_STATUS_OFFSET, heartbeatXBytes, 0, heartbeatXBytes.Length);
                return true;
            }

            Array.Clear(heartbeatYBytes, 0, heartbeatYBytes.Length);
            Array.Clear(heartbeatXBytes, 0, heartbeatXBytes.Length);
            return false;
        }

        private bool TryReadHeartbeatLifecycleInfo(byte[] data, int offset)
        {
            // The lifecycle id comes first, then the state. On short data the zeros set in
            // UpdatePos stay.
            if (data.Length < offset + 2) return false;
            heartbeatLcmId = data[offset];
            heartbeatLcState = data[offset + 1];
            return true;
        }

        private bool TryReadHeartbeatCounter(byte[] data)
        {
            if (data.Length < HEARTBEAT_PROGRAM_TASK_ROW_OFFSET) return false;
            // The start counter comes from the counter offset and the total from byte 50, both
            // read as 32-bit values.
            heartbeatCountFrom = (int)ParseUInt32Le(data, HEARTBEAT_COUNTER_OFFSET);
            heartbeatTotalCount = (int)ParseUInt32Le(data, 50);
            UpdateTelemetryCounterSnapshot();
            UpdateCounterDisplay();
            return true;
        }

        private void UpdateCounterDisplay()
        {
            // The displayed count is total minus start, clamped at 0. For example, total 1500 and
            // start 1200 shows 300.
            int countDuration = Math.Max(0, heartbeatTotalCount - heartbeatCountFrom);
            // The operation panel is updated only while it is open, and the status strip labels
            // are always updated.
            if (_operationPanelForm is { IsDisposed: false })
            {
                _operationPanelForm.lblCounterFromValue.Text =
                    countDuration.ToString(CultureInfo.InvariantCulture);
                _operationPanelForm.lblCounterTotalValue.Text =
                    heartbeatTotalCount.ToString(CultureInfo.InvariantCulture);
            }
            _tsLblCounterFromValue.Text = countDuration.ToString(CultureInfo.InvariantCulture);
            _tsLblCounterTotalValue.Text = heartbeatTotalCount.ToString(CultureInfo.InvariantCulture);
        }

        private void UpdateIoStatusUI()
        {
            if (!hasHeartbeatIoSnapshot)
            {
                ClearIoStatusUI();
                return;
            }

            UpdateYIoButtonGroup(heartbeatYBytes, true);
            // X check boxes use checkedWhenBitSet false, so an input shows checked when its bit is
            // clear.
            UpdateIoGroup(xStateCheckBoxes, heartbeatXBytes, true, false);
        }


        private void ClearIoStatusUI()
        {
            UpdateYIoButtonGroup(Array.Empty<byte>(), false);
            UpdateIoGroup(xStateCheckBoxes, Array.Empty<byte>(), false, false);
            // Motor button states are cleared only here, not on the normal update path.
            ClearMotorButtonStates();
        }

        private void UpdateYIoButtonGroup(byte[] rawBytes, bool hasData)
        {
            for (int i = 0; i < yStateButtons.Length; i++)
            {
                bool bitOn = false;

                if (hasData)
                {
                    // Output i maps to byte i/8, bit i%8, least significant bit first. For
                    // example, output 10 is byte 1, bit 2. Outputs beyond the data show as off.
                    int byteIndex = i / 8;
                    if (byteIndex < rawBytes.Length)
                    {
                        int bitIndex = i % 8;
                        bitOn = ((rawBytes[byteIndex] >> bitIndex) & 0x01) != 0;
                    }
                }

                ApplyYIoButtonState(i, bitOn);
            }
        }

        // 统一读取 + 统一更新 CheckBox 状态，减少重复里的
        private void UpdateIoGroup(CheckBox[] boxes, byte[] rawBytes, bool hasData, bool checkedWhenBitSet)
        {
            // Null boxes are skipped. The bit mapping is the same as for Y outputs.
            for (int i = 0; i < boxes.Length; i++)
            {
                CheckBox box = boxes[i];
                if (box == null) continue;

                bool targetChecked = false;

                if (hasData)
                {
                    int byteIndex = i / 8;
                    if (byteIndex < rawBytes.Length)
                    {
                        int bitIndex = i % 8;
                        bool bitOn = ((rawBytes[byteIndex] >> bitIndex) & 0x01) != 0;
                        targetChecked = checkedWhenBitSet ? bitOn : !bitOn;
                    }
                }

                // 避免重复赋值导致不必要的 UI 重绘
                if (box.Checked != targetChecked || box.ForeColor != (targetChecked ? IoActiveColor : IoInactiveColor))
                {
                    ApplyIoCheckBoxState(box, targetChecked);
                }
            }
        }

        private void ApplyYIoButtonState(int index, bool isOn)
        {
            if (index < 0 || index >= yStateButtons.Length)
            {
                return;
            }

            var button = yStateButtons[index];
            if (button == null)
            {
                return;
            }

            // The active state is stored per index before the label and colours are applied.
            yStateButtonActive[index] = isOn;
            button.Text = GetYButtonDisplayText(index, isOn);
            ApplyYIoButtonCapabilityState(
                button,
                index,
                isOn,
                GetCurrentYOutputLimit(),
                IsSystemMonitorInterpolationMode());
        }

        private static void ApplyYIoButtonCapabilityState(
            Button button,
            int index,
            bool isOn,
            int outputCount,
            bool interpolationMode)
        {
            // A button is lit only when its index is within the current output limit and its bit
            // is on. Whether it can be clicked also depends on interpolation mode.
            bool available = CanUseYOutputIndex(index, outputCount);
            bool manuallyOperable = CanManuallyOperateYOutput(
                index,
                outputCount,
                interpolationMode);
            button.BackColor = available && isOn
                ? IoActiveColor
                : SystemColors.Control;
            button.ForeColor = available && isOn ? Color.White : IoInactiveColor;
            button.Enabled = manuallyOperable;
            button.Cursor = manuallyOperable ? Cursors.Hand : Cursors.No;
        }
        #endregion
    }
}
