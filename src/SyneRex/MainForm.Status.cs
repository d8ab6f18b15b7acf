using System.Globalization;

namespace SyneRex;

// Status bar, connection time, IO monitor gates and the operation panel's two-state buttons of
// the controller window.
public partial class MainForm
{
    #region Status bar

    /// <summary>Status events come from the transport's threads too: those are posted to the window.</summary>
    private void SetStatus(string text)
    {
        if (InvokeRequired)
        {
            RunOnUi(() => SetStatus(text));
            return;
        }
        SetStatusWithSummary(text, CompactStatusText(text));
    }

    /// <summary>A heartbeat after a drop replaces the disconnected status that the drop left.</summary>
    private void ClearStaleDisconnectedStatus()
    {
        if (tsLblStatus.Text == "Link OFF" || tsLblStatus.Text == CompactStatusText(StartupText("机器已断开", "Machine disconnected")))
            SetStatus(StartupText("机器连接成功", "Machine connected"));
    }

    /// <summary>The first line goes to the status bar, the whole result to the result window.</summary>
    private void SetTestPrecisionResultStatus(string text)
    {
        tsLblTestPrecisionResult.Text = text.Split('\n')[0].Trim();
        tsLblTestPrecisionResult.ToolTipText = text;
        tsLblTestPrecisionResult.Visible = true;
        ShowTestPrecisionResultWindow(text);
    }

    private void HideTestPrecisionResultStatus()
    {
        tsLblTestPrecisionResult.Visible = false;
        tsLblTestPrecisionResult.Text = string.Empty;
        tsLblTestPrecisionResult.ToolTipText = string.Empty;
    }

    #endregion

    #region Start-up read

    private void UpdateStartupLoadProgress(string stage, int percent, string? detail = null)
    {
        if (_startupLoadProgressForm is { IsDisposed: false } progressForm)
            progressForm.SetProgress(stage, percent, detail);
    }

    private static int ScaleProgress(int start, int end, int index, int count) =>
        count <= 0 ? end : start + (end - start) * index / count;

    /// <summary>
    /// Once a connection: loads what the machine list chose to open the window with (the MCU's
    /// own data when nothing was chosen), after the MCU application answers ready.
    /// </summary>
    private void QueueStartupMcuLoad()
    {
        if (_startupMcuLoadStarted || _templateEditorMode || IsDisposed || Disposing)
            return;
        _startupMcuLoadStarted = true;
        ProgramLoadRequest request = _initialWorkspaceLoad ?? new ProgramLoadRequest(ProgramDataScope.Machine, ProgramLoadSource.Mcu);
        BeginInvoke(new Action(async () =>
        {
            _startupMcuLoadInProgress = true;
            try
            {
                await LoadWorkspaceProgramAsync(request, true);
            }
            finally
            {
                _startupMcuLoadInProgress = false;
            }
        }));
    }

    /// <summary>Reads every task and the point table again, behind the start-up progress window.</summary>
    private void RunStartupMcuLoadWithProgress()
    {
        bool workspaceLoaded = _workspaceDataLoaded;
        _workspaceDataLoaded = _startupMcuProgramsReadOk = false;
        ReadTaskEditorDataWithProgress();
        _workspaceDataLoaded = workspaceLoaded;
    }

    /// <summary>
    /// Asks the MCU application whether it is ready until it says so, says no for certain, or
    /// the wait runs out; gives up quietly when the connection or its start-up epoch changes.
    /// </summary>
    private async Task<bool> WaitForMcuApplicationReadyAsync(SerialPortManager manager, int epoch)
    {
        DateTime deadline = DateTime.UtcNow.AddMilliseconds(CMD_TIMEOUT_SET_CONFIG_MS);
        while (IsCurrentMcuStartupConnection(manager, epoch))
        {
            var (ready, inconclusive, message) = await Task.Run(manager.ProbeApplicationReadiness);
            if (!IsCurrentMcuStartupConnection(manager, epoch))
                return false;
            if (ready)
            {
                ReleaseResetTaskStopsAfterApplicationReconnect();
                return true;
            }
            if (!inconclusive || DateTime.UtcNow >= deadline)
                throw new IOException(StartupText("MCU 应用程序未就绪: ", "MCU application not ready: ") + message);
            await Task.Delay(200);
        }
        return false;
    }

    #endregion

    #region Big-endian fields

    private static uint ParseUInt32Be(byte b0, byte b1, byte b2, byte b3) => unchecked((uint)ParseInt32Be(b0, b1, b2, b3));

    private static void WriteUInt32BE(byte[] buffer, ref int offset, uint value)
    {
        buffer[offset++] = (byte)(value >> 24);
        buffer[offset++] = (byte)(value >> 16);
        buffer[offset++] = (byte)(value >> 8);
        buffer[offset++] = (byte)value;
    }

    private static void WriteInt32BE(byte[] buffer, ref int offset, int value) => WriteUInt32BE(buffer, ref offset, unchecked((uint)value));

    #endregion

    #region Connection time

    /// <summary>Shows how long heartbeats have kept coming without a gap, or "心跳: 无".</summary>
    private void RefreshConnectionDurationStatus()
    {
        TimeSpan? elapsed = serial == null
            ? null
            : _connectionDuration.GetElapsed(serial.IsPortOpen && serial.IsConnected, serial.HeartbeatTimeout);
        tsLblHeartbeat.Text = elapsed is TimeSpan duration
            ? LocalText("连接时长: ", "Connected: ") + ((int)duration.TotalHours).ToString("00", CultureInfo.InvariantCulture)
              + duration.ToString(@"\:mm\:ss", CultureInfo.InvariantCulture)
            : LocalText("心跳: 无", "Heartbeat: None");
    }

    #endregion

    #region IO monitor gates

    /// <summary>The Y outputs the connected board has (24 or 32); 24 until a board says more.</summary>
    private int GetCurrentYOutputLimit() => serial?.McuYOutputCount ?? LEGACY_Y_IO_STATUS_COUNT;

    private static bool CanUseYOutputIndex(int index, int outputCount) => index >= 0 && index < outputCount;

    /// <summary>In interpolation mode Y0-Y3 are the axis direction lines and stay read-only.</summary>
    private static bool CanManuallyOperateYOutput(int index, int outputCount, bool interpolationMode) =>
        CanUseYOutputIndex(index, outputCount) && !(interpolationMode && index <= Y_READONLY_MAX_INDEX);

    /// <summary>M0-M7 can be test-run, except M0-M3 while they take part in interpolation.</summary>
    private bool CanOperateMotorButton(int index) =>
        index >= 0 && index < motorStateButtons.Length
        && !(IsSystemMonitorInterpolationMode() && index < YDirectionAxisNames.Length);

    /// <summary>A Y button switches its output over (IO_SWITCH_TOGGLE) on the MCU.</summary>
    private void ToggleYOutput(int index)
    {
        if (!CanOperateFromMonitor($"Y{index}"))
            return;
        bool ok = serial.SendCommandSync((byte)CMD_ID_LONG.OUTPUT_6_SET, [(byte)index, IO_SWITCH_TOGGLE], CMD_TIMEOUT_MS);
        SetStatus(ok ? $"Y{index} 已切换" : $"Y{index} 切换失败: {GetSerialSyncErrorText()}");
    }

    /// <summary>An M button starts the motor's test run at its default rate, or stops it.</summary>
    private void ToggleMotorTest(int index)
    {
        if (!CanOperateFromMonitor($"M{index}"))
            return;
        bool running = motorStateButtonActive[index];
        if (running ? StopMotorDefaultTest(index) : RunMotorDefaultTest(index))
            ApplyMotorButtonState(index, !running);
    }

    private bool CanOperateFromMonitor(string target)
    {
        if (!HostAccountContext.HasPermission("MACHINE.OPERATE"))
        {
            SetStatus(LocalText($"{target} 未操作: 当前角色没有操作机器的权限", $"{target} not operated: this role may not operate the machine"));
            return false;
        }
        if (serial is null || !serial.IsPortOpen || !serial.IsConnected)
        {
            SetStatus(LocalText($"{target} 未操作: 机器未连接", $"{target} not operated: machine not connected"));
            return false;
        }
        return true;
    }

    #endregion

    #region Counters

    /// <summary>计数清零: the MCU starts the count from its current total.</summary>
    private void btnTaskPageResetCountClick()
    {
        if (!EnsureSerialConnected())
            return;
        bool ok = serial.SendCommandSync((byte)CMD_ID_LONG.RESET_COUNT, [], CMD_TIMEOUT_MS);
        SetStatus(ok ? LocalText("计数已清零", "Count reset") : LocalText("计数清零失败: ", "Count reset failed: ") + GetSerialSyncErrorText());
    }

    #endregion

    #region Operation panel two-state buttons

    /// <summary>
    /// The E-stop buttons have no AddButton line of their own. 急停/复位 is a two-state button:
    /// the first press stops everything at once and latches, the next one resets the MCU (as the
    /// farm's 急停/复位 column); on a hold-type board it is a latched toggle showing the latch.
    /// 急停/系统初始化 stops at once and then initializes, as the 更多操作 menu item of that name.
    /// </summary>
    private void BindPhysicalTwoStateButtonEvents()
    {
        AddButton("btnOperationEmergencyReset", btnPhysicalEmergencyResetClick, "急停/复位");
        AddButton("btnOperationEmergencyInitialize", () => _ = RunSystemReinitializeOperationAsync(true), "急停/系统初始化");
    }

    private void btnPhysicalEmergencyResetClick()
    {
        if (_programEmergencyResetLatched)
            btnSystemResetClick();
        else
            SendOperationEmergencyStop();
        if (btnOperationEmergencyReset is CheckBox latched)
            latched.Checked = _programEmergencyResetLatched;
    }

    /// <summary>
    /// The stop goes out as a priority command without waiting for its result (as the farm
    /// does); new runs stay blocked until a reset or an initialization clears the latch.
    /// </summary>
    private void SendOperationEmergencyStop()
    {
        if (!serial.SendCommand(1, [(byte)CMD_ID_LONG.EMERGENCY_STOP]))
        {
            SetStatus(LocalText("急停命令发送失败", "E-stop command could not be sent"));
            return;
        }
        _programEmergencyResetLatched = true;
        RequestAllProgramSlotStopStates(ProgramSlotUiState.Stopped, true);
        UpdateProgramControlButtonStates();
        SetStatus(LocalText("急停已执行，复位后才能再次运行", "E-stop executed; reset before running again"));
    }

    #endregion
}
