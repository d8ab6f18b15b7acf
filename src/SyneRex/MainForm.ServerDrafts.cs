/*
 * Manages server-side editing drafts, the close-time template prompt and the Conditional Wait
 * (WAIT_FOR_SIGNAL) instruction for the main form. After a successful MCU read,
 * StartServerEditingAfterMcuReadAsync captures the editor project as JSON and splits it into
 * components keyed by name ("Slot:…", "Points", "DisplayNames", "SystemSettings"). Those
 * components become the editor baseline and, where their MCU read succeeded, the MCU mirror.
 * LoadAndResolveDraftsAsync, SaveEditorDraftsAsync and HasUnstoredEditorChanges compare later
 * captures against that state and the versioned draft records in the host database. A separate
 * normalized snapshot drives the template-save prompt on close. The remaining methods encode,
 * decode and scan record type 51 in program images and query the MCU's feature flags before tasks
 * are downloaded.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.IO.Ports;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Channels;
using System.Threading.Tasks;
using System.Windows.Forms;
using Dalbezo.Accounts;
using Dalbezo.Data;
using OpenCvSharp;
using Microsoft.Data.Sqlite;
using Npgsql;

namespace SyneRex
{
    public partial class MainForm
    {
        /// <summary>
        /// Can be called from any thread: it re-posts itself to the UI thread, then always updates
        /// the status bar. Only one warning box is shown at a time, because _runSafetyPromptShowing
        /// stays set until the modal box closes.
        /// </summary>
        private void OnRunSafetyBlocked(string message)
        {
            // Returns before BeginInvoke, which cannot be used on a form that is disposed or being
            // disposed.
            if (IsDisposed || Disposing) return;
            if (InvokeRequired) { BeginInvoke(new Action(() => OnRunSafetyBlocked(message))); return; }
            string text = AppLocalization.Translate(message);
            SetStatus(text);
            // A repeated block while the box is still open only refreshes the status text.
            if (_runSafetyPromptShowing) return;
            _runSafetyPromptShowing = true;
            try
            {
                TaskEditorFloatingForm? taskWindow = _taskEditorWindow;
                // The floating task editor owns the box when it is visible and topmost, so the
                // warning is not hidden behind that window.
                IWin32Window owner = taskWindow != null && taskWindow.Visible && taskWindow.TopMost
                    ? _taskEditorWindow!
                    : this;
                AppMessageBox.Show(owner, text, LocalText("运行已阻止", "Run blocked"), MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
            finally { _runSafetyPromptShowing = false; }
        }

    /// <summary>
    /// The counter is raised before the scope object is built, so code that reads
    /// _programDataWriteDepth sees the write as soon as this returns; callers are expected to
    /// dispose the returned scope.
    /// </summary>
    private IDisposable TrackProgramDataWrite()
    {
        _programDataWriteDepth++;
        return new ProgramDataWriteScope(this);
    }

    private void InitializeServerEditing()
    {
        // The filter is application-wide and records the UTC time of each editor input it reports;
        // it is removed on FormClosed so it does not outlive the form.
        _editorInputFilter = new EditorInputFilter(() => _lastEditorInput = DateTime.UtcNow);
        Application.AddMessageFilter(_editorInputFilter);
        ConfigureServerEditingButtons();
        FormClosed += (_, _) =>
        {
            if (_editorInputFilter != null) Application.RemoveMessageFilter(_editorInputFilter);
        };
    }
    /// <summary>
    /// Fixed button captions are set first, so the compact task-window text and
    /// ApplyLocalizedControlLayout, which run afterwards, see the final captions.
    /// </summary>
    private void ConfigureServerEditingButtons()
    {
        btnProgramLoadSlotFromLocal.Text = "查看程序";
        btnProgramSaveSlotToLocal.Text = "保存草稿";
        btnSaveDisplayNames.Text = "保存并下发字典";
        _btnProgramReadFromBackend.Text = "载入任务模板";
        _btnProgramBackupToBackend.Text = "保存任务模板";
        _btnProjectReadFromBackend.Text = "载入整机模板";
        _btnProjectBackupToBackend.Text = "保存为整机模板";
        _taskEditorWindow?.ApplyCompactButtonText();
        InitializeConfigurationTemplateUi();
        ApplyLocalizedControlLayout();
    }
    private void SetEditorSaveStatus(string text)
    {
        if (IsDisposed) return;
        SetStatus(text);
    }
    private JsonObject CaptureEditorProject()
    {
        // Commits a display name still being edited, so the snapshot includes it.
        CommitSelectedDisplayName();
        if (!TryReadMotionSystemConfigInputs(out var config, out var err))
            throw new InvalidOperationException("系统参数尚未填写完整：" + err);
        // Builds the program file model, then parses its serialized text back into a JsonObject
        // that ProgramMirrorData can split into components.
        var json = SerializeProgramFileModel(BuildProgramFileModel(config, false));
        return JsonNode.Parse(json)!.AsObject();
    }
    private async Task<Guid> ResolveEditorMachineAsync()
    {
        // Fills the MCU id lazily from the serial link or the last connected id, and throws when
        // neither is known.
        if (string.IsNullOrWhiteSpace(_editorMcuUid)) _editorMcuUid = serial?.McuUniqueId ?? _connectedMcuUid ?? "";
        if (string.IsNullOrWhiteSpace(_editorMcuUid)) throw new InvalidOperationException("尚未取得 MCU 编号。");
        _editorDraftUser = Guid.Parse("00000000-0000-0000-0000-000000000001");
        // The machine id is cached per editing session; StartServerEditingAfterMcuReadAsync clears
        // it, so a new MCU read forces a fresh lookup.
        if (_editorMachineId.HasValue) return _editorMachineId.Value;
        // Prefers the backend machine id and otherwise looks up the MCU id in the central database
        // on a worker thread.
        Guid machine = _backendMachineId ?? await Task.Run(() => HostCentralDatabase.Shared.FindMachineIdByUid(_editorMcuUid));
        _editorMachineId = machine;
        return _editorMachineId.Value;
    }
    private async Task StartServerEditingAfterMcuReadAsync()
    {
        // Clears all mirror, baseline, pending and draft state first, so a failed read leaves
        // nothing from the previous device.
        _serverEditorReady = false;
        _draftsLoaded = false;
        _serverDrafts.Clear();
        _mcuMirror.Clear();
        _editorBaseline.Clear();
        _pendingMirror.Clear();
        _editorMachineId = null;
        _editorMcuUid = serial?.McuUniqueId ?? _connectedMcuUid ?? "";
        if (!_startupMcuProgramsReadOk) return; // 读取失败时不得进入编辑闭环
        _serverEditorReady = true;
        try
        {
            var current = ProgramMirrorData.Split(CaptureEditorProject());
            foreach (var kv in current)
            {
                _editorBaseline[kv.Key] = kv.Value;
                // Slot components always enter the MCU mirror. Points, DisplayNames and
                // SystemSettings enter it only when their own MCU read succeeded; otherwise they
                // are compared only against the editor baseline.
                if (kv.Key.StartsWith("Slot:") || (kv.Key == "Points" && _lastMcuPointsReadOk)
                    || (kv.Key == "DisplayNames" && _lastMcuDictionaryReadOk) || (kv.Key == "SystemSettings" && _startupSystemConfigReadOk))
                    _mcuMirror[kv.Key] = kv.Value;
            }
            // The template-save baseline is taken from the same freshly read state, so just-read
            // content does not count as an unsaved template change.
            AcceptTemplateSaveBaseline();
            _serverEditorReady = true;
            await Task.CompletedTask;
        }
        catch (Exception ex) { _serverEditorReady = false; SetEditorSaveStatus("读取内容初始化失败：" + ex.Message); }
        finally { _editorServerBusy = false; }
    }
    /// <summary>
    /// Returns false only when the user chooses Cancel, which leaves _draftsLoaded false so the
    /// prompt can be shown again later. Every loaded record is cached, but only records carrying
    /// data count as pending drafts.
    /// </summary>
    private async Task<bool> LoadAndResolveDraftsAsync(HostMachineUserDataStore client, Guid machine)
    {
        var drafts = await Task.Run(() => client.LoadDrafts(machine));
        foreach (var d in drafts) _serverDrafts[d.Component] = d;
        var existing = drafts.Where(d => d.Data.HasValue).ToArray();
        if (existing.Length > 0)
        {
            var answer = AppMessageBox.Show(this,
                "本机数据库中有未下发的编辑草稿。\r\n"
                + "是：恢复草稿（替换相应编辑内容，不下发 MCU）\r\n"
                + "否：丢弃数据库草稿，保留当前编辑内容\r\n取消：稍后处理。",
                "恢复数据库草稿", MessageBoxButtons.YesNoCancel, MessageBoxIcon.Question, MessageBoxDefaultButton.Button3);
            if (answer == DialogResult.Cancel) return false;
            if (answer == DialogResult.Yes)
            {
                var view = CaptureEditorProject();
                // Each stored draft replaces the matching component of a fresh capture, and the
                // merged JSON is reloaded into the editor without sending anything to the MCU.
                foreach (var d in existing) ProgramMirrorData.Merge(view, d.Component, d.Data!.Value.GetRawText());
                var model = System.Text.Json.JsonSerializer.Deserialize<ProgramFileModel>(view.ToJsonString(),
                    new JsonSerializerOptions { PropertyNameCaseInsensitive = true, IncludeFields = true })!;
                // The active slot index is read before LoadProgramFileModel, and the same slot is
                // then shown again.
                int activeSlot = _activeProgramIndex;
                LoadProgramFileModel(model);
                LoadProgramSlotIntoUi(activeSlot);
            }
            else
            {
                // Discarding writes null data with each draft's stored version and caches the
                // record returned by the store.
                foreach (var d in existing) _serverDrafts[d.Component] = await WriteServerDraftAsync(client, machine, d.Component, d.Version, null);
            }
        }
        _draftsLoaded = true;
        SetEditorSaveStatus(existing.Length > 0 ? "数据库草稿已处理" : "草稿：暂无修改");
        return true;
    }
    /// <summary>
    /// The MCU mirror takes priority as the basis; for example, when the Points read failed there
    /// is no mirror entry and the editor baseline is used instead.
    /// </summary>
    private bool PartChanged(string key, string json)
    {
        var basis = _mcuMirror.GetValueOrDefault(key) ?? _editorBaseline.GetValueOrDefault(key);
        return !ProgramMirrorData.EqualJson(basis, json);
    }
    private async Task<bool> SaveEditorDraftsAsync()
    {
        // Polls in 100 ms steps until a previous save finishes, so overlapping calls run one after
        // another rather than together.
        while (_editorDraftSaveInProgress)
            await Task.Delay(100);
        _editorDraftSaveInProgress = true;
        bool hasError = false;
        try
        {
            if (!_serverEditorReady) return false;
            // _editorServerBusy is also set by other database work, and a save is refused while it
            // is set.
            if (_editorServerBusy)
            {
                SetEditorSaveStatus("上一次数据库保存仍在进行");
                return false;
            }
            Guid machine;
            try { machine = await ResolveEditorMachineAsync(); }
            catch (Exception ex)
            {
                if (IsDisposed || Disposing) return false;
                SetEditorSaveStatus("草稿保存失败：" + ex.Message);
                MessageBox.Show(this, "无法识别当前设备，草稿未写入数据库：\r\n" + ex.Message, "草稿保存失败", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return false;
            }
            // The capture happens before the busy flag is raised; invalid system parameters throw
            // out of this method without reaching the inner catch.
            var current = ProgramMirrorData.Split(CaptureEditorProject());
            _editorServerBusy = true;
            var client = _hostMachineUserDataStore;
            try
            {
            // When drafts were never resolved, the stored records are still fetched so that
            // _serverDrafts knows which drafts exist.
            if (!_draftsLoaded) foreach (var d in await Task.Run(() => client.LoadDrafts(machine))) _serverDrafts[d.Component] = d;

            foreach (var kv in current)
            {
                if (IsDisposed || Disposing) return false;
                // DesiredDraft returns null when no draft should exist for the component, as the
                // null branch further down shows; otherwise it returns the JSON to store.
                string? desired = ProgramMirrorData.DesiredDraft(_mcuMirror.GetValueOrDefault(kv.Key) ?? _editorBaseline.GetValueOrDefault(kv.Key), kv.Value, _pendingMirror.ContainsKey(kv.Key));
                if (!_draftsLoaded)
                {
                    // Before drafts are resolved, only components that need a draft are written,
                    // each with version 0.
                    if (desired == null) continue; // _mcuMirror 已是唯一基线
                    await WriteServerDraftAsync(client, machine, kv.Key, 0, System.Text.Json.JsonSerializer.Deserialize<JsonElement>(desired));
                    continue;
                }
                // 已加载草稿时，仅凭"当前编辑内容 ≠ 草稿"重写会使打开编辑后无意间做的未改动
                // 持续推进草稿版本号，下发路径因此再也无法匹配版本号。比较编辑内容与 MCU
                // 镜像：内容实际变回镜像（或未变动的回退草稿）时就删除草稿，使版本号回到基线。
                if (_serverDrafts.TryGetValue(kv.Key, out var stored)
                    && ProgramMirrorData.EqualJson(stored?.Data?.GetRawText(), desired))
                    continue;
                // A draft that is no longer needed is deleted in the database only if one is
                // cached, but it is always removed from the cache.
                if (desired == null)
                {
                    if (_serverDrafts.ContainsKey(kv.Key))
                        await Task.Run(() => client.DeleteDraft(machine, kv.Key));
                    _serverDrafts.Remove(kv.Key);
                    continue;
                }
                // Writes with the cached version, or 0 for a new component, and caches the
                // returned record so the next save sends the version the store now holds.
                _serverDrafts[kv.Key] = await WriteServerDraftAsync(client, machine, kv.Key, _serverDrafts.GetValueOrDefault(kv.Key)?.Version ?? 0, System.Text.Json.JsonSerializer.Deserialize<JsonElement>(desired));
            }
            SetEditorSaveStatus("草稿已保存到数据库");
            return true;
            }
            catch (Exception ex) { hasError = true; if (!IsDisposed && !Disposing) SetEditorSaveStatus("草稿保存失败：" + ex.Message); return false; }
            finally { _editorServerBusy = false; }
        }
        finally
        {
            _editorDraftSaveInProgress = false;
            // After a failed save, RefreshWorkspaceEditingState is queued on the UI thread rather
            // than run inside this method.
            if (hasError && !IsDisposed && !Disposing) base.BeginInvoke(RefreshWorkspaceEditingState);
        }
    }
    /// <summary>
    /// Repeats the save loop's comparisons without writing anything and returns true at the first
    /// component whose desired draft differs from the cached draft. Before drafts are resolved, any
    /// component that needs a draft counts as a change.
    /// </summary>
    private bool HasUnstoredEditorChanges()
    {
        if (!_serverEditorReady) return false;
        var current = ProgramMirrorData.Split(CaptureEditorProject());
        foreach (var kv in current)
        {
            string? desired = ProgramMirrorData.DesiredDraft(_mcuMirror.GetValueOrDefault(kv.Key) ?? _editorBaseline.GetValueOrDefault(kv.Key), kv.Value, _pendingMirror.ContainsKey(kv.Key));
            if (!_draftsLoaded)
            {
                if (desired != null) return true;
                continue;
            }
            _serverDrafts.TryGetValue(kv.Key, out var storedDraft);
            if (!ProgramMirrorData.EqualJson(storedDraft?.Data?.GetRawText(), desired))
                return true;
        }
        return false;
    }
    /// <summary>
    /// If SaveDraft throws, the stored drafts are reloaded. When the stored data for the component
    /// already equals what was sent, that record is returned as a success, so a write that reached
    /// the database is not reported as a failure.
    /// </summary>
    private static async Task<HostEditorDraft> WriteServerDraftAsync(HostMachineUserDataStore client, Guid machine, string component, int version, JsonElement? data)
    {
        try { return await Task.Run(() => client.SaveDraft(machine, component, version, data)); }
        catch
        {
            try
            {
                var stored = (await Task.Run(() => client.LoadDrafts(machine))).FirstOrDefault(d => d.Component == component);
                if (stored != null && ProgramMirrorData.EqualJson(stored.Data?.GetRawText(), data?.GetRawText()))
                    return stored;
            }
            catch { }
            throw;
        }
    }

    private void AcceptTemplateSaveBaseline() => _templateSaveBaseline = CaptureTemplateSaveSnapshot();
    /// <summary>
    /// Builds a normalized JSON snapshot that is compared only to decide whether closing should
    /// offer a template save.
    /// </summary>
    private string CaptureTemplateSaveSnapshot()
    {
        string live = CaptureConfigurationSnapshot();
        if (string.IsNullOrEmpty(live)) return live;
        JsonNode project = JsonNode.Parse(live)!;
        JsonObject root = project.AsObject();
        // Status fields, movement mode, VAFF and teaching coordinate/speed must not make
        // the close dialog re-save an otherwise unchanged task or machine template.
        foreach (string ignored in new[] { "InstructionTest", "SAcceleration", "CAcceleration", "Affine" }) root.Remove(ignored);
        JsonObject inputs = new();
        void CaptureInputs(Control parent)
        {
            foreach (Control child in parent.Controls)
            {
                // Only editable, named text boxes are recorded, and grid cell editors are
                // excluded. Values that parse as decimals are rewritten with G29, so "1.50"
                // becomes "1.5" and "01" becomes "1", and only real value changes count.
                if (child is TextBoxBase input && !input.ReadOnly && input is not IDataGridViewEditingControl && !string.IsNullOrEmpty(input.Name))
                {
                    string text = input.Text.Trim();
                    inputs[input.Name] = decimal.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out decimal numeric)
                        ? (JsonNode)numeric.ToString("G29", CultureInfo.InvariantCulture)
                        : text;
                }
                // The recursion visits every child control, so inputs nested in panels or tab
                // pages are included.
                CaptureInputs(child);
            }
        }
        CaptureInputs(tabControlSystemModeSettings);
        root["SystemParameterText"] = inputs;

        // A slot whose name IsDefaultProgramSlotDisplayName accepts for its index is renamed to
        // "Task N", so two default names for the same slot compare equal.
        if ((root["Program"]?["Programs"] as JsonArray) is { } slots)
        {
            foreach (JsonNode? item in slots)
            {
                if (item is JsonObject slot && slot["ProgramIndex"] is JsonNode index
                    && IsDefaultProgramSlotDisplayName(index.GetValue<int>(), slot["Name"]?.GetValue<string>() ?? string.Empty))
                    slot["Name"] = $"Task {index.GetValue<int>()}";
            }
        }
        if (root["Program"] is JsonObject programFile)
            root["Program"] = ProgramWorkspace.CanonicalTaskNames(programFile);
        return root.ToJsonString();
    }
    /// <summary>
    /// After the MCU read of a single component, only that component is copied from the live
    /// snapshot into the stored baseline. Freshly read content is therefore not treated as a
    /// template edit, while other unsaved edits still are.
    /// </summary>
    private void AcceptMcuReadForTemplateBaseline(string component)
    {
        // With no baseline yet, the whole live snapshot becomes the baseline.
        if (string.IsNullOrEmpty(_templateSaveBaseline)) { AcceptTemplateSaveBaseline(); return; }
        JsonObject baseline = JsonNode.Parse(_templateSaveBaseline)!.AsObject();
        string liveSnapshot = CaptureTemplateSaveSnapshot();
        if (string.IsNullOrEmpty(liveSnapshot)) return;
        JsonObject live = JsonNode.Parse(liveSnapshot)!.AsObject();
        JsonObject programSection = baseline["Program"]!.AsObject();
        JsonNode? value = ProgramMirrorData.Component(live["Program"]!.AsObject(), component)?.DeepClone();
        if (component.StartsWith("Slot:", StringComparison.Ordinal))
        {
            JsonArray slots = programSection["Programs"]!.AsArray();
            // The slot is found by reference in the baseline's Programs array; if it is not found,
            // the slot baseline is left unchanged.
            int existing = slots.IndexOf(ProgramMirrorData.Component(programSection, component)!);
            if (existing >= 0) slots[existing] = value;
        }
        else
        {
            programSection[component] = value;
            // System settings also refresh the recorded parameter text, because those text boxes
            // show the same values.
            if (component == "SystemSettings") baseline["SystemParameterText"] = live["SystemParameterText"]?.DeepClone();
        }
        _templateSaveBaseline = baseline.ToJsonString();
    }
    private bool HasChangesForLocalTemplate()
    {
        // Returns false when no baseline exists yet; an empty capture counts as changed.
        if (_templateSaveBaseline == null) return false;
        string current = CaptureTemplateSaveSnapshot();
        return string.IsNullOrEmpty(current) || !ProgramMirrorData.EqualJson(_templateSaveBaseline, current);
    }
    /// <summary>
    /// Closing takes two passes. The first pass cancels the close and queues the dialog. After
    /// approval, the queued code sets _workspaceCloseApproved and calls Close again, and the second
    /// pass consumes that flag and returns true.
    /// </summary>
    private bool ConfirmHostCloseTemplateSave()
    {
        if (_workspaceCloseApproved)
        {
            _workspaceCloseApproved = false;
            return true;
        }
        // Closing is refused while a prompt, workspace task, database write or MCU save is still
        // in progress.
        if (_workspaceClosePending || _workspaceBusy || _editorServerBusy || _mcuSaveDatabaseInProgress) return false;
        bool changed;
        // If the change check throws, closing is treated as having changes, so the user is still
        // asked.
        try { changed = HasChangesForLocalTemplate(); } catch { changed = true; }
        if (!changed) return true;

        _workspaceClosePending = true;
        BeginInvoke(new Action(async () =>
        {
            bool approveClose = false;
            try
            {
                using ProgramCloseDialog dialog = new(_templateEditorMode);
                DialogResult choice = dialog.ShowDialog(this);
                // No closes without saving. Yes closes only if the machine or workspace save
                // reports success. Any other choice keeps the form open.
                approveClose = choice == DialogResult.No ||
                    (choice == DialogResult.Yes &&
                     (_templateEditorMode ? SaveWholeMachineTemplate()
                                          : await ShowWorkspaceSaveAsync(ProgramDataScope.Machine, true)));
            }
            finally
            {
                _workspaceClosePending = false;
            }
            if (approveClose && !IsDisposed)
            {
                _workspaceCloseApproved = true;
                Close();
            }
        }));
        return false;
    }
    private bool ResolveHostCloseTemplateChoice(DialogResult choice)
    {
        if (choice == DialogResult.Cancel) return false;
        if (choice == DialogResult.No) return true;
        return SaveWholeMachineTemplate();
    }
    private bool ConfirmEditorReplacement()
    {
        if (_editorServerBusy) { AppMessageBox.Show(this, "数据库读写尚未完成，请稍后重试。"); return false; }
        return true;
    }
    /// <summary>
    /// Accepts the raw record value "255" and the Chinese and English labels, after trimming; the
    /// English labels match without regard to case.
    /// </summary>
    private static bool IsSignalWaitNoOutput(string value) =>
        value.Trim() is "255" or "无输出" || string.Equals(value.Trim(), "NONE", StringComparison.OrdinalIgnoreCase) ||
        string.Equals(value.Trim(), "No Output", StringComparison.OrdinalIgnoreCase);
    private string GetSignalWaitOutputDisplayValue(string value) => IsSignalWaitNoOutput(value)
        ? LocalText("无输出", "No Output") : GetProgramOutputIndexDisplayValue(value);
    private static bool TryEncodeSignalWaitOutput(ProgramOperationRowModel model, out uint output, out string error)
    {
        // No Output is encoded as SignalWaitNoOutput rather than a channel so the record can carry
        // "no output" in its single output byte.
        if (IsSignalWaitNoOutput(GetProgramParam(model, "timeout_output", "4")))
        {
            output = SignalWaitNoOutput;
            error = string.Empty;
            return true;
        }
        return TryEncodeProgramOutputIndexParam(model, "timeout_output", out output, out error);
    }
    /// <summary>
    /// Both the Conditional Wait check and the task-timer check must pass. The error from whichever
    /// check failed is shown in the status bar and a warning box.
    /// </summary>
    private bool EnsureSignalWaitFirmwareForSlots(IEnumerable<int> slots)
    {
        int[] slotArray = slots.ToArray();
        if (CheckSignalWaitFirmware(slotArray, out string err)
            && CheckTaskTimerControlFirmware(SlotsNeedTaskTimerControl(slotArray), out err)) return true;
        SetStatus(err);
        AppMessageBox.Show(this, err, LocalText("指令兼容性", "Operation compatibility"), MessageBoxButtons.OK, MessageBoxIcon.Warning);
        return false;
    }
    private static bool IsSignalComparisonOperation(string type) => type is "JUMP_IF_INPUT" or "WAIT_FOR_SIGNAL";
    /// <summary>
    /// Writes one 20-byte record of type 51 after a 4-byte header. The layout is: input channel at
    /// +4, compare-source type +5, condition +6, source parameter +7, compare value +8..11, timeout
    /// +12..15, output +16, error code +17 and two zero bytes at +18..19. ParseSignalWaitRecord
    /// reads the same offsets.
    /// </summary>
    private bool TryAppendSignalWaitRecord(List<byte> buffer, ProgramOperationRowModel model, out string error)
    {
        if (!TryEncodeProgramInputIndexForCurrentHardware(GetProgramParam(model, "input_index", "X0"), out byte channel,
            out error) || !TryEncodeProgramCompareSource(model, out byte rightType, out byte rightParam,
            out uint rightValue, out error) || !TryEncodeProgramCondition(GetProgramParam(model, "condition", "="), out byte cond,
            out error) || !TryEncodeSignalWaitOutput(model, out uint outByte, out error)
            || !TryGetUInt32Param(model, "timeout_ms", out uint timeout, out error)
            || !TryGetErrorCodeParam(model, "timeout_error_code", out ushort timeoutErrorCode, out error)) return false;
        // Outputs below Y4 are rejected with a fixed message; a failed capability check keeps the
        // error that check produced.
        if (outByte != SignalWaitNoOutput && (outByte < 4U
            || !TryValidateProgramYOutputCapability((int)outByte, "WAIT_FOR_SIGNAL.timeout_output", out error)))
        {
            if (outByte < 4U)
                error = LocalText("超时输出请选择无输出或 Y4-Y31。", "Timeout output must be No Output or Y4-Y31.");
            return false;
        }
        if (!displayNames.ErrorCodes.ContainsKey(FormatErrorCodeKey(timeoutErrorCode)))
        {
            error = LocalText("请选择数据字典中已定义的用户错误码。", "Select a user error code defined in the data dictionary.");
            return false;
        }
        // 0 is allowed and means no timeout, as the message states.
        if (timeout > ProgramTimerMaxPresetMs)
        {
            error = LocalText("条件等待的超时必须为 0-2147483647 毫秒，0 表示不限时。", "Conditional Wait timeout must be 0-2147483647 ms; 0 means no timeout.");
            return false;
        }
        AppendRecordHeader(buffer, 51, 20);
        buffer.Add(channel);
        buffer.Add(rightType);
        buffer.Add(cond);
        buffer.Add(rightParam);
        AppendUInt32LE(buffer, rightValue);
        AppendUInt32LE(buffer, timeout);
        // The No Output value becomes 255 after the byte cast, the value the image scanners look
        // for.
        buffer.Add((byte)outByte);
        // Only the low byte of the error code is stored in the record.
        buffer.Add((byte)timeoutErrorCode);
        AppendUInt16LE(buffer, 0);
        error = string.Empty;
        return true;
    }
    /// <summary>
    /// The output stays a raw number, so 255 later matches IsSignalWaitNoOutput. Error-code bytes
    /// below ERROR_CODE_CUSTOM_FIRST decode to an empty selection.
    /// </summary>
    private static ProgramOperationRowModel ParseSignalWaitRecord(byte[] image, int offset)
    {
        ProgramOperationRowModel model = CreateDefaultProgramOperationModel("WAIT_FOR_SIGNAL");
        model.Parameters["input_index"] = DecodeProgramInputIndex(image[offset + 4]);
        model.Parameters["compare_source"] = DecodeProgramCompareSource(image[offset + 5], image[offset + 7]);
        model.Parameters["condition"] = DecodeProgramCondition(image[offset + 6]);
        // The compare value is read only when the source type byte is 2; for other sources it is
        // left at the model default.
        if (image[offset + 5] == 2) model.Parameters["compare_value"] =
            ParseUInt32Le(image, offset + 8).ToString(CultureInfo.InvariantCulture);
        model.Parameters["timeout_ms"] = ParseUInt32Le(image, offset + 12).ToString(CultureInfo.InvariantCulture);
        model.Parameters["timeout_output"] = image[offset + 16].ToString(CultureInfo.InvariantCulture);
        model.Parameters["timeout_error_code"] = image[offset + 17] >= ERROR_CODE_CUSTOM_FIRST
            ? FormatErrorCodeKey(image[offset + 17]) : string.Empty;
        return model;
    }
    private bool CheckSignalWaitFirmware(IEnumerable<int> slots, out string error)
    {
        // Collects WAIT_FOR_SIGNAL rows from each slot's main operations and from every function
        // in those slots.
        ProgramOperationRowModel[] waits = slots
            .SelectMany(index => _programSlots[index].Operations.Concat(_programSlots[index].Functions.SelectMany(function => function.Operations)))
            .Where(operation => operation.Type == "WAIT_FOR_SIGNAL")
            .ToArray();
        return CheckSignalWaitFirmware(waits.Length > 0,
            waits.Any(operation => IsSignalWaitNoOutput(GetProgramParam(operation, "timeout_output", "4"))),
            waits.Any(operation => TryGetErrorCodeParam(operation, "timeout_error_code", out ushort code, out _)
                && code >= ERROR_CODE_CUSTOM_FIRST), out error);
    }
    private bool CheckSignalWaitFirmware(bool needed, out string error) => CheckSignalWaitFirmware(needed, false, out error);
    private bool CheckSignalWaitFirmware(bool needed, bool noOutputNeeded, out string error) =>
        CheckSignalWaitFirmware(needed, noOutputNeeded, false, out error);
    /// <summary>
    /// Sends a synchronous CONFIG_READ with the QueryFeatureFlags selector. The reply must be 3
    /// bytes, echo the selector, carry 1 in its second byte and have bit 0 of the third byte set.
    /// Bit 0x10 is additionally required for error codes and bit 0x04 for No Output.
    /// </summary>
    private bool CheckSignalWaitFirmware(bool needed, bool noOutputNeeded, bool errorCodeNeeded, out string error)
    {
        error = string.Empty;
        if (!needed) return true;
        // No serial link, a timed-out command or a malformed reply all fall through to the general
        // unsupported message.
        if (serial != null && serial.SendCommandSync((byte)CMD_ID_LONG.CONFIG_READ,
            new byte[] { (byte)ProgramOpApi.QueryFeatureFlags }, CMD_TIMEOUT_SET_CONFIG_MS))
        {
            var ack = serial.GetLastResultPayloadSnapshot();
            if (ack.Length == 3 && ack[0] == (byte)ProgramOpApi.QueryFeatureFlags && ack[1] == 1
                && (ack[2] & 1) != 0)
            {
                if (errorCodeNeeded && (ack[2] & 16) == 0)
                {
                    error = LocalText("请更新 MCU 固件以支持条件等待错误码。",
                        "Update MCU firmware to support Conditional Wait error codes.");
                    return false;
                }
                if (noOutputNeeded && (ack[2] & 4) == 0)
                {
                    error = LocalText("MCU 尚不支持条件等待的无输出选项，请先更新固件。未下发任务。",
                        "MCU does not support Conditional Wait without an output. Update firmware before downloading tasks.");
                    return false;
                }
                return true;
            }
        }
        error = LocalText("MCU 尚不支持条件等待指令，请先更新固件。未下发任务。",
            "MCU does not support Conditional Wait. Update firmware before downloading tasks.");
        return false;
    }
    private static bool ProgramImageContainsSignalWait(byte[] image) => ProgramImageContainsSignalWaitOutput(image, false);
    private static bool ProgramImageContainsSignalWaitNoOutput(byte[] image) => ProgramImageContainsSignalWaitOutput(image, true);
    /// <summary>
    /// Walks the records of a program image. The program ends at 20 plus the 32-bit value at offset
    /// 8. Each record length is read from the byte at offset+1, and a length below 4 or one running
    /// past the end stops the scan with false.
    /// </summary>
    private static bool ProgramImageContainsSignalWaitOutput(byte[] image, bool noOutputOnly)
    {
        if (image.Length < ProgramOpFlashHeaderSize) return false;
        long programSize = 20L + ParseUInt32Le(image, 8);
        if (programSize > image.Length) return false;
        for (int offset = ProgramOpFlashHeaderSize; offset + 4 <= programSize;)
        {
            int length = image[offset + 1];
            if (length < 4 || offset + length > programSize) return false;
            // && binds before ||, so with noOutputOnly only a full 20-byte record whose output
            // byte equals SignalWaitNoOutput matches.
            if (image[offset] == 51 && (!noOutputOnly || length == 20
                && image[offset + 16] == SignalWaitNoOutput))
                return true;
            offset += length;
        }
        return false;
    }
    /// <summary>
    /// Uses the same record walk and reports a type-51 record whose error-code byte at +17 is
    /// nonzero.
    /// </summary>
    private static bool ProgramImageContainsSignalWaitErrorCode(byte[] image)
    {
        if (image.Length < ProgramOpFlashHeaderSize) return false;
        long programSize = 20L + ParseUInt32Le(image, 8);
        if (programSize > image.Length) return false;
        for (int offset = ProgramOpFlashHeaderSize; offset + 4 <= programSize;)
        {
            int length = image[offset + 1];
            if (length < 4 || offset + length > programSize) return false;
            if (image[offset] == 51 && length == 20 && image[offset + 17] != 0) return true;
            offset += length;
        }
        return false;
    }
    }
}
