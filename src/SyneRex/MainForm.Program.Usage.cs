/*
 * Builds and updates the program-side panels of the main form. These are a usage grid with one row
 * per program slot plus a final point-table row, and the catalog of operations that can be added,
 * shown as a flat grid or as a grouped tree with a task-function branch. They also include the
 * radio buttons and labels that pick the active program slot. Whether an operation is offered
 * depends on the multi-axis interpolation mode and the vision setting. ApplyOperationGroupFilter
 * rebuilds the tree only when a JSON snapshot of its content changes; otherwise it only refreshes
 * the function branch.
 */
using System;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Windows.Forms;

namespace SyneRex;

public partial class MainForm
{
    private void InitializeProgramUsageGrid()
    {
        if (dgvProgramUsage == null) return;
        if (btnProgramUsageStatFromMcu != null)
        {
            btnProgramUsageStatFromMcu.Location = new Point(830, 8);
            btnProgramUsageStatFromMcu.Size = new Size(140, 30);
            btnProgramUsageStatFromMcu.Text = T("Control.btnProgramUsageStatFromMcu.Text");
        }
        if (btnClearSystemMonitorStats != null)
        {
            btnClearSystemMonitorStats.Location = new Point(980, 8);
            btnClearSystemMonitorStats.Size = new Size(110, 30);
            btnClearSystemMonitorStats.Text = T("Control.btnClearSystemMonitorStats.Text");
        }
        // Columns and rows are rebuilt from scratch, so calling this again discards any usage
        // figures already shown.
        dgvProgramUsage.Columns.Clear();
        dgvProgramUsage.Rows.Clear();
        dgvProgramUsage.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
        dgvProgramUsage.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
        dgvProgramUsage.MultiSelect = false;
        dgvProgramUsage.Columns.Add(new DataGridViewTextBoxColumn { Name = "colUsageSlot", HeaderText = T("Monitor.ProgramUsage.Slot"), FillWeight = 55F });
        dgvProgramUsage.Columns.Add(new DataGridViewTextBoxColumn { Name = "colUsageName", HeaderText = T("Monitor.ProgramUsage.TaskName"), FillWeight = 110F });
        dgvProgramUsage.Columns.Add(new DataGridViewTextBoxColumn { Name = "colUsageUsed", HeaderText = T("Monitor.ProgramUsage.UsedBytes"), FillWeight = 75F });
        dgvProgramUsage.Columns.Add(new DataGridViewTextBoxColumn { Name = "colUsageCapacity", HeaderText = T("Monitor.ProgramUsage.CapacityBytes"), FillWeight = 80F });
        dgvProgramUsage.Columns.Add(new DataGridViewTextBoxColumn { Name = "colUsageStatus", HeaderText = T("Monitor.ProgramUsage.Status"), FillWeight = 95F });
        // Rows 0 to ProgramSlotCount-1 are the program slots, and the row at index
        // ProgramSlotCount is the point table. The row setters below rely on this layout.
        for (int taskSlot = 0; taskSlot < ProgramSlotCount; taskSlot++)
        {
            dgvProgramUsage.Rows.Add(
                GetProgramSlotKeyText(taskSlot),
                GetProgramSlotDisplayName(taskSlot),
                "",
                ProgramOpSlotMaxImageSize.ToString(CultureInfo.InvariantCulture),
                T("ProgramUsage.Local"));
        }

        dgvProgramUsage.Rows.Add(
            T("ProgramUsage.PointTable"),
            T("ProgramUsage.GlobalPointTable"),
            "",
            ProgramPointTableMaxImageSize.ToString(CultureInfo.InvariantCulture),
            T("ProgramUsage.Local"));
        dgvProgramUsage.RowTemplate.Height = 24;
        dgvProgramUsage.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.DisableResizing;
        dgvProgramUsage.ColumnHeadersHeight = 26;
        dgvProgramUsage.ColumnHeadersDefaultCellStyle.WrapMode = DataGridViewTriState.False;
        foreach (DataGridViewRow row in dgvProgramUsage.Rows)
        {
            row.Height = 24;
        }
    }

    /// <summary>
    /// Fills one program-slot row; a blank name falls back to the slot's default display name.
    /// </summary>
    private void SetProgramUsageGridRow(
        int slotIndex,
        string name,
        int usedBytes,
        int capacityBytes,
        string status,
        Color foreColor)
    {
        // An index outside the slot range is ignored, so this method can never overwrite the
        // point-table row at index ProgramSlotCount.
        if (dgvProgramUsage == null || slotIndex < 0 || slotIndex >= ProgramSlotCount) return;
        // Missing rows are added first, so the indexer below stays in range even if the grid was
        // not initialized with every row.
        EnsureProgramUsageGridRows();
        var row = dgvProgramUsage.Rows[slotIndex];
        row.Cells["colUsageSlot"].Value = GetProgramSlotKeyText(slotIndex);
        row.Cells["colUsageName"].Value =
            string.IsNullOrWhiteSpace(name)
                ? GetDefaultProgramSlotDisplayName(slotIndex)
                : name.Trim();
        row.Cells["colUsageUsed"].Value = usedBytes.ToString(CultureInfo.InvariantCulture);
        row.Cells["colUsageCapacity"].Value = capacityBytes.ToString(CultureInfo.InvariantCulture);
        row.Cells["colUsageStatus"].Value = status;
        row.DefaultCellStyle.ForeColor = foreColor;
    }

    private void SetPointUsageGridRow(int localBytes, int mcuBytes, int capacityBytes, string status, Color foreColor)
    {
        if (dgvProgramUsage == null) return;
        EnsureProgramUsageGridRows();
        var row = dgvProgramUsage.Rows[ProgramSlotCount];
        row.Cells["colUsageSlot"].Value = T("ProgramUsage.PointTable");
        row.Cells["colUsageName"].Value = T("ProgramUsage.GlobalPointTable");
        // One number is shown when local and controller sizes agree. Otherwise both are formatted
        // through the localized pattern, e.g. local 120 and controller 96 give that pattern filled
        // with 120 and 96.
        row.Cells["colUsageUsed"].Value =
            localBytes == mcuBytes
                ? localBytes.ToString(CultureInfo.InvariantCulture)
                : string.Format(
                    CultureInfo.InvariantCulture,
                    T("ProgramUsage.LocalMcuBytesFormat"),
                    localBytes,
                    mcuBytes);
        row.Cells["colUsageCapacity"].Value = capacityBytes.ToString(CultureInfo.InvariantCulture);
        row.Cells["colUsageStatus"].Value = status;
        row.DefaultCellStyle.ForeColor = foreColor;
    }

    /// <summary>
    /// Pads the grid to the slot rows plus the point-table row, reusing the same default cells as
    /// the initializer.
    /// </summary>
    private void EnsureProgramUsageGridRows()
    {
        if (dgvProgramUsage == null) return;
        while (dgvProgramUsage.Rows.Count < ProgramSlotCount)
        {
            int taskSlot = dgvProgramUsage.Rows.Count;
            dgvProgramUsage.Rows.Add(
                GetProgramSlotKeyText(taskSlot),
                GetProgramSlotDisplayName(taskSlot),
                "",
                ProgramOpSlotMaxImageSize.ToString(CultureInfo.InvariantCulture),
                T("ProgramUsage.Local"));
        }
        // The point-table row is appended only when the count is exactly ProgramSlotCount; a grid
        // that already has more rows is left as it is.
        if (dgvProgramUsage.Rows.Count == ProgramSlotCount)
        {
            dgvProgramUsage.Rows.Add(
                T("ProgramUsage.PointTable"),
                T("ProgramUsage.GlobalPointTable"),
                "",
                ProgramPointTableMaxImageSize.ToString(CultureInfo.InvariantCulture),
                T("ProgramUsage.Local"));
        }
    }

    private void InitProgramTypeList()
    {
        dgvProgramTypes.AutoSizeRowsMode = DataGridViewAutoSizeRowsMode.None;
        dgvProgramTypes.RowsDefaultCellStyle.WrapMode = DataGridViewTriState.False;
        dgvProgramTypes.RowTemplate.Height = 22;
        colProgramTypeCommand.Visible = true;
        colProgramTypeDescription.Visible = true;
        colProgramTypeDescription.HeaderText =
            T("Control.dgvProgramTypes.Column.colProgramTypeDescription.HeaderText");

        // The description column, which holds the row number in the flat grid, is placed before
        // the command column.
        colProgramTypeDescription.DisplayIndex = 0;
        colProgramTypeCommand.DisplayIndex = 1;
        var allOptions =
            ProgramOperationCatalogTypes.Select(CreateProgramOperationTypeOption).ToArray();
        var isMultiAxisMode = IsMultiAxisInterpolationMode();
        // When the vision checkbox does not exist, the stored _visionEnabled flag decides instead.
        var inProjectProgram = checkBoxVisionEnabled?.Checked ?? _visionEnabled;
        _availableProgramOperations.Clear();

        foreach (var option in allOptions)
        {
            // Interpolation-only operations stay in the list but are marked unavailable with a
            // reason. Vision operations are dropped entirely when vision is off. Because of the
            // else-if, an operation in both sets is kept and marked unavailable rather than
            // dropped.
            if (!isMultiAxisMode && MultiAxisInterpolationOperationTypes.Contains(option.Type))
            {
                option.IsAvailable = false;
                option.UnavailableReason = LocalText("当前 M0-M3 为非插补模式，该指令仅能在插补模式下使用", "M0-M3 are currently in non-interpolation mode; this operation requires interpolation mode");
            }
            else if (!inProjectProgram && VisionOperationTypes.Contains(option.Type))
            {
                continue;
            }
            _availableProgramOperations.Add(option);
        }

        ApplyOperationGroupFilter();
    }

    private ProgramOperationTypeOption CreateProgramOperationTypeOption(string type)
    {
        return new ProgramOperationTypeOption(type, T("ProgramOp." + type));
    }

    private void ApplyOperationGroupFilter()
    {
        // The current selection is captured before the grid or tree is rebuilt, so it can be
        // selected again afterwards.
        string? selectedType = _treeProgramTypes == null
            ? (dgvProgramTypes.CurrentRow?.Tag as ProgramOperationTypeOption)?.Type
            : (_treeProgramTypes.SelectedNode?.Tag as ProgramOperationTypeOption)?.Type;
        int selectedFunctionId = (_treeProgramTypes?.SelectedNode?.Tag as ProgramFunctionTreeSlot)?.FunctionId ?? -1;
        // Without the tree or group settings, the flat grid is used. It numbers rows from 1 in the
        // description column and colours unavailable operations red.
        if (_treeProgramTypes == null || _operationGroupSettings == null)
        {
            dgvProgramTypes.Rows.Clear();
            int index = 1;
            foreach (var option in _availableProgramOperations)
            {
                int rowIndex = dgvProgramTypes.Rows.Add(GetProgramOperationDisplayType(option.Type));
                dgvProgramTypes.Rows[rowIndex].Cells[colProgramTypeDescription.Name].Value = index++;
                dgvProgramTypes.Rows[rowIndex].Tag = option;
                if (!option.IsAvailable)
                {
                    dgvProgramTypes.Rows[rowIndex].DefaultCellStyle.ForeColor = Color.Red;
                }
            }
            return;
        }

        // The snapshot covers language, group names and members, and each operation's display text
        // and availability. Any change in these forces a full rebuild.
        var catalogContent = JsonSerializer.Serialize(new
        {
            Language = _uiLanguage,
            Groups = _operationGroupSettings.Groups.Select(group =>
                new { group.Id, Name = GetOperationGroupDisplayName(group), group.OperationTypes }),
            Operations = _availableProgramOperations.Select(option =>
                new { option.Type, DisplayType = GetProgramOperationDisplayType(option.Type), option.IsAvailable, option.UnavailableReason })
        });
        // Unchanged content with a populated tree only needs the function branch updated. This
        // keeps the current expansion and selection untouched.
        if (string.Equals(_operationCatalogTreeContent, catalogContent, StringComparison.Ordinal)
            && _treeProgramTypes.Nodes.Count > 0)
        {
            RefreshProgramFunctionTree();
            return;
        }

        // Names of expanded top-level nodes, including the function root, are remembered. They are
        // reapplied only if the tree had nodes before, so the first build starts collapsed.
        var expandedNodeNames = _treeProgramTypes.Nodes
            .Cast<TreeNode>()
            .Where(node => node.IsExpanded)
            .Select(node => node.Name)
            .ToHashSet(StringComparer.Ordinal);
        bool restoreExpansionState = _treeProgramTypes.Nodes.Count > 0;
        TreeNode? selectedNode = null;
        _treeProgramTypes.BeginUpdate();
        // The flag stays raised for the whole rebuild and is cleared in the finally block, even if
        // EndUpdate throws.
        _programOperationTreeRefreshing = true;
        _treeProgramTypes.Nodes.Clear();
        try
        {
            // ToDictionary throws if two available options share a type. Lookups are ordinal, so
            // type names must match exactly.
            var operationOptions = _availableProgramOperations.ToDictionary(option => option.Type, StringComparer.Ordinal);
            foreach (var group in _operationGroupSettings.Groups)
            {
                var groupNode = new TreeNode(GetOperationGroupDisplayName(group))
                {
                    Name = group.Id,
                    NodeFont = new Font(_treeProgramTypes.Font, FontStyle.Bold),
                    Tag = group
                };
                foreach (var operationType in group.OperationTypes)
                {
                    // CALL_FUNCTION never gets a plain node, and group entries with no available
                    // option, such as vision operations dropped earlier, are skipped.
                    if (operationType == "CALL_FUNCTION" || !operationOptions.TryGetValue(operationType, out var option)) continue;
                    var operationNode = new TreeNode(GetProgramOperationDisplayType(option.Type))
                    {
                        Name = option.Type,
                        Tag = option,
                        ForeColor = option.IsAvailable ? SystemColors.WindowText : Color.Red,
                        ToolTipText = option.IsAvailable
                            ? GetProgramOperationParameterHoverText(option.Type)
                            : LocalText("不可添加：", "Cannot add: ") + option.UnavailableReason
                    };
                    groupNode.Nodes.Add(operationNode);
                    if (option.Type == selectedType) selectedNode = operationNode;
                }
                _treeProgramTypes.Nodes.Add(groupNode);
                if (restoreExpansionState && expandedNodeNames.Contains(group.Id))
                {
                    groupNode.Expand();
                }
            }

            // Clearing the nodes removed the function root, so it is recreated here, unless a
            // function is being edited.
            RefreshProgramFunctionTree();
            if (_editingFunctionId < 0)
            {
                var functionRoot = _treeProgramTypes.Nodes[ProgramFunctionTreeRootName];
                if (functionRoot != null)
                {
                    // A previously selected function slot wins over a selected operation, because
                    // it overwrites selectedNode. If neither is found, the first top-level node is
                    // selected.
                    if (selectedFunctionId >= 0)
                    {
                        selectedNode = functionRoot.Nodes[$"F{selectedFunctionId}"];
                    }
                    if (restoreExpansionState && expandedNodeNames.Contains(ProgramFunctionTreeRootName))
                    {
                        functionRoot.Expand();
                    }
                }
            }
            selectedNode ??= _treeProgramTypes.Nodes.Count > 0 ? _treeProgramTypes.Nodes[0] : null;
            if (selectedNode != null)
            {
                _treeProgramTypes.SelectedNode = selectedNode;
                if (restoreExpansionState)
                {
                    selectedNode.EnsureVisible();
                }
            }
            // The snapshot is stored only after a rebuild completes, so a failed rebuild is
            // retried on the next call.
            _operationCatalogTreeContent = catalogContent;
        }
        finally
        {
            try
            {
                _treeProgramTypes.EndUpdate();
            }
            finally
            {
                _programOperationTreeRefreshing = false;
            }
        }
    }

    private void RefreshProgramFunctionTree()
    {
        if (_treeProgramTypes == null) return;
        var root = _treeProgramTypes.Nodes[ProgramFunctionTreeRootName];
        // While a function is being edited, the task-function branch is removed rather than shown.
        if (_editingFunctionId >= 0)
        {
            root?.Remove();
            return;
        }
        string rootText = LocalText("任务内函数", "Task Functions");
        if (root == null)
        {
            root = new TreeNode(rootText)
            {
                Name = ProgramFunctionTreeRootName,
                NodeFont = new Font(_treeProgramTypes.Font, FontStyle.Bold),
                Tag = ProgramFunctionTreeRootName
            };
            _treeProgramTypes.Nodes.Add(root);
        }
        else if (root.Text != rootText)
        {
            root.Text = rootText;
        }

        bool interpolationMode = IsMultiAxisInterpolationMode();
        // One node per function id from 0 to ProgramFunctionMaxCount-1 is kept, named F0, F1 and
        // so on. An id with no defined function still gets a node, with a null Function.
        for (int functionId = 0; functionId < ProgramFunctionMaxCount; functionId++)
        {
            ProgramFunctionModel? function = _programSlots[_activeProgramIndex].Functions
                .FirstOrDefault(item => item.FunctionId == functionId);
            // The first operation that TryGetProgramModeCompatibilityReason reports for the
            // current mode makes the node red, and its type is named in the tooltip.
            ProgramOperationRowModel? incompatible = function?.Operations
                .FirstOrDefault(operation =>
                    TryGetProgramModeCompatibilityReason(operation, interpolationMode, out _));
            string name = $"F{functionId}";
            var node = root.Nodes[name];
            if (node == null)
            {
                node = new TreeNode { Name = name, Tag = new ProgramFunctionTreeSlot() };
                root.Nodes.Add(node);
            }
            // The Tag is replaced on every refresh so it carries the current function model of the
            // active slot.
            node.Tag = new ProgramFunctionTreeSlot { FunctionId = functionId, Function = function };
            string displayName = GetProgramFunctionDisplayName(functionId, function);
            // Text and colour are assigned only when they differ from the current values.
            if (node.Text != displayName)
            {
                node.Text = displayName;
            }
            var displayColor = incompatible == null ? SystemColors.WindowText : Color.Red;
            if (node.ForeColor != displayColor)
            {
                node.ForeColor = displayColor;
            }
            node.ToolTipText = incompatible == null
                ? LocalText("右键打开函数编辑窗口；已定义函数可双击加入主程序",
                          "Right-click to edit; double-click a defined function to add a call")
                : LocalText(
                    "不可添加：函数包含与当前 M0-M3 工作方式不兼容的 " +
                    NormalizeProgramOperationType(incompatible.Type),
                    "Cannot add: function contains " +
                    NormalizeProgramOperationType(incompatible.Type) +
                    ", which is incompatible with the current M0-M3 role");
        }
        // When a function slot is selected, the selection handler is run again so it sees the
        // refreshed Tag.
        if (_treeProgramTypes.SelectedNode?.Tag is ProgramFunctionTreeSlot)
        {
            ProgramOperationTreeAfterSelect(_treeProgramTypes, new TreeViewEventArgs(_treeProgramTypes.SelectedNode));
        }
    }

    private void InitializeProgramSlotSelectors()
    {
        // Index 10 is the test slot's selector. The arrays are filled by index so selector i and
        // label i belong to program slot i.
        _programSelectors[0] = rbProgram0;
        _programSelectors[1] = rbProgram1;
        _programSelectors[2] = rbProgram2;
        _programSelectors[3] = rbProgram3;
        _programSelectors[4] = rbProgram4;
        _programSelectors[5] = rbProgram5;
        _programSelectors[6] = rbProgram6;
        _programSelectors[7] = rbProgram7;
        _programSelectors[8] = rbProgram8;
        _programSelectors[9] = rbProgram9;
        _programSelectors[10] = rbProgramTest;
        InitializeProgramSlotSelectorLabelReferences();
        EnsureProgramSlotSelectorLabels();
        WireProgramSlotNameLabelEvents();
        LayoutProgramSlotSelectorVisuals();
        // The selector visuals are laid out again whenever the group box is resized.
        groupBoxSelectProgram.Resize += (_, _) => LayoutProgramSlotSelectorVisuals();
        for (int i = 0; i < ProgramSlotCount; i++)
        {
            // The copy is needed because a for-loop variable is shared by all the lambdas; without
            // it every handler would see i equal to ProgramSlotCount.
            int index = i;
            if (_programSelectors[i] != null) _programSelectors[i].CheckedChanged += (_, _) =>
            {
                // Emphasis is updated for both the selector being unchecked and the one being
                // checked. Only the checked one switches the active slot, and not while a switch
                // is in progress.
                UpdateProgramSlotSelectorEmphasis(index);
                if (!_programSlotSwitching && _programSelectors[index].Checked) SwitchActiveProgramSlot(index);
            };
        }

        // After the slot states are reset from content, every selector's emphasis is refreshed
        // once so it matches.
        ResetAllProgramSlotUiStatesFromContent();
        for (int i = 0; i < ProgramSlotCount; i++)
        {
            UpdateProgramSlotSelectorEmphasis(i);
        }
    }

    private void InitializeProgramSlotSelectorLabelReferences()
    {
        _programSelectorNameLabels[0] = lblProgramSlotName0;
        _programSelectorNameLabels[1] = lblProgramSlotName1;
        _programSelectorNameLabels[2] = lblProgramSlotName2;
        _programSelectorNameLabels[3] = lblProgramSlotName3;
        _programSelectorNameLabels[4] = lblProgramSlotName4;
        _programSelectorNameLabels[5] = lblProgramSlotName5;
        _programSelectorNameLabels[6] = lblProgramSlotName6;
        _programSelectorNameLabels[7] = lblProgramSlotName7;
        _programSelectorNameLabels[8] = lblProgramSlotName8;
        _programSelectorNameLabels[9] = lblProgramSlotName9;
        _programSelectorNameLabels[10] = lblProgramSlotName10;
        _programSelectorStatusLabels[0] = lblProgramSlotStatus0;
        _programSelectorStatusLabels[1] = lblProgramSlotStatus1;
        _programSelectorStatusLabels[2] = lblProgramSlotStatus2;
        _programSelectorStatusLabels[3] = lblProgramSlotStatus3;
        _programSelectorStatusLabels[4] = lblProgramSlotStatus4;
        _programSelectorStatusLabels[5] = lblProgramSlotStatus5;
        _programSelectorStatusLabels[6] = lblProgramSlotStatus6;
        _programSelectorStatusLabels[7] = lblProgramSlotStatus7;
        _programSelectorStatusLabels[8] = lblProgramSlotStatus8;
        _programSelectorStatusLabels[9] = lblProgramSlotStatus9;
        _programSelectorStatusLabels[10] = lblProgramSlotStatus10;
    }

    private void WireProgramSlotNameLabelEvents()
    {
        for (int i = 0; i < ProgramSlotCount; i++)
        {
            var label = _programSelectorNameLabels[i];
            if (label == null) continue;
            // The slot index is stored in the label's Tag; the double-click handler reads it from
            // there.
            label.Tag = i;
            // Removing the handler before adding it keeps repeated calls from subscribing it
            // twice. The test slot's label gets no rename handler.
            label.DoubleClick -= ProgramSlotNameLabel_DoubleClick;
            if (!IsProgramTestSlot(i))
            {
                label.DoubleClick += ProgramSlotNameLabel_DoubleClick;
            }
        }
    }

    private void ProgramSlotNameLabel_DoubleClick(object? sender, EventArgs e)
    {
        // Only a Label whose Tag holds an int index triggers a rename; any other sender is
        // ignored.
        if (sender is Label label && label.Tag is int index)
        {
            RenameProgramSlot(index);
        }
    }

}
