/*
 * Edits three grids: the main instruction sequence, the subroutine-call test sequence and the
 * point list. Each instruction row keeps its ProgramOperationRowModel in Tag, and inserts, moves
 * and deletes rebuild rows and then renumber the index column so it matches row position. Before
 * inserting or moving a main-sequence step, pending parameter-grid edits are committed and synced
 * back to the selected step. _programParamSourceRowIndex is then reset to -1, and
 * RefreshProgramParamGrid reloads the parameters of the current row. Test-sequence edits persist
 * through SaveInstructionTestSlotFromGrid, and point deletions through SaveProgramPointsFromUi.
 */
using System;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Windows.Forms;

namespace SyneRex;

public partial class MainForm : Form
{
    // -----------------------------------------------------------------------
    // 图形化编程 - 指令序列操作 (数据源: dgvProgramSequence 行的 Tag = ProgramOperationRowModel)
    // -----------------------------------------------------------------------

    private ProgramOperationRowModel CreateSelectedProgramOperationModel(string operationType)
    {
        // For CALL_FUNCTION only, the base model gets a function_id parameter taken from the
        // selected tree slot. Any other type, or a selection that fails the checks below, returns
        // the model exactly as CreateNewProgramOperationModel built it.
        var model = CreateNewProgramOperationModel(operationType);
        if (string.Equals(operationType, "CALL_FUNCTION", StringComparison.Ordinal))
        {
            // The as-cast gives null when no node is selected or when the node's Tag is not a
            // function slot, so such nodes simply add no function_id.
            var selectedSlot = _treeProgramTypes?.SelectedNode?.Tag as ProgramFunctionTreeSlot;
            if (selectedSlot != null && selectedSlot.Function != null)
            {
                // Invariant formatting writes the id as plain digits whatever the UI culture, e.g.
                // 12 becomes "12".
                model.Parameters["function_id"] = selectedSlot.FunctionId.ToString(CultureInfo.InvariantCulture);
            }
        }

        return model;
    }

    private void InsertProgramOperationRow(int rowIndex, string opType)
    {
        // Convenience overload that builds a fresh model for the type and selects the inserted
        // row.
        InsertProgramOperationRow(rowIndex, CreateNewProgramOperationModel(opType));
    }

    private void InsertProgramOperationRow(int rowIndex, ProgramOperationRowModel model, bool selectAfterInsert = true)
    {
        // Clamps the target into 0..Count: -3 becomes 0, and 10 with 4 rows becomes 4, which
        // appends.
        var insertIndex = Math.Max(0, Math.Min(rowIndex, dgvProgramSequence.Rows.Count));
        // Pending parameter edits, a cell still being typed in included, go to their step before
        // the rows shift; the source index is stale once they have, so nothing is written through
        // it until the grid is refreshed.
        CommitProgramGridEdit(dgvProgramParams);
        SyncProgramParamsFromGrid();
        dgvProgramSequence.Rows.Insert(
            insertIndex,
            new object?[]
            {
                model.Mark,
                model.Label,
                "",
                GetProgramOperationDisplayType(model.Type),
                "",
                GetProgramOperationSize(model).ToString(),
            });
        _programParamSourceRowIndex = -1;
        var row = dgvProgramSequence.Rows[insertIndex];
        // The model must be in Tag before the row is updated, and before RefreshProgramParamGrid
        // reads it back through GetProgramOperationModel.
        row.Tag = model;
        UpdateProgramOperationRowFromModel(row, model);
        // Every row at or below the insert point shifts down by one, e.g. inserting at 2 among 5
        // rows turns old rows 2..4 into 3..5, so all indexes are rewritten.
        RenumberProgramOperationRows();
        // With selectAfterInsert false, the current row and parameter grid stay as they were.
        if (selectAfterInsert)
        {
            SelectProgramOperationRow(insertIndex);
            RefreshProgramParamGrid();
        }
    }

    private void DeleteSelectedProgramOperation()
    {
        if (dgvProgramSequence.CurrentCell == null)
        {
            return;
        }

        var idx = dgvProgramSequence.CurrentCell.RowIndex;
        if (idx < 0 || idx >= dgvProgramSequence.Rows.Count)
        {
            return;
        }

        // CanDeleteProgramOperationRow can refuse a deletion; its error text is shown and the grid
        // is left unchanged.
        if (!CanDeleteProgramOperationRow(idx, out var deleteError))
        {
            AppMessageBox.Show(this, deleteError, "Mark", MessageBoxButtons.OK, MessageBoxIcon.Error);
            return;
        }

        dgvProgramSequence.Rows.RemoveAt(idx);
        // The grid may have been refilled from a row whose index the removal shifted.
        _programParamSourceRowIndex = -1;
        RenumberProgramOperationRows();
        // Loads the parameters of whichever row became current after the removal, or leaves the
        // grid empty if none is.
        RefreshProgramParamGrid();
    }

    // 上移/下移选中的指令行
    private void MoveSelectedProgramOperation(int delta)
    {
        if (dgvProgramSequence.CurrentCell == null)
        {
            return;
        }

        var idx = dgvProgramSequence.CurrentCell.RowIndex;
        // delta -1 moves the step up and +1 moves it down; moving row 0 up gives -1, which the
        // check below rejects without changing anything.
        var destIdx = idx + delta;
        if (idx < 0 || idx >= dgvProgramSequence.Rows.Count)
        {
            return;
        }

        if (destIdx < 0 || destIdx >= dgvProgramSequence.Rows.Count)
        {
            return;
        }

        // Pending edits in the parameter grid, a cell still being typed in included, are written
        // back to the selected step before its row is removed, so they follow the step to its new
        // position.
        CommitProgramGridEdit(dgvProgramParams);
        SyncProgramParamsFromGrid();
        // Only cell values are captured here, so Tag is saved separately and reattached, because
        // the newly inserted row starts without the model.
        var rowValues = GetRowValues(dgvProgramSequence.Rows[idx]);
        var modelTag = dgvProgramSequence.Rows[idx].Tag;
        dgvProgramSequence.Rows.RemoveAt(idx);
        // Rows are removed first, so the destination index applies to the shortened list: A,B,C
        // with idx 0 and delta 1 becomes B,C, then B,A,C.
        dgvProgramSequence.Rows.Insert(destIdx, rowValues);
        dgvProgramSequence.Rows[destIdx].Tag = modelTag;
        _programParamSourceRowIndex = -1;
        RenumberProgramOperationRows();
        // The moved row is selected before the refresh so the parameter grid shows the moved step.
        SelectProgramOperationRow(destIdx);
        RefreshProgramParamGrid();
    }

    // =======================================================================
    // 子程序调用测试 - 指令序列操作
    // =======================================================================

    private int GetInstructionTestSelectedRowIndex()
    {
        // Returns -1 when the grid is absent, has no current cell, or the index is out of range,
        // so callers only need to test for a negative result.
        if (dgvInstructionTestSequence?.CurrentCell == null)
        {
            return -1;
        }

        var idx = dgvInstructionTestSequence.CurrentCell.RowIndex;
        return idx >= 0 && idx < dgvInstructionTestSequence.Rows.Count ? idx : -1;
    }

    private void InsertSelectedInstructionTestOperationAbove()
    {
        var opType = GetSelectedProgramOperationType();
        if (string.IsNullOrWhiteSpace(opType))
        {
            return;
        }

        if (!CanInsertOperationInCurrentEditor(opType))
        {
            return;
        }

        // Inserts above the current row, appends when there is no current cell, and falls back to
        // 0 when the grid is absent; in that case the insert method returns at once.
        var idx = dgvInstructionTestSequence?.CurrentCell?.RowIndex ?? dgvInstructionTestSequence?.Rows.Count ?? 0;
        InsertInstructionTestOperationRow(
            idx,
            CreateNewProgramOperationModel(opType));
        // The test slot is saved after every insert, delete and move.
        SaveInstructionTestSlotFromGrid();
    }

    private void InsertInstructionTestOperationRow(int rowIndex, ProgramOperationRowModel model, bool selectAfterInsert = true)
    {
        if (dgvInstructionTestSequence == null)
        {
            return;
        }

        var insertIndex = Math.Max(0, Math.Min(rowIndex, dgvInstructionTestSequence.Rows.Count));
        // The test grid has four cells. Its size is formatted with invariant culture, and the
        // model's summary and other cells are filled by
        // UpdateInstructionTestOperationRowFromModel.
        dgvInstructionTestSequence.Rows.Insert(
            insertIndex,
            new object?[]
            {
                "",
                GetProgramOperationDisplayType(model.Type),
                "",
                GetProgramOperationSize(model).ToString(CultureInfo.InvariantCulture),
            });
        var row = dgvInstructionTestSequence.Rows[insertIndex];
        row.Tag = model;
        UpdateInstructionTestOperationRowFromModel(row, model);
        RenumberInstructionTestOperationRows();
        if (selectAfterInsert)
        {
            SelectInstructionTestOperationRow(insertIndex);
        }
    }

    private void DeleteSelectedInstructionTestOperation()
    {
        var idx = GetInstructionTestSelectedRowIndex();
        if (idx < 0)
        {
            return;
        }

        // The null-forgiving operator holds because a non-negative index is only returned when the
        // grid exists.
        dgvInstructionTestSequence!.Rows.RemoveAt(idx);
        RenumberInstructionTestOperationRows();
        if (dgvInstructionTestSequence.Rows.Count > 0)
        {
            // Keeps the selection near the deleted position: deleting index 2 of 3 rows leaves 2
            // rows and selects row 1.
            SelectInstructionTestOperationRow(Math.Min(idx, dgvInstructionTestSequence.Rows.Count - 1));
        }

        SaveInstructionTestSlotFromGrid();
    }

    private void MoveSelectedInstructionTestOperation(int delta)
    {
        var idx = GetInstructionTestSelectedRowIndex();
        var destIdx = idx + delta;
        // When no row is selected, idx is -1 and the short-circuit returns before the grid itself
        // is touched.
        if (idx < 0 || idx >= dgvInstructionTestSequence.Rows.Count)
        {
            return;
        }

        if (destIdx < 0 || destIdx >= dgvInstructionTestSequence.Rows.Count)
        {
            return;
        }

        // Same remove-then-insert swap as the main sequence, carrying Tag across by hand.
        var rowValues = GetRowValues(dgvInstructionTestSequence.Rows[idx]);
        var modelTag = dgvInstructionTestSequence.Rows[idx].Tag;
        dgvInstructionTestSequence.Rows.RemoveAt(idx);
        dgvInstructionTestSequence.Rows.Insert(destIdx, rowValues);
        dgvInstructionTestSequence.Rows[destIdx].Tag = modelTag;
        RenumberInstructionTestOperationRows();
        SelectInstructionTestOperationRow(destIdx);
        SaveInstructionTestSlotFromGrid();
    }

    // -----------------------------------------------------------------------
    // 图形化编程 - 点位序列操作
    // -----------------------------------------------------------------------

    private void AddProgramPointRow()
    {
        // Passing the current count appends the point at the end.
        InsertProgramPointRow(dgvProgramPoints.Rows.Count);
    }

    // 在当前点位光标位置上方插入一个空白点位行
    private void InsertProgramPointAbove()
    {
        // Inserts above the current point, or appends when there is no current cell.
        var idx = dgvProgramPoints.CurrentCell?.RowIndex ?? dgvProgramPoints.Rows.Count;
        InsertProgramPointRow(idx);
    }

    private void InsertProgramPointRow(int rowIndex)
    {
        var insertIndex = Math.Max(0, Math.Min(rowIndex, dgvProgramPoints.Rows.Count));
        // A new point starts with two blank text cells and four zero values; its index cell is set
        // by the renumbering.
        dgvProgramPoints.Rows.Insert(insertIndex, new object[] { "", "", "0", "0", "0", "0" });
        RenumberProgramPointRows();
        SelectProgramPointRow(insertIndex);
    }

    private void DeleteSelectedProgramPoint()
    {
        if (dgvProgramPoints.Rows.Count == 0)
        {
            return;
        }

        // Rows are removed from the highest index down, so each removal leaves the indexes still
        // queued unchanged: selecting rows 1 and 3 removes 3 and then 1. The grid's new-row
        // placeholder is excluded.
        var rowIndexes = dgvProgramPoints.SelectedRows
            .Cast<DataGridViewRow>()
            .Where(row => !row.IsNewRow)
            .Select(row => row.Index)
            .OrderByDescending(rowIndex => rowIndex)
            .ToList();
        // When no whole row is selected, the row of the current cell is deleted instead.
        if (rowIndexes.Count == 0 && dgvProgramPoints.CurrentCell != null)
        {
            var currentRowIndex = dgvProgramPoints.CurrentCell.RowIndex;
            if (currentRowIndex >= 0 && currentRowIndex < dgvProgramPoints.Rows.Count)
            {
                rowIndexes.Add(currentRowIndex);
            }
        }

        if (rowIndexes.Count == 0)
        {
            return;
        }

        // The lowest index is taken before removal so the selection can return to where the
        // deleted block began.
        var firstDeletedRowIndex = rowIndexes.Min();
        // The flag stays set during removal and renumbering, and finally clears it even if a
        // removal throws.
        _programPointGridLoading = true;
        try
        {
            foreach (var rowIndex in rowIndexes)
            {
                dgvProgramPoints.Rows.RemoveAt(rowIndex);
            }

            RenumberProgramPointRows();
        }
        finally
        {
            _programPointGridLoading = false;
        }

        if (dgvProgramPoints.Rows.Count > 0)
        {
            // The target is clamped to the new last row: with 5 rows, deleting 3 and 4 leaves 3
            // rows and selects min(3, 2) = 2.
            SelectProgramPointRow(Math.Min(firstDeletedRowIndex, dgvProgramPoints.Rows.Count - 1));
        }

        SaveProgramPointsFromUi();
        UpdateProgramUsageMonitor();
    }

    private void RenumberProgramOperationRows()
    {
        for (var index = 0; index < dgvProgramSequence.Rows.Count; index++)
        {
            // The index column holds the zero-based position as invariant text.
            dgvProgramSequence.Rows[index].Cells[colProgramSeqIndex.Name].Value = index.ToString(CultureInfo.InvariantCulture);
        }
    }

    // 重算子程序测试序列表的"序号"列，保证序号始终等于行位置
    private void RenumberInstructionTestOperationRows()
    {
        if (dgvInstructionTestSequence == null)
        {
            return;
        }

        for (var index = 0; index < dgvInstructionTestSequence.Rows.Count; index++)
        {
            dgvInstructionTestSequence.Rows[index].Cells[colInstructionTestSeqIndex.Name].Value = index.ToString(CultureInfo.InvariantCulture);
        }
    }

    private void RenumberProgramPointRows()
    {
        for (var index = 0; index < dgvProgramPoints.Rows.Count; index++)
        {
            dgvProgramPoints.Rows[index].Cells[colProgramPointIndex.Name].Value = index.ToString();
        }
    }

    private void RefreshProgramOperationSummaries()
    {
        if (dgvProgramSequence == null)
        {
            return;
        }

        foreach (DataGridViewRow row in dgvProgramSequence.Rows)
        {
            // Rows without a model in Tag are skipped and keep their current summary.
            if (row.Tag is ProgramOperationRowModel model)
            {
                row.Cells[colProgramSeqSummary.Name].Value = BuildProgramOperationSummary(model);
            }
        }
    }

    private void RefreshInstructionTestOperationSummaries()
    {
        if (dgvInstructionTestSequence == null)
        {
            return;
        }

        foreach (DataGridViewRow row in dgvInstructionTestSequence.Rows)
        {
            if (row.Tag is ProgramOperationRowModel model)
            {
                row.Cells[colInstructionTestSeqSummary.Name].Value = BuildProgramOperationSummary(model);
            }
        }
    }

    private void SelectProgramOperationRow(int rowIndex)
    {
        if (rowIndex < 0 || rowIndex >= dgvProgramSequence.Rows.Count)
        {
            return;
        }

        dgvProgramSequence.ClearSelection();
        dgvProgramSequence.Rows[rowIndex].Selected = true;
        // The type cell becomes current, so the row is both highlighted and the target of keyboard
        // navigation.
        dgvProgramSequence.CurrentCell = dgvProgramSequence.Rows[rowIndex].Cells[colProgramSeqType.Name];
    }

    private void SelectInstructionTestOperationRow(int rowIndex)
    {
        if (dgvInstructionTestSequence == null || rowIndex < 0 || rowIndex >= dgvInstructionTestSequence.Rows.Count)
        {
            return;
        }

        dgvInstructionTestSequence.ClearSelection();
        dgvInstructionTestSequence.Rows[rowIndex].Selected = true;
        dgvInstructionTestSequence.CurrentCell = dgvInstructionTestSequence.Rows[rowIndex].Cells[colInstructionTestSeqType.Name];
    }

    private void SelectProgramPointRow(int rowIndex)
    {
        if (rowIndex < 0 || rowIndex >= dgvProgramPoints.Rows.Count)
        {
            return;
        }

        dgvProgramPoints.ClearSelection();
        dgvProgramPoints.Rows[rowIndex].Selected = true;
        // Focus goes to the X cell, so the user can start typing coordinates straight away.
        dgvProgramPoints.CurrentCell = dgvProgramPoints.Rows[rowIndex].Cells[colProgramPointX.Name];
    }

    private void RefreshProgramParamGrid()
    {
        if (_programUiLoading)
        {
            // 加载期间 CurrentCellChanged 事件可能触发，避免写入未初始化的 UI 状态
            return;
        }

        // 先把当前页编辑的参数写回选中指令的 Tag，再切换目标行
        SyncProgramParamsFromGrid();
        // The flag marks the clear-and-rebuild period, and finally resets it and updates the title
        // on every path, including the early returns inside try.
        _programParamGridRefreshing = true;
        try
        {
            // Clearing first means that when no valid row is current, the grid is left empty.
            dgvProgramParams.Rows.Clear();
            if (dgvProgramSequence.CurrentCell == null)
            {
                _programParamSourceRowIndex = -1;
                return;
            }

            var idx = dgvProgramSequence.CurrentCell.RowIndex;
            if (idx < 0 || idx >= dgvProgramSequence.Rows.Count)
            {
                _programParamSourceRowIndex = -1;
                return;
            }

            // Records which step these parameter rows came from, so later syncs go back to that
            // row.
            _programParamSourceRowIndex = idx;
            var model = GetProgramOperationModel(dgvProgramSequence.Rows[idx]);
            AddProgramParamRowsForModel(model);
        }
        finally
        {
            _programParamGridRefreshing = false;
            UpdateProgramParameterTitle();
        }
    }
}
