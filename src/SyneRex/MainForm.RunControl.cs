using System.Globalization;

namespace SyneRex;

// Run control of the controller window: the current task's run/pause/stop, the operation panel's
// run, single run, pause, resume and stop of all tasks, system reset, point set/move and the
// instruction-test buttons. Commands go through SendProgramControlCommand; the task states the
// window shows follow the heartbeats (ApplyProgramSlotStatesFromHeartbeat).
// Payloads (stubs/mcu/McuWireLayout.cs): RUN [slot, mode] (slot 0xFF: tasks 0-9, mode 1 once,
// 2 repeating), SHORT_PAUSE / RESUME [slot] or [] for all tasks, CMD_PROGRAM_STOP [slot],
// PROGRAM_STOP_ALL [], SYSTEM_RESET [], MOVE_TO [15, X BE32, Y BE32].
public partial class MainForm
{
    private const byte AllProgramSlots = 0xFF;

    #region Current task

    /// <summary>运行/暂停: a running task pauses, a paused one continues, any other starts once.</summary>
    private void btnProgramRunSingleClick()
    {
        if (_editingFunctionId >= 0 && !EnsureFunctionStandaloneDebugReady()) return;
        int slotIndex = GetProgramControlSlotIndex();
        string slotName = GetProgramControlStatusName(slotIndex);
        if (_programSlotUiStates[slotIndex] == ProgramSlotUiState.Running)
        {
            btnProgramRunPauseClick();
            return;
        }
        // Slot tests and tasks 0-9 are mutually exclusive, as for the single step.
        if (IsProgramTestSlot(slotIndex) && IsAnySystemProgramActive())
        {
            SetStatus(LocalText("0-9任务正在运行或暂停，指令测试不能运行", "Tasks 0-9 are running or paused; the instruction test cannot run"));
            return;
        }
        if (!IsProgramTestSlot(slotIndex) && IsProgramTestActive())
        {
            SetStatus(LocalText("指令测试正在运行或暂停，请先停止指令测试", "The instruction test is running or paused; stop it first"));
            return;
        }
        if (!CheckPhysicalEmergencyStopBeforeRun()) return;
        if (_programSlotUiStates[slotIndex] == ProgramSlotUiState.Paused)
        {
            if (SendProgramControlCommand(CMD_ID_LONG.RESUME, [(byte)slotIndex]))
            {
                TryMarkProgramSlotContinue(slotIndex);
                SetStatus(slotName + LocalText("继续运行", " resumed"));
            }
            else
                ReportProgramCommandFailure(slotName + "继续运行失败: ", slotName + " resume failed: ");
            return;
        }
        if (SendProgramControlCommand(CMD_ID_LONG.RUN, [(byte)slotIndex, PROGRAM_RUN_ALL_MODE_SINGLE]))
        {
            if (TryMarkProgramSlotRunning(slotIndex))
                SetStatus(slotName + LocalText("运行中", " running"));
        }
        else
            ReportProgramCommandFailure(slotName + "运行失败: ", slotName + " run failed: ");
    }

    private void btnProgramRunPauseClick()
    {
        int slotIndex = GetProgramControlSlotIndex();
        string slotName = GetProgramControlStatusName(slotIndex);
        if (_programSlotUiStates[slotIndex] != ProgramSlotUiState.Running)
        {
            SetStatus(slotName + LocalText("未在运行", " is not running"));
            return;
        }
        if (SendProgramControlCommand(CMD_ID_LONG.SHORT_PAUSE, [(byte)slotIndex]))
        {
            TryMarkProgramSlotPaused(slotIndex);
            SetStatus(slotName + LocalText("已暂停", " paused"));
        }
        else
            ReportProgramCommandFailure(slotName + "暂停失败: ", slotName + " pause failed: ");
    }

    private void btnProgramRunStopPrimaryClick()
    {
        int slotIndex = GetProgramControlSlotIndex();
        string slotName = GetProgramControlStatusName(slotIndex);
        if (SendProgramControlCommand(CMD_ID_LONG.CMD_PROGRAM_STOP, [(byte)slotIndex]))
        {
            // A running or paused task waits for the MCU to confirm the stop; any other is shown stopped.
            if (!RequestProgramSlotStopState(slotIndex, ProgramSlotUiState.Stopped, true))
                UpdateProgramSlotUiStateFromContent(slotIndex);
            UpdateProgramControlButtonStates();
            SetStatus(slotName + LocalText("已停机", " stopped"));
        }
        else
            ReportProgramCommandFailure(slotName + "停机失败: ", slotName + " stop failed: ");
    }

    #endregion

    #region All tasks (operation panel)

    private void btnPhysicalSingleRunClick() => RunAllProgramSlots(PROGRAM_RUN_ALL_MODE_SINGLE);

    private void btnPhysicalRunClick() => RunAllProgramSlots(PROGRAM_RUN_ALL_MODE_CONTINUOUS);

    /// <summary>Runs every kept task 0-9 once (单次运行) or over and over (连续运行).</summary>
    private void RunAllProgramSlots(byte mode)
    {
        if (IsProgramTestActive())
        {
            SetStatus(LocalText("指令测试正在运行或暂停，请先停止指令测试", "The instruction test is running or paused; stop it first"));
            return;
        }
        if (!CheckPhysicalEmergencyStopBeforeRun()) return;
        string action = mode == PROGRAM_RUN_ALL_MODE_SINGLE ? LocalText("单次运行", "Single run") : LocalText("连续运行", "Continuous run");
        if (!SendProgramControlCommand(CMD_ID_LONG.RUN, [AllProgramSlots, mode]))
        {
            ReportProgramCommandFailure(action + "失败: ", action + " failed: ");
            return;
        }
        int count = MarkAllProgramSlotsRunning();
        UpdateProgramControlButtonStates();
        SetStatus(action + LocalText($": {count} 个任务运行中", $": {count} task(s) running"));
    }

    private void btnPhysicalResumeClick()
    {
        if (!CheckPhysicalEmergencyStopBeforeRun()) return;
        if (!SendProgramControlCommand(CMD_ID_LONG.RESUME))
        {
            ReportProgramCommandFailure("继续运行失败: ", "Resume failed: ");
            return;
        }
        for (int slot = 0; slot < ProgramSlotCount; slot++)
            TryMarkProgramSlotContinue(slot);
        UpdateProgramControlButtonStates();
        SetStatus(LocalText("已继续运行", "Resumed"));
    }

    private void btnSystemPauseClick()
    {
        if (!SendProgramControlCommand(CMD_ID_LONG.SHORT_PAUSE))
        {
            ReportProgramCommandFailure("暂停失败: ", "Pause failed: ");
            return;
        }
        for (int slot = 0; slot < ProgramSlotCount; slot++)
            TryMarkProgramSlotPaused(slot);
        UpdateProgramControlButtonStates();
        SetStatus(LocalText("全部任务已暂停", "All tasks paused"));
    }

    /// <summary>连续运行/暂停/继续: running tasks pause, paused ones continue, otherwise all run.</summary>
    private void btnPhysicalRunPauseResumeClick()
    {
        if (_programSlotUiStates.Any(state => state == ProgramSlotUiState.Running))
            btnSystemPauseClick();
        else if (_programSlotUiStates.Any(state => state == ProgramSlotUiState.Paused))
            btnPhysicalResumeClick();
        else
            btnPhysicalRunClick();
    }

    /// <summary>暂停/继续: paused tasks continue, otherwise the running ones pause.</summary>
    private void btnPhysicalPauseResumeClick()
    {
        if (_programSlotUiStates.Any(state => state == ProgramSlotUiState.Paused))
            btnPhysicalResumeClick();
        else
            btnSystemPauseClick();
        UpdateProgramControlButtonStates();
    }

    private void btnSystemStopClick() => ExecuteSystemStop();

    /// <summary>停机: every task stops; true once the MCU confirmed the command.</summary>
    private bool ExecuteSystemStop()
    {
        if (!SendProgramControlCommand(CMD_ID_LONG.PROGRAM_STOP_ALL))
        {
            ReportProgramCommandFailure("停机失败: ", "Stop failed: ");
            return false;
        }
        RequestAllProgramSlotStopStates(ProgramSlotUiState.Stopped, true);
        UpdateProgramControlButtonStates();
        SetStatus(LocalText("已停机，全部任务已停止", "Stopped; all tasks stopped"));
        return true;
    }

    /// <summary>
    /// 系统复位: the MCU restarts. Refused while tasks run or are paused and while an
    /// initialization runs; the result (command 38) and the MCU's reset notice do the rest.
    /// </summary>
    private void btnSystemResetClick()
    {
        if (_systemReinitializeInFlight)
        {
            ReportSystemInitializeBlocked("系统初始化正在执行，请等待完成后再操作。");
            return;
        }
        if (!CheckHomeTasksStopped()) return;
        if (SendProgramControlCommand(CMD_ID_LONG.SYSTEM_RESET))
            SetStatus(LocalText("系统复位命令已执行，MCU 正在重启", "System reset executed; the MCU is restarting"));
        else
            ReportProgramCommandFailure("系统复位失败: ", "System reset failed: ");
    }

    #endregion

    #region Points

    /// <summary>设为当前点: the machine's position goes into the selected point row.</summary>
    private void btnProgramSetCurrentPointClick()
    {
        DataGridViewRow? row = dgvProgramPoints.CurrentRow;
        if (row == null || row.IsNewRow)
        {
            AppMessageBox.Show(LocalText("请先选择任务点", "Select a task point first"));
            return;
        }
        // A cell still being edited would otherwise commit its text over the position.
        CommitProgramGridEdit(dgvProgramPoints);
        row.Cells[colProgramPointX.Name].Value = machinePos.X.ToString(CultureInfo.InvariantCulture);
        row.Cells[colProgramPointY.Name].Value = machinePos.Y.ToString(CultureInfo.InvariantCulture);
        row.Cells[colProgramPointZ.Name].Value = machinePos.Z.ToString(CultureInfo.InvariantCulture);
        row.Cells[colProgramPointR.Name].Value = machinePos.R.ToString(CultureInfo.InvariantCulture);
        SetStatus(LocalText($"P{row.Index} 已设为当前位置", $"P{row.Index} set to the current position"));
    }

    /// <summary>移动到选中点: X and Y move to the selected point (the move-to command of 定位到当前ROI).</summary>
    private void btnProgramMoveToSelectedPointClick()
    {
        DataGridViewRow? row = dgvProgramPoints.CurrentRow;
        if (row == null || row.IsNewRow)
        {
            AppMessageBox.Show(LocalText("请先选择任务点", "Select a task point first"));
            return;
        }
        int x = ParseProgramPointCell(row.Cells[colProgramPointX.Name].Value);
        int y = ParseProgramPointCell(row.Cells[colProgramPointY.Name].Value);
        byte[] payload = new byte[9];
        int offset = 0;
        payload[offset++] = 15;
        WriteInt32BE(payload, ref offset, x);
        WriteInt32BE(payload, ref offset, y);
        if (SendProgramControlCommand(CMD_ID_LONG.MOVE_TO, payload))
            SetStatus(LocalText($"正在移动到 P{row.Index} ({x}, {y})", $"Moving to P{row.Index} ({x}, {y})"));
        else
            ReportProgramCommandFailure("移动失败: ", "Move failed: ");
    }

    #endregion

    /// <summary>
    /// A refused or failed command: the MCU's reason, the link's lock or busy state. With the link
    /// down SendProgramControlCommand has already said so.
    /// </summary>
    private void ReportProgramCommandFailure(string zh, string en)
    {
        if (serial is { IsPortOpen: true, IsConnected: true })
            SetStatus(LocalText(zh, en) + GetSerialSyncErrorText());
    }

    /// <summary>The instruction-test group's buttons (task slot 10).</summary>
    private void BindInstructionTestButtons()
    {
        AddButton("btnInstructionTestRead", btnInstructionTestReadClick, "从MCU读取");
        AddButton("btnInstructionTestDownload", btnInstructionTestDownloadClick, "下载");
        AddButton("btnInstructionTestLoadLocal", btnInstructionTestLoadLocalClick, "加载任务模板");
        AddButton("btnInstructionTestSaveLocal", btnInstructionTestSaveLocalClick, "保存任务模板");
        AddButton("btnInstructionTestInsert", btnInstructionTestInsertClick, "插入");
        AddButton("btnInstructionTestDelete", btnInstructionTestDeleteClick, "删除");
        AddButton("btnInstructionTestUp", btnInstructionTestUpClick, "上移");
        AddButton("btnInstructionTestDown", btnInstructionTestDownClick, "下移");
        AddButton("btnInstructionTestRun", btnInstructionTestRunClick, "运行");
        AddButton("btnInstructionTestStep", btnInstructionTestStepClick, "单步");
        AddButton("btnInstructionTestPause", btnInstructionTestPauseClick, "暂停");
        AddButton("btnInstructionTestResume", btnInstructionTestResumeClick, "继续");
        AddButton("btnInstructionTestStop", btnInstructionTestStopClick, "停止");
    }
}
