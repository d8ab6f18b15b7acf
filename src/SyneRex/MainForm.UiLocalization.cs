/*
 * Builds the Chinese and English text shown across the main form. It registers text pairs in
 * uiTextResources and resolves keys for the current _uiLanguage, falling back to static tables. It
 * composes labels for motors, X inputs, Y outputs, program variables and point indices from the
 * per-language names in displayNames. ApplyDisplayNames pushes those labels into grids, IO buttons
 * and program slot selectors. RenameProgramSlot edits one language's name dictionary, saves it,
 * reapplies all names, syncs to the MCU when connected, and restores the old in-memory value if an
 * exception escapes.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows.Forms;
using OpenCvSharp;

namespace SyneRex;

public partial class MainForm : Form
{
    /// <summary>
    /// Writes fixed Chinese/English pairs for task operations, compensation parameters, slot
    /// states, physical button labels and system reinitialize prompts. Entries are assigned by key,
    /// so whichever write to a key happens last wins. Because TryGetUiText checks uiTextResources
    /// first, these pairs take precedence over UiTextEn and UiTextZh for the same keys.
    /// </summary>
    private void EnforceCurrentTaskButtonUiText()
    {
        SetUiTextEntry("Control.groupBox5.Text", "ROI", "ROI");
        SetUiTextEntry("ProgramOp.MOVE_POINT_ID", "插补绝对移动到点位", "Interpolated Absolute Move to Point");
        SetUiTextEntry("ProgramOp.MOVE_XYZ", "插补绝对移动到坐标", "Interpolated Absolute Move to Coordinates");
        // MOVE_XYZR gets the same text as MOVE_XYZ, so both operations look identical in operation
        // lists.
        SetUiTextEntry("ProgramOp.MOVE_XYZR", "插补绝对移动到坐标", "Interpolated Absolute Move to Coordinates");
        SetUiTextEntry("ProgramOp.MOVE_RELATIVE", "插补相对移动到坐标", "Interpolated Relative Move to Coordinates");
        SetUiTextEntry("ProgramOp.MOVE_RELATIVE_POINT", "插补相对移动到点位", "Interpolated Relative Move to Point");
        SetUiTextEntry("ProgramOp.MOVE_XYZ_WITH_OFFSET", "插补移动到坐标（带偏移）", "Interpolated Move to Coordinates With Offset");
        SetUiTextEntry("ProgramOp.SAFE_MOVE_POINT", "安全绝对移动到点位", "Safe Absolute Move to Point");
        SetUiTextEntry("ProgramOp.SAFE_MOVE_POINT_WITH_OFFSET", "安全移动到点位（带偏移）", "Safe Move to Point With Offset");
        SetUiTextEntry("ProgramOp.SAFE_MOVE_XYZR", "安全绝对移动到坐标", "Safe Absolute Move to Coordinates");
        SetUiTextEntry("ProgramOp.SAFE_MOVE_RELATIVE_POINT", "安全相对移动到点位", "Safe Relative Move to Point");
        SetUiTextEntry("ProgramOp.SAFE_MOVE_RELATIVE", "安全相对移动到坐标", "Safe Relative Move to Coordinates");
        SetUiTextEntry("ProgramOp.MOVE_AXIS_ABSOLUTE_POINT", "单轴绝对移动到点位", "Single-Axis Absolute Move to Point");
        SetUiTextEntry("ProgramOp.MOVE_AXIS_ABSOLUTE", "单轴绝对移动到坐标", "Single-Axis Absolute Move to Coordinate");
        SetUiTextEntry("ProgramOp.MOVE_AXIS_ABSOLUTE_WITH_OFFSET", "单轴绝对移动（带偏移）", "Single-Axis Absolute Move With Offset");
        SetUiTextEntry("ProgramOp.SYSTEM_INITIALIZE", "系统初始化", "System Initialize");
        SetUiTextEntry("ProgramOp.MOVE_AXIS_RELATIVE_POINT", "单轴相对移动到点位", "Single-Axis Relative Move to Point");
        SetUiTextEntry("ProgramOp.MOVE_AXIS_RELATIVE", "单轴相对移动到坐标", "Single-Axis Relative Move to Coordinate");
        SetUiTextEntry("ProgramOp.REQUEST_ROI_OFFSET", "请求视觉补偿", "Request Vision Compensation");
        SetUiTextEntry("ProgramOp.OFFSET_COMPENSATION", "相对补偿运动", "Relative Compensation Move");
        SetUiTextEntry("ProgramOp.HOME", "多轴回零", "Multi-Axis Home");
        SetUiTextEntry("ProgramOp.RESET_AXIS", "单轴回零", "Single-Axis Home");
        SetUiTextEntry("ProgramOp.SET_MOTION_PROFILE", "设置运动参数", "Set Motion Profile");
        SetUiTextEntry("ProgramOp.SET_HOME_PROFILE", "设置回零参数", "Set Homing Profile");
        SetUiTextEntry("ProgramOp.SET_AXIS_RATE_LIMIT", "设置轴速度上限", "Set Axis Rate Limits");
        SetUiTextEntry("ProgramOp.RESTORE_TASK_DEFAULTS", "恢复任务默认参数", "Restore Task Defaults");
        SetUiTextEntry("ProgramOp.TEST_PRECISION", "电机回零重复定位测试", "Motor Homing Repeatability Test");
        SetUiTextEntry("ProgramOp.END", "任务结束", "Task End");
        SetUiTextEntry("ProgramOp.CALL_FUNCTION", "调用任务内函数", "Call Task Function");
        SetUiTextEntry("Control.lblProgramFunctionContents.Text", "函数内容（在左侧选择当前槽函数）", "Function Contents (select a slot function on the left)");
        SetUiTextEntry("ProgramParam.CompensationId.Name", "补偿ID", "Offset ID");
        SetUiTextEntry("ProgramParam.CompensationId.None", "无补偿", "No Compensation");
        SetUiTextEntry("ProgramParam.CompensationId.OffsetPrefix", "补偿ID", "Offset ID");
        // This is display text only; nothing in this method enforces the 0-7 range or the special
        // value it mentions.
        SetUiTextEntry("ProgramParam.CompensationId.Description", "补偿ID是MCU补偿数组下标（0-7）；无补偿使用特殊值0xFFFFFFFF", "Offset ID is the MCU offset-array index (0-7); no compensation uses 0xFFFFFFFF");
        SetUiTextEntry("ProgramSlot.State.Done", "END结束", "END Completed");
        SetUiTextEntry("ProgramSlot.State.InstructionMismatch", "指令不一致", "Instruction Mismatch");
        SetUiTextEntry("ProgramVariable.MotionMode.Short", "模式", "Mode");
        SetUiTextEntry("ProgramVariable.MotionMode.Description", "运动模式（0-系统启动，1-S 单动，2-C 连动）", "Motion Mode (0-System Startup, 1-S Single, 2-C Continuous)");
        SetUiTextEntry("ProgramVariable.MotionMode.InvalidValue", "V19运动模式只能为0、1或2", "V19 motion mode must be 0, 1, or 2");
        SetUiTextEntry("ProgramVariable.MotionMode.TaskReadOnly", "V19是任务只读的运动模式，不能通过设置变量指令修改", "V19 is a task-read-only motion mode + cannot be changed by Set Variable");
        SetUiTextEntry("Control.btnProgramPointSelectAll.Text", "复制", "Copy");
        SetUiTextEntry("Control.btnProgramUsageStatFromMcu.Text", "读取MCU统计", "Read MCU Stats");
        SetUiTextEntry("Control.btnClearSystemMonitorStats.Text", "清除统计", "Clear Stats");
        SetUiTextEntry("Control.btnProgramRunSingle.Text", "运行/暂停", "Run/Pause");
        SetUiTextEntry("Control.checkBoxFollowProgramExecution.Text", "跟随执行", "Follow Execution");
        SetUiTextEntry("Control.btnProgramRunStopPrimary.Text", "停机", "Stop");
        SetUiTextEntry("Control.btnProgramRunSingleStep.Text", "单步运行", "Step Run");
        SetUiTextEntry("Control.lblPhysicalRunButton.Text", "连续运行", "Continuous Run");
        SetUiTextEntry("Control.lblPhysicalStopButton.Text", "停机", "Stop");
        SetUiTextEntry("Control.lblPhysicalResetCountButton.Text", "计数清零", "Reset Count");
        SetUiTextEntry("Control.lblPhysicalPauseButton.Text", "暂停", "Pause");
        SetUiTextEntry("Control.lblPhysicalResumeButton.Text", "继续运行", "Resume");
        SetUiTextEntry("Control.lblPhysicalSystemResetButton.Text", "复位", "Reset");
        SetUiTextEntry("Control.lblPhysicalRunPauseResumeButton.Text", "连续运行/暂停/继续", "Continuous Run/Pause/Resume");
        SetUiTextEntry("Control.lblPhysicalPauseResumeButton.Text", "暂停/继续", "Pause/Resume");
        SetUiTextEntry("Control.lblPhysicalEmergencyResetButton.Text", "急停/复位", "E-Stop/Reset");
        SetUiTextEntry("Control.lblPhysicalEmergencyInitializeButton.Text", "急停/系统初始化", "E-Stop/System Initialize");
        SetUiTextEntry("Control.btnOperationEmergencyInitialize.Text", "急停/系统初始化", "E-Stop/System Initialize");
        SetUiTextEntry("Control.btnSystemStop.Text", "停机", "Stop");
        SetUiTextEntry("Control.btnSystemStopCompat.Text", "停机", "Stop");
        SetUiTextEntry("Control.btnSystemPause.Text", "暂停", "Pause");
        SetUiTextEntry("Control.btnSystemPauseCompat.Text", "暂停", "Pause");
        SetUiTextEntry("SystemReinitialize.ConfirmTitle", "确认系统初始化", "Confirm System Initialize");
        SetUiTextEntry("SystemReinitialize.ConfirmMessage", "系统初始化将停止全部任务和电机，并把变量、IO和任务运行状态恢复到系统启动后的状态；插补模式下还会先将Z移动到0，再执行所有轴共同三段回零。\r\n\r\nMCU不会重启，程序、点位、计数和系统配置不会删除。\r\n\r\n是否确认继续？", "System Initialize stops all tasks + motors + restores variables, I/O, + task runtime to startup state; interpolation mode also moves Z to 0 + performs shared three-stage homing on all axes.\r\n\r\nThe MCU does not reboot. Programs, points, counters, + system configuration are retained.\r\n\r\nContinue?");
        SetUiTextEntry("SystemReinitialize.Starting", "系统初始化开始：正在停止任务并恢复启动状态", "System Initialize started: stopping tasks + restoring startup state");
        SetUiTextEntry("SystemReinitialize.Failed", "系统初始化失败", "System Initialize failed");
        SetUiTextEntry("SystemReinitialize.Completed", "系统初始化完成：变量、IO和任务已恢复到启动状态", "System Initialize completed: variables, I/O, + tasks restored to startup state");
        SetUiTextEntry("EmergencySystemReinitialize.ConfirmTitle", "确认急停/系统初始化", "Confirm E-Stop/System Initialize");
        SetUiTextEntry("EmergencySystemReinitialize.ConfirmMessage", "该操作将急停全部任务和电机，然后执行系统初始化；插补模式下包括多轴复位。\r\n\r\n程序、点位、计数和系统配置不会删除。\r\n\r\n是否确认继续？", "This operation E-Stops all tasks + motors, then initializes the system; interpolation mode also performs multi-axis homing.\r\n\r\nPrograms, points, counters, + system configuration are retained.\r\n\r\nContinue?");
        SetUiTextEntry("EmergencySystemReinitialize.Stopping", "急停/系统初始化：正在急停全部任务和电机", "E-Stop/System Initialize: stopping all tasks + motors");
        SetUiTextEntry("EmergencySystemReinitialize.Starting", "急停完成：正在执行系统初始化", "E-Stop completed: initializing the system");
        SetUiTextEntry("EmergencySystemReinitialize.Failed", "急停/系统初始化失败", "E-Stop/System Initialize failed");
        SetUiTextEntry("EmergencySystemReinitialize.Completed", "急停/系统初始化完成", "E-Stop/System Initialize completed");
    }

    /// <summary>
    /// Name is always set to the Chinese text, so code reading Name sees Chinese whatever the UI
    /// language. The indexer assignment replaces an existing key instead of throwing on duplicates.
    /// </summary>
    private void SetUiTextEntry(string key, string zh, string en)
    {
        uiTextResources[key] = new UiTextEntry { Name = zh, Zh = zh, En = en };
    }

    /// <summary>
    /// Tries each step in turn: an exact DefaultUiTextEnByZh lookup, two anchored task-number
    /// patterns, an X/Y-prefixed label, then AppLocalization. Null or blank input gives an empty
    /// string, and text no step can translate comes back trimmed and otherwise unchanged.
    /// </summary>
    private static string DefaultEnglishForText(string text)
    {
        // Trimming first lets labels with surrounding whitespace still hit the dictionary and the
        // anchored patterns.
        text = (text ?? string.Empty).Trim();
        if (text.Length == 0)
        {
            return string.Empty;
        }

        if (DefaultUiTextEnByZh.TryGetValue(text, out var direct))
        {
            return direct;
        }

        // Both task patterns are anchored at start and end, so only whole-string matches count.
        // The captured digits are copied unchanged into the English form.
        var taskDisplay = System.Text.RegularExpressions.Regex.Match(text, @"^任务(\d+)：-$");
        if (taskDisplay.Success)
        {
            return "Task " + taskDisplay.Groups[1].Value + ": -";
        }

        var taskGeneric = System.Text.RegularExpressions.Regex.Match(text, @"^任务(\d+)$");
        if (taskGeneric.Success)
        {
            return "Task " + taskGeneric.Groups[1].Value;
        }

        // The prefix must be X or Y with digits, followed by whitespace. For "Y2 <name>", "Y2" is
        // kept and only the name part is translated recursively. The recursion ends because the
        // remainder is always shorter than the input.
        var coordinate = System.Text.RegularExpressions.Regex.Match(text, @"^([XY]\d+)\s+(.+)$");
        if (coordinate.Success)
        {
            return coordinate.Groups[1].Value + " " + DefaultEnglishForText(coordinate.Groups[2].Value);
        }

        if (AppLocalization.TryTranslateChinese(text, AppUiLanguage.English, out var localized))
        {
            return localized;
        }

        return ContainsCjk(text)
            ? text
            : text;
    }

    /// <summary>
    /// Tests each UTF-16 char against two ranges: U+3400–U+9FFF (CJK Extension A plus the unified
    /// ideographs) and U+F900–U+FAFF (compatibility ideographs). Empty text returns false.
    /// </summary>
    private static bool ContainsCjk(string text)
    {
        foreach (var ch in text)
        {
            if ((ch >= '\u3400' && ch <= '\u9FFF') || (ch >= '\uF900' && ch <= '\uFAFF'))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Any value other than English maps to "zh-CN".
    /// </summary>
    private static string UiLanguageToCode(UiLanguage language) => language == UiLanguage.English ? "en-US" : "zh-CN";

    /// <summary>
    /// Matching is case-insensitive after trimming. Null or empty counts as a valid Chinese choice
    /// and returns true. Unrecognized text returns false but still sets Chinese, so callers can use
    /// the out value as a default.
    /// </summary>
    private static bool TryParseUiLanguage(string? value, out UiLanguage language)
    {
        var normalized = (value ?? string.Empty).Trim();
        if (normalized.Equals("en", StringComparison.OrdinalIgnoreCase)
            || normalized.Equals("en-US", StringComparison.OrdinalIgnoreCase)
            || normalized.Equals("English", StringComparison.OrdinalIgnoreCase))
        {
            language = UiLanguage.English;
            return true;
        }

        if (normalized.Length == 0
            || normalized.Equals("zh", StringComparison.OrdinalIgnoreCase)
            || normalized.Equals("zh-CN", StringComparison.OrdinalIgnoreCase)
            || normalized.Equals("Chinese", StringComparison.OrdinalIgnoreCase))
        {
            language = UiLanguage.Chinese;
            return true;
        }

        language = UiLanguage.Chinese;
        return false;
    }

    /// <summary>
    /// Lookup order: first the uiTextResources entry for the current language, with English passed
    /// through CompactEnglishText. In English mode it then tries UiTextEn, and both languages
    /// finally try UiTextZh. An English UI can therefore show Chinese for a key found only in the
    /// Chinese tables.
    /// </summary>
    private bool TryGetUiText(string key, out string text)
    {
        if (uiTextResources.TryGetValue(key, out var entry))
        {
            text = _uiLanguage == UiLanguage.English
                ? AppLocalization.CompactEnglishText(entry.En)
                : entry.Zh;
            // A blank entry does not end the search; it falls through to the static tables.
            if (!string.IsNullOrWhiteSpace(text))
            {
                return true;
            }
        }

        if (_uiLanguage == UiLanguage.English && UiTextEn.TryGetValue(key, out var english))
        {
            text = AppLocalization.CompactEnglishText(english);
            return true;
        }

        if (UiTextZh.TryGetValue(key, out var chinese))
        {
            text = chinese;
            return true;
        }

        // On failure the out text is empty rather than null.
        text = string.Empty;
        return false;
    }

    /// <summary>
    /// Returning the key itself when nothing matches puts the raw key on screen instead of a blank.
    /// </summary>
    private string T(string key)
    {
        return TryGetUiText(key, out var text) ? text : key;
    }

    private string GetAxisResetButtonText()
    {
        // The English text is fixed here and bypasses the resource tables; only Chinese goes
        // through the Task.AxisReset key.
        return _uiLanguage == UiLanguage.English ? "Axis Reset" : T("Task.AxisReset");
    }

    private string GetTaskPageSystemResetButtonText()
    {
        return _uiLanguage == UiLanguage.English ? "System Reset" : "系统复位";
    }

    /// <summary>
    /// A missing key or null value yields an empty string; found values are trimmed.
    /// </summary>
    private static string GetConfiguredDisplayName(Dictionary<string, string> names, string key)
    {
        return names.TryGetValue(key, out var value)
            ? (value ?? string.Empty).Trim()
            : string.Empty;
    }

    private string GetLocalizedConfiguredDisplayName(Dictionary<string, string> chineseNames, Dictionary<string, string> englishNames, string key)
    {
        return GetConfiguredDisplayName(_uiLanguage == UiLanguage.English ? englishNames : chineseNames, key);
    }

    private Dictionary<string, string> GetCurrentDisplayNameDictionary(Dictionary<string, string> chineseNames, Dictionary<string, string> englishNames)
    {
        return _uiLanguage == UiLanguage.English ? englishNames : chineseNames;
    }

    /// <summary>
    /// Returns the key alone when the name is blank, otherwise key, one space, then the name.
    /// GetYButtonDisplayText relies on that first space to split the key from the name.
    /// </summary>
    private static string ComposeDisplayText(string key, string configuredName)
    {
        configuredName = (configuredName ?? string.Empty).Trim();
        return string.IsNullOrWhiteSpace(configuredName)
            ? key
            : key + " " + configuredName;
    }

    /// <summary>
    /// Passes straight through, so both languages compose text the same way.
    /// </summary>
    private string ComposeDisplayTextForLanguage(string key, string configuredName)
    {
        return ComposeDisplayText(key, configuredName);
    }

    /// <summary>
    /// Uses a newline instead of a space so IO cells show the configured name on a second line.
    /// </summary>
    private static string ComposeIoStatusCellText(string key, string configuredName)
    {
        configuredName = (configuredName ?? string.Empty).Trim();
        return string.IsNullOrWhiteSpace(configuredName)
            ? key
            : key + Environment.NewLine + configuredName;
    }

    /// <summary>
    /// For motor 2 with the English name "Feeder" in English mode, the result is "M2 Feeder"; with
    /// no configured name it is just "M2".
    /// </summary>
    private string GetMotorDisplayText(int motorIndex)
    {
        var key = $"M{motorIndex}";
        return ComposeDisplayTextForLanguage(key, GetLocalizedConfiguredDisplayName(displayNames.M, displayNames.MEn, key));
    }

    private string GetXInputDisplayText(int xIndex)
    {
        var key = $"X{xIndex}";
        return ComposeDisplayTextForLanguage(key, GetLocalizedConfiguredDisplayName(displayNames.X, displayNames.XEn, key));
    }

    private string GetYOutputDisplayText(int yIndex)
    {
        var key = $"Y{yIndex}";
        return ComposeDisplayTextForLanguage(key, GetLocalizedConfiguredDisplayName(displayNames.Y, displayNames.YEn, key));
    }

    private string GetMotorButtonDisplayText(int motorIndex, bool isRunning)
    {
        var stateText = _uiLanguage == UiLanguage.English
            ? (isRunning ? "(Run)" : "(Stop)")
            : (isRunning ? "(运行)" : "(停止)");
        return $"M{motorIndex} {stateText}";
    }

    /// <summary>
    /// Outside interpolation mode, or for indices past YDirectionAxisNames, the configured Y name
    /// is used. Otherwise the output is labelled with its axis direction: high level picks the
    /// minus format, low picks plus, and null picks unknown. Each format takes the axis name as
    /// {0}, and the configured Y name is not used in this branch.
    /// </summary>
    private string GetYStatusDisplayText(int index, bool? isHighLevel)
    {
        var key = $"Y{index}";
        if (!IsSystemMonitorInterpolationMode() || index < 0 || index >= YDirectionAxisNames.Length)
        {
            return ComposeDisplayText(key, GetLocalizedConfiguredDisplayName(displayNames.Y, displayNames.YEn, key));
        }

        var axisName = YDirectionAxisNames[index];
        var directionText = isHighLevel.HasValue
            ? string.Format(
                CultureInfo.InvariantCulture,
                T(isHighLevel.Value ? "Io.AxisDirectionMinus" : "Io.AxisDirectionPlus"),
                axisName)
            : string.Format(CultureInfo.InvariantCulture, T("Io.AxisDirectionUnknown"), axisName);
        return key + " " + directionText;
    }

    /// <summary>
    /// The direction level is only read once a heartbeat IO snapshot exists; before that, null
    /// produces the unknown-direction text in interpolation mode. The on/off tag goes right after
    /// the key, with the name on the next line.
    /// </summary>
    private string GetYButtonDisplayText(int index, bool isOn)
    {
        var statusText = GetYStatusDisplayText(index, hasHeartbeatIoSnapshot ? GetYDirectionHighLevel(index) : null);
        var stateText = _uiLanguage == UiLanguage.English
            ? (isOn ? "(C)" : "(O)")
            : (isOn ? "(通)" : "(断)");
        var separatorIndex = statusText.IndexOf(' ');
        // A result of zero or below covers both text with no space (no name) and text starting
        // with a space. In both cases the tag is appended on the same line.
        if (separatorIndex <= 0)
        {
            return statusText + " " + stateText;
        }

        var keyText = statusText.Substring(0, separatorIndex);
        var nameText = statusText.Substring(separatorIndex + 1);
        return $"{keyText} {stateText}{Environment.NewLine}{nameText}";
    }

    /// <summary>
    /// Only Y0–Y3 are decoded, and anything else returns null. Because index is at most 3,
    /// byteIndex is always 0 and the bit index equals index. For example, index 2 tests mask 0b100
    /// in heartbeatYBytes[0]. The length check covers an empty byte array.
    /// </summary>
    private bool? GetYDirectionHighLevel(int index)
    {
        if (!hasHeartbeatIoSnapshot || index < 0 || index > 3)
        {
            return null;
        }

        var byteIndex = index / 8;
        if (byteIndex >= heartbeatYBytes.Length)
        {
            return null;
        }

        var bitIndex = index % 8;
        return (heartbeatYBytes[byteIndex] & (1 << bitIndex)) != 0;
    }

    /// <summary>
    /// Returns empty when the configured name equals the slot's default name, so defaults are not
    /// shown as custom names.
    /// </summary>
    private string GetProgramDisplayDictionaryName(int slotIndex)
    {
        var configuredName = GetLocalizedConfiguredDisplayName(displayNames.Programs, displayNames.ProgramsEn, $"Program{slotIndex}");
        return IsDefaultProgramSlotDisplayName(slotIndex, configuredName)
            ? string.Empty
            : configuredName;
    }

    /// <summary>
    /// The motion-mode variable always shows the resource description instead of a configured name.
    /// Every other variable shows the formatted variable label plus its configured name for the
    /// current language.
    /// </summary>
    private string GetProgramVariableDisplayText(int variableIndex)
    {
        if (variableIndex == ProgramMotionModeVariableIndex)
        {
            var readOnlyModeText = string.Format(CultureInfo.InvariantCulture, T("DisplayNames.VariableFormat"), variableIndex);
            return ComposeDisplayTextForLanguage(readOnlyModeText, T("ProgramVariable.MotionMode.Description"));
        }

        var key = $"Variable{variableIndex}";
        var variableText = string.Format(CultureInfo.InvariantCulture, T("DisplayNames.VariableFormat"), variableIndex);
        return ComposeDisplayTextForLanguage(variableText, GetLocalizedConfiguredDisplayName(displayNames.Variables, displayNames.VariablesEn, key));
    }

    private IEnumerable<string> GetProgramVariableOptions()
    {
        return Enumerable.Range(0, ProgramVariableCount).Select(GetProgramVariableDisplayText);
    }

    /// <summary>
    /// Set-variable targets leave out the motion-mode variable and add the system-count
    /// pseudo-variable at the end.
    /// </summary>
    private IEnumerable<string> GetProgramSetVariableTargetOptions()
    {
        return Enumerable.Range(0, ProgramVariableCount)
            .Where(i => i != ProgramMotionModeVariableIndex)
            .Select(GetProgramVariableDisplayText)
            .Concat(new[] { ProgramSystemCountVariableText });
    }

    /// <summary>
    /// The system count is recognized by its display text (case-insensitive) or by its numeric
    /// index written as a string. Any other value is parsed as a variable label. Unparsable text is
    /// returned as given, and null becomes empty.
    /// </summary>
    private string GetProgramVariableDisplayValue(string value)
    {
        if (IsProgramSystemCountVariable(value)
            || string.Equals((value ?? string.Empty).Trim(), ProgramSystemCountVariableIndex.ToString(CultureInfo.InvariantCulture), StringComparison.Ordinal))
        {
            return ProgramSystemCountVariableText;
        }

        return TryParseProgramVariableIndex(value ?? string.Empty, out var variableIndex)
            ? GetProgramVariableDisplayText(variableIndex)
            : value ?? string.Empty;
    }

    private static bool IsProgramSystemCountVariable(string? value)
    {
        return string.Equals((value ?? string.Empty).Trim(), ProgramSystemCountVariableText, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// The byte overload compares the raw index, with no text handling.
    /// </summary>
    private static bool IsProgramSystemCountVariable(byte variableIndex)
    {
        return variableIndex == ProgramSystemCountVariableIndex;
    }

    /// <summary>
    /// At least index "0" is offered even when there are no points. Variable options follow the
    /// numeric indices so a point can also be chosen through a variable.
    /// </summary>
    private IEnumerable<string> GetProgramPointIndexOptions()
    {
        var pointCount = Math.Max(_programPoints.Count, 1);
        return Enumerable.Range(0, pointCount)
            .Select(i => i.ToString(CultureInfo.InvariantCulture))
            .Concat(GetProgramVariableOptions());
    }

    /// <summary>
    /// A number with ProgramPointIndexVariableFlag set stores a variable index in its masked bits.
    /// That index is rebuilt as variable text and resolved through GetProgramVariableDisplayValue.
    /// A plain number without the flag is returned trimmed.
    /// </summary>
    private string GetProgramPointIndexDisplayValue(string value)
    {
        var normalized = (value ?? string.Empty).Trim();
        if (uint.TryParse(normalized, NumberStyles.Integer, CultureInfo.InvariantCulture, out var encodedPointValue)
            && (encodedPointValue & ProgramPointIndexVariableFlag) != 0)
        {
            var variableText = "变量" + (encodedPointValue & ProgramPointIndexVariableMask).ToString(CultureInfo.InvariantCulture);
            return GetProgramVariableDisplayValue(variableText);
        }

        // Excluding numeric strings stops a plain point number from being read as a variable
        // label.
        if (!uint.TryParse(normalized, NumberStyles.Integer, CultureInfo.InvariantCulture, out _)
            && TryParseProgramVariableIndex(normalized, out var variableIndex))
        {
            return GetProgramVariableDisplayText(variableIndex);
        }

        return normalized;
    }

    /// <summary>
    /// IO names are applied first, then program names, then the name tree is rebuilt from the same
    /// dictionaries.
    /// </summary>
    private void ApplyDisplayNames()
    {
        ApplyIoDisplayNames();
        ApplyProgramDisplayNames();
        PopulateDisplayNameTree();
    }

    /// <summary>
    /// Null controls are skipped. Y and motor buttons are re-rendered through their state methods
    /// with the stored active flags, so the text matches the current on/off state.
    /// </summary>
    private void ApplyIoDisplayNames()
    {
        for (var i = 0; i < xStateCheckBoxes.Length; i++)
        {
            if (xStateCheckBoxes[i] != null)
            {
                var key = $"X{i}";
                xStateCheckBoxes[i].Text = ComposeIoStatusCellText(key, GetLocalizedConfiguredDisplayName(displayNames.X, displayNames.XEn, key));
            }
        }

        for (var i = 0; i < yStateButtons.Length; i++)
        {
            if (yStateButtons[i] != null)
            {
                ApplyYIoButtonState(i, yStateButtonActive[i]);
            }
        }

        for (var i = 0; i < motorStateButtons.Length; i++)
        {
            if (motorStateButtons[i] != null)
            {
                ApplyMotorButtonState(i, motorStateButtonActive[i]);
            }
        }

        ApplyMotorGridDisplayNames();
        RefreshSystemButtonConfigComboText();
    }
    /// <summary>
    /// The general grid is updated only for rows below both DisplayMotorNameCount and its row
    /// count. Auxiliary grid row r shows motor r + 4.
    /// </summary>
    private void ApplyMotorGridDisplayNames()
    {
        if (_generalMotorSettingsGrid != null)
        {
            for (var i = 0; i < DisplayMotorNameCount && i < _generalMotorSettingsGrid.Rows.Count; i++)
            {
                _generalMotorSettingsGrid.Rows[i].Cells[0].Value = GetMotorDisplayText(i);
            }
        }

        if (_multiAxisAuxMotorSettingsGrid != null)
        {
            for (var row = 0; row < _multiAxisAuxMotorSettingsGrid.Rows.Count; row++)
            {
                _multiAxisAuxMotorSettingsGrid.Rows[row].Cells[0].Value = GetMotorDisplayText(row + 4);
            }
        }
    }

    /// <summary>
    /// Column headers show short V{i} labels, with the full variable text in the tooltip; the
    /// motion-mode column uses its short resource label. After the columns, each slot, the selector
    /// layout, titles, summaries and the parameter grid are refreshed so new names show everywhere.
    /// </summary>
    private void ApplyProgramDisplayNames()
    {
        if (dgvGlobalVariables != null)
        {
            for (var i = 0; i < ProgramVariableCount && i < dgvGlobalVariables.Columns.Count; i++)
            {
                var column = dgvGlobalVariables.Columns[i];
                column.HeaderText = i == ProgramMotionModeVariableIndex ? T("ProgramVariable.MotionMode.Short") : $"V{i}";
                column.HeaderCell.ToolTipText = GetProgramVariableDisplayText(i);
                // Each named column is set editable whenever names are applied.
                column.ReadOnly = false;
            }
        }

        for (var slot = 0; slot < ProgramSlotCount; slot++)
        {
            ApplyProgramSlotUiState(slot);
        }

        LayoutProgramSlotSelectorVisuals();
        UpdateProgramGroupTitles();
        RefreshProgramOperationSummaries();
        RefreshInstructionTestOperationSummaries();
        RefreshProgramParamGrid();
    }

    /// <summary>
    /// Out-of-range slots are ignored, and the instruction-test slot keeps a fixed name.
    /// </summary>
    private void RenameProgramSlot(int slotIndex)
    {
        if (slotIndex < 0 || slotIndex >= ProgramSlotCount)
        {
            return;
        }

        if (IsProgramTestSlot(slotIndex))
        {
            SetStatus(T("Program.InstructionTest") + "名称固定");
            return;
        }

        // Pending slot edits are saved before ApplyDisplayNames redraws the slot UI, so they are
        // not lost.
        SaveActiveProgramSlotFromUi();

        var currentName = GetProgramSlotDisplayName(slotIndex);
        var value = Microsoft.VisualBasic.Interaction.InputBox(
            "请输入任务显示名称",
            "修改" + GetProgramSlotStatusName(slotIndex) + "名称",
            currentName);

        // A cancelled or blank entry leaves the name unchanged.
        if (string.IsNullOrWhiteSpace(value))
        {
            return;
        }

        var key = $"Program{slotIndex}";
        // Only the current language's dictionary is changed; the other language keeps its existing
        // name.
        var names = GetCurrentDisplayNameDictionary(displayNames.Programs, displayNames.ProgramsEn);
        // oldValue stays null when the key was absent, and the rollback then removes the key
        // instead of restoring a value.
        names.TryGetValue(key, out var oldValue);
        names[key] = value.Trim();

        try
        {
            SaveDisplayNames();
            ApplyDisplayNames();

            // The MCU is written only while the port is open and connected. On failure the local
            // name is kept, a message is shown, and the method returns without making a recovery
            // backup.
            if (serial != null
                && serial.IsPortOpen
                && serial.IsConnected
                && !TryWriteDataDictionaryMetadata(out var dictionaryError))
            {
                AppMessageBox.Show("任务名称已保留在编辑区，但 MCU 数据字典写入失败: " + dictionaryError);
                SetStatus("任务名称已更新到编辑区，MCU 同步失败");
                return;
            }

            if (serial != null && serial.IsPortOpen && serial.IsConnected)
            {
                // A recovery backup is taken only after a successful sync while connected.
                SaveProjectTextRecoveryBackup("rename-task");
            }
        }
        catch (Exception ex)
        {
            // Restores the in-memory dictionary entry when any step inside the try throws.
            if (oldValue is null)
            {
                names.Remove(key);
            }
            else
            {
                names[key] = oldValue;
            }

            AppMessageBox.Show("任务名称更新失败: " + ex.Message);
            SetStatus("任务名称更新失败");
        }
    }

    /// <summary>
    /// Refreshes one slot selector. The test slot shows its short label and other slots show their
    /// index. An instruction mismatch overrides the state text and colour, and the method then
    /// updates emphasis and the control buttons.
    /// </summary>
    private void ApplyProgramSlotUiState(int slotIndex)
    {
        if (slotIndex < 0 || slotIndex >= ProgramSlotCount)
        {
            return;
        }

        var selector = _programSelectors[slotIndex];
        // Selectors not yet created are skipped, so this is safe to call before the slot UI is
        // built.
        if (selector == null)
        {
            return;
        }

        var state = _programSlotUiStates[slotIndex];
        selector.Text = IsProgramTestSlot(slotIndex) ? T("Program.InstructionTestShort") : slotIndex.ToString(CultureInfo.InvariantCulture);
        selector.ForeColor = SystemColors.ControlText;

        var nameLabel = _programSelectorNameLabels[slotIndex];
        var statusLabel = _programSelectorStatusLabels[slotIndex];

        if (nameLabel != null)
        {
            nameLabel.Text = GetProgramSlotDisplayName(slotIndex);
        }

        if (statusLabel != null)
        {
            // Membership in _programLabelMismatchSlots decides whether the mismatch text replaces
            // the normal state.
            var isMismatch = _programLabelMismatchSlots.Contains(slotIndex);
            statusLabel.Text = isMismatch ? T("ProgramSlot.State.InstructionMismatch") : GetProgramSlotUiStateText(state);
            statusLabel.ForeColor = isMismatch ? LabelMismatchColor : GetProgramSlotUiStateColor(state);
        }

        if (IsProgramTestSlot(slotIndex))
        {
            UpdateInstructionTestStatus();
        }

        UpdateProgramSlotSelectorEmphasis(slotIndex);
        UpdateProgramControlButtonStates();
    }
}
