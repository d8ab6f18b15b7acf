/*
 * Fills the program-step parameter grid for one selected step. The method records the step in
 * _programParamGridContext, then switches on its Type string and adds one editor row per
 * parameter, in the order the rows should appear. Each row gets a label, localized through
 * LocalText or T or given as the raw key, and the key it stands for in the step. Most rows also
 * take a current value read by ProgramModelValue, with a literal passed after the key. Combo rows
 * also get an option list built here from fixed arrays, counts, other helpers or the active
 * program slot.
 */
using System.Windows.Forms;

namespace SyneRex;

public partial class MainForm
{
    /// <summary>
    /// Rows are appended in call order, so reordering the calls inside a case reorders the grid.
    /// The case labels are exact, case-sensitive matches against model.Type.
    /// </summary>
    private void AddProgramParamRowsForModel(ProgramOperationRowModel model)
    {
        // Set before any row is added, so it already names this step while the rows below are
        // built. It stays set even when no case matches.
        _programParamGridContext.model = model;
        // There is no default branch, so a Type that matches none of these labels gets no rows
        // from this method.
        switch (model.Type)
        {
            case "END":
                // END has only a description row. The two-argument call passes no separate key.
                AddProgramParamRow(LocalText("说明", "Description"), LocalText("任务结束", "Task End"));
                break;

            case "SYSTEM_INITIALIZE":
                // The text is chosen from IsMultiAxisInterpolationMode each time the grid is
                // built, so the description follows the current mode whenever the step is shown
                // again.
                AddProgramParamRow(LocalText("说明", "Description"), IsMultiAxisInterpolationMode()
                    ? LocalText("停止全部任务，执行多轴回零并恢复系统启动状态", "Stop all tasks, home all axes, + restore startup state")
                    : LocalText("停止全部任务和电机，复位IO、变量及任务运行状态", "Stop all tasks + motors, then reset IO, variables, + task runtime"));
                break;

            case "TEST_PRECISION":
                AddProgramParamRow(LocalText("说明", "Description"), LocalText("电机回零后按Test脉冲数量往返指定次数并统计误差", "Home one motor, move by the test pulse count repeatedly, + measure error"));
                // In multi-axis interpolation mode the targets are the four axes X, Y, Z and R,
                // with X as the literal. Otherwise they are the eight motors M0 through M7 from
                // Enumerable.Range(0, 8), with M0. The stored value passes through
                // GetTestPrecisionTargetDisplayValue before it is shown.
                AddProgramParamCombo(LocalText("轴/电机", "Axis/Motor"), "axis", GetTestPrecisionTargetDisplayValue(ProgramModelValue(model, "axis", IsMultiAxisInterpolationMode() ? "X" : "M0")),
                    IsMultiAxisInterpolationMode()
                        ? new[] { "X", "Y", "Z", "R" }
                        : Enumerable.Range(0, 8).Select(i => $"M{i}").ToArray());
                // The number is written with the invariant culture, so the row text is the same
                // whatever the machine's regional settings.
                AddProgramParamRow(LocalText("Test脉冲数量", "Test Pulse Count"), ProgramModelValue(model, "test_pulse_count", DefaultTestPrecisionPulseCount.ToString(System.Globalization.CultureInfo.InvariantCulture)), "test_pulse_count");
                // The default count is a ushort, within the unsigned 16-bit range used for this
                // parameter, 0 to 65535.
                AddProgramParamRow(LocalText("测试次数", "Test Count"), ProgramModelValue(model, "test_count", DefaultTestPrecisionCount.ToString(System.Globalization.CultureInfo.InvariantCulture)), "test_count");
                break;

            case "IO_WRITE":
                // The stored output index is turned into display text by
                // GetProgramOutputIndexDisplayValue, so it can match an entry from
                // GetProgramOutputIndexOptions.
                AddProgramParamCombo(LocalText("Y输出", "Y Output"), "io_index", GetProgramOutputIndexDisplayValue(ProgramModelValue(model, "io_index", "0")), GetProgramOutputIndexOptions().ToArray());
                // The action list is Close then Open. GetProgramIoValueDisplayValue maps the
                // stored io_value onto one of these strings.
                AddProgramParamCombo(LocalText("操作", "Action"), "io_value", GetProgramIoValueDisplayValue(ProgramModelValue(model, "io_value", "0")), new[] { LocalText("闭合", "Close"), LocalText("断开", "Open") });
                AddProgramParamRow(LocalText("延时（毫秒）", "Delay (ms)"), ProgramModelValue(model, "delay_ms", "0"), "delay_ms");
                break;

            case "DELAY_MS":
                // This is the same delay_ms key as in IO_WRITE, but with "100" after the key
                // instead of "0".
                AddProgramParamRow(LocalText("延时（毫秒）", "Delay (ms)"), ProgramModelValue(model, "delay_ms", "100"), "delay_ms");
                break;

            case "TIMER_START":
                // Timer ids run from T0 to T{ProgramTaskTimerCount - 1}. A count of 4 gives T0,
                // T1, T2 and T3.
                AddProgramParamCombo(LocalText("任务定时器", "Task Timer"), "timer_id", ProgramModelValue(model, "timer_id", "T0"),
                    Enumerable.Range(0, ProgramTaskTimerCount).Select(i => $"T{i}").ToArray());
                var timerAction = ProgramModelValue(model, "action", "START");
                // The stored action stays a raw value such as START. Both the shown value and
                // every option pass through TimerActionDisplay, so the selected text lines up with
                // one entry of the list.
                AddProgramParamCombo(LocalText("操作", "Action"), "action", TimerActionDisplay(timerAction),
                    TimerActions.Select(TimerActionDisplay).ToArray());
                AddProgramParamRow(LocalText("预设时间（毫秒）", "Preset (ms)"), ProgramModelValue(model, "preset_ms", "1000"), "preset_ms");
                // This is called only after all three timer rows have been added for this step.
                UpdateTaskTimerParameterVisibility(model);
                break;

            case "MOVE_POINT_ID":
                // Here point_index is a free-text row, while MOVE_RELATIVE_POINT, the safe moves
                // and PICK/PLACE use a point combo with display text.
                AddProgramParamRow("point_index", ProgramModelValue(model, "point_index", "0"));
                // Most move steps end with this compensation row. The offset variants put an ROI
                // row in its place.
                AddProgramParamCompensationIdRow();
                break;
            case "MOVE_RELATIVE_POINT":
                AddProgramParamPointCombo("point_index", GetProgramPointIndexDisplayValue(ProgramModelValue(model, "point_index", "0")), GetProgramPointIndexOptions().ToArray());
                AddProgramParamCompensationIdRow();
                break;
            case "MOVE_XYZ":
            case "MOVE_XYZR":
                // MOVE_XYZ and MOVE_XYZR share this case, so both of them show an r row.
                AddProgramParamRow("x", ProgramModelValue(model, "x", "0"));
                AddProgramParamRow("y", ProgramModelValue(model, "y", "0"));
                AddProgramParamRow("z", ProgramModelValue(model, "z", "0"));
                AddProgramParamRow("r", ProgramModelValue(model, "r", "0"));
                AddProgramParamCompensationIdRow();
                break;
            case "MOVE_XYZ_WITH_OFFSET":
                // The label comes from a T key and differs from the stored key, so point_index is
                // passed as the third argument. The same pattern is used wherever a label is not
                // its key.
                AddProgramParamRow(T("ProgramParam.MoveXYZWithOffset.PointIndex"), ProgramModelValue(model, "point_index", "0"), "point_index");
                // offset_option is limited to X, Y or XY, with XY passed after the key.
                AddProgramParamCombo(T("ProgramParam.MoveXYZWithOffset.OffsetOption"), "offset_option", ProgramModelValue(model, "offset_option", "XY"), new[] { "X", "Y", "XY" });
                AddProgramParamRequestRoiRow("roi_id", false, "0");
                break;
            case "MOVE_RELATIVE":
                // These are the same four coordinate rows and compensation row as MOVE_XYZ, kept
                // under a case of their own.
                AddProgramParamRow("x", ProgramModelValue(model, "x", "0"));
                AddProgramParamRow("y", ProgramModelValue(model, "y", "0"));
                AddProgramParamRow("z", ProgramModelValue(model, "z", "0"));
                AddProgramParamRow("r", ProgramModelValue(model, "r", "0"));
                AddProgramParamCompensationIdRow();
                break;
            case "SAFE_MOVE_POINT":
            case "SAFE_MOVE_RELATIVE_POINT":
                AddProgramParamPointCombo("point_index", GetProgramPointIndexDisplayValue(ProgramModelValue(model, "point_index", "0")), GetProgramPointIndexOptions().ToArray());
                // The literal for safe_z is 0 written with the invariant culture, which gives the
                // text "0".
                AddProgramParamRow("safe_z", ProgramModelValue(model, "safe_z", 0.ToString(System.Globalization.CultureInfo.InvariantCulture)));
                AddProgramParamCompensationIdRow();
                break;
            // The offset variant adds an ROI id and no compensation id, unlike the plain safe
            // moves above.
            case "SAFE_MOVE_POINT_WITH_OFFSET":
                AddProgramParamPointCombo("point_index", GetProgramPointIndexDisplayValue(ProgramModelValue(model, "point_index", "0")), GetProgramPointIndexOptions().ToArray());
                AddProgramParamRow("safe_z", ProgramModelValue(model, "safe_z", 0.ToString(System.Globalization.CultureInfo.InvariantCulture)));
                AddProgramParamRequestRoiRow("roi_id", false, "0");
                break;
            case "SAFE_MOVE_XYZR":
            case "SAFE_MOVE_RELATIVE":
                // Absolute and relative safe moves share the x, y, z and r rows, plus safe_z and
                // the compensation row.
                AddProgramParamRow("x", ProgramModelValue(model, "x", "0"));
                AddProgramParamRow("y", ProgramModelValue(model, "y", "0"));
                AddProgramParamRow("z", ProgramModelValue(model, "z", "0"));
                AddProgramParamRow("r", ProgramModelValue(model, "r", "0"));
                AddProgramParamRow("safe_z", ProgramModelValue(model, "safe_z", 0.ToString(System.Globalization.CultureInfo.InvariantCulture)));
                AddProgramParamCompensationIdRow();
                break;
            case "MOVE_AXIS_ABSOLUTE":
            case "MOVE_AXIS_RELATIVE":
            case "MOVE_AXIS_ABSOLUTE_WITH_OFFSET":
                AddProgramParamCombo("axis", ProgramModelValue(model, "axis", "X"), new[] { "X", "Y", "Z", "R" });
                // Only the label depends on Type. MOVE_AXIS_RELATIVE shows Relative Coordinate,
                // and the absolute and offset variants show Target Coordinate. All three store the
                // value under pulse_count.
                AddProgramParamRow(model.Type == "MOVE_AXIS_RELATIVE" ? LocalText("相对坐标（脉冲）", "Relative Coordinate (pulses)") : LocalText("目标坐标（脉冲）", "Target Coordinate (pulses)"), ProgramModelValue(model, "pulse_count", "0"), "pulse_count");
                // The offset variant asks for an ROI id in place of the compensation id that the
                // absolute and relative variants get.
                if (model.Type == "MOVE_AXIS_ABSOLUTE_WITH_OFFSET")
                {
                    AddProgramParamRequestRoiRow("roi_id", false, "0");
                }
                else
                {
                    AddProgramParamCompensationIdRow();
                }
                break;
            case "MOVE_AXIS_ABSOLUTE_POINT":
            case "MOVE_AXIS_RELATIVE_POINT":
                // Point-based axis moves choose an axis and a saved point and have no pulse_count
                // row.
                AddProgramParamCombo("axis", ProgramModelValue(model, "axis", "X"), new[] { "X", "Y", "Z", "R" });
                AddProgramParamPointCombo("point_index", GetProgramPointIndexDisplayValue(ProgramModelValue(model, "point_index", "0")), GetProgramPointIndexOptions().ToArray());
                AddProgramParamCompensationIdRow();
                break;
            case "ARC_XY":
                AddProgramParamRow("x", ProgramModelValue(model, "x", "0"));
                AddProgramParamRow("y", ProgramModelValue(model, "y", "0"));
                AddProgramParamRow("z", ProgramModelValue(model, "z", "0"));
                // The Δcx and Δcy rows store their values under the keys i and j, not under their
                // labels.
                AddProgramParamRow("Δcx", ProgramModelValue(model, "i", "0"), "i");
                AddProgramParamRow("Δcy", ProgramModelValue(model, "j", "0"), "j");
                AddProgramParamCombo("direction", ProgramModelValue(model, "direction", "CW"), new[] { "CW", "CCW" });
                break;
            case "ARC_THREE_POINT_XY":
                // The three-point arc has only start, via and end coordinates, with no z or
                // direction row, unlike ARC_XY.
                AddProgramParamRow(LocalText("起点X", "Start X"), ProgramModelValue(model, "start_x", "0"), "start_x");
                AddProgramParamRow(LocalText("起点Y", "Start Y"), ProgramModelValue(model, "start_y", "0"), "start_y");
                AddProgramParamRow(LocalText("经过点X", "Via X"), ProgramModelValue(model, "via_x", "0"), "via_x");
                AddProgramParamRow(LocalText("经过点Y", "Via Y"), ProgramModelValue(model, "via_y", "0"), "via_y");
                AddProgramParamRow(LocalText("终点X", "End X"), ProgramModelValue(model, "end_x", "0"), "end_x");
                AddProgramParamRow(LocalText("终点Y", "End Y"), ProgramModelValue(model, "end_y", "0"), "end_y");
                break;
            case "CIRCLE_XY":
                AddProgramParamRow(LocalText("圆心X", "Center X"), ProgramModelValue(model, "center_x", "0"), "center_x");
                AddProgramParamRow(LocalText("圆心Y", "Center Y"), ProgramModelValue(model, "center_y", "0"), "center_y");
                // Radius has "1000" after its key, while the centre rows have "0".
                AddProgramParamRow(LocalText("半径", "Radius"), ProgramModelValue(model, "radius", "1000"), "radius");
                AddProgramParamCombo("direction", ProgramModelValue(model, "direction", "CW"), new[] { "CW", "CCW" });
                break;
            case "ELLIPSE_XY":
                AddProgramParamRow("z", ProgramModelValue(model, "z", "0"));
                AddProgramParamRow("Δcx", ProgramModelValue(model, "i", "0"), "i");
                AddProgramParamRow("Δcy", ProgramModelValue(model, "j", "0"), "j");
                AddProgramParamRow(LocalText("长半轴", "Major Radius"), ProgramModelValue(model, "major_radius", "1000"), "major_radius");
                AddProgramParamRow(LocalText("短半轴", "Minor Radius"), ProgramModelValue(model, "minor_radius", "500"), "minor_radius");
                // By its label, the entered value is the rotation angle multiplied by 1000, so
                // 1500 stands for 1.5. The key rotation_angle_x1000 keeps the same scaling.
                AddProgramParamRow(LocalText("旋转角度×1000", "Rotation Angle ×1000"), ProgramModelValue(model, "rotation_angle_x1000", "0"), "rotation_angle_x1000");
                AddProgramParamCombo("direction", ProgramModelValue(model, "direction", "CW"), new[] { "CW", "CCW" });
                break;
            case "HOME":
                // HOME defaults the home mode to "2" and RESET_AXIS to "1". The argument is the
                // default used when the step has no stored home mode.
                AddProgramParamHomeModeRow("2");
                // The first option's value is ProgramSystemDefaultParameterText, shown as DEFAULT,
                // which is also the literal for a step with no home_order of its own.
                var homeOrderItems = new List<ProgramParameterOption>
                {
                    new() { Value = ProgramSystemDefaultParameterText, Display = LocalText("DEFAULT 使用机器默认顺序", "DEFAULT Use machine order") }
                };
                // Each HomeResetOrders entry gets a letter by position: index 0 becomes A, index 1
                // becomes B, index 2 becomes C. The label is only shown, and the letter is the
                // option's value.
                homeOrderItems.AddRange(HomeResetOrders.Select((label, index) => new ProgramParameterOption
                {
                    Value = ((char)('A' + index)).ToString(),
                    Display = label
                }));
                // The combo is first made with a one-item list so that the row and its index
                // exist. Its value cell is swapped for a bound cell next.
                var homeOrderRow = AddProgramParamCombo(LocalText("顺序", "Order"), "home_order", ProgramModelValue(model, "home_order", ProgramSystemDefaultParameterText), new[] { ProgramSystemDefaultParameterText });
                // The new cell binds to homeOrderItems with Display as its DisplayMember and Value
                // as its ValueMember, so users see the labels while the cell value is the letter
                // or the default text. Value is set again here because a freshly created cell does
                // not carry the value given to AddProgramParamCombo.
                dgvProgramParams.Rows[homeOrderRow].Cells[colProgramParamValue.Name] = new DataGridViewComboBoxCell
                {
                    DisplayStyle = DataGridViewComboBoxDisplayStyle.DropDownButton,
                    DisplayMember = nameof(ProgramParameterOption.Display),
                    ValueMember = nameof(ProgramParameterOption.Value),
                    DataSource = homeOrderItems,
                    Value = ProgramModelValue(model, "home_order", ProgramSystemDefaultParameterText),
                    DropDownWidth = 280
                };
                break;
            case "RESET_AXIS":
                AddProgramParamCombo("axis", ProgramModelValue(model, "axis", "X"), new[] { "X", "Y", "Z", "R" });
                AddProgramParamHomeModeRow("1");
                break;
            case "SET_MOTION_PROFILE":
                // Speed rows receive only a label and a key; no value or literal is passed from
                // here, unlike AddProgramParamRow.
                AddProgramSpeedRow(LocalText("启动速度（Hz）", "Start Rate (Hz)"), "start_rate_hz");
                AddProgramSpeedRow(LocalText("直线最高速度（Hz）", "Linear Max Rate (Hz)"), "line_rate_hz");
                AddProgramSpeedRow(LocalText("直线加速度（脉冲/s²）", "Linear Acceleration (pulse/s²)"), "line_accel_steps_s2");
                AddProgramSpeedRow(LocalText("圆弧最高速度（Hz）", "Arc Max Rate (Hz)"), "arc_rate_hz");
                AddProgramSpeedRow(LocalText("圆弧加速度（脉冲/s²）", "Arc Acceleration (pulse/s²)"), "arc_accel_steps_s2");
                AddProgramSpeedRow(LocalText("暂停减速度（脉冲/s²）", "Pause Deceleration (pulse/s²)"), "pause_decel_steps_s2");
                break;
            case "SET_HOME_PROFILE":
                AddProgramParamCombo("axis", ProgramModelValue(model, "axis", "X"), new[] { "X", "Y", "Z", "R" });
                AddProgramSpeedRow(LocalText("第一段速度（Hz）", "Stage 1 Speed (Hz)"), "stage1_rate_hz");
                AddProgramSpeedRow(LocalText("第二段速度（Hz）", "Stage 2 Speed (Hz)"), "stage2_rate_hz");
                AddProgramSpeedRow(LocalText("第三段速度（Hz）", "Stage 3 Speed (Hz)"), "stage3_rate_hz");
                AddProgramSpeedRow(LocalText("释放脉冲", "Release Pulses"), "release_pulses");
                AddProgramSpeedRow(LocalText("最大回零行程（脉冲）", "Maximum Homing Travel (pulses)"), "max_travel_pulses");
                break;
            case "SET_AXIS_RATE_LIMIT":
                AddProgramSpeedRow(LocalText("X轴速度上限（Hz）", "X Axis Rate Limit (Hz)"), "x_rate_hz");
                AddProgramSpeedRow(LocalText("Y轴速度上限（Hz）", "Y Axis Rate Limit (Hz)"), "y_rate_hz");
                AddProgramSpeedRow(LocalText("Z轴速度上限（Hz）", "Z Axis Rate Limit (Hz)"), "z_rate_hz");
                AddProgramSpeedRow(LocalText("R轴速度上限（Hz）", "R Axis Rate Limit (Hz)"), "r_rate_hz");
                break;
            case "RESTORE_TASK_DEFAULTS":
                // The group list is fixed, and ALL is both its first entry and the literal.
                AddProgramParamCombo("group", ProgramModelValue(model, "group", "ALL"), new[] { "ALL", "MOTION", "HOME", "AXIS_LIMITS", "MOTOR" });
                break;

            case "SET_VAR":
                // The stored index is mapped through GetProgramVariableDisplayValue so it can
                // match an entry from GetProgramSetVariableTargetOptions.
                AddProgramParamCombo("variable_index", GetProgramVariableDisplayValue(ProgramModelValue(model, "variable_index", "0")), GetProgramSetVariableTargetOptions().ToArray());
                // assign_mode is one of =, + or -, with = as the literal.
                AddProgramParamCombo("assign_mode", ProgramModelValue(model, "assign_mode", "="), new[] { "=", "+", "-" });
                AddProgramParamRow("value", ProgramModelValue(model, "value", "0"));
                break;

            case "RUN_MOTOR":
                // Every motor case passes "4" as the motor_index literal, converted by
                // GetProgramMotorIndexEditorValue.
                AddProgramParamCombo("motor_index", GetProgramMotorIndexEditorValue(ProgramModelValue(model, "motor_index", "4")), GetProgramMotorIndexOptions().ToArray());
                // Continuous and Fixed Pulses are the two run modes. The stored run_mode is mapped
                // to display text before it is shown.
                AddProgramParamCombo(LocalText("运行模式", "Run Mode"), "run_mode", GetProgramRunMotorModeDisplayValue(ProgramModelValue(model, "run_mode", ProgramRunMotorModeContinuous)), new[] { LocalText(ProgramRunMotorModeContinuousText, "Continuous"), LocalText(ProgramRunMotorModeFixedPulsesText, "Fixed Pulses") });
                AddProgramParamRow("pulse_count", ProgramModelValue(model, "pulse_count", "0"));
                AddProgramParamRow("acceleration_steps_s2", ProgramModelValue(model, "acceleration_steps_s2", ProgramRunMotorDefaultAccelerationStepsS2.ToString(System.Globalization.CultureInfo.InvariantCulture)));
                break;

            case "SET_MOTOR_SPEED":
                AddProgramParamCombo("motor_index", GetProgramMotorIndexEditorValue(ProgramModelValue(model, "motor_index", "4")), GetProgramMotorIndexOptions().ToArray());
                AddProgramSpeedRow("speed_hz", "speed_hz");
                break;
            // STOP_MOTOR and MOTOR_STOP share these rows. deceleration_steps_s2 has 32000 written
            // with the invariant culture, the text "32000".
            case "STOP_MOTOR":
            case "MOTOR_STOP":
                AddProgramParamCombo("motor_index", GetProgramMotorIndexEditorValue(ProgramModelValue(model, "motor_index", "4")), GetProgramMotorIndexOptions().ToArray());
                AddProgramParamRow("deceleration_steps_s2", ProgramModelValue(model, "deceleration_steps_s2", 32000.ToString(System.Globalization.CultureInfo.InvariantCulture)));
                break;

            case "SET_MOTOR_DIRECTION":
                AddProgramParamCombo("motor_index", GetProgramMotorIndexEditorValue(ProgramModelValue(model, "motor_index", "4")), GetProgramMotorIndexOptions().ToArray());
                // Here direction is the text 0 or 1, not CW/CCW as in the arc and circle steps.
                AddProgramParamCombo("direction", ProgramModelValue(model, "direction", "0"), new[] { "0", "1" });
                break;
            // RUN_INDEXER and INDEXER_RUN share these rows. The sensor list comes from
            // GetProgramXInputIndexOptions, not from the GetProgramInputIndexOptions used by the
            // jump and wait steps.
            case "RUN_INDEXER":
            case "INDEXER_RUN":
                AddProgramIndexerTargetRow(LocalText("对象", "Target"), "target", GetProgramIndexerTargetDisplayValue(ProgramModelValue(model, "target", "M0")), GetProgramIndexerTargetOptions().ToArray());
                AddProgramIndexerTargetRow(LocalText("感应器", "Sensor"), "input_index", GetProgramInputIndexDisplayValue(ProgramModelValue(model, "input_index", "X0")), GetProgramXInputIndexOptions().ToArray());
                break;

            case "REQUEST_ROI_OFFSET":
                AddProgramParamRequestRoiRow("roi_id", false, "0");
                break;
 
            case "OFFSET_COMPENSATION":
                AddProgramParamCombo("axis", ProgramModelValue(model, "axis", "X"), new[] { "X", "Y", "Z", "R" });
                // OFFSET_COMPENSATION pairs an axis with an ROI id and has no coordinate rows.
                AddProgramParamRequestRoiRow("roi_id", false, "0");
                break;
            case "PICK":
                // PICK and PLACE build the same five rows. They differ only in the io_value
                // literal, "0" here and "1" for PLACE, and in the delay constant,
                // DefaultPickIoCloseDelayMs here and DefaultPickIoOpenDelayMs for PLACE.
                AddProgramParamPointCombo("point_index", GetProgramPointIndexDisplayValue(ProgramModelValue(model, "point_index", "0")), GetProgramPointIndexOptions().ToArray());
                AddProgramParamRow("safe_z", ProgramModelValue(model, "safe_z", DefaultPickSafeZ.ToString(System.Globalization.CultureInfo.InvariantCulture)));
                AddProgramParamCombo(LocalText("Y输出", "Y Output"), "io_index", GetProgramOutputIndexDisplayValue(ProgramModelValue(model, "io_index", DefaultPickIoIndex.ToString(System.Globalization.CultureInfo.InvariantCulture))), GetProgramOutputIndexOptions().ToArray());
                AddProgramParamCombo(LocalText("IO状态", "IO State"), "io_value", GetProgramIoValueDisplayValue(ProgramModelValue(model, "io_value", "0")), new[] { LocalText("闭合", "Close"), LocalText("断开", "Open") });
                AddProgramParamRow(LocalText("IO延时ms", "IO Delay ms"), ProgramModelValue(model, "io_delay_ms", DefaultPickIoCloseDelayMs.ToString(System.Globalization.CultureInfo.InvariantCulture)), "io_delay_ms");
                break;
            case "PLACE":
                AddProgramParamPointCombo("point_index", GetProgramPointIndexDisplayValue(ProgramModelValue(model, "point_index", "0")), GetProgramPointIndexOptions().ToArray());
                AddProgramParamRow("safe_z", ProgramModelValue(model, "safe_z", DefaultPickSafeZ.ToString(System.Globalization.CultureInfo.InvariantCulture)));
                AddProgramParamCombo(LocalText("Y输出", "Y Output"), "io_index", GetProgramOutputIndexDisplayValue(ProgramModelValue(model, "io_index", DefaultPickIoIndex.ToString(System.Globalization.CultureInfo.InvariantCulture))), GetProgramOutputIndexOptions().ToArray());
                AddProgramParamCombo(LocalText("IO状态", "IO State"), "io_value", GetProgramIoValueDisplayValue(ProgramModelValue(model, "io_value", "1")), new[] { LocalText("闭合", "Close"), LocalText("断开", "Open") });
                AddProgramParamRow(LocalText("IO延时ms", "IO Delay ms"), ProgramModelValue(model, "io_delay_ms", DefaultPickIoOpenDelayMs.ToString(System.Globalization.CultureInfo.InvariantCulture)), "io_delay_ms");
                break;
            case "JUMP":
                // JUMP passes an empty string to GetProgramJumpTargetMark and false to
                // GetCurrentProgramJumpMarkOptions. JUMP_IF_INPUT passes
                // ProgramJumpTargetCurrentRowText and true. Both store the mark under the key
                // ProgramJumpTargetMarkParameter.
                AddProgramParamCombo(LocalText("目标 Mark", "Target Mark"), ProgramJumpTargetMarkParameter, GetProgramJumpTargetMark(model, ""), GetCurrentProgramJumpMarkOptions(false));
                break;
            case "CALL_FUNCTION":
                // Options are the function ids of the active program slot, sorted ascending and
                // written with the invariant culture, so ids 3 and 1 give 1 then 3. DefaultIfEmpty
                // keeps the list from being empty: with no functions it holds only 0, the same as
                // the literal. _activeProgramIndex must be a valid index into _programSlots.
                AddProgramParamCombo(LocalText("函数", "Function"), "function_id",
                    ProgramModelValue(model, "function_id", "0"),
                    _programSlots[_activeProgramIndex].Functions
                        .OrderBy(item => item.FunctionId)
                        .Select(item => item.FunctionId.ToString(System.Globalization.CultureInfo.InvariantCulture))
                        .DefaultIfEmpty("0")
                        .ToArray());
                break;
            case "JUMP_IF_INPUT":
                AddProgramIndexerTargetRow(T("ProgramParam.JumpIf.Value1"), "input_index",
                    GetProgramInputIndexDisplayValue(ProgramModelValue(model, "input_index", "X0")),
                    GetProgramInputIndexOptions().ToArray());
                // The second operand is either another input or the Manual Input entry appended
                // after the same input list. GetJumpIfInputValue2EditorValue works out from the
                // model which of these the row shows.
                AddProgramIndexerTargetRow(T("ProgramParam.JumpIf.Value2"), "compare_source", GetJumpIfInputValue2EditorValue(model),
                    GetProgramInputIndexOptions().Concat(new[] { LocalText(ProgramJumpIfManualValueText, "Manual Input") }).ToArray());
                // There are six comparison operators, with = first and also passed as the literal.
                AddProgramParamCombo(T("ProgramParam.JumpIf.Condition"), "condition", ProgramModelValue(model, "condition", "="), new[] { "=", "<>", "<", ">", "<=", ">=" });
                AddProgramParamCombo(T("ProgramParam.JumpIf.Target"), ProgramJumpTargetMarkParameter, GetProgramJumpTargetMark(model, ProgramJumpTargetCurrentRowText), GetCurrentProgramJumpMarkOptions(true));
                break;
            case "WAIT_FOR_SIGNAL":
                // The first three rows repeat JUMP_IF_INPUT's operands and condition. A timeout
                // and its outcome take the place of the jump target.
                AddProgramIndexerTargetRow(T("ProgramParam.JumpIf.Value1"), "input_index",
                    GetProgramInputIndexDisplayValue(ProgramModelValue(model, "input_index", "X0")),
                    GetProgramInputIndexOptions().ToArray());
                AddProgramIndexerTargetRow(T("ProgramParam.JumpIf.Value2"), "compare_source", GetJumpIfInputValue2EditorValue(model),
                    GetProgramInputIndexOptions().Concat(new[] { LocalText(ProgramJumpIfManualValueText, "Manual Input") }).ToArray());
                AddProgramParamCombo(T("ProgramParam.JumpIf.Condition"), "condition", ProgramModelValue(model, "condition", "="), new[] { "=", "<>", "<", ">", "<=", ">=" });
                AddProgramParamRow(LocalText("超时(ms)", "Timeout (ms)"), ProgramModelValue(model, "timeout_ms", "0"), "timeout_ms");
                // Timeout outputs start at index 4. Enumerable.Range(4, limit - 4) yields indices
                // 4 to limit - 1, so a limit of 16 lists No Output plus 12 outputs, and a limit of
                // 4 lists only No Output. A limit below 4 makes the count negative and
                // Enumerable.Range throws ArgumentOutOfRangeException.
                AddProgramParamCombo(LocalText("超时输出", "Timeout Output"), "timeout_output",
                    GetSignalWaitOutputDisplayValue(ProgramModelValue(model, "timeout_output", "4")),
                    new[] { LocalText("无输出", "No Output") }
                        .Concat(Enumerable.Range(4, GetCurrentYOutputLimit() - 4).Select(GetProgramOutputIndexDisplayText))
                        .ToArray());
                // The stored code is mapped through GetErrorCodeDisplayValue to match an entry
                // from GetErrorCodeOptions, with string.Empty passed after the key.
                AddProgramParamCombo(LocalText("错误码", "Error Code"), "timeout_error_code",
                    GetErrorCodeDisplayValue(ProgramModelValue(model, "timeout_error_code", string.Empty)),
                    GetErrorCodeOptions());
                break;
        }
    }

}
