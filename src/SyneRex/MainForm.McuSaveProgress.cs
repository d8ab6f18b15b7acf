/*
 * Drives the MCU save progress dialog and the database work that follows an MCU save, along with
 * status-strip I/O progress, MCU startup readiness checks, program-grid selection memory and
 * operation summary text. BeginMcuSaveProgress and EndMcuSaveProgress keep a nesting depth, so
 * only the outermost pair opens the dialog and disables the main and task editor windows. The
 * outermost end then either closes the dialog or hands off to CompleteMcuDatabaseSaveAsync. That
 * method runs the actions queued by QueueMcuSaveDatabaseWrite one at a time on the thread pool,
 * and FlushMirrorAsync then writes the pending mirror entries and clears matching server drafts.
 * While the dialog exists, I/O progress and stage text go into it instead of the status strip, and
 * startup readiness is tied to an epoch counter and the current serial manager so stale checks
 * stop counting once either changes.
 */
using System.Buffers;
using System.Collections.Concurrent;
using System.Globalization;
using System.IO;
using System.IO.Pipes;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using Dalbezo.Accounts;
using Dalbezo.Data;
using Microsoft.Win32;
using OpenCvSharp;


namespace SyneRex
{
    public partial class MainForm : Form
    {
        /// <summary>
        /// Writes pending mirror entries to the host database for the editor machine. Returns true
        /// when nothing was pending or the save completed. Returns false when the editor is
        /// closing, another server call is running, the user declines the overwrite prompt, or any
        /// step throws. Progress moves through stages 0/3 to 3/3 on the save dialog when one is
        /// open.
        /// </summary>
        private async Task<bool> FlushMirrorAsync()
        {
            // _editorServerBusy acts as a single-entry guard: a second caller gets false at once
            // rather than waiting, and CompleteMcuDatabaseSaveAsync records that false as a
            // database failure.
            if (_editorClosing || _editorServerBusy) return false;
            if (_pendingMirror.Count == 0) return true;
            _editorServerBusy = true;
            try
            {
                // The pending entries are snapshotted so entries added during the awaits are
                // neither written nor removed in this pass; they stay pending for the next flush.
                var writes = _pendingMirror.ToDictionary(pair => pair.Key, pair => pair.Value, StringComparer.Ordinal);
                string readStage = LocalText("读取数据库备份", "Reading database backup");
                ReportMcuDatabaseWait(readStage, 0, 3);
                var machine = await ResolveEditorMachineAsync();
                using var database = new HostMachineUserDataStore();
                // Only the keys about to be written are loaded; the stored values are used below
                // to detect a database copy that differs from what this window is about to write.
                var stored = await Task.Run(() => database.LoadComponents(machine, writes.Keys));
                string writeStage = LocalText("写入数据库备份", "Writing database backup");
                ReportMcuDatabaseWait(writeStage, 1, 3);
                // The prompt appears only after an earlier flush failed (the flag is set in the
                // catch below) and the database now returns stored data whose JSON differs from at
                // least one pending value.
                if (_mirrorRetryNeedsConfirmation && stored.Count != 0
                    && writes.Any(pair => !ProgramMirrorData.EqualJson(stored.GetValueOrDefault(pair.Key), pair.Value)))
                {
                    // The message box is owned by the save dialog when one is open, so it shows
                    // above it; No is the default button.
                    if (AppMessageBox.Show(_mcuSaveProgress ?? (IWin32Window)this,
                            "数据库已恢复，但镜像与本窗口最后一次确认的 MCU 数据不同。\r\n是否更新数据库镜像？选择否则保留数据库镜像，可重新读取 MCU 后再比较。",
                            "数据库镜像同步",
                            MessageBoxButtons.YesNo,
                            MessageBoxIcon.Question,
                            MessageBoxDefaultButton.Button2) != DialogResult.Yes)
                    {
                        // On No, each snapshotted entry whose pending value still equals the
                        // snapshot is dropped, keeping the database mirror as it is; entries
                        // replaced in the meantime stay pending.
                        foreach (var pair in writes)
                            if (_pendingMirror.GetValueOrDefault(pair.Key) == pair.Value)
                                _pendingMirror.Remove(pair.Key);
                        _mirrorRetryNeedsConfirmation = false;
                        return false;
                    }
                }
                // The confirmation flag is cleared only after this save succeeds, so a failure
                // here leaves the next retry prompting.
                await Task.Run(() => database.SaveComponents(machine, writes, "Host/McuConfirmed"));
                string draftStage = LocalText("更新数据库草稿", "Updating database drafts");
                ReportMcuDatabaseWait(draftStage, 2, 3);
                _mirrorRetryNeedsConfirmation = false;
                foreach (var pair in writes)
                {
                    // Same rule as above: an entry is cleared only if no newer value replaced it
                    // during the awaits.
                    if (_pendingMirror.TryGetValue(pair.Key, out var written) && written == pair.Value)
                        _pendingMirror.Remove(pair.Key);
                    // A server draft whose data now matches the saved mirror JSON is rewritten
                    // with null data at its current version, and the returned draft replaces the
                    // cached one. Drafts with different data are left untouched.
                    if (_serverDrafts.TryGetValue(pair.Key, out var draft))
                    {
                        if (draft.Data is { } data && ProgramMirrorData.EqualJson(data.GetRawText(), pair.Value))
                            _serverDrafts[pair.Key] = await WriteServerDraftAsync(database, machine, pair.Key, draft.Version, null);
                    }
                }
                ReportMcuSaveProgress(draftStage, 3, 3);
                SetEditorSaveStatus("MCU 已保存，数据库镜像已更新");
                return true;
            }
            catch (Exception exception)
            {
                // Any failure arms the confirmation prompt for the next attempt and keeps the
                // pending entries so they can be retried.
                _mirrorRetryNeedsConfirmation = true;
                SetEditorSaveStatus("MCU 已保存，数据库镜像未更新：" + exception.Message);
                return false;
            }
            finally
            {
                // Released in finally so neither an exception nor the early No return leaves later
                // flushes refused.
                _editorServerBusy = false;
            }
        }

        /// <summary>
        /// Captures the current in-memory state of one program slot as a backup record keyed
        /// "Slot:{slotIndex}". Functions are sorted by FunctionId, so the same slot content always
        /// produces the same ordering, and writeMirror is passed through to RecordMcuBackup.
        /// </summary>
        private void RecordMcuSlotBackup(int slotIndex, bool writeMirror = true)
        {
            var model = _programSlots[slotIndex];
            var operations = model.Operations.Select(BuildProgramOperationFileItem).ToList();
            var functions = model.Functions.OrderBy(f => f.FunctionId).Select(BuildProgramFunctionFileItem).ToList();
            var item = new ProgramSlotFileItem
            {
                ProgramIndex = slotIndex,
                Name = NormalizeProgramSlotName(slotIndex, GetProgramSlotDisplayName(slotIndex)),
                Operations = operations,
                Functions = functions
            };
            RecordMcuBackup($"Slot:{slotIndex}", item, writeMirror);
        }

        private void RecordMcuPointBackup(bool writeMirror = true)
        {
            // Null labels become empty strings, and the whole point list is recorded under the
            // single key "Points".
            var points = _programPoints
                .Select(p => new ProgramPointFileItem { Label = p.Label ?? "", X = p.X, Y = p.Y, Z = p.Z, R = p.R })
                .ToList();
            RecordMcuBackup("Points", points, writeMirror);
        }
        /// <summary>
        /// Begins a possibly nested MCU save. Only the outermost call, when the depth goes from 0
        /// to 1, resets the result text, records whether a program transfer was already busy, marks
        /// the database phase as succeeding so far and creates the progress dialog.
        /// </summary>
        private IDisposable BeginMcuSaveProgress(string title)
        {
            _mcuSaveProgressDepth++;
            if (_mcuSaveProgressDepth == 1 && !IsDisposed)
            {
                _mcuSaveResultDetails = _mcuSaveResultSummary = null;
                _mcuSaveTransferBusyAtStart = _programTransferBusy;
                _mcuSaveDatabaseSucceeded = true;
                // The dialog copies the task editor's TopMost setting so an always-on-top editor
                // does not hide it.
                _mcuSaveProgress = new McuSaveProgressForm(title)
                {
                    TopMost = _taskEditorWindow?.TopMost == true
                };
                // When the main form is hidden, the dialog is created but not shown and no windows
                // are disabled.
                if (Visible)
                {
                    _mcuSaveProgress.ShowFor(this);
                    // Each window's previous Enabled value is saved so CloseMcuSaveProgress can
                    // restore it rather than enabling it unconditionally.
                    foreach (Form window in new Form?[] { this, _taskEditorWindow })
                    {
                        if (window is null || window.IsDisposed) continue;
                        _mcuSaveWindows.Add((window, window.Enabled));
                        window.Enabled = false;
                    }
                }
                // The status-strip bar is hidden because BeginIoOperation and ReportIoProgress
                // send their output to the dialog while it exists.
                _ioProgress.Visible = false;
            }
            return new McuSaveProgressScope(this);
        }
        /// <summary>
        /// Only the outermost end does any work. During a workspace operation the dialog closes at
        /// once and the database phase is left for CompleteWorkspaceDatabaseAsync to start.
        /// Otherwise, if the save has not failed and there are queued writes or pending mirror
        /// entries, the database phase starts and closes the dialog when it is done.
        /// </summary>
        private void EndMcuSaveProgress()
        {
            if (--_mcuSaveProgressDepth != 0) return;
            if (_workspaceProgressDepth > 0)
            {
                CloseMcuSaveProgress();
                return;
            }
            if (_mcuSaveDatabaseSucceeded && (_mcuSaveDatabaseWrites.Count != 0 || _pendingMirror.Count != 0))
            {
                _mcuSaveDatabaseInProgress = true;
                // The task is stored without being awaited so CompleteWorkspaceDatabaseAsync can
                // await the same run later; the dialog stays open until it finishes.
                _mcuSaveCompletion = CompleteMcuDatabaseSaveAsync(closeProgress: true);
                return;
            }
            CloseMcuSaveProgress();
        }
        /// <summary>
        /// Queued actions are not run here. CompleteMcuDatabaseSaveAsync runs them in queue order
        /// on the thread pool after the outermost save ends.
        /// </summary>
        private void QueueMcuSaveDatabaseWrite(Action write)
        {
            _mcuSaveDatabaseWrites.Add(write);
        }
        /// <summary>
        /// Starts the database phase without closing the dialog, but only if it is not already
        /// running and there is work to do. It then awaits whichever run is stored in
        /// _mcuSaveCompletion and reports the overall success flag.
        /// </summary>
        private async Task<bool> CompleteWorkspaceDatabaseAsync()
        {
            if (!_mcuSaveDatabaseInProgress && _mcuSaveDatabaseSucceeded &&
                (_mcuSaveDatabaseWrites.Count != 0 || _pendingMirror.Count != 0))
            {
                _mcuSaveDatabaseInProgress = true;
                _mcuSaveCompletion = CompleteMcuDatabaseSaveAsync(closeProgress: false);
            }
            // When EndMcuSaveProgress has already started a run, this awaits that same task, so
            // both callers see one result.
            await _mcuSaveCompletion;
            return _mcuSaveDatabaseSucceeded;
        }
        /// <summary>
        /// Runs the queued database actions and then the mirror flush, setting
        /// _mcuSaveDatabaseSucceeded; closeProgress decides whether the save dialog closes at the
        /// end.
        /// </summary>
        private async Task CompleteMcuDatabaseSaveAsync(bool closeProgress = true)
        {
            // Yielding first lets the caller receive the task and store it in _mcuSaveCompletion
            // before any work or progress reporting begins.
            await Task.Yield();
            // The transfer result is captured now because later status updates can overwrite these
            // fields before the finally block runs.
            string? transferDetails = _mcuSaveResultDetails;
            string? transferSummary = _mcuSaveResultSummary;
            // A failed transfer is recognised only by the word "failed" in its summary, compared
            // case-insensitively.
            bool transferFailed = transferSummary?.Contains("failed", StringComparison.OrdinalIgnoreCase) == true;
            // The queue is copied and cleared before running, so actions queued during this run
            // wait for the next one.
            var writes = _mcuSaveDatabaseWrites.ToArray();
            _mcuSaveDatabaseWrites.Clear();
            try
            {
                string stage = LocalText("保存数据库配置", "Saving database settings");
                // Actions run one after another. With 4 actions the dialog shows waiting at 0/4,
                // then 1/4 after the first finishes, and so on up to 4/4. The first action that
                // throws ends the loop, and the remaining ones do not run.
                for (int i = 0; i < writes.Length; i++)
                {
                    ReportMcuDatabaseWait(stage, i, writes.Length);
                    await Task.Run(writes[i]);
                    ReportMcuSaveProgress(stage, i + 1, writes.Length);
                }
                // The mirror flush happens only after every queued action has succeeded. A false
                // result from it, whether busy, declined or failed, counts as a database failure.
                _mcuSaveDatabaseSucceeded = await FlushMirrorAsync();
            }
            catch (Exception exception)
            {
                _mcuSaveDatabaseSucceeded = false;
                SetEditorSaveStatus("MCU 已保存，数据库镜像未更新：" + exception.Message);
            }
            finally
            {
                // Keep a concurrent transfer failure visible if the database finishes later.
                if (transferFailed)
                {
                    _mcuSaveResultDetails = transferDetails;
                    _mcuSaveResultSummary = transferSummary;
                }
                // Cleared before closing so a later EndMcuSaveProgress or
                // CompleteWorkspaceDatabaseAsync can start a new run.
                _mcuSaveDatabaseInProgress = false;
                if (closeProgress) CloseMcuSaveProgress();
            }
        }
        /// <summary>
        /// Restores each disabled window, finishes the dialog and shows the stored result status.
        /// The result fields are then cleared so the same result is not shown again.
        /// </summary>
        private void CloseMcuSaveProgress()
        {
            var progress = _mcuSaveProgress;
            _mcuSaveProgress = null;
            // The task editor is also re-enabled when a program transfer was busy at the start but
            // has since ended, because its saved Enabled value was recorded while that transfer
            // was running.
            foreach (var (window, enabled) in _mcuSaveWindows)
                if (!window.IsDisposed)
                    window.Enabled = enabled || (window == _taskEditorWindow && _mcuSaveTransferBusyAtStart && !_programTransferBusy);
            _mcuSaveWindows.Clear();
            progress?.Finish();
            // The status is set only when both the details and the summary are present.
            if (_mcuSaveResultDetails is not null && _mcuSaveResultSummary is not null && !IsDisposed)
                SetStatusWithSummary(_mcuSaveResultDetails, _mcuSaveResultSummary);
            _mcuSaveResultDetails = _mcuSaveResultSummary = null;
        }
        /// <summary>
        /// Marks a step as finished. ReportMcuDatabaseWait is the variant called with the count
        /// before a step starts, and both do nothing when no dialog is open.
        /// </summary>
        private void ReportMcuSaveProgress(string text, int completed, int total)
        {
            _mcuSaveProgress?.SetProgress(text, completed, total);
        }
        private void ReportMcuDatabaseWait(string text, int completed, int total)
        {
            _mcuSaveProgress?.SetWaitingProgress(text, completed, total);
        }
        private void SetMcuSaveStage(string text)
        {
            _mcuSaveProgress?.SetStage(text);
        }
        /// <summary>
        /// Bumping the epoch makes every readiness check that captured the old value fail
        /// IsCurrentMcuStartupConnection. Dropping the cached task forces the next
        /// EnsureMcuApplicationReadyAsync to start a fresh wait.
        /// </summary>
        private void InvalidateMcuStartupReadiness()
        {
            _mcuStartupEpoch++;
            _mcuApplicationReadyTask = null;
        }
        /// <summary>
        /// Also marks the workspace as not loaded and resets the initial load to machine-scope data
        /// read from the MCU, so startup loading can run again.
        /// </summary>
        private void InvalidateMcuStartupWorkspaceState()
        {
            InvalidateMcuStartupReadiness();
            _workspaceDataLoaded = false;
            _startupMcuProgramsReadOk = false;
            _initialWorkspaceLoad = new ProgramLoadRequest(ProgramDataScope.Machine, ProgramLoadSource.Mcu);
            _startupMcuLoadStarted = false;
        }
        /// <summary>
        /// A fire-and-forget check, used only while reset task states are waiting for the
        /// application connection. The manager and epoch are captured first, so an error is shown
        /// only if the same connection is still current.
        /// </summary>
        private async void QueueResetTaskStateReadinessCheck()
        {
            if (!_resetTaskStatesAwaitingApplicationConnection || serial is null)
                return;
            var manager = serial;
            int epoch = _mcuStartupEpoch;
            try
            {
                await EnsureMcuApplicationReadyAsync(manager, epoch);
            }
            catch (IOException exception)
            {
                // An IOException from a connection that was replaced or invalidated in the
                // meantime is dropped without a status message.
                if (IsCurrentMcuStartupConnection(manager, epoch))
                    SetStatus(exception.Message);
            }
        }
        /// <summary>
        /// True only while the form is alive, the epoch is unchanged, the same manager is still
        /// assigned to serial, and its port is open and connected.
        /// </summary>
        private bool IsCurrentMcuStartupConnection(SerialPortManager manager, int epoch)
        {
            return !IsDisposed && !Disposing && epoch == _mcuStartupEpoch
                && ReferenceEquals(serial, manager) && manager is not null
                && manager.IsPortOpen && manager.IsConnected;
        }
        /// <summary>
        /// Shares one wait per connection. A pending or successful task is returned as is, while a
        /// missing, faulted, canceled or false-result task is replaced by a new wait. For example,
        /// two callers during one wait get the same task, and a call after a false result starts
        /// over.
        /// </summary>
        private Task<bool> EnsureMcuApplicationReadyAsync(SerialPortManager manager, int epoch)
        {
            if (!IsCurrentMcuStartupConnection(manager, epoch))
                return Task.FromResult(false);
            if (_mcuApplicationReadyTask is null || _mcuApplicationReadyTask.IsFaulted
                || _mcuApplicationReadyTask.IsCanceled
                || (_mcuApplicationReadyTask.IsCompletedSuccessfully && !_mcuApplicationReadyTask.Result))
                _mcuApplicationReadyTask = WaitForMcuApplicationReadyAsync(manager, epoch);
            return _mcuApplicationReadyTask;
        }
        /// <summary>
        /// Increments the I/O depth. With the save dialog open only its stage text changes.
        /// Otherwise a marquee bar is inserted at position 1 of the status strip if it is not
        /// already there, and the description becomes the status text.
        /// </summary>
        private IDisposable BeginIoOperation(string description)
        {
            _ioOperationDepth++;
            if (_mcuSaveProgress is not null)
            {
                SetMcuSaveStage(AppLocalization.Translate(description));
                return new IoOperationScope(this);
            }
            if (_ioProgress.Owner is null)
                statusStripMain.Items.Insert(1, _ioProgress);
            _ioProgress.Style = ProgressBarStyle.Marquee;
            _ioProgress.Visible = true;
            SetStatus(description);
            // Refresh paints the strip immediately instead of waiting for the next message loop
            // pass.
            statusStripMain.Refresh();
            return new IoOperationScope(this);
        }
        private void ReportIoProgress(string description, int completed, int total)
        {
            // A non-positive total is ignored, which also keeps the percentage below from dividing
            // by zero.
            if (total <= 0) return;
            if (_mcuSaveProgress is not null)
            {
                ReportMcuSaveProgress(AppLocalization.Translate(description), completed, total);
                return;
            }
            // The multiplication is done in long so large counts cannot overflow int, and the
            // result is clamped. For 3 of 8 the integer result is 37, giving "desc: 3/8 · 37%" and
            // the summary "37% (3/8)".
            int percent = (int)Math.Clamp((long)completed * 100 / total, 0, 100);
            if (_ioProgress.Owner is null)
                statusStripMain.Items.Insert(1, _ioProgress);
            _ioProgress.Style = ProgressBarStyle.Continuous;
            _ioProgress.Value = percent;
            _ioProgress.Visible = true;
            SetStatusWithSummary($"{description}: {completed}/{total} · {percent}%", $"{percent}% ({completed}/{total})");
            statusStripMain.Refresh();
        }
        /// <summary>
        /// Stores the current row for the active selection context. Nothing is stored while the
        /// program UI is loading, or when the current cell is missing, out of range, not selected,
        /// or on the new-row placeholder.
        /// </summary>
        private void RememberProgramOperationSelection()
        {
            if (_programUiLoading || dgvProgramSequence.CurrentCell is not { RowIndex: >= 0 } cell ||
                cell.RowIndex >= dgvProgramSequence.Rows.Count || !dgvProgramSequence.Rows[cell.RowIndex].Selected ||
                dgvProgramSequence.Rows[cell.RowIndex].IsNewRow) return;
            _programRowSelections[_programSelectionContext] = cell.RowIndex;
        }
        /// <summary>
        /// Reselects the remembered row for the context, falling back to row 0 when none is saved
        /// or it no longer exists; a saved row 5 in a 3-row grid selects row 0. The parameter grid
        /// is refreshed in every case, including an empty grid.
        /// </summary>
        private void RestoreProgramOperationSelection()
        {
            if (dgvProgramSequence.Rows.Count == 0)
            {
                RefreshProgramParamGrid();
                return;
            }
            int target = _programRowSelections.TryGetValue(_programSelectionContext, out var saved)
                && saved >= 0 && saved < dgvProgramSequence.Rows.Count
                ? saved : 0;
            SelectProgramOperationRow(target);
            RememberProgramOperationSelection();
            RefreshProgramParamGrid();
        }
        /// <summary>
        /// A valid, selected current row is kept, recorded and used to update the title; otherwise
        /// a row is restored from memory.
        /// </summary>
        private void EnsureProgramOperationSelection()
        {
            if (dgvProgramSequence.CurrentCell is { RowIndex: >= 0 } cell
                && cell.RowIndex < dgvProgramSequence.Rows.Count && dgvProgramSequence.Rows[cell.RowIndex].Selected)
            {
                RememberProgramOperationSelection();
                UpdateProgramParameterTitle();
                return;
            }
            RestoreProgramOperationSelection();
        }
        /// <summary>
        /// The title names the type of the current operation, or falls back to the generic label
        /// when there is no current real row.
        /// </summary>
        private void UpdateProgramParameterTitle()
        {
            if (dgvProgramSequence.CurrentCell is { RowIndex: >= 0 } cell
                && cell.RowIndex < dgvProgramSequence.Rows.Count
                && !dgvProgramSequence.Rows[cell.RowIndex].IsNewRow)
            {
                var op = GetProgramOperationModel(dgvProgramSequence.Rows[cell.RowIndex]);
                groupBoxProgramParams.Text = GetProgramOperationDisplayType(op.Type);
                return;
            }
            groupBoxProgramParams.Text = LocalText("指令参数", "Operation Parameters");
        }
        private string GetOperationSummaryName(string key, string configuredName)
        {
            return ComposeDisplayTextForLanguage(key, configuredName);
        }
        private string GetOperationSummaryVariable(string value)
        {
            return GetProgramVariableDisplayValue(value);
        }
        /// <summary>
        /// Text that does not parse as a Y output index is returned unchanged. Otherwise the
        /// configured Y names for the current language are composed with the "Y{index}" key.
        /// </summary>
        private string GetOperationSummaryOutput(string value)
        {
            if (!TryParseProgramYOutputIndex(value, out byte index))
                return value;
            return GetOperationSummaryName($"Y{index}", GetLocalizedConfiguredDisplayName(displayNames.Y, displayNames.YEn, $"Y{index}"));
        }
        /// <summary>
        /// Same pattern for indexer motor targets, using the "M{index}" key.
        /// </summary>
        private string GetOperationSummaryMotor(string value)
        {
            if (!TryParseProgramIndexerMotorTarget(value, out byte index))
                return value;
            return GetOperationSummaryName($"M{index}", GetLocalizedConfiguredDisplayName(displayNames.M, displayNames.MEn, $"M{index}"));
        }
        /// <summary>
        /// Maps a trimmed operand to display text by testing forms in this order, where the first
        /// match wins: X and Y state texts, true and false as 1 and 0, a literal 0 or 1, and timer
        /// inputs as "T{id}.Timeout" or "T{id}.Value". These are followed by X inputs by configured
        /// name, any Y-prefixed text through the output formatter, COUNTER or TASK_FLAG sources,
        /// and finally the variable display.
        /// </summary>
        private string GetOperationSummaryOperand(string value)
        {
            var text = value.Trim();
            if (IsProgramXStateCloseText(text))
                return LocalText("X闭合", "X Closed");
            if (IsProgramXStateOpenText(text))
                return LocalText("X断开", "X Open");
            if (IsProgramYStateCloseText(text))
                return LocalText("Y闭合", "Y Closed");
            if (IsProgramYStateOpenText(text))
                return LocalText("Y断开", "Y Open");
            if (string.Equals(text, bool.TrueString, StringComparison.OrdinalIgnoreCase))
                return "1";
            if (string.Equals(text, bool.FalseString, StringComparison.OrdinalIgnoreCase))
                return "0";
            if (text is "0" or "1")
                return text;
            if (TryParseProgramTimerInput(text, out byte timerId, out bool readTimeout))
                return $"T{timerId}.{(readTimeout ? "Timeout" : "Value")}";
            if (TryParseProgramXInputIndex(text, out byte xIndex))
                return GetOperationSummaryName($"X{xIndex}", GetLocalizedConfiguredDisplayName(displayNames.X, displayNames.XEn, $"X{xIndex}"));
            if (text.StartsWith("Y", StringComparison.OrdinalIgnoreCase))
                return GetOperationSummaryOutput(text);
            if (text.StartsWith("COUNTER ", StringComparison.OrdinalIgnoreCase) ||
                text.StartsWith("TASK_FLAG ", StringComparison.OrdinalIgnoreCase))
                return GetOperationSummaryVariable(GetProgramCompareSourceDisplayValue(text));
            return GetOperationSummaryVariable(text);
        }
        /// <summary>
        /// A numeric value without the variable flag bit is a literal point index and is returned
        /// as is. With the bit set, the masked part n is shown as the display value of
        /// "Variable{n}", and non-numeric text goes straight to the variable display.
        /// </summary>
        private string GetOperationSummaryPoint(string value)
        {
            if (uint.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var pointIndex))
            {
                if ((pointIndex & ProgramPointIndexVariableFlag) == 0)
                    return value;
                return GetOperationSummaryVariable($"Variable{pointIndex & ProgramPointIndexVariableMask}");
            }
            return GetOperationSummaryVariable(value);
        }
    }
}
