/*
 * Holds part of the main form: one-line event handlers that forward to other form methods, nested
 * models for program files, slots, operations and display names, and builders that fill the
 * program parameter grid and format one-line operation summaries. The grid builders share a
 * ProgramParamGridContext passed by ref, reading the operation type and parameter dictionary from
 * context.model. Each builder adds a row, makes the name cell read-only, stores the parameter key
 * in row.Tag and, for choice rows, swaps the value cell for a combo cell. The summary formatters
 * read parameters through GetProgramParam with per-key fallbacks and join labelled pieces into
 * text. A static helper prunes JSON objects of entries that match a standard object.
 */
using System.Collections;
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Data;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.IO.Ports;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using Microsoft.VisualBasic;
using System.Data.Common;
using Dalbezo.Data;
using Dalbezo.Accounts;
using OpenCvSharp;

namespace SyneRex
{
    public partial class MainForm : Form
    {
    /// <summary>
    /// Asks AccelerationTableLimits.Calculate about the configured start rate, the requested rate
    /// and acceleration, and appends a message only when the result reports Adjusted. The context
    /// comes by ref, so sections added across several calls build up in one list.
    /// </summary>
    private void ApplyAccelerationDiagnostic(string name, uint rate, uint acceleration, ref MainForm.AccelerationDiagnosticContext context)
    {
        var result = AccelerationTableLimits.Calculate(context.config.StartRateHz, rate, acceleration);
        if (!result.Adjusted)
            return;

        // Each section is the name, a CRLF, then the localized text. The placeholders are, in
        // order: start rate, the requested acceleration, the computed maximum speed, the requested
        // rate, and the computed minimum acceleration. So {3} is the caller's rate, not a computed
        // limit.
        context.sections.Add(name + "\r\n" + string.Format(
            LocalText(
                "起步速度：{0} 脉冲/s；加速表：4096 项。\r\n1. 加速度为 {1} 脉冲/s² 时，系统限制最高速度为 {2} 脉冲/s。\r\n2. 最高速度为 {3} 脉冲/s 时，系统限制最小加速度为 {4} 脉冲/s²。",
                "Start rate: {0} pulse/s; acceleration table: 4096 entries.\r\n1. At acceleration {1} pulse/s², the system maximum speed is {2} pulse/s.\r\n2. At maximum speed {3} pulse/s, the system minimum acceleration is {4} pulse/s²."),
            context.config.StartRateHz,
            acceleration,
            result.MaxSpeedPulsesPerSecond,
            rate,
            result.MinAccelerationPulsesPerSecond2));
    }
    /// <summary>
    /// These button handlers ignore sender and event data, and each forwards to one form method.
    /// </summary>
    private void btnRefreshSerial_Click(object? sender, EventArgs e) => InitializeServerEditing();
    private void btnReadProgram_Click(object? sender, EventArgs e) => ReadActiveProgramSlotFromBackend();
    private void btnSaveProgram_Click(object? sender, EventArgs e) => BackupActiveProgramSlotToBackend();
    private void btnImportProj_Click(object? sender, EventArgs e) => ReadProjectFromBackend();
    private void btnExportProj_Click(object? sender, EventArgs e) => BackupProjectToBackend();
    private void btnChonglianSoftEdm_Click(object? sender, EventArgs e) => UpdateRAxisLimitVisibility();
    /// <summary>
    /// Changing the program name rebuilds the operation type list first, then redraws the parameter
    /// grid.
    /// </summary>
    private void cmbProgramName_SelectedIndexChanged(object? sender, EventArgs __)
    {
        InitProgramTypeList();
        RefreshProgramParamGrid();
    }
    private void cmbMotionSystemMode_SelectedIndexChanged(object? sender, EventArgs __) => OnMotionSystemModeChanged();
    private void motionSystemDirtySource_Changed(object? sender, EventArgs __)
    {
        // While _motionSystemUiLoading is set, change events from the watched controls leave the
        // dirty indicators alone.
        if (_motionSystemUiLoading)
            return;
        UpdateMotionSystemDirtyIndicators();
    }
    private void tabMain_SelectedIndexChanged(object? sender, EventArgs __)
    {
        // Reacts only when the system configuration tab becomes the selected tab; selecting any
        // other tab does nothing here.
        if (ReferenceEquals(tabMain.SelectedTab, tabSysConfig))
            ShowCommonSystemSettingsTab();
    }
    /// <summary>
    /// AppLocalization.LanguageChanged is a static event, so the handler must be removed on close
    /// or the event would keep referring to this closed form.
    /// </summary>
    private void OnFormClosed(object? sender, EventArgs e)
        => AppLocalization.LanguageChanged -= OnSharedUiLanguageChanged;

    /// <summary>
    /// Id is nullable; Name has no initializer and stays null until it is set.
    /// </summary>
    private sealed class RoiOption
    {
        public int? Id { get; set; }
        public string Name { get; set; }
    }

    /// <summary>
    /// One choice for data-bound combo cells: Value is what gets stored and Display is what is
    /// shown. ToString returns Display, so it also reads correctly where no DisplayMember is set.
    /// </summary>
    private sealed class ProgramParameterOption
    {
        public string Value { get; init; } = string.Empty;
        public string Display { get; init; } = string.Empty;
        public override string ToString() => Display;
    }

    /// <summary>
    /// Parameter keys are compared ordinally, so "Axis" and "axis" are different keys.
    /// ImportedTargetRow stays null unless something assigns it.
    /// </summary>
    private sealed class ProgramOperationRowModel
    {
        public string Type { get; set; } = string.Empty;
        public string Mark { get; set; } = string.Empty;
        public string Label { get; set; } = string.Empty;
        public Dictionary<string, string> Parameters { get; set; } = new(StringComparer.Ordinal);
        public int? ImportedTargetRow { get; set; }
    }

    /// <summary>
    /// DisplayText joins Type and Description with two spaces. Entries are available by default;
    /// UnavailableReason is empty until set.
    /// </summary>
    private sealed class ProgramOperationTypeOption
    {
        public ProgramOperationTypeOption(string type, string description)
        {
            Type = type;
            Description = description;
        }

        public string Type { get; }
        public string Description { get; }
        public string DisplayText => Type + "  " + Description;
        public bool IsAvailable { get; set; } = true;
        public string UnavailableReason { get; set; } = string.Empty;
        public override string ToString() => DisplayText;
    }

    /// <summary>
    /// The base dictionaries are created empty and compare keys case-insensitively. The En
    /// dictionaries have no initializer and stay null until set. CreateDefault fills a new instance
    /// through EnsureDisplayNameDefaults.
    /// </summary>
    private sealed class DisplayNameConfig
    {
        public static DisplayNameConfig CreateDefault()
        {
            var config = new DisplayNameConfig();
            EnsureDisplayNameDefaults(config);
            return config;
        }

        public Dictionary<string, string> X { get; set; } = new(StringComparer.OrdinalIgnoreCase);
        public Dictionary<string, string> Y { get; set; } = new(StringComparer.OrdinalIgnoreCase);
        public Dictionary<string, string> M { get; set; } = new(StringComparer.OrdinalIgnoreCase);
        public Dictionary<string, string> UART { get; set; } = new(StringComparer.OrdinalIgnoreCase);
        public Dictionary<string, string> Programs { get; set; } = new(StringComparer.OrdinalIgnoreCase);
        public Dictionary<string, string> Variables { get; set; } = new(StringComparer.OrdinalIgnoreCase);
        public Dictionary<string, LocalizedErrorText> ErrorCodes { get; set; } = new(StringComparer.OrdinalIgnoreCase);
        public Dictionary<string, string> XEn { get; set; }
        public Dictionary<string, string> YEn { get; set; }
        public Dictionary<string, string> MEn { get; set; }
        public Dictionary<string, string> UARTEn { get; set; }
        public Dictionary<string, string> ProgramsEn { get; set; }
        public Dictionary<string, string> VariablesEn { get; set; }
    }

    /// <summary>
    /// Immutable pair of a display-name category and a key within it.
    /// </summary>
    private sealed class DisplayNameRowTag
    {
        public DisplayNameRowTag(string category, string key)
        {
            Category = category;
            Key = key;
        }

        public string Category { get; }
        public string Key { get; }
    }

    /// <summary>
    /// Root of a saved program file; new instances carry FormatVersion 9. The configuration
    /// sections are nullable, while the three lists start empty rather than null.
    /// </summary>
    private sealed class ProgramFileModel
    {
        public int FormatVersion { get; set; } = 9;
        public DisplayNameConfig? DisplayNames { get; set; }
        public MotionSystemConfigModel? SystemSettings { get; set; }
        public PixelPulseRatioConfig? PixelPulseRatio { get; set; }
        public RoiConfigFile? RoiConfiguration { get; set; }
        public AffineData? AffineCalibration { get; set; }
        public List<ProgramSlotFileItem> Programs { get; set; } = new();
        public List<ProgramPointFileItem> Points { get; set; } = new();
        public List<ProgramOperationFileItem> Operations { get; set; } = new();
    }

    /// <summary>
    /// Points-only file shape; new instances carry FormatVersion 1.
    /// </summary>
    private sealed class ProgramPointFileModel
    {
        public int FormatVersion { get; set; } = 1;
        public List<ProgramPointFileItem> Points { get; set; } = new();
    }

    /// <summary>
    /// File form of one program slot: its index, name, and its own operations, functions and
    /// points.
    /// </summary>
    private sealed class ProgramSlotFileItem
    {
        public int ProgramIndex { get; set; }
        public string Name { get; set; } = string.Empty;
        public List<ProgramOperationFileItem> Operations { get; set; } = new();
        public List<ProgramFunctionFileItem> Functions { get; set; } = new();
        public List<ProgramPointFileItem> Points { get; set; } = new();
    }

    private sealed class ProgramFunctionFileItem
    {
        public int FunctionId { get; set; }
        public string Name { get; set; } = string.Empty;
        public List<ProgramOperationFileItem> Operations { get; set; } = new();
    }

    private sealed class ProgramOperationFileItem
    {
        public string Type { get; set; } = string.Empty;
        public string Mark { get; set; } = string.Empty;
        public string Label { get; set; } = string.Empty;
        public Dictionary<string, string> Parameters { get; set; } = new(StringComparer.Ordinal);
    }

    /// <summary>
    /// A point stores all four axes as integers, plus a label that defaults to empty.
    /// </summary>
    private sealed class ProgramPointFileItem
    {
        public int X { get; set; }
        public int Y { get; set; }
        public int Z { get; set; }
        public int R { get; set; }
        public string Label { get; set; } = string.Empty;
    }

    /// <summary>
    /// In-memory form of a slot. Operations use the editable row model instead of the file item
    /// type.
    /// </summary>
    private sealed class ProgramSlotModel
    {
        public string Name { get; set; } = string.Empty;
        public List<ProgramOperationRowModel> Operations { get; set; } = new();
        public List<ProgramFunctionModel> Functions { get; set; } = new();
        public List<ProgramPointFileItem> Points { get; set; } = new();
    }

    private sealed partial class ProgramFunctionModel
    {
        public int FunctionId { get; set; }
    }

    private void ProgramTypeTree_NodeMouseDoubleClick(object? sender, TreeNodeMouseClickEventArgs e)
    {
        // Acts only on nodes tagged with an operation type, or with a function slot whose Function
        // is not null. Any other node, or a null node, returns early.
        if (e.Node?.Tag is not ProgramOperationTypeOption &&
            (e.Node?.Tag as ProgramFunctionTreeSlot)?.Function is null)
        return;
        // Reuses the add button's click path. The null-conditional call means nothing happens if
        // the button is absent.
        btnProgramAddSelectedOp?.PerformClick();
    }

    private void AddProgramParamTextRow(string name, string value, string? parameterKey, ref MainForm.ProgramParamGridContext context)
    {
        // With no explicit key, the display name doubles as the parameter key. The key is stored
        // in row.Tag so later code can map the row back to its parameter.
        var key = parameterKey ?? name;
        var rowIndex = dgvProgramParams.Rows.Add(name, value, GetProgramParameterDescription(context.model.Type, key, name));
        var row = dgvProgramParams.Rows[rowIndex];
        row.Cells[colProgramParamName.Name].ReadOnly = true;
        row.Tag = key;
    }

    private int AddProgramParamComboRow(string displayName, string parameterKey, string value, string[] options, ref MainForm.ProgramParamGridContext context)
    {
        // For the axis parameter, the display name passed in is replaced by the fixed text "Axis".
        if (string.Equals(parameterKey, "axis", StringComparison.Ordinal))
            displayName = "Axis";

        var selectedValue = value;
        if (string.Equals(parameterKey, "variable_index", StringComparison.Ordinal))
        {
            // Normalizes a variable value to the exact option text. A system count variable
            // becomes the first option that is also one. A numbered variable becomes the option
            // with the same parsed index. If nothing matches, the raw value is kept.
            if (IsProgramSystemCountVariable(value))
            {
                selectedValue = options.FirstOrDefault(IsProgramSystemCountVariable) ?? value;
            }
            else if (TryParseProgramVariableIndex(value, out var variableIndex))
            {
                selectedValue = options.FirstOrDefault(option =>
                    TryParseProgramVariableIndex(option, out var optionIndex) &&
                    optionIndex == variableIndex) ?? value;
            }
        }

        // Only WAIT_FOR_SIGNAL's timeout_error_code may be blank. A stored value that is not among
        // the options is cleared, so the cell shows nothing instead of an unknown code.
        var allowsEmptyValue = context.model.Type == "WAIT_FOR_SIGNAL" &&
            string.Equals(parameterKey, "timeout_error_code", StringComparison.Ordinal);
        if (allowsEmptyValue && !options.Contains(selectedValue, StringComparer.Ordinal))
            selectedValue = string.Empty;

        // The row is first added with a plain value cell. Its value cell is replaced by the combo
        // below.
        var rowIndex = dgvProgramParams.Rows.Add(displayName, selectedValue, GetProgramParameterDescription(context.model.Type, parameterKey, displayName));
        var row = dgvProgramParams.Rows[rowIndex];
        row.Cells[colProgramParamName.Name].ReadOnly = true;
        row.Tag = parameterKey;

        var combo = new DataGridViewComboBoxCell
        {
            DisplayStyle = DataGridViewComboBoxDisplayStyle.DropDownButton,
            FlatStyle = FlatStyle.Standard,
            DropDownWidth = 220
        };
        combo.Items.AddRange(options);
        // DataGridView raises a DataError when a combo cell's value is not in its Items, so an
        // unknown value is added as an extra item. Example: options A and B with stored C gives
        // items A, B, C. The blank timeout case skips this and sets the value to null instead.
        if (!combo.Items.Contains(selectedValue) && !allowsEmptyValue)
            combo.Items.Add(selectedValue);
        combo.Value = allowsEmptyValue && selectedValue.Length == 0 ? null : selectedValue;
        row.Cells[colProgramParamValue.Name] = combo;
        return rowIndex;
    }

    /// <summary>
    /// Uses one string as both the display name and the parameter key.
    /// </summary>
    private int AddProgramParamComboRowSameKey(string name, string value, string[] options, ref MainForm.ProgramParamGridContext context)
        => AddProgramParamComboRow(name, name, value, options, ref context);

    private int AddEditableProgramParamComboRow(string displayName, string parameterKey, string value, string[] options, ref MainForm.ProgramParamGridContext context)
    {
        var rowIndex = AddProgramParamComboRow(displayName, parameterKey, value, options, ref context);
        // Builds a normal combo row, then marks its value cell with EditableProgramComboCellTag.
        dgvProgramParams.Rows[rowIndex].Cells[colProgramParamValue.Name].Tag = EditableProgramComboCellTag;
        return rowIndex;
    }

    private void AddProgramConditionComboRow(string name, string value, string[] options, ref MainForm.ProgramParamGridContext context)
    {
        // Condition rows are editable combos keyed by their display name.
        var rowIndex = AddEditableProgramParamComboRow(name, name, value, options, ref context);
        if (dgvProgramParams.Rows[rowIndex].Cells[colProgramParamValue.Name] is DataGridViewComboBoxCell combo)
        {
            combo.DisplayStyle = DataGridViewComboBoxDisplayStyle.DropDownButton;
        }
    }

    private string GetProgramGridParam(string name, [Optional, DefaultParameterValue("0")] string fallback, ref MainForm.ProgramParamGridContext context)
        => context.model.Parameters.TryGetValue(name, out var value) ? value : fallback;

    private void AddProgramDefaultOrCurrentRow(string displayName, string parameterKey, ref MainForm.ProgramParamGridContext context)
    {
        // A missing key counts as system default. The two stored sentinels are matched without
        // regard to case and shown as localized labels. Any other value is shown as stored and
        // becomes an extra combo item.
        var defaultText = LocalText("系统默认", "System Default");
        var currentText = LocalText("使用当前值", "Use Current");
        var currentValue = GetProgramGridParam(parameterKey, ProgramSystemDefaultParameterText, ref context);
        var displayValue = string.Equals(currentValue, ProgramSystemDefaultParameterText, StringComparison.OrdinalIgnoreCase)
            ? defaultText
            : string.Equals(currentValue, ProgramUseCurrentParameterText, StringComparison.OrdinalIgnoreCase)
                ? currentText
                : currentValue;
        AddEditableProgramParamComboRow(displayName, parameterKey, displayValue,
            new[]
            {
                defaultText,
                currentText
            }, ref context);
    }

    private void AddProgramHomeModeRow(string defaultValue, ref MainForm.ProgramParamGridContext context)
    {
        var currentValue = GetProgramGridParam("home_mode", defaultValue, ref context);
        // First builds an ordinary combo row holding "1" and "2". That value cell is then replaced
        // by a data-bound cell, which shows the localized stage names but still stores "1" or "2".
        var rowIndex = AddProgramParamComboRow(LocalText("模式", "Mode"), "home_mode", currentValue,
            new[] { "1", "2" }, ref context);
        var combo = new DataGridViewComboBoxCell
        {
            DisplayStyle = DataGridViewComboBoxDisplayStyle.DropDownButton,
            FlatStyle = FlatStyle.Standard,
            DropDownWidth = 220,
            DisplayMember = nameof(ProgramParameterOption.Display),
            ValueMember = nameof(ProgramParameterOption.Value),
            DataSource = new List<ProgramParameterOption>
            {
                new ProgramParameterOption { Value = "1", Display = LocalText("单段", "Single-stage") },
                new ProgramParameterOption { Value = "2", Display = LocalText("三段", "Three-stage") }
            }
        };
        combo.Value = currentValue;
        dgvProgramParams.Rows[rowIndex].Cells[colProgramParamValue.Name] = combo;
    }

    private List<ProgramParameterOption> BuildCompensationIdOptions(bool includeNoCompensation, string currentValue, ref MainForm.ProgramParamGridContext context)
    {
        // Option order: an optional "none" entry first, then distinct ROI ids from 0 to 7 in
        // ascending order. Example: ids 3, 1, 3, 9 give 1 and 3. With no usable ids, 0 is offered
        // alone.
        var values = new List<ProgramParameterOption>();
        if (includeNoCompensation)
            values.Add(new ProgramParameterOption { Value = NoCompensationIdText, Display = T("ProgramParam.CompensationId.None") + " (0xFFFFFFFF)" });

        var ids = roiList.Where(roi => roi.Id >= 0 && roi.Id < 8).Select(roi => roi.Id).Distinct().OrderBy(id => id).ToArray();
        if (ids.Length == 0)
            ids = new[] { 0 };

        foreach (var id in ids)
        {
            var text = id.ToString(CultureInfo.InvariantCulture);
            values.Add(new ProgramParameterOption { Value = text, Display = T("ProgramParam.CompensationId.OffsetPrefix") + " " + text });
        }

        // A stored value missing from the list is appended with a matching label, so the bound
        // cell can always hold it.
        if (!values.Any(option => string.Equals(option.Value, currentValue, StringComparison.Ordinal)))
        {
            var display = string.Equals(currentValue, NoCompensationIdText, StringComparison.Ordinal)
                ? T("ProgramParam.CompensationId.None") + " (0xFFFFFFFF)"
                : T("ProgramParam.CompensationId.OffsetPrefix") + " " + currentValue;
            values.Add(new ProgramParameterOption { Value = currentValue, Display = display });
        }

        return values;
    }

    private void AddCompensationIdRow(string parameterKey, bool includeNoCompensation, string defaultValue, ref MainForm.ProgramParamGridContext context)
    {
        var currentValue = GetProgramGridParam(parameterKey, defaultValue, ref context);
        var options = BuildCompensationIdOptions(includeNoCompensation, currentValue, ref context);
        // The description lookup uses the parameter key as its fallback name. The plain value cell
        // is then replaced by a combo bound to options that always contain currentValue.
        var rowIndex = dgvProgramParams.Rows.Add(
            T("ProgramParam.CompensationId.Name"),
            currentValue,
            GetProgramParameterDescription(context.model.Type, parameterKey, parameterKey));
        var row = dgvProgramParams.Rows[rowIndex];
        row.Cells[colProgramParamName.Name].ReadOnly = true;
        row.Tag = parameterKey;
        row.Cells[colProgramParamValue.Name] = new DataGridViewComboBoxCell
        {
            DisplayStyle = DataGridViewComboBoxDisplayStyle.DropDownButton,
            FlatStyle = FlatStyle.Standard,
            DropDownWidth = 220,
            DisplayMember = nameof(ProgramParameterOption.Display),
            ValueMember = nameof(ProgramParameterOption.Value),
            DataSource = options,
            Value = currentValue
        };
    }

    private void AddOptionalCompensationIdRow(ref MainForm.ProgramParamGridContext context)
    {
        // An optional compensation row offers the "none" entry and defaults to it when the
        // parameter is missing.
        AddCompensationIdRow("compensation_id", true, NoCompensationIdText, ref context);
    }

    /// <summary>
    /// Lazy depth-first pre-order walk: each node is yielded before its children, recursing once
    /// per tree level.
    /// </summary>
    internal static IEnumerable<TreeNode> EnumerateTreeNodes(TreeNodeCollection nodes)
    {
        foreach (TreeNode node in nodes)
        {
            yield return node;
            foreach (var descendant in EnumerateTreeNodes(node.Nodes))
                yield return descendant;
        }
    }

    /// <summary>
    /// Clears the field once the provisioning form has closed, so it no longer points at a closed
    /// form.
    /// </summary>
    private void EspProvisioningForm_FormClosed(object? sender, FormClosedEventArgs e) => _espProvisioningForm = null;

    private string GetSummaryParam(string name, [Optional, DefaultParameterValue("0")] string fallback, ref MainForm.OperationSummaryContext context)
        => GetProgramParam(context.model, name, fallback);

    /// <summary>
    /// Result is the localized label, one space, then the value; the context is not read.
    /// </summary>
    private string FormatSummaryItem(string zh, string en, string value, ref MainForm.OperationSummaryContext context)
        => LocalText(zh, en) + " " + value;

    /// <summary>
    /// Summary pieces are separated by two spaces.
    /// </summary>
    internal static string JoinSummaryItems(params string[] values) => string.Join("  ", values);

    /// <summary>
    /// The sentinels are matched exactly, including case, and replaced by a localized word with no
    /// unit. Example: "5000" with unit "pulse/s²" gives "5000 pulse/s²".
    /// </summary>
    private string FormatSummaryValueWithUnit(string value, string unit, ref MainForm.OperationSummaryContext context)
    {
        if (value == ProgramUseCurrentParameterText) return LocalText("当前值", "Current");
        if (value == ProgramSystemDefaultParameterText) return LocalText("系统默认", "Default");
        return value + " " + unit;
    }

    private string FormatSummaryParam(string name, string zh, string en, [Optional, DefaultParameterValue("")] string unit, [Optional, DefaultParameterValue("0")] string fallback, ref MainForm.OperationSummaryContext context)
        => FormatSummaryItem(zh, en, unit.Length == 0 ? GetSummaryParam(name, fallback, ref context) : FormatSummaryValueWithUnit(GetSummaryParam(name, fallback, ref context), unit, ref context), ref context);

    private string FormatSummaryCompensation([Optional, DefaultParameterValue("compensation_id")] string name, [Optional, DefaultParameterValue(NoCompensationIdText)] string fallback, ref MainForm.OperationSummaryContext context)
        => FormatSummaryItem("补偿", "Offset", GetSummaryParam(name, fallback, ref context) == NoCompensationIdText ? LocalText("无", "None") : GetSummaryParam(name, fallback, ref context), ref context);

    private string FormatSummaryPoint(ref MainForm.OperationSummaryContext context)
        => FormatSummaryItem("点位", "Point", GetOperationSummaryPoint(GetSummaryParam("point_index", "0", ref context)), ref context);

    private string FormatSummaryMotor(ref MainForm.OperationSummaryContext context)
        => GetOperationSummaryMotor(GetSummaryParam("motor_index", "4", ref context));

    private string FormatSummaryAcceleration([Optional, DefaultParameterValue("acceleration_steps_s2")] string name, [Optional, DefaultParameterValue("加速度")] string zh, [Optional, DefaultParameterValue("Accel")] string en, ref MainForm.OperationSummaryContext context)
        => FormatSummaryParam(name, zh, en, "pulse/s²", "32000", ref context);

    private string FormatSummaryCoordinates([Optional, DefaultParameterValue(true)] bool includeR, ref MainForm.OperationSummaryContext context)
        => $"X={GetSummaryParam("x", "0", ref context)} Y={GetSummaryParam("y", "0", ref context)} Z={GetSummaryParam("z", "0", ref context)}"
            + (includeR ? " R=" + GetSummaryParam("r", "0", ref context) : string.Empty);

    private string FormatSummarySafeZ(ref MainForm.OperationSummaryContext context)
        => FormatSummaryParam("safe_z", "安全Z", "Safe Z", "", "0", ref context);

    private string FormatSummaryOutput([Optional, DefaultParameterValue("io_value")] string valueName, [Optional, DefaultParameterValue("0")] string fallback, ref MainForm.OperationSummaryContext context)
        => GetOperationSummaryOutput(GetSummaryParam("io_index", DefaultPickIoIndex.ToString(CultureInfo.InvariantCulture), ref context))
            + " = " + GetProgramIoValueDisplayValue(GetSummaryParam(valueName, fallback, ref context));

    private string FormatSummaryInputCondition(ref MainForm.OperationSummaryContext context)
    {
        // A manual compare source uses the literal compare_value. Any other source is formatted as
        // an operand like the input.
        var compareSource = GetSummaryParam("compare_source", ProgramXStateCloseText, ref context);
        var compareValue = IsJumpIfInputManualValueText(compareSource)
            ? GetSummaryParam("compare_value", "0", ref context)
            : GetOperationSummaryOperand(compareSource);
        // Only "=" and "<>" are rewritten, to "==" and "!="; other operators pass through.
        // Example: manual value 1 with "<>" gives "<input operand> != 1".
        var condition = GetSummaryParam("condition", "=", ref context) switch { "=" => "==", "<>" => "!=", var value => value };
        return $"{GetOperationSummaryOperand(GetSummaryParam("input_index", "X0", ref context))} {condition} {compareValue}";
    }

    private string FormatSummaryJumpTarget(ref MainForm.OperationSummaryContext context)
    {
        // A jump to the current row is shown as "This row" in English; in Chinese the constant
        // itself is the text.
        var target = GetProgramJumpTargetMark(context.model, ProgramJumpTargetCurrentRowText);
        if (IsProgramCurrentRowTargetText(target))
            target = LocalText(ProgramJumpTargetCurrentRowText, "This row");
        return LocalText("跳转", "Jump") + " " + target;
    }

    private string FormatSummaryHomeMode(string fallback, ref MainForm.OperationSummaryContext context)
    {
        var mode = GetSummaryParam("home_mode", fallback, ref context);
        // Modes 1 and 2 get stage names; any other mode falls back to a generic "Mode <value>"
        // item.
        return mode switch
        {
            "1" => LocalText("单段回零", "Single-stage home"),
            "2" => LocalText("三段回零", "Three-stage home"),
            _ => FormatSummaryItem("模式", "Mode", mode, ref context)
        };
    }
        /// <summary>
        /// Removes entries that ProgramMirrorData.Equivalent finds equal to the same key in
        /// standard, and scalar values whose text is empty or whitespace. Nested objects are pruned
        /// recursively against the matching standard object, or against null if there is none.
        /// Arrays are not descended into.
        /// </summary>
        internal static void RemoveStandardJsonValues(JsonObject values, JsonObject? standard)
        {
            // Iterates over a snapshot, because entries are removed from values inside the loop.
            foreach (var pair in values.ToArray())
            {
                var key = pair.Key;
                var node = pair.Value;
                if (ProgramMirrorData.Equivalent(node, standard?[key]) ||
                    node is JsonValue && string.IsNullOrWhiteSpace(node.ToString()))
                {
                    values.Remove(key);
                }
                else if (node is JsonObject child)
                {
                    RemoveStandardJsonValues(child, standard?[key] as JsonObject);
                    // A child emptied by pruning is dropped too. Example: {"a":" ","b":{"c":""}}
                    // with no standard ends up as {}.
                    if (child.Count == 0)
                        values.Remove(key);
                }
            }
        }
    }
}
