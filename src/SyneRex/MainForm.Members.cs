/*
 * Collects small MainForm members that the other MainForm files call. These are shared constants,
 * the three context fields that the parameter-grid, operation-summary and acceleration-diagnostic
 * helpers receive by ref, one-line forwarders for clicks and logging, and designer-side lookups.
 * The forwarders in the context region always pass the same field. Any change a helper makes to
 * that context therefore stays in the field and is seen by the next helper call. Operation buttons
 * are looked up by name at every use rather than held, the IO check boxes and Y/M buttons are
 * copied into the arrays the status code indexes, and the point-matrix handler checks its input,
 * appends interpolated rows, then saves and refreshes.
 */
using System.Globalization;

namespace SyneRex;

// Members of MainForm that its files call and that stood nowhere: the closure contexts of the
// lifted local functions in MainForm.ParamRowBuilders.cs with the names their callers use, renamed constants,
// calls to methods that nothing else called, and a few other members.
public partial class MainForm
{
    /// <summary>
    /// The config owner byte is the byte directly after the system mode byte in the heartbeat, so
    /// the two offsets move together.
    /// </summary>
    private const int HEARTBEAT_CONFIG_OWNER_OFFSET = HEARTBEAT_SYSTEM_MODE_OFFSET + 1;
    /// <summary>
    /// Highest valid ROI index: with a count of N ids, the valid indices run from 0 to N-1.
    /// </summary>
    private const int ROI_MAX_INDEX = (int)OffsetIdCount - 1;
    private const CMD_ID_LONG CMD_ID_PROGRAM_STOP = CMD_ID_LONG.CMD_PROGRAM_STOP;
    /// <summary>
    /// The enum value is narrowed to a byte. Constant casts are checked at compile time, so a value
    /// above 255 would fail to build rather than wrap.
    /// </summary>
    private const byte APP_CMD_SYSTEM_REINITIALIZE = (byte)CMD_ID_LONG.SYSTEM_REINITIALIZE;

    private bool _editorDraftSaveInProgress;
    /// <summary>
    /// One store instance is created with the form and kept for its lifetime.
    /// </summary>
    private readonly HostMachineUserDataStore _hostMachineUserDataStore = new();

    #region Closure contexts of the lifted local functions (MainForm.ParamRowBuilders.cs)

    /// <summary>
    /// A struct passed by ref, so the helpers change the field itself and not a copy.
    /// </summary>
    private struct ProgramParamGridContext
    {
        public ProgramOperationRowModel model;
    }

    private struct OperationSummaryContext
    {
        public ProgramOperationRowModel model;
    }

    /// <summary>
    /// sections is the caller's warning list. AppendInterpolationTableWarning stores it here before
    /// each diagnostic call.
    /// </summary>
    private struct AccelerationDiagnosticContext
    {
        public MotionSystemConfigModel config;
        public List<string> sections;
    }

    // Set by AddProgramParamRowsForModel, BuildProgramOperationSummary and
    // BuildAccelerationTableWarning for the local functions they call.
    private ProgramParamGridContext _programParamGridContext;
    private OperationSummaryContext _operationSummaryContext;
    private AccelerationDiagnosticContext _accelerationDiagnosticContext;

    /// <summary>
    /// Takes the model as an argument, while every helper below is handed _programParamGridContext
    /// by ref.
    /// </summary>
    private string ProgramModelValue(ProgramOperationRowModel model, string name, string fallback) => GetProgramParam(model, name, fallback);
    private void AddProgramParamRow(string name, string value, string? parameterKey = null) => AddProgramParamTextRow(name, value, parameterKey, ref _programParamGridContext);
    private int AddProgramParamCombo(string displayName, string parameterKey, string value, string[] options) => AddProgramParamComboRow(displayName, parameterKey, value, options, ref _programParamGridContext);
    /// <summary>
    /// The display name is also used as the parameter key. AddProgramParamPointCombo below makes
    /// exactly the same call under another name.
    /// </summary>
    private int AddProgramParamCombo(string name, string value, string[] options) => AddProgramParamComboRowSameKey(name, value, options, ref _programParamGridContext);
    private int AddProgramParamPointCombo(string name, string value, string[] options) => AddProgramParamComboRowSameKey(name, value, options, ref _programParamGridContext);
    private int AddProgramIndexerTargetRow(string displayName, string parameterKey, string value, string[] options) => AddEditableProgramParamComboRow(displayName, parameterKey, value, options, ref _programParamGridContext);
    private void AddProgramSpeedRow(string displayName, string parameterKey) => AddProgramDefaultOrCurrentRow(displayName, parameterKey, ref _programParamGridContext);
    private void AddProgramParamHomeModeRow(string defaultValue) => AddProgramHomeModeRow(defaultValue, ref _programParamGridContext);
    private void AddProgramParamRequestRoiRow(string parameterKey, bool includeNoCompensation, string defaultValue) => AddCompensationIdRow(parameterKey, includeNoCompensation, defaultValue, ref _programParamGridContext);
    private void AddProgramParamCompensationIdRow() => AddOptionalCompensationIdRow(ref _programParamGridContext);

    /// <summary>
    /// A missing field reads as "0" unless the caller gives another fallback.
    /// </summary>
    private string GetOptionalOperationField(string name, string fallback = "0") => GetSummaryParam(name, fallback, ref _operationSummaryContext);
    private string FormatProgramLabeledValue(string zh, string en, string value) => FormatSummaryItem(zh, en, value, ref _operationSummaryContext);
    /// <summary>
    /// Static and given no context, so joining never touches _operationSummaryContext.
    /// </summary>
    private static string JoinProgramSummaryItems(params string[] values) => JoinSummaryItems(values);
    private string FormatProgramUnitValue(string value, string unit) => FormatSummaryValueWithUnit(value, unit, ref _operationSummaryContext);
    private string FormatProgramParameterSummary(string name, string zh, string en, string unit = "", string fallback = "0") => FormatSummaryParam(name, zh, en, unit, fallback, ref _operationSummaryContext);
    /// <summary>
    /// By default this reads the "compensation_id" parameter and shows NoCompensationIdText when it
    /// is absent.
    /// </summary>
    private string BuildProgramCompensationSummary(string name = "compensation_id", string fallback = NoCompensationIdText) => FormatSummaryCompensation(name, fallback, ref _operationSummaryContext);
    private string BuildProgramPointSummary() => FormatSummaryPoint(ref _operationSummaryContext);
    private string BuildProgramMotorSummary() => FormatSummaryMotor(ref _operationSummaryContext);
    private string BuildProgramAccelerationSummary(string name = "acceleration_steps_s2", string zh = "加速度", string en = "Accel") => FormatSummaryAcceleration(name, zh, en, ref _operationSummaryContext);
    private string BuildProgramXyzSummary(bool includeOptionalR = true) => FormatSummaryCoordinates(includeOptionalR, ref _operationSummaryContext);
    private string BuildProgramSafeZSummary() => FormatSummarySafeZ(ref _operationSummaryContext);
    private string BuildProgramOutputSummary(string valueName = "io_value", string fallback = "0") => FormatSummaryOutput(valueName, fallback, ref _operationSummaryContext);
    private string BuildProgramConditionSummary() => FormatSummaryInputCondition(ref _operationSummaryContext);
    private string BuildProgramFlowTargetSummary() => FormatSummaryJumpTarget(ref _operationSummaryContext);
    private string BuildProgramHomeModeSummary(string fallback) => FormatSummaryHomeMode(fallback, ref _operationSummaryContext);

    /// <summary>
    /// Only sections is replaced here. config keeps whatever was last stored in the context, so the
    /// caller must set it before the first warning.
    /// </summary>
    private void AppendInterpolationTableWarning(string name, uint rate, uint acceleration, List<string> sections)
    {
        // The list is stored before the call because the diagnostic receives only the context.
        _accelerationDiagnosticContext.sections = sections;
        ApplyAccelerationDiagnostic(name, rate, acceleration, ref _accelerationDiagnosticContext);
    }

    #endregion

    #region Calls to methods that nothing else called

    private string StartupText(string zh, string en) => LocalText(zh, en);
    private Task LoadWorkspaceAsync(ProgramLoadRequest request) => LoadWorkspaceProgramAsync(request, false);
    /// <summary>
    /// Update management is gated on the "MACHINE.CONFIGURE" permission of the current host
    /// account.
    /// </summary>
    private bool CanManageUpdates() => HostAccountContext.HasPermission("MACHINE.CONFIGURE");
    /// <summary>
    /// The task is discarded, so the call returns at once and any exception stays inside the task.
    /// </summary>
    private void ShowManualUpdate() => _ = ShowManualUpdateAsync();
    private void LogInfo(string message) => SerialLogger.Shared.Log("Update", message);
    private void AppendRuntimeLog(string tag, string message) => SerialLogger.Shared.Log(tag, message);
    /// <summary>
    /// Passes the form's serial field as the connection to reinitialize.
    /// </summary>
    private Task RunSystemReinitializeOperationAsync(bool emergencyStopFirst) => ExecuteSystemReinitializeAsync(serial, emergencyStopFirst);
    /// <summary>
    /// false means reinitialize without an emergency stop first.
    /// </summary>
    private void btnSystemReinitializeClick() => _ = RunSystemReinitializeOperationAsync(false);
    private void btnPhysicalMultiAxisResetClick() => _ = RunHomeCommandAsync();
    private void btnClearSystemMonitorStatsClick() => ClearSystemMonitorStats();
    private void btnProgramUsageStatFromMcuClick() => UpdateProgramUsageMonitorFromMcu();
    private void btnGlobalVariablesReadClick() => RefreshGlobalVariablesFromMcu();
    private void btnGlobalVariableWriteClick() => WriteSelectedGlobalVariableToMcu();
    private void btnGlobalVariablesClearClick() => ClearGlobalVariablesOnMcu();
    /// <summary>
    /// The argument is the sign of the offset: +1 here and -1 for the minus button.
    /// </summary>
    private void btnProgramApplyOffsetPlusClick() => ApplyProgramPointOffset(1);
    private void btnProgramApplyOffsetMinusClick() => ApplyProgramPointOffset(-1);
    /// <summary>
    /// Sends every program slot to the MCU.
    /// </summary>
    private void btnProgramSaveToFileClick() => DownloadAllProgramSlotsToMcu();
    private void btnProgramSaveSlotToLocalClick() => _ = SaveEditorDraftsAsync();
    /// <summary>
    /// The lambda runs once per slot, so each of the ProgramSlotCount entries is its own default
    /// model, not one shared instance.
    /// </summary>
    private static List<ProgramSlotModel> CreateDefaultProgramSlots() => Enumerable.Range(0, ProgramSlotCount).Select(_ => CreateDefaultProgramSlotModel()).ToList();

    #endregion

    #region Designer companions

    // The operation buttons live on the task window, which may swap a button for a latched one
    // (ApplyOperationButtonTypes): each use looks the current instance up by name.
    private ButtonBase btnOperationSingleRun => GetOperationButton(nameof(btnOperationSingleRun));
    private ButtonBase btnOperationRun => GetOperationButton(nameof(btnOperationRun));
    private ButtonBase btnOperationResume => GetOperationButton(nameof(btnOperationResume));
    private ButtonBase btnOperationPause => GetOperationButton(nameof(btnOperationPause));
    private ButtonBase btnOperationStop => GetOperationButton(nameof(btnOperationStop));
    private ButtonBase btnOperationSystemReset => GetOperationButton(nameof(btnOperationSystemReset));
    private ButtonBase btnOperationSystemReinitialize => GetOperationButton(nameof(btnOperationSystemReinitialize));
    private ButtonBase btnOperationResetCount => GetOperationButton(nameof(btnOperationResetCount));
    private ButtonBase btnOperationRunPauseResume => GetOperationButton(nameof(btnOperationRunPauseResume));
    private ButtonBase btnOperationPauseResume => GetOperationButton(nameof(btnOperationPauseResume));
    private ButtonBase btnOperationEmergencyReset => GetOperationButton(nameof(btnOperationEmergencyReset));
    private ButtonBase btnOperationEmergencyInitialize => GetOperationButton(nameof(btnOperationEmergencyInitialize));

    /// <summary>
    /// The task editor window is asked first. The operation panel is searched only when that window
    /// is absent or knows no such name. With neither available, the result is null.
    /// </summary>
    private ButtonBase GetOperationButton(string name) =>
        _taskEditorWindow?.GetOperationButton(name)
        ?? _operationPanelForm?.OperationButtons.FirstOrDefault(button => button.Name == name);

    /// <summary>
    /// Copies X0 to X39 into xStateCheckBoxes from index 0. That array must hold at least 40
    /// entries, or Array.Copy throws.
    /// </summary>
    private void InitIoStatusCheckBoxes()
    {
        CheckBox[] inputs =
        [
            checkBoxX0, checkBoxX1, checkBoxX2, checkBoxX3, checkBoxX4, checkBoxX5, checkBoxX6, checkBoxX7,
            checkBoxX8, checkBoxX9, checkBoxX10, checkBoxX11, checkBoxX12, checkBoxX13, checkBoxX14, checkBoxX15,
            checkBoxX16, checkBoxX17, checkBoxX18, checkBoxX19, checkBoxX20, checkBoxX21, checkBoxX22, checkBoxX23,
            checkBoxX24, checkBoxX25, checkBoxX26, checkBoxX27, checkBoxX28, checkBoxX29, checkBoxX30, checkBoxX31,
            checkBoxX32, checkBoxX33, checkBoxX34, checkBoxX35, checkBoxX36, checkBoxX37, checkBoxX38, checkBoxX39
        ];
        // Only the first 40 slots are filled, in the same order as the input numbers.
        Array.Copy(inputs, xStateCheckBoxes, inputs.Length);
    }

    /// <summary>The board shows Y0-Y23 and M0-M7 (Y24-Y31 stay without a button); a click switches
    /// the output or the motor test.</summary>
    private void BindYIoButtonsToArray()
    {
        Button[] outputs =
        [
            buttonY0, buttonY1, buttonY2, buttonY3, buttonY4, buttonY5, buttonY6, buttonY7,
            buttonY8, buttonY9, buttonY10, buttonY11, buttonY12, buttonY13, buttonY14, buttonY15,
            buttonY16, buttonY17, buttonY18, buttonY19, buttonY20, buttonY21, buttonY22, buttonY23
        ];
        // yStateButtons needs at least 24 entries; any entries past Y23 keep their earlier value.
        Array.Copy(outputs, yStateButtons, outputs.Length);
        Button[] motors = [buttonM0, buttonM1, buttonM2, buttonM3, buttonM4, buttonM5, buttonM6, buttonM7];
        // Motor buttons M0 to M7 fill the first 8 entries of motorStateButtons.
        Array.Copy(motors, motorStateButtons, motors.Length);
        for (int index = 0; index < outputs.Length; index++)
        {
            // The index is copied into a local on each pass so every lambda captures its own
            // value. The loop variable is a single variable, so capturing it directly would make
            // every click see 24, its value after the loop.
            int output = index;
            outputs[index].Click += (_, _) => ToggleYOutput(output);
        }
        for (int index = 0; index < motors.Length; index++)
        {
            // Same per-pass copy as for outputs, so button M3 toggles motor 3.
            int motor = index;
            motors[index].Click += (_, _) => ToggleMotorTest(motor);
        }
    }

    #endregion

    #region Program editor

    /// <summary>
    /// Picks the localized caption from the interpolation flag alone.
    /// </summary>
    private string GetSystemModeDisplayName(bool interpolation) =>
        interpolation ? LocalText("插补模式", "Interpolation Mode") : LocalText("非插补模式", "Non-Interpolation Mode");

    // The ROI id combos of the parameter grid are built from roiList when the grid is filled.
    private void RefreshRoiComboColumns() => RefreshProgramParamGrid();

    /// <summary>Appends N points evenly spaced from the start to the end XY (Z and R 0).</summary>
    private void btnProgramGeneratePointMatrixClick()
    {
        // Parsing uses the current culture. Any coordinate that fails to parse, or a count below
        // 1, shows one message and adds nothing.
        if (!int.TryParse(txtProgramPointStartX.Text.Trim(), out int startX)
            || !int.TryParse(txtProgramPointStartY.Text.Trim(), out int startY)
            || !int.TryParse(txtProgramPointEndX.Text.Trim(), out int endX)
            || !int.TryParse(txtProgramPointEndY.Text.Trim(), out int endY)
            || nudProgramPointCount.Value < 1)
        {
            AppMessageBox.Show(LocalText("点阵输入错误", "Invalid point matrix input"));
            return;
        }
        // The decimal count is truncated to an int.
        int count = (int)nudProgramPointCount.Value;
        // Remembers where the new rows begin so that only they are selected afterwards.
        int firstInsertedIndex = dgvProgramPoints.Rows.Count;
        // Raised while rows are added and renumbered. The finally clears it even if an add throws.
        _programPointGridLoading = true;
        try
        {
            for (int i = 0; i < count; i++)
            {
                // The first point is the start and the last the end; one point is the start.
                double step = count == 1 ? 0 : (double)i / (count - 1);
                // Example: start X 0, end X 5 and count 3 give steps 0, 0.5 and 1, so X is 0, 2.5
                // rounded away from zero to 3, and 5.
                int x = startX + (int)Math.Round((endX - startX) * step, MidpointRounding.AwayFromZero);
                int y = startY + (int)Math.Round((endY - startY) * step, MidpointRounding.AwayFromZero);
                // The two leading cells are left empty, then X and Y are written in invariant
                // form, with Z and R set to "0".
                dgvProgramPoints.Rows.Add(string.Empty, string.Empty, x.ToString(CultureInfo.InvariantCulture), y.ToString(CultureInfo.InvariantCulture), "0", "0");
            }
            // Renumbering runs once after all rows are added, so the new rows continue the
            // existing numbering.
            RenumberProgramPointRows();
        }
        finally
        {
            _programPointGridLoading = false;
        }
        // Clears the old selection, then selects only the appended rows from firstInsertedIndex
        // on.
        dgvProgramPoints.ClearSelection();
        for (int i = firstInsertedIndex; i < dgvProgramPoints.Rows.Count; i++)
            dgvProgramPoints.Rows[i].Selected = true;
        // Saving happens after the loading flag is cleared, so the saved points include the new
        // rows.
        SaveProgramPointsFromUi();
        UpdateProgramUsageMonitor();
        SetStatus(LocalText($"已生成 {count} 个点位", $"Generated {count} points"));
    }

    #endregion
}
