/*
 * Handles several MainForm jobs: system initialization over the serial link, the conditional-wait
 * timeout dialog, the task-timer monitor tab and telemetry for connection events. For system
 * initialization, ExecuteSystemReinitializeAsync reads the connection generation under
 * _systemInitializeLifecycleLock. It can send an emergency stop first, then checks interlocks
 * against the snapshot RecordSystemInitializeLifecycle stores, sends APP_CMD_SYSTEM_REINITIALIZE
 * and waits for the result event. ClearSystemInitializeLifecycleSnapshot bumps the generation so
 * steps already running see the connection as stale. The timer tab caches validated per-slot
 * snapshots in _taskTimerSnapshots, and _taskTimerSelectionVersion increments on each reset so a
 * read started earlier can be told apart.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Globalization;
using System.IO.Compression;
using System.IO.Ports;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using System.Net.WebSockets;
using System.Windows.Forms;
using System.Drawing.Drawing2D;
using System.Diagnostics;
using OpenCvSharp;
using Point = System.Drawing.Point;
using Size = System.Drawing.Size;

namespace SyneRex
{
    partial class MainForm
    {
        /// <summary>
        /// Returns true only when at least one event has severity 2 or more and each such event is
        /// the legacy condition timeout with severity exactly 2 and source type 1. Lower-severity
        /// events are ignored, so an empty list or one holding a severity-3 event returns false.
        /// </summary>
        private static bool IsSignalTimeoutOnly(IEnumerable<HostErrorEvent> events)
        {
            HostErrorEvent[] visible = events.Where(item => item.Severity >= 2).ToArray();
            return visible.Length > 0 &&
                   visible.All(item => item.Code == ERROR_CODE_LEGACY_CONDITION_TIMEOUT &&
                       item.Severity == 2 &&
                       item.SourceType == 1);
        }

        /// <summary>
        /// Builds a comparable key from the severity-2+ events ordered by EventId, one
        /// "EventId:Code:SourceType:SourceId:Row:TimestampMs" entry per event joined with '|'. Any
        /// change to these fields or to the set changes the key.
        /// </summary>
        private static string SignalTimeoutSignature(IEnumerable<HostErrorEvent> events)
        {
            return string.Join("|", events.Where(item => item.Severity >= 2)
                .OrderBy(item => item.EventId)
                .Select(item => $"{item.EventId}:{item.Code}:{item.SourceType}:{item.SourceId}:{item.Row}:{item.TimestampMs}"));
        }

        /// <summary>
        /// Does nothing if the user already chose Keep Paused for this exact event set. Keep Paused
        /// stores the signature. Continue Waiting acknowledges only if the connection and event set
        /// are unchanged since the dialog opened.
        /// </summary>
        private void ShowSignalTimeoutDialog()
        {
            var signature = SignalTimeoutSignature(_activeErrorEvents);
            if (signature == _keptPausedSignalTimeout) return;
            // Captured before the modal dialog blocks, because serial and the list sequence can
            // change while it is open; both are compared or used afterwards.
            var owner = serial;
            var listSequence = _activeErrorListSequence;
            var description = string.Join(Environment.NewLine,
                               _activeErrorEvents.Select(FormatErrorEvent)) +
                           Environment.NewLine + Environment.NewLine +
                           LocalText("所有任务已暂停并保留当前行。继续等待将重新检测条件并重新计时。",
                                     "All tasks are paused at their current rows. Continue Waiting rechecks the condition and restarts timing.");
            // Held true only while the modal dialog is up; the finally block clears it on every
            // exit path.
            _errorDialogShowing = true;
            try
            {
                using var dialog = new ErrorActionDialog(
                    LocalText("条件等待超时", "Conditional Wait Timeout"), description,
                    LocalText("保持暂停", "Keep Paused"),
                    LocalText("继续等待", "Continue Waiting"), true, true);
                dialog.ShowDialog(this);
                if (dialog.SelectedAction == ErrorActionDialogResult.KeepPaused)
                {
                    _keptPausedSignalTimeout = signature;
                    return;
                }
                // Continue is dropped if the port object was replaced or disconnected, or if the
                // events are no longer a pure timeout set or differ from the ones the user saw.
                if (!ReferenceEquals(owner, serial) || owner == null || !owner.IsConnected ||
                    !IsSignalTimeoutOnly(_activeErrorEvents) ||
                    SignalTimeoutSignature(_activeErrorEvents) != signature)
                    return;
                // The sequence is sent little-endian after the leading 3, e.g. sequence 0x1234
                // gives [3, 0x34, 0x12].
                byte[] payload = [3, (byte)listSequence, (byte)(listSequence >> 8)];
                if (owner.SendCommandSync(
                        (byte)CMD_ID_LONG.ACK_ERROR,
                        payload,
                        CMD_TIMEOUT_SET_CONFIG_MS))
                {
                    // A confirmed acknowledgement also records the signature, so the same events,
                    // if still reported before the refresh, do not reopen the dialog.
                    _keptPausedSignalTimeout = signature;
                }
                else
                {
                    SetStatus(LocalText(
                        "未确认继续结果，正在重新读取设备报警状态。",
                        "Continue result unconfirmed; refreshing device alarms."));
                }
                // Reached after both a confirmed and an unconfirmed acknowledgement, but not after
                // the early returns above.
                QueueErrorListRefresh();
            }
            finally
            {
                _errorDialogShowing = false;
                // If the event set changed while the dialog was open, the next dialog is posted
                // with BeginInvoke so it runs after this call has unwound and _errorDialogShowing
                // is false again.
                if (!IsDisposed && !Disposing &&
                    SignalTimeoutSignature(_activeErrorEvents) != signature)
                    BeginInvoke(new Action(ShowErrorActionDialogIfRequired));
            }
        }

        /// <summary>
        /// The empty template id yields a freshly built factory model; every other template is
        /// deserialized.
        /// </summary>
        private ProgramFileModel ResolveTemplateProgramModel(HostProgramTemplate template)
        {
            return template.TemplateId == ProgramWorkspace.EmptyTemplateId
                ? CreateFactoryDefaultWorkspaceModel()
                : DeserializeTemplate(template);
        }

        /// <summary>
        /// Round-trips the empty project JSON through ConfigurationTemplateJsonOptions into a
        /// ProgramFileModel, then replaces the system, display-name, pixel-pulse, ROI and affine
        /// sections with defaults. The affine matrices and points are empty arrays, not null.
        /// </summary>
        private ProgramFileModel CreateFactoryDefaultWorkspaceModel()
        {
            var empty = ProgramWorkspace.EmptyProject();
            var model = JsonSerializer.Deserialize<ProgramFileModel>(
                empty.ToJsonString(), ConfigurationTemplateJsonOptions)!;
            model.SystemSettings = CreateDefaultMotionSystemConfig();
            model.DisplayNames = DisplayNameConfig.CreateDefault();
            model.PixelPulseRatio = PixelPulseRatioConfig.CreateDefault();
            model.RoiConfiguration = new RoiConfigFile();
            model.AffineCalibration = new AffineData
            {
                affineMatrixVtoW = [],
                affineMatrixVtoM = [],
                affineMatrixWtoM = [],
                Points = []
            };
            return model;
        }

        /// <summary>
        /// Stores the long-command id byte and the current UTC ticks, the pair
        /// GetSystemInitializeInterlockMessage later checks for freshness and an idle MCU.
        /// </summary>
        private void RecordSystemInitializeLifecycle(byte[] data)
        {
            // Reads the byte at HEARTBEAT_LCM_INFO_OFFSET (32), so the packet must be at least the
            // task-state offset long. Shorter packets leave the previous snapshot and timestamp
            // untouched.
            if (data.Length < HEARTBEAT_PROGRAM_TASK_STATE_OFFSET) return;
            lock (_systemInitializeLifecycleLock)
            {
                _systemInitializeLongCommandId = data[HEARTBEAT_LCM_INFO_OFFSET];
                _systemInitializeHeartbeatUtcTicks = DateTime.UtcNow.Ticks;
            }
        }

        /// <summary>
        /// Zero ticks make the interlock report a stale heartbeat until a new packet arrives.
        /// Incrementing the generation makes every generation captured before this call fail
        /// IsSystemInitializeConnectionCurrent.
        /// </summary>
        private void ClearSystemInitializeLifecycleSnapshot()
        {
            lock (_systemInitializeLifecycleLock)
            {
                _systemInitializeHeartbeatUtcTicks = 0;
                _systemInitializeLongCommandId = 0;
                _systemInitializeConnectionGeneration++;
            }
        }

        /// <summary>
        /// Current only when the manager is still the same object as serial, its port is open and
        /// connected, and no reset of the lifecycle snapshot has happened since the generation was
        /// read.
        /// </summary>
        private bool IsSystemInitializeConnectionCurrent(
            SerialPortManager manager, int generation)
        {
            lock (_systemInitializeLifecycleLock)
                return ReferenceEquals(serial, manager) &&
                       manager.IsPortOpen && manager.IsConnected &&
                       generation == _systemInitializeConnectionGeneration;
        }

        /// <summary>
        /// Returns the first blocking reason as untranslated text, or an empty string when
        /// initialization may proceed. The checks run in order: machine access, configuration-mode
        /// ownership, homing in flight, unknown (null) or non-interpolation MCU mode, stale
        /// heartbeat, MCU busy.
        /// </summary>
        private string GetSystemInitializeInterlockMessage(
            SerialPortManager manager)
        {
            if (!MachineAccessAllowsNewMotion)
                return "机器状态未验证或已锁定，禁止系统初始化。";
            if (_mcuSystemMode == SYSTEM_MODE.MODE_CONFIGURE &&
                !HostOwnsConfigurationMode())
                return "配置权属于其他 UART 端口，当前端口不能执行系统初始化。";
            if (_homeCommandInFlight)
                return "回零命令尚未完成，不能执行系统初始化。请等待完成；若设备无响应，请先安全停机并检查设备。";
            if (_confirmedMcuInterpolationMode == null)
                return "尚未读取 MCU 机器模式，请等待参数读取完成后再执行系统初始化。";
            if (_confirmedMcuInterpolationMode == false)
                return "当前 MCU 为非插补模式，不支持系统初始化。";
            lock (_systemInitializeLifecycleLock)
            {
                // Stale when no snapshot exists (ticks 0) or its age exceeds
                // manager.HeartbeatTimeout; e.g. with a 3 s timeout and the last packet 4 s ago,
                // initialization is blocked.
                if (_systemInitializeHeartbeatUtcTicks == 0 ||
                    DateTime.UtcNow.Ticks - _systemInitializeHeartbeatUtcTicks >
                    manager.HeartbeatTimeout.Ticks)
                    return "机器运行状态未更新，请等待心跳恢复后再执行系统初始化。";
                // A non-zero id means the MCU is still running a command; it is shown as two hex
                // digits, e.g. 10 as 0x0A.
                if (_systemInitializeLongCommandId != 0)
                    return $"MCU 正在执行命令 0x{_systemInitializeLongCommandId:X2}，请等待当前操作完成后再执行系统初始化。";
            }
            return string.Empty;
        }

        /// <summary>
        /// Translates once and shows the same text in the status bar and the warning dialog.
        /// </summary>
        private void ReportSystemInitializeBlocked(string message)
        {
            var translated = AppLocalization.Translate(message);
            SetStatus(translated);
            ShowResetOperationWarning(translated);
        }

        /// <summary>
        /// The handler is attached before sending so a fast reply is not missed, and only
        /// EMERGENCY_STOP results complete the source. The connection is rechecked after the wait
        /// before the outcome is judged, so a reconnection reports cancellation even if a result
        /// arrived. On RESULT_OK all program slots are marked Stopped.
        /// </summary>
        private async Task<bool> SendSystemInitializeStopAsync(
            SerialPortManager manager, int generation)
        {
            var completion = new TaskCompletionSource<RESULT_STATUS>(
                TaskCreationOptions.RunContinuationsAsynchronously);
            Action<byte, RESULT_STATUS, byte[]> onResult = (command, status, _) =>
            {
                if (command == (byte)CMD_ID_LONG.EMERGENCY_STOP) completion.TrySetResult(status);
            };
            manager.OnCommandResult += onResult;
            try
            {
                // The send is skipped when the connection is already stale, and a failed send is
                // reported the same way.
                if (!IsSystemInitializeConnectionCurrent(manager, generation) ||
                    !manager.SendCommand(1, [(byte)CMD_ID_LONG.EMERGENCY_STOP]))
                {
                    ReportSystemInitializeBlocked("停机命令发送失败，未执行后续系统初始化。");
                    return false;
                }
                // Waits up to CMD_TIMEOUT_MS; RunContinuationsAsynchronously keeps this
                // continuation off the thread that raises OnCommandResult.
                var finished = await Task.WhenAny(
                    completion.Task, Task.Delay(CMD_TIMEOUT_MS));
                if (!IsSystemInitializeConnectionCurrent(manager, generation))
                {
                    ReportSystemInitializeBlocked("连接已变化，系统初始化已取消，请确认当前机器状态后重试。");
                    return false;
                }
                if (finished != completion.Task)
                {
                    ReportSystemInitializeBlocked("停机命令已发出，但未收到 MCU 执行确认；请检查机器状态，未执行后续系统初始化。");
                    return false;
                }
                if (await completion.Task != RESULT_STATUS.RESULT_OK)
                {
                    ReportSystemInitializeBlocked("MCU 未确认停机成功，未执行后续系统初始化。");
                    return false;
                }
                RequestAllProgramSlotStopStates(ProgramSlotUiState.Stopped, true);
                return true;
            }
            finally
            {
                // Detached on every exit path so repeated stops do not pile handlers onto the
                // manager.
                manager.OnCommandResult -= onResult;
            }
        }

        /// <summary>
        /// Reads the current generation under the lock and reuses the stop routine, which reports
        /// its own failures; only success sets the stop status here.
        /// </summary>
        private async Task StopDuringSystemInitializeAsync()
        {
            var manager = serial;
            if (manager == null) return;
            int generation;
            lock (_systemInitializeLifecycleLock)
                generation = _systemInitializeConnectionGeneration;
            if (await SendSystemInitializeStopAsync(manager, generation))
                SetStatus("已停机，全部任务和电机已立即停止");
        }

        /// <summary>
        /// Returns (Success, Busy, Detail). A disconnect completes the source with null, so the
        /// wait ends early instead of running to the full timeout.
        /// </summary>
        private async Task<(bool Success, bool Busy, string Detail)>
            SendSystemInitializeCommandAsync(SerialPortManager manager, int generation)
        {
            var completion = new TaskCompletionSource<RESULT_STATUS?>(
                TaskCreationOptions.RunContinuationsAsynchronously);
            Action<byte, RESULT_STATUS, byte[]> onResult = (command, status, _) =>
            {
                if (command == APP_CMD_SYSTEM_REINITIALIZE)
                    completion.TrySetResult(status);
            };
            Action onDisconnected = () => completion.TrySetResult(null);
            manager.OnCommandResult += onResult;
            manager.OnDisconnected += onDisconnected;
            try
            {
                // SendCommandSync blocks for up to CMD_TIMEOUT_MS, so it runs on a pool thread. On
                // failure, Busy and Detail come from the manager's last sync failure kind and
                // error.
                if (!await Task.Run(() =>
                        IsSystemInitializeConnectionCurrent(manager, generation) &&
                        manager.SendCommandSync(APP_CMD_SYSTEM_REINITIALIZE, [],
                            CMD_TIMEOUT_MS)))
                    return (false,
                        manager.LastSyncFailureKind == SyncCommandFailureKind.Busy,
                        manager.LastSyncError);
                // A true send is followed by a second, separate wait of
                // CMD_TIMEOUT_SYSTEM_REINITIALIZE_MS for the result event; a timeout is reported
                // as an unknown result, not as busy.
                if (await Task.WhenAny(completion.Task,
                        Task.Delay(CMD_TIMEOUT_SYSTEM_REINITIALIZE_MS)) != completion.Task)
                    return (false, false,
                        "未收到 MCU 系统初始化执行确认，结果未知；请检查机器状态，不要重复点击初始化。");
                var status = await completion.Task;
                // A non-OK status becomes "RESULT=<status>"; a null status (disconnect) becomes
                // the not-connected text.
                return status == RESULT_STATUS.RESULT_OK
                    ? (true, false, string.Empty)
                    : (false, false, status.HasValue
                        ? $"RESULT={status.Value}"
                        : T("SystemReinitialize.NotConnected"));
            }
            finally
            {
                manager.OnCommandResult -= onResult;
                manager.OnDisconnected -= onDisconnected;
            }
        }

        /// <summary>
        /// Steps: capture the generation, check the connection, optionally stop, guard against a
        /// second run, check interlocks, send, recheck the connection, then apply success state. It
        /// returns true only when the MCU reported RESULT_OK on an unchanged connection.
        /// </summary>
        private async Task<bool> ExecuteSystemReinitializeAsync(
            SerialPortManager manager, bool emergencyStopFirst)
        {
            int generation;
            lock (_systemInitializeLifecycleLock)
                generation = _systemInitializeConnectionGeneration;
            if (!IsSystemInitializeConnectionCurrent(manager, generation))
            {
                ReportSystemInitializeBlocked(T("SystemReinitialize.NotConnected"));
                return false;
            }
            if (emergencyStopFirst)
            {
                SetStatus(T("EmergencySystemReinitialize.Stopping"));
                if (!await SendSystemInitializeStopAsync(manager, generation))
                    return false;
            }
            if (_systemReinitializeInFlight)
            {
                ReportSystemInitializeBlocked("系统初始化正在执行，请等待完成后再操作。");
                return false;
            }
            // Set before the button refresh so the buttons reflect the running state; the finally
            // block clears it on every exit.
            _systemReinitializeInFlight = true;
            try
            {
                UpdateProgramControlButtonStates();
                var interlock = GetSystemInitializeInterlockMessage(manager);
                if (interlock.Length != 0)
                {
                    ReportSystemInitializeBlocked(interlock);
                    return false;
                }
                SetStatus(T(emergencyStopFirst
                    ? "EmergencySystemReinitialize.Starting"
                    : "SystemReinitialize.Starting"));
                var result = await SendSystemInitializeCommandAsync(manager, generation);
                // A result from a replaced or reconnected port is discarded, because it may not
                // belong to the machine now attached.
                if (!IsSystemInitializeConnectionCurrent(manager, generation))
                {
                    ReportSystemInitializeBlocked("连接已变化，未确认原机器的初始化结果，请重新连接并检查机器状态。");
                    return false;
                }
                if (!result.Success)
                {
                    // Busy failures only update the status bar, without the warning dialog the
                    // other failures show.
                    if (result.Busy)
                    {
                        SetStatus(AppLocalization.Translate(result.Detail));
                        return false;
                    }
                    var failure = T(emergencyStopFirst
                                      ? "EmergencySystemReinitialize.Failed"
                                      : "SystemReinitialize.Failed") +
                                  ": " + result.Detail;
                    ReportSystemInitializeBlocked(failure);
                    return false;
                }
                // On success the emergency-reset latch and the system-reset requirement are
                // cleared, homing state is reset, task states are applied, globals are re-read
                // from the MCU and the buttons are refreshed, in that order.
                _programEmergencyResetLatched = false;
                _programRequiresSystemReset = false;
                ResetHomeCommandState();
                ApplyConfirmedSystemResetTaskStates();
                RefreshGlobalVariablesFromMcu(false);
                UpdateProgramControlButtonStates();
                SetStatus(T(emergencyStopFirst
                    ? "EmergencySystemReinitialize.Completed"
                    : "SystemReinitialize.Completed"));
                return true;
            }
            finally
            {
                _systemReinitializeInFlight = false;
                // Skips the button refresh while the form is being torn down.
                if (!IsDisposed && !Disposing)
                    UpdateProgramControlButtonStates();
            }
        }

        /// <summary>
        /// Copies the template's name for slot sourceIndex into slot targetIndex of the live
        /// displayNames, e.g. source 0 and target 3 copy the "Program0" entries to "Program3". With
        /// template DisplayNames, both language tables are copied from a clone, with a missing key
        /// becoming empty. Otherwise the first program's name is used for both languages, blanked
        /// if it equals the default slot name. Defaults are then refilled and the tree rebuilt.
        /// </summary>
        private void ApplySingleTaskTemplateNames(
            ProgramFileModel model, int sourceIndex, int targetIndex)
        {
            var sourceKey = $"Program{sourceIndex}";
            var targetKey = $"Program{targetIndex}";
            var sourceName = model.Programs?.FirstOrDefault()?.Name ?? string.Empty;
            if (IsDefaultProgramSlotDisplayName(sourceIndex, sourceName))
                sourceName = string.Empty;
            if (model.DisplayNames != null)
            {
                var names = CloneDisplayNameConfig(model.DisplayNames);
                displayNames.Programs[targetKey] =
                    names.Programs.GetValueOrDefault(sourceKey) ?? string.Empty;
                displayNames.ProgramsEn[targetKey] =
                    names.ProgramsEn.GetValueOrDefault(sourceKey) ?? string.Empty;
            }
            else
            {
                displayNames.Programs[targetKey] = sourceName;
                displayNames.ProgramsEn[targetKey] = sourceName;
            }
            EnsureDisplayNameDefaults(displayNames);
            PopulateDisplayNameTree();
        }

        private void InitializeTaskTimerMonitor()
        {
            // Places a two-tab control on the monitor page: the existing usage group box fills the
            // first tab, and the second holds the timer header, grid and hint.
            _runtimeTaskTabs = new TabControl
            {
                Name = "runtimeTaskTabs",
                Location = new Point(785, 44),
                Size = new Size(465, 318)
            };
            _taskUsagePage = new TabPage { Padding = new Padding(6) };
            _taskTimerPage = new TabPage
            {
                Padding = new Padding(10),
                BackColor = Color.White
            };
            _runtimeTaskTabs.TabPages.AddRange([_taskUsagePage, _taskTimerPage]);
            tabpageMonitor.Controls.Add(_runtimeTaskTabs);
            _taskUsagePage.Controls.Add(groupBoxProgramUsage);
            groupBoxProgramUsage.Dock = DockStyle.Fill;

            var header = new FlowLayoutPanel
            {
                Dock = DockStyle.Top,
                Height = 40,
                WrapContents = false,
                Padding = new Padding(0, 1, 0, 0)
            };
            _taskTimerTaskLabel = new Label
            {
                AutoSize = true,
                Margin = new Padding(0, 7, 6, 0)
            };
            _taskTimerSlot = new ComboBox
            {
                Name = "taskTimerSlot",
                DropDownStyle = ComboBoxStyle.DropDownList,
                Width = 148,
                Margin = new Padding(0, 2, 16, 0)
            };
            // One entry per slot, so the combo index equals the slot number; the selection starts
            // at the active program.
            for (var index = 0; index < ProgramSlotCount; index++)
                _taskTimerSlot.Items.Add($"Task {index}");
            _taskTimerSlot.SelectedIndex = _activeProgramIndex;
            _taskTimerRead = new Button
            {
                Size = new Size(96, 28),
                Margin = new Padding(0),
                FlatStyle = FlatStyle.Standard
            };
            header.Controls.AddRange([_taskTimerTaskLabel, _taskTimerSlot,
                                      _taskTimerRead]);

            _taskTimerHint = new Label
            {
                Dock = DockStyle.Bottom,
                Height = 39,
                Padding = new Padding(0, 8, 0, 0),
                ForeColor = Color.FromArgb(95, 112, 129),
                AutoEllipsis = true
            };
            _taskTimerGrid = new DataGridView
            {
                Name = "taskTimerGrid",
                Dock = DockStyle.Fill,
                ReadOnly = true,
                AllowUserToAddRows = false,
                AllowUserToDeleteRows = false,
                AllowUserToResizeRows = false,
                RowHeadersVisible = false,
                MultiSelect = false,
                AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill,
                BackgroundColor = Color.White,
                BorderStyle = BorderStyle.None,
                CellBorderStyle = DataGridViewCellBorderStyle.SingleHorizontal,
                GridColor = Color.FromArgb(226, 232, 238),
                EnableHeadersVisualStyles = false,
                ColumnHeadersHeightSizeMode =
                    DataGridViewColumnHeadersHeightSizeMode.DisableResizing,
                ColumnHeadersHeight = 34,
                SelectionMode = DataGridViewSelectionMode.FullRowSelect
            };
            _taskTimerGrid.ColumnHeadersDefaultCellStyle.BackColor =
                Color.FromArgb(235, 241, 247);
            _taskTimerGrid.ColumnHeadersDefaultCellStyle.ForeColor =
                Color.FromArgb(40, 55, 70);
            _taskTimerGrid.DefaultCellStyle.SelectionBackColor =
                Color.FromArgb(218, 234, 249);
            _taskTimerGrid.DefaultCellStyle.SelectionForeColor =
                Color.FromArgb(25, 45, 65);
            _taskTimerGrid.DefaultCellStyle.Padding = new Padding(6, 2, 6, 2);
            _taskTimerGrid.AlternatingRowsDefaultCellStyle.BackColor =
                Color.FromArgb(247, 249, 252);
            foreach (var column in new[] { "Timer", "Value", "Preset", "State" })
                _taskTimerGrid.Columns.Add(column, column);
            _taskTimerGrid.Columns[0].FillWeight = 55F;
            _taskTimerGrid.Columns[1].DefaultCellStyle.Alignment =
                DataGridViewContentAlignment.MiddleRight;
            _taskTimerGrid.Columns[2].DefaultCellStyle.Alignment =
                DataGridViewContentAlignment.MiddleRight;
            foreach (DataGridViewColumn column in _taskTimerGrid.Columns)
                column.SortMode = DataGridViewColumnSortMode.NotSortable;
            // Row index equals the timer number, which ShowTaskTimerSnapshot relies on; columns 1
            // to 3 start as dash placeholders.
            for (var timer = 0; timer < ProgramTaskTimerCount; timer++)
            {
                var row = _taskTimerGrid.Rows.Add($"T{timer}", "—", "—", "—");
                _taskTimerGrid.Rows[row].Height = 34;
            }
            // Clears the default current cell so no row appears selected before any read.
            _taskTimerGrid.CurrentCell = null;

            // WinForms docks from the last-added control back, so header (Top) and hint (Bottom)
            // are placed first and the grid, added first, fills what remains.
            _taskTimerPage.Controls.Add(_taskTimerGrid);
            _taskTimerPage.Controls.Add(_taskTimerHint);
            _taskTimerPage.Controls.Add(header);

            // Changing the slot only reshows a cached snapshot or placeholders; reading needs the
            // Read button.
            _taskTimerSlot.SelectedIndexChanged += (_, _) => ResetTaskTimerValues(false);
            _taskTimerRead.Click += (_, _) => QueueTaskTimerRefresh();
            ApplyTaskTimerMonitorLanguage();
            ResetTaskTimerValues(false);
        }

        /// <summary>
        /// Returns early if the monitor has not been built yet. The Value header stays English in
        /// both languages. The trailing reset rewrites the hint in the new language.
        /// </summary>
        private void ApplyTaskTimerMonitorLanguage()
        {
            if (_taskTimerPage == null) return;
            _taskUsagePage.Text = LocalText("任务容量", "Task Usage");
            _taskTimerPage.Text = LocalText("任务定时器", "Task Timers");
            _taskTimerTaskLabel.Text = LocalText("任务", "Task");
            _taskTimerRead.Text = LocalText("读取", "Read");
            _taskTimerGrid.Columns[0].HeaderText = LocalText("定时器", "Timer");
            _taskTimerGrid.Columns[1].HeaderText = "Value (ms)";
            _taskTimerGrid.Columns[2].HeaderText = LocalText("预设(ms)", "Preset (ms)");
            _taskTimerGrid.Columns[3].HeaderText = LocalText("状态", "State");
            ResetTaskTimerValues(false);
        }

        /// <summary>
        /// Every call bumps the selection version, so a fetch that captured an older version can be
        /// recognized as outdated. A disconnect also drops all cached snapshots and the unsupported
        /// flag. Otherwise the cached snapshot for the selected slot is shown, or dashes and a hint
        /// when there is none.
        /// </summary>
        private void ResetTaskTimerValues(bool disconnected = false)
        {
            _taskTimerSelectionVersion++;
            if (disconnected)
            {
                _taskTimerUnsupported = false;
                _taskTimerSnapshots.Clear();
            }
            if (_taskTimerGrid == null) return;
            if (_taskTimerSlot != null &&
                _taskTimerSnapshots.TryGetValue(
                    _taskTimerSlot.SelectedIndex, out var snapshot))
            {
                ShowTaskTimerSnapshot(snapshot);
                return;
            }
            foreach (DataGridViewRow row in _taskTimerGrid.Rows)
                for (var column = 1; column <= 3; column++)
                    row.Cells[column].Value = "—";
            _taskTimerHint.Text = _taskTimerUnsupported
                ? LocalText("请更新 MCU 固件以查看任务定时器。", "Update MCU firmware to view task timers.")
                : LocalText("选择任务后点击读取 · 只读",
                            "Select a task, then click Read · Read only");
        }

        /// <summary>
        /// State masks: 4 (Paused) and 8 (Stopped) win first, then a clear 1 means Idle, 2 means
        /// Expired and anything else Timing; e.g. 0x03 shows Expired and 0x05 shows Paused. The
        /// color is orange when 2 is set, green when only 1 is set, gray otherwise.
        /// </summary>
        private void ShowTaskTimerSnapshot(TaskTimerSnapshot snapshot)
        {
            for (var timer = 0; timer < ProgramTaskTimerCount; timer++)
            {
                var row = _taskTimerGrid.Rows[timer];
                row.Cells[1].Value =
                    snapshot.Values[timer].ToString(CultureInfo.InvariantCulture);
                row.Cells[2].Value =
                    snapshot.Presets[timer].ToString(CultureInfo.InvariantCulture);
                var state = snapshot.States[timer];
                row.Cells[3].Value = (state & 4) != 0 ? LocalText("已暂停", "Paused") :
                                     (state & 8) != 0 ? LocalText("已停止", "Stopped") :
                                     (state & 1) == 0 ? LocalText("未启动", "Idle") :
                                     (state & 2) != 0 ? LocalText("已到期", "Expired") :
                                     LocalText("计时中", "Timing");
                row.Cells[3].Style.ForeColor =
                    (state & 2) != 0 ? Color.FromArgb(175, 95, 10) :
                    (state & 1) != 0 ? Color.FromArgb(20, 115, 95) : Color.DimGray;
            }
            // The read time is formatted invariantly as month-day and 24-hour time, with only the
            // surrounding text localized.
            _taskTimerHint.Text = string.Format(CultureInfo.CurrentCulture,
                LocalText("上次读取 {0} · 点击读取更新", "Read at {0} · Click Read to update"),
                snapshot.ReadAt.ToString("MM-dd HH:mm:ss", CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// Accepts exactly 52 bytes, a 4-byte header (QueryTaskTimers, 1, requested slot, 4) plus
        /// four 12-byte records. Each record needs its timer index, a state byte of at most 0x0F
        /// and two zero bytes, followed by value and preset as little-endian uint32. The out arrays
        /// are allocated first, so on failure they are zero-filled, never null.
        /// </summary>
        private static bool TryParseTaskTimerSnapshot(
            byte[] payload, int slot, out uint[] values, out uint[] presets, out byte[] states)
        {
            values = new uint[ProgramTaskTimerCount];
            presets = new uint[ProgramTaskTimerCount];
            states = new byte[ProgramTaskTimerCount];
            if (payload.Length != 52 || payload[0] != (byte)ProgramOpApi.QueryTaskTimers ||
                payload[1] != 1 || payload[2] != slot || payload[3] != 4)
                return false;
            for (var timer = 0; timer < ProgramTaskTimerCount; timer++)
            {
                var offset = 4 + timer * 12;
                // Masking with 0x0D drops the 0x02 bit, and the rest must be 0, 1, 4 or 8. For
                // example 0x03 and 0x06 pass, while 0x05 and 0x0C are rejected; the raw byte
                // including 0x02 is what gets stored.
                var state = (byte)(payload[offset + 1] & 0x0D);
                if (payload[offset] != timer || payload[offset + 1] > 0x0F ||
                    state is > 1 and not 4 and not 8 ||
                    payload[offset + 2] != 0 || payload[offset + 3] != 0)
                    return false;
                states[timer] = payload[offset + 1];
                values[timer] = ParseUInt32Le(payload, offset + 4);
                presets[timer] = ParseUInt32Le(payload, offset + 8);
            }
            return true;
        }

        /// <summary>
        /// Reads only when the grid is visible and the form is alive; offline shows placeholders
        /// and an offline hint. CompareExchange claims _taskTimerFetchBusy atomically from 0 to 1
        /// and is reached only when no transfer or IO operation is running. The slot, selection
        /// version and session are captured before Read is disabled and the fetch moves to a pool
        /// thread.
        /// </summary>
        private void QueueTaskTimerRefresh()
        {
            if (_taskTimerGrid?.Visible != true || IsDisposed || Disposing) return;
            var manager = serial;
            if (manager == null || !manager.IsConnected)
            {
                ResetTaskTimerValues();
                _taskTimerHint.Text = LocalText("MCU 未连接", "MCU offline");
                return;
            }
            if (_programTransferBusy || _ioOperationDepth > 0 ||
                Interlocked.CompareExchange(ref _taskTimerFetchBusy, 1, 0) != 0)
            {
                _taskTimerHint.Text = LocalText("通信忙，请稍后读取。", "Communication busy; try Read again shortly.");
                return;
            }
            var slot = _taskTimerSlot.SelectedIndex;
            var selectionVersion = _taskTimerSelectionVersion;
            var session = _signalWaitSession;
            _taskTimerRead.Enabled = false;
            Task.Run(() => FetchTaskTimerSnapshot(manager, slot, session, selectionVersion));
        }

        /// <summary>
        /// The heartbeat delta is clamped at zero, e.g. total 120 and start 100 give 20, while a
        /// start above the total gives 0. The connection mode reports bootloader or application
        /// from the current port.
        /// </summary>
        private void ReportMcuConnectionSucceeded(string portName)
        {
            HostTelemetry.Shared.UpdateMachineSnapshot(
                serial?.McuUniqueId,
                Math.Max(0L, (long)heartbeatTotalCount - (long)heartbeatCountFrom),
                (long)heartbeatTotalCount);
            HostTelemetry.Shared.Report(
                "mcu_connection_succeeded",
                metadata: new Dictionary<string, object?>
                {
                    ["port_name"] = portName,
                    ["mcu_uid_available"] =
                        !string.IsNullOrWhiteSpace(serial?.McuUniqueId),
                    ["connection_mode"] = serial?.IsBootloaderMode == true
                        ? "bootloader"
                        : "application"
                });
        }

        /// <summary>
        /// A blank reason is reported as "Device not found".
        /// </summary>
        private void ReportMcuConnectionFailed(string reason)
        {
            HostTelemetry.Shared.Report(
                "mcu_connection_failed",
                string.IsNullOrWhiteSpace(reason)
                    ? "Device not found" : reason);
        }

        /// <summary>
        /// A blank port name reports nothing and leaves the error-sequence flag untouched;
        /// otherwise the flag is cleared before the report.
        /// </summary>
        private void ReportMcuDisconnected(string portName)
        {
            if (string.IsNullOrWhiteSpace(portName)) return;
            _hasReportedTelemetryErrorSequence = false;
            HostTelemetry.Shared.Report(
                "mcu_disconnected",
                metadata: new Dictionary<string, object?>
                {
                    ["port_name"] = portName
                });
        }

        /// <summary>
        /// Reports a "fault" event with the message, "HOST-SERIAL", 2 and a component entry of
        /// "serial".
        /// </summary>
        private void ReportHostSerialFault(string message)
        {
            HostTelemetry.Shared.Report(
                "fault",
                message,
                "HOST-SERIAL",
                2,
                new Dictionary<string, object?>
                {
                    ["component"] = "serial"
                });
        }
    }
}
