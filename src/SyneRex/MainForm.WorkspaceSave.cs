/*
 * Saves the editor's workspace to the central database by scope (whole machine, current task, or
 * point table), optionally downloads the same data to the MCU, and also checks database-versus-MCU
 * consistency, offers template saves and shows a slot stored on the server. A save runs from
 * ShowWorkspaceSaveAsync to SaveWorkspaceAsync, which commits UI edits, validates, asks all
 * confirmations, writes database components and moves the change baseline through
 * AcceptWorkspaceBaseline. Only after that does it enter configuration mode and download. The save
 * and the consistency check share _workspaceBusy as a re-entry guard, and saves carry
 * _workspaceDatabaseVersion from one save to the next.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace SyneRex
{
    public partial class MainForm : Form
    {
        /// <summary>
        /// Moves the change-tracking baseline after a database save. A Machine save, or a save with
        /// no baseline yet, takes the whole current snapshot. Task and Points saves first accept
        /// the MCU read for "Slot:{task}" or "Points". Task saves then patch the earlier baseline
        /// with only this task's names and the error codes. Fields for other slots keep their
        /// earlier baseline values, so unsaved edits there still differ from it.
        /// </summary>
        void AcceptWorkspaceBaseline(ProgramDataScope scope, int task)
        {
            if (scope == ProgramDataScope.Machine || _templateSaveBaseline is null)
            {
                AcceptTemplateSaveBaseline();
                return;
            }
            AcceptMcuReadForTemplateBaseline(scope == ProgramDataScope.Task ? $"Slot:{task}" : "Points");
            if (scope == ProgramDataScope.Task && _templateSaveBaseline is not null)
            {
                var previous = JsonNode.Parse(_templateSaveBaseline)!.AsObject();
                var current = JsonNode.Parse(CaptureTemplateSaveSnapshot())!.AsObject();
                foreach (var section in new[] { "Programs", "ProgramsEn" })
                {
                    // Only name sections already in the baseline are patched. For task 3, Program3
                    // is copied from the current snapshot, or set to null when the current
                    // snapshot has none.
                    if (previous["Program"]?["DisplayNames"]?[section] is JsonObject target)
                        target[$"Program{task}"] = current["Program"]?["DisplayNames"]?[section]?[$"Program{task}"]?.DeepClone();
                }
                if (previous["Program"] is JsonObject errors)
                {
                    if (errors["DisplayNames"] is not JsonObject names) errors["DisplayNames"] = names = new JsonObject();
                    if (names["ErrorCodes"] is not JsonObject target) names["ErrorCodes"] = target = new JsonObject();
                    var source = current["Program"]?["DisplayNames"]?["ErrorCodes"] as JsonObject;
                    // Error-code keys come from the live displayNames. A key missing from the
                    // current snapshot is removed from the baseline instead of being kept stale.
                    foreach (var code in displayNames.ErrorCodes.Keys)
                    {
                        var value = source?[code];
                        if (value is not null) target[code] = value.DeepClone();
                        else target.Remove(code);
                    }
                    // An ErrorCodes object left empty is dropped, so it does not appear as an
                    // empty section.
                    if (target.Count == 0) names.Remove("ErrorCodes");
                }
                _templateSaveBaseline = previous.ToJsonString();
            }
        }

        /// <summary>
        /// Returns false when the dialog is cancelled or gives no request. The exit-after-save flag
        /// lasts only for this one save and is cleared in finally, so a later save never leaves
        /// configuration mode by accident.
        /// </summary>
        async Task<bool> ShowWorkspaceSaveAsync(ProgramDataScope scope, bool closing = false)
        {
            using var dialog = new ProgramSaveDialog(scope, serial?.IsConnected ?? false, closing);
            if (dialog.ShowDialog(this) != DialogResult.OK || dialog.Request is not { } request) return false;
            _workspaceExitAfterSave = closing;
            try { return await SaveWorkspaceAsync(request); }
            finally { _workspaceExitAfterSave = false; }
        }

        async Task<bool> SaveWorkspaceAsync(ProgramSaveRequest request)
        {
            // Returns false without a message while another workspace, editor or MCU database
            // operation runs, before data has loaded, or in template editor mode.
            if (_workspaceBusy || _editorServerBusy || _mcuSaveDatabaseInProgress || !_workspaceDataLoaded || _templateEditorMode) return false;
            if (!HostAccountContext.HasPermission("MACHINE.CONFIGURE")) return false;
            // These commits run before anything is read, so slots and names match what is on
            // screen. The active slot is saved last, after its editors and display name are
            // committed.
            CommitProgramEditorEdits();
            CommitSelectedDisplayName();
            SaveActiveProgramSlotFromUi();
            // The active index is read once, so every later step of this save works on the same
            // slot.
            var active = _activeProgramIndex;
            // Invalid configuration inputs stop only a Machine save. Other scopes fall back to the
            // last saved configuration, or to the defaults when none exists.
            if (!TryReadMotionSystemConfigInputs(out var config, out var configError))
            {
                if (request.Scope == ProgramDataScope.Machine)
                {
                    AppMessageBox.Show(this, configError);
                    return false;
                }
                config = _savedMotionSystemConfig ?? CreateDefaultMotionSystemConfig();
            }
            // Slots to process: Task gives only the active slot, Points gives none, and Machine
            // gives every slot from 0 to ProgramSlotCount - 1.
            var slots = request.Scope switch
            {
                ProgramDataScope.Task => new[] { active },
                ProgramDataScope.Points => Array.Empty<int>(),
                _ => Enumerable.Range(0, ProgramSlotCount),
            };
            // Point remarks are included in every scope except Task, and slot validation is
            // skipped for Points.
            if (!ConfirmAndTruncateProjectTextRemarks(slots, includePoints: request.Scope != ProgramDataScope.Task)) return false;
            if (request.Scope != ProgramDataScope.Points && !TryValidateProgramSlotsBeforeStorage(slots, out configError))
            {
                AppMessageBox.Show(this, configError);
                return false;
            }
            // A download with no serial connection fails here, before anything is written.
            if (request.Download && serial?.IsConnected != true) return false;
            // A slot with no Chinese or English display name gets its trimmed slot name as the
            // Chinese one, unless DefaultTaskName returns true for it. For example, slot 4 named "
            // Glue " with both names empty gets Programs["Program4"] = "Glue".
            foreach (var slot in slots)
            {
                var key = $"Program{slot}";
                var name = _programSlots[slot].Name ?? "";
                if (string.IsNullOrWhiteSpace(displayNames.Programs.GetValueOrDefault(key))
                    && string.IsNullOrWhiteSpace(displayNames.ProgramsEn.GetValueOrDefault(key))
                    && !ProgramWorkspace.DefaultTaskName(name, slot))
                    displayNames.Programs[key] = name.Trim();
            }
            // A Machine save also stores this host's vision calibration (ratio, ROIs, affine
            // matrices): ProgramWorkspace.Components keeps those parts for that scope, and
            // SaveHostMachineConfigurationToDatabase leaves them to this save while it runs.
            var model = BuildProgramFileModel(config, includeHostMachineConfiguration: request.Scope == ProgramDataScope.Machine);
            // Every download confirmation is asked before the database write, so cancelling here
            // leaves nothing saved.
            if (request.Download)
            {
                if (request.Scope != ProgramDataScope.Points
                    && !EnsureSignalWaitFirmwareForSlots(slots))
                    return false;
                if (request.Scope != ProgramDataScope.Points
                    && !ConfirmEmptyProgramSlotDownloads(slots))
                    return false;
                // When a Machine or Points download has an empty point table, the user must
                // confirm that the MCU point-matrix configuration will be cleared.
                if (request.Scope != ProgramDataScope.Task && model.Points.Count == 0
                    && !ConfirmDownloadWillClearMcuConfigs(new[] { "点阵" }))
                    return false;
            }
            // Splits the workspace JSON into named components for the chosen scope and active
            // slot. These are the units that get saved and removed from the pending mirror.
            var components = ProgramWorkspace.Components(WorkspaceJson(model), request.Scope, active);
            // Both flags are set before the first await, so the guard at the top rejects a second
            // save started while this one is running.
            _workspaceSaveInProgress = _workspaceBusy = true;
            UpdateWorkspaceActionStates();
            var databaseSaved = false;
            var exitFailed = false;
            await using var progress = BeginWorkspaceProgress(
                AppLocalization.Text("保存和下发", "Save and download"),
                completeDatabase: true);
            try
            {
                ReportMcuDatabaseWait(AppLocalization.Text("正在保存机器程序", "Saving machine program"), 0, 1);
                var machine = await ResolveWorkspaceMachineAsync();
                // The database version is looked up only when unknown. A machine with no stored
                // project starts at version 0.
                if (!_workspaceDatabaseVersion.HasValue)
                {
                    var existing = await Task.Run(() => HostCentralDatabase.Shared.LoadProject(machine));
                    _workspaceDatabaseVersion = existing?.Version ?? 0;
                }
                // For a Task save the DisplayNames component is built from the stored project's
                // names (or defaults), with only this task's names and the error codes laid over
                // them. Other slots' stored names are left as they were, not overwritten from the
                // UI.
                if (request.Scope == ProgramDataScope.Task)
                {
                    var project = await Task.Run(() => HostCentralDatabase.Shared.LoadProject(machine));
                    var source = project is not null
                        ? JsonSerializer.Deserialize<ProgramFileModel>(project.Data.GetRawText(), ConfigurationTemplateJsonOptions)?.DisplayNames
                              ?? DisplayNameConfig.CreateDefault()
                        : DisplayNameConfig.CreateDefault();
                    CopyWorkspaceTaskNames(source, active);
                    components["DisplayNames"] = JsonSerializer.Serialize(source);
                }
                // 保存所有文本区且数据库确认其最终值；下发选项只决定是否继续写 MCU。
                var stored = await Task.Run(() => HostCentralDatabase.Shared.SaveWorkspaceComponents(
                    machine, _workspaceDatabaseVersion!.Value, components));
                // The version returned by the save is kept and passed on the next save.
                _workspaceDatabaseVersion = stored;
                // From here on, a failure is reported as an MCU failure with the database already
                // saved.
                databaseSaved = true;
                foreach (var component in components.Keys) _pendingMirror.Remove(component);
                // The baseline moves right after the database write, before any download. A
                // download failure then does not mark the saved data as unsaved.
                AcceptWorkspaceBaseline(request.Scope, active);
                if (request.Download)
                {
                    // Configuration mode is entered only if the host does not already own it, and
                    // the save fails if ownership still is not held afterwards.
                    if (!HostOwnsConfigurationMode())
                    {
                        SetMcuSaveStage(AppLocalization.Text("进入配置调试模式", "Entering configuration mode"));
                        EnterMcuConfigMode();
                        if (!HostOwnsConfigurationMode())
                            throw new IOException(GetSerialSyncErrorText());
                    }
                    DisplayNameConfig? names = null;
                    // A Task download merges into the MCU's own dictionary, so other slots' names
                    // on the MCU are kept. The single "no dictionary" error is tolerated; any
                    // other read error aborts the save.
                    if (request.Scope == ProgramDataScope.Task)
                    {
                        if (!TryReadDataDictionaryMetadata(out names, out var readError) && readError != "MCU 中没有数据字典")
                            throw new IOException(readError);
                        CopyWorkspaceTaskNames(names, active);
                    }
                    // The questions were asked above, so no download asks them again; none leaves
                    // configuration mode, so the dictionary write and an optional exit can follow
                    // in the same session.
                    var ok = request.Scope switch
                    {
                        ProgramDataScope.Task => DownloadActiveProgramSlotToMcu(confirmEmptySlot: false),
                        ProgramDataScope.Points => DownloadProgramPointsToMcu(confirmEmptyPointTable: false),
                        _ => SaveConfigDefaultToFileAndMcu(false),
                    };
                    // The data dictionary is written after the slot download, and only for Task
                    // scope, where names were read.
                    if (!ok) throw new IOException(GetSerialSyncErrorText());
                    if (names is not null && !TryWriteDataDictionarySnapshot(names, out var error)) throw new IOException(error);
                }
                // Leaves configuration mode only when the save was started for closing and the
                // host owns the mode. A failure here is reported as an exit failure.
                if (_workspaceExitAfterSave && HostOwnsConfigurationMode())
                {
                    SetMcuSaveStage(AppLocalization.Text("退出配置调试模式", "Exiting configuration mode"));
                    if (!TryExitOwnedConfigurationMode(out var exitError))
                    {
                        exitFailed = true;
                        throw new IOException(exitError);
                    }
                }
                // The save returns true only after CompleteWorkspaceDatabaseAsync succeeds, even
                // when the download worked.
                if (!await CompleteWorkspaceDatabaseAsync())
                    throw new IOException(AppLocalization.Text("数据库保存失败", "Database save failed"));
                SetStatus(request.Download ? "Data saved" : AppLocalization.Text("数据库已保存", "Database saved"));
                return true;
            }
            catch (Exception error)
            {
                // The message is chosen from the furthest stage reached: exit failure first, then
                // "database saved; MCU download failed", otherwise a database failure.
                var message = exitFailed ? AppLocalization.Text("退出配置调试模式失败", "Exit configuration mode failed")
                    : databaseSaved ? AppLocalization.Text("数据库已保存，MCU 下发失败", "Database saved; MCU download failed")
                    : AppLocalization.Text("数据库保存失败", "Database save failed");
                SetStatus(message + ": " + error.Message);
                // The error box is owned by the progress window while it exists, otherwise by the
                // form.
                AppMessageBox.Show(
                    (IWin32Window?)_mcuSaveProgress ?? this,
                    message + "\r\n" + error.Message,
                    AppLocalization.Text("保存和下发", "Save and download"),
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error);
                return false;
            }
            finally
            {
                // Runs on every path, including early exceptions, so the workspace actions are
                // enabled again.
                _workspaceSaveInProgress = _workspaceBusy = false;
                UpdateWorkspaceActionStates();
            }
        }

        /// <summary>
        /// Fills target's defaults, clones every error code into it, and sets only Program{task} in
        /// both languages, using "" when the live name is missing. Other program entries in target
        /// are left alone.
        /// </summary>
        void CopyWorkspaceTaskNames(DisplayNameConfig target, int task)
        {
            EnsureDisplayNameDefaults(target);
            foreach (var pair in displayNames.ErrorCodes)
                target.ErrorCodes[pair.Key] = pair.Value.Clone();
            var key = $"Program{task}";
            target.Programs[key] = displayNames.Programs.GetValueOrDefault(key) ?? "";
            target.ProgramsEn[key] = displayNames.ProgramsEn.GetValueOrDefault(key) ?? "";
        }

        /// <summary>
        /// Returns true when there is nothing to save or the user chooses not to save. Yes runs a
        /// whole-machine save with closing set and returns that save's result; any other answer
        /// cancels.
        /// </summary>
        async Task<bool> ConfirmWorkspaceReplacementAsync()
        {
            if (!HasChangesForLocalTemplate()) return true;
            using var dialog = new ProgramCloseDialog(template: false);
            return dialog.ShowDialog(this) switch
            {
                DialogResult.Yes => await ShowWorkspaceSaveAsync(ProgramDataScope.Machine, closing: true),
                DialogResult.No => true,
                _ => false,
            };
        }

        void ShowWorkspaceTemplateSave()
        {
            using var dialog = new Form();
            // Builds a minimal scope chooser. Item order must match the case numbers in the switch
            // below.
            WorkspaceDialogUi.Configure(dialog, AppLocalization.Text("保存为模板", "Save as template"), 136);
            var scope = new ComboBox { Dock = DockStyle.Top, DropDownStyle = ComboBoxStyle.DropDownList };
            scope.Items.AddRange(new object[]
            {
                AppLocalization.Text("整机", "Whole machine"),
                AppLocalization.Text("当前任务", "Current task"),
                AppLocalization.Text("点阵", "Point matrix"),
                AppLocalization.Text("数据字典", "Data dictionary"),
                AppLocalization.Text("当前参数区", "Current parameter section"),
                "ROI",
                AppLocalization.Text("仿射标定", "Affine calibration"),
                AppLocalization.Text("像素脉冲比例", "Pixel/pulse ratio"),
                AppLocalization.Text("测试任务", "Test task"),
            });
            scope.SelectedIndex = 0;
            dialog.Padding = new Padding(16);
            // Only Next sets OK. Closing the dialog any other way returns without saving.
            var next = WorkspaceDialogUi.Button(AppLocalization.Text("下一步", "Next"), (_, _) => dialog.DialogResult = DialogResult.OK);
            next.Dock = DockStyle.Bottom;
            dialog.Controls.Add(scope);
            dialog.Controls.Add(next);
            if (dialog.ShowDialog(this) != DialogResult.OK) return;
            switch (scope.SelectedIndex)
            {
                case 0: SaveWholeMachineTemplate(); break;
                case 1: BackupActiveProgramSlotToBackend(); break;
                case 2: SavePointMatrixTemplate(); break;
                case 3: SaveDisplayNameTemplate(); break;
                case 4: SaveSelectedMotionSectionTemplate(); break;
                case 5: SaveRoiTemplate(); break;
                case 6: SaveAffineTemplate(); break;
                case 7: SavePixelRatioTemplate(); break;
                // The test task is first made the active slot, then saved through the ordinary
                // active-slot local save.
                case 8:
                    ActivateProgramTestSlotFromMonitorGrid();
                    SaveActiveProgramSlotToLocal();
                    break;
            }
        }

        /// <summary>
        /// Compares the database project with the whole-machine data read from the MCU. It needs a
        /// live connection and no other workspace or MCU database work in progress.
        /// </summary>
        async Task CheckWorkspaceConsistencyAsync()
        {
            if (_workspaceBusy || _mcuSaveDatabaseInProgress || serial?.IsConnected != true) return;
            _workspaceBusy = true;
            UpdateWorkspaceActionStates();
            IReadOnlyList<ProgramDifference>? differences = null;
            // The progress scope ends before the results are shown, so the result window opens
            // after progress has closed.
            await using (var progress = BeginWorkspaceProgress(
                AppLocalization.Text("一致性检查", "Consistency check"),
                completeDatabase: false))
            {
                try
                {
                    try
                    {
                        ReportMcuDatabaseWait(AppLocalization.Text("正在读取数据库", "Reading database"), 0, 1);
                        var machine = await ResolveWorkspaceMachineAsync();
                        var stored = await Task.Run(() => HostCentralDatabase.Shared.LoadProject(machine));
                        // A machine with nothing stored counts as a failed check, not as a
                        // difference.
                        if (stored is null) throw new InvalidOperationException(AppLocalization.Text("数据库没有该机器的程序", "No database program for this machine"));
                        var mcu = ReadWorkspaceMcuModel(ProgramDataScope.Machine, _activeProgramIndex);
                        SetMcuSaveStage(AppLocalization.Text("一致性检查", "Consistency check"));
                        differences = await Task.Run(() =>
                        {
                            var source = JsonSerializer.Deserialize<ProgramFileModel>(stored.Data.GetRawText(), ConfigurationTemplateJsonOptions)
                                ?? throw new InvalidDataException("Invalid database program.");
                            // Only format version 9 is compared; any other version aborts the
                            // check with the version in the message.
                            if (source.FormatVersion != 9)
                                throw new InvalidDataException($"Unsupported project format {source.FormatVersion}; required: 9.");
                            return ProgramWorkspace.Compare(WorkspaceJson(source), WorkspaceJson(mcu));
                        });
                        SetStatus(differences.Count == 0 ? AppLocalization.Text("一致", "Identical") : AppLocalization.Text("有差异", "Differences found"));
                    }
                    catch (Exception error)
                    {
                        SetStatus(AppLocalization.Text("对比未完成", "Check incomplete") + ": " + error.Message);
                        AppMessageBox.Show(
                            (IWin32Window?)_mcuSaveProgress ?? this,
                            error.Message,
                            AppLocalization.Text("对比未完成", "Check incomplete"),
                            MessageBoxButtons.OK,
                            MessageBoxIcon.Warning);
                    }
                }
                finally
                {
                    // The busy flag is cleared whether or not the comparison finished.
                    _workspaceBusy = false;
                    UpdateWorkspaceActionStates();
                }
            }
            // Results are shown only after a completed comparison, outside the progress scope.
            if (differences is not null) ShowWorkspaceConsistencyResult(differences);
        }

        void ShowWorkspaceConsistencyResult(IReadOnlyList<ProgramDifference> differences)
        {
            // No differences gives an information box; otherwise the list opens in its own dialog.
            if (differences.Count == 0)
            {
                AppMessageBox.Show(
                    this,
                    AppLocalization.Text(
                        "数据库程序和MCU 程序一致",
                        "The database program and MCU program are identical."),
                    AppLocalization.Text("一致性检查", "Consistency check"),
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Information);
                return;
            }
            using var form = new ProgramConsistencyForm(differences);
            form.ShowDialog(this);
        }

        /// <summary>
        /// Shows the server's stored image for the slot that was active when the call started. That
        /// index is read before any await, so it stays fixed. A slot with no image is reported as
        /// absent, not as an empty program, and any failure is shown in a message box.
        /// </summary>
        async Task ViewServerProgramAsync()
        {
            var index = _activeProgramIndex;
            try
            {
                var machine = await ResolveEditorMachineAsync();
                using var client = new HostMachineUserDataStore();
                var slot = await Task.Run(() => client.LoadSlot(machine, index));
                if (slot is null)
                {
                    AppMessageBox.Show(this, $"数据库尚无 Slot {index} 的 MCU 镜像（不等于空程序）。", "数据库程序");
                    return;
                }
                using var viewer = new ServerProgramViewer(_connectedMachineDisplayName, index, slot);
                viewer.ShowDialog(this);
            }
            catch (Exception ex)
            {
                AppMessageBox.Show(this, ex.Message, "查看服务器程序失败");
            }
        }
    }
}
