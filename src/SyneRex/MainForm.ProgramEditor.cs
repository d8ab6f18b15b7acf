/*
 * Sets up the program-editor tab and the system-monitor grids. InitProgramTabUi configures the
 * sequence, point and parameter grids and wires their events, so that any edit, row addition or
 * row removal reaches OnFunctionEditorProgramChanged or OnProgramPointsEdited. It also fills an
 * empty slot 0 with a demo program and loads slot 0 into the UI. Hovering an operation type builds
 * a parameter summary from that operation's default model, shown in a custom tooltip.
 * InitHomePrecisionMonitorUi rebuilds the pulse-ISR, task-stack and global-variable grids from
 * scratch.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace SyneRex
{
    public partial class MainForm
    {
        private void InitProgramTabUi()
        {
            // The type list and usage grid are built first, because the handlers wired below and
            // the final selection step read those grids.
            InitProgramTypeList();
            InitializeProgramUsageGrid();
            dgvProgramSequence.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
            dgvProgramSequence.MultiSelect = false;
            dgvProgramSequence.RowHeadersVisible = false;
            dgvProgramSequence.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
            colProgramSeqMark.DisplayIndex = 0;
            colProgramSeqIndex.DisplayIndex = 1;
            colProgramSeqType.DisplayIndex = 2;
            colProgramSeqSummary.DisplayIndex = 3;
            colProgramSeqSize.DisplayIndex = 4;
            colProgramSeqLabel.DisplayIndex = 5;
            dgvProgramPoints.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
            dgvProgramPoints.MultiSelect = true;
            dgvProgramPoints.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
            dgvProgramParams.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
            dgvProgramParams.MultiSelect = false;
            // Handlers run in subscription order, so dgvProgramParams_CellValueChanged runs before
            // the lambda that calls OnFunctionEditorProgramChanged.
            dgvProgramParams.CurrentCellDirtyStateChanged += dgvProgramParams_CurrentCellDirtyStateChanged;
            dgvProgramParams.CellValueChanged += dgvProgramParams_CellValueChanged;
            dgvProgramParams.CellValueChanged += (_, __) => OnFunctionEditorProgramChanged();
            dgvProgramParams.CellEndEdit += dgvProgramParams_CellEndEdit;
            dgvProgramParams.EditingControlShowing += dgvProgramParams_EditingControlShowing;
            dgvProgramParams.DataError += dgvProgramParams_DataError;
            RegisterProgramGridFullTextToolTips();
            // Removing each handler before adding it keeps exactly one subscription on
            // dgvProgramTypes, even if this method runs more than once.
            dgvProgramTypes.CellMouseEnter -= dgvProgramTypes_CellMouseEnter;
            dgvProgramTypes.CellMouseEnter += dgvProgramTypes_CellMouseEnter;
            dgvProgramTypes.CellMouseLeave -= dgvProgramTypes_CellMouseLeave;
            dgvProgramTypes.CellMouseLeave += dgvProgramTypes_CellMouseLeave;
            dgvProgramTypes.MouseLeave -= dgvProgramTypes_MouseLeave;
            dgvProgramTypes.MouseLeave += dgvProgramTypes_MouseLeave;
            dgvProgramSequence.SelectionChanged += (_, __) => RememberProgramOperationSelection();
            // Moving the current cell both records the selection and rebuilds the parameter grid
            // for the newly current operation.
            dgvProgramSequence.CurrentCellChanged += (_, __) =>
            {
                RememberProgramOperationSelection();
                RefreshProgramParamGrid();
            };
            dgvProgramSequence.CellEndEdit += dgvProgramSequence_CellEndEdit;
            dgvProgramSequence.CellValueChanged += (_, __) => OnFunctionEditorProgramChanged();
            dgvProgramSequence.RowsAdded += (_, __) =>
            {
                UpdateProgramUsageMonitor();
                OnFunctionEditorProgramChanged();
            };
            dgvProgramSequence.RowsRemoved += (_, __) =>
            {
                UpdateProgramUsageMonitor();
                OnFunctionEditorProgramChanged();
            };
            dgvProgramPoints.RowsAdded += (_, __) => OnProgramPointsEdited();
            dgvProgramPoints.RowsRemoved += (_, __) => OnProgramPointsEdited();
            dgvProgramPoints.CellValueChanged += (_, __) => OnProgramPointsEdited();
            dgvProgramPoints.CellEndEdit += (_, __) => OnProgramPointsEdited();
            InitializeProgramSlotSelectors();
            // When the type list has rows, the first row is selected and made current, so a type
            // is always preselected.
            if (dgvProgramTypes.Rows.Count > 0)
            {
                dgvProgramTypes.ClearSelection();
                dgvProgramTypes.Rows[0].Selected = true;
                dgvProgramTypes.CurrentCell = dgvProgramTypes.Rows[0].Cells[colProgramTypeCommand.Name];
            }
            // The demo replaces slot 0 only when it is empty, and the per-slot UI states are then
            // rebuilt from the new content.
            if (IsProgramSlotEmpty(_programSlots[0]))
            {
                // 首启或读回空程序时，加载一套 IO 延时循环演示流程。
                _programSlots[0] = CreateProgramIoDelayLoopDemoSlotModel();
                ResetAllProgramSlotUiStatesFromContent();
            }
            // The flag is raised only while rbProgram0 is checked in code, so handlers that read
            // _programSlotSwitching can tell this from a user click; slot 0 is then loaded
            // explicitly.
            _programSlotSwitching = true;
            rbProgram0.Checked = true;
            _programSlotSwitching = false;
            LoadProgramSlotIntoUi(0);
            RefreshProgramModeCompatibilityState(false, null);
            UpdateProgramUsageMonitor();
        }

        /// <summary>
        /// Every program grid gets the same CellToolTipTextNeeded handler, with a remove-then-add
        /// pair so it is never attached twice.
        /// </summary>
        private void RegisterProgramGridFullTextToolTips()
        {
            foreach (var grid in new[] { dgvProgramTypes, dgvProgramParams, dgvProgramSequence, dgvProgramPoints, dgvInstructionTestSequence })
            {
                // 左侧指令的 Tooltip 由自定义悬浮控件处理；关闭其默认 CellToolTip，
                // 避免 DataGridView 在一个单元格内再次自动显示第二条提示。
                grid.ShowCellToolTips = grid != dgvProgramTypes;
                grid.CellToolTipTextNeeded -= ProgramGrid_CellToolTipTextNeeded;
                grid.CellToolTipTextNeeded += ProgramGrid_CellToolTipTextNeeded;
            }
        }

        private void dgvProgramTypes_CellMouseEnter(object sender, DataGridViewCellEventArgs e)
        {
            // Header rows (index -1) and rows whose Tag is not a ProgramOperationTypeOption show
            // no tooltip.
            if (e.RowIndex < 0 || e.RowIndex >= dgvProgramTypes.Rows.Count
                || dgvProgramTypes.Rows[e.RowIndex].Tag is not ProgramOperationTypeOption option)
            {
                return;
            }
            string tip = GetProgramOperationParameterHoverText(option.Type);
            Point local = dgvProgramTypes.PointToClient(Cursor.Position);
            // The tooltip is hidden before it is shown again, so moving between cells re-anchors
            // it instead of leaving the old text in place.
            _programOperationHoverToolTip.Hide(dgvProgramTypes);
            _programOperationHoverToolTip.ToolTipTitle = LocalText("指令参数", "Operation Parameters");
            // The tooltip sits 14 px right of and 18 px below the cursor, is clamped to at least 4
            // px, and stays for 15 seconds; a cursor at (-20, 3) gives (4, 21).
            _programOperationHoverToolTip.Show(tip, dgvProgramTypes, Math.Max(4, local.X + 14), Math.Max(4, local.Y + 18), 15000);
        }

        private void dgvProgramTypes_CellMouseLeave(object sender, DataGridViewCellEventArgs e)
        {
            _programOperationHoverToolTip.Hide(dgvProgramTypes);
        }

        private void dgvProgramTypes_MouseLeave(object sender, EventArgs e)
        {
            _programOperationHoverToolTip.Hide(dgvProgramTypes);
        }

        private void ProgramGrid_CellToolTipTextNeeded(object? sender, DataGridViewCellToolTipTextNeededEventArgs e)
        {
            if (sender is not DataGridView grid || e.RowIndex < 0 || e.ColumnIndex < 0)
            {
                return;
            }

            // A row of the types grid returns the same parameter summary as the hover tooltip;
            // every other cell shows its own formatted text.
            if (grid == dgvProgramTypes && grid.Rows[e.RowIndex].Tag is ProgramOperationTypeOption option)
            {
                e.ToolTipText = GetProgramOperationParameterHoverText(option.Type);
                return;
            }

            string formattedValue = grid.Rows[e.RowIndex].Cells[e.ColumnIndex].FormattedValue?.ToString() ?? string.Empty;
            // Blank or whitespace-only text becomes an empty string, so no tooltip appears for
            // empty cells.
            e.ToolTipText = string.IsNullOrWhiteSpace(formattedValue) ? string.Empty : formattedValue;
        }

        private string GetProgramOperationParameterHoverText(string operationType)
        {
            // The list comes from a freshly built default model for the type, so the values shown
            // are defaults and not the user's current values.
            IEnumerable<KeyValuePair<string, string>> parameters = CreateDefaultProgramOperationModel(operationType).Parameters;
            if (string.Equals(operationType, "HOME", StringComparison.Ordinal))
            {
                // For HOME, axis_mask is left out of the listed parameters.
                parameters = parameters.Where(pair => !string.Equals(pair.Key, "axis_mask", StringComparison.Ordinal));
            }
            string[] parameterLines = parameters.Select((pair, index) =>
            {
                // Known keys get localized names, and any other key is shown as its raw name;
                // "action" is renamed only for TIMER_START.
                string name = pair.Key switch
                {
                    "axis" => LocalText("轴", "Axis"),
                    "home_order" => LocalText("复位顺序 DEFAULT 或 A-I", "Homing order DEFAULT or A-I"),
                    "compensation_id" or "roi_id" => T("ProgramParam.CompensationId.Name"),
                    "timer_id" => LocalText("任务定时器", "Task Timer"),
                    "action" when operationType == "TIMER_START" => LocalText("操作", "Action"),
                    "preset_ms" => LocalText("预设时间（毫秒）", "Preset (ms)"),
                    "stage1_rate_hz" => LocalText("第一段速度（Hz）", "Stage 1 Speed (Hz)"),
                    "stage2_rate_hz" => LocalText("第二段速度（Hz）", "Stage 2 Speed (Hz)"),
                    "stage3_rate_hz" => LocalText("第三段速度（Hz）", "Stage 3 Speed (Hz)"),
                    _ => pair.Key
                };
                // Sentinel defaults are replaced with readable text: the no-compensation marker
                // for compensation_id, the current-row marker for the jump target, and the timer
                // action for TIMER_START; roi_id shares the name but not this value substitution.
                string value = pair.Key == "compensation_id" && string.Equals(pair.Value, NoCompensationIdText, StringComparison.Ordinal)
                    ? T("ProgramParam.CompensationId.None")
                    : pair.Key == ProgramJumpTargetMarkParameter && string.Equals(pair.Value, ProgramJumpTargetCurrentRowText, StringComparison.Ordinal)
                        ? LocalText(ProgramJumpTargetCurrentRowText, "This row")
                        : operationType == "TIMER_START" && pair.Key == "action"
                            ? TimerActionDisplay(pair.Value)
                            : pair.Value;
                string defaultText = LocalText("默认：" + value, "Default: " + value);
                // Lines are numbered from 1, e.g. "2. name（Default: 0）  description".
                return $"{index + 1}. {name}（{defaultText}）  {GetProgramParameterDescription(operationType, pair.Key, pair.Key)}";
            }).ToArray();
            string operationTitle = GetProgramOperationDisplayType(operationType);
            // With no parameters the result is the title plus a "None" line; otherwise it is the
            // title, a count header such as "Parameters (2):", and the numbered lines, joined with
            // CRLF.
            return parameterLines.Length == 0
                ? operationTitle + "\r\n" + LocalText("参数：无", "Parameters: None")
                : $"{operationTitle}\r\n{LocalText($"参数（{parameterLines.Length}个）：", $"Parameters ({parameterLines.Length}):")}\r\n{string.Join("\r\n", parameterLines)}";
        }

        private void InitHomePrecisionMonitorUi()
        {
            // Both monitor grids are cleared and rebuilt. The ISR grid gets a single "-"
            // placeholder row, while the stack grid starts with no rows.
            dgvPulseIsrStats.Columns.Clear();
            dgvPulseIsrStats.Rows.Clear();
            dgvPulseIsrStats.Columns.Add("LastUs", T("Monitor.Pulse.LastUs"));
            dgvPulseIsrStats.Columns.Add("MaxUs", T("Monitor.Pulse.MaxUs"));
            dgvPulseIsrStats.Columns.Add("Interval", T("Monitor.Pulse.Interval"));
            dgvPulseIsrStats.Columns.Add("Load", T("Monitor.Pulse.Load"));
            dgvPulseIsrStats.Rows.Add("-", "-", "-", "-");
            dgvTaskStackStats.Columns.Clear();
            dgvTaskStackStats.Rows.Clear();
            dgvTaskStackStats.Columns.Add("TaskName", T("Monitor.Stack.Task"));
            dgvTaskStackStats.Columns.Add("StackWords", T("Monitor.Stack.Depth"));
            dgvTaskStackStats.Columns.Add("FreeWords", T("Monitor.Stack.MinFree"));
            dgvTaskStackStats.Columns.Add("UsedWords", T("Monitor.Stack.MaxUsed"));
            ApplySystemMonitorLanguage();
            InitializeGlobalVariableDebugGrid();
        }

        private void InitializeGlobalVariableDebugGrid()
        {
            dgvGlobalVariables.Columns.Clear();
            dgvGlobalVariables.Rows.Clear();
            dgvGlobalVariables.SelectionMode = DataGridViewSelectionMode.CellSelect;
            dgvGlobalVariables.MultiSelect = false;
            dgvGlobalVariables.EditMode = DataGridViewEditMode.EditOnEnter;
            // One column is created per program variable. Each is headed V{index}, except the
            // motion-mode variable, which gets a short label, and the full name goes in the header
            // tooltip.
            for (int index = 0; index < ProgramVariableCount; index++)
            {
                var column = new DataGridViewTextBoxColumn
                {
                    Name = $"colGlobalVariable{index}",
                    HeaderText = index == ProgramMotionModeVariableIndex ? T("ProgramVariable.MotionMode.Short") : $"V{index}",
                    SortMode = DataGridViewColumnSortMode.NotSortable,
                    MinimumWidth = 32
                };
                column.HeaderCell.ToolTipText = GetProgramVariableDisplayText(index);
                dgvGlobalVariables.Columns.Add(column);
            }
            // A single row holds every variable, each starting as the text "0"; making its first
            // cell current requires ProgramVariableCount to be at least 1.
            dgvGlobalVariables.Rows.Add(Enumerable.Repeat<object?>("0", ProgramVariableCount).ToArray());
            dgvGlobalVariables.Rows[0].Height = 24;
            dgvGlobalVariables.CurrentCell = dgvGlobalVariables.Rows[0].Cells[0];
        }
    }
}
