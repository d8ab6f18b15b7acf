/*
 * Normalizes motion-system configuration and physical-button mappings, fills the button-input
 * dropdowns, and switches the form's UI language before re-laying out its controls. The
 * configuration helpers take the model by ref. They pad or truncate per-motor arrays to eight
 * entries and mirror motors 4–7 between the ordinary and multi-axis auxiliary fields. Button
 * inputs and types are widened to sixteen wire slots, and a 12-entry layout is shifted to leave
 * slot 7 free. Both language-change paths commit the pending display-name edit, store the new
 * language, then call ApplyUiLanguage, which refreshes text and finishes with fixed control
 * bounds.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Text.Json;
using System.Windows.Forms;

namespace SyneRex;

public partial class MainForm
{
    /// <summary>
    /// Runs in three passes. First, any motor 0–7 whose default rate reads 0 gets 4000 Hz. Next,
    /// every homing, reset and auxiliary array is resized to eight entries. Last, motors 4–7 are
    /// mirrored: when CncInterpolationEnabled is set the auxiliary arrays are the source, otherwise
    /// the ordinary ones are. The chosen values are written to both sides, so the two agree
    /// afterward. Motors 0–3 are not mirrored.
    /// </summary>
    private static void NormalizeMotorDefaultRates(ref MotionSystemConfigModel config)
    {
        for (int i = 0; i < 8; i++)
        {
            if (GetMotorDefaultRateHz(config, i) == 0)
                SetMotorDefaultRateHz(ref config, i, 4000);
        }

        config.MotorHomeEnabled = NormalizeBoolArray(config.MotorHomeEnabled);
        config.MotorHomeRateHz = NormalizeUIntArray(config.MotorHomeRateHz);
        config.MotorHomeMaxTravel = NormalizeUIntArray(config.MotorHomeMaxTravel);
        config.MotorPostResetPosition = NormalizeUIntArray(config.MotorPostResetPosition);
        config.MultiAxisAuxMotorDefaultRateHz = NormalizeUIntArray(config.MultiAxisAuxMotorDefaultRateHz);
        config.MultiAxisAuxMotorHomeEnabled = NormalizeBoolArray(config.MultiAxisAuxMotorHomeEnabled);
        config.MultiAxisAuxMotorHomeRateHz = NormalizeUIntArray(config.MultiAxisAuxMotorHomeRateHz);
        config.MultiAxisAuxMotorHomeMaxTravel = NormalizeUIntArray(config.MultiAxisAuxMotorHomeMaxTravel);
        config.MultiAxisAuxMotorPostResetPosition = NormalizeUIntArray(config.MultiAxisAuxMotorPostResetPosition);

        // The locals point at the arrays just assigned to config, so element writes below land in
        // config's arrays.
        var auxRates = config.MultiAxisAuxMotorDefaultRateHz;
        var homeEnabled = config.MotorHomeEnabled;
        var homeRates = config.MotorHomeRateHz;
        var homeTravel = config.MotorHomeMaxTravel;
        var resetPos = config.MotorPostResetPosition;
        var auxHomeEnabled = config.MultiAxisAuxMotorHomeEnabled;
        var auxHomeRates = config.MultiAxisAuxMotorHomeRateHz;
        var auxHomeTravel = config.MultiAxisAuxMotorHomeMaxTravel;
        var auxResetPos = config.MultiAxisAuxMotorPostResetPosition;
        for (int i = 4; i < 8; i++)
        {
            uint motorRate = config.CncInterpolationEnabled ? auxRates[i] : GetMotorDefaultRateHz(config, i);
            // This fallback matters mostly on the auxiliary path. For example, with CNC
            // interpolation on and auxRates[5] == 0, motor 5 gets 4000 Hz in both its default rate
            // and auxRates[5].
            if (motorRate == 0) motorRate = 4000;
            SetMotorDefaultRateHz(ref config, i, motorRate);
            auxRates[i] = motorRate;

            bool enabled = config.CncInterpolationEnabled ? auxHomeEnabled[i] : homeEnabled[i];
            uint rate = config.CncInterpolationEnabled ? auxHomeRates[i] : homeRates[i];
            uint travel = config.CncInterpolationEnabled ? auxHomeTravel[i] : homeTravel[i];
            uint reset = config.CncInterpolationEnabled ? auxResetPos[i] : resetPos[i];

            homeEnabled[i] = enabled;
            homeRates[i] = rate;
            homeTravel[i] = travel;
            resetPos[i] = reset;
            auxHomeEnabled[i] = enabled;
            auxHomeRates[i] = rate;
            auxHomeTravel[i] = travel;
            auxResetPos[i] = reset;
        }
    }

    /// <summary>
    /// Keeps the configured pause deceleration only when it is non-zero, strictly greater than the
    /// linear acceleration, and at least MinimumPauseDecelerationStepsPerS2. Otherwise it is
    /// rebuilt as three times the larger of the acceleration and
    /// DefaultMotorAccelerationStepsPerS2, and never set below the minimum.
    /// </summary>
    private static void NormalizePauseDeceleration(
        ref MotionSystemConfigModel config)
    {
        if (config.PauseDecelerationStepsPerS2 != 0 &&
            config.PauseDecelerationStepsPerS2 > config.AccelerationStepsPerS2 &&
            config.PauseDecelerationStepsPerS2 >=
                MinimumPauseDecelerationStepsPerS2)
            return;

        // The multiplication is done in ulong so that tripling a large uint cannot wrap. For
        // example, an acceleration of 2,000,000,000 gives at least 6,000,000,000 here.
        ulong derived = Math.Max(
            config.AccelerationStepsPerS2,
            DefaultMotorAccelerationStepsPerS2) * 3UL;
        // Values above uint.MaxValue saturate. The 6,000,000,000 case becomes 4,294,967,295.
        uint derivedClamped = derived > uint.MaxValue
            ? uint.MaxValue
            : (uint)derived;
        config.PauseDecelerationStepsPerS2 = Math.Max(
            derivedClamped,
            MinimumPauseDecelerationStepsPerS2);
    }

    /// <summary>
    /// There is no separate auxiliary storage read here. The value comes from the same default-rate
    /// accessor as the ordinary motors.
    /// </summary>
    private static uint GetMultiAxisAuxMotorDefaultRateHz(MotionSystemConfigModel config, int motorIndex)
    {
        return GetMotorDefaultRateHz(config, motorIndex);
    }

    /// <summary>
    /// In multi-axis mode motors 0–3 never report homing as enabled. A null array or an index
    /// outside the array also yields false instead of throwing.
    /// </summary>
    private static bool GetModeMotorHomeEnabled(MotionSystemConfigModel config, int motorIndex, bool multiAxisMode)
    {
        if (multiAxisMode && motorIndex < 4) return false;
        var array = config.MotorHomeEnabled;
        return array != null && motorIndex >= 0 && motorIndex < array.Length && array[motorIndex];
    }

    /// <summary>
    /// Reads MotorHomeRateHz whatever the mode, and returns 0 for a null array or an out-of-range
    /// index. The two methods below follow the same pattern for travel and reset position.
    /// </summary>
    private static uint GetModeMotorHomeRateHz(MotionSystemConfigModel config, int motorIndex, bool multiAxisMode)
    {
        var array = config.MotorHomeRateHz;
        return array != null && motorIndex >= 0 && motorIndex < array.Length ? array[motorIndex] : 0;
    }

    private static uint GetModeMotorHomeMaxTravel(MotionSystemConfigModel config, int motorIndex, bool multiAxisMode)
    {
        var array = config.MotorHomeMaxTravel;
        return array != null && motorIndex >= 0 && motorIndex < array.Length ? array[motorIndex] : 0;
    }

    private static uint GetModeMotorPostResetPosition(MotionSystemConfigModel config, int motorIndex, bool multiAxisMode)
    {
        var array = config.MotorPostResetPosition;
        return array != null && motorIndex >= 0 && motorIndex < array.Length ? array[motorIndex] : 0;
    }

    /// <summary>
    /// Same value as GetMultiAxisAuxMotorDefaultRateHz; the mode does not change which rate is
    /// read.
    /// </summary>
    private static uint GetModeMotorDefaultRateHz(MotionSystemConfigModel config, int motorIndex, bool multiAxisMode)
    {
        return GetMotorDefaultRateHz(config, motorIndex);
    }

    /// <summary>
    /// The scan starts at motor 4 in multi-axis mode and at 0 otherwise. That matches the motors
    /// GetModeMotorHomeEnabled can report as enabled, so the method is true only if some reachable
    /// motor has homing on.
    /// </summary>
    private static bool HasEnabledHomeMotorForMode(MotionSystemConfigModel config, bool multiAxisMode)
    {
        for (int i = multiAxisMode ? 4 : 0; i < 8; i++)
        {
            if (GetModeMotorHomeEnabled(config, i, multiAxisMode)) return true;
        }
        return false;
    }

    /// <summary>
    /// Builds a new array on each call in a fixed order. Both the initial fill and the language
    /// refresh walk it, so they touch the same combos.
    /// </summary>
    private ComboBox[] GetPhysicalButtonInputCombos()
    {
        return new[]
        {
            comboPhysicalRunInput,
            comboPhysicalStopInput,
            comboPhysicalResetCountInput,
            comboPhysicalPauseInput,
            comboPhysicalResumeInput,
            comboPhysicalSystemResetInput,
            comboPhysicalRunPauseResumeInput,
            comboPhysicalEmergencyResetInput,
            comboPhysicalPauseResumeInput,
            comboPhysicalSingleRunInput,
        };
    }

    /// <summary>
    /// Builds a 16-slot input map where uint.MaxValue means unassigned. A 12-entry source copies
    /// entries 0–6 in place and entries 7–11 into slots 8–12, which leaves slot 7 unassigned. Slot
    /// 12 is then cleared, so the last source entry is dropped. Other lengths copy a prefix of at
    /// most 16 entries, and the rest stay unassigned. A null source gives all-unassigned.
    /// </summary>
    private static uint[] NormalizePhysicalButtonInputs(uint[]? source)
    {
        var result = new uint[16];
        for (int i = 0; i < result.Length; i++) result[i] = uint.MaxValue;

        if (source != null)
        {
            if (source.Length == 12)
            {
                Array.Copy(source, 0, result, 0, 7);
                Array.Copy(source, 7, result, 8, source.Length - 7);
                result[12] = uint.MaxValue;
            }
            else
            {
                Array.Copy(source, result,
                    Math.Min(source.Length, result.Length));
            }
        }

        // Reserved wire slots are cleared after copying, so no source value survives in them.
        foreach (int index in ReservedPhysicalButtonWireIndices)
        {
            if (index >= 0 && index < result.Length)
                result[index] = uint.MaxValue;
        }

        return result;
    }

    /// <summary>
    /// Builds 16 type codes, defaulting to 0. A 12-entry source keeps only 1 and maps everything
    /// else to 0, using the same shift as the input map, so slot 7 stays 0. Any other length keeps
    /// 2 only at index 2; elsewhere a 2 becomes 0.
    /// </summary>
    private static uint[] NormalizePhysicalButtonTypes(uint[]? source)
    {
        // 0=momentary, 1=level, 2=pause/resume.
        var result = new uint[16];
        if (source != null)
        {
            if (source.Length == 12)
            {
                for (int i = 0; i < 7; i++)
                    result[i] = source[i] == 1 ? 1u : 0u;
                for (int i = 7; i < source.Length; i++)
                    result[i + 1] = source[i] == 1 ? 1u : 0u;
            }
            else
            {
                for (int i = 0; i < Math.Min(source.Length, result.Length); i++)
                {
                    result[i] = i == 2 && source[i] == 2 ? 2u :
                        source[i] == 1 ? 1u : 0u;
                }
            }
        }

        // Restrictions are applied in order: hold-only slots are forced to 1, then momentary-only
        // slots to 0, so a slot in both lists ends at 0.
        foreach (int index in HoldOnlyPhysicalButtonIndices)
        {
            if (index >= 0 && index < result.Length)
                result[index] = 1;
        }

        // Index 2 is exempt while it holds 2. The pause/resume type set by the copy above survives
        // even if index 2 is listed here.
        foreach (int index in MomentaryOnlyPhysicalButtonIndices)
        {
            if (index >= 0 && index < result.Length &&
                (index != 2 || result[index] != 2))
            {
                result[index] = 0;
            }
        }

        // Reserved slots get type 0, with the same index-2 exemption as the momentary-only pass.
        foreach (int index in ReservedPhysicalButtonWireIndices)
        {
            if (index >= 0 && index < result.Length &&
                (index != 2 || result[index] != 2))
            {
                result[index] = 0;
            }
        }

        return result;
    }

    /// <summary>
    /// Normalizes both arrays, then derives the single-purpose fields from them. Slot 8 feeds
    /// run/resume, slot 3 feeds pause and slot 9 feeds emergency reset. Each enabled flag is true
    /// exactly when its slot is assigned.
    /// </summary>
    private static void SyncLegacyPhysicalButtonFields(
        ref MotionSystemConfigModel config)
    {
        config.PhysicalButtonInputs =
            NormalizePhysicalButtonInputs(config.PhysicalButtonInputs);
        config.PhysicalButtonTypes =
            NormalizePhysicalButtonTypes(config.PhysicalButtonTypes);
        // An input on slot 2 is kept only when its type is 2. For example, types[2] == 0 with
        // inputs[2] == 5 leaves slot 2 unassigned.
        if (config.PhysicalButtonTypes[2] != 2)
        {
            config.PhysicalButtonInputs[2] =
                uint.MaxValue;
        }
        config.PhysicalRunResumeInput =
            config.PhysicalButtonInputs[8];
        config.PhysicalRunResumeEnabled =
            config.PhysicalRunResumeInput != uint.MaxValue;
        config.PhysicalPauseInput =
            config.PhysicalButtonInputs[3];
        config.PhysicalPauseEnabled =
            config.PhysicalPauseInput != uint.MaxValue;
        config.PhysicalEmergencyResetInput =
            config.PhysicalButtonInputs[9];
        config.PhysicalEmergencyResetEnabled =
            config.PhysicalEmergencyResetInput != uint.MaxValue;
    }

    /// <summary>
    /// Merges the single-purpose fields into the normalized arrays, then resyncs. A legacy input
    /// fills its slot only when that field is enabled and the array slot is unassigned, so an
    /// existing array assignment wins. After SyncLegacyPhysicalButtonFields the legacy fields are
    /// overwritten to match the merged array.
    /// </summary>
    private static void ImportLegacyPhysicalButtonFields(
        ref MotionSystemConfigModel config)
    {
        var inputs = NormalizePhysicalButtonInputs(config.PhysicalButtonInputs);
        var types = NormalizePhysicalButtonTypes(config.PhysicalButtonTypes);

        if (config.PhysicalRunResumeEnabled &&
            inputs[8] == uint.MaxValue)
        {
            inputs[8] = config.PhysicalRunResumeInput;
        }
        if (config.PhysicalPauseEnabled &&
            inputs[3] == uint.MaxValue)
        {
            inputs[3] = config.PhysicalPauseInput;
        }
        if (config.PhysicalEmergencyResetEnabled &&
            inputs[9] == uint.MaxValue)
        {
            inputs[9] =
                config.PhysicalEmergencyResetInput;
        }

        config.PhysicalButtonInputs = inputs;
        config.PhysicalButtonTypes = types;
        SyncLegacyPhysicalButtonFields(ref config);
    }

    /// <summary>
    /// Returns a new eight-element array. Missing entries are false, extra entries are dropped, and
    /// null gives all false.
    /// </summary>
    private static bool[] NormalizeBoolArray(bool[]? source)
    {
        var result = new bool[8];
        if (source != null)
            Array.Copy(source, result, Math.Min(source.Length, result.Length));
        return result;
    }

    /// <summary>
    /// Same as NormalizeBoolArray but for uint: missing entries are 0, extra entries are dropped,
    /// and null gives all zeros.
    /// </summary>
    private static uint[] NormalizeUIntArray(uint[]? source)
    {
        var result = new uint[8];
        if (source != null)
            Array.Copy(source, result, Math.Min(source.Length, result.Length));
        return result;
    }

    /// <summary>
    /// Every input combo starts with the unused entry selected.
    /// </summary>
    private void InitSystemButtonConfigUi()
    {
        foreach (var combo in GetPhysicalButtonInputCombos())
            FillXInputCombo(combo, uint.MaxValue);
    }

    /// <summary>
    /// Rebuilds the item list with the unused entry (uint.MaxValue) first, then inputs 0 through
    /// PhysicalXInputCount - 1, with display text from T and GetXInputDisplayText. The dropdown is
    /// widened to at least 220 px. Clearing the items loses the selection, so SelectXInputCombo
    /// restores it last.
    /// </summary>
    private void FillXInputCombo(ComboBox combo, uint selectedInput)
    {
        if (combo == null) return;
        combo.Items.Clear();
        combo.DropDownWidth = Math.Max(combo.Width, 220);
        combo.Items.Add(new XInputOption(uint.MaxValue, T("SystemButton.Unused")));
        for (uint input = 0; input < PhysicalXInputCount; input++)
            combo.Items.Add(new XInputOption(input, GetXInputDisplayText((int)input)));
        SelectXInputCombo(combo, selectedInput);
    }

    /// <summary>
    /// Reads each current selection before rebuilding, so a language switch changes the item texts
    /// without changing the chosen input.
    /// </summary>
    private void RefreshSystemButtonConfigComboText()
    {
        foreach (var combo in GetPhysicalButtonInputCombos())
        {
            var selected = GetSelectedXInput(combo);
            FillXInputCombo(combo, selected);
        }

        var typeCombos = GetPhysicalButtonTypeCombos();
        // Type combo i is paired with ActivePhysicalButtonWireIndices[i]. The wire index decides
        // whether the rebuilt combo is restricted to momentary-only or hold-only choices.
        for (int i = 0; i < typeCombos.Length; i++)
        {
            int wire = ActivePhysicalButtonWireIndices[i];
            var selectedType = GetSelectedPhysicalButtonType(typeCombos[i]);
            FillPhysicalButtonTypeCombo(
                typeCombos[i],
                selectedType,
                IsMomentaryOnlyPhysicalButtonIndex(wire),
                IsHoldOnlyPhysicalButtonIndex(wire));
        }
    }

    /// <summary>
    /// Selects the item whose value matches. When none matches, for example an input number at or
    /// above PhysicalXInputCount, it falls back to the first item, which is the unused entry after
    /// FillXInputCombo.
    /// </summary>
    private static void SelectXInputCombo(ComboBox combo, uint selectedInput)
    {
        if (combo == null) return;
        for (int i = 0; i < combo.Items.Count; i++)
        {
            if (combo.Items[i] is XInputOption option && option.Value == selectedInput)
            {
                combo.SelectedIndex = i;
                return;
            }
        }
        if (combo.Items.Count > 0) combo.SelectedIndex = 0;
    }

    /// <summary>
    /// A null combo, or a selection that is not an XInputOption, reads as unassigned.
    /// </summary>
    private static uint GetSelectedXInput(ComboBox combo)
    {
        return combo?.SelectedItem is XInputOption option ? option.Value : uint.MaxValue;
    }

    private static bool XInputComboEquals(ComboBox combo, uint expected)
    {
        return combo != null && GetSelectedXInput(combo) == expected;
    }

    /// <summary>
    /// The unused text is shown when the button is disabled, when the input is the uint.MaxValue
    /// sentinel, or when it lies outside the physical input range.
    /// </summary>
    private string FormatSystemButtonInput(bool enabled, uint input)
    {
        if (!enabled || input == uint.MaxValue || input >= PhysicalXInputCount)
            return T("SystemButton.Unused");
        return GetXInputDisplayText((int)input);
    }

    /// <summary>
    /// Lists only assigned, in-range wires as name=input pairs joined by ", ". Names are matched to
    /// wires by position i in ActivePhysicalButtonWireIndices. When nothing is assigned the result
    /// is the unused text.
    /// </summary>
    private string FormatSystemButtonInputs(MotionSystemConfigModel config)
    {
        var inputs = NormalizePhysicalButtonInputs(config.PhysicalButtonInputs);
        var parts = new List<string>();
        for (int i = 0; i < ActivePhysicalButtonWireIndices.Length; i++)
        {
            int wire = ActivePhysicalButtonWireIndices[i];
            if (inputs[wire] != uint.MaxValue && inputs[wire] < PhysicalXInputCount)
                parts.Add(PhysicalSystemButtonNames[i] + "=" + GetXInputDisplayText((int)inputs[wire]));
        }
        return parts.Count == 0 ? T("SystemButton.Unused") : string.Join(", ", parts);

    }

    /// <summary>
    /// Any language other than English maps to Chinese.
    /// </summary>
    internal void SetDeviceListLanguage(AppUiLanguage language)
    {
        ChangeUiLanguage(language == AppUiLanguage.English
            ? UiLanguage.English
            : UiLanguage.Chinese);
    }

    /// <summary>
    /// Reacts to a language change made elsewhere. It does nothing while the form is disposing or
    /// when the language already matches. Unlike ChangeUiLanguage it neither saves settings nor
    /// broadcasts the change again.
    /// </summary>
    private void OnSharedUiLanguageChanged(object? sender, EventArgs e)
    {
        if (IsDisposed || Disposing) return;
        var sharedLanguage = AppLocalization.CurrentLanguage == AppUiLanguage.English
            ? UiLanguage.English
            : UiLanguage.Chinese;
        if (_uiLanguage == sharedLanguage) return;
        // The pending display-name edit is committed before _uiLanguage changes.
        CommitSelectedDisplayName();
        _uiLanguage = sharedLanguage;
        ApplyUiLanguage();
    }

    /// <summary>
    /// When the language is unchanged, only the menu check marks are refreshed. Otherwise it
    /// commits the pending name edit, stores the language, notifies other listeners (passing this
    /// to SetLanguageCodeExcept), saves settings and reapplies all text. The wait cursor is cleared
    /// in finally even if a step throws.
    /// </summary>
    private void ChangeUiLanguage(UiLanguage language)
    {
        if (_uiLanguage == language)
        {
            RefreshLanguageMenu();
            return;
        }
        UseWaitCursor = true;
        try
        {
            CommitSelectedDisplayName();
            _uiLanguage = language;
            AppLocalization.SetLanguageCodeExcept(UiLanguageToCode(language), this, true);
            SaveUiSettings();
            ApplyUiLanguage();
        }
        finally
        {
            UseWaitCursor = false;
        }
    }

    /// <summary>
    /// Copies trimmed, non-blank values that contain no CJK characters into englishNames,
    /// overwriting any same key. Null values count as empty and are skipped.
    /// </summary>
    private static void CopyLegacyEnglishDisplayNames(
        Dictionary<string, string> legacyNames,
        Dictionary<string, string> englishNames)
    {
        foreach (var kvp in legacyNames)
        {
            string value = (kvp.Value ?? string.Empty).Trim();
            if (!string.IsNullOrWhiteSpace(value) && !ContainsCjk(value))
                englishNames[kvp.Key] = value;
        }
    }

    /// <summary>
    /// The two language items keep their own-language names; only their check marks follow
    /// _uiLanguage.
    /// </summary>
    private void RefreshLanguageMenu()
    {
        _menuLanguage.Text = LocalText("切换语言", "Language");
        _menuLanguageChinese.Text = "中文";
        _menuLanguageEnglish.Text = "English";
        _menuLanguageChinese.Checked = _uiLanguage == UiLanguage.Chinese;
        _menuLanguageEnglish.Checked = _uiLanguage == UiLanguage.English;
    }

    /// <summary>
    /// Translates the whole control tree first, then refreshes the texts that are built in code. If
    /// every Y button reference is null, the buttons are bound before later steps touch them.
    /// ApplyLocalizedControlLayout runs last, so its fixed bounds and texts are what remain on
    /// screen.
    /// </summary>
    private void ApplyUiLanguage()
    {
        ApplyUiLanguageToControl(this);
        RefreshLanguageMenu();
        if (yStateButtons.All(button => button == null)) BindYIoButtonsToArray();
        RefreshSystemButtonConfigComboText();
        InitProgramTypeList();
        ApplyMotorDefaultSpeedLanguage();
        ApplyDisplayNames();
        RefreshProgramOperationDisplayTexts();
        RefreshProgramParamGrid();
        UpdateProgramUsageMonitor();
        UpdateRAxisLimitVisibility();
        ApplyMotionSystemModeLayout();
        ApplyUnifiedConfigButtonText();
        ApplyPhysicalSystemButtonText();
        ApplySystemMonitorLanguage();
        ApplyStatusBarLanguage();
        ApplySoftwareUpdateLanguage();
        UpdateProgramControlButtonStates();
        ApplyLocalizedControlLayout();
    }

    /// <summary>
    /// Sets pixel bounds for many controls to the same values in both languages, sets the texts
    /// that depend on LocalText, styles the three statistics grids, and ends with
    /// ApplyResponsiveHostLayout.
    /// </summary>
    private void ApplyLocalizedControlLayout()
    {
        btnProgramPointAdd.SetBounds(8, 24, 78, 26);
        btnProgramPointInsert.SetBounds(94, 24, 78, 26);
        btnProgramPointDelete.SetBounds(180, 24, 78, 26);
        btnProgramPointSelectAll.SetBounds(266, 24, 78, 26);
        btnProgramPointLoadFromLocal.SetBounds(8, 58, 110, 26);
        btnProgramPointReadFromMcu.SetBounds(125, 58, 110, 26);
        btnProgramPointDownloadToMcu.SetBounds(242, 58, 110, 26);
        lblProgramSlotName10.Text = LocalText("指令测试", "Test");
        btnProgramPointLoadFromLocal.Text = LocalText("加载点阵模板", "Load Template");
        btnProgramPointReadFromMcu.Text = LocalText("从MCU读取", "Read From MCU");
        btnProgramPointDownloadToMcu.Text = LocalText("保存并下载", "Save & Download");
        lblProgramOffsetX.Text = LocalText("偏移X", "Offset X");
        lblProgramOffsetY.Text = LocalText("偏移Y", "Offset Y");
        lblProgramOffsetZ.Text = LocalText("偏移Z", "Offset Z");
        lblProgramOffsetR.Text = LocalText("偏移R", "Offset R");

        // V2M operation cards: keep labels on the left and operation buttons
        // on the right in both Chinese and English.
        lblMatrixV2M.SetBounds(4, 8, 127, 44);
        lblTestV2M.SetBounds(5, 55, 126, 27);
        btnCalMatrixV2M.SetBounds(135, 8, 190, 26);
        btnTestMatrixV2M.SetBounds(135, 55, 190, 26);

        lblMatrixW2M.SetBounds(4, 8, 127, 44);
        lblTestW2M.SetBounds(4, 55, 127, 26);
        btnCalMatrixW2M.SetBounds(135, 8, 190, 26);
        btnTestMatrixW2M.SetBounds(135, 55, 190, 26);

        btnCalAffineMatrix.SetBounds(327, 14, 68, 26);
        btnTestMatrix.SetBounds(327, 52, 68, 26);
        btnClearMatrixToZero.SetBounds(327, 90, 68, 26);
        btnAddVxy.Text = LocalText("添加视觉坐标", "Add Vision");
        btnAddMxy.Text = LocalText("添加机器坐标", "Add Machine");
        btnLoadAffineFromFile.Text = LocalText("加载矩阵", "Load Matrix");

        groupBoxMachineAccessStatus.Width = 465;
        // When the runtime task tabs exist they take the slot that otherwise holds the
        // program-usage group.
        if (_runtimeTaskTabs == null)
            groupBoxProgramUsage.SetBounds(785, 44, 465, 318);
        else
            _runtimeTaskTabs.SetBounds(785, 44, 465, 318);
        groupBoxPulseIsrStats.SetBounds(785, 374, 465, 104);
        groupBoxTaskStackStats.SetBounds(785, 490, 465, 186);
        // Gives the three statistics grids one shared look, with full-row single selection and 25
        // px rows.
        foreach (var grid in new[]
                { dgvProgramUsage, dgvPulseIsrStats, dgvTaskStackStats })
        {
            grid.BackgroundColor = Color.White;
            grid.BorderStyle = BorderStyle.None;
            grid.CellBorderStyle = DataGridViewCellBorderStyle.SingleHorizontal;
            grid.GridColor = Color.FromArgb(226, 232, 238);
            grid.EnableHeadersVisualStyles = false;
            grid.ColumnHeadersBorderStyle =
                DataGridViewHeaderBorderStyle.Single;
            grid.ColumnHeadersDefaultCellStyle.BackColor =
                Color.FromArgb(235, 241, 247);
            grid.ColumnHeadersDefaultCellStyle.ForeColor =
                Color.FromArgb(31, 55, 86);
            grid.ColumnHeadersDefaultCellStyle.WrapMode =
                DataGridViewTriState.True;
            grid.ColumnHeadersHeightSizeMode =
                DataGridViewColumnHeadersHeightSizeMode.AutoSize;
            grid.ColumnHeadersHeight = 42;
            grid.DefaultCellStyle.Padding = new Padding(4, 2, 4, 2);
            grid.DefaultCellStyle.SelectionBackColor =
                Color.FromArgb(218, 234, 249);
            grid.DefaultCellStyle.SelectionForeColor =
                Color.FromArgb(25, 49, 65);
            grid.AlternatingRowsDefaultCellStyle.BackColor =
                Color.FromArgb(247, 249, 252);
            grid.RowTemplate.Height = 25;
            grid.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
            grid.MultiSelect = false;
            // RowTemplate affects only rows added later, so rows already in the grid are resized
            // one by one.
            foreach (DataGridViewRow row in grid.Rows)
                row.Height = 25;
        }
        groupBoxPulseIsrStats.Width = 465;
        groupBoxTaskStackStats.Width = 465;

        btnGlobalVariablesRead.SetBounds(657, 20, 104, 27);
        btnGlobalVariableWrite.SetBounds(657, 51, 104, 27);
        btnGlobalVariablesClear.SetBounds(657, 82, 104, 27);
        btnGlobalVariableWrite.Text = LocalText("写入选中", "Write");
        treeDisplayNames.SetBounds(10, 24, 310, 470);
        // Runs during every language pass, not only at startup.
        InitializeErrorCodeButtons();

        lblSelectedDisplayKeyCaption.Location = new Point(10, 539);
        lblSelectedDisplayKey.SetBounds(120, 536, 190, 23);
        lblSelectedDisplayName.Location = new Point(10, 565);
        txtSelectedDisplayName.SetBounds(120, 562, 190, 23);
        btnReloadDisplayNames.SetBounds(10, 596, 150, 26);
        _btnSaveDisplayNameTemplate.SetBounds(10, 628, 150, 26);
        btnSaveDisplayNames.SetBounds(170, 628, 150, 26);
        _btnReadDisplayNamesFromMcu.SetBounds(170, 596, 150, 26);
        _btnReadDisplayNamesFromMcu.Text = LocalText("从MCU读取", "Read From MCU");
        _btnSaveDisplayNameTemplate.Text = LocalText("保存模板", "Save Template");
        btnReloadDisplayNames.Text = LocalText("加载模板", "Load Template");
        btnSaveDisplayNames.Text = LocalText("保存下发", "Save + Send");

        btnSwitchSystemMode.Width = 150;
        btnSwitchSystemMode.Text = LocalText("切换模式", "Switch Mode");

        txtHomeSpeed.SetBounds(230, 19, 90, 23);
        txtHomeBackoffSpeed.SetBounds(230, 44, 90, 23);
        txtHomeLatchSpeed.SetBounds(230, 69, 90, 23);

        lblHomeInitPos.Location = new Point(340, 21);
        lblRunEndPos.Location = new Point(340, 48);
        lblAxisMax.Location = new Point(340, 75);

        Control[] xyzrBoxes = new Control[]
        {
            txtHomeInitX, txtHomeInitY, txtHomeInitZ, txtHomeInitR,
            txtRunEndX, txtRunEndY, txtRunEndZ, txtRunEndR,
            txtAxisMaxX, txtAxisMaxY, txtAxisMaxZ, txtAxisMaxR,
        };
        // Lays out a 3×4 grid of position boxes: rows are home init, run end and axis max, and
        // columns are X, Y, Z and R. For example, row 1, col 2 is txtRunEndZ at x = 580 + 110 =
        // 690, top = 46.
        for (int row = 0; row < 3; row++)
        {
            int top = 19 + row * 27;
            for (int col = 0; col < 4; col++)
                xyzrBoxes[row * 4 + col].SetBounds(580 + col * 55, top, 53, 23);
        }

        checkBoxHomeInitEnabled.Location = new Point(800, 21);
        checkBoxRunEndEnabled.Location = new Point(800, 52);
        checkBoxVisionEnabled.Location = new Point(340, 102);
        checkBoxRAxisEnabled.Location = new Point(455, 102);
        checkBoxRAxisLimitEnabled.Location = new Point(565, 102);
        checkBoxAutoMultiAxisResetAfterSystemReset.Location = new Point(710, 102);
        checkBoxAutoMultiAxisResetAfterSystemReset.Text =
            LocalText("开机多轴自动复位", "Auto-reset axes");

        lblMotorStartRate.Text = LocalText("起步速度(Hz)", "Start rate (Hz)");
        lblMotorEndRate.Text = LocalText("直线插补最大速度(Hz)", "Linear max rate (Hz)");
        lblMotorAcceleration.Text = LocalText("直线插补加速度(pulse/s2)", "Linear acceleration (pulse/s²)");
        lblRAnglePulseEquivalent.Text = LocalText("R轴脉冲角度当量", "R equivalent (pulse/°)");
        lblArcMaxSpeed.Text = LocalText("圆弧插补最大速度(Hz)", "Arc max rate (Hz)");
        lblArcAcceleration.Text = LocalText("圆弧插补加速度(pulse/s2)", "Arc acceleration (pulse/s²)");
        lblPulseEquivalent.Text = LocalText("脉冲当量(nm/pulse)", "Pulse equivalent (nm/pulse)");
        lblPauseDeceleration.Text = LocalText("暂停减速度(pulse/s2)", "Pause deceleration (pulse/s²)");

        // Only the left edge, width and height are reset; each box keeps its current Top.
        txtMotorStartRate.SetBounds(230, txtMotorStartRate.Top, 100, 23);
        txtMotorEndRate.SetBounds(230, txtMotorEndRate.Top, 100, 23);
        txtMotorAcceleration.SetBounds(230, txtMotorAcceleration.Top, 100, 23);
        txtRAnglePulseEquivalent.SetBounds(230, txtRAnglePulseEquivalent.Top, 100, 23);
        txtArcMaxSpeed.SetBounds(650, txtArcMaxSpeed.Top, 120, 23);
        txtArcAcceleration.SetBounds(650, txtArcAcceleration.Top, 120, 23);
        txtPulseEquivalentNm.SetBounds(650, txtPulseEquivalentNm.Top, 120, 23);
        txtPauseDeceleration.SetBounds(650, txtPauseDeceleration.Top, 120, 23);

        btnReadMotorSpeedConfig.SetBounds(12, 642, 170, 24);
        btnLoadMotorSpeedConfigFromFile.SetBounds(192, 642, 170, 24);
        btnSaveMotorSpeedConfigToFile.SetBounds(372, 642, 170, 24);
        btnSaveMotorSpeedConfig.SetBounds(552, 642, 170, 24);

        // Runs after all the fixed bounds are set, as the final layout step.
        ApplyResponsiveHostLayout();
    }
}
