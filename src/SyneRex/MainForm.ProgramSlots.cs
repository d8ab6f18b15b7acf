/*
 * Manages the task program slots in the main form. It builds and positions each slot's selector
 * radio button and its name and status labels. It moves sequence, parameter and point grid
 * contents into and out of the `_programSlots` array as slots are switched, and keeps the separate
 * instruction-test grid in step with the test slot's model. It also works out slot names, state
 * texts and colors, and fills in the display-name configuration defaults. `_activeProgramIndex`
 * and `_editingFunctionId` decide where a save writes. The loading flags are raised while grids
 * are filled, so their edit paths do not write half-filled grids back into the models.
 */
#pragma warning disable CS8602, CS8604, CS8618

using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics.CodeAnalysis;
using System.Drawing;
using System.Drawing.Printing;
using System.Globalization;
using System.IO.Ports;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;
using OpenCvSharp;
using Point = System.Drawing.Point;
using Size = System.Drawing.Size;
using Dalbezo.Data;
using Microsoft.Win32;
using Npgsql;

namespace SyneRex;

public partial class MainForm : Form
{
    /// <summary>
    /// Creates a name label and a status label for every selector radio button that exists. An
    /// index is skipped once its status label is set, so calling this again adds no duplicates. The
    /// 58x14 size is only provisional; `LayoutProgramSlotSelectorVisuals` later sets the final size
    /// and position of each label.
    /// </summary>
    private void EnsureProgramSlotSelectorLabels()
    {
        if (groupBoxSelectProgram is null)
        {
            return;
        }

        // The loop runs over `_programSelectors.Length`, so all three parallel arrays must be at
        // least that long.
        for (var index = 0; index < _programSelectors.Length; index++)
        {
            if (_programSelectors[index] is null || _programSelectorStatusLabels[index] is not null)
            {
                continue;
            }

            var nameLabel = new Label
            {
                Name = $"lblProgramSlotName{index}",
                AutoSize = false,
                Size = new Size(58, 14),
                TextAlign = ContentAlignment.MiddleCenter,
                Font = new Font(Font.FontFamily, 8.0f, FontStyle.Regular),
                Text = GetDefaultProgramSlotDisplayName(index),
                ForeColor = SystemColors.ControlText,
                Tag = index
            };
            var statusLabel = new Label
            {
                Name = $"lblProgramSlotStatus{index}",
                AutoSize = false,
                Size = new Size(58, 14),
                TextAlign = ContentAlignment.MiddleCenter,
                Font = new Font(Font.FontFamily, 8.0f, FontStyle.Regular),
                Text = GetProgramSlotUiStateText(ProgramSlotUiState.Empty),
                ForeColor = ProgramSlotEmptyColor
            };
            _programSelectorNameLabels[index] = nameLabel;
            _programSelectorStatusLabels[index] = statusLabel;
            groupBoxSelectProgram.Controls.Add(nameLabel);
            groupBoxSelectProgram.Controls.Add(statusLabel);
            nameLabel.BringToFront();
            statusLabel.BringToFront();
        }
    }

    /// <summary>
    /// Splits the group box's inner width into 11 equal cells and stacks, in each cell, the radio
    /// button (top 18), the name label (top 38) and the bordered status label (top 59). A slot
    /// whose selector or either label is null is skipped without moving anything.
    /// </summary>
    private void LayoutProgramSlotSelectorVisuals()
    {
        if (groupBoxSelectProgram is null)
        {
            return;
        }

        // The 8 px margin on each side is removed first. A width of 11 or less would give cells
        // under one pixel wide, so layout is skipped.
        var innerWidth = groupBoxSelectProgram.ClientSize.Width - 16;
        if (innerWidth <= 11)
        {
            return;
        }

        var cellWidth = innerWidth / 11d;
        for (int index = 0; index < ProgramSlotCount; index++)
        {
            RadioButton? selector = _programSelectors[index];
            Label? nameLabel = _programSelectorNameLabels[index];
            Label? statusLabel = _programSelectorStatusLabels[index];

            if (selector is null || nameLabel is null || statusLabel is null)
            {
                continue;
            }

            // Cell edges are rounded from the fractional cell width separately for each edge, so
            // rounding error does not add up across the row. For example, a client width of 676
            // gives an inner width of 660 and a cell width of 60. Slot 3 then spans from left 188
            // to right 248, and its labels start at 192 and are 52 wide.
            var left = 8 + (int)Math.Round(index * cellWidth, MidpointRounding.AwayFromZero);
            // The last cell (index 10) ends at the box's right margin rather than at a computed
            // edge, so it takes up any pixels left over from rounding.
            var right = index == 10
                ? groupBoxSelectProgram.ClientSize.Width - 8
                : 8 + (int)Math.Round((index + 1) * cellWidth, MidpointRounding.AwayFromZero);
            var cellWidthInt = Math.Max(1, right - left);

            selector.AutoSize = true;
            // The test slot shows a short localized caption; every other slot shows its index as
            // an invariant-culture number.
            selector.Text = IsProgramTestSlot(index) ? T("Program.InstructionTestShort") : index.ToString(CultureInfo.InvariantCulture);
            // The radio button is centred in its cell from its preferred width. When the button is
            // wider than the cell, the offset is clamped to 0 so it starts at the cell's left
            // edge.
            selector.Location = new Point(left + Math.Max(0, (cellWidthInt - selector.PreferredSize.Width) / 2), 18);
            var labelLeft = left + 4;
            var labelWidth = Math.Max(1, cellWidthInt - 8);
            nameLabel.Location = new Point(labelLeft, 38);
            nameLabel.Size = new Size(labelWidth, 17);
            statusLabel.Location = new Point(labelLeft, 59);
            statusLabel.Size = new Size(labelWidth, 20);
            statusLabel.BorderStyle = BorderStyle.FixedSingle;
        }
    }

    /// <summary>
    /// Ignores out-of-range indexes and the slot already active. The order matters: saving must
    /// come first, because `LoadProgramSlotIntoUi` clears the grids and replaces
    /// `_activeProgramIndex`. Loading first would lose the current edits or store them under the
    /// new slot.
    /// </summary>
    private void SwitchActiveProgramSlot(int newIndex)
    {
        if (newIndex < 0 || newIndex >= ProgramSlotCount || newIndex == _activeProgramIndex)
        {
            return;
        }

        SaveActiveProgramSlotFromUi();
        LoadProgramSlotIntoUi(newIndex);
    }

    /// <summary>
    /// Makes the test slot the active slot, saving the current slot only when a different slot was
    /// active. It then checks the test slot's selector and unchecks the rest. When asked, it also
    /// brings the program editor tab to the front.
    /// </summary>
    private void ActivateProgramTestSlot(bool showProgramEditor)
    {
        if (_activeProgramIndex != ProgramTestSlotIndex)
        {
            SaveActiveProgramSlotFromUi();
            LoadProgramSlotIntoUi(ProgramTestSlotIndex);
        }

        // `_programSlotSwitching` stays true only while the `Checked` values are being set here,
        // so code that reads the flag can tell these changes apart from user clicks.
        _programSlotSwitching = true;
        for (var index = 0; index < ProgramSlotCount; index++)
        {
            if (_programSelectors[index] is not null)
            {
                _programSelectors[index].Checked = index == ProgramTestSlotIndex;
                UpdateProgramSlotSelectorEmphasis(index);
            }
        }
        _programSlotSwitching = false;

        if (showProgramEditor && tabMain is not null && tabpageProgram is not null)
        {
            tabMain.SelectedTab = tabpageProgram;
        }
    }

    /// <summary>
    /// Handles the instruction-test grid outside the program editor. The grid's rows are first
    /// written into the test slot's model. If the test slot was already active,
    /// `ActivateProgramTestSlot` does not reload it, so the editor is reloaded here to show the
    /// edits just saved. Otherwise the activation itself loads the updated model.
    /// </summary>
    private void ActivateProgramTestSlotFromMonitorGrid()
    {
        var wasActiveFromProgram = _activeProgramIndex == ProgramTestSlotIndex;
        SaveInstructionTestSlotFromGrid();
        ActivateProgramTestSlot(false);
        if (wasActiveFromProgram)
        {
            LoadProgramSlotIntoUi(ProgramTestSlotIndex);
        }
    }

    /// <summary>
    /// Looks only at indexes below `SystemProgramSlotCount`, while `IsAnyProgramSlotActive` looks
    /// at every slot, the test slot included.
    /// </summary>
    private bool IsAnySystemProgramActive()
    {
        for (var index = 0; index < SystemProgramSlotCount; index++)
        {
            if (IsProgramSlotActive(index))
            {
                return true;
            }
        }

        return false;
    }

    private bool IsAnyProgramSlotActive()
    {
        for (var index = 0; index < ProgramSlotCount; index++)
        {
            if (IsProgramSlotActive(index))
            {
                return true;
            }
        }

        return false;
    }

    private bool IsProgramTestActive()
    {
        return IsProgramSlotActive(ProgramTestSlotIndex);
    }

    /// <summary>
    /// A slot counts as active while it is Running or Paused; Done, Error, Stopped and Empty do not
    /// count. An index out of range returns false instead of throwing.
    /// </summary>
    private bool IsProgramSlotActive(int slotIndex)
    {
        return slotIndex >= 0 && slotIndex < ProgramSlotCount &&
               (_programSlotUiStates[slotIndex] == ProgramSlotUiState.Running ||
                _programSlotUiStates[slotIndex] == ProgramSlotUiState.Paused);
    }

    /// <summary>
    /// Writes the editor's contents back into the active slot. Pending cell edits are committed
    /// first so that values still being typed are included.
    /// </summary>
    private void SaveActiveProgramSlotFromUi()
    {
        CommitProgramEditorEdits();
        SyncProgramParamsFromGrid();
        // When a function is being edited, the sequence grid holds that function's operations, not
        // the slot's. Only that function's `Operations` list is rebuilt, and the method returns
        // before the slot-level operations or the points are touched.
        if (_editingFunctionId >= 0)
        {
            var editingFunction = GetEditingFunction();
            if (editingFunction is not null)
            {
                editingFunction.Operations.Clear();
                foreach (DataGridViewRow row in dgvProgramSequence.Rows)
                {
                    if (row.IsNewRow)
                    {
                        continue;
                    }

                    var model = GetProgramOperationModel(row);
                    editingFunction.Operations.Add(CloneProgramOperationModel(model));
                }
            }

            UpdateProgramSlotUiStateFromContent(_activeProgramIndex);
            UpdateProgramUsageMonitor();
            return;
        }

        // Otherwise a new slot model is built with its functions carried over through
        // `CloneProgramFunctionModel` and its name kept. Its operations are rebuilt from the grid
        // rows, skipping the new-row placeholder. It then replaces the array entry.
        var slot = new ProgramSlotModel
        {
            Functions = _programSlots[_activeProgramIndex].Functions.Select(CloneProgramFunctionModel).ToList()
        };
        slot.Name = _programSlots[_activeProgramIndex].Name;

        foreach (DataGridViewRow row in dgvProgramSequence.Rows)
        {
            if (row.IsNewRow)
            {
                continue;
            }

            var model = GetProgramOperationModel(row);
            slot.Operations.Add(CloneProgramOperationModel(model));
        }

        // Points are saved into the form-wide `_programPoints` list, not into the slot model.
        SaveProgramPointsFromUi();

        // The model is normalized before it is stored, and `UpdateProgramSlotUiStateFromContent`
        // then runs on the stored slot.
        NormalizeProgramSlotModel(slot);
        _programSlots[_activeProgramIndex] = slot;
        UpdateProgramSlotUiStateFromContent(_activeProgramIndex);
        UpdateProgramUsageMonitor();
    }

    /// <summary>
    /// Rebuilds `_programPoints` from the point grid's rows. Label, X, Y, Z and R are taken from
    /// the cells by column name, and the numbers go through `ParseProgramPointCell`. While the grid
    /// is being filled this does nothing, because a partly filled grid would otherwise overwrite
    /// the list and drop the points not yet added.
    /// </summary>
    private void SaveProgramPointsFromUi()
    {
        if (_programPointGridLoading)
        {
            return;
        }

        _programPoints.Clear();
        foreach (DataGridViewRow row in dgvProgramPoints.Rows)
        {
            if (row.IsNewRow)
            {
                continue;
            }

            _programPoints.Add(new ProgramPointFileItem
            {
                Label = Convert.ToString(row.Cells[colProgramPointLabel.Name].Value, CultureInfo.InvariantCulture) ?? string.Empty,
                X = ParseProgramPointCell(row.Cells[colProgramPointX.Name].Value),
                Y = ParseProgramPointCell(row.Cells[colProgramPointY.Name].Value),
                Z = ParseProgramPointCell(row.Cells[colProgramPointZ.Name].Value),
                R = ParseProgramPointCell(row.Cells[colProgramPointR.Name].Value)
            });
        }
    }

    /// <summary>
    /// Replaces the point list with entries built from the given items; null input leaves the list
    /// empty.
    /// </summary>
    private void ReplaceProgramPoints(IEnumerable<ProgramPointFileItem>? points)
    {
        _programPoints.Clear();
        // The recorded label-mismatch row indexes refer to the old list, so they are cleared along
        // with it.
        _programPointLabelMismatchRows.Clear();
        if (points is null)
        {
            return;
        }

        foreach (var item in points)
        {
            _programPoints.Add(new ProgramPointFileItem
            {
                Label = item.Label ?? string.Empty,
                X = item.X,
                Y = item.Y,
                Z = item.Z,
                R = item.R
            });
        }
    }

    /// <summary>
    /// Fills the point grid from `_programPoints` with `_programPointGridLoading` raised. Without
    /// the flag, each added row's edit events would call `SaveProgramPointsFromUi` and cut the list
    /// down while it is still being read.
    /// </summary>
    private void LoadProgramPointsIntoUi()
    {
        _programPointGridLoading = true;
        try
        {
            dgvProgramPoints.Rows.Clear();
            foreach (var point in _programPoints)
            {
                // Columns are label, an empty second cell, then X, Y, Z and R as invariant-culture
                // text. `RenumberProgramPointRows` runs after the loop to fill in the rows'
                // numbering.
                dgvProgramPoints.Rows.Add(
                    point.Label ?? string.Empty,
                    string.Empty,
                    point.X.ToString(CultureInfo.InvariantCulture),
                    point.Y.ToString(CultureInfo.InvariantCulture),
                    point.Z.ToString(CultureInfo.InvariantCulture),
                    point.R.ToString(CultureInfo.InvariantCulture));
            }
            RenumberProgramPointRows();
            ApplyProgramPointLabelMismatchStyles();
        }
        finally
        {
            // Clearing the flag in `finally` keeps an exception during loading from leaving it
            // set, which would block every later point save.
            _programPointGridLoading = false;
        }
        // The usage monitor is updated only after the flag is cleared.
        UpdateProgramUsageMonitor();
    }

    /// <summary>
    /// Runs after the user edits the point grid. It saves the grid into `_programPoints` unless a
    /// load is filling the grid.
    /// </summary>
    private void OnProgramPointsEdited()
    {
        if (_programPointGridLoading)
        {
            return;
        }

        SaveProgramPointsFromUi();
        // The usage monitor commits the grid's edit, on which Mono raises CellValueChanged again;
        // the flag keeps that from coming back here without end.
        _programPointGridLoading = true;
        try
        {
            UpdateProgramUsageMonitor();
        }
        finally
        {
            _programPointGridLoading = false;
        }
    }

    /// <summary>
    /// Pushes any pending edit in the parameter, sequence and point grids into their cells. It then
    /// calls `Form.Validate` so the focused control's validation also runs before the values are
    /// read.
    /// </summary>
    private void CommitProgramEditorEdits()
    {
        CommitProgramGridEdit(dgvProgramParams);
        CommitProgramGridEdit(dgvProgramSequence);
        CommitProgramGridEdit(dgvProgramPoints);
        Validate();
    }

    /// <summary>
    /// Null-tolerant. `CommitEdit` stores a dirty cell's value without leaving edit mode. `EndEdit`
    /// then closes the editor for a cell still in edit mode; either step is skipped when it is not
    /// needed.
    /// </summary>
    private static void CommitProgramGridEdit(DataGridView grid)
    {
        if (grid is null)
        {
            return;
        }

        if (grid.IsCurrentCellDirty)
        {
            grid.CommitEdit(DataGridViewDataErrorContexts.Commit);
        }

        if (grid.IsCurrentCellInEditMode)
        {
            grid.EndEdit(DataGridViewDataErrorContexts.Commit);
        }
    }

    /// <summary>
    /// Shows the given slot in the editor. The operation selection is remembered before the grids
    /// are cleared and restored once loading ends.
    /// </summary>
    private void LoadProgramSlotIntoUi(int slotIndex)
    {
        RememberProgramOperationSelection();
        _programUiLoading = true;
        try
        {
            _activeProgramIndex = slotIndex;
            // Resets `_editingFunctionId` to -1, so after a load the sequence grid always shows
            // the slot's own operations and no function is open for editing.
            _editingFunctionId = -1;
            // Row-index fields are reset to -1 because the rows they referred to are about to be
            // removed.
            _programSelectionContext = (slotIndex, -1);
            _programParamSourceRowIndex = -1;
            _highlightedProgramRowIndex = -1;
            dgvProgramSequence.Rows.Clear();
            dgvProgramParams.Rows.Clear();

            var slot = _programSlots[slotIndex];
            NormalizeProgramSlotModel(slot);
            foreach (var operation in slot.Operations)
            {
                // Each operation is appended at the current row count, so the grid keeps the
                // model's order.
                InsertProgramOperationRow(dgvProgramSequence.Rows.Count, CloneProgramOperationModel(operation), false);
            }
            LoadProgramPointsIntoUi();

            RenumberProgramOperationRows();
            ApplyProgramLabelMismatchStyles(slotIndex);
            ApplyProgramExecutionRowHighlight();
        }
        finally
        {
            // `_programUiLoading` is cleared in `finally`. The steps after it (selection restore,
            // titles, filter, state, usage monitor) therefore run with the flag off.
            _programUiLoading = false;
        }

        RestoreProgramOperationSelection();
        UpdateProgramGroupTitles();
        ApplyOperationGroupFilter();
        ApplyProgramSlotUiState(slotIndex);
        UpdateProgramUsageMonitor();
    }

    /// <summary>
    /// Colors a sequence row's label cell with `LabelMismatchColor` when its grid row index is
    /// listed for this slot in `_programLabelMismatchRowsBySlot`. When the slot has no entry,
    /// `rows` stays null and every label is reset to the normal text color.
    /// </summary>
    private void ApplyProgramLabelMismatchStyles(int slotIndex)
    {
        _programLabelMismatchRowsBySlot.TryGetValue(slotIndex, out var rows);
        for (var index = 0; index < dgvProgramSequence.Rows.Count; index++)
        {
            var row = dgvProgramSequence.Rows[index];
            if (row.IsNewRow)
            {
                continue;
            }

            row.Cells[colProgramSeqLabel.Name].Style.ForeColor = rows is not null && rows.Contains(index)
                ? LabelMismatchColor
                : SystemColors.WindowText;
        }
    }

    /// <summary>
    /// Same styling for the point grid, based on the row indexes in
    /// `_programPointLabelMismatchRows`; `ReplaceProgramPoints` clears these when the point list
    /// changes.
    /// </summary>
    private void ApplyProgramPointLabelMismatchStyles()
    {
        for (var index = 0; index < dgvProgramPoints.Rows.Count; index++)
        {
            var row = dgvProgramPoints.Rows[index];
            if (row.IsNewRow)
            {
                continue;
            }

            row.Cells[colProgramPointLabel.Name].Style.ForeColor = _programPointLabelMismatchRows.Contains(index)
                ? LabelMismatchColor
                : SystemColors.WindowText;
        }
    }

    /// <summary>
    /// Fills the instruction-test grid from the test slot's model, with
    /// `_instructionTestGridLoading` raised so `SaveInstructionTestSlotFromGrid` ignores the
    /// partial grid. Afterwards the first row is selected when there is one, and an empty grid is
    /// left with no selection.
    /// </summary>
    private void LoadInstructionTestSlotIntoGrid()
    {
        if (dgvInstructionTestSequence is null)
        {
            return;
        }

        _instructionTestGridLoading = true;
        try
        {
            _highlightedInstructionTestRowIndex = -1;
            dgvInstructionTestSequence.Rows.Clear();

            var slot = _programSlots[ProgramTestSlotIndex];
            NormalizeProgramSlotModel(slot);
            foreach (var operation in slot.Operations)
            {
                InsertInstructionTestOperationRow(dgvInstructionTestSequence.Rows.Count, CloneProgramOperationModel(operation), false);
            }

            RenumberInstructionTestOperationRows();
            ApplyInstructionTestExecutionRowHighlight();
        }
        finally
        {
            _instructionTestGridLoading = false;
        }

        if (dgvInstructionTestSequence.Rows.Count > 0)
        {
            SelectInstructionTestOperationRow(0);
        }
    }

    /// <summary>
    /// Writes the instruction-test grid back into the test slot. Nothing happens while the grid is
    /// missing or still loading. The slot's name and functions are carried over and only its
    /// operations are rebuilt from the rows. The new model then replaces the array entry, and state
    /// and usage are updated.
    /// </summary>
    private void SaveInstructionTestSlotFromGrid()
    {
        if (dgvInstructionTestSequence is null || _instructionTestGridLoading)
        {
            return;
        }

        CommitProgramGridEdit(dgvInstructionTestSequence);
        var slot = new ProgramSlotModel
        {
            Name = _programSlots[ProgramTestSlotIndex].Name,
            Functions = _programSlots[ProgramTestSlotIndex].Functions.Select(CloneProgramFunctionModel).ToList()
        };
        foreach (DataGridViewRow row in dgvInstructionTestSequence.Rows)
        {
            if (!row.IsNewRow)
            {
                slot.Operations.Add(CloneProgramOperationModel(GetInstructionTestOperationModel(row)));
            }
        }

        NormalizeProgramSlotModel(slot);
        _programSlots[ProgramTestSlotIndex] = slot;
        UpdateProgramSlotUiStateFromContent(ProgramTestSlotIndex);
        UpdateProgramUsageMonitor();
    }

    /// <summary>
    /// Builds the current title: the slot name alone, or "slot / function" while a function is
    /// being edited. It passes that title to the task editor window when one exists and into the
    /// sequence group's localized format text. The other group titles are reset to their localized
    /// fixed texts.
    /// </summary>
    private void UpdateProgramGroupTitles()
    {
        var slotName = GetProgramSlotDisplayName(_activeProgramIndex);
        var currentFunction = GetEditingFunction();
        var taskTitle = currentFunction is null
            ? slotName
            : $"{slotName} / {GetProgramFunctionDisplayName(currentFunction.FunctionId, currentFunction)}";
        _taskEditorWindow?.SetCurrentTaskName(taskTitle);
        groupBoxSelectProgram.Text = T("Program.SelectTitle");
        groupBoxProgramSequence.Text = string.Format(CultureInfo.InvariantCulture, T("Program.Group.SequenceFormat"), taskTitle);
        UpdateProgramParameterTitle();
        groupBoxProgramPoints.Text = T("Program.Group.PointMatrix");
    }

    /// <summary>
    /// Rewrites every row in both operation grids from the row's own normalized model, then
    /// refreshes the parameter grid. No rows are added, removed or reordered.
    /// </summary>
    private void RefreshProgramOperationDisplayTexts()
    {
        foreach (DataGridViewRow row in dgvProgramSequence.Rows)
        {
            if (row.IsNewRow)
            {
                continue;
            }

            var model = GetProgramOperationModel(row);
            NormalizeProgramOperationModel(model);
            UpdateProgramOperationRowFromModel(row, model);
        }

        if (dgvInstructionTestSequence is not null)
        {
            foreach (DataGridViewRow row in dgvInstructionTestSequence.Rows)
            {
                if (row.IsNewRow)
                {
                    continue;
                }

                var model = GetInstructionTestOperationModel(row);
                NormalizeProgramOperationModel(model);
                UpdateInstructionTestOperationRowFromModel(row, model);
            }
        }
        RefreshProgramParamGrid();
    }

    /// <summary>
    /// A slot is empty when it is null, has no operations after normalizing, or its first operation
    /// is an END of any case. Note that this normalizes the slot passed in.
    /// </summary>
    private static bool IsProgramSlotEmpty(ProgramSlotModel? slot)
    {
        if (slot is null)
        {
            return true;
        }

        NormalizeProgramSlotModel(slot);
        if (slot.Operations.Count == 0)
        {
            return true;
        }

        return string.Equals(slot.Operations[0].Type, "END", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Maps a slot state to its localized status text. Any value not listed falls back to the
    /// Stopped text.
    /// </summary>
    private string GetProgramSlotUiStateText(ProgramSlotUiState state)
    {
        return state switch
        {
            ProgramSlotUiState.Empty => T("ProgramSlot.State.Empty"),
            ProgramSlotUiState.Stopped => T("ProgramSlot.State.Stopped"),
            ProgramSlotUiState.Running => T("ProgramSlot.State.Running"),
            ProgramSlotUiState.Paused => T("ProgramSlot.State.Paused"),
            ProgramSlotUiState.Done => T("ProgramSlot.State.Done"),
            ProgramSlotUiState.Error => T("ProgramSlot.State.Error"),
            _ => T("ProgramSlot.State.Stopped")
        };
    }

    /// <summary>
    /// Foreground color for a state. Values not listed get the Stopped color, matching the text
    /// fallback.
    /// </summary>
    private static Color GetProgramSlotUiStateColor(ProgramSlotUiState state)
    {
        return state switch
        {
            ProgramSlotUiState.Empty => ProgramSlotEmptyColor,
            ProgramSlotUiState.Stopped => ProgramSlotStoppedColor,
            ProgramSlotUiState.Running => ProgramSlotRunningColor,
            ProgramSlotUiState.Paused => ProgramSlotPausedColor,
            ProgramSlotUiState.Done => ProgramSlotDoneColor,
            ProgramSlotUiState.Error => ProgramSlotErrorColor,
            _ => ProgramSlotStoppedColor
        };
    }

    /// <summary>
    /// Light background tint for each state. Values not listed get the same tint as Stopped.
    /// </summary>
    private static Color GetProgramSlotUiStateBackColor(ProgramSlotUiState state)
    {
        return state switch
        {
            ProgramSlotUiState.Empty => Color.FromArgb(255, 240, 255),
            ProgramSlotUiState.Stopped => Color.FromArgb(242, 244, 247),
            ProgramSlotUiState.Running => Color.FromArgb(255, 232, 232),
            ProgramSlotUiState.Paused => Color.FromArgb(255, 244, 224),
            ProgramSlotUiState.Done => Color.FromArgb(232, 240, 255),
            ProgramSlotUiState.Error => Color.FromArgb(255, 224, 224),
            _ => Color.FromArgb(242, 244, 247)
        };
    }

    /// <summary>
    /// Picks the name shown for a slot in this order: empty text for an out-of-range index, the
    /// localized test name for the test slot, then a non-blank name from the display dictionary.
    /// After that comes the slot's stored name, unless it is blank or one of the default patterns.
    /// For example, a slot 3 stored as "Task 3" shows the localized default rather than the literal
    /// text.
    /// </summary>
    private string GetProgramSlotDisplayName(int slotIndex)
    {
        if (slotIndex < 0 || slotIndex >= ProgramSlotCount)
        {
            return string.Empty;
        }

        if (IsProgramTestSlot(slotIndex))
        {
            return T("Program.InstructionTest");
        }

        var dictionaryName = GetProgramDisplayDictionaryName(slotIndex);
        if (!string.IsNullOrWhiteSpace(dictionaryName))
        {
            return dictionaryName;
        }

        var name = _programSlots[slotIndex].Name;
        return string.IsNullOrWhiteSpace(name) || IsDefaultProgramSlotDisplayName(slotIndex, name)
            ? GetDefaultProgramSlotDisplayName(slotIndex)
            : name.Trim();
    }

    /// <summary>
    /// Localized key text: the test slot's name, or the program format text filled with the slot
    /// index using invariant formatting.
    /// </summary>
    private string GetProgramSlotKeyText(int slotIndex)
    {
        return IsProgramTestSlot(slotIndex)
            ? T("Program.InstructionTest")
            : string.Format(CultureInfo.InvariantCulture, T("DisplayNames.ProgramFormat"), slotIndex);
    }

    private string GetDefaultProgramSlotDisplayName(int slotIndex)
    {
        return GetProgramSlotKeyText(slotIndex);
    }

    /// <summary>
    /// Fixed, non-localized default names written into slot models, as opposed to the localized
    /// texts shown in the interface.
    /// </summary>
    private static string GetDefaultProgramSlotName(int slotIndex)
    {
        return IsProgramTestSlot(slotIndex) ? "指令测试" : $"任务{slotIndex}";
    }

    /// <summary>
    /// Treats a name as a default when it is blank after trimming or matches one of the patterns
    /// built from the slot number. The Chinese patterns compare exactly; the English ones ignore
    /// case. For slot 2, "program 2" matches, while "Program 02" does not, because the number is
    /// compared as text.
    /// </summary>
    private static bool IsDefaultProgramSlotDisplayName(int slotIndex, string name)
    {
        var trimmed = (name ?? string.Empty).Trim();
        return trimmed.Length == 0 ||
               string.Equals(trimmed, $"任务{slotIndex}", StringComparison.Ordinal) ||
               string.Equals(trimmed, $"程序{slotIndex}", StringComparison.Ordinal) ||
               string.Equals(trimmed, $"Task {slotIndex}", StringComparison.OrdinalIgnoreCase) ||
               string.Equals(trimmed, $"Program {slotIndex}", StringComparison.OrdinalIgnoreCase) ||
               string.Equals(trimmed, $"Task{slotIndex}", StringComparison.OrdinalIgnoreCase) ||
               string.Equals(trimmed, $"Program{slotIndex}", StringComparison.OrdinalIgnoreCase);
    }

    private static bool IsProgramTestSlot(int slotIndex)
    {
        return slotIndex == ProgramTestSlotIndex;
    }

    /// <summary>
    /// Formats the same text as `GetProgramSlotKeyText`.
    /// </summary>
    private string GetProgramSlotStatusName(int slotIndex)
    {
        return IsProgramTestSlot(slotIndex)
            ? T("Program.InstructionTest")
            : string.Format(CultureInfo.InvariantCulture, T("DisplayNames.ProgramFormat"), slotIndex);
    }

    /// <summary>
    /// The test slot always gets its fixed default name, whatever is passed in. Other slots keep
    /// the trimmed name, or get the default when it is null or blank.
    /// </summary>
    private static string NormalizeProgramSlotName(int slotIndex, string? name)
    {
        if (IsProgramTestSlot(slotIndex))
        {
            return GetDefaultProgramSlotName(slotIndex);
        }

        var trimmed = (name ?? string.Empty).Trim();
        return string.IsNullOrWhiteSpace(trimmed) ? GetDefaultProgramSlotName(slotIndex) : trimmed;
    }

    /// <summary>
    /// Makes sure every display-name dictionary exists and holds an entry for each expected key.
    /// New dictionaries ignore key case, so "x0" and "X0" are one entry.
    /// </summary>
    private static void EnsureDisplayNameDefaults(DisplayNameConfig config)
    {
        // Which English dictionaries were missing must be recorded before the `??=` lines below,
        // since none is null after them. Only those missing ones are then seeded from the Chinese
        // dictionary via `CopyLegacyEnglishDisplayNames`.
        var xEnUsesDefaults = config.XEn is null;
        var yEnUsesDefaults = config.YEn is null;
        var mEnUsesDefaults = config.MEn is null;
        var uartEnUsesDefaults = config.UARTEn is null;
        var programsEnUsesDefaults = config.ProgramsEn is null;
        var variablesEnUsesDefaults = config.VariablesEn is null;

        config.X ??= new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        config.Y ??= new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        config.M ??= new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        config.UART ??= new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        config.Programs ??= new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        config.Variables ??= new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        config.XEn ??= new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        config.YEn ??= new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        config.MEn ??= new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        config.UARTEn ??= new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        config.ProgramsEn ??= new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        config.VariablesEn ??= new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        config.ErrorCodes ??= new Dictionary<string, LocalizedErrorText>(StringComparer.OrdinalIgnoreCase);

        if (xEnUsesDefaults)
        {
            CopyLegacyEnglishDisplayNames(config.X, config.XEn);
        }
        if (yEnUsesDefaults)
        {
            CopyLegacyEnglishDisplayNames(config.Y, config.YEn);
        }
        if (mEnUsesDefaults)
        {
            CopyLegacyEnglishDisplayNames(config.M, config.MEn);
        }
        if (uartEnUsesDefaults)
        {
            CopyLegacyEnglishDisplayNames(config.UART, config.UARTEn);
        }
        if (programsEnUsesDefaults)
        {
            CopyLegacyEnglishDisplayNames(config.Programs, config.ProgramsEn);
        }
        if (variablesEnUsesDefaults)
        {
            CopyLegacyEnglishDisplayNames(config.Variables, config.VariablesEn);
        }

        // `TryAdd` only fills missing keys, so names already configured are kept. The key counts
        // come from `DisplayXNameCount`, a fixed 32 for Y, `DisplayMotorNameCount`,
        // `ProgramSlotCount` and `ProgramVariableCount`.
        for (var i = 0; i < DisplayXNameCount; i++)
        {
            config.X.TryAdd($"X{i}", string.Empty);
            config.XEn.TryAdd($"X{i}", string.Empty);
        }
        for (var i = 0; i < 32; i++)
        {
            config.Y.TryAdd($"Y{i}", string.Empty);
            config.YEn.TryAdd($"Y{i}", string.Empty);
        }
        for (var i = 0; i < DisplayMotorNameCount; i++)
        {
            config.M.TryAdd($"M{i}", string.Empty);
            config.MEn.TryAdd($"M{i}", string.Empty);
        }
        // Serial-port entries are seeded with their names from `CommPortCustomNames` rather than
        // empty text.
        foreach (var port in CommPortCustomNames)
        {
            config.UART.TryAdd(GetCommPortKey(port.Key), port.Value);
            config.UARTEn.TryAdd(GetCommPortKey(port.Key), port.Value);
        }
        for (var i = 0; i < ProgramSlotCount; i++)
        {
            config.Programs.TryAdd($"Program{i}", string.Empty);
            config.ProgramsEn.TryAdd($"Program{i}", string.Empty);
        }
        for (var i = 0; i < ProgramVariableCount; i++)
        {
            config.Variables.TryAdd($"Variable{i}", string.Empty);
            config.VariablesEn.TryAdd($"Variable{i}", string.Empty);
        }
        // The motion-mode variable's names are assigned, not added, so any configured name for
        // that variable is replaced in both languages on every call.
        config.Variables[$"Variable{ProgramMotionModeVariableIndex}"] = "运动模式（0-系统启动，1-S 单动，2-C 连动）";
        config.VariablesEn[$"Variable{ProgramMotionModeVariableIndex}"] = "Motion mode (0-System, 1-S Single, 2-C Continuous)";

        // Error codes are normalized first. The three built-in codes are then added only when
        // missing, so a configured text for one of them wins.
        NormalizeErrorCodeDefinitions(config);
        config.ErrorCodes.TryAdd(FormatErrorCodeKey(ERROR_CODE_PROGRAM_EXECUTION), new LocalizedErrorText { Zh = "任务执行错误", En = "Task execution error" });
        config.ErrorCodes.TryAdd(FormatErrorCodeKey(ERROR_CODE_MOTION_LIMIT), new LocalizedErrorText { Zh = "运动超出轴范围", En = "Motion exceeded an axis limit" });
        config.ErrorCodes.TryAdd(FormatErrorCodeKey(ERROR_CODE_COUNTER_FLASH), new LocalizedErrorText { Zh = "计数器存储错误", En = "Counter storage error" });
    }

    /// <summary>
    /// Turns a code into the error dictionary's key as plain invariant digits; for example, 1234
    /// becomes "1234" with no group separators.
    /// </summary>
    private static string FormatErrorCodeKey(ushort code)
    {
        return code.ToString(CultureInfo.InvariantCulture);
    }
}
