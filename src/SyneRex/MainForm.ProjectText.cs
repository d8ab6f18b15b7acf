/*
 * Stores and restores per-object remark text (task row labels, jump marks, function names, point
 * labels and the display-name dictionary) on the MCU, and reconciles task slot UI states with
 * reset and heartbeat reports. Text images are sent in numbered chunks and then read back from the
 * two banks until one bank holds the exact bytes. On load, a bank is chosen by generation, and
 * task and point remarks must also match the CRC and size of the current binary. Reset handling
 * marks every slot as pending stop, and heartbeats or an application reconnect later clear those
 * marks.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading;
using System.Windows.Forms;
using System.Drawing;

namespace SyneRex
{
    public partial class MainForm : Form
    {
        #region 工程文本协议(任务、功能、点阵、数据字典)

        /// <summary>
        /// Reads banks 1 and 2 in turn and returns false only when a raw read fails. Empty banks
        /// are skipped, and banks that fail to parse are left out. The call still returns true with
        /// zero banks, and error then holds the last parse error, or stays empty if every bank was
        /// empty.
        /// </summary>
        private bool TryReadBothProjectTextBanks(ProjectTextObjectType objectType, int objectIndex,
            out List<(byte[] Image, ProjectTextHeader Header, byte[] Payload)> banks, out string error)
        {
            banks = new List<(byte[] Image, ProjectTextHeader Header, byte[] Payload)>();
            error = string.Empty;
            string validError = string.Empty;
            // Byte counter from 1 to 2, so exactly two banks are read.
            for (byte bank = 1; bank <= 2; bank++)
            {
                if (!TryReadProjectTextBank(objectType, objectIndex, bank, out byte[] image, out error))
                {
                    return false;
                }
                if (image.Length == 0)
                {
                    continue;
                }
                if (TryParseProjectTextImage(objectType, objectIndex, image, out ProjectTextHeader header,
                    out byte[] payload, out string parseError))
                {
                    banks.Add((image, header, payload));
                }
                else
                {
                    validError = parseError;
                }
            }

            if (banks.Count == 0)
            {
                error = validError;
            }
            return true;
        }

        /// <summary>
        /// Works out the generation for the next write as one past the newest existing bank, with
        /// newness decided by IsGenerationNewer rather than by plain comparison.
        /// </summary>
        private bool TryGetNextProjectTextGeneration(ProjectTextObjectType objectType, int objectIndex,
            out uint generation, out string error)
        {
            generation = 1;
            if (!TryGetProjectTextBanks(objectType, objectIndex, out List<(byte[] Image, ProjectTextHeader Header, byte[] Payload)> banks,
                out error))
            {
                return false;
            }
            // No readable bank yet, so the first write uses generation 1.
            if (banks.Count == 0)
            {
                return true;
            }
            uint newest = banks[0].Header.Generation;
            foreach ((byte[] _, ProjectTextHeader header, byte[] _) in banks.Skip(1))
            {
                if (IsGenerationNewer(header.Generation, newest))
                {
                    newest = header.Generation;
                }
            }
            // In an unchecked context, a newest of uint.MaxValue wraps to 0 here. The next check
            // turns that into 1, so this method never hands out generation 0.
            generation = newest + 1;
            if (generation == 0)
            {
                generation = 1;
            }
            return true;
        }

        /// <summary>
        /// Splits the image into chunks of at most ProjectTextChunkDataMaxLen bytes and writes each
        /// one synchronously with CONFIG_WRITE. It stops at the first chunk that fails.
        /// </summary>
        private bool TrySendProjectTextImage(ProjectTextObjectType objectType, int objectIndex, byte[] image,
            out string error)
        {
            error = string.Empty;
            // Drops any cached verified copy under the same key that RememberVerifiedFlashImage
            // uses, so a partly written image is not later treated as verified.
            InvalidateFlashImage((byte)((byte)objectType + 2), objectIndex);
            if (!EnsureHostOwnsConfigurationMode("项目文本下载"))
            {
                error = "Host 未取得配置调试模式";
                return false;
            }
            // Ceiling division. For a chunk size of 200, a 450-byte image gives (450 + 199) / 200
            // = 3 chunks, at offsets 0, 200 and 400, and the last one carries 50 bytes.
            int total = (image.Length + ProjectTextChunkDataMaxLen - 1) / ProjectTextChunkDataMaxLen;
            // The chunk count and index travel in one byte each, so more than 255 chunks cannot be
            // addressed. An empty image gives 0 chunks and is rejected here as well.
            if (total <= 0 || total > byte.MaxValue)
            {
                error = $"项目文本需要 {total} 个分片，超过协议上限";
                return false;
            }
            using (BeginIoOperation("Writing MCU text...")) {
            ReportIoProgress("Writing MCU text", 0, total);

            for (int chunk = 0; chunk < total; chunk++)
            {
                int offset = chunk * ProjectTextChunkDataMaxLen;
                int length = Math.Min(ProjectTextChunkDataMaxLen, image.Length - offset);
                // Ten header bytes come first: data type, chunk count, chunk index, object type,
                // object index, total image length (two bytes), offset (two bytes) and chunk
                // length (one byte). The data follows.
                byte[] payload = new byte[10 + length];
                int p = 0;
                payload[p++] = (byte)DATA_TYPE.PROJECT_TEXT;
                payload[p++] = (byte)total;
                payload[p++] = (byte)chunk;
                payload[p++] = (byte)objectType;
                payload[p++] = (byte)objectIndex;
                // The image length and the offset are stored high byte first, and only their low
                // 16 bits are kept.
                payload[p++] = (byte)((image.Length >> 8) & 0xFF);
                payload[p++] = (byte)(image.Length & 0xFF);
                payload[p++] = (byte)((offset >> 8) & 0xFF);
                payload[p++] = (byte)(offset & 0xFF);
                payload[p++] = (byte)length;
                Buffer.BlockCopy(image, offset, payload, p, length);
                if (!serial.SendCommandSync((byte)CMD_ID_LONG.CONFIG_WRITE, payload, CMD_TIMEOUT_MS))
                {
                    error = string.Format(LocalText("项目文本第 {0}/{1} 个分片写入失败（类型 {2}，索引 {3}，偏移 {4}）：{5}",
                            "Project text chunk {0}/{1} write failed (type {2}, index {3}, offset {4}): {5}"),
                        chunk + 1, total, (byte)objectType, objectIndex, offset,
                        GetSerialSyncErrorText() + " [" + serial.LastSyncError + "]");
                    return false;
                }
                ReportIoProgress("Writing MCU text", chunk + 1, total);
            }
                return true;
            }
        }

        /// <summary>
        /// Writes an image and confirms that one of the A/B banks reads back byte for byte equal to
        /// it, making at most three attempts.
        /// </summary>
        private bool TryWriteAndVerifyProjectText(ProjectTextObjectType objectType, int objectIndex, byte[] image,
            out string error)
        {
            error = string.Empty;
            for (int attempt = 0; attempt < 3; attempt++)
            {
                if (TrySendProjectTextImage(objectType, objectIndex, image, out error))
                {
                    // The write was acknowledged, so this attempt ends here. A read-back mismatch
                    // returns false without another attempt.
                    using (BeginIoOperation("Verifying MCU text...")) {
                    if (!TryGetProjectTextBanks(objectType, objectIndex,
                        out List<(byte[] Image, ProjectTextHeader Header, byte[] Payload)> banks, out error))
                    {
                        return false;
                    }
                    if (banks.Any(bank => bank.Image.SequenceEqual(image)))
                    {
                        return true;
                    }
                    error = "项目文本写入后 A/B 回读校验不一致";
                    }
                    return false;
                }
                // When a write fails, the failure kind decides the next step: verify that the
                // write may have landed anyway, retry, or give up.
                SyncCommandFailureKind failureKind = serial.LastSyncFailureKind;
                // After a send failure or a timeout the MCU may still have stored the image, so
                // the banks are read back before anything is resent.
                bool idempotentAlreadyCommitted =
                    failureKind == SyncCommandFailureKind.SendFailed ||
                    failureKind == SyncCommandFailureKind.Timeout;
                // A flash error, or a plain error with no result payload, is treated as a write
                // that can be retried. Any other result status ends the loop at once.
                bool controlledPowerLossRecovery =
                    failureKind == SyncCommandFailureKind.ResultStatus &&
                    (serial.LastResultStatus == RESULT_STATUS.FLASH_ERROR ||
                     (serial.LastResultStatus == RESULT_STATUS.ERROR &&
                      serial.GetLastResultPayloadSnapshot().Length == 0));
                if (!idempotentAlreadyCommitted && !controlledPowerLossRecovery)
                {
                    return false;
                }
                if (idempotentAlreadyCommitted)
                {
                    string originalError = error;
                    using (BeginIoOperation("Verifying MCU text...")) {
                        // Uses the direct two-bank read here, so a bank that fails to parse does
                        // not fail the check as long as the other bank matches.
                        if (!TryReadBothProjectTextBanks(objectType, objectIndex,
                            out List<(byte[] Image, ProjectTextHeader Header, byte[] Payload)> validBanks, out string verifyError))
                        {
                            error = originalError + "\r\n" + verifyError;
                            return false;
                        }
                        // A matching bank means the earlier write was stored. The image is
                        // remembered as verified and the earlier send error is cleared.
                        if (validBanks.Any(bank => bank.Image.SequenceEqual(image)))
                        {
                            RememberVerifiedFlashImage((byte)((byte)objectType + 2), objectIndex, image);
                            error = string.Empty;
                            return true;
                        }
                    }
                }
                // The 150 ms pause runs only between attempts, never after the third.
                if (attempt < 2)
                {
                    Thread.Sleep(150);
                }
            }
            return false;
        }

        /// <summary>
        /// Limits a remark both by user-visible characters and by UTF-8 size. A null remark counts
        /// as empty.
        /// </summary>
        private static bool TryValidateProjectTextRemark(string text, string location, out string error)
        {
            const int maxCharacters = ProjectTextRemarkMaxCharacters;
            int maxUtf8Bytes = ProjectTextRemarkMaxUtf8Bytes;
            string value = text ?? string.Empty;
            // Counts text elements, so a base letter and its combining marks count as one. For
            // example, "e" followed by U+0301 is 1 character but 3 UTF-8 bytes.
            int characters = System.Globalization.StringInfo.ParseCombiningCharacters(value).Length;
            int utf8Bytes = System.Text.Encoding.UTF8.GetByteCount(value);
            if (characters > maxCharacters || utf8Bytes > maxUtf8Bytes)
            {
                error = $"{location}备注超限：当前 {characters} 个字符/{utf8Bytes} 字节，"
                    + $"最多 {maxCharacters} 个字符/{maxUtf8Bytes} UTF-8 字节";
                return false;
            }
            error = string.Empty;
            return true;
        }

        /// <summary>
        /// Builds the remark payload for one task slot. Each row in the main program and in every
        /// function adds one label, one mark and one target mark, so the three lists stay aligned
        /// with the row order. The payload is then handed to TryWriteChangedProjectText, tied to
        /// sourceImage.
        /// </summary>
        private bool TryWriteProgramTextMetadata(int slotIndex, byte[] sourceImage, out string error)
        {
            ProgramSlotModel slot = _programSlots[slotIndex];
            NormalizeProgramSlotModel(slot);
            // Jump marks are validated before anything is collected, so a slot with invalid marks
            // is never written.
            if (!TryValidateProgramJumpMarks(slot.Operations, out Dictionary<string, int> markRows, out error))
            {
                error = GetProgramSlotStatusName(slotIndex) + "主程序：" + error;
                return false;
            }
            ProgramTextPayload payload = new ProgramTextPayload();
            for (int row = 0; row < slot.Operations.Count; row++)
            {
                if (!TryValidateProjectTextRemark(slot.Operations[row].Label,
                    $"{GetProgramSlotStatusName(slotIndex)}主程序第 {row + 1} 行", out error))
                {
                    return false;
                }
                payload.Labels.Add(slot.Operations[row].Label ?? string.Empty);
                payload.Marks.Add(slot.Operations[row].Mark ?? string.Empty);
                // Only jump operations record a target mark. All other rows store an empty string
                // to keep the list length equal to the row count.
                payload.TargetMarks.Add(IsProgramJumpOperation(slot.Operations[row]) ? GetProgramJumpTargetMark(slot.Operations[row], string.Empty) : string.Empty);
            }
            // Functions are written in ascending FunctionId order. The reader matches them by id
            // rather than by position.
            foreach (ProgramFunctionModel function in slot.Functions.OrderBy(item => item.FunctionId))
            {
                FunctionTextPayload functionPayload = new FunctionTextPayload { FunctionId = function.FunctionId, Name = function.Name ?? string.Empty };
                if (!TryValidateProgramJumpMarks(function.Operations, out markRows, out error))
                {
                    error = $"{GetProgramSlotStatusName(slotIndex)} F{function.FunctionId}：{error}";
                    return false;
                }
                for (int row = 0; row < function.Operations.Count; row++)
                {
                    if (!TryValidateProjectTextRemark(function.Operations[row].Label,
                        $"{GetProgramSlotStatusName(slotIndex)} F{function.FunctionId} 第 {row + 1} 行", out error))
                    {
                        return false;
                    }
                    functionPayload.Labels.Add(function.Operations[row].Label ?? string.Empty);
                    functionPayload.Marks.Add(function.Operations[row].Mark ?? string.Empty);
                    functionPayload.TargetMarks.Add(IsProgramJumpOperation(function.Operations[row])
                        ? GetProgramJumpTargetMark(function.Operations[row], string.Empty)
                        : string.Empty);
                }
                payload.Functions.Add(functionPayload);
            }
            return TryWriteChangedProjectText(ProjectTextObjectType.Program, slotIndex, sourceImage, payload, out error);
        }

        /// <summary>
        /// Loads task remarks from the MCU into slot. It accepts only banks written for exactly
        /// this binary, keeps the newest of those, and checks every row count before the jump
        /// targets are rebound and validated again.
        /// </summary>
        private bool TryApplyProgramTextMetadata(int slotIndex, byte[] sourceImage, ProgramSlotModel slot, out string error)
        {
            error = string.Empty;
            // The slot is taken out of the available set before the read and put back only after a
            // successful bank read. A failed read therefore leaves it marked unavailable.
            _programTextProtocolAvailableSlots.Remove(slotIndex);
            if (!TryGetProjectTextBanks(ProjectTextObjectType.Program, slotIndex,
                out List<(byte[] Image, ProjectTextHeader Header, byte[] Payload)> banks, out error))
            {
                return false;
            }
            _programTextProtocolAvailableSlots.Add(slotIndex);
            uint sourceCrc = CalculateProjectTextCrc32(sourceImage);
            // A bank qualifies only if its recorded source size and CRC32 equal those of
            // sourceImage. Remarks written for another version of the task are never applied.
            List<(byte[] Image, ProjectTextHeader Header, byte[] Payload)> candidates = banks
                .Where(bank => bank.Header.SourceImageSize == (uint)sourceImage.Length && bank.Header.SourceCrc32 == sourceCrc)
                .ToList();
            if (candidates.Count == 0)
            {
                // When no bank parsed at all, the parse error from the bank read is more specific
                // than the generic mismatch message, so it is returned unchanged.
                if (banks.Count == 0 && !string.IsNullOrWhiteSpace(error))
                {
                    return false;
                }
                error = "没有与当前任务二进制匹配的 MCU 备注副本";
                return false;
            }
            (byte[] _, ProjectTextHeader header, byte[] payload) = candidates[0];
            // Among the matching banks, the one with the newest generation wins. With a single
            // candidate, candidates[0] is used as is.
            foreach ((byte[] _, ProjectTextHeader candidateHeader, byte[] candidatePayload) in candidates.Skip(1))
            {
                if (IsGenerationNewer(candidateHeader.Generation, header.Generation))
                {
                    header = candidateHeader;
                    payload = candidatePayload;
                }
            }
            try
            {
                ProgramTextPayload parsed = DecompressProjectTextJson<ProgramTextPayload>(payload);
                // Only format version 2 is accepted. The three per-row lists must each have
                // exactly as many entries as the slot has operations.
                if (parsed == null || parsed.FormatVersion != 2
                    || parsed.Labels.Count != slot.Operations.Count
                    || parsed.Marks.Count != slot.Operations.Count
                    || parsed.TargetMarks.Count != slot.Operations.Count)
                {
                    error = "任务 Mark/备注内容与当前任务行数不一致";
                    return false;
                }
                for (int i = 0; i < slot.Operations.Count; i++)
                {
                    slot.Operations[i].Label = parsed.Labels[i] ?? string.Empty;
                    if (parsed.FormatVersion == 2)
                    {
                        slot.Operations[i].Mark = parsed.Marks[i] ?? string.Empty;
                        if (IsProgramJumpOperation(slot.Operations[i]))
                        {
                            // The target is stored by mark name, and the row-based legacy
                            // parameter is removed, so only the mark reference remains.
                            slot.Operations[i].Parameters[ProgramJumpTargetMarkParameter] = parsed.TargetMarks[i] ?? string.Empty;
                            slot.Operations[i].Parameters.Remove(ProgramLegacyJumpTargetRowParameter);
                        }
                    }
                }
                // The function count must match. Each function is then looked up by FunctionId,
                // and its own row counts must match too.
                if (parsed.Functions.Count != slot.Functions.Count)
                {
                    error = "函数备注数量与当前任务不一致";
                    return false;
                }
                foreach (FunctionTextPayload functionPayload in parsed.Functions)
                {
                    ProgramFunctionModel function = slot.Functions.FirstOrDefault(item => item.FunctionId == functionPayload.FunctionId);
                    if (function == null || function.Operations.Count != functionPayload.Labels.Count
                        || function.Operations.Count != functionPayload.Marks.Count
                        || function.Operations.Count != functionPayload.TargetMarks.Count)
                    {
                        error = $"函数 F{functionPayload.FunctionId} Mark/备注与任务不一致";
                        return false;
                    }
                    function.Name = functionPayload.Name ?? string.Empty;
                    for (int i = 0; i < function.Operations.Count; i++)
                    {
                        function.Operations[i].Label = functionPayload.Labels[i] ?? string.Empty;
                        if (parsed.FormatVersion == 2)
                        {
                            function.Operations[i].Mark = functionPayload.Marks[i] ?? string.Empty;
                            if (IsProgramJumpOperation(function.Operations[i]))
                            {
                                function.Operations[i].Parameters[ProgramJumpTargetMarkParameter] = functionPayload.TargetMarks[i] ?? string.Empty;
                                function.Operations[i].Parameters.Remove(ProgramLegacyJumpTargetRowParameter);
                            }
                        }
                    }
                }
                // Marks are validated again after rebinding, so a payload whose marks are
                // duplicate or dangling for this task is reported as invalid.
                RebindProgramJumpTargetsToLoadedMarks(slot);
                if (!TryValidateProgramJumpMarks(slot.Operations, out Dictionary<string, int> markRows, out error))
                {
                    error = "MCU 主程序 Mark 无效：" + error;
                    return false;
                }
                foreach (ProgramFunctionModel function in slot.Functions)
                {
                    if (!TryValidateProgramJumpMarks(function.Operations, out markRows, out error))
                    {
                        error = $"MCU F{function.FunctionId} Mark 无效：{error}";
                        return false;
                    }
                }
                return true;
            }
            catch (Exception ex)
            {
                error = "任务备注解压或解析失败: " + ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Collects one label per point, in row order, and writes them as the point remark object
        /// with index 0, tied to the point binary.
        /// </summary>
        private bool TryWritePointTextMetadata(byte[] sourceImage, out string error)
        {
            PointTextPayload payload = new PointTextPayload();
            for (int row = 0; row < _programPoints.Count; row++)
            {
                if (!TryValidateProjectTextRemark(_programPoints[row].Label, $"点阵第 {row + 1} 行", out error))
                {
                    return false;
                }
                payload.Labels.Add(_programPoints[row].Label ?? string.Empty);
            }
            return TryWriteChangedProjectText(ProjectTextObjectType.Point, 0, sourceImage, payload, out error);
        }

        /// <summary>
        /// Works like the task remark loader for the single point object. It requires format
        /// version 1 and exactly one label per point, and applies labels by position.
        /// </summary>
        private bool TryApplyPointTextMetadata(byte[] sourceImage, IList<ProgramPointFileItem> points, out string error)
        {
            error = string.Empty;
            // The flag is cleared first and set only once the banks have been read, so a failed
            // read leaves the point text protocol marked unavailable.
            _pointTextProtocolAvailable = false;
            if (!TryGetProjectTextBanks(ProjectTextObjectType.Point, 0,
                out List<(byte[] Image, ProjectTextHeader Header, byte[] Payload)> banks, out error))
            {
                return false;
            }
            _pointTextProtocolAvailable = true;
            uint sourceCrc = CalculateProjectTextCrc32(sourceImage);
            List<(byte[] Image, ProjectTextHeader Header, byte[] Payload)> candidates = banks
                .Where(bank => bank.Header.SourceImageSize == (uint)sourceImage.Length && bank.Header.SourceCrc32 == sourceCrc)
                .ToList();
            if (candidates.Count == 0)
            {
                if (banks.Count == 0 && !string.IsNullOrWhiteSpace(error))
                {
                    return false;
                }
                error = "没有与当前点阵二进制匹配的 MCU 备注副本";
                return false;
            }
            (byte[] _, ProjectTextHeader header, byte[] payload) = candidates[0];
            foreach ((byte[] _, ProjectTextHeader candidateHeader, byte[] candidatePayload) in candidates.Skip(1))
            {
                if (IsGenerationNewer(candidateHeader.Generation, header.Generation))
                {
                    header = candidateHeader;
                    payload = candidatePayload;
                }
            }
            try
            {
                PointTextPayload parsed = DecompressProjectTextJson<PointTextPayload>(payload);
                if (parsed == null || parsed.FormatVersion != 1 || parsed.Labels.Count != points.Count)
                {
                    error = "点阵备注数量与点阵不一致";
                    return false;
                }
                for (int i = 0; i < points.Count; i++)
                {
                    points[i].Label = parsed.Labels[i] ?? string.Empty;
                }
                return true;
            }
            catch (Exception ex)
            {
                error = "点阵备注解压或解析失败: " + ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Saves the display-name dictionary to the MCU. It is refused while a server read or write
        /// is still running.
        /// </summary>
        private bool TryWriteDataDictionaryMetadata(out string error)
        {
            if (_editorServerBusy)
            {
                error = "服务器读写尚未完成，请稍后下发";
                return false;
            }
            using (TrackProgramDataWrite()) {
            using (BeginMcuSaveProgress(LocalText("字典下发", "Save dictionary to MCU"))) {
            // The entry being edited is committed before cloning, so the snapshot includes it. The
            // live displayNames object is not changed by the defaults filled in below.
            CommitSelectedDisplayName();
            DisplayNameConfig snapshot = CloneDisplayNameConfig(displayNames);
            for (int programSlot = 0; programSlot < ProgramSlotCount; programSlot++)
            {
                // Names are keyed per slot, for example "Program0" for slot 0.
                string programKey = $"Program{programSlot}";
                snapshot.Programs.TryGetValue(programKey, out string storedCurrent);
                string candidate = _programSlots[programSlot].Name ?? string.Empty;
                // A slot name is copied in only when no Chinese or English name is stored and the
                // slot name is neither blank nor a default task name. Names the user set in the
                // dictionary are never overwritten.
                if (string.IsNullOrWhiteSpace(storedCurrent)
                    && !string.IsNullOrWhiteSpace(candidate)
                    && !ProgramWorkspace.DefaultTaskName(candidate, programSlot)
                    && string.IsNullOrWhiteSpace(
                        snapshot.ProgramsEn.GetValueOrDefault(programKey, string.Empty)))
                {
                    snapshot.Programs[programKey] = candidate.Trim();
                }
            }
            return TryWriteDataDictionarySnapshot(snapshot, out error);
            }
            }
        }

        /// <summary>
        /// Writes the given names as the dictionary object. It passes an empty source image, so the
        /// dictionary is not tied to any binary, and it records a local backup only after the write
        /// succeeds.
        /// </summary>
        private bool TryWriteDataDictionarySnapshot(DisplayNameConfig storedNames, out string error)
        {
            var payload = new DictionaryTextPayload { DisplayNames = storedNames };
            if (!TryWriteChangedProjectText(ProjectTextObjectType.Dictionary, 0, Array.Empty<byte>(), payload, out error))
            {
                return false;
            }
            RecordMcuBackup("DisplayNames", storedNames, true);
            return true;
        }

        /// <summary>
        /// Replaces displayNames and refreshes the UI and the tree only after a successful read. On
        /// failure the current names stay as they are.
        /// </summary>
        private bool TryReadAndApplyDataDictionaryMetadata(out string error)
        {
            if (!TryReadDataDictionaryMetadata(out DisplayNameConfig names, out error))
            {
                return false;
            }
            displayNames = names;
            ApplyDisplayNames();
            PopulateDisplayNameTree();
            return true;
        }

        /// <summary>
        /// Reads the dictionary from whichever bank has the newest generation. No source match is
        /// needed. names falls back to the defaults whenever the read fails.
        /// </summary>
        private bool TryReadDataDictionaryMetadata(out DisplayNameConfig names, out string error)
        {
            names = DisplayNameConfig.CreateDefault();
            error = string.Empty;
            // Both flags are reset first. Protocol availability is set once the banks have been
            // read, and authority only after the payload parses and passes validation.
            _dataDictionaryMetadataAuthoritative = false;
            _dataDictionaryProtocolAvailable = false;
            if (!TryGetProjectTextBanks(ProjectTextObjectType.Dictionary, 0,
                out List<(byte[] Image, ProjectTextHeader Header, byte[] Payload)> banks, out error))
            {
                return false;
            }
            _dataDictionaryProtocolAvailable = true;
            if (banks.Count == 0)
            {
                if (string.IsNullOrWhiteSpace(error))
                {
                    error = "MCU 中没有数据字典";
                }
                return false;
            }
            (byte[] _, ProjectTextHeader header, byte[] payload) = banks[0];
            foreach ((byte[] _, ProjectTextHeader candidateHeader, byte[] candidatePayload) in banks.Skip(1))
            {
                if (IsGenerationNewer(candidateHeader.Generation, header.Generation))
                {
                    header = candidateHeader;
                    payload = candidatePayload;
                }
            }
            try
            {
                DictionaryTextPayload parsed = DecompressProjectTextJson<DictionaryTextPayload>(payload);
                if (parsed == null
                    || parsed.FormatVersion is < 1 or > 2
                    || parsed.DisplayNames == null)
                {
                    error = "MCU 数据字典格式无效";
                    return false;
                }
                // The parsed names are cloned and missing defaults are filled in, so callers
                // receive a complete configuration.
                names = CloneDisplayNameConfig(parsed.DisplayNames);
                EnsureDisplayNameDefaults(names);
                _dataDictionaryMetadataAuthoritative = true;
                return true;
            }
            catch (Exception ex)
            {
                error = "MCU 数据字典解压或解析失败: " + ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Records backups or template baselines for a known reason string. Each reason is checked
        /// on its own, and an unknown reason does nothing.
        /// </summary>
        private void SaveProjectTextRecoveryBackup(string reason)
        {
            if (reason == "read-task")
            {
                RecordMcuSlotBackup(_activeProgramIndex, false);
            }
            if (reason == "read-points")
            {
                RecordMcuPointBackup(false);
            }
            if (reason == "read-all")
            {
                // After a full read, every task slot is accepted as a baseline. Points and the
                // dictionary are accepted only if their last read succeeded.
                for (int slot = 0; slot < ProgramSlotCount; slot++)
                {
                    AcceptMcuReadForTemplateBaseline("Slot:" + slot);
                }
                if (_lastMcuPointsReadOk) AcceptMcuReadForTemplateBaseline("Points");
                if (_lastMcuDictionaryReadOk) AcceptMcuReadForTemplateBaseline("DisplayNames");
            }
        }

        /// <summary>
        /// Only an OK result from the reset command invalidates startup readiness and publishes the
        /// stopped baseline. Any other result changes nothing and returns false.
        /// </summary>
        private bool ApplySystemResetCommandResult(RESULT_STATUS result)
        {
            if (result == RESULT_STATUS.OK)
            {
                InvalidateMcuStartupReadiness();
                ApplyConfirmedSystemResetTaskStates();
                return true;
            }
            return false;
        }

        /// <summary>
        /// Puts every slot into the post-reset baseline: pending stop set, no execution row, and
        /// Empty or Idle depending on whether the slot has content. The pending stop state stays
        /// Stopped until a heartbeat confirms it or the application reconnects.
        /// </summary>
        private void ApplyConfirmedSystemResetTaskStates()
        {
            // Discard a pending heartbeat before publishing the confirmed stopped baseline.
            lock (_heartbeatUiSync)
            {
                _pendingUiHeartbeat = null;
            }
            // While this flag is set, the per-slot reset stops are waiting for
            // ReleaseResetTaskStopsAfterApplicationReconnect or for confirming heartbeats.
            _resetTaskStatesAwaitingApplicationConnection = true;
            for (int slot = 0; slot < ProgramSlotCount; slot++)
            {
                _resetTaskPendingStops[slot] = true;
                ProgramSlotUiState target = IsProgramSlotEmpty(_programSlots[slot])
                    ? ProgramSlotUiState.Empty : ProgramSlotUiState.Idle;
                _programSlotPendingStopStates[slot] = ProgramSlotUiState.Stopped;
                // -1 means no row is highlighted as executing.
                _programCurrentRows[slot] = -1;
                SetProgramSlotUiState(slot, target);
            }
            ApplyProgramExecutionRowHighlight();
            ApplyInstructionTestExecutionRowHighlight();
            UpdateProgramControlButtonStates();
        }

        /// <summary>
        /// After reconnecting, clears the pending Stopped states that the reset created. A pending
        /// stop state that did not come from the reset is left untouched.
        /// </summary>
        private void ReleaseResetTaskStopsAfterApplicationReconnect()
        {
            if (!_resetTaskStatesAwaitingApplicationConnection)
            {
                return;
            }
            _resetTaskStatesAwaitingApplicationConnection = false;
            for (int slot = 0; slot < ProgramSlotCount; slot++)
            {
                if (_resetTaskPendingStops[slot] &&
                    _programSlotPendingStopStates[slot] == ProgramSlotUiState.Stopped)
                {
                    _programSlotPendingStopStates[slot] = null;
                }
                _resetTaskPendingStops[slot] = false;
            }
        }

        /// <summary>
        /// Maps each slot's heartbeat state byte to a UI state. Confirming states clear the reset
        /// and pending stop bookkeeping and the execution row. The UI is updated only for slots
        /// whose state actually changes.
        /// </summary>
        private void ApplyProgramSlotStatesFromHeartbeat(byte[] data)
        {
            // A frame shorter than HEARTBEAT_COUNTER_OFFSET is ignored entirely, and no slot is
            // updated from it.
            if (data.Length < HEARTBEAT_COUNTER_OFFSET)
            {
                return;
            }
            bool executionHighlightChanged = false;
            for (int slot = 0; slot < ProgramSlotCount; slot++)
            {
                byte stateByte = data[HEARTBEAT_PROGRAM_TASK_STATE_OFFSET + slot];
                // The low nibble is the runner state code and the high nibble holds UI flags. For
                // example, a byte of 0x25 gives state code 5 and flags 2.
                byte stateCode = (byte)(stateByte & 0x0F);
                byte uiFlags = (byte)((stateByte >> 4) & 0x0F);
                ProgramSlotUiState nextState = _programSlotUiStates[slot];
                ProgramSlotUiState explicitState = nextState;
                bool isExplicitConfirmation = false;
                // The branches are tested in order, so code 0 or 1 with no flags is matched before
                // any named status constant is compared.
                if ((stateCode == 0 || stateCode == 1) && uiFlags == 0)
                {
                    explicitState = IsProgramSlotEmpty(_programSlots[slot])
                        ? ProgramSlotUiState.Empty
                        : ProgramSlotUiState.Idle;
                    isExplicitConfirmation = true;
                }
                else if (stateCode == PROGRAM_RUNNER_STATUS_ERROR)
                {
                    explicitState = ProgramSlotUiState.Error;
                    isExplicitConfirmation = true;
                }
                else if (stateCode is PROGRAM_RUNNER_STATUS_STOPPED or 6)
                {
                    explicitState = ProgramSlotUiState.Stopped;
                    isExplicitConfirmation = true;
                }
                else if (stateCode == PROGRAM_RUNNER_STATUS_DONE)
                {
                    // A pending stop takes priority over Done. Otherwise Done is shown only when
                    // the slot was Paused or already Done, and any other current state is kept.
                    if (_programSlotPendingStopStates[slot] is ProgramSlotUiState pendingStop)
                    {
                        explicitState = pendingStop;
                    }
                    else if (nextState is ProgramSlotUiState.Paused or ProgramSlotUiState.Done)
                    {
                        explicitState = ProgramSlotUiState.Done;
                    }
                    isExplicitConfirmation = true;
                }
                else if (_programSlotPendingStopStates[slot] == ProgramSlotUiState.Stopped)
                {
                    explicitState = IsProgramSlotEmpty(_programSlots[slot])
                        ? ProgramSlotUiState.Empty : ProgramSlotUiState.Idle;
                }
                else if (uiFlags == 1 && stateCode == PROGRAM_RUNNER_STATUS_RUNNING)
                {
                    explicitState = ProgramSlotUiState.Running;
                }
                else if (uiFlags == 2 && stateCode == PROGRAM_RUNNER_STATUS_RUNNING)
                {
                    explicitState = ProgramSlotUiState.Paused;
                }
                // Only confirming codes clear the pending flags and the current row. Running and
                // Paused reports leave them in place.
                if (isExplicitConfirmation)
                {
                    _resetTaskPendingStops[slot] = false;
                    _programSlotPendingStopStates[slot] = null;
                    if (_programCurrentRows[slot] != -1)
                    {
                        _programCurrentRows[slot] = -1;
                        executionHighlightChanged = true;
                    }
                }
                if (explicitState != nextState)
                {
                    SetProgramSlotUiState(slot, explicitState);
                    SetProgramSlotStatusBar(slot, explicitState);
                }
            }
            // Once no slot has a pending reset stop, the wait for the application connection ends.
            if (!_resetTaskPendingStops.Any(pending => pending))
            {
                _resetTaskStatesAwaitingApplicationConnection = false;
            }
            if (executionHighlightChanged)
            {
                ApplyProgramExecutionRowHighlight();
                ApplyInstructionTestExecutionRowHighlight();
            }
        }

        /// <summary>
        /// Blocks a run while system initialization is in progress. Without an open, connected
        /// serial link it returns true without querying the interlock, and otherwise the MCU's
        /// run-start interlock decides.
        /// </summary>
        private bool CheckPhysicalEmergencyStopBeforeRun()
        {
            if (_systemReinitializeInFlight)
            {
                ReportSystemInitializeBlocked("系统初始化正在执行，请等待完成后再操作。");
                return false;
            }
            return serial == null
                || !serial.IsPortOpen
                || !serial.IsConnected
                || serial.CheckRunStartInterlock(CMD_TIMEOUT_MS);
        }

        #endregion
    }
}
