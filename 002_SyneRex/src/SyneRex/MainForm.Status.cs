using System.Globalization;

namespace SyneRex;

// Status bar, connection time, IO monitor gates and the operation panel's two-state buttons of
// the controller window.
public partial class MainForm
{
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
