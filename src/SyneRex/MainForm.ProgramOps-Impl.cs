/*
 * Moves task slots and the global point table between the editor and the MCU over the serial link,
 * and reports how much storage each one uses. A download follows one order: save the UI into the
 * model, confirm any empty data, build a byte image, write the text metadata, send the image, read
 * it back to verify, then record a backup. A read replaces the model and reloads the UI.
 * SetProgramTransferBusy brackets each transfer, disabling the editing controls while
 * _programTransferBusy is set and restoring them in a finally block. The usage monitor builds the
 * same images in memory, or reads them from the MCU, so the sizes it shows are checked against the
 * limits used on download.
 */
using System;
using System.Buffers.Binary;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO.Ports;
using System.Linq;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using System.Windows.Forms;
using Npgsql;

namespace SyneRex
{
    public partial class MainForm
    {
        /// <summary>
        /// Downloads only the active slot. confirmEmptySlot lets a caller skip the empty-slot
        /// prompt, and writeDictionary lets it skip the data dictionary write. Returns false on the
        /// first failing step, so a later step never runs after an earlier one fails.
        /// </summary>
        private bool DownloadActiveProgramSlotToMcu(bool confirmEmptySlot = true, bool writeDictionary = true)
        {
            // Refuses to start while a server read or write is still running, before any lock or
            // UI state is touched.
            if (_editorServerBusy) { SetStatus("服务器读写尚未完成，请稍后下发"); return false; }
            // The write-tracking handle is disposed when the method returns, on every return path
            // including the early ones below.
            using var dataWriteLock = TrackProgramDataWrite();
            // Pending grid edits are committed and the UI is saved into _programSlots before
            // anything reads the slot. Without this, the image would be built from the last saved
            // model and would miss what is on screen.
            CommitProgramEditorEdits();
            SaveActiveProgramSlotFromUi();
            // The firmware and remark checks can stop the download before the busy state is set,
            // so a cancel here leaves the controls untouched.
            if (!EnsureSignalWaitFirmwareForSlots(new[] { _activeProgramIndex })) return false;
            if (!ConfirmAndTruncateProjectTextRemarks(new[] { _activeProgramIndex }, false)) return false;
            SetProgramTransferBusy(true);
            try
            {
                // Runs inside the try block so that a cancel still reaches the finally block that
                // clears the busy state.
                if (confirmEmptySlot && !ConfirmEmptyProgramSlotDownloads(new[] { _activeProgramIndex }))
                {
                    SetStatus($"{GetProgramSlotStatusName(_activeProgramIndex)}下载已取消: 本地任务为空");
                    return false;
                }
                // The progress scope stays open until the method returns. Running tasks are
                // stopped only after the user has confirmed and before storage is written.
                using var progress = BeginMcuSaveProgress(LocalText("任务下发", "Save task to MCU"));
                StopProgramTasksBeforeStorageWrite();

                SetStatus($"下载任务进度: {_activeProgramIndex + 1}/{ProgramSlotCount}");

                // Builds the header and record stream in memory. A slot over
                // ProgramOpSlotMaxImageSize fails here, and nothing has been sent to the MCU yet.
                if (!TryBuildProgramSlotImage(_programSlots[_activeProgramIndex], out var programPackage, out var error))
                {
                    AppMessageBox.Show($"{GetProgramSlotStatusName(_activeProgramIndex)}下载编译失败: {error}");
                    SetStatus($"{GetProgramSlotStatusName(_activeProgramIndex)} image build failed: {error}");
                    return false;
                }
                // Remarks and function names are written before the image itself, using the built
                // package.
                if (!TryWriteProgramTextMetadata(_activeProgramIndex, programPackage, out error))
                {
                    AppMessageBox.Show($"{GetProgramSlotStatusName(_activeProgramIndex)}备注/函数名写入失败: {error}");
                    SetStatus($"{GetProgramSlotStatusName(_activeProgramIndex)} text metadata failed: {error}");
                    return false;
                }
                if (!TrySendProgramSlotImage(_activeProgramIndex, programPackage))
                {
                    SetStatus($"{GetProgramSlotStatusName(_activeProgramIndex)} download failed");
                    return false;
                }
                // After sending, the image is read back and compared with programPackage. The
                // backup is recorded only after this check passes.
                if (!TryVerifyProgramSlotImage(_activeProgramIndex, programPackage, out var verifyError))
                {
                    AppMessageBox.Show($"{GetProgramSlotStatusName(_activeProgramIndex)}下载后回读校验失败: {verifyError}");
                    SetStatus($"{GetProgramSlotStatusName(_activeProgramIndex)} verify failed: {verifyError}");
                    return false;
                }
                // The dictionary is written after the slot backup is recorded. If the dictionary
                // write fails, the method returns false even though the task itself is already on
                // the MCU and backed up.
                RecordMcuSlotBackup(_activeProgramIndex, true);
                if (writeDictionary && !TryWriteDataDictionaryMetadata(out var dictionaryError))
                {
                    AppMessageBox.Show($"任务已写入，但数据字典写入 MCU 失败: {dictionaryError}");
                    SetStatus($"Data dictionary download failed: {dictionaryError}");
                    return false;
                }
                SetStatus($"{GetProgramSlotStatusName(_activeProgramIndex)}已下载到MCU");
                SaveProjectTextRecoveryBackup("download-task");
                RefreshProgramModeCompatibilityState();
                return true;
            }
            finally
            {
                SetProgramTransferBusy(false);
            }
        }

        /// <summary>
        /// Replaces the active slot in the editor with the copy stored on the MCU, after the user
        /// agrees to discard the current editor content.
        /// </summary>
        private bool ReadActiveProgramSlotFromMcu()
        {
            if (!ConfirmEditorReplacement()) return false;
            SetProgramTransferBusy(true);
            try
            {
                // A missing, closed or unconnected serial link stops the read before any local
                // state changes.
                if (serial == null || !serial.IsPortOpen || !serial.IsConnected)
                {
                    AppMessageBox.Show(StartupText("机器未连接，无法读取当前任务", "Machine is not connected. Cannot read the current task."));
                    SetStatus(StartupText("当前任务读取失败: 机器未连接", "Current task read failed: machine is not connected"));
                    return false;
                }

                // The current UI is saved into the model first, so that the empty-slot branch
                // below can keep the slot name the user sees.
                SaveActiveProgramSlotFromUi();

                // The per-slot text protocol flag and both dictionary flags are cleared before the
                // read, so that values from an earlier read do not carry over if this one fails.
                _programTextProtocolAvailableSlots.Remove(_activeProgramIndex);
                _dataDictionaryMetadataAuthoritative = false;
                _dataDictionaryProtocolAvailable = false;
                SetStatus(StartupText($"读取任务进度: {_activeProgramIndex + 1}/{ProgramSlotCount}", $"Task read progress: {_activeProgramIndex + 1}/{ProgramSlotCount}"));
                if (!TryReadProgramSlotImage(_activeProgramIndex, out var slot, out var error))
                {
                    // A read that reports an empty slot counts as success. The slot becomes a
                    // default model that keeps only its old name, and the backup is recorded as
                    // not downloaded (false).
                    if (IsProgramSlotEmptyRead(error))
                    {
                        var emptyName = _programSlots[_activeProgramIndex].Name;
                        slot = CreateDefaultProgramSlotModel();
                        slot.Name = emptyName;
                        _programSlots[_activeProgramIndex] = slot;
                        UpdateProgramSlotUiStateFromContent(_activeProgramIndex);
                        LoadProgramSlotIntoUi(_activeProgramIndex);
                        UpdateProgramUsageMonitor();
                        SetStatus($"{GetProgramSlotStatusName(_activeProgramIndex)}已确认为空");
                        RecordMcuSlotBackup(_activeProgramIndex, false);
                        return true;
                    }
                    AppMessageBox.Show(StartupText($"{GetProgramSlotStatusName(_activeProgramIndex)}读取失败: {error}", $"{GetProgramSlotStatusName(_activeProgramIndex)} read failed: {error}"));
                    SetStatus(StartupText($"{GetProgramSlotStatusName(_activeProgramIndex)}读取失败: {error}", $"{GetProgramSlotStatusName(_activeProgramIndex)} read failed: {error}"));
                    return false;
                }

                // The slot's applied-metadata marker is removed because the slot object is
                // replaced. The points parsed with the slot are dropped, since the point list is
                // loaded from the global table by ReadProgramPointsFromMcu.
                _programTextMetadataApplied.Remove(_activeProgramIndex, out _);
                slot.Points.Clear();
                _programSlots[_activeProgramIndex] = slot;
                UpdateProgramSlotUiStateFromContent(_activeProgramIndex);
                LoadProgramSlotIntoUi(_activeProgramIndex);
                // A dictionary read failure does not fail the slot read. The display-name backup
                // is recorded only when the dictionary was read and applied.
                if (TryReadAndApplyDataDictionaryMetadata(out var dictionaryError))
                {
                    RecordMcuBackup("DisplayNames", CloneDisplayNameConfig(displayNames), false);
                }
                RefreshProgramModeCompatibilityState();
                SaveProjectTextRecoveryBackup("read-task");
                SetStatus($"{GetProgramSlotStatusName(_activeProgramIndex)}已从MCU读取");
                return true;
            }
            finally
            {
                SetProgramTransferBusy(false);
            }
        }

        /// <summary>
        /// Collects the display names of the listed slots that are empty and asks once for all of
        /// them. Indexes outside 0..ProgramSlotCount-1 are skipped without error.
        /// </summary>
        private bool ConfirmEmptyProgramSlotDownloads(IEnumerable<int> slotIndexes)
        {
            var emptyNames = new List<string>();
            foreach (var slotIndex in slotIndexes)
            {
                if (slotIndex < 0 || slotIndex >= ProgramSlotCount)
                {
                    continue;
                }
                if (IsProgramSlotEmpty(_programSlots[slotIndex]))
                {
                    emptyNames.Add(GetProgramSlotStatusName(slotIndex));
                }
            }
            // For example, if slots 0 and 2 are empty, two names are passed on and the user sees
            // the bulleted list form of the prompt.
            return ConfirmDownloadWillClearMcuConfigs(emptyNames);
        }

        /// <summary>
        /// Returns true without showing a dialog when the list is empty. Otherwise it asks the user
        /// to confirm that the download will clear the named configs on the MCU.
        /// </summary>
        private bool ConfirmDownloadWillClearMcuConfigs(IReadOnlyList<string> configNames)
        {
            if (configNames.Count == 0)
            {
                return true;
            }
            // A single name gets a one-sentence message. Two or more names are joined into a dash
            // list, one name per line.
            var message = configNames.Count == 1
                ? $"本地{configNames[0]}为空，下载后将会清空MCU中的{configNames[0]}配置。\r\n是否继续？"
                : "以下本地配置为空，下载后将会清空MCU中的对应配置：\r\n\r\n- "
                    + string.Join("\r\n- ", configNames)
                    + "\r\n\r\n是否继续？";
            // Button2 (No) is the default button, so pressing Enter cancels the download. Only an
            // explicit Yes returns true.
            return AppMessageBox.Show(message, "确认下载空配置", MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) == DialogResult.Yes;
        }
        /// <summary>
        /// Reads the global point table image from the MCU, parses it into point items, then
        /// applies the point labels stored with it.
        /// </summary>
        private bool ReadProgramPointsFromMcu()
        {
            if (!ConfirmEditorReplacement()) return false;
            SetProgramTransferBusy(true);
            try
            {
                if (serial == null || !serial.IsPortOpen || !serial.IsConnected)
                {
                    AppMessageBox.Show("机器未连接，无法读取点阵");
                    SetStatus("点阵读取失败: 机器未连接");
                    return false;
                }
                // Both point metadata flags are reset before the read, so a failed read leaves
                // them false.
                _pointTextMetadataAuthoritative = false;
                _pointTextProtocolAvailable = false;
                var loadedPoints = new List<ProgramPointFileItem>();
                // The whole image is parsed, from offset 0 for its full length. If either the read
                // or the parse fails, error holds the reason and the local points stay unchanged.
                if (!TryReadGlobalPointTableImageBytes(out var pointImage, out var error)
                    || !TryParseProgramPointTable(pointImage, 0, (uint)pointImage.Length, loadedPoints, out error))
                {
                    SetStatus($"点阵读取失败: {error}");
                    return false;
                }
                var hasFallbackMetadata = TryApplyPointTextMetadata(pointImage, loadedPoints, out var metadataError);
                // The labels count as authoritative if the fallback metadata matched the image, or
                // if _pointTextProtocolAvailable is set by the time this line runs.
                _pointTextMetadataAuthoritative = hasFallbackMetadata || _pointTextProtocolAvailable;
                if (!ApplyProgramPointsReadFromMcu(loadedPoints, "读取MCU点阵"))
                {
                    SetStatus("点阵读取已取消: MCU为空，保留本地点阵");
                    return false;
                }
                SetStatus(hasFallbackMetadata
                    ? $"全局点阵及备注已从MCU读取: {_programPoints.Count}点"
                    : $"全局点阵已从MCU读取: {_programPoints.Count}点（MCU无匹配备注）");
                SaveProjectTextRecoveryBackup("read-points");
                return true;
            }
            finally
            {
                SetProgramTransferBusy(false);
            }
        }
        /// <summary>
        /// Saves the current grid into the model, swaps in the loaded points and reloads the grid,
        /// in that order. It returns true after doing so.
        /// </summary>
        private bool ApplyProgramPointsReadFromMcu(IReadOnlyList<ProgramPointFileItem> pointsToLoad, string actionName, bool confirmEmptyOverwrite = true)
        {
            SaveProgramPointsFromUi();
            ReplaceProgramPoints(pointsToLoad);
            LoadProgramPointsIntoUi();
            return true;
        }

        /// <summary>
        /// Wraps the core download in the server-busy check, the write-tracking handle and the busy
        /// state, so that every early return in the core still clears the busy state.
        /// </summary>
        private bool DownloadProgramPointsToMcu(bool confirmEmptyPointTable = true)
        {
            if (_editorServerBusy) { SetStatus("服务器读写尚未完成，请稍后下发"); return false; }
            using var dataWriteLock = TrackProgramDataWrite();
            SetProgramTransferBusy(true);
            try { return DownloadProgramPointsToMcuCore(confirmEmptyPointTable); }
            finally { SetProgramTransferBusy(false); }
        }
        /// <summary>
        /// Sends the global point table, following the same build, metadata, send and verify order
        /// that the slot download uses.
        /// </summary>
        private bool DownloadProgramPointsToMcuCore(bool confirmEmptyPointTable = true)
        {
            if (serial == null || !serial.IsPortOpen || !serial.IsConnected)
            {
                AppMessageBox.Show("机器未连接，无法下载点阵");
                SetStatus("点阵下载失败: 机器未连接");
                return false;
            }

            SaveProgramPointsFromUi();
            // An empty slot array with the points flag set limits the remark check to the point
            // labels.
            if (!ConfirmAndTruncateProjectTextRemarks(Array.Empty<int>(), true)) return false;
            // Asks for confirmation only when the local table has no points and the caller did not
            // turn the prompt off.
            if (confirmEmptyPointTable && _programPoints.Count == 0 && !ConfirmDownloadWillClearMcuConfigs(new[] { "点阵" }))
            {
                SetStatus("点阵下载已取消: 本地点阵为空");
                return false;
            }

            using var progress = BeginMcuSaveProgress(LocalText("点阵下发", "Save points to MCU"));
            StopProgramTasksBeforeStorageWrite();
            // The image is built from _programPoints after the grid has been saved, and it is
            // rejected if it is larger than ProgramPointTableMaxImageSize.
            if (!TryBuildGlobalPointTableImage(out var pointImage, out var error))
            {
                AppMessageBox.Show($"点阵下载编译失败: {error}");
                SetStatus($"Point table build failed: {error}");
                return false;
            }
            if (!TryWritePointTextMetadata(pointImage, out error))
            {
                AppMessageBox.Show($"点阵备注写入失败: {error}");
                SetStatus($"Point label metadata failed: {error}");
                return false;
            }

            SetStatus($"下载全局点阵: {_programPoints.Count}点");
            if (!TrySendGlobalPointTableImage(pointImage))
            {
                SetStatus("Point table download failed");
                return false;
            }
            if (!TryVerifyGlobalPointTableImage(pointImage, out var verifyError))
            {
                AppMessageBox.Show($"点阵下载后回读校验失败: {verifyError}");
                SetStatus($"Point table verify failed: {verifyError}");
                return false;
            }
            SetStatus($"全局点阵已下载到MCU: {_programPoints.Count}点");
            // The point backup is recorded only after the read-back check has passed.
            RecordMcuPointBackup(true);
            SaveProjectTextRecoveryBackup("download-points");
            return true;
        }

        /// <summary>
        /// Sets the transfer flag and enables or disables the editing controls to match. The flag
        /// is not a counter, so calling it with true while it is already busy does nothing, and the
        /// first call with false clears the busy state.
        /// </summary>
        private void SetProgramTransferBusy(bool busy)
        {
            // The port state is read on every call, even when the early return below skips the
            // update.
            var portReady = serial != null && serial.IsPortOpen && serial.IsConnected;
            if (_programTransferBusy == busy) return;
            _programTransferBusy = busy;
            // The I/O progress bar is hidden only when no other I/O operation is open, as tracked
            // by _ioOperationDepth.
            if (!busy && _ioOperationDepth == 0)
            {
                _ioProgress.Visible = false;
            }

            if (groupBoxSelectProgram != null) groupBoxSelectProgram.Enabled = !busy;
            if (groupBoxProgramTypes != null) groupBoxProgramTypes.Enabled = !busy;
            if (groupBoxProgramSequence != null) groupBoxProgramSequence.Enabled = !busy;
            // The task editor window also stays disabled while an MCU save progress scope is open,
            // even after the busy state is cleared.
            if (_taskEditorWindow != null) _taskEditorWindow.Enabled = !busy && _mcuSaveProgress == null;
            if (groupBoxProgramParams != null) groupBoxProgramParams.Enabled = !busy;
            if (groupBoxProgramPoints != null) groupBoxProgramPoints.Enabled = !busy;
            if (groupBoxProgramPointMatrix != null) groupBoxProgramPointMatrix.Enabled = !busy;
            if (btnProgramSetCurrentPoint != null) btnProgramSetCurrentPoint.Enabled = !busy;
            if (btnProgramMoveToSelectedPoint != null) btnProgramMoveToSelectedPoint.Enabled = !busy;
            if (groupBoxProgramOffsets != null) groupBoxProgramOffsets.Enabled = !busy;

            // The read and statistics buttons also require a connected port. The download button
            // instead depends on HostOwnsConfigurationModeForUi.
            if (btnProgramReadFromMcu != null) btnProgramReadFromMcu.Enabled = !busy && portReady;
            if (btnProgramDownloadToMcu != null) btnProgramDownloadToMcu.Enabled = !busy && HostOwnsConfigurationModeForUi();
            if (btnProgramReadAllFromMcu != null) btnProgramReadAllFromMcu.Enabled = !busy && portReady;
            if (btnProgramUsageStatFromMcu != null) btnProgramUsageStatFromMcu.Enabled = !busy && portReady;
            // When the busy state is cleared, ApplyConfigurationModeUiLock runs last, so its lock
            // can override the Enabled values set above.
            if (busy) SetStatus($"任务传输中... 当前槽位 {_activeProgramIndex + 1}/{ProgramSlotCount}");
            else ApplyConfigurationModeUiLock();
        }

        /// <summary>
        /// Recomputes the usage rows from local data only. The total label is cleared because a
        /// total is shown only after statistics are read from the MCU.
        /// </summary>
        private void UpdateProgramUsageMonitor()
        {
            // Mono's DataGridView.Dispose clears its rows and raises RowsRemoved, which lands here
            // while the window's grids are being disposed.
            if (Disposing)
                return;
            var points = GetProgramPointSnapshotForUsage();
            for (var i = 0; i < ProgramSlotCount; i++)
            {
                // The active slot is taken from the UI, so edits that have not been saved are
                // counted. Every other slot is cloned from _programSlots, so building its usage
                // cannot change the live model.
                var slot = i == _activeProgramIndex ? GetActiveProgramSlotSnapshotFromUi() : CloneProgramSlotModel(_programSlots[i]);
                // A slot that fails to build gets a red row with 0 bytes and the build error shown
                // in place of its source.
                if (TryBuildProgramSlotUsage(slot, out var programBytes, out var error))
                {
                    SetProgramUsageGridRow(i, GetProgramSlotDisplayName(i), programBytes, ProgramOpSlotMaxImageSize, "本地",
                        programBytes > ProgramOpSlotMaxImageSize ? Color.Red : SystemColors.ControlText);
                }
                else
                {
                    SetProgramUsageGridRow(i, GetProgramSlotDisplayName(i), 0, ProgramOpSlotMaxImageSize, error, Color.Red);
                }
            }

            // The point row uses the same byte count for both of its size columns because there is
            // no MCU figure here.
            if (TryBuildPointTableUsage(points, out var localPointBytes, out var pointError))
            {
                SetPointUsageGridRow(localPointBytes, localPointBytes, ProgramPointTableMaxImageSize, "本地", localPointBytes > ProgramPointTableMaxImageSize ? Color.Red : SystemColors.ControlText);
            }
            else
            {
                SetPointUsageGridRow(0, 0, ProgramPointTableMaxImageSize, pointError, Color.Red);
            }
            lblProgramUsageTotal.Text = string.Empty;
            ApplyOperationGroupFilter();
        }

        /// <summary>
        /// Reads every slot image and the point table from the MCU and shows their real sizes. A
        /// slot whose read fails for any reason is counted as not downloaded, not as an error.
        /// </summary>
        private bool UpdateProgramUsageMonitorFromMcu()
        {
            SetProgramTransferBusy(true);
            try
            {
                if (serial == null || !serial.IsPortOpen || !serial.IsConnected)
                {
                    AppMessageBox.Show("机器未连接，无法从MCU统计任务空间");
                    SetStatus("MCU任务空间统计失败: 机器未连接");
                    return false;
                }

                var totalBytes = 0;
                var readableSlots = 0;
                var emptySlots = 0;
                for (var i = 0; i < ProgramSlotCount; i++)
                {
                    SetStatus($"MCU任务空间统计: {GetProgramSlotStatusName(i)}");
                    // Only the length of the image bytes is used. Nothing is parsed, so a readable
                    // image of any content counts toward totalBytes.
                    if (TryReadProgramSlotImageBytes(i, out var image, out _))
                    {
                        var imageLength = image.Length;
                        totalBytes += imageLength;
                        readableSlots++;
                        SetProgramUsageGridRow(i, GetProgramSlotDisplayName(i), imageLength, ProgramOpSlotMaxImageSize, "MCU", imageLength > ProgramOpSlotMaxImageSize ? Color.Red : SystemColors.ControlText);
                    }
                    else
                    {
                        emptySlots++;
                        SetProgramUsageGridRow(i, GetProgramSlotDisplayName(i), 0, ProgramOpSlotMaxImageSize, "未下载", SystemColors.ControlText);
                    }
                }
                var points = GetProgramPointSnapshotForUsage();
                // The local point table size is computed so that it can be compared with the copy
                // on the MCU. If the local build fails, no comparison is made.
                var localPointTableAvailable = TryBuildPointTableUsage(points, out var localPointTableBytes, out _);
                var mcuPointTableBytes = 0;
                if (TryReadGlobalPointTableImageBytes(out var pointTableImage, out _))
                {
                    mcuPointTableBytes = pointTableImage.Length;
                    // The first column shows the local size when it can be built, otherwise the
                    // MCU size. For example, local 400 bytes against MCU 380 bytes marks the row
                    // red as unsynchronised.
                    SetPointUsageGridRow(localPointTableAvailable ? localPointTableBytes : mcuPointTableBytes, mcuPointTableBytes, ProgramPointTableMaxImageSize, localPointTableAvailable && mcuPointTableBytes != localPointTableBytes ? "未同步" : "MCU",
                        mcuPointTableBytes > ProgramPointTableMaxImageSize || (localPointTableAvailable && mcuPointTableBytes != localPointTableBytes) ? Color.Red : SystemColors.ControlText);
                }
                else
                {
                    SetPointUsageGridRow(localPointTableAvailable ? localPointTableBytes : 0, 0, ProgramPointTableMaxImageSize, "MCU读取失败", Color.Red);
                }

                lblProgramUsageTotal.ForeColor = SystemColors.ControlText;
                // The total adds the task bytes and the MCU point table bytes. For example, 1200
                // task bytes plus 380 point bytes reports 1580, with the 400 local bytes added
                // when the sizes differ.
                lblProgramUsageTotal.Text = localPointTableAvailable && mcuPointTableBytes != localPointTableBytes
                    ? $"MCU已用：{totalBytes + mcuPointTableBytes} 字节，任务 {totalBytes} 字节，点表 {mcuPointTableBytes} 字节；本地点表 {localPointTableBytes} 字节未同步"
                    : $"MCU已用：{totalBytes + mcuPointTableBytes} 字节，任务 {totalBytes} 字节，点表 {mcuPointTableBytes} 字节";
                SetStatus($"MCU任务空间统计完成: 有效任务 {readableSlots}，未下载 {emptySlots}");
                return true;
            }
            finally
            {
                SetProgramTransferBusy(false);
            }
        }

        /// <summary>
        /// Builds a copy of the active slot from what is on screen. The slot's own operations, or
        /// those of the function being edited, are replaced with the grid rows.
        /// </summary>
        private ProgramSlotModel GetActiveProgramSlotSnapshotFromUi()
        {
            var slot = CloneProgramSlotModel(_programSlots[_activeProgramIndex]);
            List<ProgramOperationRowModel> target;
            // While a function is being edited, the sequence grid holds that function's
            // operations. The function is taken from its working copy, or is created empty with
            // the editing id, and it replaces any function with the same id.
            if (_editingFunctionId >= 0)
            {
                var function = _functionEditWorkingCopy != null
                    ? CloneProgramFunctionModel(_functionEditWorkingCopy)
                    : new ProgramFunctionModel { FunctionId = _editingFunctionId };
                slot.Functions.RemoveAll(item => item.FunctionId == _editingFunctionId);
                slot.Functions.Add(function);
                target = function.Operations;
            }
            else
            {
                target = slot.Operations;
            }
            target.Clear();
            // The grid's placeholder new row is skipped. Each row's model is cloned, so
            // normalizing the snapshot does not change the row's own model.
            foreach (DataGridViewRow row in dgvProgramSequence.Rows)
            {
                if (!row.IsNewRow)
                {
                    target.Add(CloneProgramOperationModel(GetProgramOperationModel(row)));
                }
            }
            NormalizeProgramSlotModel(slot);
            return slot;
        }

        /// <summary>
        /// Reads the points grid into new items, skipping the placeholder new row. A null label
        /// becomes an empty string, and each coordinate cell goes through ParseProgramPointCell.
        /// </summary>
        private List<ProgramPointFileItem> GetProgramPointSnapshotFromUi()
        {
            var points = new List<ProgramPointFileItem>();
            foreach (DataGridViewRow row in dgvProgramPoints.Rows)
            {
                if (row.IsNewRow)
                {
                    continue;
                }
                points.Add(new ProgramPointFileItem
                {
                    Label = Convert.ToString(row.Cells[colProgramPointLabel.Name].Value, CultureInfo.InvariantCulture) ?? string.Empty,
                    X = ParseProgramPointCell(row.Cells[colProgramPointX.Name].Value),
                    Y = ParseProgramPointCell(row.Cells[colProgramPointY.Name].Value),
                    Z = ParseProgramPointCell(row.Cells[colProgramPointZ.Name].Value),
                    R = ParseProgramPointCell(row.Cells[colProgramPointR.Name].Value)
                });
            }
            return points;
        }

        private List<ProgramPointFileItem> GetProgramPointSnapshotForUsage()
        {
            // A pending cell edit is committed first, so the snapshot includes a value that is
            // still being typed.
            CommitProgramGridEdit(dgvProgramPoints);
            var points = GetProgramPointSnapshotFromUi();
            // The grid is used unless it is empty while _programPoints is not. For example, 0 grid
            // rows and 5 stored points returns copies of those 5 points.
            if (points.Count > 0 || _programPoints.Count == 0)
            {
                return points;
            }
            return _programPoints
                .Select(p => new ProgramPointFileItem
                {
                    Label = p.Label ?? string.Empty,
                    X = p.X,
                    Y = p.Y,
                    Z = p.Z,
                    R = p.R
                })
                .ToList();
        }

        /// <summary>
        /// Copies the name, the functions and the operations, with each function and operation
        /// cloned. Points are not copied, so the clone starts with the Points of a new
        /// ProgramSlotModel.
        /// </summary>
        private static ProgramSlotModel CloneProgramSlotModel(ProgramSlotModel source)
        {
            var clone = new ProgramSlotModel
            {
                Name = source.Name,
                Functions = source.Functions.Select(CloneProgramFunctionModel).ToList()
            };
            foreach (var item in source.Operations)
            {
                clone.Operations.Add(CloneProgramOperationModel(item));
            }
            return clone;
        }

        private static ProgramFunctionModel CloneProgramFunctionModel(ProgramFunctionModel source)
        {
            return new ProgramFunctionModel
            {
                FunctionId = source.FunctionId,
                Name = source.Name,
                Operations = source.Operations.Select(CloneProgramOperationModel).ToList()
            };
        }

        private bool TryBuildProgramSlotUsage(ProgramSlotModel slot, out int programBytes, out string error)
        {
            // Only the record stream matters for size, so the point table offset and count are
            // discarded. A build failure reports 0 bytes with the error.
            if (!TryBuildProgramRecordStream(slot, out var recordStream, out _, out _, out error))
            {
                programBytes = 0;
                return false;
            }
            // Local usage is the header size plus the record stream length, matching the
            // totalLength check in TryBuildProgramSlotImage; for example a 20-byte header and 300
            // record bytes report 320.
            programBytes = ProgramOpFlashHeaderSize + recordStream.Count;
            error = string.Empty;
            return true;
        }

        /// <summary>
        /// Serializes the points with the same TryAppendProgramPointTable the download uses,
        /// through a temporary slot that holds copies. It does not check the size limit; callers
        /// compare the count with ProgramPointTableMaxImageSize.
        /// </summary>
        private bool TryBuildPointTableUsage(IReadOnlyList<ProgramPointFileItem> points, out int pointTableBytes, out string error)
        {
            var tempSlot = new ProgramSlotModel
            {
                Points = points.Select(p => new ProgramPointFileItem
                {
                    Label = p.Label ?? string.Empty,
                    X = p.X,
                    Y = p.Y,
                    Z = p.Z,
                    R = p.R
                }).ToList()
            };
            var table = new List<byte>();
            if (!TryAppendProgramPointTable(table, tempSlot, out error))
            {
                pointTableBytes = 0;
                return false;
            }
            pointTableBytes = table.Count;
            error = string.Empty;
            return true;
        }

        /// <summary>
        /// Reads the X, Y and Z maximum pulse counts from the text boxes. R has no limit and always
        /// comes back as 0.
        /// </summary>
        private bool TryReadProgramPointAxisMax(out uint maxX, out uint maxY, out uint maxZ, out uint maxR, out string error)
        {
            maxX = 0;
            maxY = 0;
            maxZ = 0;
            maxR = 0;
            error = string.Empty;
            if (txtAxisMaxX == null || txtAxisMaxY == null || txtAxisMaxZ == null)
            {
                error = "XYZ轴最大脉冲控件未初始化";
                return false;
            }

            var xText = txtAxisMaxX.Text.Trim();
            var yText = txtAxisMaxY.Text.Trim();
            var zText = txtAxisMaxZ.Text.Trim();
            // Only when all three boxes are blank are the defaults used. If one is blank and the
            // others are filled, for example X "10000", Y "" and Z "5000", the blank one fails to
            // parse and the method fails.
            if (xText.Length == 0 && yText.Length == 0 && zText.Length == 0)
            {
                maxX = DefaultAxisMaxX;
                maxY = DefaultAxisMaxY;
                maxZ = DefaultAxisMaxZ;
                maxR = 0;
                return true;
            }

            // Each value must parse as an unsigned integer and must be greater than 0. A negative
            // number or a value that is not a number fails the parse.
            if (!uint.TryParse(xText, out maxX) || maxX == 0
                || !uint.TryParse(yText, out maxY) || maxY == 0
                || !uint.TryParse(zText, out maxZ) || maxZ == 0)
            {
                error = "XYZ轴最大脉冲必须是大于 0 的整数";
                return false;
            }
            maxR = 0;
            return true;
        }

        /// <summary>
        /// Reads the axis limits from the UI, then validates against them. It fails with the limit
        /// error when the boxes hold bad input.
        /// </summary>
        private bool TryValidateProgramPointCoordinates(int x, int y, int z, int r, int pointIndex, out string error)
        {
            if (!TryReadProgramPointAxisMax(out var maxX, out var maxY, out var maxZ, out var maxR, out error))
            {
                return false;
            }

            return TryValidateProgramPointCoordinates(x, y, z, r, pointIndex, maxX, maxY, maxZ, maxR, out error);
        }

        private static bool TryValidateProgramPointCoordinates(int x, int y, int z, int r, int pointIndex, uint maxX, uint maxY, uint maxZ, uint maxR, out string error)
        {
            // pointIndex is zero-based, so index 2 is reported as the third row. A negative index
            // gives a generic label with no row number.
            var prefix = pointIndex >= 0 ? $"点表第 {pointIndex + 1} 行" : "点位";
            // Negative values are rejected first, so the uint casts below only see non-negative
            // numbers. R is only checked not to be negative.
            if (x < 0 || y < 0 || z < 0 || r < 0)
            {
                error = $"{prefix}坐标不能为负数: X={x}, Y={y}, Z={z}, R={r}";
                return false;
            }
            // For example, X=12000 with maxX=10000 fails, and the message shows each value against
            // its limit.
            if ((uint)x > maxX || (uint)y > maxY || (uint)z > maxZ)
            {
                error = $"{prefix}坐标超过轴最大脉冲: X={x}/{maxX}, Y={y}/{maxY}, Z={z}/{maxZ}";
                return false;
            }

            error = string.Empty;
            return true;
        }

        private bool TryBuildGlobalPointTableImage(out byte[] image, out string error)
        {
            // The grid is saved into _programPoints first, then the image is serialized from
            // copies of those points.
            SaveProgramPointsFromUi();
            var tempSlot = new ProgramSlotModel
            {
                Points = _programPoints.Select(p => new ProgramPointFileItem
                {
                    Label = p.Label ?? string.Empty,
                    X = p.X,
                    Y = p.Y,
                    Z = p.Z,
                    R = p.R
                }).ToList()
            };
            var table = new List<byte>();
            if (!TryAppendProgramPointTable(table, tempSlot, out error))
            {
                image = Array.Empty<byte>();
                return false;
            }
            // ProgramPointTableMaxImageSize is the point table limit here, and the same limit is
            // used by the usage grid in UpdateProgramUsageMonitor and UpdateProgramUsageMonitorFromMcu.
            if (table.Count > ProgramPointTableMaxImageSize)
            {
                image = Array.Empty<byte>();
                error = $"point table too large ({table.Count}/{ProgramPointTableMaxImageSize})";
                return false;
            }
            image = table.ToArray();
            error = string.Empty;
            return true;
        }

        /// <summary>
        /// Assembles a slot image from a header followed by the record stream. The size limit is
        /// checked before any header bytes are written.
        /// </summary>
        private bool TryBuildProgramSlotImage(ProgramSlotModel slot, out byte[] image, out string error)
        {
            if (!TryBuildProgramRecordStream(slot, out var recordStream, out var pointTableOffset, out var pointCount, out error))
            {
                image = Array.Empty<byte>();
                return false;
            }
            // The size check uses the header size plus the record stream length, the same sum
            // TryBuildProgramSlotUsage reports, so the usage grid and the download limit agree on
            // what counts as too large.
            var totalLength = ProgramOpFlashHeaderSize + recordStream.Count;
            if (totalLength > ProgramOpSlotMaxImageSize)
            {
                image = Array.Empty<byte>();
                error = $"image too large ({totalLength}/{ProgramOpSlotMaxImageSize})";
                return false;
            }
            var blob = new List<byte>(totalLength);
            // The header is written little-endian field by field: magic, format code, header
            // size, record stream length, point table offset, point count, then the records.
            AppendUInt32LE(blob, ProgramOpFlashMagic);
            // The format code depends on whether the record stream carries points:
            // ProgramOpFlashVersion when pointCount is 0, ProgramOpFlashFunctionVersion otherwise.
            AppendUInt16LE(blob, pointCount == 0 ? ProgramOpFlashVersion : ProgramOpFlashFunctionVersion);
            AppendUInt16LE(blob, ProgramOpFlashHeaderSize);
            AppendUInt32LE(blob, (uint)recordStream.Count);
            // The point table offset is written as 0 when there are no points, whatever value
            // TryBuildProgramRecordStream returned.
            AppendUInt32LE(blob, (uint)(pointCount == 0 ? 0 : pointTableOffset));
            AppendUInt32LE(blob, (uint)pointCount);
            // The header fields written above take 4+2+2+4+4+4 = 20 bytes, and the records follow
            // directly after them.
            blob.AddRange(recordStream);
            image = blob.ToArray();
            error = string.Empty;
            return true;
        }
    }
}
