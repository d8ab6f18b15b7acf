/*
 * Handles a physical MCU reset, single-step and instruction-test slot controls, task point
 * offsets, acceleration table warnings, and saving or loading task templates in a local store. A
 * reset first clears host runtime state and closes the port with auto-reconnect on, then polls
 * until the MCU reports ready again. Single-step sends a slot and row to the MCU, reads back a
 * done flag and next row, and moves the slot's UI state to Done or Paused. Instruction-test
 * buttons activate the test slot, hand off to the shared program-run handlers, then reload the
 * test grid. Templates are serialized to JSON, validated and stored; loading one checks its scope
 * and replaces only the HOST editor.
 */
using System;
using System.Buffers;
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.IO.Ports;
using System.Linq;
using System.Net.Http;
using System.Net.WebSockets;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Runtime;
using System.Runtime.ExceptionServices;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using System.Windows.Forms;
using OpenCvSharp;
using Dalbezo.Accounts;

namespace SyneRex {
public partial class MainForm : System.Windows.Forms.Form {
    #region Program Workspace
    /// <summary>
    /// Host state is reset before the port is closed, so latched emergency and reset-required flags
    /// do not survive into the reconnected session. Auto-reconnect is switched on before ClosePort.
    /// The result is whatever the reconnect wait returns: true once the MCU is ready, false on an
    /// IOException or when the form is being disposed.
    /// </summary>
    private async Task<bool> HandleMcuSystemResetStartedAsync() {
        SetStatus("物理复位开始: MCU 即将重启，正在等待重新连接");
        ResetHostRuntimeToStartupState();
        // With no serial object, only the status updates and the reconnect wait run.
        if (serial != null) {
            serial.AutoReconnectEnabled = true;
            serial.ClosePort();
        }
        UpdateMachineConnectionStatus(false);
        return await WaitForSystemResetReconnectAsync("物理复位");
    }

    /// <summary>
    /// Puts the host back into its startup state: it clears both reset latches, invalidates the
    /// startup workspace, drops any pending local-load message, and clears homing, precision-test,
    /// heartbeat and IO display state. It ends by applying the confirmed reset task states.
    /// </summary>
    private void ResetHostRuntimeToStartupState() {
        _programEmergencyResetLatched = false;
        _programRequiresSystemReset = false;
        InvalidateMcuStartupWorkspaceState();
        _pendingStartupLocalLoadMessage = null;
        // The startup load progress form may already be gone or disposed. AllowClose is called
        // before Close.
        if (_startupLoadProgressForm != null && !_startupLoadProgressForm.IsDisposed) {
            _startupLoadProgressForm.AllowClose();
            _startupLoadProgressForm.Close();
        }
        ResetHomeCommandState();
        HideTestPrecisionResultStatus();
        hasHeartbeatIoSnapshot = false;
        ClearIoStatusUI();
        UpdateHeartbeatStatus(false);
        ApplyConfirmedSystemResetTaskStates();
    }

    /// <summary>
    /// Polls with no attempt limit. The loop ends only when the MCU is ready (true), when the ready
    /// check throws IOException (false), or when the form is disposes (false). If the port is
    /// connected but the ready check returns false, the 750 ms delay is skipped and the next check
    /// runs right away.
    /// </summary>
    private async Task<bool> WaitForSystemResetReconnectAsync(string actionName) {
        // The first connection check runs 1500 ms after the wait begins.
        await Task.Delay(1500);
        int attempt = 0;
        while (!IsDisposed && !Disposing) {
            if (serial != null && serial.IsPortOpen && serial.IsConnected) {
                try {
                    // The current startup epoch is passed in, so the readiness check runs against
                    // the epoch that was just reset.
                    if (await EnsureMcuApplicationReadyAsync(serial, _mcuStartupEpoch)) {
                        UpdateMachineConnectionStatus(true);
                        SetStatus(actionName + ": MCU 连接成功，复位完成");
                        return true;
                    }
                } catch (IOException ex) {
                    SetStatus(ex.Message);
                    return false;
                }
            }
            attempt++;
            SetStatus(actionName + ": 正在自动连接 MCU，第 " + attempt + " 次");
            // Each round tries serial port auto-selection before checking the connection again.
            AutoSelectSerialPort();
            if (serial == null || !serial.IsPortOpen || !serial.IsConnected) {
                SetStatus(actionName + ": MCU 尚未连接，继续等待自动连接");
                await Task.Delay(750);
            }
        }
        return false;
    }

    /// <summary>
    /// Homes motors 0 to 7 in index order and skips any motor not enabled for the current mode.
    /// Each motor is sent as its own synchronous HOME_MOTOR command, and the first failure stops
    /// the sequence, so later motors are never homed.
    /// </summary>
    private async Task RunPostResetHomeSequenceAsync(MotionSystemConfigModel config, bool multiAxisMode) {
        for (int motorIndex = 0; motorIndex < 8; motorIndex++) {
            if (!GetModeMotorHomeEnabled(config, motorIndex, multiAxisMode)) {
                continue;
            }
            uint rateHz = GetModeMotorHomeRateHz(config, motorIndex, multiAxisMode);
            uint maxTravel = GetModeMotorHomeMaxTravel(config, motorIndex, multiAxisMode);
            uint postResetPosition = GetModeMotorPostResetPosition(config, motorIndex, multiAxisMode);
            uint postResetRateHz = GetModeMotorDefaultRateHz(config, motorIndex, multiAxisMode);
            // 17 bytes: one motor index byte followed by four big-endian uint32 values (1 + 4×4).
            byte[] param = new byte[17];
            int offset = 0;
            param[offset++] = (byte)motorIndex;
            WriteUInt32BE(param, ref offset, rateHz);
            WriteUInt32BE(param, ref offset, maxTravel);
            WriteUInt32BE(param, ref offset, postResetPosition);
            WriteUInt32BE(param, ref offset, postResetRateHz);
            // Estimated seconds = travel/rate + post-reset distance/post-reset rate. A rate of 0
            // is treated as 1, so there is no division by zero. Example: 200000 steps at 10000 Hz
            // plus 50000 at 5000 Hz gives 20 + 10 = 30 s.
            double estimatedMs = ((double)maxTravel / Math.Max(1U, rateHz)) + ((double)postResetPosition / Math.Max(1U, postResetRateHz));
            // Timeout is the estimate plus 8 s, clamped to between 10 s and 300 s. The 30 s
            // example gives 38000 ms; a tiny estimate still waits 10000 ms.
            int timeoutMs = (int)Math.Min(300000, Math.Max(10000, estimatedMs * 1000.0 + 8000.0));
            SetStatus("回零：M" + motorIndex + " 正在回原点");
            // The blocking send runs on a pool thread, so the UI thread stays free while it waits
            // up to timeoutMs.
            bool homeOk = await Task.Run(() => serial.SendCommandSync((byte)CMD_ID_LONG.HOME_MOTOR, param, timeoutMs));
            if (!homeOk) {
                SetStatus("回零：M" + motorIndex + " 回原点失败，已停止后续电机：" + GetSerialSyncErrorText());
                AppMessageBox.Show(this, "M" + motorIndex + " 在最大行程内未完成回原点，后续电机未执行。", "回零失败", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
        }
        SetStatus("回零完成：已依次回原点并移动到回零后位置");
    }
    /// <summary>
    /// Executes the selected row of the active slot on the MCU as a single step. It refuses to run
    /// while the other side is active: the test slot when any 0-9 task is running or paused, or a
    /// 0-9 slot while the instruction test is active. When a function is being edited, standalone
    /// debug must be ready first.
    /// </summary>
    private void btnProgramRunSingleStepClick() {
        if (_editingFunctionId >= 0 && !EnsureFunctionStandaloneDebugReady()) return;
        int slotIndex = GetProgramControlSlotIndex();
        string slotName = GetProgramControlStatusName(slotIndex);
        if (IsProgramTestSlot(slotIndex) && IsAnySystemProgramActive()) {
            SetStatus("0-9任务正在运行或暂停，指令测试不能单步运行");
            return;
        }
        if (!IsProgramTestSlot(slotIndex) && IsProgramTestActive()) {
            SetStatus("指令测试正在运行或暂停，请先停止指令测试");
            return;
        }
        if (dgvProgramSequence.CurrentCell == null) {
            AppMessageBox.Show("请先选择一条任务指令");
            return;
        }
        int operationIndex = dgvProgramSequence.CurrentCell.RowIndex;
        if (operationIndex < 0 || operationIndex >= dgvProgramSequence.Rows.Count) {
            return;
        }

        // Payload: slot index byte, then the row index as a big-endian uint32. For example, slot
        // 3, row 7 gives 03 00 00 00 07.
        byte[] payload = new byte[5];
        int offset = 0;
        payload[offset++] = (byte)slotIndex;
        WriteUInt32BE(payload, ref offset, (uint)operationIndex);
        string currentType = GetProgramOperationModel(dgvProgramSequence.Rows[operationIndex]).Type;
        bool currentIsEnd = string.Equals(currentType, "END", StringComparison.OrdinalIgnoreCase);
        bool isTestPrecision = string.Equals(currentType, "TEST_PRECISION", StringComparison.OrdinalIgnoreCase);
        // The precision-test result line is hidden in both branches. Only TEST_PRECISION gets a
        // running message, and its status text is not overwritten after a successful step.
        if (isTestPrecision) {
            HideTestPrecisionResultStatus();
            SetStatus("回零重复定位测试运行中...");
        } else {
            HideTestPrecisionResultStatus();
        }
        // Uses the homing timeout, since a single step can be a homing or precision-test
        // operation.
        if (SendProgramControlCommand(CMD_ID_LONG.CMD_PROGRAM_SINGLE_STEP, payload, CMD_TIMEOUT_HOMING_MS)) {
            byte[] resultPayload = serial.GetLastResultPayloadSnapshot();
            // If the MCU result cannot be parsed, hasStepResult is false and the next row is
            // predicted locally instead.
            bool hasStepResult = TryParseProgramStepResultPayload(resultPayload, out bool stepDone, out int nextRowIndex);
            RefreshGlobalVariablesFromMcu();
            // The slot is moved to Done or Paused only if the Running transition is accepted
            // first.
            if (TryMarkProgramSlotRunning(slotIndex)) {
                if (currentIsEnd || (hasStepResult && stepDone)) {
                    TryMarkProgramSlotDone(slotIndex);
                } else {
                    TryMarkProgramSlotPaused(slotIndex);
                }
            }
            // An END row always counts as finished, even without a result payload. In that case
            // the current row stays selected.
            if (currentIsEnd || (hasStepResult && stepDone)) {
                SelectProgramOperationRow(hasStepResult ? nextRowIndex : operationIndex);
                SetStatus(slotName + "已执行END，结束停止");
            } else {
                int nextIndex = hasStepResult
                    ? nextRowIndex
                    : GetProgramSingleStepNextRowIndex(operationIndex);
                SelectProgramOperationRow(nextIndex);
                if (!isTestPrecision) {
                    SetStatus(slotName + "已单步执行第" + operationIndex + "条，暂停中");
                }
            }
            return;
        } else if (isTestPrecision) {
            SetTestPrecisionResultStatus(AppLocalization.Translate("回零重复定位测试启动失败: 系统忙或任务不可执行"));
            SetStatus(LocalText("测试结果", "Test Results"));
        } else {
            SetStatus(slotName + "单步失败: 系统忙或任务不可执行");
        }
    }

    private void btnInstructionTestDeleteClick() {
        DeleteSelectedInstructionTestOperation();
    }

    private void btnInstructionTestInsertClick() {
        InsertSelectedInstructionTestOperationAbove();
    }

    private void btnInstructionTestUpClick() {
        MoveSelectedInstructionTestOperation(-1);
    }

    private void btnInstructionTestDownClick() {
        MoveSelectedInstructionTestOperation(1);
    }

    /// <summary>
    /// Reads the test slot from the MCU without opening the program editor. The test grid is
    /// reloaded only if the read succeeded.
    /// </summary>
    private void btnInstructionTestReadClick() {
        ActivateProgramTestSlot(showProgramEditor: false);
        if (ReadActiveProgramSlotFromMcu()) {
            LoadInstructionTestSlotIntoGrid();
        }
    }

    /// <summary>
    /// Downloading is blocked while any 0-9 task is running or paused. The slot is activated
    /// through the monitor-grid variant before the download.
    /// </summary>
    private void btnInstructionTestDownloadClick() {
        if (IsAnySystemProgramActive()) {
            SetStatus("0-9任务正在运行或暂停，不能下载指令测试");
            return;
        }
        ActivateProgramTestSlotFromMonitorGrid();
        DownloadActiveProgramSlotToMcu();
    }

    private void btnInstructionTestLoadLocalClick() {
        ActivateProgramTestSlot(showProgramEditor: false);
        if (LoadActiveProgramSlotFromLocal()) {
            LoadInstructionTestSlotIntoGrid();
        }
    }

    private void btnInstructionTestSaveLocalClick() {
        ActivateProgramTestSlotFromMonitorGrid();
        SaveActiveProgramSlotToLocal();
    }

    /// <summary>
    /// Makes sure the test slot is not left paused or finished before the shared run handler starts
    /// it.
    /// </summary>
    private void btnInstructionTestRunClick() {
        ActivateProgramTestSlotFromMonitorGrid();
        PrepareInstructionTestSlotForFreshRun();
        btnProgramRunSingleClick();
    }

    /// <summary>
    /// A slot that is already Running is left as it is. Otherwise a stop command is sent first, and
    /// the slot is marked Stopped only if the MCU accepts it. Even if the stop fails, the caller
    /// still issues the run.
    /// </summary>
    private void PrepareInstructionTestSlotForFreshRun() {
        if (_programSlotUiStates[ProgramTestSlotIndex] == ProgramSlotUiState.Running) {
            return;
        }
        // The stop payload is just the one-byte slot index.
        byte[] stopPayload = new byte[] { ProgramTestSlotIndex };
        if (SendProgramControlCommand(CMD_ID_LONG.CMD_PROGRAM_STOP, stopPayload, CMD_TIMEOUT_MS)) {
            TryMarkProgramSlotStopped(ProgramTestSlotIndex);
        }
    }

    /// <summary>
    /// Mirrors the selected test-grid row into the program grid, clamped to its last row, then runs
    /// the shared single step. Afterwards it copies the row the step moved to back into the test
    /// grid.
    /// </summary>
    private void btnInstructionTestStepClick() {
        int operationIndex = GetInstructionTestSelectedRowIndex();
        if (operationIndex < 0) {
            AppMessageBox.Show("请先选择一条任务指令");
            return;
        }
        ActivateProgramTestSlotFromMonitorGrid();
        if (dgvProgramSequence.Rows.Count > 0) {
            SelectProgramOperationRow(Math.Min(operationIndex, dgvProgramSequence.Rows.Count - 1));
        }
        btnProgramRunSingleStepClick();
        // The program grid's current row is read before the test grid reloads. If the program grid
        // has no current cell, the original row is used.
        int nextIndex = dgvProgramSequence.CurrentCell?.RowIndex ?? operationIndex;
        LoadInstructionTestSlotIntoGrid();
        if (dgvInstructionTestSequence.Rows.Count > 0) {
            SelectInstructionTestOperationRow(Math.Min(nextIndex, dgvInstructionTestSequence.Rows.Count - 1));
        }
    }

    /// <summary>
    /// Pause, resume and stop each activate the test slot without the editor, call the shared
    /// handler, then reload the test grid so it shows the slot's new state.
    /// </summary>
    private void btnInstructionTestPauseClick() {
        ActivateProgramTestSlot(showProgramEditor: false);
        btnProgramRunPauseClick();
        LoadInstructionTestSlotIntoGrid();
    }

    private void btnInstructionTestResumeClick() {
        ActivateProgramTestSlot(showProgramEditor: false);
        // Resume goes through the same handler as a normal run.
        btnProgramRunSingleClick();
        LoadInstructionTestSlotIntoGrid();
    }

    private void btnInstructionTestStopClick() {
        ActivateProgramTestSlot(showProgramEditor: false);
        btnProgramRunStopPrimaryClick();
        LoadInstructionTestSlotIntoGrid();
    }

    /// <summary>
    /// Result layout: byte 0 is the done flag (any nonzero value means done), and bytes 1-4 hold
    /// the next row as big-endian. A payload that is null or shorter than 5 bytes returns false,
    /// with done false and row 0.
    /// </summary>
    private bool TryParseProgramStepResultPayload(byte[] payload, out bool done, out int nextRowIndex) {
        done = false;
        nextRowIndex = 0;
        if (payload == null || payload.Length < 5) {
            return false;
        }
        uint rawNextRowIndex = ((uint)payload[1] << 24)
            | ((uint)payload[2] << 16)
            | ((uint)payload[3] << 8)
            | payload[4];
        // Out-of-range rows are clamped to the last grid row, or to 0 if the grid is empty.
        // Example: bytes 01 00 00 00 09 with 5 rows gives done = true, row 4.
        if (rawNextRowIndex >= dgvProgramSequence.Rows.Count) {
            rawNextRowIndex = (uint)Math.Max(0, dgvProgramSequence.Rows.Count - 1);
        }

        done = payload[0] != 0;
        nextRowIndex = (int)rawNextRowIndex;
        return true;
    }

    /// <summary>
    /// Predicts the next row locally when the MCU returns no step result. Normally that is the
    /// following row, clamped so the last row stays on itself. A JUMP row goes to its resolved
    /// target instead.
    /// </summary>
    private int GetProgramSingleStepNextRowIndex(int rowIndex) {
        int fallbackNextIndex = Math.Min(rowIndex + 1, dgvProgramSequence.Rows.Count - 1);
        var operation = GetProgramOperationModel(dgvProgramSequence.Rows[rowIndex]);
        if (string.Equals(operation.Type, "JUMP", StringComparison.OrdinalIgnoreCase)) {
            // The new-row placeholder is excluded, so the operations list matches the program's
            // rows.
            var controlOperations = dgvProgramSequence.Rows
                .Cast<DataGridViewRow>()
                .Where(row => !row.IsNewRow)
                .Select(GetProgramOperationModel)
                .ToList();
            EnsureProgramJumpMarks(controlOperations);
            Dictionary<string, int> marks;
            string validationError;
            // Validation, target resolution and the bounds check must all pass. If any one fails,
            // the sequential fallback is used.
            if (TryValidateProgramJumpMarks(controlOperations, out marks, out validationError)
                && TryResolveProgramJumpTargetRow(operation, rowIndex, marks, out uint targetRow, out validationError)
                && targetRow < controlOperations.Count) {
                return (int)targetRow;
            }
        }
        return fallbackNextIndex;
    }

    #endregion


    /// <summary>
    /// sign sets the direction: +1 adds the offsets and -1 subtracts them. All four offset boxes
    /// must parse as integers, or no cell is changed.
    /// </summary>
    private void ApplyProgramPointOffset(int sign) {
        if (!int.TryParse(txtProgramOffsetX.Text.Trim(), out int offsetX)
            || !int.TryParse(txtProgramOffsetY.Text.Trim(), out int offsetY)
            || !int.TryParse(txtProgramOffsetZ.Text.Trim(), out int offsetZ)
            || !int.TryParse(txtProgramOffsetR.Text.Trim(), out int offsetR)) {
            AppMessageBox.Show("任务点偏移输入错误");
            return;
        }
        // Acts on the selected rows. If none are selected, the current row is used, as long as it
        // is not the new-row placeholder.
        var rows = dgvProgramPoints.SelectedRows.Cast<DataGridViewRow>().Where(r => !r.IsNewRow).ToList();
        if (rows.Count == 0 && dgvProgramPoints.CurrentRow != null && !dgvProgramPoints.CurrentRow.IsNewRow) rows.Add(dgvProgramPoints.CurrentRow);
        if (rows.Count == 0) { AppMessageBox.Show("请先选择任务点"); return; }
        foreach (var row in rows) {
            // Each coordinate is rewritten as an invariant-culture integer string. For example, X
            // "100" with offset 5 and sign -1 becomes "95".
            row.Cells[colProgramPointX.Name].Value = (ParseProgramPointCell(row.Cells[colProgramPointX.Name].Value) + sign * offsetX).ToString(CultureInfo.InvariantCulture);
            row.Cells[colProgramPointY.Name].Value = (ParseProgramPointCell(row.Cells[colProgramPointY.Name].Value) + sign * offsetY).ToString(CultureInfo.InvariantCulture);
            row.Cells[colProgramPointZ.Name].Value = (ParseProgramPointCell(row.Cells[colProgramPointZ.Name].Value) + sign * offsetZ).ToString(CultureInfo.InvariantCulture);
            row.Cells[colProgramPointR.Name].Value = (ParseProgramPointCell(row.Cells[colProgramPointR.Name].Value) + sign * offsetR).ToString(CultureInfo.InvariantCulture);
        }
        SetStatus("Task point offset applied");
    }

    /// <summary>
    /// A null or non-integer cell counts as 0, so an offset applied to it just writes the offset
    /// value.
    /// </summary>
    private static int ParseProgramPointCell(object value) => int.TryParse(Convert.ToString(value), out int n) ? n : 0;
    /// <summary>
    /// Builds the text of the capacity warning. It returns empty when CNC interpolation is off or
    /// when neither the linear nor the arc parameters add a section.
    /// </summary>
    private string BuildAccelerationTableWarning(MotionSystemConfigModel config) {
        if (!config.CncInterpolationEnabled) {
            return string.Empty;
        }
        var sections = new List<string>();
        // The config is stored in the shared diagnostic context before either append call runs.
        _accelerationDiagnosticContext.config = config;
        AppendInterpolationTableWarning(LocalText("直线插补", "Linear Interpolation"), config.EndRateHz, config.AccelerationStepsPerS2, sections);
        AppendInterpolationTableWarning(LocalText("圆弧插补", "Arc Interpolation"), config.ArcMaxRateHz, config.ArcAccelerationStepsPerS2, sections);
        if (sections.Count == 0) {
            return string.Empty;
        }
        // Sections are separated by blank lines, and the closing question is appended after them.
        return string.Join("\r\n\r\n", sections)
            + "\r\n\r\n"
            + LocalText(
                "当前参数超出加速表容量，可能造成速度跳变。这是表容量限制，不是电机能力保证。\r\n是否仍按当前参数保存？",
                "The current settings exceed the acceleration table capacity and may cause speed jumps. These are table capacity limits, not a guarantee of motor capability.\r\nSave the current settings anyway?");
    }

    /// <summary>
    /// With no warning it returns true without asking. Otherwise the save goes ahead only on Yes;
    /// No is the default button.
    /// </summary>
    private bool ConfirmAccelerationTableCapacity(MotionSystemConfigModel config) {
        string warning = BuildAccelerationTableWarning(config);
        return warning.Length == 0 || AppMessageBox.Show(
            this,
            warning,
            LocalText("加速表容量提示", "Acceleration Table Capacity"),
            MessageBoxButtons.YesNo,
            MessageBoxIcon.Warning,
            MessageBoxDefaultButton.Button2
        ) == DialogResult.Yes;
    }

    /// <summary>
    /// Creates a new store. Each caller owns it and disposes it with a using block.
    /// </summary>
    private bool TryCreateHostTemplateStore([NotNullWhen(true)] out HostProgramTemplateStore client) {
        client = new HostProgramTemplateStore();
        return true;
    }

    /// <summary>
    /// Saves the active slot as a single-task template. The order is: commit UI edits, confirm
    /// remark truncation, build and validate the model, then ask for a name. Cancelling the dialog
    /// or failing a check returns without saving.
    /// </summary>
    private void BackupActiveProgramSlotToBackend() {
        HostProgramTemplateStore client;
        if (!TryCreateHostTemplateStore(out client)) return;
        using (client) {
            try {
                SaveActiveProgramSlotFromUi();
                int[] slotIndices = { _activeProgramIndex };
                if (!ConfirmAndTruncateProjectTextRemarks(slotIndices, false)) return;
                var model = BuildActiveProgramFileModel();
                if (!TryValidateProgramSlotsBeforeStorage(slotIndices, out string validationMessage)) {
                    AppMessageBox.Show(this, validationMessage, "任务参数检查", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    SetStatus("单任务模板未保存：指令参数不满足条件");
                    return;
                }
                using (var dialog = new ProgramTemplateSaveDialog($"{_connectedMachineDisplayName}-{GetProgramSlotDisplayName(_activeProgramIndex)}-{DateTime.Now:yyyyMMdd}", allowSystemSettings: false)) {
                    if (dialog.ShowDialog(this) != DialogResult.OK) return;
                    // The root element is cloned so it stays valid after the JsonDocument is
                    // disposed at the end of the block.
                    using var document = JsonDocument.Parse(SerializeProgramFileModel(model));
                    var saved = client.SaveTemplate(
                        dialog.TemplateName,
                        dialog.Description,
                        SingleTaskTemplateScope,
                        _activeProgramIndex,
                        false,
                        _backendMachineId,
                        _connectedMachineDisplayName,
                        _connectedMcuUid,
                        document.RootElement.Clone());
                    SetStatus($"单任务模板已保存到本机数据库：{saved.Name}，CRC32 {saved.Crc32}");
                    AppMessageBox.Show(this, $"单任务模板保存成功\r\n名称：{saved.Name}\r\n来源：{SourceMachineText(saved)}\r\nCRC32：{saved.Crc32}\r\n\r\n模板不会与 MCU 自动同步。", "单任务模板", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
            } catch (Exception ex) {
                SetStatus("保存单任务模板失败");
                AppMessageBox.Show(this, ex.Message, "保存单任务模板失败", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
    }

    /// <summary>
    /// Loads a single-task template into the active slot. It checks that the editor may be
    /// replaced, that the template has the single-task scope and at least one program, and that the
    /// user confirms. Only the HOST slot changes.
    /// </summary>
    private void ReadActiveProgramSlotFromBackend() {
        if (!ConfirmEditorReplacement()) return;
        HostProgramTemplateStore client;
        if (!TryCreateHostTemplateStore(out client)) return;
        using (client) {
            try {
                using (var dialog = new ProgramTemplateSelectionDialog(client, SingleTaskTemplateScope, "从数据库加载单任务模板")) {
                    if (dialog.ShowDialog(this) != DialogResult.OK || dialog.SelectedTemplate == null) return;
                    var template = dialog.SelectedTemplate;
                    EnsureTemplateScope(template, SingleTaskTemplateScope, "单任务模板");
                    var model = DeserializeTemplate(template);
                    // A null model, null program list or empty list all throw, and the catch below
                    // reports it.
                    var item = model?.Programs?.FirstOrDefault() ?? throw new InvalidDataException("模板中没有可读取的任务内容。");
                    if (AppMessageBox.Show(this, $"将模板“{template.Name}”载入当前 {GetProgramSlotStatusName(_activeProgramIndex)}。\r\n这只会替换 HOST 编辑区，不会下载到 MCU。是否继续？", "加载单任务模板", MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) != DialogResult.Yes) return;
                    // Names are remapped while the item still carries its source slot index; that
                    // index is overwritten right after.
                    ApplySingleTaskTemplateNames(model, item.ProgramIndex, _activeProgramIndex);
                    item.ProgramIndex = _activeProgramIndex;
                    // The slot is rebuilt for the active index, and its UI state, editor and usage
                    // monitor are refreshed.
                    var slot = BuildProgramSlotModelFromFileItem(item, _activeProgramIndex);
                    _programSlots[_activeProgramIndex] = slot;
                    UpdateProgramSlotUiStateFromContent(_activeProgramIndex);
                    LoadProgramSlotIntoUi(_activeProgramIndex);
                    UpdateProgramUsageMonitor();
                    SetStatus($"已从数据库加载单任务模板“{template.Name}”；尚未下载到 MCU");
                }
            } catch (Exception ex) {
                SetStatus("加载单任务模板失败");
                AppMessageBox.Show(this, ex.Message, "加载单任务模板失败", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
    }

    private void BackupProjectToBackend() {
        SaveWholeMachineTemplate();
    }

    /// <summary>
    /// Saves every slot as a whole-machine template. System settings are included only if the
    /// dialog asks for them. Returns true only after a successful save. A save dialog is shown
    /// first, so cancelling leaves the UI's slot edits uncommitted.
    /// </summary>
    private bool SaveWholeMachineTemplate() {
        HostProgramTemplateStore client;
        if (!TryCreateHostTemplateStore(out client)) return false;
        using (client) {
            try {
                using var dialog = new ProgramTemplateSaveDialog($"{_connectedMachineDisplayName}-完整程序-{DateTime.Now:yyyyMMdd}", allowSystemSettings: true);
                dialog.SetExistingTemplates(client.LoadTemplates(WholeMachineTemplateScope), _openedTemplateId);
                if (dialog.ShowDialog(this) != DialogResult.OK) return false;
                SaveActiveProgramSlotFromUi();
                // Remark truncation is confirmed across all ProgramSlotCount slots.
                if (!ConfirmAndTruncateProjectTextRemarks(Enumerable.Range(0, ProgramSlotCount), true)) return false;
                MotionSystemConfigModel? configuration = null;
                if (dialog.IncludesSystemSettings) {
                    // An unreadable configuration throws, so the catch below reports it and
                    // returns false.
                    if (!TryReadMotionSystemConfigInputs(out var currentConfiguration, out var configurationMessage)) {
                        throw new InvalidOperationException("系统设置读取失败：" + configurationMessage);
                    }
                    configuration = currentConfiguration;
                }
                var model = BuildProgramFileModel(configuration, includeHostMachineConfiguration: true);
                if (!TryValidateProgramSlotsBeforeStorage(Enumerable.Range(0, ProgramSlotCount), out string validationMessage)) {
                    AppMessageBox.Show(this, validationMessage, "整机程序参数检查", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    SetStatus("整机模板未保存：指令参数不满足条件");
                    return false;
                }
                using var document = JsonDocument.Parse(SerializeProgramFileModel(model));
                var snapshot = document.RootElement.Clone();
                // If the dialog picked an existing template, it is overwritten in place. Otherwise
                // a new record is saved with no slot index.
                HostProgramTemplate saved = dialog.TemplateToOverwrite is { } existingTemplate
                    ? client.OverwriteWholeMachineTemplate(existingTemplate, dialog.Description, dialog.IncludesSystemSettings, _backendMachineId, _connectedMachineDisplayName, _connectedMcuUid, snapshot)
                    : client.SaveTemplate(dialog.TemplateName, dialog.Description, WholeMachineTemplateScope, null, dialog.IncludesSystemSettings, _backendMachineId, _connectedMachineDisplayName, _connectedMcuUid, snapshot);
                SetStatus($"整机模板已保存到本机数据库：{saved.Name}，CRC32 {saved.Crc32}");
                AppMessageBox.Show(this, $"整机模板保存成功\r\n名称：{saved.Name}\r\n来源：{SourceMachineText(saved)}\r\n内容：任务 Slot 0–10、函数/备注、点阵、数据字典、全部 MCU 系统参数、像素脉冲比例、ROI、仿射标定\r\nCRC32：{saved.Crc32}", "整机模板", MessageBoxButtons.OK, MessageBoxIcon.Information);
                // In template-editor mode, the save baseline is accepted after a successful save.
                if (_templateEditorMode) {
                    AcceptTemplateSaveBaseline();
                }
                return true;
            } catch (Exception ex) {
                SetStatus("保存整机模板失败");
                AppMessageBox.Show(this, ex.Message, "保存整机模板失败", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return false;
            }
        }
    }

    /// <summary>
    /// Loads a whole-machine template into the HOST editor after the scope check and user
    /// confirmation. Nothing is sent to the MCU.
    /// </summary>
    private void ReadProjectFromBackend() {
        if (!ConfirmEditorReplacement()) return;
        HostProgramTemplateStore client;
        if (!TryCreateHostTemplateStore(out client)) return;
        using (client) {
            try {
                using (var dialog = new ProgramTemplateSelectionDialog(client, WholeMachineTemplateScope, "从数据库加载整机模板")) {
                    if (dialog.ShowDialog(this) != DialogResult.OK || dialog.SelectedTemplate == null) return;
                    var template = dialog.SelectedTemplate;
                    EnsureTemplateScope(template, WholeMachineTemplateScope, "整机模板");
                    var model = ResolveTemplateProgramModel(template);
                    if (model == null) {
                        throw new InvalidDataException("本机模板格式无效。");
                    }
                    // The full-visual note is used only when pixel-pulse ratio, ROI and affine
                    // calibration are all present. If any one is missing, the text says the
                    // current visual calibration is kept.
                    var visualNote = model.PixelPulseRatio != null && model.RoiConfiguration != null && model.AffineCalibration != null
                        ? "，以及像素脉冲比例、ROI 和仿射标定"
                        : "；这是旧版模板，不含完整视觉校准，当前视觉校准将保持不变";
                    if (AppMessageBox.Show(this, "将模板“" + template.Name + "”载入 HOST 编辑区。\r\n这会替换任务 Slot 0–10、函数/备注、点阵、数据字典和全部 MCU 系统参数" + visualNote + "，但不会自动下载到 MCU。是否继续？", "加载整机模板", MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) != DialogResult.Yes) return;
                    LoadProgramFileModel(model);
                    SetStatus("已从数据库加载整机模板“" + template.Name + "”；尚未下载到 MCU");
                }
            } catch (Exception ex) {
                SetStatus("加载整机模板失败");
                AppMessageBox.Show(this, ex.Message, "加载整机模板失败", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
    }

    /// <summary>
    /// Opens a whole-machine template without prompting. After loading the model it applies the
    /// configuration-mode UI lock and accepts the save baseline. Errors are shown to the user and
    /// not rethrown.
    /// </summary>
    private void LoadWholeMachineTemplateWorkspace(HostProgramTemplate template) {
        try {
            EnsureTemplateScope(template, WholeMachineTemplateScope, "整机模板");
            var model = ResolveTemplateProgramModel(template);
            if (model == null) throw new InvalidDataException("本机模板格式无效。");
            LoadProgramFileModel(model);
            ApplyConfigurationModeUiLock();
            AcceptTemplateSaveBaseline();
            SetEditorSaveStatus("已载入整机模板“" + template.Name + "”");
            SetStatus("已打开整机模板“" + template.Name + "”；当前窗口未连接 MCU");
        } catch (Exception ex) {
            SetStatus("打开整机模板失败");
            AppMessageBox.Show(this, ex.Message, "打开整机模板失败", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    /// <summary>
    /// Matching is case-insensitive and includes fields. It can return null, for example when the
    /// stored JSON is a literal null.
    /// </summary>
    private static ProgramFileModel? DeserializeTemplate(HostProgramTemplate template) {
        var rawJson = template.Data.GetRawText();
        return JsonSerializer.Deserialize<ProgramFileModel>(rawJson, new JsonSerializerOptions { PropertyNameCaseInsensitive = true, IncludeFields = true });
    }
    /// <summary>
    /// Scope is compared ordinally and case-sensitively. A mismatch throws InvalidDataException,
    /// which each caller's catch shows to the user.
    /// </summary>
    private static void EnsureTemplateScope(HostProgramTemplate template, string expectedScope, string expectedDisplayName) {
        if (!string.Equals(template.Scope, expectedScope, StringComparison.Ordinal))
            throw new InvalidDataException($"数据库模板类型不匹配：当前操作只能加载{expectedDisplayName}，实际记录类型为 {template.Scope}。");
    }
}
}
