/*
 * Sets the enabled and visible state of the configuration, read, write, task-start, operation and
 * firmware-menu controls from four conditions: whether the host owns configuration mode, the
 * user's permissions, the serial connection state and the MCU system mode. It also runs a
 * keep-alive that repeatedly sends a one-byte owner frame while configuration mode is held.
 * Function editing moves the program type, parameter and sequence group boxes into a modal
 * FunctionEditorForm, leaving bitmap snapshots in their place, and edits a cloned working copy of
 * the function. A save validates a candidate slot, commits it, persists it, and rolls back if
 * persisting fails. Afterwards the controls go back to their recorded homes and the main program
 * rows are reloaded.
 */
using System.Globalization;

namespace SyneRex
{
    public partial class MainForm
    {
        /// <summary>
        /// Rebuilds every state from scratch on each call rather than toggling, so calling it after
        /// any change in ownership, permission, connection or mode leaves the UI consistent. Four
        /// gates drive it: programEditingAllowed for editors, mcuConfigOwned for writes to the MCU,
        /// connected for reads and stop/pause, and canStartMcu for motion-starting buttons.
        /// </summary>
        private void ApplyConfigurationModeUiLock()
        {
            bool mcuConfigOwned = HostOwnsConfigurationModeForUi();
            bool hasConfigPermission = HostAccountContext.HasUiPermission("MACHINE.CONFIGURE");
            // Template editor mode plus configure permission allows local program editing without
            // the host owning configuration mode. The write-to-MCU buttons below still require
            // ownership.
            bool editingModifiedProgram = _templateEditorMode && hasConfigPermission;
            bool programEditingAllowed = mcuConfigOwned || editingModifiedProgram;
            bool connected = serial != null && serial.IsPortOpen && serial.IsConnected;
            // && binds tighter than ||, so there are two independent routes. The first is a
            // connected operator with MACHINE.OPERATE while the MCU is in MANUAL mode. The second
            // is owning configuration mode with new motion allowed and no reinitialize in flight.
            // For example, owning configuration with motion allowed enables starting even when the
            // mode is not MANUAL.
            bool canStartMcu = connected
                && HostAccountContext.HasUiPermission("MACHINE.OPERATE")
                && _mcuSystemMode == SYSTEM_MODE.MANUAL
                || mcuConfigOwned && MachineAccessAllowsNewMotion && !_systemReinitializeInFlight;

            // Only input-type children inside these containers are toggled, recursively. Buttons
            // inside them are covered by the explicit array that follows.
            SetConfigurationInputControlsEnabled(groupBoxProgramPointMatrix, programEditingAllowed);
            SetConfigurationInputControlsEnabled(groupBoxProgramOffsets, programEditingAllowed);
            SetConfigurationInputControlsEnabled(groupBoxProgramParams, programEditingAllowed);
            SetConfigurationInputControlsEnabled(tabControlSystemModeSettings, programEditingAllowed);
            Control[] directConfigurationInputs =
            {
                btnProgramAddSelectedOp, btnProgramSeqInsert, btnProgramSeqDelete,
                btnProgramSeqUp, btnProgramSeqDown, btnProgramPointAdd, btnProgramPointInsert,
                btnProgramPointDelete, btnProgramPointSelectAll, _btnSavePointMatrixTemplate, btnProgramGeneratePointMatrix,
                btnProgramApplyOffsetPlus, btnProgramApplyOffsetMinus,
                btnProgramLoadSlotFromLocal, btnProgramPointLoadFromLocal, btnProgramSaveSlotToLocal,
                btnInstructionTestInsert, btnInstructionTestDelete, btnInstructionTestUp,
                btnInstructionTestDown, btnInstructionTestLoadLocal, btnInstructionTestSaveLocal,
                btnLoadMotorSpeedConfigFromFile, btnSaveMotorSpeedConfigToFile,
                btnReloadDisplayNames, _btnSaveDisplayNameTemplate,
                btnAddRoi, btnDeleteRoi, btnSaveRoiToFile, btnLoadRoiFromFile, button7,
                btnAddVxy, btnAddMxy, btnCalAffineMatrix, btnClearMatrixToZero,
                btnSaveAffineToFile, btnLoadAffineFromFile, btnCalibClear,
                _btnSavePixelRatioTemplate, _btnLoadPixelRatioTemplate,
                btnCalMatrixV2M, btnCalMatrixW2M, btnGenSAccTable,
                btnLoadSAccTableFromFile, btnSaveSAccTableToFile, btnCopySAccArray,
                btnGenCAccTable, btnLoadCAccTableFromFile, btnSaveCAccTableToFile,
                btnCopyCAccArray
            };
            // Null entries are skipped, so a control that has not been created does not throw
            // here.
            foreach (Control control in directConfigurationInputs)
                if (control != null) control.Enabled = programEditingAllowed;
            if (_treeProgramTypes != null)
                _treeProgramTypes.Enabled = programEditingAllowed;
            // ReadOnly blocks cell editing on these grids independently of the Enabled state that
            // the container pass may already have set.
            dgvProgramParams.ReadOnly = !programEditingAllowed;
            dgvProgramSequence.ReadOnly = !programEditingAllowed;
            dgvProgramPoints.ReadOnly = !programEditingAllowed;
            dgvRoi.ReadOnly = !programEditingAllowed;
            dgvMatrixPoints.ReadOnly = !programEditingAllowed;
            pgRoiRule.Enabled = programEditingAllowed;
            // The name box needs editing rights and a selected display-name node other than the
            // read-only motion-mode row. Any other selection keeps it disabled.
            txtSelectedDisplayName.Enabled = programEditingAllowed
                && treeDisplayNames.SelectedNode?.Tag is DisplayNameRowTag displayNameTag
                && !IsMotionModeDisplayNameTag(displayNameTag);

            // These buttons write to the MCU or to stored configuration, so they follow ownership
            // alone. Template-editor permission does not enable them.
            Control[] configurationWriteButtons =
            {
                btnProgramDownloadToMcu, btnProgramSaveToFile,
                btnProgramPointDownloadToMcu, btnInstructionTestDownload,
                btnSaveMotorSpeedConfig, btnSaveDisplayNames,
                btnSwitchSystemMode, btnGlobalVariableWrite, btnGlobalVariablesClear,
                btnProgramSetCurrentPoint
            };
            foreach (Control control in configurationWriteButtons)
                if (control != null) control.Enabled = mcuConfigOwned;

            // Reads need only a live link, with no ownership and no permission check.
            Control[] connectionReadButtons =
            {
                btnReadMotorSpeedConfig, btnProgramReadFromMcu, btnProgramReadAllFromMcu,
                btnProgramPointReadFromMcu, btnProgramUsageStatFromMcu,
                btnInstructionTestRead, btnGlobalVariablesRead,
                btnClearSystemMonitorStats
            };
            foreach (Control control in connectionReadButtons)
                if (control != null) control.Enabled = connected;

            _menuWifiProvisioning.Enabled = hasConfigPermission;
            // Automatic update is blocked while in firmware recovery mode or while a manual or MCU
            // firmware update is already running.
            _menuAutomaticUpdate.Enabled = hasConfigPermission
                && !_firmwareRecoveryMode
                && !_manualUpdateInProgress && !_mcuFirmwareUpdateRunning;
            // A manual update is allowed on a full connection, or in recovery mode with the port
            // merely open, because a recovery-mode device may not complete the normal connection.
            _menuManualFirmwareUpdate.Enabled = hasConfigPermission
                && (connected || (_firmwareRecoveryMode && (serial?.IsPortOpen ?? false)))
                && !_mcuFirmwareUpdateRunning;
            // The bootloader maintenance items are shown only while connected and while the serial
            // manager reports bootloader mode. Enabling the clear-record item additionally needs
            // configure permission and no update running.
            bool firmwareRecoveryVisible = connected
                && serial?.IsBootloaderMode == true;
            _menuFirmwareMaintenanceSeparator.Visible = firmwareRecoveryVisible;
            _menuClearFirmwareUpdateRecord.Visible = firmwareRecoveryVisible;
            _menuClearFirmwareUpdateRecord.Enabled = hasConfigPermission
                && firmwareRecoveryVisible
                && !_mcuFirmwareUpdateRunning;

            // Every motion-starting button follows the combined canStartMcu gate computed at the
            // top.
            Control[] taskStartButtons =
            {
                btnProgramRunSingle, btnProgramRunSingleStep,
                btnProgramMoveToSelectedPoint, btnTaskPageMultiAxisReset, btnTaskPageSystemReset, btnProgramRunReset, btnSystemStart, btnSystemReset,
                btnRunToSelectedRoi, btnInstructionTestRun,
                btnInstructionTestStep, btnInstructionTestResume,
                btnOperationSingleRun, btnOperationRun, btnOperationResume, btnOperationSystemReset,
                btnOperationSystemReinitialize, btnOperationRunPauseResume, btnOperationPauseResume
            };
            foreach (Control control in taskStartButtons)
                if (control != null) control.Enabled = canStartMcu;

            // Stop, pause and count-reset buttons need only a connection, so they remain usable
            // without start rights or ownership.
            Control[] taskOperationButtons =
            {
                btnSystemStop, btnSystemStopCompat,
                btnSystemPause, btnSystemPauseCompat, btnProgramRunStopPrimary, btnOperationStop, btnOperationPause,
                btnOperationResetCount
            };
            foreach (Control control in taskOperationButtons)
                if (control != null) control.Enabled = connected;
            if (_btnDownloadTemplateToMcuMachine != null)
                _btnDownloadTemplateToMcuMachine.Enabled = hasConfigPermission;
            // The task editor's jog control is gated like the start buttons because it also
            // commands motion.
            if (_taskEditorWindow != null)
                _taskEditorWindow.JogControl.Enabled = canStartMcu;
            if (btnOperationEmergencyReset != null)
                btnOperationEmergencyReset.Enabled = connected;
            if (btnOperationEmergencyInitialize != null)
                btnOperationEmergencyInitialize.Enabled = connected;
            // The toolbar counter reset requires both a connection and MACHINE.OPERATE permission.
            _tsBtnCounterReset.Enabled = connected
                && HostAccountContext.HasUiPermission("MACHINE.OPERATE");

            UpdateWorkspaceActionStates();
        }

        /// <summary>
        /// Walks the control tree depth-first. Matching input types get the new Enabled value.
        /// Every child with children, including containers and grids, is then visited as well, so
        /// deeply nested inputs are reached.
        /// </summary>
        private void SetConfigurationInputControlsEnabled(Control parent, bool enabled)
        {
            foreach (Control child in parent.Controls)
            {
                if (child is TextBox ||
                    child is ComboBox ||
                    child is CheckBox ||
                    child is RadioButton ||
                    child is NumericUpDown ||
                    child is DomainUpDown ||
                    child is DataGridView)
                {
                    child.Enabled = enabled;
                }

                if (child.HasChildren)
                    SetConfigurationInputControlsEnabled(child, enabled);
            }
        }
        /// <summary>
        /// An exact, case-sensitive name lookup, where an unknown or null name returns false. The
        /// set differs from taskStartButtons above: it also includes btnCalibRun and the two
        /// emergency buttons, and the emergency buttons are enabled on connection alone in
        /// ApplyConfigurationModeUiLock.
        /// </summary>
        private bool IsMachineStartButton(string buttonName)
        {
            switch (buttonName)
            {
                case "btnProgramRunSingle":
                case "btnRunToSelectedRoi":
                case "btnProgramRunSingleStep":
                case "btnOperationSystemReset":
                case "btnOperationPauseResume":
                case "btnProgramMoveToSelectedPoint":
                case "btnTaskPageMultiAxisReset":
                case "btnTaskPageSystemReset":
                case "btnInstructionTestStep":
                case "btnProgramRunReset":
                case "btnOperationResume":
                case "btnSystemStart":
                case "btnSystemReset":
                case "btnCalibRun":
                case "btnInstructionTestRun":
                case "btnOperationSingleRun":
                case "btnInstructionTestResume":
                case "btnOperationRun":
                case "btnOperationSystemReinitialize":
                case "btnOperationRunPauseResume":
                case "btnOperationEmergencyReset":
                case "btnOperationEmergencyInitialize":
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// An exact, case-sensitive name lookup for buttons that change configuration data. Any
        /// name not listed, including null, returns false.
        /// </summary>
        private bool IsConfigurationProtectedButton(string buttonName)
        {
            switch (buttonName)
            {
                case "btnProgramAddSelectedOp":
                case "btnProgramDownloadToMcu":
                case "btnGlobalVariablesClear":
                case "btnProgramSeqInsert":
                case "btnProgramSeqDelete":
                case "btnSaveAffineToFile":
                case "btnProgramSeqUp":
                case "btnProgramSeqDown":
                case "btnProgramPointAdd":
                case "btnLoadRoiFromFile":
                case "btnCalAffineMatrix":
                case "btnProgramPointInsert":
                case "btnProgramPointDelete":
                case "btnLoadAffineFromFile":
                case "btnProgramPointSelectAll":
                case "btnInstructionTestInsert":
                case "btnInstructionTestDelete":
                case "btnProgramGeneratePointMatrix":
                case "btnProgramApplyOffsetPlus":
                case "btnProgramSetCurrentPoint":
                case "btnProgramSaveSlotToLocal":
                case "btnProgramApplyOffsetMinus":
                case "btnInstructionTestDownload":
                case "btnProgramLoadSlotFromLocal":
                case "btnInstructionTestLoadLocal":
                case "btnInstructionTestSaveLocal":
                case "btnProgramPointLoadFromLocal":
                case "btnProgramPointDownloadToMcu":
                case "btnProgramSaveToFile":
                case "btnInstructionTestUp":
                case "btnClearMatrixToZero":
                case "btnInstructionTestDown":
                case "btnGlobalVariableWrite":
                case "btnAddRoi":
                case "btnAddVxy":
                case "btnAddMxy":
                case "btnDeleteRoi":
                case "btnSaveRoiToFile":
                case "button7":
                case "btnCalibClear":
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Any running keep-alive is stopped first, so at most one exists. The serial manager is
        /// captured at start, so later reassignment of serial does not redirect the ticks. Each
        /// tick sends only while that port is open and connected. Registering with components ties
        /// its disposal to the form's component container as well.
        /// </summary>
        private void StartConfigModeKeepAlive()
        {
            StopConfigModeKeepAlive();
            SerialPortManager targetSerial = serial;
            if (targetSerial == null)
                return;
            byte[] owner = CreateConfigOwnerPayload();
            // The frame is the keep-alive command id followed by the first byte of
            // CreateConfigOwnerPayload's result, so that payload must hold at least one byte.
            byte[] keepalive = new byte[] { (byte)CMD_ID_LONG.CONFIG_MODE_KEEPALIVE, owner[0] };
            _configModeKeepAlive = new ConfigurationModeKeepAlive(() =>
            {
                if (targetSerial.IsPortOpen && targetSerial.IsConnected)
                    targetSerial.SendCommand(1, keepalive);
            });
            components.Add(_configModeKeepAlive);
        }

        /// <summary>
        /// The field is cleared before disposal, so code running during Dispose sees no keep-alive.
        /// Calling this with nothing running does nothing.
        /// </summary>
        private void StopConfigModeKeepAlive()
        {
            ConfigurationModeKeepAlive keepAlive = _configModeKeepAlive;
            _configModeKeepAlive = null;
            keepAlive?.Dispose();
        }


        private void EnsureOperationPanelEntryButton()
        {
            EnsureOperationPanelForm();
        }

        /// <summary>
        /// Creates the panel form lazily and replaces it once the previous instance is disposed. It
        /// does not show the form.
        /// </summary>
        private void EnsureOperationPanelForm()
        {
            if (_operationPanelForm != null && !_operationPanelForm.IsDisposed)
                return;
            _operationPanelForm = new OperationPanelForm();
        }

        /// <summary>
        /// Returns a new array on each call. Entries can be null if a control does not exist.
        /// </summary>
        private Button[] GetTaskPageGlobalButtons()
        {
            return new[]
            {
                btnSystemStart,
                btnSystemStop,
                btnSystemStopCompat,
                btnSystemPause,
                btnSystemPauseCompat,
                btnSystemReset,
                btnProgramRunReset
            };
        }

        /// <summary>
        /// Returns a snapshot array of the task editor's operation buttons, or an empty array when
        /// no task editor window exists.
        /// </summary>
        private ButtonBase[] GetOperationPanelButtons()
        {
            return _taskEditorWindow?.OperationButtons.ToArray() ?? Array.Empty<ButtonBase>();
        }

        /// <summary>
        /// Maps positions in the physical button-type table to panel buttons, where type 1 means a
        /// normal button. For example, buttonTypes[0] == 1 makes btnOperationRun normal, and any
        /// other value makes it non-normal. Positions 4, 7, 11 and 12 are not mapped, and index 13
        /// is read, so the normalized table must hold at least 14 entries. Buttons are rebound and
        /// relabelled only when the window reports that it applied the types.
        /// </summary>
        private void ApplyOperationPanelButtonTypes(MotionSystemConfigModel config)
        {
            if (_taskEditorWindow == null)
                return;
            const uint normalButtonType = 1u;
            uint[] buttonTypes = NormalizePhysicalButtonTypes(config.PhysicalButtonTypes);
            Dictionary<string, bool> normalModes = new(StringComparer.Ordinal)
            {
                ["btnOperationRun"] = buttonTypes[0] == normalButtonType,
                ["btnOperationStop"] = buttonTypes[1] == normalButtonType,
                ["btnOperationResetCount"] = buttonTypes[2] == normalButtonType,
                ["btnOperationPause"] = buttonTypes[3] == normalButtonType,
                ["btnOperationResume"] = buttonTypes[5] == normalButtonType,
                ["btnOperationSystemReset"] = buttonTypes[6] == normalButtonType,
                ["btnOperationRunPauseResume"] = buttonTypes[8] == normalButtonType,
                ["btnOperationEmergencyReset"] = buttonTypes[9] == normalButtonType,
                ["btnOperationPauseResume"] = buttonTypes[10] == normalButtonType,
                ["btnOperationSingleRun"] = buttonTypes[13] == normalButtonType
            };
            if (_taskEditorWindow.ApplyOperationButtonTypes(normalModes))
            {
                BindOperationPanelButtons();
                ApplyOperationPanelButtonText();
            }
        }

        private void ShowOperationPanel()
        {
            ShowTaskEditorWindow();
        }
        /// <summary>
        /// Returns the working copy only while a function edit is active (id &gt;= 0). Otherwise it
        /// returns null, even if a copy is still set.
        /// </summary>
        private MainForm.ProgramFunctionModel? GetEditingFunction()
        {
            if (_editingFunctionId < 0)
                return null;
            return _functionEditWorkingCopy;
        }

        /// <summary>
        /// Replaces the sequence grid with the given operations. The loading flag is held for the
        /// rebuild and cleared in finally even if an insert throws. The selection context pairs the
        /// slot (the function's slot while editing, otherwise the active slot) with the function id
        /// (-1 for the main program). Each row gets a clone rather than the source object, and rows
        /// are renumbered once at the end. Selection is remembered before the rebuild and restored
        /// after the flag clears.
        /// </summary>
        private void LoadEditorOperationRows(IEnumerable<ProgramOperationRowModel> operations)
        {
            RememberProgramOperationSelection();
            _programUiLoading = true;
            try
            {
                _programSelectionContext = (_editingFunctionId >= 0
                    ? _functionEditSlotIndex
                    : _activeProgramIndex, _editingFunctionId);
                _programParamSourceRowIndex = -1;
                _highlightedProgramRowIndex = -1;
                dgvProgramSequence.Rows.Clear();
                dgvProgramParams.Rows.Clear();
                foreach (ProgramOperationRowModel operation in operations)
                    InsertProgramOperationRow(
                        dgvProgramSequence.Rows.Count,
                        CloneProgramOperationModel(operation),
                        false);
                RenumberProgramOperationRows();
            }
            finally
            {
                _programUiLoading = false;
            }
            RestoreProgramOperationSelection();
        }

        /// <summary>
        /// Searches only the active slot's functions. It returns the first match, or null when the
        /// id is absent.
        /// </summary>
        private MainForm.ProgramFunctionModel? FindProgramFunction(int functionId)
        {
            return _programSlots[_activeProgramIndex].Functions.FirstOrDefault(
                function => function.FunctionId == functionId);
        }

        /// <summary>
        /// LocalText supplies matching Chinese and English variants. A null or whitespace-only name
        /// gives a placeholder form. Otherwise the name is trimmed, so id 3 with name " Pick "
        /// shows as "F3 (Pick)" in English.
        /// </summary>
        private string GetProgramFunctionDisplayName(int functionId, MainForm.ProgramFunctionModel? function)
        {
            if (function == null || string.IsNullOrWhiteSpace(function.Name))
                return LocalText($"F{functionId}（空）", $"F{functionId} (NA)");
            string name = function.Name.Trim();
            return LocalText($"F{functionId}（{name}）", $"F{functionId} ({name})");
        }

        /// <summary>
        /// Returns the existing function or appends a new unnamed one to the active slot. The id is
        /// not range-checked here.
        /// </summary>
        private ProgramFunctionModel EnsureProgramFunction(int functionId)
        {
            ProgramFunctionModel? existing = FindProgramFunction(functionId);
            if (existing != null)
                return existing;

            ProgramFunctionModel created = new ProgramFunctionModel
            {
                FunctionId = functionId,
                Name = string.Empty
            };
            _programSlots[_activeProgramIndex].Functions.Add(created);
            return created;
        }

        /// <summary>
        /// Ids outside 0 to ProgramFunctionMaxCount-1 are ignored. The UI is saved into the slot
        /// first so that pending main-program edits survive the grid being replaced by the
        /// function's rows. The dialog edits a clone (or a new empty model), so cancelling leaves
        /// the slot untouched. The finally block undoes everything: it ends debugging, re-enables
        /// the storage buttons, returns the controls, clears the edit state and reloads the main
        /// program rows.
        /// </summary>
        private void EditProgramFunctionSlot(int functionId)
        {
            if (functionId < 0 || functionId >= ProgramFunctionMaxCount)
                return;

            SaveActiveProgramSlotFromUi();
            MainForm.ProgramFunctionModel? currentFunction = FindProgramFunction(functionId);
            _functionEditWorkingCopy = currentFunction != null
                ? CloneProgramFunctionModel(currentFunction)
                : new MainForm.ProgramFunctionModel { FunctionId = functionId };
            _functionEditSlotIndex = _activeProgramIndex;
            _editingFunctionId = functionId;
            using var editorForm = new FunctionEditorForm();
            _functionEditorForm = editorForm;
            editorForm.Configure(
                _functionEditSlotIndex,
                functionId,
                _functionEditWorkingCopy.Name,
                _uiLanguage == UiLanguage.English);
            // The function id is captured in the delegate, so the form's save path runs
            // TrySaveFunctionEditorChanges for this function.
            editorForm.SaveValidator = name => TrySaveFunctionEditorChanges(functionId, name);
            MoveProgramEditorControls(editorForm.EditorSurface);
            try
            {
                // Slot-level read, download and file buttons are disabled, and two of them hidden,
                // while a single function is being edited.
                SetFunctionEditorStorageButtonsEnabled(false);
                LoadEditorOperationRows(_functionEditWorkingCopy.Operations);
                ApplyOperationGroupFilter();
                UpdateProgramGroupTitles();

                if (editorForm.ShowDialog(this) == DialogResult.OK)
                    SetStatus($"{GetProgramSlotStatusName(_functionEditSlotIndex)} F{functionId} 已保存");
                else
                    SetStatus($"F{functionId} 修改已放弃");
            }
            finally
            {
                // Ends any function debug session before the controls move back, with
                // restoreSlot10 set to true.
                EndFunctionStandaloneDebug(restoreSlot10: true);
                SetFunctionEditorStorageButtonsEnabled(true);
                RestoreProgramEditorControls();
                _functionEditorForm = null;
                _functionEditWorkingCopy = null;
                _functionEditSlotIndex = -1;
                _editingFunctionId = -1;
                // This runs after _editingFunctionId is reset to -1, so the reloaded rows get the
                // main-program selection context.
                LoadEditorOperationRows(_programSlots[_activeProgramIndex].Operations);
                ApplyOperationGroupFilter();
                UpdateProgramGroupTitles();
            }
        }

        /// <summary>
        /// Saving requires configuration rights and an active edit. The name is trimmed, and a
        /// candidate clone of the slot is built with this function's entry replaced. A function
        /// with no operations and a blank name is left out, so saving it empty removes it. The
        /// candidate must build a slot image. Only then is it committed and persisted, and the
        /// previous slot is put back if persisting fails.
        /// </summary>
        private bool TrySaveFunctionEditorChanges(int functionId, string name)
        {
            if (!CanEditConfigurationData())
            {
                AppMessageBox.Show(
                    this,
                    "保存任务内函数需要取得机器配置权，或者在整机模板窗口中编辑。",
                    "配置调试模式保护",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Warning);
                return false;
            }

            if (_functionEditWorkingCopy == null || _functionEditSlotIndex < 0)
                return false;

            SaveActiveProgramSlotFromUi();
            _functionEditWorkingCopy.Name = name.Trim();
            ProgramSlotModel savedSlot = _programSlots[_functionEditSlotIndex];
            // The candidate is cloned after SaveActiveProgramSlotFromUi, so it carries the latest
            // UI state of the slot. The stored slot stays unchanged until the checks pass.
            ProgramSlotModel candidateSlot = CloneProgramSlotModel(savedSlot);
            candidateSlot.Functions.RemoveAll(item => item.FunctionId == functionId);
            if (_functionEditWorkingCopy.Operations.Count > 0 ||
                !string.IsNullOrWhiteSpace(_functionEditWorkingCopy.Name))
            {
                candidateSlot.Functions.Add(
                    CloneProgramFunctionModel(_functionEditWorkingCopy));
            }

            if (!TryBuildProgramSlotImage(
                    candidateSlot,
                    out _,
                    out string failureReason))
            {
                AppMessageBox.Show(
                    _functionEditorForm,
                    "函数不能保存：" + failureReason,
                    "函数检查",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Warning);
                return false;
            }

            // The slot is committed before the persist call, because
            // SaveActiveProgramSlotSectionToConfigDefault works from the stored slots. The saved
            // reference restores it if writing fails.
            _programSlots[_functionEditSlotIndex] = candidateSlot;
            if (!SaveActiveProgramSlotSectionToConfigDefault(null))
            {
                _programSlots[_functionEditSlotIndex] = savedSlot;
                return false;
            }

            return true;
        }

        /// <summary>
        /// Renaming uses the full function editor dialog. The name is set on save.
        /// </summary>
        private void RenameProgramFunctionSlot(int functionId)
        {
            EditProgramFunctionSlot(functionId);
        }

        /// <summary>
        /// The UI is synced first so the reference check sees current rows. It returns silently if
        /// the function is absent. It refuses while any main-program CALL_FUNCTION row's
        /// function_id text equals the id in invariant-culture form; only the main Operations list
        /// is checked. After confirmation it removes the function and persists, restoring a
        /// pre-removal clone and refreshing the views if persisting fails.
        /// </summary>
        private void ClearProgramFunctionSlot(int functionId)
        {
            SaveActiveProgramSlotFromUi();
            MainForm.ProgramFunctionModel? function = FindProgramFunction(functionId);
            if (function == null)
                return;
            if (_programSlots[_activeProgramIndex].Operations.Any(operation =>
                    operation.Type == "CALL_FUNCTION" &&
                    GetProgramParam(operation, "function_id", "-1") == functionId.ToString(CultureInfo.InvariantCulture)))
            {
                AppMessageBox.Show(
                    $"F{functionId} 正被主程序调用，不能清空。",
                    "任务内函数",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Warning);
                return;
            }

            string displayName = GetProgramFunctionDisplayName(functionId, function);
            DialogResult confirm = AppMessageBox.Show(
                "确定清空 " + displayName + "？",
                "任务内函数",
                MessageBoxButtons.YesNo,
                MessageBoxIcon.Question);
            if (confirm != DialogResult.Yes)
                return;

            ProgramSlotModel savedSlot = CloneProgramSlotModel(
                _programSlots[_activeProgramIndex]);
            _programSlots[_activeProgramIndex].Functions.Remove(function);
            if (!SaveActiveProgramSlotSectionToConfigDefault(null))
            {
                _programSlots[_activeProgramIndex] = savedSlot;
                ApplyOperationGroupFilter();
                UpdateProgramGroupTitles();
                return;
            }
            ApplyOperationGroupFilter();
            UpdateProgramGroupTitles();
            SetStatus(displayName + " 已清空并保存");
        }

        /// <summary>
        /// For each group box it records the parent, location, z-order index and anchor, then
        /// snapshots the box into a PictureBox placed at the same bounds, so the main form shows a
        /// frozen image instead of a gap. If the snapshot fails, no placeholder is added. Each box
        /// is then placed in the editor at a fixed location, anchored top-left. A box without a
        /// parent throws.
        /// </summary>
        private void MoveProgramEditorControls(Control destination)
        {
            _functionEditorControlHomes.Clear();
            Control[] controls =
            {
                groupBoxProgramTypes,
                groupBoxProgramParams,
                groupBoxProgramSequence
            };
            Dictionary<Control, Point> targetLocations = new()
            {
                [groupBoxProgramTypes] = new Point(12, 8),
                [groupBoxProgramParams] = new Point(12, 361),
                [groupBoxProgramSequence] = new Point(268, 8)
            };

            foreach (Control control in controls)
            {
                Control parent = control.Parent
                    ?? throw new InvalidOperationException(
                        $"Program editor control {control.Name} has no parent.");
                int index = parent.Controls.GetChildIndex(control);
                _functionEditorControlHomes.Add(
                    (control, parent, control.Location, index, control.Anchor));
                Bitmap? placeholderBitmap = null;
                PictureBox? placeholder = null;
                try
                {
                    placeholderBitmap = new Bitmap(control.Width, control.Height);
                    control.DrawToBitmap(
                        placeholderBitmap,
                        new Rectangle(Point.Empty, control.Size));
                    placeholder = new PictureBox
                    {
                        Name = control.Name + "FunctionEditorPlaceholder",
                        Bounds = control.Bounds,
                        Anchor = control.Anchor,
                        Image = placeholderBitmap,
                        SizeMode = PictureBoxSizeMode.Normal,
                        TabStop = false
                    };
                }
                catch
                {
                    placeholderBitmap?.Dispose();
                    placeholderBitmap = null;
                    placeholder = null;
                }
                parent.Controls.Remove(control);
                if (placeholder != null && placeholderBitmap != null)
                {
                    parent.Controls.Add(placeholder);
                    // The index is clamped because removing the box shrank the collection. For
                    // example, at index 2 with three children, removal leaves two, adding the
                    // placeholder makes three, and Math.Min(2, 2) puts it back at 2.
                    parent.Controls.SetChildIndex(
                        placeholder,
                        Math.Min(index, parent.Controls.Count - 1));
                    _functionEditorPlaceholders.Add((placeholder, placeholderBitmap));
                }
                destination.Controls.Add(control);
                control.Anchor = AnchorStyles.Top | AnchorStyles.Left;
                control.Location = targetLocations[control];
            }
        }

        /// <summary>
        /// Placeholders are taken down first. Each image is detached before its bitmap is disposed,
        /// so no PictureBox keeps a disposed image. Then each box returns to its recorded parent,
        /// location and anchor, and its z-order index is clamped to the current child count.
        /// </summary>
        private void RestoreProgramEditorControls()
        {
            foreach ((PictureBox? placeholder, Bitmap? placeholderBitmap)
                in _functionEditorPlaceholders)
            {
                placeholder.Parent?.Controls.Remove(placeholder);
                placeholder.Image = null;
                placeholderBitmap.Dispose();
                placeholder.Dispose();
            }
            _functionEditorPlaceholders.Clear();

            foreach ((Control? control,
                      Control? parent,
                      Point location,
                      int index,
                      AnchorStyles anchor) in _functionEditorControlHomes)
            {
                control.Parent?.Controls.Remove(control);
                parent.Controls.Add(control);
                control.Location = location;
                control.Anchor = anchor;
                parent.Controls.SetChildIndex(control, Math.Min(index, parent.Controls.Count - 1));
            }
            _functionEditorControlHomes.Clear();
        }

        /// <summary>
        /// When false, all six buttons are disabled, and Read All and Save to File are also hidden.
        /// When true, the read buttons follow the connection and the write buttons follow
        /// configuration ownership, matching the rules in ApplyConfigurationModeUiLock.
        /// </summary>
        private void SetFunctionEditorStorageButtonsEnabled(bool enabled)
        {
            bool connected = serial != null && serial.IsPortOpen && serial.IsConnected;
            bool configOwned = enabled && HostOwnsConfigurationModeForUi();
            btnProgramReadAllFromMcu.Enabled = enabled && connected;
            btnProgramSaveToFile.Enabled = configOwned;
            btnProgramReadAllFromMcu.Visible = enabled;
            btnProgramSaveToFile.Visible = enabled;
            btnProgramReadFromMcu.Enabled = enabled && connected;
            btnProgramDownloadToMcu.Enabled = configOwned;
            btnProgramLoadSlotFromLocal.Enabled = configOwned;
            btnProgramSaveSlotToLocal.Enabled = configOwned;
        }

        /// <summary>
        /// During function debugging, run controls target ProgramTestSlotIndex instead of the
        /// active slot.
        /// </summary>
        private int GetProgramControlSlotIndex()
        {
            return _functionDebugActive ? ProgramTestSlotIndex : _activeProgramIndex;
        }

        /// <summary>
        /// The function-debug label is used only when debugging is active and a function is being
        /// edited. Otherwise the slot's normal status name is returned.
        /// </summary>
        private string GetProgramControlStatusName(int slotIndex)
        {
            if (!_functionDebugActive || _editingFunctionId < 0)
                return GetProgramSlotStatusName(slotIndex);
            return $"F{_editingFunctionId} 函数调试";
        }
    }
}
