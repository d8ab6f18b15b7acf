/*
 * Converts program editor content between the in-memory slot models and the file models, repairs
 * older operation parameters, and checks every operation against the M0-M3 working mode. Saving
 * commits pending editor and display-name edits first, then normalizes each slot in
 * `_programSlots` in place and copies its rows and functions into fresh file items. Loading
 * rejects any format other than 9, resets every slot, rebuilds rows from the file items,
 * normalizes them, applies the optional settings, and selects slot 0. The compatibility check
 * records every offending main-program or function row in `_programModeCompatibilityIssues` and
 * sets `_programModeCompatibilityBlocked`. The message builder and the prompt later read both of
 * these.
 */
using System.Globalization;

namespace SyneRex
{
    partial class MainForm
    {
        /// <summary>
        /// Rewrites one operation in place. It canonicalizes the type, replaces null Mark and Label
        /// with empty strings, and then runs the branch for that type, which fills missing
        /// parameters with defaults and moves older keys to their current names. Each branch
        /// returns, so only one applies. A null model is ignored.
        /// </summary>
        private static void NormalizeProgramOperationModel(ProgramOperationRowModel model)
        {
            if (model == null)
            {
                return;
            }

            // The type is normalized first because every branch below compares it ordinally
            // against canonical names.
            model.Type = NormalizeProgramOperationType(model.Type);
            model.Mark ??= string.Empty;
            model.Label ??= string.Empty;
            if (string.Equals(model.Type, "SET_VAR", StringComparison.Ordinal))
            {
                // This runs only when `variable_index` is absent. `counter_index` is copied
                // unchanged. A `flag_index` of 0-9 is shifted into 10-19, so "3" becomes "13". A
                // flag index of 10 or more, or one that does not parse, produces no
                // `variable_index`.
                if (!model.Parameters.ContainsKey("variable_index"))
                {
                    if (model.Parameters.TryGetValue("counter_index", out var legacyCounterIndex))
                    {
                        model.Parameters["variable_index"] = legacyCounterIndex;
                    }
                    else if (model.Parameters.TryGetValue("flag_index", out var legacyFlagIndex)
                             && TryParseProgramVariableIndex(legacyFlagIndex, out var legacyFlagIndexValue)
                             && legacyFlagIndexValue < 10)
                    {
                        model.Parameters["variable_index"] = (legacyFlagIndexValue + 10).ToString(CultureInfo.InvariantCulture);
                    }
                }

                if (model.Parameters.TryGetValue("variable_index", out var rawVariableIndex))
                {
                    // Either the system-count variable or the literal "255" (after trimming)
                    // becomes `ProgramSystemCountVariableText`. Any other index that parses is
                    // rewritten in invariant form, and text that does not parse is left as it is.
                    if (IsProgramSystemCountVariable(rawVariableIndex)
                        || string.Equals(rawVariableIndex.Trim(), byte.MaxValue.ToString(CultureInfo.InvariantCulture), StringComparison.Ordinal))
                    {
                        model.Parameters["variable_index"] = ProgramSystemCountVariableText;
                    }
                    else if (TryParseProgramVariableIndex(rawVariableIndex, out var normalizedVariableIndex))
                    {
                        model.Parameters["variable_index"] = normalizedVariableIndex.ToString(CultureInfo.InvariantCulture);
                    }
                }

                if (!model.Parameters.ContainsKey("assign_mode"))
                {
                    model.Parameters["assign_mode"] = "=";
                }

                // `flag_value` is carried over only when `value` is missing, so an existing
                // `value` takes precedence.
                if (!model.Parameters.ContainsKey("value") && model.Parameters.TryGetValue("flag_value", out var legacyFlagValue))
                {
                    model.Parameters["value"] = legacyFlagValue;
                }

                // The older keys are dropped whether or not they were used, so once a row is saved
                // it carries only `variable_index` and `value`.
                model.Parameters.Remove("counter_index");
                model.Parameters.Remove("flag_index");
                model.Parameters.Remove("flag_value");
                return;
            }

            if (string.Equals(model.Type, "RUN_MOTOR", StringComparison.Ordinal))
            {
                if (!model.Parameters.ContainsKey("motor_index"))
                {
                    model.Parameters["motor_index"] = "4";
                }

                // `run_mode` is always rewritten. Missing or unrecognized text becomes the
                // continuous mode.
                model.Parameters["run_mode"] = NormalizeProgramRunMotorMode(GetProgramParam(model, "run_mode", ProgramRunMotorModeContinuous));
                if (!model.Parameters.ContainsKey("pulse_count"))
                {
                    model.Parameters["pulse_count"] = "0";
                }

                if (!model.Parameters.ContainsKey("acceleration_steps_s2"))
                {
                    model.Parameters["acceleration_steps_s2"] = ProgramRunMotorDefaultAccelerationStepsS2.ToString(CultureInfo.InvariantCulture);
                }

                return;
            }

            if (string.Equals(model.Type, "STOP_MOTOR", StringComparison.Ordinal))
            {
                if (!model.Parameters.ContainsKey("motor_index"))
                {
                    model.Parameters["motor_index"] = "4";
                }

                if (!model.Parameters.ContainsKey("deceleration_steps_s2"))
                {
                    // Rows without a deceleration get 32000 steps/s².
                    model.Parameters["deceleration_steps_s2"] = 32000u.ToString(CultureInfo.InvariantCulture);
                }

                return;
            }

            if (string.Equals(model.Type, "RUN_INDEXER", StringComparison.Ordinal))
            {
                if (!model.Parameters.ContainsKey("target"))
                {
                    model.Parameters["target"] = "M0";
                }

                if (!model.Parameters.ContainsKey("input_index"))
                {
                    model.Parameters["input_index"] = "X0";
                }

                // `station_count` is discarded on every RUN_INDEXER row.
                model.Parameters.Remove("station_count");
                return;
            }

            if (IsSignalComparisonOperation(model.Type))
            {
                // A missing `compare_source` defaults to `ProgramXStateCloseText`. `compare_value`
                // survives only when the source is MANUAL_VALUE, compared case-insensitively.
                var compareSource = GetProgramParam(model, "compare_source", ProgramXStateCloseText);
                if (!string.Equals(compareSource, "MANUAL_VALUE", StringComparison.OrdinalIgnoreCase))
                {
                    model.Parameters.Remove("compare_value");
                }

                // TryAdd keeps any existing timeout values. The error code is reformatted only
                // when it parses, and the jump-target keys are removed from waits. Other signal
                // comparisons lose `timeout_ms` and `timeout_error_code` but keep
                // `timeout_output`.
                if (model.Type == "WAIT_FOR_SIGNAL")
                {
                    model.Parameters.TryAdd("timeout_ms", "0");
                    model.Parameters.TryAdd("timeout_output", "4");
                    model.Parameters.TryAdd("timeout_error_code", string.Empty);
                    if (TryParseErrorCodeText(model.Parameters["timeout_error_code"], out var normalizedErrorCode))
                    {
                        model.Parameters["timeout_error_code"] = FormatErrorCodeKey(normalizedErrorCode);
                    }
                    model.Parameters.Remove(ProgramJumpTargetMarkParameter);
                    model.Parameters.Remove(ProgramLegacyJumpTargetRowParameter);
                }
                else
                {
                    model.Parameters.Remove("timeout_ms");
                    model.Parameters.Remove("timeout_error_code");
                }

                return;
            }

            if (string.Equals(model.Type, "TIMER_START", StringComparison.Ordinal))
            {
                // A timer id that does not parse falls back to 0. The id is always rewritten as
                // "T" plus the number, so a parsed 3 gives "T3".
                if (!TryParseProgramTimerId(GetProgramParam(model, "timer_id", "T0"), out byte timerId))
                {
                    timerId = 0;
                }

                model.Parameters["timer_id"] = $"T{timerId}";
                if (!model.Parameters.ContainsKey("action"))
                {
                    model.Parameters["action"] = "START";
                }
                else if (TryParseTimerAction(model.Parameters["action"], out var timerAction))
                {
                    model.Parameters["action"] = TimerActionKey(timerAction);
                }

                if (!model.Parameters.ContainsKey("preset_ms"))
                {
                    model.Parameters["preset_ms"] = "1000";
                }

                return;
            }

            if (string.Equals(model.Type, "TEST_PRECISION", StringComparison.Ordinal))
            {
                if (!model.Parameters.ContainsKey("axis"))
                {
                    model.Parameters["axis"] = DefaultTestPrecisionAxis;
                }
                if (!model.Parameters.ContainsKey("test_pulse_count"))
                {
                    model.Parameters["test_pulse_count"] = DefaultTestPrecisionPulseCount.ToString(CultureInfo.InvariantCulture);
                }
                if (!model.Parameters.ContainsKey("test_count"))
                {
                    model.Parameters["test_count"] = DefaultTestPrecisionCount.ToString(CultureInfo.InvariantCulture);
                }

                return;
            }

            // Every other type keeps its parameters untouched apart from the common Mark and Label
            // fix-ups.
            if (!string.Equals(model.Type, "MOVE_RELATIVE", StringComparison.Ordinal))
            {
                return;
            }

            // This converts the older axis/direction/steps form of a relative move. A row with
            // none of those keys is already in the per-axis form.
            if (!model.Parameters.ContainsKey("axis")
                && !model.Parameters.ContainsKey("direction")
                && !model.Parameters.ContainsKey("steps"))
            {
                return;
            }

            var x = GetProgramParam(model, "x", "0").Trim();
            var y = GetProgramParam(model, "y", "0").Trim();
            var z = GetProgramParam(model, "z", "0").Trim();
            var r = GetProgramParam(model, "r", "0").Trim();
            // The test is textual, so "0.0" counts as non-zero. If any per-axis value is set, the
            // per-axis form wins and the older keys are simply discarded.
            if (x != "0" || y != "0" || z != "0" || r != "0")
            {
                model.Parameters.Remove("axis");
                model.Parameters.Remove("direction");
                model.Parameters.Remove("steps");
                return;
            }

            // If any of the three fails to parse, or the axis is 4 or more, the row is returned
            // with the older keys still present.
            if (!uint.TryParse(GetProgramParam(model, "axis", "0").Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var axis)
                || !uint.TryParse(GetProgramParam(model, "direction", "0").Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var direction)
                || !uint.TryParse(GetProgramParam(model, "steps", "0").Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var steps)
                || axis >= 4u)
            {
                return;
            }

            // Steps are clamped to int.MaxValue before negating, which avoids overflow. Direction
            // 0 means negative, so steps 500 with direction 0 gives "-500", and with direction 1
            // gives "500".
            var value = (int)Math.Min(steps, int.MaxValue);
            if (direction == 0)
            {
                value = -value;
            }

            var normalized = value.ToString(CultureInfo.InvariantCulture);
            // An axis below 4 that matches none of the X, Y or Z enum values falls through to `r`.
            if (axis == (uint)MTGM_AXIS.MTGM_AXIS_X) model.Parameters["x"] = normalized;
            else if (axis == (uint)MTGM_AXIS.MTGM_AXIS_Y) model.Parameters["y"] = normalized;
            else if (axis == (uint)MTGM_AXIS.MTGM_AXIS_Z) model.Parameters["z"] = normalized;
            else model.Parameters["r"] = normalized;
            model.Parameters.Remove("axis");
            model.Parameters.Remove("direction");
            model.Parameters.Remove("steps");
        }

        /// <summary>
        /// Replaces the active slot with a fresh default model but keeps its name. It then
        /// refreshes that slot's UI state, reloads the editor and updates the usage monitor, in
        /// that order.
        /// </summary>
        private void ClearActiveProgramSlot()
        {
            var name = _programSlots[_activeProgramIndex].Name;
            _programSlots[_activeProgramIndex] = CreateDefaultProgramSlotModel();
            _programSlots[_activeProgramIndex].Name = name;
            UpdateProgramSlotUiStateFromContent(_activeProgramIndex);
            LoadProgramSlotIntoUi(_activeProgramIndex);
            UpdateProgramUsageMonitor();
        }

        /// <summary>
        /// Snapshots every program slot into a file model. Pending display-name and editor edits
        /// are committed first, so unsaved changes are included. Pixel/pulse ratio, ROI and affine
        /// data are captured only when `includeHostMachineConfiguration` is true. Points are copied
        /// as new items, with a null label turned into an empty string.
        /// </summary>
        private ProgramFileModel BuildProgramFileModel(
            MotionSystemConfigModel? systemSettings = null,
            bool includeHostMachineConfiguration = false)
        {
            CommitSelectedDisplayName();
            SaveActiveProgramSlotFromUi();
            ProgramFileModel model = new();
            model.SystemSettings = systemSettings;
            model.DisplayNames = CloneDisplayNameConfig(displayNames);
            if (includeHostMachineConfiguration)
            {
                model.PixelPulseRatio = CapturePixelPulseRatioConfiguration();
                model.RoiConfiguration = CaptureRoiConfiguration();
                model.AffineCalibration = CaptureAffineConfiguration();
            }
            foreach (ProgramPointFileItem item in _programPoints)
            {
                model.Points.Add(new ProgramPointFileItem
                {
                    Label = item.Label ?? string.Empty,
                    X = item.X,
                    Y = item.Y,
                    Z = item.Z,
                    R = item.R
                });
            }

            // Every slot is written, including empty ones. `NormalizeProgramSlotModel` mutates the
            // live slot, not a copy. Functions are ordered by FunctionId, so the output order does
            // not depend on insertion order.
            for (int i = 0; i < ProgramSlotCount; i++)
            {
                var slot = _programSlots[i];
                NormalizeProgramSlotModel(slot);
                ProgramSlotFileItem slotItem = new()
                {
                    ProgramIndex = i,
                    Name = NormalizeProgramSlotName(i, GetProgramSlotDisplayName(i))
                };
                foreach (ProgramOperationRowModel operation in slot.Operations)
                {
                    slotItem.Operations.Add(BuildProgramOperationFileItem(operation));
                }
                foreach (var function in slot.Functions.OrderBy(item => item.FunctionId))
                {
                    slotItem.Functions.Add(BuildProgramFunctionFileItem(function));
                }

                model.Programs.Add(slotItem);
            }

            return model;
        }

        /// <summary>
        /// Parameters are copied into a new ordinal dictionary, so later editor changes do not
        /// alter the saved item.
        /// </summary>
        private static ProgramOperationFileItem BuildProgramOperationFileItem(ProgramOperationRowModel operation)
        {
            return new ProgramOperationFileItem
            {
                Type = operation.Type,
                Mark = operation.Mark,
                Label = operation.Label,
                Parameters = new Dictionary<string, string>(operation.Parameters, StringComparer.Ordinal)
            };
        }

        private static ProgramFunctionFileItem BuildProgramFunctionFileItem(ProgramFunctionModel function)
        {
            var item = new ProgramFunctionFileItem
            {
                FunctionId = function.FunctionId,
                Name = function.Name
            };
            foreach (var operation in function.Operations)
            {
                item.Operations.Add(BuildProgramOperationFileItem(operation));
            }
            return item;
        }

        /// <summary>
        /// Starts from the default model for the type so that its default parameters exist. Homing
        /// normalization sees the raw file parameters before they are merged. File values then
        /// overwrite the defaults key by key, with null values stored as empty strings.
        /// </summary>
        private static ProgramOperationRowModel BuildProgramOperationModelFromFileItem(ProgramOperationFileItem operation)
        {
            var model = CreateDefaultProgramOperationModel(operation.Type ?? string.Empty);
            NormalizeHomingOperation(model, operation.Parameters);
            model.Mark = operation.Mark ?? string.Empty;
            model.Label = operation.Label ?? string.Empty;
            if (operation.Parameters != null)
            {
                foreach (var pair in operation.Parameters)
                {
                    model.Parameters[pair.Key] = pair.Value ?? string.Empty;
                }
            }
            return model;
        }

        /// <summary>
        /// A null function list leaves the target unchanged. Functions are appended as read, with
        /// no de-duplication by FunctionId.
        /// </summary>
        private static void LoadProgramFunctionsFromFileItem(ProgramSlotFileItem source, ProgramSlotModel target)
        {
            if (source.Functions == null)
            {
                return;
            }

            foreach (var function in source.Functions)
            {
                var model = new ProgramFunctionModel
                {
                    FunctionId = function.FunctionId,
                    Name = function.Name ?? string.Empty
                };
                if (function.Operations != null)
                {
                    model.Operations.AddRange(function.Operations.Select(BuildProgramOperationModelFromFileItem));
                }
                target.Functions.Add(model);
            }
        }

        /// <summary>
        /// Replaces the entire program state with the contents of a file model. A file with no
        /// `Programs` is treated as a single program in the top-level `Operations`, which is loaded
        /// into slot 0.
        /// </summary>
        private void LoadProgramFileModel(ProgramFileModel model)
        {
            // Only format 9 is accepted. The exception is thrown before any state is touched, so a
            // rejected file leaves the current programs intact.
            if (model.FormatVersion != 9)
            {
                throw new InvalidDataException($"Unsupported project format {model.FormatVersion}; baseline format 9 is required.");
            }

            // The mismatch caches are cleared and every slot is reset, so slots that are absent
            // from the file end up as defaults.
            _programLabelMismatchSlots.Clear();
            _programLabelMismatchRowsBySlot.Clear();
            _programPointLabelMismatchRows.Clear();
            for (int i = 0; i < ProgramSlotCount; i++)
            {
                _programSlots[i] = CreateDefaultProgramSlotModel();
            }
            ReplaceProgramPoints(model.Points);

            if (model.Programs != null && model.Programs.Count > 0)
            {
                List<ProgramPointFileItem>? mergedPoints = null;
                foreach (var slotItem in model.Programs)
                {
                    // Out-of-range program indices are skipped silently. If two items share an
                    // index, the later one replaces the earlier one.
                    if (slotItem.ProgramIndex < 0 || slotItem.ProgramIndex >= ProgramSlotCount)
                    {
                        continue;
                    }

                    ProgramSlotModel slot = new();
                    slot.Name = NormalizeProgramSlotName(slotItem.ProgramIndex, slotItem.Name);
                    if (slotItem.Operations != null)
                    {
                        foreach (var operation in slotItem.Operations)
                        {
                            // This repeats the steps of `BuildProgramOperationModelFromFileItem`,
                            // so changes to the row-loading order must be made in both places.
                            var row = CreateDefaultProgramOperationModel(operation.Type ?? string.Empty);
                            NormalizeHomingOperation(row, operation.Parameters);
                            row.Mark = operation.Mark ?? string.Empty;
                            row.Label = operation.Label ?? string.Empty;
                            if (operation.Parameters != null)
                            {
                                foreach (var pair in operation.Parameters)
                                {
                                    row.Parameters[pair.Key] = pair.Value ?? string.Empty;
                                }
                            }
                            slot.Operations.Add(row);
                        }
                    }
                    LoadProgramFunctionsFromFileItem(slotItem, slot);

                    // The points of the first slot that has any are kept, and they are used only
                    // if the top-level point list loaded nothing.
                    if (mergedPoints == null && slotItem.Points != null && slotItem.Points.Count > 0)
                    {
                        mergedPoints = slotItem.Points;
                    }

                    _programSlots[slotItem.ProgramIndex] = slot;
                    NormalizeProgramSlotModel(_programSlots[slotItem.ProgramIndex]);
                }

                if (_programPoints.Count == 0 && mergedPoints != null)
                {
                    ReplaceProgramPoints(mergedPoints);
                }
            }
            else
            {
                // The default rows are cleared so that slot 0 contains exactly the file's
                // top-level operations. With no operations it stays empty.
                var slot = CreateDefaultProgramSlotModel();
                slot.Name = GetDefaultProgramSlotName(0);
                slot.Operations.Clear();
                if (model.Operations != null)
                {
                    foreach (var operation in model.Operations)
                    {
                        var row = CreateDefaultProgramOperationModel(operation.Type ?? string.Empty);
                        NormalizeHomingOperation(row, operation.Parameters);
                        row.Mark = operation.Mark ?? string.Empty;
                        row.Label = operation.Label ?? string.Empty;
                        if (operation.Parameters != null)
                        {
                            foreach (var pair in operation.Parameters)
                            {
                                row.Parameters[pair.Key] = pair.Value ?? string.Empty;
                            }
                        }
                        slot.Operations.Add(row);
                    }
                }
                NormalizeProgramSlotModel(slot);
                _programSlots[0] = slot;
            }
            // UI states are rebuilt only after all slots have been replaced, so they reflect the
            // loaded content.
            ResetAllProgramSlotUiStatesFromContent();
            if (model.SystemSettings != null)
            {
                UpdateMotionSystemUi(model.SystemSettings.Value, false);
            }
            if (model.DisplayNames != null)
            {
                displayNames = CloneDisplayNameConfig(model.DisplayNames);
                ApplyDisplayNames();
            }
            if (model.PixelPulseRatio != null)
            {
                ApplyPixelPulseRatioConfiguration(model.PixelPulseRatio);
            }
            if (model.RoiConfiguration != null)
            {
                ApplyRoiConfiguration(model.RoiConfiguration);
            }
            if (model.AffineCalibration != null)
            {
                ApplyAffineConfiguration(model.AffineCalibration);
            }
            // The flag is raised while `rbProgram0` is checked from code, and
            // `RefreshProgramModeCompatibilityState` skips saving the editor while it is set. Slot
            // 0 is then loaded explicitly. Compatibility is refreshed without saving, because the
            // editor already holds the loaded content.
            _programSlotSwitching = true;
            rbProgram0.Checked = true;
            _programSlotSwitching = false;
            LoadProgramSlotIntoUi(0);
            RefreshProgramModeCompatibilityState(false);
        }

        /// <summary>
        /// Builds a file model holding only the active slot and the display names, with no points,
        /// system settings or machine configuration. Editor edits are committed first, like in the
        /// full save.
        /// </summary>
        private ProgramFileModel BuildActiveProgramFileModel()
        {
            CommitProgramEditorEdits();
            CommitSelectedDisplayName();
            SaveActiveProgramSlotFromUi();
            ProgramFileModel model = new();
            var slot = _programSlots[_activeProgramIndex];
            NormalizeProgramSlotModel(slot);
            ProgramSlotFileItem slotItem = new()
            {
                ProgramIndex = _activeProgramIndex,
                Name = NormalizeProgramSlotName(_activeProgramIndex, GetProgramSlotDisplayName(_activeProgramIndex))
            };
            foreach (ProgramOperationRowModel operation in slot.Operations)
            {
                slotItem.Operations.Add(new ProgramOperationFileItem
                {
                    Type = operation.Type,
                    Mark = operation.Mark,
                    Label = operation.Label,
                    Parameters = new Dictionary<string, string>(operation.Parameters, StringComparer.Ordinal)
                });
            }
            foreach (var function in slot.Functions.OrderBy(item => item.FunctionId))
            {
                slotItem.Functions.Add(BuildProgramFunctionFileItem(function));
            }

            model.DisplayNames = CloneDisplayNameConfig(displayNames);
            model.Programs.Add(slotItem);
            return model;
        }

        /// <summary>
        /// Builds the active-slot model when none is passed. It fails with a message when the model
        /// has no program. Otherwise it only sets the editor save status, and nothing is written in
        /// this method.
        /// </summary>
        private bool SaveActiveProgramSlotSectionToConfigDefault(ProgramFileModel? activeProgramModel = null)
        {
            activeProgramModel ??= BuildActiveProgramFileModel();
            var activeProgram = activeProgramModel.Programs?.FirstOrDefault();
            if (activeProgram == null)
            {
                AppMessageBox.Show("当前任务为空或格式不正确");
                SetStatus("当前任务更新失败");
                return false;
            }
            SetEditorSaveStatus("程序已更新；退出 HOST 时可保存为本地模板");
            return true;
        }

        /// <summary>
        /// The empty-slot confirmation runs before the download. If either step fails or is
        /// declined, it returns false without changing the status text.
        /// </summary>
        private bool SaveActiveProgramSlotSectionToConfigDefaultAndMcu()
        {
            if (!ConfirmEmptyProgramSlotDownloads(new[] { _activeProgramIndex }))
            {
                return false;
            }
            if (!DownloadActiveProgramSlotToMcu(false, true))
            {
                return false;
            }
            SetStatus("MCU data saved");
            return true;
        }

        /// <summary>
        /// The type is normalized first, so aliases of the four motor operations are recognized
        /// too.
        /// </summary>
        private static bool IsRunMotorFamilyOperation(string opType)
        {
            var normalized = NormalizeProgramOperationType(opType);
            return string.Equals(normalized, "RUN_MOTOR", StringComparison.Ordinal)
                || string.Equals(normalized, "SET_MOTOR_SPEED", StringComparison.Ordinal)
                || string.Equals(normalized, "STOP_MOTOR", StringComparison.Ordinal)
                || string.Equals(normalized, "SET_MOTOR_DIRECTION", StringComparison.Ordinal);
        }

        /// <summary>
        /// Accepts an axis name with or without the `MTGM_AXIS_` prefix, "M" plus a number, or a
        /// bare number, so "m5" gives 5 and "7" gives 7. `byte.MaxValue` doubles as the failure
        /// marker, so "255" or "M255" also returns false.
        /// </summary>
        private static bool TryParseProgramModeTestTarget(string? text, out byte target)
        {
            var value = (text ?? string.Empty).Trim().ToUpperInvariant();
            target = value switch
            {
                "MTGM_AXIS_X" or "X" => (byte)MTGM_AXIS.MTGM_AXIS_X,
                "MTGM_AXIS_Y" or "Y" => (byte)MTGM_AXIS.MTGM_AXIS_Y,
                "MTGM_AXIS_Z" or "Z" => (byte)MTGM_AXIS.MTGM_AXIS_Z,
                "MTGM_AXIS_R" or "R" => (byte)MTGM_AXIS.MTGM_AXIS_R,
                _ when value.StartsWith("M", StringComparison.Ordinal)
                    && byte.TryParse(value[1..], NumberStyles.Integer, CultureInfo.InvariantCulture, out var motorTarget) => motorTarget,
                _ when byte.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var numericTarget) => numericTarget,
                _ => byte.MaxValue
            };
            return target != byte.MaxValue;
        }

        /// <summary>
        /// Returns true with a localized reason for the first rule the operation breaks. Outside
        /// coordinate-axis mode, only interpolation operation types are rejected. In
        /// coordinate-axis mode, the following are rejected: motor operations on M0-M3, indexers
        /// that target M0-M3 or Y0-Y3, precision tests on targets 4 and up, and IO_WRITE/PICK/PLACE
        /// writing Y0-Y3.
        /// </summary>
        private bool TryGetProgramModeCompatibilityReason(
            ProgramOperationRowModel operation,
            bool coordinateAxisMode,
            out string reason)
        {
            var opType = NormalizeProgramOperationType(operation.Type);
            reason = string.Empty;
            if (!coordinateAxisMode)
            {
                if (MultiAxisInterpolationOperationTypes.Contains(opType))
                {
                    reason = LocalText("M0-M3 为非插补模式时不能使用插补指令", "Interpolation operations are unavailable while M0-M3 are in non-interpolation mode");
                    return true;
                }
                return false;
            }

            // A missing `motor_index` is checked as M0 here.
            if (IsRunMotorFamilyOperation(opType)
                && TryParseProgramIndexerMotorTarget(GetProgramParam(operation, "motor_index", "M0"), out var motorIndex)
                && motorIndex < 4)
            {
                reason = LocalText($"坐标轴方式下 M{motorIndex} 由 TIM3 插补引擎占用", $"M{motorIndex} is owned by the TIM3 interpolation engine in coordinate-axis mode");
                return true;
            }

            if (string.Equals(opType, "RUN_INDEXER", StringComparison.Ordinal))
            {
                var target = GetProgramParam(operation, "target", "M0");
                if (TryParseProgramIndexerMotorTarget(target, out var targetMotorIndex)
                    && targetMotorIndex < 4)
                {
                    reason = LocalText($"坐标轴方式下 M{targetMotorIndex} 不能作为转盘电机", $"M{targetMotorIndex} cannot be used as an indexer motor in coordinate-axis mode");
                    return true;
                }
                if (TryParseProgramYOutputIndex(target, out var yOutputIndex) && yOutputIndex <= 3)
                {
                    reason = LocalText($"坐标轴方式下 Y{yOutputIndex} 是方向输出，不能作为转盘输出", $"Y{yOutputIndex} is an axis-direction output + cannot drive an indexer in coordinate-axis mode");
                    return true;
                }
            }

            // A target that parses to 4 or more, such as "M5", is rejected. A target that does not
            // parse is not flagged.
            if (string.Equals(opType, "TEST_PRECISION", StringComparison.Ordinal)
                && TryParseProgramModeTestTarget(GetProgramParam(operation, "axis", "X"), out var testTarget)
                && testTarget >= 4)
            {
                reason = LocalText("坐标轴方式的重复定位测试只能使用 X/Y/Z/R，不能使用 M" + testTarget, "Repeatability testing in coordinate-axis mode is limited to X/Y/Z/R, not M" + testTarget);
                return true;
            }

            if ((string.Equals(opType, "IO_WRITE", StringComparison.Ordinal)
                    || string.Equals(opType, "PICK", StringComparison.Ordinal)
                    || string.Equals(opType, "PLACE", StringComparison.Ordinal))
                && TryParseProgramYOutputIndex(GetProgramParam(operation, "io_index", "Y0"), out var ioOutputIndex)
                && ioOutputIndex <= 3)
            {
                reason = LocalText($"坐标轴方式下 Y{ioOutputIndex} 是方向输出，不能作为普通输出修改", $"Y{ioOutputIndex} is an axis-direction output + cannot be written as a general output in coordinate-axis mode");
                return true;
            }

            return false;
        }

        /// <summary>
        /// Rescans every slot under the current mode, or under `interpolationModeOverride` when one
        /// is given. It stores all issues and updates the button states from the blocked flag. It
        /// returns true when nothing is incompatible.
        /// </summary>
        private bool RefreshProgramModeCompatibilityState(bool saveCurrentEditor = false, bool? interpolationModeOverride = null)
        {
            // The editor is saved first only on request and never while a slot switch is in
            // progress, so the scan sees current edits without overwriting the slot being loaded.
            if (saveCurrentEditor && !_programSlotSwitching)
            {
                CommitProgramEditorEdits();
                SaveActiveProgramSlotFromUi();
            }

            var coordinateAxisMode = interpolationModeOverride ?? IsMultiAxisInterpolationMode();
            _programModeCompatibilityIssues.Clear();
            for (var slotIndex = 0; slotIndex < ProgramSlotCount; slotIndex++)
            {
                var slot = _programSlots[slotIndex];
                for (var rowIndex = 0; rowIndex < slot.Operations.Count; rowIndex++)
                {
                    var operation = slot.Operations[rowIndex];
                    if (!TryGetProgramModeCompatibilityReason(operation, coordinateAxisMode, out var reason))
                    {
                        continue;
                    }

                    _programModeCompatibilityIssues.Add(new ProgramModeCompatibilityIssue
                    {
                        SlotIndex = slotIndex,
                        RowIndex = rowIndex,
                        OperationType = NormalizeProgramOperationType(operation.Type),
                        Reason = reason
                    });
                }

                // Function rows also record their FunctionId. Main-program rows leave it unset,
                // and the message builder uses that to label them "Main".
                foreach (var function in slot.Functions)
                {
                    for (var rowIndex = 0; rowIndex < function.Operations.Count; rowIndex++)
                    {
                        var operation = function.Operations[rowIndex];
                        if (!TryGetProgramModeCompatibilityReason(operation, coordinateAxisMode, out var reason))
                        {
                            continue;
                        }

                        _programModeCompatibilityIssues.Add(new ProgramModeCompatibilityIssue
                        {
                            SlotIndex = slotIndex,
                            FunctionId = function.FunctionId,
                            RowIndex = rowIndex,
                            OperationType = NormalizeProgramOperationType(operation.Type),
                            Reason = reason
                        });
                    }
                }
            }
            _programModeCompatibilityBlocked = _programModeCompatibilityIssues.Count > 0;
            UpdateProgramControlButtonStates();
            return !_programModeCompatibilityBlocked;
        }

        /// <summary>
        /// Formats the stored issues for display. The heading is chosen by `rejectSave` first, then
        /// `switchWarning`, and otherwise reports that system run is locked. Both counts and
        /// details come from the last refresh, so call `RefreshProgramModeCompatibilityState`
        /// before this.
        /// </summary>
        private string BuildProgramModeCompatibilityMessage(bool rejectSave = false, bool switchWarning = false, bool? interpolationModeOverride = null)
        {
            var modeName = GetSystemModeDisplayName(interpolationModeOverride ?? IsMultiAxisInterpolationMode());
            var heading = rejectSave
                ? LocalText($"当前 M0-M3 模式为“{modeName}”，检测到 {_programModeCompatibilityIssues.Count} 条不兼容指令，已拒绝保存并下载。", $"The current M0-M3 mode is '{modeName}'. {_programModeCompatibilityIssues.Count} incompatible operation(s) were found; save + download were rejected.")
                : switchWarning
                    ? LocalText($"切换到“{modeName}”后将有 {_programModeCompatibilityIssues.Count} 条不兼容指令。允许切换，但修正这些指令前不能保存并下载。", $"Switching to '{modeName}' will leave {_programModeCompatibilityIssues.Count} incompatible operation(s). Switching is allowed, but save + download will be rejected until they are corrected.")
                : LocalText($"当前 M0-M3 模式为“{modeName}”，检测到 {_programModeCompatibilityIssues.Count} 条不兼容指令。系统运行已锁定。", $"The current M0-M3 mode is '{modeName}'. {_programModeCompatibilityIssues.Count} incompatible operation(s) were found, so system run is locked.");
            var lines = new List<string> { heading, string.Empty };
            // At most ListedDetailLineLimit (20) issues are listed, and the rest are summarised as
            // a count, so 25 issues show 20 lines and then "+ 5 more". Row numbers are shown
            // 1-based.
            foreach (var issue in _programModeCompatibilityIssues.Take(ListedDetailLineLimit))
            {
                var section = issue.FunctionId == null ? LocalText("主程序", "Main") : $"F{issue.FunctionId.Value}";
                lines.Add($"{GetProgramSlotDisplayName(issue.SlotIndex)} / {section} / {LocalText("第", "row ")}{issue.RowIndex + 1}: {issue.OperationType} - {issue.Reason}");
            }
            if (_programModeCompatibilityIssues.Count > ListedDetailLineLimit)
            {
                lines.Add(LocalText($"……另有 {_programModeCompatibilityIssues.Count - ListedDetailLineLimit} 条未显示", $"...+ {_programModeCompatibilityIssues.Count - ListedDetailLineLimit} more"));
            }
            lines.Add(string.Empty);
            // The closing instruction is shared by the reject and switch cases. Only the locked
            // case also suggests changing the M0-M3 mode and restarting.
            lines.Add((rejectSave || switchWarning)
                ? LocalText("请修改或删除以上指令后，再执行保存并下载。", "Correct or remove the operations above before saving + downloading.")
                : LocalText("请修改或删除这些指令并保存下载；也可以切换 M0-M3 模式，但切换后必须重启。", "Edit or remove these operations + save them to the MCU, or change the M0-M3 mode + restart the MCU."));
            return string.Join(Environment.NewLine, lines);
        }

        /// <summary>
        /// Shows the error only while blocked and while the form is alive. The showing flag stops a
        /// second prompt opening while one is up, and `finally` clears it even if the dialog
        /// throws.
        /// </summary>
        private void ShowProgramModeCompatibilityPrompt()
        {
            if (!_programModeCompatibilityBlocked || _programModeCompatibilityPromptShowing || IsDisposed || Disposing)
            {
                return;
            }

            _programModeCompatibilityPromptShowing = true;
            try
            {
                AppMessageBox.Show(
                    this,
                    BuildProgramModeCompatibilityMessage(),
                    LocalText("程序与 M0-M3 工作方式不兼容", "Program incompatible with M0-M3 role"),
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error);
            }
            finally
            {
                _programModeCompatibilityPromptShowing = false;
            }
        }

        /// <summary>
        /// These five commands are treated as running or stepping a program.
        /// </summary>
        private static bool IsProgramRunOrStepCommand(CMD_ID_LONG command)
        {
            return command == CMD_ID_LONG.RUN
                || command == CMD_ID_LONG.STEP
                || command == CMD_ID_LONG.AUTO_T0
                || command == CMD_ID_LONG.OUTPUT_6_SET
                || command == CMD_ID_LONG.POINT_ST_CMD;
        }

        /// <summary>
        /// Several spellings, including "fixed", "pulse" and "1" (all case-insensitive), map to the
        /// fixed-pulse mode. Null, empty or any other text maps to continuous.
        /// </summary>
        private static string NormalizeProgramRunMotorMode(string? value)
        {
            var raw = (value ?? string.Empty).Trim();
            if (string.Equals(raw, ProgramRunMotorModeFixedPulses, StringComparison.OrdinalIgnoreCase)
                || string.Equals(raw, ProgramRunMotorModeFixedPulsesText, StringComparison.OrdinalIgnoreCase)
                || string.Equals(raw, "fixed", StringComparison.OrdinalIgnoreCase)
                || string.Equals(raw, "fixed_pulse", StringComparison.OrdinalIgnoreCase)
                || string.Equals(raw, "pulse", StringComparison.OrdinalIgnoreCase)
                || string.Equals(raw, "1", StringComparison.OrdinalIgnoreCase))
            {
                return ProgramRunMotorModeFixedPulses;
            }
            return ProgramRunMotorModeContinuous;
        }

        private static bool IsProgramRunMotorFixedPulseMode(string? value)
        {
            return string.Equals(NormalizeProgramRunMotorMode(value), ProgramRunMotorModeFixedPulses, StringComparison.Ordinal);
        }

        /// <summary>
        /// Unrecognized values display as Continuous, which matches how they normalize.
        /// </summary>
        private string GetProgramRunMotorModeDisplayValue(string? value)
        {
            return IsProgramRunMotorFixedPulseMode(value)
                ? LocalText(ProgramRunMotorModeFixedPulsesText, "Fixed Pulses")
                : LocalText(ProgramRunMotorModeContinuousText, "Continuous");
        }
    }
}
