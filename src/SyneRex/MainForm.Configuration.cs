/*
 * Sets the visible text of the main form's status menu, button labels, monitor grids, config
 * buttons and the whole control tree to the current UI language, and converts UART port values and
 * R-axis pulse equivalents between stored and displayed form. It also flags unsaved motion-system
 * edits by comparing each control with `_savedMotionSystemConfig`. `InitMotionSystemDirtyTracking`
 * hooks every tracked control's change event to `UpdateMotionSystemDirtyIndicators`, which
 * recolours each control through `SetMotionSystemDirty` and each motor-grid cell through
 * `SetGridCellDirty`. When no saved config exists, `ResetMotionSystemDirtyIndicators` puts every
 * colour back to normal. The three control lists in these methods are kept in step by hand, so a
 * new setting has to be added to all of them.
 */
using System.Collections.Generic;
using System.Globalization;
using System.IO.Compression;
using System.Runtime.InteropServices;

namespace SyneRex;

public partial class MainForm
{
    /// <summary>
    /// Each `LocalText` call takes the Chinese and English caption side by side. After the menu
    /// captions, the connection status is recomputed so that it is shown in the new language too.
    /// </summary>
    private void ApplyStatusBarLanguage()
    {
        _statusMenu.Text = LocalText("菜单", "Menu");
        // Runs right after the menu caption is replaced, so the resize works from the new text.
        ResizeStatusMenu();
        _menuEditTask.Text = LocalText("系统配置和调试", "System Configuration and Debug");
        _menuEnterConfigMode.Text = LocalText("进入配置调试模式", "Enter Configuration and Debug Mode");
        _menuExitConfigMode.Text = LocalText("退出配置调试模式", "Exit Configuration and Debug Mode");
        _menuAbout.Text = LocalText("关于 Dalbezo MotionPLC", "About Dalbezo MotionPLC");
        _menuExit.Text = LocalText("退出", "Exit");
        // The property pattern is false when `serial` is null, so a missing serial object counts
        // as disconnected. Both flags must be true to count as connected.
        var isConnected = serial is { IsPortOpen: true, IsConnected: true };
        // The last port name is passed only while connected, so a disconnected status never shows
        // a stale port.
        var portName = isConnected ? _lastMachinePortName : null;
        UpdateMachineConnectionStatus(isConnected, portName);
        RefreshConnectionDurationStatus();
    }
    /// <summary>
    /// Each label's text comes from the key `Control.&lt;name&gt;.Text`. Labels that are null are
    /// skipped inside `SetControlText`. The operation-panel buttons are handled last by their own
    /// method.
    /// </summary>
    private void ApplyPhysicalSystemButtonText()
    {
        SetControlText(lblPhysicalRunButton, "Control.lblPhysicalRunButton.Text");
        SetControlText(lblPhysicalSingleRunButton, "Control.lblPhysicalSingleRunButton.Text");
        SetControlText(lblPhysicalStopButton, "Control.lblPhysicalStopButton.Text");
        SetControlText(lblPhysicalResetCountButton, "Control.lblPhysicalResetCountButton.Text");
        SetControlText(lblPhysicalPauseButton, "Control.lblPhysicalPauseButton.Text");
        SetControlText(lblPhysicalResumeButton, "Control.lblPhysicalResumeButton.Text");
        SetControlText(lblPhysicalSystemResetButton, "Control.lblPhysicalSystemResetButton.Text");
        SetControlText(lblPhysicalRunPauseResumeButton, "Control.lblPhysicalRunPauseResumeButton.Text");
        SetControlText(lblPhysicalEmergencyResetButton, "Control.lblPhysicalEmergencyResetButton.Text");
        SetControlText(lblPhysicalPauseResumeButton, "Control.lblPhysicalPauseResumeButton.Text");
        ApplyOperationPanelButtonText();
    }

    /// <summary>
    /// Leaves a null control alone, so callers can pass controls that may not exist in the current
    /// layout.
    /// </summary>
    private void SetControlText(Control? control, string key)
    {
        if (control != null)
        {
            control.Text = T(key);
        }
    }

    /// <summary>
    /// Each caption is set only when its control exists. The column headers are looked up by column
    /// name, and a missing grid or column is skipped in `SetGridColumnHeader`.
    /// </summary>
    private void ApplySystemMonitorLanguage()
    {
        ApplyTaskTimerMonitorLanguage();
        if (btnProgramUsageStatFromMcu != null)
        {
            btnProgramUsageStatFromMcu.Text = T("Control.btnProgramUsageStatFromMcu.Text");
        }
        if (btnClearSystemMonitorStats != null)
        {
            btnClearSystemMonitorStats.Text = T("Control.btnClearSystemMonitorStats.Text");
        }
        if (groupBoxProgramUsage != null)
        {
            groupBoxProgramUsage.Text = T("Control.groupBoxProgramUsage.Text");
        }
        if (groupBoxPulseIsrStats != null)
        {
            groupBoxPulseIsrStats.Text = T("Control.groupBoxPulseIsrStats.Text");
        }
        if (groupBoxTaskStackStats != null)
        {
            groupBoxTaskStackStats.Text = T("Control.groupBoxTaskStackStats.Text");
        }

        // The usage grid's columns carry a `colUsage` prefix, while the pulse and stack grids use
        // bare names. The name must match the grid's `Column.Name` exactly, or the header is
        // silently left unchanged.
        SetGridColumnHeader(dgvProgramUsage, "colUsageSlot", T("Monitor.ProgramUsage.Slot"));
        SetGridColumnHeader(dgvProgramUsage, "colUsageName", T("Monitor.ProgramUsage.TaskName"));
        SetGridColumnHeader(dgvProgramUsage, "colUsageUsed", T("Monitor.ProgramUsage.UsedBytes"));
        SetGridColumnHeader(dgvProgramUsage, "colUsageCapacity", T("Monitor.ProgramUsage.CapacityBytes"));
        SetGridColumnHeader(dgvProgramUsage, "colUsageStatus", T("Monitor.ProgramUsage.Status"));
        SetGridColumnHeader(dgvPulseIsrStats, "LastUs", T("Monitor.Pulse.LastUs"));
        SetGridColumnHeader(dgvPulseIsrStats, "MaxUs", T("Monitor.Pulse.MaxUs"));
        SetGridColumnHeader(dgvPulseIsrStats, "Interval", T("Monitor.Pulse.Interval"));
        SetGridColumnHeader(dgvPulseIsrStats, "Load", T("Monitor.Pulse.Load"));
        SetGridColumnHeader(dgvTaskStackStats, "TaskName", T("Monitor.Stack.Task"));
        SetGridColumnHeader(dgvTaskStackStats, "StackWords", T("Monitor.Stack.Depth"));
        SetGridColumnHeader(dgvTaskStackStats, "FreeWords", T("Monitor.Stack.MinFree"));
        SetGridColumnHeader(dgvTaskStackStats, "UsedWords", T("Monitor.Stack.MaxUsed"));
    }

    /// <summary>
    /// `grid?.Columns.Contains` yields null for a null grid, and `== true` turns that into false.
    /// So a null grid and an unknown column both fall through without an exception.
    /// </summary>
    private static void SetGridColumnHeader(DataGridView grid, string columnName, string headerText)
    {
        if (grid?.Columns.Contains(columnName) == true)
        {
            grid.Columns[columnName].HeaderText = headerText;
        }
    }

    /// <summary>
    /// Relabels the program, point and motor-speed buttons when they exist. It then asks the task
    /// editor window, only if one is open, to refresh its own compact button text.
    /// </summary>
    private void ApplyUnifiedConfigButtonText()
    {
        if (btnProgramReadAllFromMcu != null)
        {
            btnProgramReadAllFromMcu.Text = T("Control.btnProgramReadAllFromMcu.Text");
        }
        if (btnProgramSaveToFile != null)
        {
            btnProgramSaveToFile.Text = T("Control.btnProgramSaveToFile.Text");
        }
        if (btnProgramDownloadToMcu != null)
        {
            btnProgramDownloadToMcu.Text = T("Control.btnProgramDownloadToMcu.Text");
        }
        if (btnProgramSaveSlotToLocal != null)
        {
            btnProgramSaveSlotToLocal.Text = T("Control.btnProgramSaveSlotToLocal.Text");
        }
        if (btnProgramPointLoadFromLocal != null)
        {
            btnProgramPointLoadFromLocal.Text = T("Control.btnProgramPointLoadFromLocal.Text");
        }
        if (btnProgramPointReadFromMcu != null)
        {
            btnProgramPointReadFromMcu.Text = T("Control.btnProgramPointReadFromMcu.Text");
        }
        if (btnProgramPointDownloadToMcu != null)
        {
            btnProgramPointDownloadToMcu.Text = T("Control.btnProgramPointDownloadToMcu.Text");
        }
        if (btnLoadMotorSpeedConfigFromFile != null)
        {
            btnLoadMotorSpeedConfigFromFile.Text = T("Control.btnLoadMotorSpeedConfigFromFile.Text");
        }
        if (btnReadMotorSpeedConfig != null)
        {
            btnReadMotorSpeedConfig.Text = T("Control.btnReadMotorSpeedConfig.Text");
        }
        if (btnSaveMotorSpeedConfig != null)
        {
            btnSaveMotorSpeedConfig.Text = T("Control.btnSaveMotorSpeedConfig.Text");
        }
        _taskEditorWindow?.ApplyCompactButtonText();
    }
    
    /// <summary>
    /// Walks the control tree depth-first, parent before children, applying the UI text table to
    /// each control, its grid headers and its tool-strip items.
    /// </summary>
    private void ApplyUiLanguageToControl(Control control)
    {
        if (control == null) return;
        // The description pane is matched by name, by type name, or by its current Chinese
        // caption. It gets its text directly rather than from the key table. This runs first, so a
        // matching key lookup below can still overwrite it.
        if (control.Name == "HelpPane" || control.GetType().Name == "DocComment" || string.Equals(control.Text, "描述", StringComparison.Ordinal))
        {
            control.Text = LocalText("描述", "Description");
        }
        // Only controls that `ShouldLocalizeControlText` accepts and whose key exists in the table
        // are changed. Any other control keeps its current text.
        if (ShouldLocalizeControlText(control) && TryGetUiText(GetControlTextKey(control), out var localizedText))
        {
            control.Text = localizedText;
        }
        if (control is DataGridView grid)
        {
            // Columns with a blank name are skipped because they have no usable key. A column
            // whose key is missing keeps its header.
            foreach (DataGridViewColumn column in grid.Columns)
            {
                if (!string.IsNullOrWhiteSpace(column.Name) &&
                    TryGetUiText(GetColumnHeaderTextKey(grid, column), out var localizedHeader))
                {
                    column.HeaderText = localizedHeader;
                }
            }
            // Repaints the grid so the new header text shows at once.
            grid.Invalidate();
        }
        if (control is ToolStrip toolStrip)
        {
            // Only the tool strip's top-level items are visited; items nested in drop-downs are
            // not reached by this loop.
            foreach (ToolStripItem item in toolStrip.Items)
            {
                if (!string.IsNullOrWhiteSpace(item.Name) &&
                    TryGetUiText(GetToolStripTextKey(item), out var localizedToolItem))
                {
                    item.Text = localizedToolItem;
                }
            }
        }
        foreach (Control child in control.Controls)
        {
            // The recursion reaches controls inside panels, group boxes and tab pages.
            ApplyUiLanguageToControl(child);
        }
    }

    /// <summary>
    /// Maps the five UART members to their upper-case names. Any other value, including an
    /// undefined cast, falls back to the plain "UART".
    /// </summary>
    private static string GetCommPortKey(MtgmCommPort port)
    {
        return port switch
        {
            MtgmCommPort.Uart1 => "UART1",
            MtgmCommPort.Uart2 => "UART2",
            MtgmCommPort.Uart3 => "UART3",
            MtgmCommPort.Uart4 => "UART4",
            MtgmCommPort.Uart5 => "UART5",
            _ => "UART"
        };
    }

    /// <summary>
    /// Accepts exactly 0 through 4, five values, the same count as the UART names above. 5 and
    /// anything larger are rejected.
    /// </summary>
    private static bool IsValidCommPort(uint value)
    {
        return value < 5u;
    }

    /// <summary>
    /// Turns the stored integer back into the displayed number by dividing by
    /// `RAnglePulseEquivalentScale`. The result has at most three fractional digits, drops trailing
    /// zeros, and always uses a dot as the separator whatever the user's locale.
    /// </summary>
    private static string FormatRAnglePulseEquivalent(uint valueX1000)
    {
        return (valueX1000 / RAnglePulseEquivalentScale).ToString("0.###", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Parses with the invariant culture and the `Float` style, so a dot is the decimal separator
    /// and an exponent is allowed. Zero and negative input are rejected before any scaling.
    /// </summary>
    private static bool TryParseRAnglePulseEquivalent(string text, out uint valueX1000)
    {
        valueX1000 = 0;
        if (!double.TryParse(text.Trim(), System.Globalization.NumberStyles.Float, CultureInfo.InvariantCulture, out var parsed) ||
            parsed <= 0.0)
        {
            return false;
        }

        // `Math.Round` rounds to the nearest integer, with exact halves going to the even
        // neighbour. The stored value is therefore the nearest whole number of scale units.
        var scaled = Math.Round(parsed * RAnglePulseEquivalentScale);
        // Rejects a positive input so small that it rounds to zero. It also rejects one too large
        // for `uint`, which keeps the cast below in range.
        if (scaled <= 0.0 || scaled > uint.MaxValue)
        {
            return false;
        }

        valueX1000 = (uint)scaled;
        return true;
    }

    /// <summary>
    /// Each tracked control gets a handler that reruns the whole comparison, so any edit refreshes
    /// every indicator. Each call adds another set of handlers, so this should run once per form.
    /// Motor grid cells are not hooked here. The closing update paints the starting state.
    /// </summary>
    private void InitMotionSystemDirtyTracking()
    {
        RegisterMotionDirtyTextBox(txtMotorStartRate);
        RegisterMotionDirtyTextBox(txtMotorEndRate);
        RegisterMotionDirtyTextBox(txtMotorAcceleration);
        RegisterMotionDirtyTextBox(txtPauseDeceleration);
        RegisterMotionDirtyTextBox(txtArcAcceleration);
        RegisterMotionDirtyTextBox(txtArcMaxSpeed);
        RegisterMotionDirtyTextBox(txtPulseEquivalentNm);
        RegisterMotionDirtyTextBox(txtRAnglePulseEquivalent);
        RegisterMotionDirtyTextBox(txtHomeSpeed);
        RegisterMotionDirtyTextBox(txtHomeBackoffSpeed);
        RegisterMotionDirtyTextBox(txtHomeLatchSpeed);
        RegisterMotionDirtyTextBox(txtHomeInitX);
        RegisterMotionDirtyTextBox(txtHomeInitY);
        RegisterMotionDirtyTextBox(txtHomeInitZ);
        RegisterMotionDirtyTextBox(txtHomeInitR);
        RegisterMotionDirtyTextBox(txtRunEndX);
        RegisterMotionDirtyTextBox(txtRunEndY);
        RegisterMotionDirtyTextBox(txtRunEndZ);
        RegisterMotionDirtyTextBox(txtRunEndR);
        RegisterMotionDirtyTextBox(txtAxisMaxX);
        RegisterMotionDirtyTextBox(txtAxisMaxY);
        RegisterMotionDirtyTextBox(txtAxisMaxZ);
        RegisterMotionDirtyTextBox(txtAxisMaxR);
        RegisterMotionDirtyCheckBox(checkBoxHomeInitEnabled);
        RegisterMotionDirtyCheckBox(checkBoxRunEndEnabled);
        RegisterMotionDirtyCheckBox(checkBoxVisionEnabled);
        // A radio button raises `CheckedChanged` both when it becomes checked and when it is
        // cleared. Hooking this one button is therefore enough to notice a switch to its sibling.
        RegisterMotionDirtyRadioButton(radioButtonMultiAxisInterpolationMode);
        RegisterMotionDirtyCheckBox(checkBoxRAxisEnabled);
        RegisterMotionDirtyCheckBox(checkBoxRAxisLimitEnabled);
        RegisterMotionDirtyCheckBox(checkBoxAutoMultiAxisResetAfterSystemReset);
        // Physical-button input and type combos are tracked through `SelectedIndexChanged`, so
        // only a change of selection marks them.
        foreach (var combo in GetPhysicalButtonInputCombos())
        {
            RegisterMotionDirtyComboBox(combo);
        }
        foreach (var combo in GetPhysicalButtonTypeCombos())
        {
            RegisterMotionDirtyComboBox(combo);
        }
        UpdateMotionSystemDirtyIndicators();
    }

    /// <summary>
    /// Null text boxes are skipped so that a layout without the control still initialises. The
    /// lambda discards the sender and arguments and always runs the full update.
    /// </summary>
    private void RegisterMotionDirtyTextBox(TextBox textBox)
    {
        if (textBox == null)
        {
            return;
        }

        textBox.TextChanged += (_, _) => UpdateMotionSystemDirtyIndicators();
    }

    private void RegisterMotionDirtyCheckBox(CheckBox checkBox)
    {
        if (checkBox == null)
        {
            return;
        }

        checkBox.CheckedChanged += (_, _) => UpdateMotionSystemDirtyIndicators();
    }

    private void RegisterMotionDirtyRadioButton(RadioButton radioButton)
    {
        if (radioButton == null)
        {
            return;
        }

        radioButton.CheckedChanged += (_, _) => UpdateMotionSystemDirtyIndicators();
    }

    private void RegisterMotionDirtyComboBox(ComboBox comboBox)
    {
        if (comboBox == null)
        {
            return;
        }

        comboBox.SelectedIndexChanged += (_, _) => UpdateMotionSystemDirtyIndicators();
    }

    /// <summary>
    /// Returns false for null, empty or non-integer text, for negative numbers and for values
    /// outside `uint`, so such text is shown as dirty. The `Integer` style allows surrounding
    /// blanks and a leading sign. For example, " 0012 " parses to 12 and matches a saved 12.
    /// </summary>
    private static bool TextBoxUIntEquals(TextBox textBox, uint expected)
    {
        return textBox != null &&
            uint.TryParse(textBox.Text.Trim(), System.Globalization.NumberStyles.Integer, CultureInfo.InvariantCulture, out var value) &&
            value == expected;
    }

    /// <summary>
    /// The signed variant is used for the home-init and run-end positions, which may be negative.
    /// For example, "-250" matches a saved -250.
    /// </summary>
    private static bool TextBoxIntEquals(TextBox textBox, int expected)
    {
        return textBox != null &&
            int.TryParse(textBox.Text.Trim(), System.Globalization.NumberStyles.Integer, CultureInfo.InvariantCulture, out var value) &&
            value == expected;
    }

    /// <summary>
    /// Parses the text with the same scaling and rounding used when saving. So "1.5" and "1.50"
    /// compare equal, and unparsable or non-positive text always counts as dirty.
    /// </summary>
    private static bool TextBoxRAngleEquals(TextBox textBox, uint expectedX1000)
    {
        return textBox != null &&
            TryParseRAnglePulseEquivalent(textBox.Text, out var value) &&
            value == expectedX1000;
    }

    private static bool CheckBoxEquals(CheckBox checkBox, bool expected)
    {
        return checkBox != null && checkBox.Checked == expected;
    }

    private static bool RadioButtonEquals(RadioButton radioButton, bool expected)
    {
        return radioButton != null && radioButton.Checked == expected;
    }

    /// <summary>
    /// A null control is ignored. A clean text box or combo gets the window text colour, while
    /// check boxes and radio buttons get the control text colour, matching the system defaults for
    /// each kind.
    /// </summary>
    private static void SetMotionSystemDirty(Control control, bool dirty)
    {
        if (control == null)
        {
            return;
        }

        var normalColor = control is TextBox || control is ComboBox
            ? SystemColors.WindowText
            : SystemColors.ControlText;
        control.ForeColor = dirty ? MotionSystemDirtyColor : normalColor;
    }

    /// <summary>
    /// Returns every tracked control and every motor grid cell to its normal colour. This is used
    /// when there is no saved config to compare against.
    /// </summary>
    private void ResetMotionSystemDirtyIndicators()
    {
        SetMotionSystemDirty(txtMotorStartRate, false);
        SetMotionSystemDirty(txtMotorEndRate, false);
        SetMotionSystemDirty(txtMotorAcceleration, false);
        SetMotionSystemDirty(txtPauseDeceleration, false);
        SetMotionSystemDirty(txtArcAcceleration, false);
        SetMotionSystemDirty(txtArcMaxSpeed, false);
        SetMotionSystemDirty(txtPulseEquivalentNm, false);
        SetMotionSystemDirty(txtRAnglePulseEquivalent, false);
        SetMotionSystemDirty(txtHomeSpeed, false);
        SetMotionSystemDirty(txtHomeBackoffSpeed, false);
        SetMotionSystemDirty(txtHomeLatchSpeed, false);
        SetMotionSystemDirty(txtHomeInitX, false);
        SetMotionSystemDirty(txtHomeInitY, false);
        SetMotionSystemDirty(txtHomeInitZ, false);
        SetMotionSystemDirty(txtHomeInitR, false);
        SetMotionSystemDirty(txtRunEndX, false);
        SetMotionSystemDirty(txtRunEndY, false);
        SetMotionSystemDirty(txtRunEndZ, false);
        SetMotionSystemDirty(txtRunEndR, false);
        SetMotionSystemDirty(txtAxisMaxX, false);
        SetMotionSystemDirty(txtAxisMaxY, false);
        SetMotionSystemDirty(txtAxisMaxZ, false);
        SetMotionSystemDirty(txtAxisMaxR, false);
        SetMotionSystemDirty(checkBoxHomeInitEnabled, false);
        SetMotionSystemDirty(checkBoxRunEndEnabled, false);
        SetMotionSystemDirty(checkBoxVisionEnabled, false);
        SetMotionSystemDirty(radioButtonMultiAxisInterpolationMode, false);
        SetMotionSystemDirty(checkBoxRAxisEnabled, false);
        SetMotionSystemDirty(checkBoxRAxisLimitEnabled, false);
        SetMotionSystemDirty(checkBoxAutoMultiAxisResetAfterSystemReset, false);
        foreach (var combo in GetPhysicalButtonInputCombos())
        {
            SetMotionSystemDirty(combo, false);
        }
        foreach (var combo in GetPhysicalButtonTypeCombos())
        {
            SetMotionSystemDirty(combo, false);
        }
        ResetMotorGridDirtyIndicators();
    }

    /// <summary>
    /// The comparison always runs against the last saved config, not against the values first
    /// loaded into the UI.
    /// </summary>
    private void UpdateMotionSystemDirtyIndicators()
    {
        // While `_motionSystemUiLoading` is set, colours are left as they are. The update must be
        // called again after the flag clears, or the indicators stay stale.
        if (_motionSystemUiLoading)
        {
            return;
        }

        if (!_savedMotionSystemConfig.HasValue)
        {
            ResetMotionSystemDirtyIndicators();
            return;
        }

        // Each control is marked dirty when its text fails to parse or differs from the saved
        // field. An empty box therefore shows as changed.
        var saved = _savedMotionSystemConfig.Value;
        SetMotionSystemDirty(txtMotorStartRate, !TextBoxUIntEquals(txtMotorStartRate, saved.StartRateHz));
        SetMotionSystemDirty(txtMotorEndRate, !TextBoxUIntEquals(txtMotorEndRate, saved.EndRateHz));
        SetMotionSystemDirty(txtMotorAcceleration, !TextBoxUIntEquals(txtMotorAcceleration, saved.AccelerationStepsPerS2));
        SetMotionSystemDirty(txtPauseDeceleration, !TextBoxUIntEquals(txtPauseDeceleration, saved.PauseDecelerationStepsPerS2));
        SetMotionSystemDirty(txtArcAcceleration, !TextBoxUIntEquals(txtArcAcceleration, saved.ArcAccelerationStepsPerS2));
        SetMotionSystemDirty(txtArcMaxSpeed, !TextBoxUIntEquals(txtArcMaxSpeed, saved.ArcMaxRateHz));
        SetMotionSystemDirty(txtPulseEquivalentNm, !TextBoxUIntEquals(txtPulseEquivalentNm, saved.PulseEquivalentNm));
        SetMotionSystemDirty(txtRAnglePulseEquivalent, !TextBoxRAngleEquals(txtRAnglePulseEquivalent, saved.RAnglePulseEquivalentX1000));
        SetMotionSystemDirty(txtHomeSpeed, !TextBoxUIntEquals(txtHomeSpeed, saved.HomeSearchRateHz));
        SetMotionSystemDirty(txtHomeBackoffSpeed, !TextBoxUIntEquals(txtHomeBackoffSpeed, saved.HomeBackoffRateHz));
        SetMotionSystemDirty(txtHomeLatchSpeed, !TextBoxUIntEquals(txtHomeLatchSpeed, saved.HomeLatchRateHz));
        UpdateHomeProfileDirtyIndicators(saved);
        SetMotionSystemDirty(txtHomeInitX, !TextBoxIntEquals(txtHomeInitX, saved.HomeInitX));
        SetMotionSystemDirty(txtHomeInitY, !TextBoxIntEquals(txtHomeInitY, saved.HomeInitY));
        SetMotionSystemDirty(txtHomeInitZ, !TextBoxIntEquals(txtHomeInitZ, saved.HomeInitZ));
        SetMotionSystemDirty(txtHomeInitR, !TextBoxIntEquals(txtHomeInitR, saved.HomeInitR));
        SetMotionSystemDirty(txtRunEndX, !TextBoxIntEquals(txtRunEndX, saved.RunEndX));
        SetMotionSystemDirty(txtRunEndY, !TextBoxIntEquals(txtRunEndY, saved.RunEndY));
        SetMotionSystemDirty(txtRunEndZ, !TextBoxIntEquals(txtRunEndZ, saved.RunEndZ));
        SetMotionSystemDirty(txtRunEndR, !TextBoxIntEquals(txtRunEndR, saved.RunEndR));
        SetMotionSystemDirty(txtAxisMaxX, !TextBoxUIntEquals(txtAxisMaxX, saved.AxisMaxX));
        SetMotionSystemDirty(txtAxisMaxY, !TextBoxUIntEquals(txtAxisMaxY, saved.AxisMaxY));
        SetMotionSystemDirty(txtAxisMaxZ, !TextBoxUIntEquals(txtAxisMaxZ, saved.AxisMaxZ));
        SetMotionSystemDirty(txtAxisMaxR, !TextBoxUIntEquals(txtAxisMaxR, saved.AxisMaxR));
        SetMotionSystemDirty(checkBoxHomeInitEnabled, !CheckBoxEquals(checkBoxHomeInitEnabled, saved.HomeInitEnabled));
        SetMotionSystemDirty(checkBoxRunEndEnabled, !CheckBoxEquals(checkBoxRunEndEnabled, saved.RunEndEnabled));
        SetMotionSystemDirty(checkBoxVisionEnabled, !CheckBoxEquals(checkBoxVisionEnabled, saved.VisionEnabled));
        SetMotionSystemDirty(radioButtonMultiAxisInterpolationMode, !RadioButtonEquals(radioButtonMultiAxisInterpolationMode, saved.CncInterpolationEnabled));
        SetMotionSystemDirty(checkBoxRAxisEnabled, !CheckBoxEquals(checkBoxRAxisEnabled, saved.RAxisEnabled));
        // The R-axis limit box is marked only while the R-axis box is checked. With the R axis
        // off, or its box missing, it stays uncoloured even if it differs from the saved value.
        var rAxisLimitDirty = checkBoxRAxisEnabled?.Checked == true &&
            !CheckBoxEquals(checkBoxRAxisLimitEnabled, saved.RAxisLimitEnabled);
        SetMotionSystemDirty(checkBoxRAxisLimitEnabled, rAxisLimitDirty);
        SetMotionSystemDirty(checkBoxAutoMultiAxisResetAfterSystemReset, !CheckBoxEquals(checkBoxAutoMultiAxisResetAfterSystemReset, saved.AutoMultiAxisResetAfterSystemReset));

        // The combos are indexed by on-screen position, but the saved arrays are indexed by wire
        // number. `ActivePhysicalButtonWireIndices` maps one to the other, for example
        // `virtualIndex` 0 to `wireIndex` `ActivePhysicalButtonWireIndices[0]`. It must have an
        // entry for every combo, and the normalized arrays must cover every wire index it holds,
        // or the lookup throws.
        var savedPhysicalInputs = NormalizePhysicalButtonInputs(saved.PhysicalButtonInputs);
        var savedPhysicalTypes = NormalizePhysicalButtonTypes(saved.PhysicalButtonTypes);
        var physicalInputCombos = GetPhysicalButtonInputCombos();
        for (var virtualIndex = 0; virtualIndex < physicalInputCombos.Length; virtualIndex++)
        {
            var wireIndex = ActivePhysicalButtonWireIndices[virtualIndex];
            SetMotionSystemDirty(physicalInputCombos[virtualIndex], !XInputComboEquals(physicalInputCombos[virtualIndex], savedPhysicalInputs[wireIndex]));
        }
        var physicalTypeCombos = GetPhysicalButtonTypeCombos();
        for (var virtualIndex = 0; virtualIndex < physicalTypeCombos.Length; virtualIndex++)
        {
            var wireIndex = ActivePhysicalButtonWireIndices[virtualIndex];
            SetMotionSystemDirty(physicalTypeCombos[virtualIndex], !PhysicalButtonTypeComboEquals(physicalTypeCombos[virtualIndex], savedPhysicalTypes[wireIndex]));
        }

        UpdateMotorGridDirtyIndicators(saved);
    }

    /// <summary>
    /// Read-only cells are left alone except those in column 3, the home-enabled column. Column-3
    /// cells get grey text when read-only and normal text when editable. All other editable cells
    /// get the normal window text colour.
    /// </summary>
    private void ResetMotorGridDirtyIndicators()
    {
        foreach (var grid in new[] { _generalMotorSettingsGrid, _multiAxisAuxMotorSettingsGrid })
        {
            if (grid == null)
            {
                continue;
            }

            foreach (DataGridViewRow row in grid.Rows)
            {
                foreach (DataGridViewCell cell in row.Cells)
                {
                    if (cell.ReadOnly && cell.ColumnIndex != 3)
                    {
                        continue;
                    }

                    cell.Style.ForeColor = cell.ReadOnly
                        ? SystemColors.GrayText
                        : SystemColors.WindowText;
                }
            }
        }
    }

    /// <summary>
    /// Column 1 is compared with the motor's default rate. Columns 3 to 6 are compared only when
    /// the grid has at least seven columns. Null saved arrays act as `false` or `0`. For example, a
    /// null `MotorHomeRateHz` makes a cell reading "0" clean and one reading "500" dirty.
    /// </summary>
    private void UpdateMotorGridDirtyIndicators(MotionSystemConfigModel saved)
    {
        if (_generalMotorSettingsGrid != null)
        {
            // The general grid is assumed to hold at least eight rows, with the row index equal to
            // the motor id. Fewer rows would make the `Rows` lookup throw.
            for (var motorId = 0; motorId < 8; motorId++)
            {
                var row = _generalMotorSettingsGrid.Rows[motorId];
                SetGridCellDirty(row.Cells[1], !GridCellUIntEquals(row.Cells[1], GetMotorDefaultRateHz(saved, motorId)));
                if (_generalMotorSettingsGrid.Columns.Count >= 7)
                {
                    var savedHomeEnabled = saved.MotorHomeEnabled?[motorId] ?? false;
                    // A null cell value counts as unchecked. A string value must read True or
                    // False, because `Convert.ToBoolean` parses strings with `bool.Parse`.
                    SetGridCellDirty(row.Cells[3], !(Convert.ToBoolean(row.Cells[3].Value ?? false, CultureInfo.InvariantCulture) == savedHomeEnabled));
                    // Travel, rate and post-reset cells are compared only when homing was saved as
                    // enabled. Otherwise their colour is left as it was.
                    if (savedHomeEnabled)
                    {
                        SetGridCellDirty(row.Cells[4], !GridCellUIntEquals(row.Cells[4], saved.MotorHomeRateHz?[motorId] ?? 0u));
                        SetGridCellDirty(row.Cells[5], !GridCellUIntEquals(row.Cells[5], saved.MotorHomeMaxTravel?[motorId] ?? 0u));
                        SetGridCellDirty(row.Cells[6], !GridCellUIntEquals(row.Cells[6], saved.MotorPostResetPosition?[motorId] ?? 0u));
                    }
                }
            }
        }

        if (_multiAxisAuxMotorSettingsGrid != null)
        {
            for (var rowIndex = 0; rowIndex < _multiAxisAuxMotorSettingsGrid.Rows.Count; rowIndex++)
            {
                // Auxiliary rows start at motor 4, so row 0 is compared with motor 4's saved
                // values, row 1 with motor 5, and so on. The saved arrays must therefore reach
                // index `rows + 3`.
                var motorId = rowIndex + 4;
                var row = _multiAxisAuxMotorSettingsGrid.Rows[rowIndex];
                SetGridCellDirty(row.Cells[1], !GridCellUIntEquals(row.Cells[1], GetMotorDefaultRateHz(saved, motorId)));
                if (_multiAxisAuxMotorSettingsGrid.Columns.Count >= 7)
                {
                    var savedHomeEnabled = saved.MotorHomeEnabled?[motorId] ?? false;
                    SetGridCellDirty(row.Cells[3], !(Convert.ToBoolean(row.Cells[3].Value ?? false, CultureInfo.InvariantCulture) == savedHomeEnabled));
                    if (savedHomeEnabled)
                    {
                        SetGridCellDirty(row.Cells[4], !GridCellUIntEquals(row.Cells[4], saved.MotorHomeRateHz?[motorId] ?? 0u));
                        SetGridCellDirty(row.Cells[5], !GridCellUIntEquals(row.Cells[5], saved.MotorHomeMaxTravel?[motorId] ?? 0u));
                        SetGridCellDirty(row.Cells[6], !GridCellUIntEquals(row.Cells[6], saved.MotorPostResetPosition?[motorId] ?? 0u));
                    }
                }
            }
        }
    }

    /// <summary>
    /// A null cell value converts to an empty string and fails to parse, so empty cells count as
    /// dirty. The same goes for negative or fractional text.
    /// </summary>
    private static bool GridCellUIntEquals(DataGridViewCell cell, uint expected)
    {
        return uint.TryParse(
            Convert.ToString(cell.Value, CultureInfo.InvariantCulture),
            System.Globalization.NumberStyles.Integer,
            CultureInfo.InvariantCulture,
            out var value) && value == expected;
    }

    /// <summary>
    /// The clean colour depends on `ReadOnly` so that it matches what
    /// `ResetMotorGridDirtyIndicators` sets: grey for read-only cells, window text otherwise.
    /// </summary>
    private static void SetGridCellDirty(DataGridViewCell cell, bool dirty)
    {
        cell.Style.ForeColor = dirty
            ? MotionSystemDirtyColor
            : cell.ReadOnly ? SystemColors.GrayText : SystemColors.WindowText;
    }
}
