/*
 * Builds, normalizes and displays the per-row operation models behind the program and
 * instruction-test grids, and runs the form's startup sequence. Each grid row caches a
 * ProgramOperationRowModel in its Tag. GetProgramOperationModel or
 * GetInstructionTestOperationModel reads that model, or creates it from the type cell.
 * CreateNewProgramOperationModel layers interpolation-mode defaults on top for inserted rows. The
 * two Update...RowFromModel methods write the type, summary, size and a red mode-error marker back
 * to the cells. NormalizeProgramParamValueForModel maps display or alternate text for one
 * parameter to its stored form, and two fixed tables supply per-type default parameters and
 * instruction byte sizes. MainForm_Load wires the UI timer and vision events, then loads settings,
 * names, the pixel-pulse ratio, ROI and affine data in a fixed order before applying the UI
 * language.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Windows.Forms;

namespace SyneRex
{
    public partial class MainForm : Form
    {
        /// <summary>
        /// Converts display text or alternate spellings into the canonical stored value for one
        /// parameter; input that matches no rule is returned unchanged.
        /// </summary>
        private static string NormalizeProgramParamValueForModel(string opType, string key, string value)
        {
            // The operation-specific rules run before the generic 系统默认 and 使用当前值 checks, so those
            // keys get their own parsing first.
            if (opType == "TIMER_START" && key == "action" && TryParseTimerAction(value, out var timerAction))
            {
                // Only an action that parses successfully is rewritten here; text that
                // TryParseTimerAction rejects continues down the chain and, if no later rule
                // matches, is stored as typed.
                return TimerActionKey(timerAction);
            }

            // A timeout error code that fails TryParseErrorCodeText is not rejected here; it falls
            // through to the remaining rules like any other value.
            if (opType == "WAIT_FOR_SIGNAL" && key == "timeout_error_code" && TryParseErrorCodeText(value, out var errorCode))
            {
                return FormatErrorCodeKey(errorCode);
            }

            if (opType == "WAIT_FOR_SIGNAL" && key == "timeout_output")
            {
                // The no-output test runs before the Y-output parse, so text recognized as no
                // output is never read as an output index.
                if (IsSignalWaitNoOutput(value))
                {
                    // 255 is the stored value for "no timeout output".
                    return "255";
                }
                // If the value is neither a no-output marker nor a Y output, this block returns
                // nothing and the later rules see the value.
                if (TryParseProgramYOutputIndex(value, out var timeoutOutput))
                {
                    return timeoutOutput.ToString(CultureInfo.InvariantCulture);
                }
            }

            // Matches both the Chinese and English labels, ignoring case, so projects saved in
            // either UI language normalize alike.
            if (string.Equals(value, "系统默认", StringComparison.OrdinalIgnoreCase) || string.Equals(value, "System Default", StringComparison.OrdinalIgnoreCase))
            {
                // Both spellings collapse to one stored constant whatever the key or operation
                // type, so any parameter that reaches this point may hold the system-default
                // marker.
                return ProgramSystemDefaultParameterText;
            }

            if (string.Equals(value, "使用当前值", StringComparison.OrdinalIgnoreCase) || string.Equals(value, "Use Current", StringComparison.OrdinalIgnoreCase))
            {
                // Like the system-default rule, this applies to every key that reaches it, for
                // example the SET_MOTION_PROFILE rates whose table defaults are this same
                // constant.
                return ProgramUseCurrentParameterText;
            }

            // opType is compared exactly and is not normalized inside this method, so the
            // type-specific rules only fire when callers pass canonical names such as TIMER_START.
            if (string.Equals(opType, "TIMER_START", StringComparison.Ordinal) && string.Equals(key, "timer_id", StringComparison.Ordinal)
                && TryParseProgramTimerId(value, out var timerId))
            {
                // Timer ids are stored with a T prefix, e.g. 3 becomes T3.
                return $"T{timerId}";
            }

            // The system count variable is checked before the numeric parse, so its text is kept
            // as the named constant instead of being treated as an index.
            if (string.Equals(opType, "SET_VAR", StringComparison.Ordinal) && string.Equals(key, "variable_index", StringComparison.Ordinal))
            {
                if (IsProgramSystemCountVariable(value))
                {
                    return ProgramSystemCountVariableText;
                }
                if (TryParseProgramVariableIndex(value, out var variableIndex))
                {
                    // Re-formatting with the invariant culture stores the index as plain digits,
                    // however it was entered.
                    return variableIndex.ToString(CultureInfo.InvariantCulture);
                }
            }

            // Applies to io_index in every operation type, not only the IO ones.
            if (string.Equals(key, "io_index", StringComparison.Ordinal) && TryParseProgramYOutputIndex(value, out var ioIndex))
            {
                // This rule is keyed on io_index alone, so it also normalizes io_index for PICK
                // and PLACE, whose table defaults hold DefaultPickIoIndex.
                return ioIndex.ToString(CultureInfo.InvariantCulture);
            }

            // io_value is encoded only for these three types; an io_value under any other type
            // passes through unchanged unless a generic rule above already caught it.
            if ((string.Equals(opType, "IO_WRITE", StringComparison.Ordinal)
                 || string.Equals(opType, "PICK", StringComparison.Ordinal)
                 || string.Equals(opType, "PLACE", StringComparison.Ordinal))
                && string.Equals(key, "io_value", StringComparison.Ordinal)
                && TryEncodeProgramIoValue(value, out var ioValue))
            {
                // The stored form is the integer produced by TryEncodeProgramIoValue, written with
                // invariant digits.
                return ioValue.ToString(CultureInfo.InvariantCulture);
            }

            // input_index and compare_source share one set of four state texts; a value matching
            // none of them falls through to the rules below.
            if (IsSignalComparisonOperation(opType)
                && (string.Equals(key, "input_index", StringComparison.Ordinal) || string.Equals(key, "compare_source", StringComparison.Ordinal)))
            {
                // Checked in order X close, X open, Y close, Y open; the first match wins.
                if (IsProgramXStateCloseText(value))
                {
                    return ProgramXStateCloseText;
                }
                if (IsProgramXStateOpenText(value))
                {
                    return ProgramXStateOpenText;
                }
                if (IsProgramYStateCloseText(value))
                {
                    return ProgramYStateCloseText;
                }
                if (IsProgramYStateOpenText(value))
                {
                    return ProgramYStateOpenText;
                }
            }

            if (IsSignalComparisonOperation(opType) && string.Equals(key, "compare_value", StringComparison.Ordinal))
            {
                // A manual numeric value takes priority over a boolean reading; booleans are
                // stored as True or False.
                if (TryParseJumpIfInputManualValue(value, out var manualValue))
                {
                    return manualValue.ToString(CultureInfo.InvariantCulture);
                }
                if (TryParseProgramBooleanValue(value, out var boolValue))
                {
                    return boolValue ? "True" : "False";
                }
            }

            if (string.Equals(opType, "RUN_MOTOR", StringComparison.Ordinal) && string.Equals(key, "run_mode", StringComparison.Ordinal))
            {
                // Unlike the other rules, this branch has no Try guard, so whatever
                // NormalizeProgramRunMotorMode returns is stored, whether or not it recognized the
                // input.
                return NormalizeProgramRunMotorMode(value);
            }

            // Reaching here means no rule claimed the value, so unrecognized display text is saved
            // verbatim.
            return value;
        }

        /// <summary>
        /// The row's Tag caches its model; Mark and Label are refreshed from the cells on every
        /// call, and a null cell keeps the cached value.
        /// </summary>
        private ProgramOperationRowModel GetProgramOperationModel(DataGridViewRow row)
        {
            // The cached model is reused as is apart from Mark and Label; the type cell is not
            // reread, so the model's Type stays whatever was cached.
            if (row.Tag is ProgramOperationRowModel existing)
            {
                // Only a null cell keeps the cached text; any non-null cell value, including an
                // empty string, overwrites it.
                existing.Mark = row.Cells[colProgramSeqMark.Name].Value?.ToString() ?? existing.Mark;
                existing.Label = row.Cells[colProgramSeqLabel.Name].Value?.ToString() ?? existing.Label;
                return existing;
            }

            // Rows without a model get one built from the type cell; an empty type yields a model
            // with no default parameters.
            var model = CreateDefaultProgramOperationModel(row.Cells[colProgramSeqType.Name].Value?.ToString() ?? string.Empty);
            // A fresh model takes Mark and Label from the cells, and null cells become empty
            // strings.
            model.Mark = row.Cells[colProgramSeqMark.Name].Value?.ToString() ?? string.Empty;
            model.Label = row.Cells[colProgramSeqLabel.Name].Value?.ToString() ?? string.Empty;
            // Storing the model in Tag means later calls take the cached branch, and edits to the
            // returned model stay with the row.
            row.Tag = model;
            return model;
        }

        /// <summary>
        /// Unlike the program grid, test rows have no Mark or Label columns, so a cached model is
        /// returned as is.
        /// </summary>
        private ProgramOperationRowModel GetInstructionTestOperationModel(DataGridViewRow row)
        {
            if (row.Tag is ProgramOperationRowModel existing)
            {
                return existing;
            }

            // The model is built from the test grid's own type column, not the program grid's.
            var model = CreateDefaultProgramOperationModel(row.Cells[colInstructionTestSeqType.Name].Value?.ToString() ?? string.Empty);
            row.Tag = model;
            return model;
        }

        /// <summary>
        /// Applies mode-dependent defaults on top of the per-type defaults; it is used for newly
        /// inserted rows, not for loading existing ones.
        /// </summary>
        private ProgramOperationRowModel CreateNewProgramOperationModel(string opType)
        {
            // CreateDefaultProgramOperationModel normalizes the type, so the checks below read
            // model.Type rather than the raw opType argument.
            var model = CreateDefaultProgramOperationModel(opType);
            bool multiAxis = IsMultiAxisInterpolationMode();
            // Multi-axis interpolation mode defaults motors and outputs to index 4, otherwise to
            // 0; this overrides RUN_MOTOR's table default of 4.
            int defaultMotorIndex = multiAxis ? 4 : 0;
            int defaultIoIndex = multiAxis ? 4 : 0;

            if (string.Equals(model.Type, "RUN_MOTOR", StringComparison.Ordinal)
                || string.Equals(model.Type, "SET_MOTOR_SPEED", StringComparison.Ordinal)
                || string.Equals(model.Type, "STOP_MOTOR", StringComparison.Ordinal)
                || string.Equals(model.Type, "SET_MOTOR_DIRECTION", StringComparison.Ordinal))
            {
                // SET_MOTOR_DIRECTION's table default is 0, so multi-axis mode raises it to 4;
                // outside that mode, the table's 4 for the other three motor types drops to 0.
                model.Parameters["motor_index"] = defaultMotorIndex.ToString(CultureInfo.InvariantCulture);
            }

            // In multi-axis mode TEST_PRECISION keeps its table default of X.
            if (string.Equals(model.Type, "TEST_PRECISION", StringComparison.Ordinal) && !multiAxis)
            {
                model.Parameters["axis"] = "M0";
            }

            if (string.Equals(model.Type, "RUN_INDEXER", StringComparison.Ordinal))
            {
                // Example: multi-axis mode gives M4; otherwise the target is M0, which equals the
                // table default.
                model.Parameters["target"] = $"M{defaultMotorIndex}";
            }

            if (string.Equals(model.Type, "IO_WRITE", StringComparison.Ordinal)
                || string.Equals(model.Type, "PICK", StringComparison.Ordinal)
                || string.Equals(model.Type, "PLACE", StringComparison.Ordinal))
            {
                // For PICK and PLACE this overrides the table's DefaultPickIoIndex with the mode
                // value, 4 or 0.
                model.Parameters["io_index"] = defaultIoIndex.ToString(CultureInfo.InvariantCulture);
            }

            return model;
        }

        /// <summary>
        /// Does not set Mark or Label; GetProgramOperationModel fills them from the cells after
        /// calling this.
        /// </summary>
        private static ProgramOperationRowModel CreateDefaultProgramOperationModel(string opType)
        {
            // The type is normalized first so that alias names reach the switch in their canonical
            // form.
            opType = NormalizeProgramOperationType(opType);
            return new ProgramOperationRowModel
            {
                Type = opType,
                Parameters = GetProgramOperationDefaultParameters(opType)
            };
        }

        /// <summary>
        /// Each call returns a new dictionary, so callers can edit parameters without affecting
        /// other rows. Keys compare ordinally.
        /// </summary>
        private static Dictionary<string, string> GetProgramOperationDefaultParameters(string opType)
        {
            // Cases match the normalized type exactly and case-sensitively. END and
            // SYSTEM_INITIALIZE have sizes in the size table but no case here, so they get the
            // empty default.
            switch (opType)
            {
                case "IO_WRITE":
                    return new Dictionary<string, string>(StringComparer.Ordinal) { ["io_index"] = "0", ["io_value"] = "0", ["delay_ms"] = "0" };
                case "DELAY_MS":
                    return new Dictionary<string, string>(StringComparer.Ordinal) { ["delay_ms"] = "100" };
                case "MOVE_POINT_ID":
                    return new Dictionary<string, string>(StringComparer.Ordinal) { ["point_index"] = "0", ["compensation_id"] = NoCompensationIdText };
                case "MOVE_RELATIVE_POINT":
                    return new Dictionary<string, string>(StringComparer.Ordinal) { ["point_index"] = "0", ["compensation_id"] = NoCompensationIdText };
                case "MOVE_XYZ":
                case "MOVE_XYZR":
                    // MOVE_XYZ and MOVE_XYZR share this set, so MOVE_XYZ also carries an r value.
                    return new Dictionary<string, string>(StringComparer.Ordinal) { ["x"] = "0", ["y"] = "0", ["z"] = "0", ["r"] = "0", ["compensation_id"] = NoCompensationIdText };
                case "MOVE_XYZ_WITH_OFFSET":
                    // The offset variants take an roi_id in place of a compensation_id.
                    return new Dictionary<string, string>(StringComparer.Ordinal) { ["point_index"] = "0", ["offset_option"] = "XY", ["roi_id"] = "0" };
                case "MOVE_RELATIVE":
                    return new Dictionary<string, string>(StringComparer.Ordinal) { ["x"] = "0", ["y"] = "0", ["z"] = "0", ["r"] = "0", ["compensation_id"] = NoCompensationIdText };
                case "SAFE_MOVE_POINT":
                    return new Dictionary<string, string>(StringComparer.Ordinal) { ["point_index"] = "0", ["safe_z"] = "0", ["compensation_id"] = NoCompensationIdText };
                case "SAFE_MOVE_RELATIVE_POINT":
                    return new Dictionary<string, string>(StringComparer.Ordinal) { ["point_index"] = "0", ["safe_z"] = "0", ["compensation_id"] = NoCompensationIdText };
                case "SAFE_MOVE_POINT_WITH_OFFSET":
                    return new Dictionary<string, string>(StringComparer.Ordinal) { ["point_index"] = "0", ["safe_z"] = "0", ["roi_id"] = "0" };
                case "SAFE_MOVE_XYZR":
                case "SAFE_MOVE_RELATIVE":
                    return new Dictionary<string, string>(StringComparer.Ordinal) { ["x"] = "0", ["y"] = "0", ["z"] = "0", ["r"] = "0", ["safe_z"] = "0", ["compensation_id"] = NoCompensationIdText };
                case "MOVE_AXIS_ABSOLUTE":
                case "MOVE_AXIS_RELATIVE":
                    return new Dictionary<string, string>(StringComparer.Ordinal) { ["axis"] = "X", ["pulse_count"] = "0", ["compensation_id"] = NoCompensationIdText };
                case "MOVE_AXIS_ABSOLUTE_POINT":
                case "MOVE_AXIS_RELATIVE_POINT":
                    return new Dictionary<string, string>(StringComparer.Ordinal) { ["axis"] = "X", ["point_index"] = "0", ["compensation_id"] = NoCompensationIdText };
                case "MOVE_AXIS_ABSOLUTE_WITH_OFFSET":
                    return new Dictionary<string, string>(StringComparer.Ordinal) { ["axis"] = "X", ["pulse_count"] = "0", ["roi_id"] = "0" };
                case "ARC_XY":
                    return new Dictionary<string, string>(StringComparer.Ordinal) { ["x"] = "0", ["y"] = "0", ["z"] = "0", ["i"] = "0", ["j"] = "1000", ["direction"] = "CW" };
                case "ARC_THREE_POINT_XY":
                    return new Dictionary<string, string>(StringComparer.Ordinal) { ["start_x"] = "1000", ["start_y"] = "0", ["via_x"] = "2000", ["via_y"] = "1000", ["end_x"] = "1000", ["end_y"] = "2000" };
                case "CIRCLE_XY":
                    return new Dictionary<string, string>(StringComparer.Ordinal) { ["center_x"] = "2000", ["center_y"] = "2000", ["radius"] = "1000", ["direction"] = "CW" };
                case "ELLIPSE_XY":
                    return new Dictionary<string, string>(StringComparer.Ordinal) { ["z"] = "0", ["i"] = "-1000", ["j"] = "0", ["major_radius"] = "1000", ["minor_radius"] = "500", ["rotation_angle_x1000"] = "0", ["direction"] = "CW" };
                case "HOME":
                    // home_order starts at the same system-default constant that the normalizer
                    // produces from either language's label.
                    return new Dictionary<string, string>(StringComparer.Ordinal) { ["axis_mask"] = "MTGM_OP_HOME_ALL", ["home_mode"] = "2", ["home_order"] = ProgramSystemDefaultParameterText };
                case "RESET_AXIS":
                    return new Dictionary<string, string>(StringComparer.Ordinal) { ["axis"] = "X", ["home_mode"] = "1" };
                case "SET_MOTION_PROFILE":
                    // Every field starts at the use-current constant, the same value the
                    // normalizer maps 使用当前值 and Use Current to.
                    return new Dictionary<string, string>(StringComparer.Ordinal)
                    {
                        ["start_rate_hz"] = ProgramUseCurrentParameterText,
                        ["line_rate_hz"] = ProgramUseCurrentParameterText,
                        ["line_accel_steps_s2"] = ProgramUseCurrentParameterText,
                        ["arc_rate_hz"] = ProgramUseCurrentParameterText,
                        ["arc_accel_steps_s2"] = ProgramUseCurrentParameterText,
                        ["pause_decel_steps_s2"] = ProgramUseCurrentParameterText
                    };
                case "SET_HOME_PROFILE":
                    return new Dictionary<string, string>(StringComparer.Ordinal)
                    {
                        ["axis"] = "X",
                        ["stage1_rate_hz"] = ProgramUseCurrentParameterText,
                        ["stage2_rate_hz"] = ProgramUseCurrentParameterText,
                        ["stage3_rate_hz"] = ProgramUseCurrentParameterText,
                        ["release_pulses"] = ProgramUseCurrentParameterText,
                        ["max_travel_pulses"] = ProgramUseCurrentParameterText
                    };
                case "SET_AXIS_RATE_LIMIT":
                    return new Dictionary<string, string>(StringComparer.Ordinal)
                    {
                        ["x_rate_hz"] = ProgramUseCurrentParameterText,
                        ["y_rate_hz"] = ProgramUseCurrentParameterText,
                        ["z_rate_hz"] = ProgramUseCurrentParameterText,
                        ["r_rate_hz"] = ProgramUseCurrentParameterText
                    };
                case "RESTORE_TASK_DEFAULTS":
                    return new Dictionary<string, string>(StringComparer.Ordinal) { ["group"] = "ALL" };
                case "SET_VAR":
                    return new Dictionary<string, string>(StringComparer.Ordinal) { ["variable_index"] = "0", ["assign_mode"] = "=", ["value"] = "0" };
                case "RUN_MOTOR":
                    // run_mode starts as continuous with a pulse_count of 0; for inserted rows,
                    // CreateNewProgramOperationModel replaces motor_index 4.
                    return new Dictionary<string, string>(StringComparer.Ordinal) { ["motor_index"] = "4", ["run_mode"] = ProgramRunMotorModeContinuous, ["pulse_count"] = "0", ["acceleration_steps_s2"] = "32000" };
                case "SET_MOTOR_SPEED":
                    return new Dictionary<string, string>(StringComparer.Ordinal) { ["motor_index"] = "4", ["speed_hz"] = ProgramUseCurrentParameterText };
                case "STOP_MOTOR":
                // MOTOR_STOP and INDEXER_RUN share the defaults of their paired names.
                case "MOTOR_STOP":
                    return new Dictionary<string, string>(StringComparer.Ordinal) { ["motor_index"] = "4", ["deceleration_steps_s2"] = "32000" };
                case "SET_MOTOR_DIRECTION":
                    // Unlike the other motor types, direction rows default to motor 0 in the
                    // table.
                    return new Dictionary<string, string>(StringComparer.Ordinal) { ["motor_index"] = "0", ["direction"] = "0" };
                case "RUN_INDEXER":
                case "INDEXER_RUN":
                    // target carries an M prefix and input_index an X prefix, so both start as
                    // text rather than bare numbers.
                    return new Dictionary<string, string>(StringComparer.Ordinal) { ["target"] = "M0", ["input_index"] = "X0" };
                case "REQUEST_ROI_OFFSET":
                    return new Dictionary<string, string>(StringComparer.Ordinal) { ["roi_id"] = "0" };
                case "OFFSET_COMPENSATION":
                    return new Dictionary<string, string>(StringComparer.Ordinal) { ["axis"] = "X", ["roi_id"] = "0" };
                case "PICK":
                    return new Dictionary<string, string>(StringComparer.Ordinal)
                    {
                        ["point_index"] = "0",
                        ["safe_z"] = "0",
                        ["io_index"] = DefaultPickIoIndex.ToString(CultureInfo.InvariantCulture),
                        ["io_value"] = "0",
                        ["io_delay_ms"] = "100"
                    };
                // PICK and PLACE differ only in io_value: 0 for PICK and 1 for PLACE.
                case "PLACE":
                    return new Dictionary<string, string>(StringComparer.Ordinal)
                    {
                        ["point_index"] = "0",
                        ["safe_z"] = "0",
                        ["io_index"] = DefaultPickIoIndex.ToString(CultureInfo.InvariantCulture),
                        ["io_value"] = "1",
                        ["io_delay_ms"] = "100"
                    };
                case "JUMP":
                    // A JUMP starts with no target mark, while JUMP_IF_INPUT below defaults to the
                    // current-row text.
                    return new Dictionary<string, string>(StringComparer.Ordinal) { [ProgramJumpTargetMarkParameter] = string.Empty };
                case "CALL_FUNCTION":
                    return new Dictionary<string, string>(StringComparer.Ordinal) { ["function_id"] = "0" };
                case "TIMER_START":
                    // timer_id starts as T0, the same T-prefixed form the normalizer produces from
                    // a bare number.
                    return new Dictionary<string, string>(StringComparer.Ordinal) { ["timer_id"] = "T0", ["action"] = "START", ["preset_ms"] = "1000" };
                // timeout_output starts at 4 rather than the no-output value 255, and
                // compare_source starts at the X-closed state text.
                case "WAIT_FOR_SIGNAL":
                    return new Dictionary<string, string>(StringComparer.Ordinal)
                    {
                        ["input_index"] = "X0",
                        ["compare_source"] = ProgramXStateCloseText,
                        ["condition"] = "=",
                        ["timeout_ms"] = "0",
                        ["timeout_output"] = "4",
                        ["timeout_error_code"] = string.Empty
                    };
                case "JUMP_IF_INPUT":
                    return new Dictionary<string, string>(StringComparer.Ordinal)
                    {
                        ["input_index"] = "X0",
                        ["compare_source"] = ProgramXStateCloseText,
                        ["condition"] = "=",
                        [ProgramJumpTargetMarkParameter] = ProgramJumpTargetCurrentRowText
                    };
                case "TEST_PRECISION":
                    return new Dictionary<string, string>(StringComparer.Ordinal) { ["axis"] = "X", ["test_pulse_count"] = "10000", ["test_count"] = "10" };
                // Unknown types get an empty parameter set rather than an error.
                default:
                    return new Dictionary<string, string>(StringComparer.Ordinal);
            }
        }

        /// <summary>
        /// Writes every program-grid column from the model and reattaches the model to Tag, the
        /// reverse of GetProgramOperationModel; call it after changing a model so that summary,
        /// size and mode colouring stay in step.
        /// </summary>
        private void UpdateProgramOperationRowFromModel(DataGridViewRow row, ProgramOperationRowModel model)
        {
            // The cell shows the display name, while the canonical name stays in model.Type.
            row.Cells[colProgramSeqType.Name].Value = GetProgramOperationDisplayType(model.Type);
            row.Cells[colProgramSeqMark.Name].Value = model.Mark;
            row.Cells[colProgramSeqLabel.Name].Value = model.Label;
            row.Cells[colProgramSeqSummary.Name].Value = BuildProgramOperationSummary(model);
            // The size column is refreshed together with the summary, so both always reflect the
            // current model.
            row.Cells[colProgramSeqSize.Name].Value = GetProgramOperationSize(model).ToString(CultureInfo.InvariantCulture);
            // Reassigning Tag makes this model the one that later GetProgramOperationModel calls
            // return.
            row.Tag = model;

            // Rows invalid for the current interpolation mode are drawn in red with the reason as
            // the row's error text; compatible rows have both cleared.
            bool incompatible = TryGetProgramModeCompatibilityReason(model, IsMultiAxisInterpolationMode(), out string reason);
            // Setting ControlText explicitly clears a red colour left over from an earlier
            // incompatible state.
            row.DefaultCellStyle.ForeColor = incompatible ? Color.Red : SystemColors.ControlText;
            row.ErrorText = incompatible ? reason : string.Empty;
        }

        /// <summary>
        /// Mirrors UpdateProgramOperationRowFromModel for the test grid, with the same size cell
        /// and red error handling.
        /// </summary>
        private void UpdateInstructionTestOperationRowFromModel(DataGridViewRow row, ProgramOperationRowModel model)
        {
            row.Cells[colInstructionTestSeqType.Name].Value = GetProgramOperationDisplayType(model.Type);
            row.Cells[colInstructionTestSeqSummary.Name].Value = BuildProgramOperationSummary(model);
            row.Cells[colInstructionTestSeqSize.Name].Value = GetProgramOperationSize(model).ToString(CultureInfo.InvariantCulture);
            row.Tag = model;

            bool incompatible = TryGetProgramModeCompatibilityReason(model, IsMultiAxisInterpolationMode(), out string reason);
            row.DefaultCellStyle.ForeColor = incompatible ? Color.Red : SystemColors.ControlText;
            row.ErrorText = incompatible ? reason : string.Empty;
        }

        /// <summary>
        /// Copies each cell's Value into an array in cell index order; row.Tag is not included, so
        /// the model does not travel with these values.
        /// </summary>
        private static object[] GetRowValues(DataGridViewRow row)
        {
            var values = new object[row.Cells.Count];
            for (int i = 0; i < row.Cells.Count; i++)
            {
                values[i] = row.Cells[i].Value;
            }
            return values;
        }

        /// <summary>
        /// Byte size of each instruction in the compiled program; unknown types count as 4.
        /// </summary>
        private static int GetProgramOperationDefaultSize(string opType)
        {
            // Arms match exact, case-sensitive names, so any name missing from this list falls to
            // 4. Example: IO_WRITE, DELAY_MS and JUMP take 12, 8 and 8 bytes, or 28 in total.
            return opType switch
            {
                "END" => 4,
                "SYSTEM_INITIALIZE" => 4,
                "TEST_PRECISION" => 12,
                "IO_WRITE" => 12,
                "DELAY_MS" => 8,
                "TIMER_START" => 12,
                "MOVE_POINT_ID" => 12,
                "MOVE_RELATIVE_POINT" => 12,
                "MOVE_XYZ" or "MOVE_XYZR" => 24,
                "MOVE_XYZ_WITH_OFFSET" => 16,
                "MOVE_RELATIVE" => 24,
                "SAFE_MOVE_POINT" => 16,
                "SAFE_MOVE_RELATIVE_POINT" => 16,
                "SAFE_MOVE_POINT_WITH_OFFSET" => 16,
                "SAFE_MOVE_XYZR" or "SAFE_MOVE_RELATIVE" => 28,
                "MOVE_AXIS_ABSOLUTE" or "MOVE_AXIS_RELATIVE" => 16,
                "MOVE_AXIS_ABSOLUTE_POINT" or "MOVE_AXIS_RELATIVE_POINT" => 16,
                "MOVE_AXIS_ABSOLUTE_WITH_OFFSET" => 16,
                "ARC_XY" => 28,
                "ARC_THREE_POINT_XY" => 28,
                "CIRCLE_XY" => 20,
                "ELLIPSE_XY" => 32,
                "HOME" => 8,
                "RESET_AXIS" => 8,
                "SET_MOTION_PROFILE" => 36,
                "SET_HOME_PROFILE" => 28,
                "SET_AXIS_RATE_LIMIT" => 28,
                "RESTORE_TASK_DEFAULTS" => 8,
                "SET_VAR" => 12,
                "RUN_MOTOR" => 16,
                "SET_MOTOR_SPEED" => 12,
                "STOP_MOTOR" or "MOTOR_STOP" => 12,
                "SET_MOTOR_DIRECTION" => 8,
                "RUN_INDEXER" or "INDEXER_RUN" => 8,
                "REQUEST_ROI_OFFSET" => 8,
                "OFFSET_COMPENSATION" => 12,
                "PICK" => 24,
                "PLACE" => 24,
                "JUMP" => 8,
                "CALL_FUNCTION" => 8,
                "JUMP_IF_INPUT" => 16,
                "WAIT_FOR_SIGNAL" => 20,
                _ => 4
            };
        }

        /// <summary>
        /// Builds the summary from a fresh default model, so it never shows a particular row's
        /// edits.
        /// </summary>
        private string GetProgramOperationDefaultSummary(string opType)
        {
            // Each call builds a throwaway model only to produce its summary text.
            return BuildProgramOperationSummary(CreateDefaultProgramOperationModel(opType));
        }

        private void MainForm_Load(object sender, EventArgs e)
        {
            // The status checkboxes are created before the UI timer starts ticking.
            InitIoStatusCheckBoxes();
            // The UI timer starts before settings and data load, so its handler must cope with
            // state that is not yet loaded.
            timerUI.Interval = 200;
            // 200 ms gives five ticks per second; the handler is attached only here, so running
            // this method a second time would attach it twice.
            timerUI.Tick += timerUI_Tick;
            timerUI.Start();

            // The vision control's three events are hooked before any data loads.
            UserVisionControl.OnDistanceCalculated += UserVisionControl_OnDistanceCalculated;
            UserVisionControl.OnResetVision += UserVisionControl_OnResetVision;
            UserVisionControl.OnGetLastestCvCenter += UserVisionControl_OnGetLastestCvCenter;

            // The data directory is created before any load below reads from it.
            dataDir = AppPaths.DataDirectory;
            if (!Directory.Exists(dataDir))
            {
                Directory.CreateDirectory(dataDir);
            }

            LoadUiSettings();
            // The handler is attached after LoadUiSettings, so any Checked change that loading
            // makes does not fire checkBoxFollowProgramExecution_CheckedChanged.
            checkBoxFollowProgramExecution.CheckedChanged += checkBoxFollowProgramExecution_CheckedChanged;
            // Display names go through load, UI init and apply, in that order.
            LoadDisplayNames();
            InitDisplayNameUi();
            ApplyDisplayNames();
            // The ratio, or its fallback defaults, is in place before InitPixelPulseRatioUi runs.
            LoadPixelPulseRatio();
            InitPixelPulseRatioUi();
            InitSystemButtonConfigUi();
            // The motion UI is first filled from defaults; later loads may update it.
            UpdateMotionSystemUi(CreateDefaultMotionSystemConfig(), true);
            // ROI data loads before InitRoiGrid and InitRoiBinding, whereas the affine grid is
            // initialised before its data loads.
            LoadRoisFromDatabase();
            InitAffineGrid();
            LoadAffineFromDatabase();
            InitRoiGrid();
            InitPropertyGridRoiRule();
            InitRoiBinding();
            BindJogControlsToSerial();
            LoadUiTextResources();
            // Language is applied last, after the text resources it uses have been loaded and all
            // controls exist.
            ApplyUiLanguage();
        }

        /// <summary>
        /// PulseBase is used unchecked here; LoadPixelPulseRatio accepts a loaded config only when
        /// both bases are positive.
        /// </summary>
        internal double GetPulsePerPixelRatio()
        {
            // A zero or negative pixel base is treated as 1 to avoid dividing by zero. Example:
            // PulseBase 500, PixelBase 100 gives 5 pulses per pixel.
            double pixelBase = pixelPulseRatio.PixelBase;
            if (pixelBase <= 0d)
            {
                pixelBase = 1d;
            }
            return pixelPulseRatio.PulseBase / pixelBase;
        }

        private void LoadPixelPulseRatio()
        {
            // Defaults are set first and remain in effect if loading throws or returns a
            // non-positive base.
            pixelPulseRatio = PixelPulseRatioConfig.CreateDefault();
            try
            {
                // The bool result of the Try call is ignored; success is judged from loaded
                // instead.
                this.TryLoadMachineConfiguration<PixelPulseRatioConfig>(PixelPulseRatioDatabaseSection, out var loaded);
                // Both bases must be positive. Example: PixelBase 0 with PulseBase 500 discards
                // the whole loaded config and keeps the defaults.
                if (loaded != null && loaded.PixelBase > 0d && loaded.PulseBase > 0d)
                {
                    pixelPulseRatio = loaded;
                }
            }
            catch
            {
            }
        }

        private void SavePixelPulseRatio()
        {
            // Writes the in-memory ratio to the same section LoadPixelPulseRatio reads, with no
            // positivity check on the way out.
            this.SaveMachineConfiguration(PixelPulseRatioDatabaseSection, pixelPulseRatio);
        }
    }
}
