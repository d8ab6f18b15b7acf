/*
 * Runs an edited function as a temporary task in the test slot (ProgramTestSlotIndex, called slot
 * 10 in messages) and puts back the slot's original image afterwards. The slot's original image is
 * saved to the machine-configuration database before the slot is overwritten, so it can be
 * restored later. That database copy is deleted only after a verified write-back. Four fields
 * carry the debug state between calls: _functionDebugSavedSlot10Image, _functionDebugActive,
 * _functionDebugRestorePending and _functionDebugSourceDirty. The file also handles drag-and-drop
 * regrouping of the operation tree, physical button type combos, a window-title version taken from
 * Git tags, and the default motor-speed grids.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace SyneRex;

public partial class MainForm
{
    /// <summary>确保当前编辑的函数已作为临时任务装入槽10，以便独立调试。</summary>
    private bool EnsureFunctionStandaloneDebugReady()
    {
        // 只有函数编辑器内的运行才接管。
        if (_editingFunctionId < 0)
            return true;
        // An active session whose source is unchanged is reused as is. A changed source is
        // unloaded first. If that restore stays pending, for example because the link dropped,
        // this returns false so a new image is never written over a slot that still holds an
        // unrestored task.
        if (_functionDebugActive)
        {
            if (!_functionDebugSourceDirty)
                return true;
            // 函数已修改：先停止旧调试任务并恢复槽10，再重新装入。
            EndFunctionStandaloneDebug(restoreSlot10: true);
            if (_functionDebugRestorePending)
                return false;
        }
        if (serial == null || !serial.IsPortOpen || !serial.IsConnected)
        {
            AppMessageBox.Show(this, "机器未连接，无法启动函数调试。",
                "函数调试", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return false;
        }
        // A database backup left by an earlier session means the slot may still hold an old debug
        // image. It is loaded and restored first, so the read below captures the real task as the
        // baseline. A failed restore returns false.
        LoadPendingFunctionDebugSlot10Backup();
        if (_functionDebugRestorePending && !RestoreFunctionDebugSlot10(true))
            return false;
        // 启动调试前确认没有任务在运行；停止当前任务后可再试。
        if (IsAnyProgramSlotActive())
        {
            AppMessageBox.Show(this, "请先停止所有任务，再启动函数独立调试。",
                "函数调试", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return false;
        }
        SaveActiveProgramSlotFromUi();

        var function = GetEditingFunction();
        if (function == null || function.Operations.Count == 0)
        {
            AppMessageBox.Show(this, "当前函数为空，不能调试。",
                "函数调试", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return false;
        }
        // The lambda keeps only the first operation that fails the current mode check and discards
        // its reason. The reason is then computed again for that operation to build the message.
        var blocked = function.Operations.FirstOrDefault(operation =>
            TryGetProgramModeCompatibilityReason(operation, IsMultiAxisInterpolationMode(), out _));
        if (blocked != null && TryGetProgramModeCompatibilityReason(blocked, IsMultiAxisInterpolationMode(), out string modeReason))
        {
            AppMessageBox.Show(this, $"F{function.FunctionId} 包含当前 M0-M3 工作方式不兼容的指令，不能调试：\r\n{modeReason}",
                "函数调试被禁止", MessageBoxButtons.OK, MessageBoxIcon.Error);
            return false;
        }

        // 读取原任务镜像作为真实恢复基线。
        if (!TryReadProgramSlotImageBytes(ProgramTestSlotIndex, out byte[] originalSlot, out string backupError))
        {
            AppMessageBox.Show(this, "无法备份槽10，函数调试没有启动：" + backupError,
                "函数调试", MessageBoxButtons.OK, MessageBoxIcon.Error);
            return false;
        }
        // The operations pass through CloneProgramOperationModel into a new list, so
        // NormalizeProgramSlotModel and the image build work on that list and not on
        // function.Operations itself.
        var debugModel = new ProgramSlotModel
        {
            // 使用函数自己的名称构建临时任务。
            Name = $"F{function.FunctionId} Debug",
            Operations = function.Operations.Select(CloneProgramOperationModel).ToList()
        };
        NormalizeProgramSlotModel(debugModel);
        if (!TryBuildProgramSlotImage(debugModel, out var debugImage, out var buildError))
        {
            AppMessageBox.Show(this, "函数调试编译失败：" + buildError,
                "函数调试", MessageBoxButtons.OK, MessageBoxIcon.Error);
            return false;
        }
        try
        {
            // 先持久化恢复数据，再写入槽10；即使 Host 强退也保留恢复点。
            SaveMachineConfiguration(FunctionDebugSlot10BackupDatabaseSection, originalSlot);
        }
        catch (Exception ex)
        {
            AppMessageBox.Show(this, "槽10备份写入数据库失败，函数调试没有启动：" + ex.Message,
                "函数调试", MessageBoxButtons.OK, MessageBoxIcon.Error);
            return false;
        }
        // The snapshot and pending flag are set before the transfer, so a write that fails partway
        // can still be undone by RestoreFunctionDebugSlot10.
        _functionDebugSavedSlot10Image = originalSlot;
        _functionDebugRestorePending = true;
        // The failure path restores silently, then shows the write error. If that restore also
        // fails, the snapshot, the pending flag and the database backup all remain, and a later
        // call retries the restore.
        if (!TryTransferFunctionDebugSlot10Image(debugImage, out string writeError))
        {
            // 写入可能部分完成时立即尝试恢复，并仅在成功后清除数据库备份。
            RestoreFunctionDebugSlot10(false);
            AppMessageBox.Show(this, "函数调试任务写入槽10失败：" + writeError,
                "函数调试", MessageBoxButtons.OK, MessageBoxIcon.Error);
            return false;
        }
        // Clearing the dirty flag lets the next run reuse this loaded image until the editor
        // reports another change.
        _functionDebugActive = true;
        _functionDebugSourceDirty = false;
        TryMarkProgramSlotStopped(ProgramTestSlotIndex);
        SetStatus($"F{function.FunctionId} 已临时装入槽10，可运行或单步调试");
        return true;
    }

    /// <summary>
    /// A write needs an open, connected port and the Host in configuration mode. The image is sent
    /// and then read back and compared.
    /// </summary>
    private bool TryTransferFunctionDebugSlot10Image(byte[] image, out string error)
    {
        if (serial == null || !serial.IsPortOpen || !serial.IsConnected)
        {
            error = "机器未连接";
            return false;
        }
        if (!HostOwnsConfigurationMode())
        {
            error = "请先通过菜单进入配置调试模式";
            return false;
        }
        // When the send fails, the verify is short-circuited and never runs, so the error reported
        // is this default text.
        string verifyError = "write failed";
        if (!TrySendProgramSlotImage(ProgramTestSlotIndex, image) ||
            !TryVerifyProgramSlotImage(ProgramTestSlotIndex, image, out verifyError))
        {
            error = verifyError;
            return false;
        }
        error = string.Empty;
        return true;
    }

    /// <summary>停止函数调试，可根据调用路径选择是否立刻恢复任务。</summary>
    private void EndFunctionStandaloneDebug(bool restoreSlot10)
    {
        // 没有快照就不能恢复任何槽位，避免把任意任务清成空任务。
        if (_functionDebugSavedSlot10Image == null)
        {
            // With no snapshot the slot is left untouched and only the flags are cleared.
            _functionDebugActive = false;
            _functionDebugRestorePending = false;
            return;
        }

        // 先停止函数调试任务，再覆盖槽10。
        if (serial != null && serial.IsPortOpen && serial.IsConnected)
        {
            byte[] slotBuffer = { ProgramTestSlotIndex };
            SendProgramControlCommand(CMD_ID_PROGRAM_STOP, slotBuffer, CMD_TIMEOUT_MS);
            TryMarkProgramSlotStopped(ProgramTestSlotIndex);
        }
        _functionDebugActive = false;
        // With restoreSlot10 false, the snapshot and pending flag stay as
        // EnsureFunctionStandaloneDebugReady left them, so the write-back happens on a later call.
        if (restoreSlot10 && !RestoreFunctionDebugSlot10(true))
            _functionDebugRestorePending = true;
    }

    /// <summary>将函数调试开始前保存的槽10镜像写回并校验。</summary>
    private bool RestoreFunctionDebugSlot10(bool showFailure)
    {
        byte[] original = _functionDebugSavedSlot10Image;
        // A missing snapshot means there is nothing to restore, and this counts as success.
        if (original == null)
        {
            _functionDebugRestorePending = false;
            return true;
        }
        if (serial == null || !serial.IsPortOpen || !serial.IsConnected)
        {
            if (showFailure)
            {
                AppMessageBox.Show(this, "机器已断开，槽10尚未恢复。重新连接后 Host 将自动恢复槽10。",
                    "槽10待恢复", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
            return false;
        }
        if (!TryTransferFunctionDebugSlot10Image(original, out string error))
        {
            if (showFailure)
            {
                AppMessageBox.Show(this, "槽10恢复失败：" + error + "\r\n重新连接后 Host 将继续尝试恢复。",
                    "槽10待恢复", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
            return false;
        }
        // Memory state is cleared and the database backup deleted only after a verified write.
        // This way the backup lasts until the slot really holds the original again.
        _functionDebugSavedSlot10Image = null;
        _functionDebugActive = false;
        _functionDebugRestorePending = false;
        DeleteMachineConfiguration(FunctionDebugSlot10BackupDatabaseSection);
        SetStatus("函数调试结束，槽10原任务已恢复");
        return true;
    }

    /// <summary>加载数据库中尚未恢复的槽10备份。</summary>
    private void LoadPendingFunctionDebugSlot10Backup()
    {
        // A snapshot already in memory wins, and the database is not read.
        if (_functionDebugSavedSlot10Image != null)
            return;
        try
        {
            if (!TryLoadMachineConfiguration(FunctionDebugSlot10BackupDatabaseSection, out byte[] image))
                return;
            // An empty backup, or one longer than ProgramOpSlotMaxImageSize, is rejected and only
            // reported in the status bar. The pending flag is left as it was.
            if (image.Length == 0 || image.Length > ProgramOpSlotMaxImageSize)
            {
                SetStatus("槽10恢复备份无效，请人工确认槽10内容");
                return;
            }
            _functionDebugSavedSlot10Image = image;
            _functionDebugRestorePending = true;
        }
        catch (Exception ex)
        {
            SetStatus("槽10恢复备份读取失败：" + ex.Message);
        }
    }

    private void OnFunctionEditorProgramChanged()
    {
        // Changes made while the UI is loading, or outside the function editor, are ignored.
        if (_editingFunctionId < 0 || _programUiLoading)
            return;
        _functionDebugSourceDirty = true;
        if (_functionDebugActive)
        {
            // A running debug task is stopped and the slot restored at once. The dirty flag makes
            // the next run build and load a fresh image.
            EndFunctionStandaloneDebug(restoreSlot10: true);
            SetStatus($"F{_editingFunctionId} 已修改，旧调试任务已停止；下次运行时将重新装入槽10");
        }
    }

    private void InitializeOperationGrouping()
    {
        // CALL_FUNCTION is left out of the groupable types. The drop handler passes the same
        // filtered list to Save, so Load and Save see the same catalog.
        _operationGroupSettings = OperationGroupingStore.Load(
            ProgramOperationCatalogTypes.Where(type => !string.Equals(
                type,
                "CALL_FUNCTION",
                StringComparison.Ordinal)));
        _treeProgramTypes = treeProgramTypes;
        _treeProgramTypes.AfterSelect += ProgramOperationTreeAfterSelect;
        _treeProgramTypes.ItemDrag += ProgramOperationTreeItemDrag;
        _treeProgramTypes.DragEnter += ProgramOperationTreeDragEnter;
        _treeProgramTypes.DragOver += ProgramOperationTreeDragOver;
        _treeProgramTypes.DragDrop += ProgramOperationTreeDragDrop;
        _treeProgramTypes.NodeMouseClick += ProgramOperationTreeNodeMouseClick;
        _treeProgramTypes.NodeMouseDoubleClick += ProgramTypeTree_NodeMouseDoubleClick;
        InitializeProgramFunctionContextMenu();
        _treeProgramTypes.BringToFront();
        ApplyOperationGroupFilter();
    }

    private void InitializeProgramFunctionContextMenu()
    {
        // Each handler reads _contextProgramFunctionId when clicked.
        // ProgramOperationTreeNodeMouseClick sets that value on the right-click that opens the
        // menu.
        menuEditProgramFunction.Click += (_, _) => EditProgramFunctionSlot(_contextProgramFunctionId);
        menuRenameProgramFunction.Click += (_, _) => RenameProgramFunctionSlot(_contextProgramFunctionId);
        menuClearProgramFunction.Click += (_, _) => ClearProgramFunctionSlot(_contextProgramFunctionId);
    }

    private void ProgramOperationTreeNodeMouseClick(object sender, TreeNodeMouseClickEventArgs e)
    {
        // Leave ordinary operation nodes on their existing add/double-click path.
        if (e.Button != MouseButtons.Right || _treeProgramTypes == null ||
            e.Node?.Tag is not ProgramFunctionTreeSlot functionSlot)
        {
            return;
        }
        // The node is selected and its function ID recorded before the menu opens, so the menu
        // actions act on the slot that was clicked.
        _treeProgramTypes.SelectedNode = e.Node;
        _contextProgramFunctionId = functionSlot.FunctionId;
        menuEditProgramFunction.Text = LocalText("编辑函数", "Edit Function");
        menuRenameProgramFunction.Text = LocalText("修改名称", "Rename");
        menuClearProgramFunction.Text = LocalText("清空函数", "Clear Function");
        // Clear is offered only when the slot holds a function.
        menuClearProgramFunction.Enabled = functionSlot.Function != null;
        contextMenuProgramFunction.Show(_treeProgramTypes, e.Location);
    }

    private void ProgramOperationTreeAfterSelect(object sender, TreeViewEventArgs e)
    {
        // A function slot can be added only when all of its operations suit the current mode.
        if (btnProgramAddSelectedOp != null)
        {
            // Group nodes and empty function slots disable the button. A slot whose function has
            // no operations enables it, because Any over an empty list is false.
            btnProgramAddSelectedOp.Enabled = e.Node?.Tag switch
            {
                ProgramOperationTypeOption option => option.IsAvailable,
                ProgramFunctionTreeSlot functionSlot when functionSlot.Function != null =>
                    !functionSlot.Function.Operations.Any(operation =>
                        TryGetProgramModeCompatibilityReason(operation, IsMultiAxisInterpolationMode(), out _)),
                _ => false
            };
        }
    }

    private void ProgramOperationTreeItemDrag(object sender, ItemDragEventArgs e)
    {
        // Only operation type nodes start a drag. Groups and function slots never do.
        if (e.Item is TreeNode node && node.Tag is ProgramOperationTypeOption)
            _treeProgramTypes?.DoDragDrop(node, DragDropEffects.Move);
    }

    private void ProgramOperationTreeDragEnter(object sender, DragEventArgs e)
    {
        e.Effect = GetProgramOperationTreeDropGroup(e) == null
            ? DragDropEffects.None
            : DragDropEffects.Move;
    }

    private void ProgramOperationTreeDragOver(object sender, DragEventArgs e)
    {
        TreeNode group = GetProgramOperationTreeDropGroup(e);
        e.Effect = group == null ? DragDropEffects.None : DragDropEffects.Move;
        if (_treeProgramTypes != null && group != null)
        {
            // While hovering, the target group is selected and expanded as visual feedback.
            _treeProgramTypes.SelectedNode = group;
            group.Expand();
        }
    }

    private TreeNode GetProgramOperationTreeDropGroup(DragEventArgs e)
    {
        // Data that is not a dragged operation type node gives null, which the drag handlers turn
        // into no drop effect.
        if (_treeProgramTypes == null ||
            e.Data?.GetData(typeof(TreeNode)) is not TreeNode draggedNode ||
            draggedNode.Tag is not ProgramOperationTypeOption)
        {
            return null;
        }

        // DragEventArgs X and Y are screen coordinates, so they are converted to tree client
        // coordinates before the hit test.
        Point point = _treeProgramTypes.PointToClient(new Point(e.X, e.Y));
        TreeNode target = _treeProgramTypes.GetNodeAt(point);
        // Accept the operation or its group, and reject the built-in function slot tree.
        if (target?.Tag is ProgramOperationTypeOption)
            target = target.Parent;
        // A drop on an operation node counts as a drop on its parent group. Any node not tagged as
        // a group, such as a function slot, gives null.
        return target?.Tag is OperationGroupDefinition ? target : null;
    }

    private void ProgramOperationTreeDragDrop(object sender, DragEventArgs e)
    {
        if (_operationGroupSettings == null ||
            e.Data?.GetData(typeof(TreeNode)) is not TreeNode draggedNode ||
            draggedNode.Tag is not ProgramOperationTypeOption option ||
            GetProgramOperationTreeDropGroup(e)?.Tag is not OperationGroupDefinition group)
        {
            return;
        }
        // Dropping on the current category is deliberately a no-op.
        if (draggedNode.Parent?.Tag is OperationGroupDefinition sourceGroup &&
            sourceGroup.Id == group.Id)
        {
            return;
        }

        // A save failure must restore the previous in-memory classification.
        OperationGroupSettings previous = _operationGroupSettings.Clone();
        OperationGroupingStore.Assign(_operationGroupSettings, option.Type, group.Id);
        try
        {
            OperationGroupingStore.Save(
                _operationGroupSettings,
                ProgramOperationCatalogTypes.Where(type => !string.Equals(
                    type,
                    "CALL_FUNCTION",
                    StringComparison.Ordinal)));
        }
        catch (Exception ex)
        {
            // The old settings are put back and the tree redrawn, so what is shown matches what is
            // stored.
            _operationGroupSettings = previous;
            ApplyOperationGroupFilter();
            AppMessageBox.Show(this, "分组保存失败：" + ex.Message,
                "Operation 分组", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            SetStatus("Operation 分组未修改");
            return;
        }
        ApplyOperationGroupFilter();
        SetStatus(GetProgramOperationDisplayType(option.Type) + " 已移动到 " + group.Name);
    }

    /// <summary>刷新操作面板按钮和计数标题的文本。</summary>
    private void ApplyOperationPanelButtonText()
    {
        SetControlText(btnOperationSingleRun,          "Control.lblPhysicalSingleRunButton.Text");
        SetControlText(btnOperationRun,                "Control.lblPhysicalRunButton.Text");
        SetControlText(btnOperationResume,             "Control.lblPhysicalResumeButton.Text");
        SetControlText(btnOperationPause,              "Control.lblPhysicalPauseButton.Text");
        SetControlText(btnOperationStop,               "Control.lblPhysicalStopButton.Text");
        SetControlText(btnOperationSystemReset,        "Control.lblPhysicalSystemResetButton.Text");
        SetControlText(btnOperationSystemReinitialize, "Control.btnOperationSystemReinitialize.Text");
        SetControlText(btnOperationRunPauseResume,     "Control.lblPhysicalRunPauseResumeButton.Text");
        SetControlText(btnOperationPauseResume,        "Control.lblPhysicalPauseResumeButton.Text");
        SetControlText(btnOperationEmergencyReset,     "Control.lblPhysicalEmergencyResetButton.Text");
        SetControlText(btnOperationEmergencyInitialize, "Control.btnOperationEmergencyInitialize.Text");
        // The operation panel form may not exist, so its counter titles are set only when it does.
        if (_operationPanelForm != null)
        {
            _operationPanelForm.lblCounterTotalTitle.Text = T("Counter.Total");
            _operationPanelForm.lblCounterFromTitle.Text = T("Counter.From");
        }
        ApplyCounterStatusBarText();
        SetControlText(_taskEditorWindow?.GetOperationButton("btnOperationResetCount"),
            "Control.btnTaskPageResetCount.Text");
        _taskEditorWindow?.ApplyCompactButtonText();
    }

    private void ApplyVersionToWindowTitle()
    {
        // The version is appended to whatever Text holds at the time. An empty or blank version
        // leaves the title unchanged.
        string displayVersion = GetApplicationDisplayVersion();
        if (!string.IsNullOrWhiteSpace(displayVersion))
            Text = $"{Text} V{displayVersion}";
    }

    private void ApplyBranding()
    {
        Icon icon = AppBranding.LoadIcon();
        if (icon != null)
            Icon = icon;
    }

    private void InitPhysicalButtonTypeUi()
    {
        var combos = GetPhysicalButtonTypeCombos();
        for (int i = 0; i < combos.Length; i++)
        {
            // Combo i belongs to wire position ActivePhysicalButtonWireIndices[i], so the combo
            // array order must match that table. Hold-only buttons start with type 1 and all
            // others with 0.
            int buttonIndex = ActivePhysicalButtonWireIndices[i];
            FillPhysicalButtonTypeCombo(
                combos[i],
                IsHoldOnlyPhysicalButtonIndex(buttonIndex) ? 1u : 0u,
                IsMomentaryOnlyPhysicalButtonIndex(buttonIndex),
                IsHoldOnlyPhysicalButtonIndex(buttonIndex));
        }
    }

    private System.Windows.Forms.ComboBox[] GetPhysicalButtonTypeCombos() =>
    [
        comboRunBtnType,
        comboPhysicalStopBtnType,
        comboPhysicalResetCountBtnType,
        comboPhysicalPauseBtnType,
        comboPhysicalResumeBtnType,
        comboPhysicalSystemResetBtnType,
        comboPhysicalRunPauseResumeBtnType,
        comboPhysicalEmergencyResetBtnType,
        comboPhysicalPauseResumeBtnType,
        comboPhysicalSingleRunBtnType
    ];

    /// <summary>
    /// Wire positions whose button may only be momentary; their type
    /// selection stays visible but disabled.
    /// </summary>
    private static bool IsMomentaryOnlyPhysicalButtonIndex(int index) =>
        Array.IndexOf(MomentaryOnlyPhysicalButtonIndices, index) >= 0;

    private static bool IsHoldOnlyPhysicalButtonIndex(int index) =>
        Array.IndexOf(HoldOnlyPhysicalButtonIndices, index) >= 0;

    private void FillPhysicalButtonTypeCombo(System.Windows.Forms.ComboBox combo, uint selectedType, bool lockedToMomentary, bool lockedToHold)
    {
        if (combo == null) return;
        combo.Items.Clear();
        combo.Items.Add(T("PhysicalButtonType.Momentary"));
        // Momentary is always item 0. Hold becomes item 1 unless the button is momentary-only and
        // not hold-only.
        if (!lockedToMomentary || lockedToHold)
            combo.Items.Add(T("PhysicalButtonType.Hold"));
        // The locks decide the selection, and hold-only wins when both apply. For example, a
        // momentary-only button gets one item, selects 0 and is disabled, while a hold-only button
        // gets two items, selects 1 and is disabled.
        uint selection = lockedToHold ? 1u : lockedToMomentary ? 0u : selectedType;
        SelectPhysicalButtonTypeCombo(combo, selection);
        combo.Enabled = !lockedToMomentary && !lockedToHold;
        combo.TabStop = combo.Enabled;
    }

    private static void SelectPhysicalButtonTypeCombo(System.Windows.Forms.ComboBox combo, uint type)
    {
        if (combo == null) return;
        // Type 1 selects Hold only when that item exists. Any other value, or a one-item list,
        // selects Momentary.
        combo.SelectedIndex = type == 1u && combo.Items.Count > 1 ? 1 : 0;
    }

    private static uint GetSelectedPhysicalButtonType(System.Windows.Forms.ComboBox combo)
    {
        // A null combo, no selection (-1) or any index other than 1 all count as momentary (0).
        return combo != null && combo.SelectedIndex == 1 ? 1u : 0u;
    }

    private static bool PhysicalButtonTypeComboEquals(System.Windows.Forms.ComboBox combo, uint expected)
    {
        // Any expected value other than 1 compares as momentary. For example, 2 matches a combo
        // set to Momentary.
        uint normalizedExpected = expected == 1u ? 1u : 0u;
        return GetSelectedPhysicalButtonType(combo) == normalizedExpected;
    }

    /// <summary>
    /// Derive the title version from Git when a repository is found:
    /// the newest V&lt;major&gt;.&lt;minor&gt; tag, minor + 1 for any work after
    /// it or uncommitted changes; uncommitted changes add a "*" suffix.
    /// Otherwise the packaged product version is used.
    /// </summary>
    private static string GetApplicationDisplayVersion()
    {
        // Any Git failure along the way falls back to the packaged version. For example, with
        // newest tag V1.09: commits after the tag give "1.10", uncommitted changes give "1.10*",
        // and a clean checkout on the tag gives "1.09".
        string packaged = GetPackagedApplicationVersion();
        string repo = FindGitRepositoryRoot();
        if (string.IsNullOrWhiteSpace(repo))
            return packaged;

        // Version-like tags, newest first; the first one that parses is used.
        if (!TryRunGit(repo, ["tag", "--list", "V[0-9]*", "--sort=-v:refname"], out string tags))
            return packaged;

        // The V[0-9]* glob can match names the stricter regex rejects, such as a suffixed tag.
        // Those are skipped, and the newest tag that parses is used.
        string latestTag = tags
            .Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries)
            .Select(line => line.Trim())
            .FirstOrDefault(line => TryParseVersionTag(
                line,
                out int parsedMajor,
                out int parsedMinor,
                out int parsedMinorWidth)) ?? string.Empty;

        if (string.IsNullOrWhiteSpace(latestTag) ||
            !TryParseVersionTag(latestTag, out int major, out int minor, out int minorWidth))
        {
            return packaged;
        }

        // Both checks return false when git fails, so a failing git call yields the plain tag
        // version.
        bool dirty = IsGitWorkingTreeDirty(repo);
        bool newerCommit = HasGitCommitsAfterTag(repo, latestTag);

        if (dirty || newerCommit)
        {
            string developmentVersion = FormatVersion(major, minor + 1, minorWidth);
            return dirty
                ? developmentVersion + "*"
                : developmentVersion;
        }

        return FormatVersion(major, minor, minorWidth);
    }

    private static string GetPackagedApplicationVersion()
    {
        // ProductVersion may include a source-revision suffix (for example 2.0.0+abc123),
        // which is not suitable for the fixed V<major>.<minor> title format.
        string version = System.Windows.Forms.Application.ProductVersion
            .Split('+', 2, StringSplitOptions.None)[0].Trim();
        // An empty product version falls back to AppFallbackVersion.
        return string.IsNullOrWhiteSpace(version) ? AppFallbackVersion : version;
    }

    private static string FindGitRepositoryRoot()
    {
        string[] candidates =
        [
            AppContext.BaseDirectory,
            System.Windows.Forms.Application.StartupPath,
            Environment.CurrentDirectory
        ];

        // Each start directory is walked up to its root, and the first directory holding a .git
        // folder or file wins. Candidates are tried in order, and blank ones are skipped.
        foreach (string start in candidates)
        {
            if (string.IsNullOrWhiteSpace(start))
                continue;

            var current = new DirectoryInfo(start);
            while (current != null)
            {
                string gitPath = Path.Combine(current.FullName, ".git");
                if (Directory.Exists(gitPath) || File.Exists(gitPath))
                    return current.FullName;

                current = current.Parent;
            }
        }
        return null;
    }

    private static bool TryParseVersionTag(string text, out int major, out int minor, out int minorWidth)
    {
        major = 0;
        minor = 0;
        minorWidth = 2;

        // The leading V is optional and matching ignores case, so "v1.2" parses. NumberStyles.None
        // allows only digits, and a number that overflows int fails the parse.
        var match = Regex.Match(text.Trim(), @"^V?(?<major>\d+)\.(?<minor>\d+)$", RegexOptions.IgnoreCase);
        if (!match.Success)
            return false;

        if (!int.TryParse(match.Groups["major"].Value, NumberStyles.None, CultureInfo.InvariantCulture, out major) ||
            !int.TryParse(match.Groups["minor"].Value, NumberStyles.None, CultureInfo.InvariantCulture, out minor))
        {
            return false;
        }

        // Minor width is the digit count as written, so "09" gives 2 and the next version keeps
        // its leading zero.
        minorWidth = Math.Max(1, match.Groups["minor"].Value.Length);
        return true;
    }

    private static string FormatVersion(int major, int minor, int minorWidth)
    {
        // The D format pads the minor number to at least minorWidth digits. For example, (1, 5, 2)
        // gives "1.05" and (1, 100, 2) gives "1.100".
        return string.Format(
            CultureInfo.InvariantCulture,
            "{0}.{1}",
            major,
            minor.ToString("D" + minorWidth,
                CultureInfo.InvariantCulture));
    }

    private static bool IsGitWorkingTreeDirty(string repoRoot)
    {
        // Porcelain status prints one line per changed or untracked path, so any non-blank output
        // means the tree is dirty.
        return TryRunGit(repoRoot, ["status", "--porcelain"], out string output) &&
               !string.IsNullOrWhiteSpace(output);
    }

    private static bool HasGitCommitsAfterTag(string repoRoot, string latestTag)
    {
        // tag..HEAD counts commits reachable from HEAD but not from the tag. Output that cannot be
        // parsed counts as no newer commits.
        if (!TryRunGit(repoRoot, ["rev-list",
                latestTag + "..HEAD", "--count"], out string output))
        {
            return false;
        }

        return int.TryParse(output.Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out int count) && count > 0;
    }

    private static bool TryRunGit(string repoRoot, IEnumerable<string> arguments, out string output)
    {
        // output can already hold text when false is returned for a timeout or a non-zero exit.
        // Callers use it only on success.
        output = string.Empty;
        try
        {
            using var process = new Process();
            process.StartInfo.FileName = "git";
            process.StartInfo.WorkingDirectory = repoRoot;
            process.StartInfo.UseShellExecute = false;
            process.StartInfo.RedirectStandardOutput = true;
            process.StartInfo.RedirectStandardError = true;
            process.StartInfo.CreateNoWindow = true;
            // Ownership can differ when the compiled program and the Git
            // repository were placed by different users; exempt only this
            // read-only metadata lookup instead of modifying global Git
            // configuration.
            process.StartInfo.ArgumentList.Add("-c");
            process.StartInfo.ArgumentList.Add(
                "safe.directory=" + repoRoot);
            // ArgumentList passes each argument separately, so tag names and paths need no
            // quoting.
            foreach (string argument in arguments)
                process.StartInfo.ArgumentList.Add(argument);

            if (!process.Start())
                return false;

            output = process.StandardOutput.ReadToEnd();
            // Standard error is read and thrown away.
            process.StandardError.ReadToEnd();
            // The wait is bounded at 1500 ms. A git process that does not exit in time is killed,
            // and the call fails instead of blocking the UI.
            if (!process.WaitForExit(1500))
            {
                try { process.Kill(); } catch { }
                return false;
            }
            return process.ExitCode == 0;
        }
        catch
        {
            // Any exception, such as git not being installed, is reported only as false.
            return false;
        }
    }

    /// <summary>Initialize the independent per-axis default-speed table.</summary>
    private void InitMotorDefaultSpeedUi()
    {
        _groupBoxGeneralMotorSettings = groupBoxGeneralMotorSettings;
        ConfigureMotorSettingsGrid(_generalMotorSettingsGrid, false);
        // The general grid lists all eight motors, 0 to 7. Each row starts at MotorDefaultRateHz
        // with the divider text derived from that rate.
        for (int i = 0; i < 8; i++)
        {
            _generalMotorSettingsGrid.Rows.Add(
                GetMotorDisplayText(i),
                MotorDefaultRateHz.ToString(CultureInfo.InvariantCulture),
                FormatMotorDivider(MotorDefaultRateHz));
        }

        _groupBoxMultiAxisAuxMotorSettings = groupBoxMultiAxisAuxMotorSettings;
        ConfigureMotorSettingsGrid(_multiAxisAuxMotorSettingsGrid, false);
        // The auxiliary grid used in multi-axis mode lists only motors 4 to 7, with the same
        // starting values. Language text is applied once both grids are filled.
        for (int i = 4; i < 8; i++)
        {
            _multiAxisAuxMotorSettingsGrid.Rows.Add(
                GetMotorDisplayText(i),
                MotorDefaultRateHz.ToString(CultureInfo.InvariantCulture),
                FormatMotorDivider(MotorDefaultRateHz));
        }
        ApplyMotorDefaultSpeedLanguage();
    }
}
