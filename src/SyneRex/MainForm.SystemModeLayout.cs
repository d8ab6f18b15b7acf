/*
 * Loads a motion-system configuration into the settings controls, lays out the program-tab buttons
 * and grid columns, and sends edited settings to the controller over the serial link.
 * UpdateMotionSystemUi normalizes the config and writes it into text boxes, combos and the two
 * motor grids while _motionSystemUiLoading is set. It then applies the mode layout and records the
 * config as the shown one, and optionally as the saved one, for the dirty indicators.
 * ApplyMotorSpeedConfigFromUi runs the reverse path: read inputs, check the connection, confirm,
 * send, then reload the UI from the sent config and start or stop the camera. Interpolation-mode
 * queries prefer a value the MCU has confirmed over the local radio button.
 */
using System;
using System.Collections.Generic;
using System.CodeDom.Compiler;
using System.ComponentModel.Design;
using System.Diagnostics.CodeAnalysis;
using System.Drawing;
using System.Drawing.Printing;
using System.Globalization;
using System.IO.Ports;
using System.Linq;
using System.Net.Http;
using System.Reflection.Emit;
using System.Runtime.Versioning;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Security.Cryptography;
using System.Windows.Forms;
using Dalbezo.Data;
using OpenCvSharp;

namespace SyneRex
{
    public partial class MainForm : Form
    {
        /// <summary>
        /// The normalizing helpers receive config by ref, so their adjusted values are what the
        /// controls show and what is stored in _shownMotionSystemConfig. Passing
        /// updateSavedBaseline as false changes only the shown config, so the dirty indicators keep
        /// comparing against the earlier saved baseline.
        /// </summary>
        private void UpdateMotionSystemUi(MotionSystemConfigModel config, bool updateSavedBaseline = true)
        {
            // All four adjustments run before any control is written, so the controls never
            // display the raw incoming values.
            ImportLegacyPhysicalButtonFields(ref config);
            NormalizeMotorDefaultRates(ref config);
            NormalizePauseDeceleration(ref config);
            NormalizeHomeProfiles(ref config);
            // The finally block clears this flag again even if writing a control throws part-way
            // through.
            _motionSystemUiLoading = true;
            try
            {
                _visionEnabled = config.VisionEnabled;
                // Invariant culture keeps the text independent of regional settings, so values
                // never show comma decimals or group separators.
                txtMotorStartRate.Text = config.StartRateHz.ToString(CultureInfo.InvariantCulture);
                txtMotorEndRate.Text = config.EndRateHz.ToString(CultureInfo.InvariantCulture);
                txtMotorAcceleration.Text = config.AccelerationStepsPerS2.ToString(CultureInfo.InvariantCulture);
                txtPauseDeceleration.Text = config.PauseDecelerationStepsPerS2.ToString(CultureInfo.InvariantCulture);
                txtArcAcceleration.Text = config.ArcAccelerationStepsPerS2.ToString(CultureInfo.InvariantCulture);
                txtPulseEquivalentNm.Text = config.PulseEquivalentNm.ToString(CultureInfo.InvariantCulture);
                txtRAnglePulseEquivalent.Text = FormatRAnglePulseEquivalent(config.RAnglePulseEquivalentX1000);
                txtArcMaxSpeed.Text = config.ArcMaxRateHz.ToString(CultureInfo.InvariantCulture);
                txtHomeSpeed.Text = config.HomeSearchRateHz.ToString(CultureInfo.InvariantCulture);
                // These two text boxes may be absent, so they are written only when they exist;
                // the other home fields are written unconditionally.
                if (txtHomeBackoffSpeed != null) txtHomeBackoffSpeed.Text = config.HomeBackoffRateHz.ToString(CultureInfo.InvariantCulture);
                if (txtHomeLatchSpeed != null) txtHomeLatchSpeed.Text = config.HomeLatchRateHz.ToString(CultureInfo.InvariantCulture);
                UpdateHomeProfileUi(config);
                checkBoxHomeInitEnabled.Checked = config.HomeInitEnabled;
                txtHomeInitX.Text = config.HomeInitX.ToString(CultureInfo.InvariantCulture);
                txtHomeInitY.Text = config.HomeInitY.ToString(CultureInfo.InvariantCulture);
                txtHomeInitZ.Text = config.HomeInitZ.ToString(CultureInfo.InvariantCulture);
                txtHomeInitR.Text = config.HomeInitR.ToString(CultureInfo.InvariantCulture);
                checkBoxRunEndEnabled.Checked = config.RunEndEnabled;
                txtRunEndX.Text = config.RunEndX.ToString(CultureInfo.InvariantCulture);
                txtRunEndY.Text = config.RunEndY.ToString(CultureInfo.InvariantCulture);
                txtRunEndZ.Text = config.RunEndZ.ToString(CultureInfo.InvariantCulture);
                txtRunEndR.Text = config.RunEndR.ToString(CultureInfo.InvariantCulture);
                txtAxisMaxX.Text = config.AxisMaxX.ToString(CultureInfo.InvariantCulture);
                txtAxisMaxY.Text = config.AxisMaxY.ToString(CultureInfo.InvariantCulture);
                txtAxisMaxZ.Text = config.AxisMaxZ.ToString(CultureInfo.InvariantCulture);
                txtAxisMaxR.Text = config.AxisMaxR.ToString(CultureInfo.InvariantCulture);
                checkBoxVisionEnabled.Checked = config.VisionEnabled;
                // Both radio buttons are set explicitly as complements, so exactly one reflects
                // CncInterpolationEnabled.
                if (radioButtonGeneralMode != null && radioButtonMultiAxisInterpolationMode != null)
                {
                    radioButtonGeneralMode.Checked = !config.CncInterpolationEnabled;
                    radioButtonMultiAxisInterpolationMode.Checked = config.CncInterpolationEnabled;
                }
                if (checkBoxRAxisEnabled != null) checkBoxRAxisEnabled.Checked = config.RAxisEnabled;
                // The limit box is checked only when the R axis is enabled as well;
                // UpdateRAxisLimitVisibility below then hides it in the disabled case.
                if (checkBoxRAxisLimitEnabled != null) checkBoxRAxisLimitEnabled.Checked = config.RAxisEnabled && config.RAxisLimitEnabled;
                if (checkBoxAutoMultiAxisResetAfterSystemReset != null)
                    checkBoxAutoMultiAxisResetAfterSystemReset.Checked = config.AutoMultiAxisResetAfterSystemReset;
                UpdateRAxisLimitVisibility();
                // The normalized arrays are indexed by wire index, not by combo position, so each
                // combo looks up its wire through ActivePhysicalButtonWireIndices; if entry 0 held
                // 3, the first combo would show physicalButtonInputs[3].
                uint[] physicalButtonInputs = NormalizePhysicalButtonInputs(config.PhysicalButtonInputs);
                uint[] physicalButtonTypes = NormalizePhysicalButtonTypes(config.PhysicalButtonTypes);
                var physicalComboBoxes = GetPhysicalButtonInputCombos();
                for (int i = 0; i < physicalComboBoxes.Length; i++)
                {
                    int actualIndex = ActivePhysicalButtonWireIndices[i];
                    SelectXInputCombo(physicalComboBoxes[i], physicalButtonInputs[actualIndex]);
                }
                var physicalComboBoxes2 = GetPhysicalButtonTypeCombos();
                for (int i = 0; i < physicalComboBoxes2.Length; i++)
                {
                    int actualIndex = ActivePhysicalButtonWireIndices[i];
                    // Each type combo is refilled with the stored type plus the per-wire
                    // restriction flags, so a wire limited to momentary or hold behaviour is
                    // offered only what it allows.
                    FillPhysicalButtonTypeCombo(
                        physicalComboBoxes2[i],
                        physicalButtonTypes[actualIndex],
                        IsMomentaryOnlyPhysicalButtonIndex(actualIndex),
                        IsHoldOnlyPhysicalButtonIndex(actualIndex));
                }

                if (_generalMotorSettingsGrid != null)
                {
                    // The loop assumes the general grid has at least eight rows, one per motor
                    // index 0 to 7.
                    for (int motorIndex = 0; motorIndex < 8; motorIndex++)
                    {
                        DataGridViewRow row = _generalMotorSettingsGrid.Rows[motorIndex];
                        uint effectiveDefaultRateHz = GetMotorDefaultRateHz(config, motorIndex);
                        row.Cells[1].Value = effectiveDefaultRateHz.ToString(CultureInfo.InvariantCulture);
                        row.Cells[2].Value = FormatMotorDivider(effectiveDefaultRateHz);
                        // The home columns 3 to 6 are filled only when the grid has at least seven
                        // columns; narrower grids get just the rate and divider cells.
                        if (_generalMotorSettingsGrid.Columns.Count >= 7)
                        {
                            // A null MotorHomeEnabled array counts as homing off for every motor.
                            // When homing is on, a missing rate array falls back to the effective
                            // default rate, and missing travel or post-reset arrays fall back to
                            // 0; when off, the localized not-applicable text is shown instead.
                            bool homeEnabled = (config.MotorHomeEnabled != null && config.MotorHomeEnabled[motorIndex]);
                            row.Cells[3].Value = homeEnabled;
                            row.Cells[4].Value = homeEnabled
                                ? (config.MotorHomeRateHz?[motorIndex] ?? effectiveDefaultRateHz).ToString(CultureInfo.InvariantCulture)
                                : T("MotorDefaults.NotApplicable");
                            row.Cells[5].Value = homeEnabled
                                ? (config.MotorHomeMaxTravel?[motorIndex] ?? 0).ToString(CultureInfo.InvariantCulture)
                                : T("MotorDefaults.NotApplicable");
                            row.Cells[6].Value = homeEnabled
                                ? (config.MotorPostResetPosition?[motorIndex] ?? 0).ToString(CultureInfo.InvariantCulture)
                                : T("MotorDefaults.NotApplicable");
                            // Called after all four home cells are written, so the cell state is
                            // derived from this row's final values.
                            UpdateGeneralMotorHomeCellState(motorIndex);
                        }
                    }
                }
                if (_multiAxisAuxMotorSettingsGrid != null)
                {
                    for (int rowIndex = 0; rowIndex < _multiAxisAuxMotorSettingsGrid.Rows.Count; rowIndex++)
                    {
                        // Auxiliary rows start at motor 4, so row 0 reads motor 4's settings and
                        // row 2 reads motor 6's.
                        int motorIndex = rowIndex + 4;
                        uint effectiveDefaultRateHz = GetMotorDefaultRateHz(config, motorIndex);
                        DataGridViewRow row = _multiAxisAuxMotorSettingsGrid.Rows[rowIndex];
                        row.Cells[1].Value = effectiveDefaultRateHz.ToString(CultureInfo.InvariantCulture);
                        row.Cells[2].Value = FormatMotorDivider(effectiveDefaultRateHz);
                        if (_multiAxisAuxMotorSettingsGrid.Columns.Count >= 7)
                        {
                            bool homeEnabled = (config.MotorHomeEnabled != null && config.MotorHomeEnabled[motorIndex]);
                            row.Cells[3].Value = homeEnabled;
                            row.Cells[4].Value = homeEnabled
                                ? (config.MotorHomeRateHz?[motorIndex] ?? effectiveDefaultRateHz).ToString(CultureInfo.InvariantCulture)
                                : T("MotorDefaults.NotApplicable");
                            row.Cells[5].Value = homeEnabled
                                ? (config.MotorHomeMaxTravel?[motorIndex] ?? 0).ToString(CultureInfo.InvariantCulture)
                                : T("MotorDefaults.NotApplicable");
                            row.Cells[6].Value = homeEnabled
                                ? (config.MotorPostResetPosition?[motorIndex] ?? 0).ToString(CultureInfo.InvariantCulture)
                                : T("MotorDefaults.NotApplicable");
                            UpdateMultiAxisAuxMotorHomeCellState(rowIndex);
                        }
                    }
                }
            }
            finally
            {
                _motionSystemUiLoading = false;
            }

            // These run after the loading flag is cleared, so any handlers they trigger see a
            // normal, non-loading state.
            ApplyMotionSystemModeLayout();
            ApplyIoDisplayNames();
            ApplyOperationPanelButtonTypes(config);
            // Keeping the shown and saved configs separate lets UpdateMotionSystemDirtyIndicators
            // mark settings that are displayed but not yet saved.
            _shownMotionSystemConfig = config;
            if (updateSavedBaseline)
                _savedMotionSystemConfig = config;
            UpdateMotionSystemDirtyIndicators();
        }

        /// <summary>
        /// Shows and enables the R-axis limit box only while the R axis is enabled, and clears it
        /// otherwise, so a hidden box can never remain checked. Does nothing if either checkbox is
        /// missing.
        /// </summary>
        private void UpdateRAxisLimitVisibility()
        {
            if (checkBoxRAxisEnabled == null || checkBoxRAxisLimitEnabled == null) return;
            bool enabled = checkBoxRAxisEnabled.Checked;
            checkBoxRAxisLimitEnabled.Visible = enabled;
            checkBoxRAxisLimitEnabled.Enabled = enabled;
            if (!enabled) checkBoxRAxisLimitEnabled.Checked = false;
        }

        private bool IsMultiAxisInterpolationMode()
        {
            return radioButtonMultiAxisInterpolationMode?.Checked == true;
        }

        /// <summary>
        /// A mode confirmed by the MCU always wins. Without one, an active serial connection counts
        /// as interpolation mode, and only when disconnected does the local radio button decide.
        /// </summary>
        private bool IsSystemMonitorInterpolationMode()
        {
            if (_confirmedMcuInterpolationMode.HasValue)
                return _confirmedMcuInterpolationMode.Value;
            return serial?.IsConnected == true || IsMultiAxisInterpolationMode();
        }

        /// <summary>
        /// Stores the confirmed mode and then redraws every Y output button and motor button, so
        /// their capability state matches the mode the MCU reported. Null Y buttons are skipped;
        /// the active-state arrays are indexed in parallel with the button arrays.
        /// </summary>
        private void ConfirmMcuInterpolationMode(bool interpolationMode)
        {
            _confirmedMcuInterpolationMode = interpolationMode;
            for (int i = 0; i < yStateButtons.Length; i++)
            {
                Button? button = yStateButtons[i];
                if (button != null)
                    ApplyYIoButtonCapabilityState(button, i, yStateButtonActive[i], GetCurrentYOutputLimit(), interpolationMode);
            }
            for (int i = 0; i < motorStateButtons.Length; i++)
                ApplyMotorButtonState(i, motorStateButtonActive[i]);
        }

        /// <summary>
        /// Delegates to RefreshProgramModeCompatibilityState with false and no extra argument.
        /// </summary>
        private void NormalizeProgramMotorRowsForCurrentMode()
        {
            RefreshProgramModeCompatibilityState(false, null);
        }
        /// <summary>
        /// Handler to call whenever the user (or code) changes the system mode.
        /// 调用此方法以确保切换时界面和程序配置同步更新。
        /// </summary>
        private void OnMotionSystemModeChanged()
        {
            ApplyMotionSystemModeLayout();
            ApplyIoDisplayNames();
            // Program TAB dropdown & row normalization
            InitProgramTypeList();
            NormalizeProgramMotorRowsForCurrentMode();
            RefreshProgramParamGrid();
            // Runs last, after layout, the program type list, row normalization and the parameter
            // grid have all been updated, so the indicators reflect the final state.
            UpdateMotionSystemDirtyIndicators();
        }

        private void ShowCommonSystemSettingsTab()
        {
            SyncSystemModeSettingsTabs(true);
        }

        /// <summary>
        /// Returns without changes if any of the tab control or its three pages is missing.
        /// Otherwise it re-applies the localized page titles, and changes the selected page only
        /// when selectCommonTab is true.
        /// </summary>
        private void SyncSystemModeSettingsTabs(bool selectCommonTab)
        {
            if (tabControlSystemModeSettings == null || tabPageCommonSettings == null ||
                tabPageMultiAxisModeSettings == null || tabPageGeneralModeSettings == null)
                return;

            tabPageCommonSettings.Text = T("Control.tabPageCommonSettings.Text");
            tabPageMultiAxisModeSettings.Text = T("Control.tabPageMultiAxisModeSettings.Text");
            tabPageGeneralModeSettings.Text = T("Control.tabPageGeneralModeSettings.Text");
            if (selectCommonTab)
                tabControlSystemModeSettings.SelectedTab = tabPageCommonSettings;
        }

        private void ShowAllSystemModeSettingsTabsAfterMcuReadFailure()
        {
            // Behaves the same as ShowCommonSystemSettingsTab: titles are refreshed and the common
            // page is selected.
            SyncSystemModeSettingsTabs(true);
        }

        private static void SetControlVisible(Control? control, bool visible)
        {
            if (control != null)
                control.Visible = visible;
        }

        /// <summary>
        /// AutoSize is turned off before SetBounds so the explicit width and height stick instead
        /// of being recomputed from the text.
        /// </summary>
        private static void SetProgramTaskButtonBounds(Button? button, bool visible, int x, int y, int width, int height)
        {
            if (button == null)
                return;

            button.Visible = visible;
            button.AutoSize = false;
            button.TextAlign = ContentAlignment.MiddleCenter;
            button.SetBounds(x, y, width, height);
        }

        /// <summary>
        /// Measured text width plus 28 pixels of padding, never below 96; a 50-pixel caption gives
        /// 96, a 100-pixel caption gives 128.
        /// </summary>
        private static int GetProgramTaskButtonRequiredWidth(Button button)
        {
            int textWidth = TextRenderer.MeasureText(button.Text, button.Font).Width;
            return Math.Max(96, textWidth + 28);
        }

        /// <summary>
        /// Lays all buttons in one row of equal width, 8 pixels apart, starting at x 10 and 28
        /// pixels high. The width never drops below minimumButtonWidth, so a crowded row can extend
        /// past innerWidth. Example: innerWidth 400, three buttons, minimum 80 gives (400 - 16) / 3
        /// = 128, so x positions are 10, 146 and 282.
        /// </summary>
        private static void LayoutProgramButtonRow(
            IReadOnlyList<Button> buttons,
            int y,
            int innerWidth,
            int minimumButtonWidth)
        {
            if (buttons.Count == 0)
                return;

            int safeWidth = Math.Max(minimumButtonWidth, innerWidth);
            int buttonWidth = Math.Max(minimumButtonWidth, (safeWidth - 8 * (buttons.Count - 1)) / buttons.Count);
            for (int index = 0; index < buttons.Count; index++)
                SetProgramTaskButtonBounds(buttons[index], true, 10 + (buttonWidth + 8) * index, y, buttonWidth, 28);
        }

        /// <summary>
        /// Wraps buttons into rows and returns the y just below the last row. The column width is
        /// the widest caption plus 18, at least the minimum. If all buttons do not fit in one row,
        /// it tries at most three per row and shrinks the count until they fit, down to one.
        /// Example: five buttons needing 100 each and innerWidth 300 give 532 &gt; 300, then 316
        /// &gt; 300 with three, then 208 with two. Width is then max(100, 292 / 2) = 146, there are
        /// 3 rows, and the result is y + 3 × 28 + 2 × 8 = y + 100.
        /// </summary>
        private static int LayoutProgramButtonRows(
            IReadOnlyList<Button> buttons,
            int y,
            int innerWidth,
            int minimumButtonWidth)
        {
            if (buttons.Count == 0)
                return y;

            int requiredButtonWidth = minimumButtonWidth;
            for (int index = 0; index < buttons.Count; index++)
            {
                int textWidth = TextRenderer.MeasureText(buttons[index].Text, buttons[index].Font).Width;
                requiredButtonWidth = Math.Max(requiredButtonWidth, textWidth + 18);
            }

            int buttonsPerRow = buttons.Count;
            if (buttonsPerRow * requiredButtonWidth + 8 * (buttonsPerRow - 1) > innerWidth)
            {
                buttonsPerRow = Math.Min(3, buttons.Count);
                while (buttonsPerRow > 1 &&
                       buttonsPerRow * requiredButtonWidth + 8 * (buttonsPerRow - 1) > innerWidth)
                    buttonsPerRow--;
            }

            int buttonWidth = Math.Max(
                requiredButtonWidth,
                (innerWidth - 8 * (buttonsPerRow - 1)) / buttonsPerRow);
            int rowCount = (buttons.Count + buttonsPerRow - 1) / buttonsPerRow;

            for (int index = 0; index < buttons.Count; index++)
            {
                // Rows are 36 pixels apart, which is the 28-pixel height plus the 8-pixel gap used
                // in the returned bottom.
                int row = index / buttonsPerRow;
                int column = index % buttonsPerRow;
                SetProgramTaskButtonBounds(
                    buttons[index],
                    true,
                    10 + (buttonWidth + 8) * column,
                    y + 36 * row,
                    buttonWidth,
                    28);
            }

            return y + rowCount * 28 + (rowCount - 1) * 8;
        }

        /// <summary>
        /// Places the three run buttons side by side with 4-pixel gaps. Layout is based on at least
        /// 360 pixels, so each button is at least (360 - 8) / 3 = 117 wide. A null button is
        /// skipped but keeps its slot, so the others stay in their positions. Returns the y just
        /// below the single 28-pixel row.
        /// </summary>
        private int LayoutCurrentProgramTaskButtons(int y, int innerWidth)
        {
            var buttons = new[]
            {
                btnProgramRunSingle,
                btnProgramRunStopPrimary,
                btnProgramRunSingleStep
            };
            int safeWidth = Math.Max(360, innerWidth);
            int buttonSpacing = 4;
            int buttonWidth = Math.Max(78, (safeWidth - buttonSpacing * (buttons.Length - 1)) / buttons.Length);
            for (int index = 0; index < buttons.Length; index++)
            {
                Button? button = buttons[index];
                if (button == null)
                    continue;
                // Each call creates a new 8-point font in the button's existing family and style.
                button.Font = new Font(button.Font.FontFamily, 8F, button.Font.Style);
                SetProgramTaskButtonBounds(
                    button,
                    true,
                    10 + (buttonWidth + buttonSpacing) * index,
                    y,
                    buttonWidth,
                    28);
            }
            return y + 28;
        }

        /// <summary>
        /// Same wrapping scheme as LayoutProgramButtonRows, but it allows at most four per row,
        /// uses 5-pixel gaps, 26-pixel-high buttons and rows 31 apart starting at (12, 20). It then
        /// resizes the group box to fit. With no buttons the box is set to 60 pixels high.
        /// </summary>
        private static void LayoutGeneralProgramTaskButtons(GroupBox groupBox, IReadOnlyList<Button> buttons)
        {
            if (buttons.Count == 0)
            {
                groupBox.Height = 60;
                return;
            }

            // The usable width is the box's client width minus 24, never below 72.
            int innerWidth = Math.Max(72, groupBox.ClientSize.Width - 24);
            int requiredButtonWidth = 72;
            for (int index = 0; index < buttons.Count; index++)
            {
                int textWidth = TextRenderer.MeasureText(buttons[index].Text, buttons[index].Font).Width;
                requiredButtonWidth = Math.Max(requiredButtonWidth, textWidth + 18);
            }

            int buttonsPerRow = buttons.Count;
            if (buttonsPerRow * requiredButtonWidth + 5 * (buttonsPerRow - 1) > innerWidth)
            {
                buttonsPerRow = Math.Min(4, buttons.Count);
                while (buttonsPerRow > 1 &&
                       buttonsPerRow * requiredButtonWidth + 5 * (buttonsPerRow - 1) > innerWidth)
                    buttonsPerRow--;
            }

            int buttonWidth = Math.Max(requiredButtonWidth, (innerWidth - 5 * (buttonsPerRow - 1)) / buttonsPerRow);
            int rowCount = (buttons.Count + buttonsPerRow - 1) / buttonsPerRow;
            for (int index = 0; index < buttons.Count; index++)
            {
                int row = index / buttonsPerRow;
                int column = index % buttonsPerRow;
                SetProgramTaskButtonBounds(
                    buttons[index],
                    true,
                    12 + (buttonWidth + 5) * column,
                    20 + 31 * row,
                    buttonWidth,
                    26);
            }

            // Height is the top offset plus the rows, gaps and an 8-pixel margin, never below 68.
            // One row gives 20 + 26 + 8 = 54, raised to 68; two rows give 20 + 52 + 5 + 8 = 85.
            groupBox.Height = Math.Max(68, 20 + rowCount * 26 + (rowCount - 1) * 5 + 8);
        }

        /// <summary>
        /// Fixed column widths are narrower in multi-axis mode, and the parameter description
        /// column's minimum drops to 5 there. The sequence columns are the same in both modes.
        /// </summary>
        private void ApplyProgramGridColumnLayout(bool multiAxis)
        {
            dgvProgramTypes.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
            colProgramTypeCommand.AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;
            colProgramTypeCommand.FillWeight = 100F;
            colProgramTypeCommand.MinimumWidth = 80;
            colProgramTypeCommand.Visible = true;
            // Swapping the display indexes places the fixed-width description column before the
            // fill-width command column.
            colProgramTypeCommand.DisplayIndex = 1;
            colProgramTypeDescription.AutoSizeMode = DataGridViewAutoSizeColumnMode.None;
            colProgramTypeDescription.Width = multiAxis ? 38 : 44;
            colProgramTypeDescription.MinimumWidth = 36;
            colProgramTypeDescription.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleCenter;
            colProgramTypeDescription.Visible = true;
            colProgramTypeDescription.DisplayIndex = 0;

            dgvProgramParams.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
            colProgramParamName.AutoSizeMode = DataGridViewAutoSizeColumnMode.None;
            colProgramParamValue.AutoSizeMode = DataGridViewAutoSizeColumnMode.None;
            colProgramParamDescription.AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;
            colProgramParamName.Width = multiAxis ? 72 : 96;
            colProgramParamValue.Width = multiAxis ? 88 : 126;
            colProgramParamDescription.MinimumWidth = multiAxis ? 5 : 120;

            dgvProgramSequence.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
            colProgramSeqMark.AutoSizeMode = DataGridViewAutoSizeColumnMode.None;
            colProgramSeqMark.Width = 68;
            colProgramSeqMark.MinimumWidth = 56;
            colProgramSeqIndex.AutoSizeMode = DataGridViewAutoSizeColumnMode.None;
            colProgramSeqIndex.Width = 54;
            colProgramSeqType.AutoSizeMode = DataGridViewAutoSizeColumnMode.None;
            colProgramSeqType.Width = 92;
            colProgramSeqType.MinimumWidth = 80;
            colProgramSeqLabel.AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;
            // Label and summary share the remaining sequence width in a 32 to 68 ratio, once their
            // minimum widths are met.
            colProgramSeqLabel.FillWeight = 32F;
            colProgramSeqLabel.MinimumWidth = 90;
            colProgramSeqSummary.AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;
            colProgramSeqSummary.FillWeight = 68F;
            colProgramSeqSummary.MinimumWidth = 160;
            colProgramSeqSize.AutoSizeMode = DataGridViewAutoSizeColumnMode.None;
            colProgramSeqSize.Width = 44;
        }

        /// <summary>
        /// The same controls are set regardless of mode: the three point and offset group boxes are
        /// shown and the reset button is hidden.
        /// </summary>
        private void ApplyProgramTabModeLayout()
        {
            SetControlVisible(groupBoxProgramPointMatrix, true);
            SetControlVisible(groupBoxProgramOffsets, true);
            SetControlVisible(groupBoxProgramPoints, true);
            SetControlVisible(btnProgramRunReset, false);
        }

        private void ApplyMotionSystemModeLayout()
        {
            // The multi-axis state is read once from the radio button, not from the MCU-confirmed
            // mode.
            bool multiAxis = IsMultiAxisInterpolationMode();
            // Passing false refreshes the tab titles without moving the user's current tab
            // selection.
            SyncSystemModeSettingsTabs(false);

            ApplyProgramTabModeLayout();

            if (_groupBoxMultiAxisHomingSettings != null)
                _groupBoxMultiAxisHomingSettings.Text = _uiLanguage == UiLanguage.English
                    ? "Multi-Axis Homing + Travel"
                    : "多轴回零与行程参数";
            // The auto multi-axis reset option can be edited only in multi-axis mode; in general
            // mode it keeps its value but is disabled.
            checkBoxAutoMultiAxisResetAfterSystemReset.Enabled = multiAxis;
            ApplyHomeProfileLayout();
        }

        private void checkBoxFollowProgramExecution_CheckedChanged(object sender, EventArgs e)
        {
            SaveUiSettings();
            ApplyProgramExecutionRowHighlight();
        }

        /// <summary>
        /// _visionEnabled first takes the requested value and is then replaced by the camera start
        /// result, so a failed start leaves vision off at runtime. Disabling clears the last error
        /// and shuts the camera down.
        /// </summary>
        private void ApplyVisionEnabledRuntime(bool enabled)
        {
            _visionEnabled = enabled;
            if (enabled)
            {
                _visionEnabled = EnsureVisionCameraStarted();
            }
            else
            {
                _lastVisionInitError = string.Empty;
                CameraManager.Instance.Shutdown();
                SetStatus("视觉未启用: 已跳过相机初始化");
            }
        }

        private bool EnsureVisionCameraStarted()
        {
            AppendRuntimeLog("VISION", "开始初始化相机");
            try
            {
                var camera = CameraManager.Instance;
                camera.OpenCamera();
                // Grabbing is started only if the camera is not already grabbing, so repeated
                // calls do not start it twice before auto-grab is enabled.
                if (!camera.IsGrabbing)
                    camera.StartGrabbing();
                camera.StartAutoGrab();
                _lastVisionInitError = string.Empty;
                AppendRuntimeLog("VISION", "相机初始化完成");
                SetStatus("视觉已启用: 相机初始化完成");
                return true;
            }
            catch (Exception ex)
            {
                // On any failure the camera is shut down and vision turned off for this session,
                // while the message text tells the user the enable checkbox is deliberately left
                // as stored.
                CameraManager.Instance.Shutdown();
                _visionEnabled = false;
                _lastVisionInitError = ex.Message;
                AppendRuntimeLog("VISION", $"相机初始化失败: {ex}");
                string message =
                    "已启用视觉，但初始化相机失败：" + ex.Message +
                    "\r\n\r\n任务将继续运行，并临时关闭视觉。界面会保留“启用视觉”勾选，表示MCU中保存的配置仍然启用；请检查相机连接/驱动后重启或重新读取系统参数。";
                AppMessageBox.Show(this, message, "相机初始化失败", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                SetStatus("相机初始化失败，已临时关闭视觉: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Gates run in order: parse the inputs, require an open and connected port, confirm
        /// acceleration table capacity, confirm overwrite, then send. Any refusal or cancel returns
        /// with a status message and leaves the controller untouched.
        /// </summary>
        private void ApplyMotorSpeedConfigFromUi()
        {
            if (!TryReadMotionSystemConfigInputs(out MotionSystemConfigModel config, out string msg))
            {
                AppMessageBox.Show(msg);
                return;
            }
            // A null link, a closed port and an open but not connected link are all refused the
            // same way.
            if (serial == null || !serial.IsPortOpen || !serial.IsConnected)
            {
                AppMessageBox.Show("机器未连接，无法下发运动系统参数");
                SetStatus("运动系统参数未下发: 机器未连接");
                return;
            }
            if (!ConfirmAccelerationTableCapacity(config))
            {
                SetStatus("运动系统参数下载保存已取消");
                return;
            }
            if (!ConfirmMotionSystemConfigOverwrite())
            {
                SetStatus("运动系统参数下载保存已取消");
                return;
            }
            if (SendMotionSystemConfig(config, out string sendError))
            {
                // The UI is reloaded only after a successful send, and the default baseline update
                // makes the sent config the new saved state, so the dirty indicators clear.
                UpdateMotionSystemUi(config);
                RecordMcuBackup("SystemSettings", config);
                // The camera runs only when interpolation and vision are both enabled; in general
                // mode it is shut down even if vision is checked.
                ApplyVisionEnabledRuntime(config.CncInterpolationEnabled && config.VisionEnabled);
                SetStatus($"运动系统参数已保存: " +
                       $"直线最高速度={config.EndRateHz}, 直线加速度={config.AccelerationStepsPerS2}, 暂停减速度={config.PauseDecelerationStepsPerS2}, " +
                       $"圆弧最高速度={config.ArcMaxRateHz}, 圆弧加速度={config.ArcAccelerationStepsPerS2}, " +
                       $"XYZR复位={FormatHomeProfileSettings(config)}, " +
                       $"脉冲当量={config.PulseEquivalentNm}nm/pulse, " +
                       $"R轴脉冲角度当量={FormatRAnglePulseEquivalent(config.RAnglePulseEquivalentX1000)}n脉冲/度, " +
                       $"CNC插补={(config.CncInterpolationEnabled ? "启用" : "禁用")}, " +
                       $"R轴={(config.RAxisEnabled ? "启用" : "禁用")}, " +
                       $"R轴原点X3={(config.RAxisLimitEnabled ? "启用" : "禁用")}");
            }
            else
            {
                // On failure the UI and saved baseline are left as they were, so the edited values
                // stay marked as unsaved.
                AppMessageBox.Show("运动系统参数下发失败: " + sendError);
                SetStatus("运动系统参数下发失败: " + sendError);
            }
        }
    }
}
