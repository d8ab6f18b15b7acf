/*
 * Coordinates three jobs of the main form: releasing the MCU's configuration mode before the host
 * closes, keeping program jump operations bound to row Marks, and sizing the program-page controls
 * to the window. Jumps name their target through a Mark parameter. EnsureProgramJumpMarks and
 * RebindProgramJumpTargetsToLoadedMarks turn legacy numeric row targets or remembered row indices
 * into Marks, generating marks for unmarked targets. RefreshResolvedProgramJumpRows caches each
 * jump's resolved row in ImportedTargetRow. The validation methods build a case-insensitive mark
 * table and resolve every jump, grid edits keep renames, clears and deletions consistent with
 * referencing jumps, and layout runs from size and tab events under a re-entry guard.
 */
using System;
using System.Buffers.Binary;
using System.Drawing;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.IO.Compression;
using System.Net.Http;
using System.Net.Sockets;
using System.Net.NetworkInformation;
using System.Net.WebSockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace SyneRex
{
    public partial class MainForm : Form
    {
        /// <summary>
        /// Returns true when the host may close. With no owned configuration session it returns at
        /// once. Outside bootloader mode it asks the device to leave configuration mode and turns
        /// any failure or exception into an error. In bootloader mode no exit is attempted, so
        /// error stays null. An error makes the user confirm the close, and any answer but Yes
        /// cancels it; the session state is cleared only on the paths that return true after that
        /// check.
        /// </summary>
        private async Task<bool> PrepareDeviceForHostCloseAsync()
        {
            if (!HasOwnedConfigurationSessionForClose())
                return true;

            // The field is read once into a local so the worker lambda and the rest of the method
            // use the same manager object.
            SerialPortManager manager = serial;
            // The owner payload is built on the calling thread before the work moves to the thread
            // pool.
            byte[] owner = CreateConfigOwnerPayload();
            string? error = null;
            if (!manager.IsBootloaderMode)
            {
                using (BeginWorkspaceProgress(LocalText("关闭 HOST", "Closing HOST"), false))
                {
                    SetMcuSaveStage(LocalText("退出配置调试模式", "Exiting configuration mode"));
                    try
                    {
                        (bool exited, string exitError) = await Task.Run(() =>
                        {
                            bool ok = manager.TryExitConfigurationModeForHostClose(owner, HostCloseExitTimeoutMs, out string message);
                            return (ok, message);
                        });
                        if (!exited)
                        {
                            // Only the busy code is replaced by a localized sentence; any other
                            // failure text is shown to the user as it came back.
                            error = exitError == "HOST_CLOSE_COMMAND_BUSY"
                                ? LocalText("通信忙，无法退出配置调试模式。",
                                            "Command channel busy; configuration mode was not released.")
                                : exitError;
                        }
                    }
                    catch (Exception ex)
                    {
                        error = ex.Message;
                    }
                }
            }

            // When the task editor is visible and topmost, it owns the warning so the dialog is
            // not hidden behind it.
            IWin32Window dialogOwner =
                _taskEditorWindow != null && _taskEditorWindow.Visible && _taskEditorWindow.TopMost
                    ? _taskEditorWindow
                    : this;
            // The default button is No, so just pressing Enter keeps the host open.
            if (error != null &&
                AppMessageBox.Show(
                    dialogOwner,
                    LocalText("无法确认 MCU 已退出配置调试模式：" + error + "\r\n仍然关闭 HOST？",
                              "Could not confirm that MCU configuration mode ended: " + error + "\r\nClose HOST anyway?"),
                    LocalText("关闭 HOST", "Closing HOST"),
                    MessageBoxButtons.YesNo,
                    MessageBoxIcon.Warning,
                    MessageBoxDefaultButton.Button2) != DialogResult.Yes)
            {
                return false;
            }

            // The keep-alive and session fields are reset only once closing is settled, so a
            // cancelled close leaves the configuration session running.
            ClearHostConfigurationSession();
            return true;
        }

        /// <summary>
        /// Stops the keep-alive first, then resets mode, owner, authorization, confirmation
        /// deadline and entry snapshot, leaving no session considered owned by the host.
        /// </summary>
        private void ClearHostConfigurationSession()
        {
            StopConfigModeKeepAlive();
            _mcuSystemMode = default;
            _mcuConfigOwner = default;
            _hostConfigSessionAuthorized = false;
            _configModeConfirmationDeadlineUtc = DateTime.MinValue;
            _configEntrySnapshot = null;
        }

        /// <summary>
        /// Type strings are matched case-sensitively, so only these two exact spellings count as
        /// jumps here.
        /// </summary>
        private static bool IsProgramJumpOperation(ProgramOperationRowModel operation)
            => string.Equals(operation.Type, "JUMP", StringComparison.Ordinal) ||
               string.Equals(operation.Type, "JUMP_IF_INPUT", StringComparison.Ordinal);

        /// <summary>
        /// Decides whether two rows carry the same operation for metadata purposes. Types must
        /// match after normalization and every parameter must match ordinally, except that on jumps
        /// the target-mark and legacy-row parameters are skipped. Jump targets are then compared by
        /// resolved row when either side has one, and otherwise by mark case-insensitively, so two
        /// JUMP rows with marks "loop" and "LOOP" and no resolved rows are equal.
        /// </summary>
        private static bool AreProgramOperationParametersEquivalentForMetadata(
            ProgramOperationRowModel left,
            ProgramOperationRowModel right)
        {
            if (!string.Equals(
                    NormalizeProgramOperationType(left.Type),
                    NormalizeProgramOperationType(right.Type),
                    StringComparison.Ordinal))
                return false;
            // Jump status is taken from the left row and governs which parameters both loops skip.
            bool isJump = IsProgramJumpOperation(left);
            bool IsIgnoredJumpTargetParameter(string name)
            {
                return isJump &&
                       (string.Equals(name, ProgramJumpTargetMarkParameter, StringComparison.Ordinal) ||
                        string.Equals(name, ProgramLegacyJumpTargetRowParameter, StringComparison.Ordinal));
            }

            // Each left parameter must exist on the right with an identical value.
            foreach (KeyValuePair<string, string> pair in left.Parameters)
            {
                if (IsIgnoredJumpTargetParameter(pair.Key))
                    continue;
                if (!right.Parameters.TryGetValue(pair.Key, out string? rightValue) ||
                    !string.Equals(pair.Value, rightValue, StringComparison.Ordinal))
                    return false;
            }

            // This second pass catches keys present only on the right; together the loops require
            // equal key sets.
            foreach (KeyValuePair<string, string> pair in right.Parameters)
            {
                if (IsIgnoredJumpTargetParameter(pair.Key))
                    continue;
                if (!left.Parameters.ContainsKey(pair.Key))
                    return false;
            }

            if (!isJump)
                return true;
            // A resolved row takes precedence over mark text; if only one side has a row, the
            // nullable comparison is false and the rows differ.
            if (left.ImportedTargetRow.HasValue || right.ImportedTargetRow.HasValue)
                return left.ImportedTargetRow == right.ImportedTargetRow;
            return string.Equals(
                GetProgramJumpTargetMark(left),
                GetProgramJumpTargetMark(right),
                StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Returns the trimmed mark; a missing, empty or whitespace-only value yields the fallback
        /// instead.
        /// </summary>
        private static string GetProgramJumpTargetMark(ProgramOperationRowModel operation, string fallback = "")
        {
            return operation.Parameters.TryGetValue(ProgramJumpTargetMarkParameter, out string? rawMark) &&
                   !string.IsNullOrWhiteSpace(rawMark)
                ? rawMark.Trim()
                : fallback;
        }

        /// <summary>
        /// An empty or whitespace-only mark is valid and means the row has none. Otherwise it
        /// checks, in order, the size limits, the identifier shape (letter or underscore first,
        /// then letters, digits or underscores) and the reserved current-row word. For example
        /// "_loop1" passes and "1abc" fails the first-character test.
        /// </summary>
        private static bool TryValidateProgramMark(string? mark, out string error)
        {
            string text = (mark ?? string.Empty).Trim();
            if (text.Length == 0)
            {
                error = string.Empty;
                return true;
            }

            // Counts text elements rather than UTF-16 units, so a base letter with a combining
            // accent counts as one character toward the limit. The combining mark itself is
            // neither letter nor digit, so the shape check below still rejects it.
            int characterCount = StringInfo.ParseCombiningCharacters(text).Length;
            int utf8Length = Encoding.UTF8.GetByteCount(text);
            if (characterCount > ProgramMarkMaxCharacters ||
                utf8Length > ProgramMarkMaxUtf8Bytes)
            {
                error = $"Mark {text} 超限：当前 {characterCount} 个字符/{utf8Length} 字节，" +
                        "最多 8 个字符/" +
                        "32 UTF-8 字节";
                return false;
            }

            if ((!char.IsLetter(text[0]) && text[0] != '_') ||
                text.Any(ch => !char.IsLetterOrDigit(ch) && ch != '_'))
            {
                error = $"Mark {text} 只能使用字母、数字和下划线，并且不能以数字开头";
                return false;
            }

            if (IsProgramCurrentRowTargetText(text))
            {
                error = $"Mark {text} 是条件跳转保留字";
                return false;
            }

            error = string.Empty;
            return true;
        }

        /// <summary>
        /// Builds "L" plus the row index padded to at least three digits, then appends _1, _2 and
        /// so on until the result is not in the set. Row 7 gives "L007", or "L007_1" if that is
        /// taken, and row 1234 gives "L1234". The result is added to the set so later calls in the
        /// same pass never reuse it, and callers pass case-insensitive sets, so "l007" also blocks.
        /// </summary>
        private static string GenerateUniqueProgramMark(
            int rowIndex,
            ISet<string> usedMarks)
        {
            string baseMark = $"L{rowIndex:D3}";
            string result = baseMark;
            int suffix = 1;
            while (usedMarks.Contains(result))
            {
                result = $"{baseMark}_{suffix}";
                suffix++;
            }

            usedMarks.Add(result);
            return result;
        }

        /// <summary>
        /// Normalizes a list in place. All existing marks are trimmed and collected before any jump
        /// is processed, so generated marks cannot collide with a mark that appears on a later row.
        /// Each jump then keeps its target mark, or is bound from its resolved row or a legacy
        /// numeric row text.
        /// </summary>
        private static void EnsureProgramJumpMarks(
            IList<ProgramOperationRowModel> operations)
        {
            var usedMarks = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            for (int i = 0; i < operations.Count; i++)
            {
                ProgramOperationRowModel operation = operations[i];
                // The trimmed mark is written back, so the models themselves change, not only the
                // set.
                operation.Mark = (operation.Mark ?? string.Empty).Trim();
                if (operation.Mark.Length > 0)
                    usedMarks.Add(operation.Mark);
            }

            for (int i = 0; i < operations.Count; i++)
            {
                ProgramOperationRowModel jump = operations[i];
                if (!IsProgramJumpOperation(jump))
                    continue;

                string existingMark = GetProgramJumpTargetMark(jump);
                // An existing mark wins over any legacy row number; the trimmed mark is stored
                // back and the legacy parameter removed.
                if (existingMark.Length > 0)
                {
                    jump.Parameters[ProgramJumpTargetMarkParameter] = existingMark;
                    jump.Parameters.Remove(ProgramLegacyJumpTargetRowParameter);
                    continue;
                }

                string rawTarget = jump.Parameters.TryGetValue(ProgramLegacyJumpTargetRowParameter, out string? rawValue)
                    ? (rawValue ?? string.Empty).Trim()
                    : string.Empty;
                // A conditional jump aimed at its own row is stored under the canonical
                // current-row text and resolved to its own index.
                if (string.Equals(jump.Type, "JUMP_IF_INPUT", StringComparison.Ordinal) &&
                    IsProgramCurrentRowTargetText(rawTarget))
                {
                    jump.Parameters[ProgramJumpTargetMarkParameter] =
                        ProgramJumpTargetCurrentRowText;
                    jump.Parameters.Remove(ProgramLegacyJumpTargetRowParameter);
                    jump.ImportedTargetRow = i;
                    continue;
                }

                // A remembered resolved row is preferred over the legacy text. With five rows a
                // legacy value "3" gives target 3, while "7" fails the range check and the jump is
                // left unbound.
                int targetIndex = jump.ImportedTargetRow ?? -1;
                if (targetIndex < 0 &&
                    uint.TryParse(rawTarget, NumberStyles.Integer,
                        CultureInfo.InvariantCulture, out uint legacyTarget) &&
                    legacyTarget < (uint)operations.Count)
                {
                    targetIndex = (int)legacyTarget;
                }

                // Unresolvable jumps are skipped without touching their parameters, so the legacy
                // row parameter stays in place.
                if (targetIndex < 0 || targetIndex >= operations.Count)
                    continue;

                ProgramOperationRowModel target = operations[targetIndex];
                // An unmarked target gets a generated mark; for target row 3 that is "L003" unless
                // already used.
                if (string.IsNullOrWhiteSpace(target.Mark))
                    target.Mark = GenerateUniqueProgramMark(targetIndex, usedMarks);
                jump.Parameters[ProgramJumpTargetMarkParameter] = target.Mark;
                jump.Parameters.Remove(ProgramLegacyJumpTargetRowParameter);
                jump.ImportedTargetRow = targetIndex;
            }

            // Recomputes every jump's resolved row from the marks just assigned.
            RefreshResolvedProgramJumpRows(operations);
        }

        /// <summary>
        /// Builds a case-insensitive mark-to-row map and stores each jump's resolved row. When a
        /// mark appears on several rows, only its first row is used. An empty or unknown target
        /// leaves the jump with no resolved row.
        /// </summary>
        private static void RefreshResolvedProgramJumpRows(
            IList<ProgramOperationRowModel> operations)
        {
            var markRows = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            for (int i = 0; i < operations.Count; i++)
            {
                string mark = (operations[i].Mark ?? string.Empty).Trim();
                if (mark.Length > 0 && !markRows.ContainsKey(mark))
                    markRows.Add(mark, i);
            }
            for (int rowIndex = 0; rowIndex < operations.Count; rowIndex++)
            {
                ProgramOperationRowModel operation = operations[rowIndex];
                if (!IsProgramJumpOperation(operation))
                    continue;
                string target = GetProgramJumpTargetMark(operation);
                if (string.Equals(operation.Type, "JUMP_IF_INPUT", StringComparison.Ordinal) &&
                    IsProgramCurrentRowTargetText(target))
                {
                    operation.ImportedTargetRow = rowIndex;
                }
                else if (markRows.TryGetValue(target, out int resolvedRow))
                {
                    operation.ImportedTargetRow = resolvedRow;
                }
                else
                {
                    // Keep the visible Mark binding. The exact MCU program
                    // resolver reports a missing Mark this clearly when the
                    // program is downloaded/saved, rather than manufacturing
                    // a low-visibility validation error after a row edit.
                    operation.ImportedTargetRow = null;
                }
            }
        }

        /// <summary>
        /// The slot's main list and each function's list are rebound separately, so marks are
        /// looked up only within the list that holds the jump.
        /// </summary>
        private static void RebindProgramJumpTargetsToLoadedMarks(ProgramSlotModel slot)
        {
            RebindProgramJumpTargetsToLoadedMarks(slot.Operations);
            foreach (ProgramFunctionModel function in slot.Functions)
                RebindProgramJumpTargetsToLoadedMarks(function.Operations);
        }

        /// <summary>
        /// After loading, the resolved row index is treated as the authority: each jump that has
        /// one takes its target row's mark, overwriting any mark text it carried, with a mark
        /// generated for unmarked targets. Jumps without a row, or aimed at the current row, are
        /// left unchanged. EnsureProgramJumpMarks then normalizes the list and recomputes resolved
        /// rows.
        /// </summary>
        private static void RebindProgramJumpTargetsToLoadedMarks(
            IList<ProgramOperationRowModel> operations)
        {
            var usedMarks = new HashSet<string>(
                operations
                    .Select(operation => (operation.Mark ?? string.Empty).Trim())
                    .Where(mark => mark.Length > 0),
                StringComparer.OrdinalIgnoreCase);
            for (int i = 0; i < operations.Count; i++)
            {
                ProgramOperationRowModel jump = operations[i];
                if (!IsProgramJumpOperation(jump) ||
                    !jump.ImportedTargetRow.HasValue ||
                    (string.Equals(jump.Type, "JUMP_IF_INPUT", StringComparison.Ordinal) &&
                     IsProgramCurrentRowTargetText(GetProgramJumpTargetMark(jump))))
                {
                    continue;
                }
                int targetIndex = jump.ImportedTargetRow.Value;
                if (targetIndex < 0 || targetIndex >= operations.Count)
                    continue;
                ProgramOperationRowModel target = operations[targetIndex];
                if (string.IsNullOrWhiteSpace(target.Mark))
                    target.Mark = GenerateUniqueProgramMark(targetIndex, usedMarks);
                jump.Parameters[ProgramJumpTargetMarkParameter] = target.Mark.Trim();
                jump.Parameters.Remove(ProgramLegacyJumpTargetRowParameter);
            }

            EnsureProgramJumpMarks(operations);
        }

        /// <summary>
        /// Validates every row's mark (empty ones pass) and maps each mark to its zero-based row,
        /// stopping at the first problem. Duplicates are found case-insensitively and reported with
        /// both 1-based rows, so "Loop" on row index 1 and "loop" on index 4 report rows 2 and 5.
        /// On failure the out table holds only the rows added so far.
        /// </summary>
        private static bool TryBuildProgramMarkTable(
            IReadOnlyList<ProgramOperationRowModel> operations,
            out Dictionary<string, int> markRows,
            out string error)
        {
            markRows = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            for (int i = 0; i < operations.Count; i++)
            {
                string mark = (operations[i].Mark ?? string.Empty).Trim();
                if (!TryValidateProgramMark(mark, out error))
                {
                    error = $"第 {i + 1} 行：{error}";
                    return false;
                }

                if (mark.Length == 0)
                    continue;
                if (!markRows.TryAdd(mark, i))
                {
                    error = $"Mark {mark} 重复：第 {markRows[mark] + 1} 行和第 {i + 1} 行";
                    return false;
                }
            }

            error = string.Empty;
            return true;
        }

        /// <summary>
        /// Turns a jump's mark into a zero-based row index. A conditional jump aimed at the current
        /// row succeeds at once; an empty mark and a mark missing from the table are errors naming
        /// the 1-based row. Lookup follows the dictionary's comparer, which is case-insensitive
        /// when the table comes from TryBuildProgramMarkTable.
        /// </summary>
        private static bool TryResolveProgramJumpTargetRow(
            ProgramOperationRowModel operation,
            int currentRowIndex,
            IReadOnlyDictionary<string, int> markRows,
            out uint targetRow,
            out string error)
        {
            string markText = GetProgramJumpTargetMark(operation);
            if (string.Equals(
                    operation.Type, "JUMP_IF_INPUT", StringComparison.Ordinal) &&
                IsProgramCurrentRowTargetText(markText))
            {
                // uint.MaxValue is returned in place of an index for the current-row target, which
                // keeps it apart from every real row index.
                targetRow = uint.MaxValue;
                error = string.Empty;
                return true;
            }

            if (markText.Length == 0)
            {
                targetRow = 0;
                error = $"第 {currentRowIndex + 1} 行 {operation.Type} 尚未选择目标 Mark";
                return false;
            }

            if (!markRows.TryGetValue(markText, out int targetIndex))
            {
                targetRow = 0;
                error = $"第 {currentRowIndex + 1} 行 {operation.Type} 引用的 Mark {markText} 不存在";
                return false;
            }

            targetRow = (uint)targetIndex;
            error = string.Empty;
            return true;
        }

        /// <summary>
        /// Checks the mark table first, then resolves every jump in row order, returning the first
        /// error found.
        /// </summary>
        private static bool TryValidateProgramJumpMarks(
            IReadOnlyList<ProgramOperationRowModel> operations,
            out Dictionary<string, int> markRows,
            out string error)
        {
            if (!TryBuildProgramMarkTable(operations, out markRows, out error))
                return false;
            for (int rowIndex = 0; rowIndex < operations.Count; rowIndex++)
            {
                ProgramOperationRowModel operation = operations[rowIndex];
                if (IsProgramJumpOperation(operation) &&
                    !TryResolveProgramJumpTargetRow(
                        operation, rowIndex, markRows, out _, out error))
                {
                    return false;
                }
            }
            error = string.Empty;
            return true;
        }

        /// <summary>
        /// Builds the target choices from the grid's Mark cells rather than the models, so the
        /// values currently displayed are offered. The current-row word comes first when requested,
        /// the uncommitted new row is skipped and duplicates differing only in case keep their
        /// first spelling.
        /// </summary>
        private string[] GetCurrentProgramJumpMarkOptions(bool includeCurrentRow)
        {
            List<string> marks = new List<string>();
            if (includeCurrentRow)
                marks.Add(ProgramJumpTargetCurrentRowText);
            foreach (DataGridViewRow row in dgvProgramSequence.Rows)
            {
                if (row.IsNewRow)
                    continue;
                string mark = Convert.ToString(
                    row.Cells[colProgramSeqMark.Name].Value,
                    CultureInfo.InvariantCulture)?.Trim() ?? string.Empty;
                if (mark.Length > 0 &&
                    !marks.Contains(mark, StringComparer.OrdinalIgnoreCase))
                {
                    marks.Add(mark);
                }
            }
            return marks.ToArray();
        }

        /// <summary>
        /// Applies an edited Mark cell to its row model. The edit is rejected if its syntax is
        /// invalid, if another row's cell already shows the same mark in any case, or if it clears
        /// a mark that jumps still reference. Each rejection puts the previous mark back in the
        /// cell and shows a message. A rename rewrites every jump that pointed at the old mark, so
        /// renaming "A" to "B" keeps those jumps bound, and then the summaries and parameter grid
        /// are refreshed.
        /// </summary>
        private void CommitProgramMarkEdit(int rowIndex)
        {
            if (rowIndex < 0 || rowIndex >= dgvProgramSequence.Rows.Count)
                return;
            DataGridViewRow row = dgvProgramSequence.Rows[rowIndex];
            // The row's Tag model is used when present so the mark is stored on the object the row
            // already carries.
            ProgramOperationRowModel model = row.Tag as ProgramOperationRowModel ??
                                             GetProgramOperationModel(row);
            string previousMark = (model.Mark ?? string.Empty).Trim();
            string nextMark = Convert.ToString(
                    row.Cells[colProgramSeqMark.Name].Value,
                    CultureInfo.InvariantCulture)?.Trim() ?? string.Empty;
            if (!TryValidateProgramMark(nextMark, out string error))
            {
                row.Cells[colProgramSeqMark.Name].Value = previousMark;
                AppMessageBox.Show(this, error, "Mark", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }

            for (int i = 0; i < dgvProgramSequence.Rows.Count; i++)
            {
                if (i == rowIndex)
                    continue;
                string existing = Convert.ToString(
                    dgvProgramSequence.Rows[i].Cells[colProgramSeqMark.Name].Value,
                    CultureInfo.InvariantCulture)?.Trim() ?? string.Empty;
                if (nextMark.Length > 0 &&
                    string.Equals(nextMark, existing, StringComparison.OrdinalIgnoreCase))
                {
                    row.Cells[colProgramSeqMark.Name].Value = previousMark;
                    AppMessageBox.Show(this, $"Mark {nextMark} 已在第 {i + 1} 行使用。", "Mark",
                        MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return;
                }
            }

            // References are gathered against the old mark before the model changes. A jump on the
            // edited row that targets its own mark is counted too.
            var referencingRows = new List<int>();
            for (int i = 0; i < dgvProgramSequence.Rows.Count; i++)
            {
                ProgramOperationRowModel operation = GetProgramOperationModel(dgvProgramSequence.Rows[i]);
                if (!IsProgramJumpOperation(operation))
                    continue;
                string target = GetProgramJumpTargetMark(operation);
                if (previousMark.Length > 0 &&
                    string.Equals(target, previousMark, StringComparison.OrdinalIgnoreCase))
                    referencingRows.Add(i);
            }

            // Clearing a referenced mark is refused, but renaming it is allowed because references
            // are rewritten below.
            if (nextMark.Length == 0 && referencingRows.Count > 0)
            {
                model.Mark = previousMark;
                row.Cells[colProgramSeqMark.Name].Value = previousMark;
                AppMessageBox.Show(
                    this,
                    $"不能清除 Mark {previousMark}，第 {string.Join("、", referencingRows.Select(i => i + 1))} 行跳转正在引用它。",
                    "Mark",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error);
                return;
            }

            model.Mark = nextMark;
            // The comparison is ordinal, so a case-only change such as "loop" to "Loop" still
            // rewrites references to the new spelling.
            if (!string.Equals(previousMark, nextMark, StringComparison.Ordinal))
            {
                foreach (int referencingRow in referencingRows)
                {
                    ProgramOperationRowModel jump = GetProgramOperationModel(dgvProgramSequence.Rows[referencingRow]);
                    jump.Parameters[ProgramJumpTargetMarkParameter] = nextMark;
                    UpdateProgramOperationRowFromModel(dgvProgramSequence.Rows[referencingRow], jump);
                }
            }
            row.Cells[colProgramSeqMark.Name].Value = nextMark;
            RefreshProgramOperationSummaries();
            RefreshProgramParamGrid();
        }

        /// <summary>
        /// Allows deletion when the index is out of range or the row has no mark. Otherwise it
        /// lists the 1-based rows of jumps elsewhere that target this mark case-insensitively and
        /// refuses if any exist. A jump on the row being deleted does not block its own removal.
        /// </summary>
        private bool CanDeleteProgramOperationRow(int rowIndex, out string error)
        {
            error = string.Empty;
            if (rowIndex < 0 || rowIndex >= dgvProgramSequence.Rows.Count)
                return true;
            string mark = (GetProgramOperationModel(dgvProgramSequence.Rows[rowIndex]).Mark ?? string.Empty).Trim();
            if (mark.Length == 0)
                return true;
            var references = new List<int>();
            for (int i = 0; i < dgvProgramSequence.Rows.Count; i++)
            {
                if (i == rowIndex)
                    continue;
                ProgramOperationRowModel operation = GetProgramOperationModel(dgvProgramSequence.Rows[i]);
                if (IsProgramJumpOperation(operation) &&
                    string.Equals(GetProgramJumpTargetMark(operation), mark, StringComparison.OrdinalIgnoreCase))
                {
                    references.Add(i + 1);
                }
            }
            if (references.Count == 0)
                return true;
            error = $"不能删除 Mark {mark} 所在行；第 {string.Join("、", references)} 行跳转正在引用它。";
            return false;
        }

        /// <summary>
        /// Makes the form resizable, gives the monitor page a scroll floor of 510 pixels and
        /// attaches the working-area helper. It then sets the ready flag before subscribing to tab
        /// resizes, page resizes and tab selection changes and running a first layout pass, because
        /// ApplyResponsiveHostLayout does nothing until the flag is set.
        /// </summary>
        private void InitializeResponsiveHostLayout()
        {
            FormBorderStyle = FormBorderStyle.Sizable;
            MaximizeBox = true;

            // The page was created behind the embedded high-level command
            // panel. Show it now so TabControl exposes the full strip.
            tabMain.BringToFront();
            tabpageMonitor.AutoScroll = true;
            tabpageMonitor.AutoScrollMinSize = new Size(0, LayoutPixels(510));
            WindowWorkingArea.Attach(
                this,
                new Size(1050, 500));
            _responsiveHostLayoutReady = true;
            tabMain.SizeChanged += (_, _) => ApplyResponsiveHostLayout();
            foreach (TabPage page in tabMain.TabPages)
                page.SizeChanged += (_, _) => ApplyResponsiveHostLayout();
            tabMain.SelectedIndexChanged += (_, _) => ApplyResponsiveHostLayout();
            tabControlSystemModeSettings.SelectedIndexChanged +=
                (_, _) => ApplyResponsiveHostLayout();
            ApplyResponsiveHostLayout();
        }

        /// <summary>
        /// Runs all three page layouts as one suspended-layout batch. The busy flag stops re-entry
        /// when SetBounds raises the SizeChanged events that call back here, and the finally block
        /// resets it even if a layout step throws.
        /// </summary>
        private void ApplyResponsiveHostLayout()
        {
            if (!_responsiveHostLayoutReady || _responsiveHostLayoutBusy || IsDisposed)
                return;
            _responsiveHostLayoutBusy = true;
            SuspendLayout();
            try
            {
                LayoutResponsiveProgramPage();
                LayoutResponsiveMonitorPage();
                LayoutResponsiveSettingsPage();
            }
            finally
            {
                ResumeLayout();
                _responsiveHostLayoutBusy = false;
            }
        }

        // Mono has no Control.LogicalToDeviceUnits: the layout is in 96-dpi pixels.
        private int LayoutPixels(int value) => value;

        /// <summary>
        /// Splits the program page into a left column for types and parameters, a middle sequence
        /// grid and a right column for points. For a 1000-pixel page: pointsWidth = min(360,
        /// 968*22/100 = 212) = 212, slotWidth = min(250, 756*22/100 = 166) = 166, editorLeft = 780,
        /// groupedRight = 182 and groupedWidth = 590.
        /// </summary>
        private void LayoutResponsiveProgramPage()
        {
            int margin = LayoutPixels(8);
            int top = LayoutPixels(8);
            int pageWidth = tabpageProgram.ClientSize.Width;
            int availableHeight = tabpageProgram.ClientSize.Height - margin;
            int pointsWidth = Math.Min(LayoutPixels(360), (pageWidth - margin * 4) * 22 / 100);
            int slotWidth = Math.Min(LayoutPixels(250), (pageWidth - pointsWidth - margin * 4) * 22 / 100);
            int editorLeft = pageWidth - margin - pointsWidth;
            int groupedRight = margin * 2 + slotWidth;
            int groupedWidth = editorLeft - margin - groupedRight;
            int selectorHeight = LayoutPixels(90);
            groupBoxSelectProgram.SetBounds(
                margin, top, editorLeft - margin * 2, selectorHeight);
            LayoutProgramSlotSelectorVisuals();

            top = groupBoxSelectProgram.Bottom + margin;
            // The grouped area is never shorter than 390 pixels, so on a short page the groups run
            // past the client area rather than shrinking further.
            int groupedHeight = Math.Max(
                LayoutPixels(390),
                availableHeight - top);
            // The type tree takes 56% of the height and the parameters take the rest less one
            // margin; at 500 pixels that is 280 and 212.
            int typeHeight = groupedHeight * 56 / 100;
            groupBoxProgramTypes.SetBounds(margin, top, slotWidth, typeHeight);
            groupBoxProgramParams.SetBounds(
                margin, groupBoxProgramTypes.Bottom + margin,
                slotWidth, groupedHeight - typeHeight - margin);

            groupBoxProgramSequence.SetBounds(
                groupedRight, top, groupedWidth, groupedHeight);

            FitGroupGrid(groupBoxProgramTypes, treeProgramTypes);
            FitGroupGrid(groupBoxProgramParams, dgvProgramParams);
            FitGroupGrid(groupBoxProgramSequence, dgvProgramSequence);

            // The right column starts at the top margin beside the selector, whose width ends one
            // margin before editorLeft.
            groupBoxProgramPointMatrix.SetBounds(
                editorLeft, margin, pointsWidth, LayoutPixels(112));
            groupBoxProgramOffsets.SetBounds(
                editorLeft, groupBoxProgramPointMatrix.Bottom + margin,
                pointsWidth, LayoutPixels(108));
            groupBoxProgramPoints.SetBounds(
                editorLeft,
                groupBoxProgramOffsets.Bottom + margin,
                pointsWidth,
                availableHeight - groupBoxProgramOffsets.Bottom - margin);
            LayoutPointCoordinateFields(
                groupBoxProgramPointMatrix,
                new Control[] { lblProgramPointStartX, lblProgramPointEndX,
                                lblProgramPointCount },
                new Control[] { txtProgramPointStartX, txtProgramPointEndX,
                                nudProgramPointCount },
                new Control[] { lblProgramPointStartY, lblProgramPointEndY },
                new Control[] { txtProgramPointStartY, txtProgramPointEndY });
            LayoutPointCoordinateFields(
                groupBoxProgramOffsets,
                new Control[] { lblProgramOffsetX, lblProgramOffsetY, lblProgramOffsetZ },
                new Control[] { txtProgramOffsetX, txtProgramOffsetY, txtProgramOffsetZ },
                new Control[] { lblProgramOffsetR }, new Control[] { txtProgramOffsetR }, 2);
            // Each button fills the right half of its group box, and coordinates are relative to
            // its parent, so the two offset buttons sit beside the X and Y rows.
            int smallButtonWidth = (pointsWidth - margin * 3) / 2;
            btnProgramGeneratePointMatrix.SetBounds(
                margin * 2 + smallButtonWidth, LayoutPixels(78),
                smallButtonWidth, LayoutPixels(26));
            btnProgramApplyOffsetPlus.SetBounds(
                margin * 2 + smallButtonWidth, LayoutPixels(18),
                smallButtonWidth, LayoutPixels(26));
            btnProgramApplyOffsetMinus.SetBounds(
                margin * 2 + smallButtonWidth, LayoutPixels(47),
                smallButtonWidth, LayoutPixels(26));
            LayoutPointButtonRow(
                new[] { btnProgramPointAdd, btnProgramPointInsert,
                        btnProgramPointDelete, btnProgramPointSelectAll },
                LayoutPixels(22));
            LayoutPointButtonRow(
                new[] { btnProgramPointLoadFromLocal, btnProgramPointReadFromMcu,
                        btnProgramPointDownloadToMcu },
                LayoutPixels(56));
            // The points grid sits below both button rows and keeps at least 50 pixels of height.
            dgvProgramPoints.SetBounds(
                margin, LayoutPixels(90),
                pointsWidth - margin * 2,
                Math.Max(LayoutPixels(50),
                         groupBoxProgramPoints.Height - LayoutPixels(98)));
        }

        /// <summary>
        /// The 24-pixel top offset leaves room for the group caption; the grid fills the rest with
        /// a floor of 130 pixels.
        /// </summary>
        private void FitGroupGrid(GroupBox group, Control grid)
        {
            int margin = LayoutPixels(10);
            int top = LayoutPixels(24);
            grid.SetBounds(
                margin,
                top,
                group.ClientSize.Width - margin * 2,
                Math.Max(LayoutPixels(130), group.ClientSize.Height - top - margin));
        }

        /// <summary>
        /// Lays labels and values out in two columns at 29-pixel row spacing starting 34 pixels
        /// down, with rightStartRow pushing the right column lower. A 212-pixel group gives
        /// columnWidth = (212 - 24) / 2 = 94, labelWidth = min(60, 39) = 39 and value boxes 55
        /// wide. The label and value arrays are indexed together, so each value array needs at
        /// least as many entries as its labels.
        /// </summary>
        private void LayoutPointCoordinateFields(
            GroupBox group,
            Control[] leftLabels,
            Control[] leftValues,
            Control[] rightLabels,
            Control[] rightValues,
            int rightStartRow = 0)
        {
            int margin = LayoutPixels(8);
            int columnWidth = (group.Width - margin * 3) / 2;
            int labelWidth = Math.Min(
                LayoutPixels(60), columnWidth * 42 / 100);
            void LayoutColumn(
                Control[] labels,
                Control[] values,
                int left,
                int startRow)
            {
                for (int row = 0; row < labels.Length; ++row)
                {
                    int y = LayoutPixels(34 + (row + startRow) * 29);
                    labels[row].SetBounds(
                        left, y, labelWidth, LayoutPixels(23));
                    values[row].SetBounds(
                        left + labelWidth, y,
                        columnWidth - labelWidth, LayoutPixels(23));
                }
            }
            LayoutColumn(leftLabels, leftValues, margin, 0);
            LayoutColumn(rightLabels, rightValues,
                         margin * 2 + columnWidth, rightStartRow);
        }

        /// <summary>
        /// Gives each button an equal share of the points group's width; four buttons in 212 pixels
        /// get (212 - 30) / 4 = 45 each. A button parented elsewhere is skipped but still keeps its
        /// slot, so the others do not shift.
        /// </summary>
        private void LayoutPointButtonRow(Button[] buttons, int y)
        {
            int margin = LayoutPixels(6);
            int width = (groupBoxProgramPoints.Width - margin * (buttons.Length + 1)) /
                        buttons.Length;
            for (int i = 0; i < buttons.Length; ++i)
            {
                if (buttons[i].Parent != groupBoxProgramPoints)
                    continue;
                buttons[i].SetBounds(
                    margin + i * (width + margin), y, width,
                    LayoutPixels(28));
            }
        }
    }
}
