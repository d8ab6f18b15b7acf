/*
 * Supplies hint text for the program parameter grid, filters what can be typed into it, and writes
 * edited values back into the operation model of the program row being edited. The grid's
 * dirty-state, value-changed and end-edit events all lead to SyncProgramParamsFromGrid, which
 * copies every parameter row into a clone of the model, rejects the edit if it would newly break
 * M0-M3 compatibility, and otherwise replaces the model's parameters. _programUiLoading and
 * _programParamGridRefreshing silence these handlers while the grid is being filled, and
 * _programParamTextSanitizing stops the digit filter from reacting to its own text changes. For
 * operations accepted by IsSignalComparisonOperation, the compare_source row gets digit-only
 * editing so a typed number can stand as a manual compare value.
 */
using System.ComponentModel;
using System.Globalization;
using System.Text;

namespace SyneRex;

public partial class MainForm
{
    /// <summary>
    /// Returns localized hint text for one parameter row, chosen by key and, for some keys, by
    /// operation type; an empty string means no hint. The order of checks matters:
    /// WAIT_FOR_SIGNAL's own timeout keys come first, then description rows, then the arc family's
    /// meanings, then the shared table.
    /// </summary>
    private string GetProgramParameterDescription(string opType, string key, string displayName)
    {
        // Only the three timeout keys get WAIT_FOR_SIGNAL-specific text; every other key of this
        // operation falls through below.
        if (opType == "WAIT_FOR_SIGNAL")
        {
            if (key == "timeout_error_code")
            {
                return LocalText("必选。请先在数据字典定义用户错误码；超时上报此码并暂停全部任务。", "Required. Define a user error code in the data dictionary; timeout reports it and pauses all tasks.");
            }
            if (key == "timeout_ms")
            {
                return LocalText("0 表示不限时；超时暂停所有任务，继续后重新检测并计时。", "0 means no timeout. Timeout pauses all tasks; Continue rechecks and restarts timing.");
            }
            if (key == "timeout_output")
            {
                return LocalText("无输出只暂停并通知；选择 Y 输出时，超时保持，继续、停止或复位后清除。", "No Output pauses and notifies only. A selected Y output is held on timeout and cleared on Continue, Stop or Reset.");
            }
            // From here on the remaining keys are looked up as if the operation were
            // JUMP_IF_INPUT. In the shared table, opType only affects compensation_id, speed_hz,
            // roi_id and pulse_count, and none of those branches name JUMP_IF_INPUT, so those keys
            // get their default text.
            opType = "JUMP_IF_INPUT";
        }

        // Description rows are matched by display name in either language and get no hint,
        // whatever their key.
        if (displayName is "说明" or "Description")
        {
            return string.Empty;
        }

        // For these four operations a key means something different: "x" is the end X rather than
        // a plain coordinate. Keys outside this list return an empty hint instead of falling back
        // to the shared table, so for ARC_XY "speed_hz" yields nothing.
        if (opType is "ARC_XY" or "ARC_THREE_POINT_XY" or "CIRCLE_XY" or "ELLIPSE_XY")
        {
            return key switch
            {
                "x" => LocalText("终点X", "End X"),
                "y" => LocalText("终点Y", "End Y"),
                "z" => LocalText("终点Z", "End Z"),
                "i" => LocalText("圆心X偏移", "Center X Offset"),
                "j" => LocalText("圆心Y偏移", "Center Y Offset"),
                "major_radius" => LocalText("长半轴脉冲数", "Major Radius Pulses"),
                "minor_radius" => LocalText("短半轴脉冲数", "Minor Radius Pulses"),
                "rotation_angle_x1000" => LocalText("长轴相对X轴角度×1000", "Major-Axis Angle to X ×1000"),
                "start_x" => LocalText("圆弧起点X；运行时当前位置必须等于该值", "Arc start X; runtime position must match"),
                "start_y" => LocalText("圆弧起点Y；运行时当前位置必须等于该值", "Arc start Y; runtime position must match"),
                "via_x" => LocalText("圆弧经过点X", "Arc via-point X"),
                "via_y" => LocalText("圆弧经过点Y", "Arc via-point Y"),
                "end_x" => LocalText("圆弧终点X", "Arc end X"),
                "end_y" => LocalText("圆弧终点Y", "Arc end Y"),
                "center_x" => LocalText("整圆圆心X；当前位置必须在圆上", "Full-circle center X; current position must lie on the circle"),
                "center_y" => LocalText("整圆圆心Y；当前位置必须在圆上", "Full-circle center Y; current position must lie on the circle"),
                "radius" => LocalText("整圆半径（脉冲）", "Full-circle radius in pulses"),
                "direction" => LocalText("插补方向", "Interpolation Direction"),
                _ => string.Empty
            };
        }

        // Shared hint table. A few entries depend on opType: speed_hz reads as motor speed only
        // for SET_MOTOR_SPEED, and pulse_count is a target coordinate for MOVE_AXIS_ABSOLUTE, a
        // signed offset for MOVE_AXIS_RELATIVE, and a fixed count otherwise.
        return key switch
        {
            "x" => LocalText("X坐标", "X Coordinate"),
            "y" => LocalText("Y坐标", "Y Coordinate"),
            "z" => LocalText("Z坐标", "Z Coordinate"),
            "r" => LocalText("R角度", "R Angle"),
            "safe_z" => LocalText("Z安全高度", "Safe Z Height"),
            "io_index" => LocalText("Y输出编号", "Y Output ID"),
            "io_value" => LocalText("输出状态", "Output State"),
            "io_open_delay_ms" => LocalText("IO打开后延时毫秒", "Delay After IO Open ms"),
            "io_close_delay_ms" => LocalText("IO关闭后延时毫秒", "Delay After IO Close ms"),
            "delay_ms" => LocalText("延时毫秒", "Delay ms"),
            "timer_id" => LocalText("本任务私有的 T0-T3", "Private T0-T3 of this task"),
            "preset_ms" => LocalText("启动时清零并设置超时值，范围1-2147483647毫秒", "Clears on start + sets timeout; range 1-2147483647 ms"),
            "point_index" => LocalText("点位编号", "Point ID"),
            "axis_mask" => LocalText("轴选择", "Axis Selection"),
            "axis" => LocalText("轴选择，可选X/Y/Z/R", "Axis selection; choose X/Y/Z/R"),
            "compensation_id" => opType is "MOVE_AXIS_ABSOLUTE" or "MOVE_AXIS_RELATIVE" or "MOVE_AXIS_ABSOLUTE_POINT" or "MOVE_AXIS_RELATIVE_POINT"
                ? LocalText("补偿ID是最后一个参数；只补偿所选运动轴的Offset", "Offset ID is the final parameter; only the selected motion axis is compensated")
                : T("ProgramParam.CompensationId.Description"),
            "home_mode" => LocalText("1=单段回零，2=三段回零", "1=Single-stage home, 2=Three-stage home"),
            "home_order" => LocalText("DEFAULT 使用机器默认顺序；A-I 指定本条指令的复位顺序", "DEFAULT uses the machine order; A-I selects this instruction's homing order"),
            "stage1_rate_hz" => LocalText(
                $"第一段快速寻找原点速度（1-{ProgramHomeMaxSpeedHz} Hz）；单段回零也使用此参数；可选择系统默认或使用当前值",
                $"Stage 1 fast home-search speed (1-{ProgramHomeMaxSpeedHz} Hz); single-stage homing also uses this parameter; System Default and Use Current are selectable"),
            "stage2_rate_hz" => LocalText(
                $"第二段离开原点开关速度（1-{ProgramHomeMaxSpeedHz} Hz）；可选择系统默认或使用当前值",
                $"Stage 2 speed while moving away from the home switch (1-{ProgramHomeMaxSpeedHz} Hz); System Default and Use Current are selectable"),
            "stage3_rate_hz" => LocalText(
                $"第三段低速再次贴近原点速度（1-{ProgramHomeMaxSpeedHz} Hz）；可选择系统默认或使用当前值",
                $"Stage 3 low-speed final approach to home (1-{ProgramHomeMaxSpeedHz} Hz); System Default and Use Current are selectable"),
            "speed_hz" => opType == "SET_MOTOR_SPEED" ? LocalText("电机速度Hz", "Motor Speed Hz") : LocalText("直线最高速度Hz", "Line Max Speed Hz"),
            "accel_steps_s2" => LocalText("直线加速度(pulse/s2)", "Line Acceleration pulse/s2"),
            "acceleration_steps_s2" => LocalText("电机加速度(pulse/s2)，0=立即到速", "Motor Acceleration pulse/s2; 0=immediate"),
            "deceleration_steps_s2" => LocalText("电机减速度(pulse/s2)，0=立即停止", "Motor Deceleration pulse/s2; 0=immediate stop"),
            "arc_speed_hz" => LocalText("圆弧最高速度Hz", "Arc Max Speed Hz"),
            "arc_accel_steps_s2" => LocalText("圆弧加速度(pulse/s2)", "Arc Acceleration pulse/s2"),
            "variable_index" => LocalText("变量编号", "Variable ID"),
            "assign_mode" => LocalText("赋值方式", "Assign Mode"),
            "value" => LocalText("数值", "Value"),
            "motor_index" => LocalText("电机编号", "Motor ID"),
            "direction" => LocalText("方向", "Direction"),
            "test_pulse_count" => LocalText("Test脉冲数量", "Test Pulse Count"),
            "test_count" => LocalText("测试次数(1-100)", "Test Count (1-100)"),
            "station_count" => LocalText("工位数", "Station Count"),
            "roi_id" => opType is "MOVE_AXIS_ABSOLUTE_WITH_OFFSET" or "OFFSET_COMPENSATION"
                ? LocalText("补偿ID（0-7），只补偿所选运动轴", "Offset ID (0-7); only the selected motion axis is compensated")
                : LocalText("补偿ID（MCU偏移数组下标，0-7）", "Offset ID (MCU offset-array index, 0-7)"),
            "offset_option" => LocalText("Offset轴选择(X/Y/XY)", "Offset Axis Selection (X/Y/XY)"),
            "io_delay_ms" => LocalText("IO动作后延时毫秒", "Delay After IO Action ms"),
            "run_mode" => LocalText("RUN_MOTOR运行模式", "RUN_MOTOR Run Mode"),
            "pulse_count" => opType switch
            {
                "MOVE_AXIS_ABSOLUTE" => LocalText("单轴目标坐标，必须为非负数", "Single-axis target coordinate; must be non-negative"),
                "MOVE_AXIS_RELATIVE" => LocalText("单轴相对坐标，可为正数或负数", "Single-axis relative coordinate; positive + negative values are allowed"),
                _ => LocalText("固定脉冲数量", "Fixed Pulse Count")
            },
            ProgramJumpTargetMarkParameter => LocalText("目标 Mark；下载时自动换算为当前行号", "Target Mark; resolved to the current row number when downloaded"),
            ProgramLegacyJumpTargetRowParameter => LocalText("旧版数字目标行", "Legacy Numeric Target Row"),
            "input_index" => LocalText("输入值1", "Value 1"),
            "compare_source" => LocalText("输入值2", "Value 2"),
            "condition" => LocalText("条件", "Condition"),
            "compare_value" => LocalText("比较值", "Compare Value"),
            _ => string.Empty
        };
    }

    /// <summary>
    /// Commits the edit as soon as the cell becomes dirty, so a combo selection raises
    /// CellValueChanged and is synced at once rather than only when the user leaves the cell.
    /// </summary>
    private void dgvProgramParams_CurrentCellDirtyStateChanged(object sender, EventArgs e)
    {
        if (_programUiLoading || _programParamGridRefreshing)
        {
            return;
        }
        if (dgvProgramParams.IsCurrentCellDirty)
        {
            dgvProgramParams.CommitEdit(DataGridViewDataErrorContexts.Commit);
        }
    }

    /// <summary>
    /// Each committed value change triggers a full resync of all parameter rows; a negative row
    /// index is a header and is ignored.
    /// </summary>
    private void dgvProgramParams_CellValueChanged(object sender, DataGridViewCellEventArgs e)
    {
        if (_programUiLoading || _programParamGridRefreshing)
        {
            return;
        }
        if (e.RowIndex >= 0)
        {
            SyncProgramParamsFromGrid();
        }
    }

    /// <summary>
    /// Also syncs at the end of an edit, so a text edit is captured even if no value-change event
    /// reached the sync.
    /// </summary>
    private void dgvProgramParams_CellEndEdit(object sender, DataGridViewCellEventArgs e)
    {
        if (_programUiLoading || _programParamGridRefreshing)
        {
            return;
        }
        if (e.RowIndex >= 0)
        {
            SyncProgramParamsFromGrid();
        }
    }

    /// <summary>
    /// DataGridView reuses its editing controls across cells, so every handler is removed before it
    /// is added again. Without this, handlers would pile up on each edit, and filtering meant for
    /// the compare_source row would carry over to other rows.
    /// </summary>
    private void dgvProgramParams_EditingControlShowing(object sender, DataGridViewEditingControlShowingEventArgs e)
    {
        if (e.Control is TextBox textBox)
        {
            textBox.KeyDown -= ProgramParamTextBox_KeyDown;
            textBox.KeyPress -= ProgramParamTextBox_KeyPress;
            textBox.TextChanged -= ProgramParamTextBox_TextChanged;
            // Digit filtering is attached only while the current cell is the compare_source row of
            // a signal comparison operation.
            if (IsEditingJumpIfInputValue2Row())
            {
                textBox.KeyDown += ProgramParamTextBox_KeyDown;
                textBox.KeyPress += ProgramParamTextBox_KeyPress;
                textBox.TextChanged += ProgramParamTextBox_TextChanged;
                // Cleans text that is already in the cell when the editor opens, before any key is
                // pressed.
                SanitizeProgramParamManualValueText(textBox);
            }
        }

        if (e.Control is DataGridViewComboBoxEditingControl comboBox)
        {
            comboBox.Validating -= ProgramParamComboBox_Validating;
            comboBox.DropDown -= ProgramParamComboBox_DropDown;
            comboBox.KeyDown -= ProgramParamComboBox_KeyDown;
            comboBox.KeyPress -= ProgramParamComboBox_KeyPress;
            comboBox.TextChanged -= ProgramParamComboBox_TextChanged;
            // The DropDown handler is attached for every combo cell, so widths are fitted again
            // each time the list opens.
            comboBox.DropDown += ProgramParamComboBox_DropDown;
            AdjustComboBoxDropDownWidth(comboBox);
            // Tagged cells accept free text (DropDown style) and keep it through Validating. All
            // other combo cells are limited to their list items.
            if (dgvProgramParams.CurrentCell?.Tag == EditableProgramComboCellTag)
            {
                comboBox.DropDownStyle = ComboBoxStyle.DropDown;
                comboBox.Validating += ProgramParamComboBox_Validating;
                if (IsEditingJumpIfInputValue2Row())
                {
                    comboBox.KeyDown += ProgramParamComboBox_KeyDown;
                    comboBox.KeyPress += ProgramParamComboBox_KeyPress;
                    comboBox.TextChanged += ProgramParamComboBox_TextChanged;
                }
            }
            else
            {
                comboBox.DropDownStyle = ComboBoxStyle.DropDownList;
            }
        }
    }

    /// <summary>
    /// Checked on every event rather than once, because the same editing control may later serve
    /// another cell. The source row index and the current parameter row must both be in range. The
    /// key comes from the parameter row's Tag and must equal "compare_source" exactly.
    /// </summary>
    private bool IsEditingJumpIfInputValue2Row()
    {
        if (_programParamSourceRowIndex < 0 || _programParamSourceRowIndex >= dgvProgramSequence.Rows.Count || dgvProgramParams.CurrentCell is null)
        {
            return false;
        }
        int paramRowIndex = dgvProgramParams.CurrentCell.RowIndex;
        if (paramRowIndex < 0 || paramRowIndex >= dgvProgramParams.Rows.Count)
        {
            return false;
        }
        ProgramOperationRowModel model = GetProgramOperationModel(dgvProgramSequence.Rows[_programParamSourceRowIndex]);
        string key = dgvProgramParams.Rows[paramRowIndex].Tag as string ?? string.Empty;
        return IsSignalComparisonOperation(model.Type) && string.Equals(key, "compare_source", StringComparison.Ordinal);
    }

    /// <summary>
    /// Enter commits and syncs at once. SuppressKeyPress and Handled stop the key from being
    /// processed further as an ordinary keystroke.
    /// </summary>
    private void ProgramParamTextBox_KeyDown(object sender, KeyEventArgs e)
    {
        if (!IsEditingJumpIfInputValue2Row())
        {
            return;
        }
        if (e.KeyCode == Keys.Enter)
        {
            e.SuppressKeyPress = true;
            e.Handled = true;
            CommitProgramGridEdit(dgvProgramParams);
            SyncProgramParamsFromGrid();
        }
    }

    /// <summary>
    /// Blocks any non-control character outside ASCII '0'-'9'. Control characters such as Backspace
    /// pass through, so pasted text is cleaned afterwards in TextChanged.
    /// </summary>
    private void ProgramParamTextBox_KeyPress(object sender, KeyPressEventArgs e)
    {
        if (IsEditingJumpIfInputValue2Row() && !char.IsControl(e.KeyChar))
        {
            if (e.KeyChar < '0' || e.KeyChar > '9')
            {
                e.Handled = true;
            }
        }
    }

    /// <summary>
    /// The guard flag matters because the sanitizer sets Text, which raises TextChanged again.
    /// </summary>
    private void ProgramParamTextBox_TextChanged(object sender, EventArgs e)
    {
        if (_programParamTextSanitizing || !IsEditingJumpIfInputValue2Row())
        {
            return;
        }
        if (sender is TextBox textBox)
        {
            SanitizeProgramParamManualValueText(textBox);
        }
    }

    /// <summary>
    /// While the list is open, Enter is left alone so it picks the highlighted item as usual.
    /// </summary>
    private void ProgramParamComboBox_KeyDown(object sender, KeyEventArgs e)
    {
        if (!IsEditingJumpIfInputValue2Row() || sender is not ComboBox comboBox || comboBox.DroppedDown)
        {
            return;
        }
        if (e.KeyCode == Keys.Enter)
        {
            e.SuppressKeyPress = true;
            e.Handled = true;
            CommitProgramGridEdit(dgvProgramParams);
            SyncProgramParamsFromGrid();
        }
    }

    /// <summary>
    /// Same digit-only rule as the text box, but it is skipped while the list is open so keyboard
    /// navigation of the items still works.
    /// </summary>
    private void ProgramParamComboBox_KeyPress(object sender, KeyPressEventArgs e)
    {
        if (!IsEditingJumpIfInputValue2Row() || sender is not ComboBox comboBox || comboBox.DroppedDown || char.IsControl(e.KeyChar))
        {
            return;
        }
        if (e.KeyChar < '0' || e.KeyChar > '9')
        {
            e.Handled = true;
        }
    }

    /// <summary>
    /// Text that matches a list item, or that IsJumpIfInputManualValueText accepts, is left
    /// untouched. Choosing a named source from the list is therefore never stripped down to digits.
    /// </summary>
    private void ProgramParamComboBox_TextChanged(object sender, EventArgs e)
    {
        if (_programParamTextSanitizing || !IsEditingJumpIfInputValue2Row())
        {
            return;
        }
        if (sender is ComboBox comboBox && !comboBox.DroppedDown &&
            !ComboBoxContainsText(comboBox, comboBox.Text) && !IsJumpIfInputManualValueText(comboBox.Text))
        {
            SanitizeProgramParamManualValueText(comboBox);
        }
    }

    /// <summary>
    /// Compares each item's ToString text ordinally, treating a null item as an empty string.
    /// </summary>
    private static bool ComboBoxContainsText(ComboBox comboBox, string text)
    {
        foreach (object item in comboBox.Items)
        {
            if (string.Equals(item?.ToString() ?? string.Empty, text, StringComparison.Ordinal))
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Keeps only ASCII digits and moves the caret back by the number of characters removed before
    /// it. Example: "1a23" with the caret at 3 removes one character before the caret, giving "123"
    /// with the caret at 2, still just after '2'. If nothing is removed, Text is left alone, so no
    /// extra TextChanged fires and the caret does not jump.
    /// </summary>
    private void SanitizeProgramParamManualValueText(TextBox textBox)
    {
        string text = textBox.Text;
        int selectionStart = textBox.SelectionStart;
        int removedBeforeCaret = 0;
        StringBuilder digits = new(text.Length);
        bool changed = false;
        for (int i = 0; i < text.Length; i++)
        {
            char ch = text[i];
            if (ch >= '0' && ch <= '9')
            {
                digits.Append(ch);
            }
            else
            {
                changed = true;
                if (i < selectionStart)
                {
                    removedBeforeCaret++;
                }
            }
        }
        if (!changed)
        {
            return;
        }
        // The flag is raised around the assignment so the TextChanged it causes does not re-enter,
        // and finally clears it even if setting Text throws.
        _programParamTextSanitizing = true;
        try
        {
            string sanitized = digits.ToString();
            textBox.Text = sanitized;
            // The caret is clamped between 0 and the new length.
            textBox.SelectionStart = Math.Min(Math.Max(0, selectionStart - removedBeforeCaret), sanitized.Length);
        }
        finally
        {
            _programParamTextSanitizing = false;
        }
    }

    /// <summary>
    /// Combo-box counterpart of the text-box sanitizer, using the same digit rule and the same
    /// caret arithmetic.
    /// </summary>
    private void SanitizeProgramParamManualValueText(ComboBox comboBox)
    {
        string text = comboBox.Text;
        int selectionStart = comboBox.SelectionStart;
        int removedBeforeCaret = 0;
        StringBuilder digits = new(text.Length);
        bool changed = false;
        for (int i = 0; i < text.Length; i++)
        {
            char ch = text[i];
            if (ch >= '0' && ch <= '9')
            {
                digits.Append(ch);
            }
            else
            {
                changed = true;
                if (i < selectionStart)
                {
                    removedBeforeCaret++;
                }
            }
        }
        if (!changed)
        {
            return;
        }
        _programParamTextSanitizing = true;
        try
        {
            string sanitized = digits.ToString();
            comboBox.Text = sanitized;
            comboBox.SelectionStart = Math.Min(Math.Max(0, selectionStart - removedBeforeCaret), sanitized.Length);
        }
        finally
        {
            _programParamTextSanitizing = false;
        }
    }

    /// <summary>
    /// Fits the width again on every open, since the cell's items may have changed after the editor
    /// was shown.
    /// </summary>
    private static void ProgramParamComboBox_DropDown(object? sender, EventArgs e)
    {
        if (sender is ComboBox comboBox)
        {
            AdjustComboBoxDropDownWidth(comboBox);
        }
    }

    /// <summary>
    /// The Mark column is handed to CommitProgramMarkEdit. The Label column is copied straight into
    /// the row model, with a null cell value stored as an empty string. Edits in other columns are
    /// ignored here.
    /// </summary>
    private void dgvProgramSequence_CellEndEdit(object sender, DataGridViewCellEventArgs e)
    {
        if (_programUiLoading || e.RowIndex < 0)
        {
            return;
        }
        if (e.ColumnIndex == colProgramSeqMark.Index)
        {
            CommitProgramMarkEdit(e.RowIndex);
            return;
        }
        if (e.ColumnIndex != colProgramSeqLabel.Index)
        {
            return;
        }
        DataGridViewRow row = dgvProgramSequence.Rows[e.RowIndex];
        GetProgramOperationModel(row).Label = row.Cells[colProgramSeqLabel.Name].Value?.ToString() ?? string.Empty;
    }

    /// <summary>
    /// The list width is the larger of the combo's own width and the widest item, measured as text
    /// width plus the scroll bar width plus 20 px of padding. It is then capped at the screen's
    /// working width minus 80, but never below the combo width. Example: a 120 px combo whose
    /// widest item measures 300 px, with a 17 px scroll bar, gets 337 px on a 1920 px screen.
    /// </summary>
    private static void AdjustComboBoxDropDownWidth(ComboBox comboBox)
    {
        int width = comboBox.Width;
        using Graphics graphics = comboBox.CreateGraphics();
        foreach (object item in comboBox.Items)
        {
            string text = item?.ToString() ?? string.Empty;
            int itemWidth = TextRenderer.MeasureText(graphics, text, comboBox.Font).Width + SystemInformation.VerticalScrollBarWidth + 20;
            if (itemWidth > width)
            {
                width = itemWidth;
            }
        }
        Rectangle workingArea = Screen.FromControl(comboBox).WorkingArea;
        comboBox.DropDownWidth = Math.Min(width, Math.Max(comboBox.Width, workingArea.Width - 80));
    }

    /// <summary>
    /// Free text typed into an editable combo is trimmed and added to the cell's Items before it is
    /// assigned. A combo cell whose value is missing from its Items raises DataError. Blank text
    /// leaves the cell value as it was.
    /// </summary>
    private void ProgramParamComboBox_Validating(object? sender, CancelEventArgs e)
    {
        if (sender is not DataGridViewComboBoxEditingControl comboBox)
        {
            return;
        }
        string text = comboBox.Text.Trim();
        if (string.IsNullOrEmpty(text) || dgvProgramParams.CurrentCell is not DataGridViewComboBoxCell cell)
        {
            return;
        }
        if (!cell.Items.Contains(text))
        {
            cell.Items.Add(text);
        }
        cell.Value = text;
    }

    /// <summary>
    /// For combo cells, a value missing from the list does not throw and does not block leaving the
    /// cell. Errors from other cells keep the grid's default handling.
    /// </summary>
    private void dgvProgramParams_DataError(object sender, DataGridViewDataErrorEventArgs e)
    {
        if (e.ColumnIndex >= 0 && e.RowIndex >= 0 &&
            dgvProgramParams.Rows[e.RowIndex].Cells[e.ColumnIndex] is DataGridViewComboBoxCell)
        {
            e.ThrowException = false;
            e.Cancel = false;
        }
    }

    /// <summary>
    /// The source row index must still point into the sequence grid. Every non-new parameter row is
    /// written into a clone, so a rejected edit leaves the live model untouched.
    /// </summary>
    private void SyncProgramParamsFromGrid()
    {
        if (_programUiLoading || _programParamGridRefreshing)
        {
            return;
        }
        if (_programParamSourceRowIndex < 0 || _programParamSourceRowIndex >= dgvProgramSequence.Rows.Count)
        {
            return;
        }

        DataGridViewRow sourceRow = dgvProgramSequence.Rows[_programParamSourceRowIndex];
        ProgramOperationRowModel model = GetProgramOperationModel(sourceRow);
        // Compatibility is measured before the edit, so a row that is already incompatible can
        // still be edited. Only a change from compatible to incompatible is refused.
        bool wasIncompatible = TryGetProgramModeCompatibilityReason(model, IsMultiAxisInterpolationMode(), out _);
        ProgramOperationRowModel candidate = CloneProgramOperationModel(model);

        foreach (DataGridViewRow row in dgvProgramParams.Rows)
        {
            if (row.IsNewRow)
            {
                continue;
            }
            // The key comes from the row Tag first and from the name cell second. Rows with no
            // key, or description rows, are not stored.
            string key = row.Tag as string ?? row.Cells[colProgramParamName.Name].Value?.ToString() ?? string.Empty;
            if (string.IsNullOrWhiteSpace(key) || key is "说明" or "Description")
            {
                continue;
            }
            string value = row.Cells[colProgramParamValue.Name].Value?.ToString() ?? string.Empty;
            bool isCompareSource = IsSignalComparisonOperation(model.Type) && string.Equals(key, "compare_source", StringComparison.Ordinal);
            // Text recognized as the manual-value entry switches the source to MANUAL_VALUE. Any
            // existing compare_value is kept, and "0" is used only when none exists.
            if (isCompareSource && IsJumpIfInputManualValueText(value))
            {
                candidate.Parameters["compare_source"] = "MANUAL_VALUE";
                if (!candidate.Parameters.ContainsKey("compare_value"))
                {
                    candidate.Parameters["compare_value"] = "0";
                }
            }
            else if (isCompareSource && TryParseJumpIfInputManualValue(value, out uint manualValue))
            {
                candidate.Parameters["compare_source"] = "MANUAL_VALUE";
                candidate.Parameters["compare_value"] = manualValue.ToString(CultureInfo.InvariantCulture);
            }
            else
            {
                // All other values are normalized for the operation type. If compare_source names
                // a real source, the old compare_value is dropped so no stale number remains.
                value = NormalizeProgramParamValueForModel(model.Type, key, value);
                candidate.Parameters[key] = value;
                if (isCompareSource)
                {
                    candidate.Parameters.Remove("compare_value");
                }
            }
        }

        // On rejection the user is told why, and RefreshProgramParamGrid rebuilds the grid from
        // the unchanged model, discarding the edit.
        if (!wasIncompatible && TryGetProgramModeCompatibilityReason(candidate, IsMultiAxisInterpolationMode(), out string reason))
        {
            AppMessageBox.Show(this,
                LocalText("该参数会使指令与当前 M0-M3 工作方式不兼容：\r\n" + reason, "This parameter would make the operation incompatible with the current M0-M3 role:\r\n" + reason),
                LocalText("参数不可用", "Parameter unavailable"), MessageBoxButtons.OK, MessageBoxIcon.Error);
            RefreshProgramParamGrid();
            return;
        }

        // The whole parameter dictionary is replaced at once. The row display and the usage
        // monitor are refreshed afterwards so they read the new values.
        model.Parameters = candidate.Parameters;
        UpdateProgramOperationRowFromModel(sourceRow, model);
        UpdateProgramUsageMonitor();
        // Only TIMER_START needs its parameter rows shown or hidden again after an edit.
        if (model.Type == "TIMER_START")
        {
            UpdateTaskTimerParameterVisibility(model);
        }
    }
}
