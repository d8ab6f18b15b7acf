/*
 * Wires the task editor's workspace commands and provides the helpers they use. The helpers
 * resolve which machine the workspace belongs to, read a full or partial program model back from
 * the connected MCU, test whether a model is blank, and apply a loaded model to the editor.
 * Machine scope reads system settings, all tasks, points and the data dictionary. Task scope reads
 * one slot and the dictionary. Points scope reads only the point table. Configuration reads reuse
 * the normal MCU read path but capture the result into _workspaceReadConfig while
 * _workspaceCaptureConfig is set.
 */
using System.Buffers.Binary;
using System.Text.Json.Nodes;
using System.Windows.Forms;
using Dalbezo.Accounts;

namespace SyneRex;

public partial class MainForm
{
    private WorkspaceProgressScope BeginWorkspaceProgress(string title, bool completeDatabase = false)
    {
        // Increments the nesting depth. The returned scope wraps an MCU save-progress scope and
        // carries completeDatabase.
        _workspaceProgressDepth++;
        return new(this, BeginMcuSaveProgress(title), completeDatabase);
    }

    internal string WorkspaceMcuUid => _connectedMcuUid;

    private void InitializeWorkspaceActions()
    {
        // Loads only when the dialog returns OK with a request; the dialog is fixed to Machine
        // scope.
        _taskEditorWindow.LoadProgramRequested += async (_, _) =>
        {
            using ProgramLoadDialog dialog = new(ProgramDataScope.Machine, false, _connectedMachineDisplayName);
            if (dialog.ShowDialog(this) == DialogResult.OK && dialog.Request is { } request)
                await LoadWorkspaceAsync(request);
        };
        _taskEditorWindow.SaveProgramRequested += async (_, _) =>
        {
            // In template editor mode, Save runs the template download callback, if one is set,
            // instead of a machine save.
            if (_templateEditorMode)
            {
                _templateWorkspaceDownload?.Invoke();
                return;
            }
            await ShowWorkspaceSaveAsync(ProgramDataScope.Machine);
        };
        _taskEditorWindow.SaveTemplateRequested += (_, _) => ShowWorkspaceTemplateSave();
        _taskEditorWindow.ConsistencyCheckRequested += async (_, _) => await CheckWorkspaceConsistencyAsync();
        _workspaceMoreMenu = new(components);
        _workspaceMoreMenu.Items.Add(AppLocalization.Text("系统初始化", "System Initialize"), null, async (_, _) => await RunSystemReinitializeOperationAsync(false));
        _workspaceMoreMenu.Items.Add(AppLocalization.Text("急停/系统初始化", "E-Stop / System Initialize"), null, async (_, _) => await RunSystemReinitializeOperationAsync(true));
        // The third item starts with empty text. All three texts are refreshed each time the menu
        // opens, so they follow the current language.
        _workspaceMoreMenu.Items.Add("", null, async (_, _) => await ViewServerProgramAsync());
        _taskEditorWindow.MoreOperationsRequested += (sender, _) =>
        {
            _workspaceMoreMenu.Items[0].Text = AppLocalization.Text("系统初始化", "System Initialize");
            _workspaceMoreMenu.Items[1].Text = AppLocalization.Text("急停/系统初始化", "E-Stop / System Initialize");
            _workspaceMoreMenu.Items[2].Text = AppLocalization.Text("查看数据库程序", "View database program");
            if (sender is Control control)
                _workspaceMoreMenu.Show(control, new(0, control.Height));
        };
    }

    private void UpdateWorkspaceActionStates()
    {
        // Actions are enabled once data is loaded or in template mode. Any of the four transfer or
        // save flags marks the workspace busy.
        _taskEditorWindow?.SetWorkspaceActionsEnabled(_workspaceDataLoaded || _templateEditorMode,
            _workspaceBusy || _programTransferBusy || _editorServerBusy || _mcuSaveDatabaseInProgress,
            serial?.IsConnected == true, HostAccountContext.HasUiPermission("MACHINE.CONFIGURE"));
    }

    private string WorkspaceMachineUid()
    {
        string? current = serial?.McuUniqueId;
        // Prefers the connected UID, then the serial's live ID, then the editor's last UID. When
        // connected, a live ID that differs after trimming and ignoring case throws. For example,
        // "ab12" and " AB12 " match.
        string uid = !string.IsNullOrWhiteSpace(_connectedMcuUid) ? _connectedMcuUid : current ?? _editorMcuUid;
        if (serial?.IsConnected == true && !string.IsNullOrWhiteSpace(current) &&
            !string.Equals(uid.Trim(), current.Trim(), StringComparison.OrdinalIgnoreCase))
            throw new IOException(AppLocalization.Text("MCU ID 不匹配", "MCU ID mismatch"));
        return uid;
    }

    private async Task<Guid> ResolveWorkspaceMachineAsync()
    {
        string uid = WorkspaceMachineUid();
        // The database lookup runs on the thread pool. Its result is stored as both the editor and
        // backend machine id, along with the UID.
        Guid id = await Task.Run(() => HostCentralDatabase.Shared.FindMachineIdByUid(uid));
        _editorMachineId = _backendMachineId = id;
        _editorMcuUid = uid;
        return id;
    }

    private bool TryReadWorkspaceConfigBase(out MotionSystemConfigModel config, out string reason)
    {
        // While capturing, the config-read path gets the captured config instead of UI inputs.
        // Null falls back to defaults.
        if (_workspaceCaptureConfig)
        {
            config = _workspaceReadConfig ?? CreateDefaultMotionSystemConfig();
            reason = "";
            return true;
        }
        return TryReadMotionSystemConfigInputs(out config, out reason);
    }

    private MotionSystemConfigModel ReadWorkspaceMcuConfiguration()
    {
        _workspaceCaptureConfig = true;
        _workspaceReadConfig = CreateDefaultMotionSystemConfig();
        _workspaceReadConfigTypes.Clear();
        try
        {
            // DoEvents lets pending handlers record the received data types. Success needs both
            // the send and a received HOME_PROFILE. The finally block clears the capture flag even
            // when this throws.
            bool sent = RequestMotorSpeedConfigFromMcu(false);
            Application.DoEvents();
            return sent && _workspaceReadConfigTypes.Contains((byte)DATA_TYPE.HOME_PROFILE)
                ? _workspaceReadConfig.Value : throw new IOException(GetSerialSyncErrorText());
        }
        finally
        {
            _workspaceCaptureConfig = false;
        }
    }

    private ProgramFileModel ReadWorkspaceMcuModel(ProgramDataScope scope, int task)
    {
        if (serial?.IsConnected != true)
            throw new IOException(AppLocalization.Text("MCU 未连接", "MCU disconnected"));
        // Called only for its mismatch check, which throws before any read.
        WorkspaceMachineUid();
        ProgramFileModel output = new();
        if (scope == ProgramDataScope.Machine)
        {
            SetMcuSaveStage(AppLocalization.Text("正在读取系统参数", "Reading system settings"));
            output.SystemSettings = ReadWorkspaceMcuConfiguration();
        }
        if (scope != ProgramDataScope.Points)
        {
            IEnumerable<int> slots = scope == ProgramDataScope.Task ? [task] : Enumerable.Range(0, ProgramSlotCount);
            foreach (int index in slots)
            {
                ReportMcuSaveProgress($"{AppLocalization.Text("正在读取任务", "Reading tasks")} {index + 1}/11", index, ProgramSlotCount);
                ProgramSlotModel slot;
                if (!TryReadProgramSlotImageBytes(index, out byte[] image, out string slotError))
                {
                    // An empty-slot read becomes a default slot. Any other read error aborts the
                    // whole model read.
                    if (!IsProgramSlotEmptyRead(slotError))
                        throw new IOException($"Task {index}: {slotError}");
                    slot = CreateDefaultProgramSlotModel();
                }
                else
                {
                    if (!TryParseProgramSlotImage(image, out slot!, out slotError))
                        throw new InvalidDataException(slotError);
                    // Missing text metadata for the task binary is tolerated; other metadata
                    // errors abort.
                    if (!TryApplyProgramTextMetadata(index, image, slot, out slotError) &&
                        !slotError.StartsWith("没有与当前任务二进制匹配的", StringComparison.Ordinal))
                        throw new IOException($"Task {index}: {slotError}");
                }
                output.Programs.Add(new() { ProgramIndex = index, Name = slot.Name,
                    Operations = slot.Operations.Select(BuildProgramOperationFileItem).ToList(),
                    Functions = slot.Functions.Select(BuildProgramFunctionFileItem).ToList() });
            }
        }
        if (scope != ProgramDataScope.Task)
        {
            SetMcuSaveStage(AppLocalization.Text("正在读取点阵", "Reading point matrix"));
            bool hasPoints = TryReadGlobalPointTableImageBytes(out byte[] pointImage, out string pointError);
            // An empty point table is tolerated and leaves Points empty. Parse and other metadata
            // errors abort.
            if (!hasPoints && pointError != ProgramPointTableEmptyReadError)
                throw new IOException(pointError);
            if (hasPoints && !TryParseProgramPointTable(pointImage, 0, (uint)pointImage.Length, output.Points, out pointError))
                throw new IOException(pointError);
            if (hasPoints && !TryApplyPointTextMetadata(pointImage, output.Points, out pointError) &&
                !pointError.StartsWith("没有与当前点阵二进制匹配的", StringComparison.Ordinal))
                throw new IOException(pointError);
        }
        if (scope != ProgramDataScope.Points)
        {
            SetMcuSaveStage(AppLocalization.Text("正在读取数据字典", "Reading data dictionary"));
            // A missing dictionary is tolerated; other dictionary errors abort.
            if (!TryReadDataDictionaryMetadata(out DisplayNameConfig displayNames, out string dictionaryError) &&
                dictionaryError != "MCU 中没有数据字典")
                throw new IOException(dictionaryError);
            output.DisplayNames = displayNames;
        }
        return output;
    }

    private static JsonObject WorkspaceJson(ProgramFileModel model) =>
        JsonNode.Parse(SerializeProgramFileModel(model))!.AsObject();

    private static bool IsWorkspaceBlank(ProgramFileModel model)
    {
        JsonObject value = WorkspaceJson(model);
        JsonNode defaults = System.Text.Json.JsonSerializer.SerializeToNode(DisplayNameConfig.CreateDefault())!;
        // DisplayNames are prepared against the serialized default dictionary before
        // ProgramWorkspace.IsBlank inspects the JSON.
        if (value["DisplayNames"] is JsonObject actual)
            PrepareWorkspaceDisplayNames(actual, defaults as JsonObject);
        return ProgramWorkspace.IsBlank(value);
    }

    private async Task<ProgramFileModel> EmptyWorkspaceModelAsync()
    {
        // Ensures the empty template exists in the database off the UI thread, then deserializes
        // it. A null result throws.
        HostProgramTemplate template = await Task.Run(() => HostCentralDatabase.Shared.EnsureEmptyProgramTemplate());
        return DeserializeTemplate(template) ?? throw new InvalidDataException("Empty template is invalid.");
    }

    private void ApplyWorkspaceModel(ProgramFileModel model, ProgramDataScope scope, int active)
    {
        // Stores the current slot's UI edits before any model state is replaced.
        SaveActiveProgramSlotFromUi();
        if (scope == ProgramDataScope.Machine)
            LoadProgramFileModel(model);
        else if (scope == ProgramDataScope.Points)
        {
            _programPoints.Clear();
            _programPoints.AddRange(model.Points);
            LoadProgramPointsIntoUi();
        }
        else
        {
            // Task scope prefers the entry for the active slot, else the first entry. With no
            // entry, the active slot is reset to a default slot.
            ProgramSlotFileItem? task = model.Programs.FirstOrDefault(p => p.ProgramIndex == active) ?? model.Programs.FirstOrDefault();
            if (task == null)
            {
                _programSlots[active] = CreateDefaultProgramSlotModel();
            }
            else
            {
                // A single-task capsule's embedded index identifies its origin, not the editor's current destination.
                ApplySingleTaskTemplateNames(new() { DisplayNames = model.DisplayNames, Programs = [task] }, task.ProgramIndex, active);
                // Names are applied using the original index first. Only then is the index
                // rewritten to the destination slot.
                task.ProgramIndex = active;
                _programSlots[active] = BuildProgramSlotModelFromFileItem(task, active);
            }
            UpdateProgramSlotUiStateFromContent(active);
        }
        // _programSlotSwitching is true only while the selector is checked, and the finally block
        // resets it even if that throws.
        _programSlotSwitching = true;
        try { _programSelectors[active].Checked = true; }
        finally { _programSlotSwitching = false; }
        LoadProgramSlotIntoUi(active);
        EnsureProgramOperationSelection();
        UpdateProgramGroupTitles();
        UpdateProgramUsageMonitor();
        ApplyConfigurationModeUiLock();
    }
}
