/*
 * Packs project text (operation remarks, point labels and similar objects) into checksummed binary
 * records that are exchanged with the MCU, and builds the editor's one-line operation summaries
 * and precision-test result window. On the way out, a payload is serialized to JSON and deflated
 * by CompressProjectTextJson, then framed by TryBuildProjectTextImage with a header that also
 * carries the size and CRC-32 of a source image. On the way in, TryReadProjectTextBank pulls a
 * bank back in chunks and TryParseProjectTextImage checks the header and record CRC before
 * DecompressProjectTextJson can be used on the payload. Before saving, remarks are checked against
 * element and UTF-8 byte limits, and the user may have them truncated.
 */
using System.Buffers.Binary;
using System.Diagnostics;
using System.Globalization;
using System.IO.Compression;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Data.Sqlite;
using Dalbezo.Data;
using Microsoft.VisualBasic;
using OpenCvSharp;

namespace SyneRex
{
    // ── MainForm partial: 程序编辑器 ──
    public partial class MainForm
    {
        /// <summary>
        /// Produces the summary text for one program row, choosing the format by the row's Type
        /// string. The row is stored in the shared summary context first, because the field helpers
        /// below take no model argument. Each optional field falls back to the given default when
        /// absent. Any type not listed gives an empty string.
        /// </summary>
        private string BuildProgramOperationSummary(ProgramOperationRowModel model)
        {
            _operationSummaryContext.model = model;
            // For TEST_PRECISION, multi-axis interpolation mode shows the target as is, while
            // other modes wrap it as a motor. PICK and PLACE differ only in the default output
            // value ("0" against "1"); both use a 100 ms delay. For WAIT_FOR_SIGNAL, a timeout of
            // "0" is shown as "no limit" instead of "0 ms".
            return model.Type switch
            {
                "END" => LocalText("结束执行", "End execution"),
                "SYSTEM_INITIALIZE" => LocalText("停止全部任务 恢复启动状态", "Stop all tasks  restore startup state"),
                "TEST_PRECISION" => JoinProgramSummaryItems(
                    IsMultiAxisInterpolationMode() ? GetTestPrecisionTargetDisplayValue(GetOptionalOperationField("axis", "X")) : GetOperationSummaryMotor(GetTestPrecisionTargetDisplayValue(GetOptionalOperationField("axis", "X"))),
                    LocalText(
                        $"回零后 {GetOptionalOperationField("test_pulse_count", DefaultTestPrecisionPulseCount.ToString(CultureInfo.InvariantCulture))} 脉冲 × {GetOptionalOperationField("test_count", DefaultTestPrecisionCount.ToString(CultureInfo.InvariantCulture))} 次",
                        $"After homing {GetOptionalOperationField("test_pulse_count", DefaultTestPrecisionPulseCount.ToString(CultureInfo.InvariantCulture))} pulses × {GetOptionalOperationField("test_count", DefaultTestPrecisionCount.ToString(CultureInfo.InvariantCulture))}")),
                "IO_WRITE" => JoinProgramSummaryItems(
                    $"{GetOperationSummaryOutput(GetOptionalOperationField("io_index", "0"))} = {GetProgramIoValueDisplayValue(GetOptionalOperationField("io_value", "0"))}",
                    FormatProgramParameterSummary("delay_ms", "延时", "Delay", "ms", "0")),
                "DELAY_MS" => FormatProgramParameterSummary("delay_ms", "延时", "Delay", "ms", "100"),
                "TIMER_START" => BuildTaskTimerSummary(model),
                "MOVE_POINT_ID" or "MOVE_RELATIVE_POINT" => JoinProgramSummaryItems(BuildProgramPointSummary(), BuildProgramCompensationSummary("compensation_id", NoCompensationIdText)),
                "MOVE_XYZ" or "MOVE_RELATIVE" or "MOVE_XYZR" => JoinProgramSummaryItems(BuildProgramXyzSummary(includeOptionalR: true), BuildProgramCompensationSummary("compensation_id", NoCompensationIdText)),
                "MOVE_XYZ_WITH_OFFSET" => JoinProgramSummaryItems(BuildProgramPointSummary(), FormatProgramLabeledValue("补偿轴", "Offset axes", GetOptionalOperationField("offset_option", "XY")), BuildProgramCompensationSummary("roi_id", "0")),
                "SAFE_MOVE_POINT" or "SAFE_MOVE_RELATIVE_POINT" => JoinProgramSummaryItems(BuildProgramPointSummary(), BuildProgramSafeZSummary(), BuildProgramCompensationSummary("compensation_id", NoCompensationIdText)),
                "SAFE_MOVE_POINT_WITH_OFFSET" => JoinProgramSummaryItems(BuildProgramPointSummary(), BuildProgramSafeZSummary(), BuildProgramCompensationSummary("roi_id", "0")),
                "SAFE_MOVE_XYZR" or "SAFE_MOVE_RELATIVE" => JoinProgramSummaryItems(BuildProgramXyzSummary(includeOptionalR: true), BuildProgramSafeZSummary(), BuildProgramCompensationSummary("compensation_id", NoCompensationIdText)),
                "MOVE_AXIS_ABSOLUTE" or "MOVE_AXIS_RELATIVE" => JoinProgramSummaryItems(GetOptionalOperationField("axis", "X"), FormatProgramParameterSummary("pulse_count", "坐标", "Coordinate", "", "0"), BuildProgramCompensationSummary("compensation_id", NoCompensationIdText)),
                "MOVE_AXIS_ABSOLUTE_WITH_OFFSET" => JoinProgramSummaryItems(GetOptionalOperationField("axis", "X"), FormatProgramParameterSummary("pulse_count", "坐标", "Coordinate", "", "0"), BuildProgramCompensationSummary("roi_id", "0")),
                "MOVE_AXIS_ABSOLUTE_POINT" or "MOVE_AXIS_RELATIVE_POINT" => JoinProgramSummaryItems(GetOptionalOperationField("axis", "X"), BuildProgramPointSummary(), BuildProgramCompensationSummary("compensation_id", NoCompensationIdText)),
                "ARC_XY" => JoinProgramSummaryItems(BuildProgramXyzSummary(includeOptionalR: false), $"ΔCX={GetOptionalOperationField("i", "0")} ΔCY={GetOptionalOperationField("j", "0")}", FormatProgramLabeledValue("方向", "Direction", GetOptionalOperationField("direction", "CW"))),
                "ARC_THREE_POINT_XY" => JoinProgramSummaryItems(
                    FormatProgramLabeledValue("起点", "Start", $"X={GetOptionalOperationField("start_x", "0")} Y={GetOptionalOperationField("start_y", "0")}"),
                    FormatProgramLabeledValue("经点", "Via", $"X={GetOptionalOperationField("via_x", "0")} Y={GetOptionalOperationField("via_y", "0")}"),
                    FormatProgramLabeledValue("终点", "End", $"X={GetOptionalOperationField("end_x", "0")} Y={GetOptionalOperationField("end_y", "0")}")),
                "CIRCLE_XY" => JoinProgramSummaryItems(
                    FormatProgramLabeledValue("圆心", "Center", $"X={GetOptionalOperationField("center_x", "0")} Y={GetOptionalOperationField("center_y", "0")}"),
                    FormatProgramParameterSummary("radius", "半径", "Radius", "", "0"),
                    FormatProgramLabeledValue("方向", "Direction", GetOptionalOperationField("direction", "CW"))),
                "ELLIPSE_XY" => JoinProgramSummaryItems(
                    $"Z={GetOptionalOperationField("z", "0")} ΔCX={GetOptionalOperationField("i", "0")} ΔCY={GetOptionalOperationField("j", "0")}",
                    FormatProgramParameterSummary("major_radius", "长半径", "Major radius", "", "0"),
                    FormatProgramParameterSummary("minor_radius", "短半径", "Minor radius", "", "0"),
                    FormatProgramLabeledValue("转角", "Angle", $"{GetOptionalOperationField("rotation_angle_x1000", "0")} × 0.001°"),
                    FormatProgramLabeledValue("方向", "Direction", GetOptionalOperationField("direction", "CW"))),
                "HOME" => JoinProgramSummaryItems(BuildProgramHomeModeSummary("2"), FormatProgramLabeledValue("顺序", "Order", GetOptionalOperationField("home_order", ProgramSystemDefaultParameterText) == ProgramSystemDefaultParameterText ? LocalText("默认", "Default") : GetOptionalOperationField("home_order", "0"))),
                "RESET_AXIS" => JoinProgramSummaryItems(GetOptionalOperationField("axis", "X"), BuildProgramHomeModeSummary("1")),
                "SET_MOTION_PROFILE" => JoinProgramSummaryItems(
                    FormatProgramParameterSummary("start_rate_hz", "起速", "Start", "Hz", ProgramUseCurrentParameterText),
                    FormatProgramParameterSummary("line_rate_hz", "直线速度", "Line speed", "Hz", ProgramUseCurrentParameterText),
                    FormatProgramParameterSummary("line_accel_steps_s2", "直线加速度", "Line accel", "pulse/s²", ProgramUseCurrentParameterText),
                    FormatProgramParameterSummary("arc_rate_hz", "圆弧速度", "Arc speed", "Hz", ProgramUseCurrentParameterText),
                    FormatProgramParameterSummary("arc_accel_steps_s2", "圆弧加速度", "Arc accel", "pulse/s²", ProgramUseCurrentParameterText),
                    FormatProgramParameterSummary("pause_decel_steps_s2", "暂停减速度", "Pause decel", "pulse/s²", ProgramUseCurrentParameterText)),
                "SET_HOME_PROFILE" => JoinProgramSummaryItems(
                    GetOptionalOperationField("axis", "X"),
                    FormatProgramParameterSummary("stage1_rate_hz", "一段速度", "Stage 1", "Hz", ProgramUseCurrentParameterText),
                    FormatProgramParameterSummary("stage2_rate_hz", "二段速度", "Stage 2", "Hz", ProgramUseCurrentParameterText),
                    FormatProgramParameterSummary("stage3_rate_hz", "三段速度", "Stage 3", "Hz", ProgramUseCurrentParameterText),
                    FormatProgramParameterSummary("release_pulses", "退开", "Backoff", "pulse", ProgramUseCurrentParameterText),
                    FormatProgramParameterSummary("max_travel_pulses", "最大行程", "Max travel", "pulse", ProgramUseCurrentParameterText)),
                "SET_AXIS_RATE_LIMIT" => JoinProgramSummaryItems(
                    FormatProgramParameterSummary("x_rate_hz", "X", "X", "Hz", ProgramUseCurrentParameterText),
                    FormatProgramParameterSummary("y_rate_hz", "Y", "Y", "Hz", ProgramUseCurrentParameterText),
                    FormatProgramParameterSummary("z_rate_hz", "Z", "Z", "Hz", ProgramUseCurrentParameterText),
                    FormatProgramParameterSummary("r_rate_hz", "R", "R", "Hz", ProgramUseCurrentParameterText)),
                "RESTORE_TASK_DEFAULTS" => FormatProgramLabeledValue("恢复", "Restore", GetOptionalOperationField("group", "ALL") switch { "ALL" => LocalText("全部", "All"), "MOTION" => LocalText("运动参数", "Motion"), "HOME" => LocalText("回零参数", "Homing"), "AXIS_LIMITS" => LocalText("轴速度上限", "Axis limits"), "MOTOR" => LocalText("电机参数", "Motors"), var group => group }),
                "SET_VAR" => $"{GetOperationSummaryVariable(GetOptionalOperationField("variable_index", "0"))} {GetOptionalOperationField("assign_mode", "=") switch { "+" => "+=", "-" => "-=", var op => op }} {GetOptionalOperationField("value", "0")}",
                "RUN_MOTOR" => JoinProgramSummaryItems(BuildProgramMotorSummary(), IsProgramRunMotorFixedPulseMode(GetOptionalOperationField("run_mode", ProgramRunMotorModeContinuous)) ? FormatProgramParameterSummary("pulse_count", "固定脉冲", "Pulses", "", "0") : LocalText("连续运行", "Continuous"), BuildProgramAccelerationSummary("acceleration_steps_s2", "加速度", "Accel")),
                "SET_MOTOR_SPEED" => JoinProgramSummaryItems(BuildProgramMotorSummary(), FormatProgramParameterSummary("speed_hz", "速度", "Speed", "Hz", 4000.ToString(CultureInfo.InvariantCulture))),
                "STOP_MOTOR" or "MOTOR_STOP" => JoinProgramSummaryItems(BuildProgramMotorSummary(), BuildProgramAccelerationSummary("deceleration_steps_s2", "减速度", "Decel")),
                "SET_MOTOR_DIRECTION" => JoinProgramSummaryItems(BuildProgramMotorSummary(), FormatProgramParameterSummary("direction", "方向", "Direction", "", "0")),
                "RUN_INDEXER" or "INDEXER_RUN" => JoinProgramSummaryItems(FormatProgramLabeledValue("对象", "Target", GetOptionalOperationField("target", "M0").StartsWith("Y", StringComparison.OrdinalIgnoreCase) ? GetOperationSummaryOutput(GetOptionalOperationField("target", "0")) : GetOperationSummaryMotor(GetOptionalOperationField("target", "M0"))), FormatProgramLabeledValue("感应器", "Sensor", GetOperationSummaryOperand(GetOptionalOperationField("input_index", "X0")))),
                "REQUEST_ROI_OFFSET" => BuildProgramCompensationSummary("roi_id", "0"),
                "OFFSET_COMPENSATION" => JoinProgramSummaryItems(GetOptionalOperationField("axis", "X"), BuildProgramCompensationSummary("roi_id", "0")),
                "PICK" or "PLACE" => JoinProgramSummaryItems(BuildProgramPointSummary(), BuildProgramSafeZSummary(), BuildProgramOutputSummary("io_value", model.Type == "PICK" ? "0" : "1"), FormatProgramParameterSummary("io_delay_ms", "延时", "Delay", "ms", model.Type == "PICK" ? "100" : "100")),
                "JUMP" => BuildProgramFlowTargetSummary(),
                "CALL_FUNCTION" => $"F{GetOptionalOperationField("function_id", "0")}",
                "WAIT_FOR_SIGNAL" => JoinProgramSummaryItems(BuildProgramConditionSummary(), GetOptionalOperationField("timeout_ms", "0") == "0" ? LocalText("不限时", "None") : FormatProgramUnitValue(GetOptionalOperationField("timeout_ms", "0"), "ms"), GetSignalWaitOutputDisplayValue(GetOptionalOperationField("timeout_output", "4")), GetErrorCodeDisplayValue(GetOptionalOperationField("timeout_error_code", string.Empty))),
                "JUMP_IF_INPUT" => JoinProgramSummaryItems(BuildProgramConditionSummary(), BuildProgramFlowTargetSummary()),
                _ => string.Empty,
            };
        }

        /// <summary>
        /// Replaces any earlier stopwatch, so the elapsed time shown later counts only from the
        /// most recent start.
        /// </summary>
        private void StartTestPrecisionTiming()
        {
            _precisionResultTimer = Stopwatch.StartNew();
        }

        /// <summary>
        /// Stops the watch without discarding it, so ShowTestPrecisionResultWindow can still read
        /// the frozen elapsed time.
        /// </summary>
        private void StopTestPrecisionTiming()
        {
            _precisionResultTimer?.Stop();
        }

        /// <summary>
        /// The elapsed time is read before the stopwatch is cleared. A second call with no new
        /// StartTestPrecisionTiming in between therefore passes a null elapsed time to the form.
        /// </summary>
        private void ShowTestPrecisionResultWindow(string details)
        {
            TimeSpan? elapsed = _precisionResultTimer?.Elapsed;
            _precisionResultTimer?.Stop();
            _precisionResultTimer = null;
            // A single result window is reused across runs; a new one is made only after the old
            // one has been closed and disposed.
            if (_precisionResultForm == null || _precisionResultForm.IsDisposed)
            {
                _precisionResultForm = new TestPrecisionResultForm();
            }

            // The last argument selects English text whenever the UI language is anything other
            // than Chinese.
            _precisionResultForm.SetResult(details, elapsed, _uiLanguage != UiLanguage.Chinese);
            if (!_precisionResultForm.Visible)
            {
                _precisionResultForm.Show(this);
            }

            _precisionResultForm.BringToFront();
        }

        /// <summary>
        /// Shortens a remark so that it fits both the text-element limit and the UTF-8 byte limit.
        /// Counting is by text elements (grapheme clusters), so a base letter and its combining
        /// marks are kept or dropped together. A null input comes back as an empty string.
        /// </summary>
        private static string TruncateProjectTextRemark(string? text)
        {
            string value = text ?? string.Empty;
            // Fast path: an input within both limits is returned unchanged, so callers can find
            // overlong remarks by comparing input with output.
            if (StringInfo.ParseCombiningCharacters(value).Length <= ProjectTextRemarkMaxCharacters
                && Encoding.UTF8.GetByteCount(value) <= ProjectTextRemarkMaxUtf8Bytes)
            {
                return value;
            }

            var destination = new StringBuilder(Math.Min(value.Length, ProjectTextRemarkMaxCharacters));
            TextElementEnumerator elements = StringInfo.GetTextElementEnumerator(value);
            int count = 0;
            int bytes = 0;
            // Elements are added until either limit would be exceeded. For example, with limits of
            // 8 elements and 32 bytes, ten 3-byte CJK characters keep 8 (24 bytes), while nine
            // 4-byte emoji keep 8 (32 bytes); a ninth emoji would need 36 bytes.
            while (count < ProjectTextRemarkMaxCharacters && elements.MoveNext())
            {
                string element = elements.GetTextElement();
                int elementBytes = Encoding.UTF8.GetByteCount(element);
                // Stopping at the first element that does not fit means an element is never split
                // across the byte limit.
                if (bytes + elementBytes > ProjectTextRemarkMaxUtf8Bytes)
                {
                    break;
                }

                destination.Append(element);
                count++;
                bytes += elementBytes;
            }

            return destination.ToString();
        }

        /// <summary>
        /// Checks the remarks of the given program slots, including the operations inside each
        /// slot's functions, and optionally all point labels, against the MCU limits. It returns
        /// true when none are too long or when the user agrees to truncation, and false when the
        /// user chooses to go back and edit.
        /// </summary>
        private bool ConfirmAndTruncateProjectTextRemarks(IEnumerable<int> slotIndexes, bool includePoints)
        {
            var operations = new List<ProgramOperationRowModel>();
            // Duplicate slot indexes are removed so that one slot is not counted twice, and
            // indexes outside the slot list are skipped without error.
            foreach (int index in slotIndexes.Distinct())
            {
                if (index < 0 || index >= _programSlots.Count)
                {
                    continue;
                }

                ProgramSlotModel slot = _programSlots[index];
                operations.AddRange(slot.Operations);
                foreach (ProgramFunctionModel function in slot.Functions)
                {
                    operations.AddRange(function.Operations);
                }
            }

            // A remark counts as too long exactly when truncation would change it. A null label
            // compares as empty and so is never counted.
            int overlongOperations = operations.Count(operation =>
                !string.Equals(operation.Label ?? string.Empty, TruncateProjectTextRemark(operation.Label), StringComparison.Ordinal));
            int overlongPoints = 0;
            if (includePoints)
            {
                overlongPoints = _programPoints.Count(point =>
                    !string.Equals(point.Label ?? string.Empty, TruncateProjectTextRemark(point.Label), StringComparison.Ordinal));
            }

            int totalOverlong = overlongOperations + overlongPoints;
            if (totalOverlong == 0)
            {
                return true;
            }

            string prompt = LocalText(
                $"发现 {totalOverlong} 条备注超过 MCU 限制（最多 8 个字符/32 UTF-8 字节）。\r\n\r\n"
                    + "是：自动截断超出部分并继续\r\n否：返回编辑器手动修改",
                $"Found {totalOverlong} remarks longer than the MCU limit (8 characters/32 UTF-8 bytes).\r\n\r\n"
                    + "Yes: truncate the excess and continue\r\nNo: return to the editor to modify them");
            // The default button is the second one (No), so pressing Enter returns to the editor
            // instead of truncating.
            if (AppMessageBox.Show(this, prompt, LocalText("备注长度超限", "Remark Length Limit"), MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) != DialogResult.Yes)
            {
                SetStatus(LocalText("保存已取消：请修改超长备注", "Save canceled: modify the overlong remarks"));
                return false;
            }

            // Every collected label is passed through truncation, not just the overlong ones.
            // Labels already within limits come back unchanged, except that null labels become
            // empty strings.
            foreach (ProgramOperationRowModel operation in operations)
            {
                operation.Label = TruncateProjectTextRemark(operation.Label);
            }

            if (includePoints)
            {
                foreach (ProgramPointFileItem point in _programPoints)
                {
                    point.Label = TruncateProjectTextRemark(point.Label);
                }
            }

            // Only the active slot is reloaded into the editor, because it is the only one on
            // screen. Other truncated slots are changed in the model alone.
            if (overlongOperations > 0)
            {
                LoadProgramSlotIntoUi(_activeProgramIndex);
            }

            if (overlongPoints > 0)
            {
                LoadProgramPointsIntoUi();
            }

            SetStatus(LocalText($"已截断 {totalOverlong} 条超长备注", $"Truncated {totalOverlong} overlong remarks"));
            return true;
        }

        /// <summary>
        /// Gives the byte capacity of one bank for each object type. An unknown type gives 0, which
        /// TryBuildProjectTextImage treats as "does not fit".
        /// </summary>
        private static int GetProjectTextBankSize(ProjectTextObjectType objectType)
        {
            return objectType switch
            {
                ProjectTextObjectType.Program => ProjectTextProgramBankSize,
                ProjectTextObjectType.Point => ProjectTextPointBankSize,
                ProjectTextObjectType.Dictionary => ProjectTextDictionaryBankSize,
                _ => 0,
            };
        }

        /// <summary>
        /// Compares generation counters so that the comparison still works when the 32-bit counter
        /// wraps. The difference is read as a signed number. For example, left=1 and
        /// right=0xFFFFFFFF give a difference of 2, so left is newer. Two values exactly 2^31 apart
        /// give int.MinValue, so neither counts as newer than the other.
        /// </summary>
        private static bool IsGenerationNewer(uint left, uint right)
        {
            return unchecked((int)(left - right)) > 0;
        }

        /// <summary>
        /// Standard reflected CRC-32 (polynomial 0xEDB88320, all-ones start value, final
        /// inversion), worked out bit by bit. It is used here for the checksum of the source image
        /// stored in the header.
        /// </summary>
        private static uint CalculateProjectTextCrc32(ReadOnlySpan<byte> data)
        {
            uint crc = uint.MaxValue;
            foreach (byte value in data)
            {
                crc ^= value;
                for (int bit = 0; bit < 8; bit++)
                {
                    crc = (crc >> 1) ^ ((crc & 1) != 0 ? 0xEDB88320u : 0);
                }
            }

            return crc ^ uint.MaxValue;
        }

        /// <summary>
        /// Record checksum that covers the bytes before the CRC field plus everything after the
        /// header, so the stored CRC field is not part of its own input. Bytes between the CRC
        /// field and the end of the header are also left out of the checksum.
        /// </summary>
        private static uint CalculateProjectTextRecordCrc32(ReadOnlySpan<byte> image)
        {
            uint crc = UpdateProjectTextCrc32(uint.MaxValue, image[..ProjectTextCrcOffset]);
            // The running value from the first span carries into the second, and the final
            // inversion happens only once, at the end.
            return UpdateProjectTextCrc32(crc, image[ProjectTextHeaderSize..]) ^ uint.MaxValue;
        }

        /// <summary>
        /// Same bit loop as CalculateProjectTextCrc32, but without the start value and final
        /// inversion, so a checksum can be built up over several spans that are not next to each
        /// other.
        /// </summary>
        private static uint UpdateProjectTextCrc32(uint crc, ReadOnlySpan<byte> data)
        {
            foreach (byte value in data)
            {
                crc ^= value;
                for (int bit = 0; bit < 8; bit++)
                {
                    crc = (crc >> 1) ^ ((crc & 1) != 0 ? 0xEDB88320u : 0);
                }
            }

            return crc;
        }

        /// <summary>
        /// Serializes the value to UTF-8 JSON with the shared project-text options and deflates it
        /// as a raw DEFLATE stream with no zlib or gzip header.
        /// </summary>
        private static byte[] CompressProjectTextJson<T>(T value)
        {
            byte[] json = JsonSerializer.SerializeToUtf8Bytes(value, ProjectTextJsonOptions);
            using var destination = new MemoryStream();
            // The deflate stream is disposed before ToArray, because disposing is what writes the
            // final compressed block. leaveOpen keeps the memory stream usable for reading
            // afterwards.
            using (var deflate = new DeflateStream(destination, CompressionLevel.Optimal, leaveOpen: true))
            {
                deflate.Write(json, 0, json.Length);
            }

            return destination.ToArray();
        }

        /// <summary>
        /// Reverses CompressProjectTextJson with the same serializer options. The span is copied
        /// into an array because a stream cannot wrap a span. A JSON payload of null would come
        /// back as null despite the null-forgiving operator.
        /// </summary>
        private static T DecompressProjectTextJson<T>(ReadOnlySpan<byte> payload)
        {
            using var source = new MemoryStream(payload.ToArray(), writable: false);
            using var deflate = new DeflateStream(source, CompressionMode.Decompress);
            return JsonSerializer.Deserialize<T>(deflate, ProjectTextJsonOptions)!;
        }

        /// <summary>
        /// Builds one framed record for an object. sourceImage is not embedded; only its length and
        /// CRC-32 go into the header, so a reader can match this text against a particular source
        /// image. The generation is written as given. Any serialization or compression exception is
        /// turned into a false return carrying the exception message.
        /// </summary>
        private bool TryBuildProjectTextImage<T>(
            ProjectTextObjectType objectType,
            int objectIndex,
            uint generation,
            byte[] sourceImage,
            T payload,
            out byte[] image,
            out string error)
        {
            image = Array.Empty<byte>();
            error = string.Empty;
            try
            {
                byte[] compressed = CompressProjectTextJson(payload);
                int recordSize = ProjectTextHeaderSize + compressed.Length;
                int bankSize = GetProjectTextBankSize(objectType);
                // The record must fit in a single bank of its object type. Types with no bank size
                // (0) are always rejected here.
                if (bankSize <= 0 || recordSize > bankSize)
                {
                    error = $"压缩后文本 {recordSize} 字节，超过该对象单副本容量 {bankSize} 字节";
                    return false;
                }

                // Header layout, little-endian: magic (0-3), version (4-5), header size (6-7),
                // object type (8), object index (9), flags (10-11), generation (12-15), source
                // image length (16-19), source CRC (20-23) and payload length (24-27). The payload
                // starts at ProjectTextHeaderSize.
                image = new byte[recordSize];
                BinaryPrimitives.WriteUInt32LittleEndian(image.AsSpan(0, 4), ProjectTextMagic);
                BinaryPrimitives.WriteUInt16LittleEndian(image.AsSpan(4, 2), ProjectTextVersion);
                BinaryPrimitives.WriteUInt16LittleEndian(image.AsSpan(6, 2), ProjectTextHeaderSize);
                image[8] = (byte)objectType;
                // The index is stored as a single byte. TryParseProjectTextImage compares it
                // against the same byte cast, so both sides agree.
                image[9] = (byte)objectIndex;
                BinaryPrimitives.WriteUInt16LittleEndian(image.AsSpan(10, 2), ProjectTextFlagDeflateJson);
                BinaryPrimitives.WriteUInt32LittleEndian(image.AsSpan(12, 4), generation);
                BinaryPrimitives.WriteUInt32LittleEndian(image.AsSpan(16, 4), (uint)sourceImage.Length);
                BinaryPrimitives.WriteUInt32LittleEndian(image.AsSpan(20, 4), CalculateProjectTextCrc32(sourceImage));
                BinaryPrimitives.WriteUInt32LittleEndian(image.AsSpan(24, 4), (uint)compressed.Length);
                compressed.CopyTo(image.AsSpan(ProjectTextHeaderSize));
                // The record CRC is computed only after every other byte is in place. The CRC
                // field is left out of its own calculation, so the zero it holds at this point
                // does not matter.
                uint recordCrc = CalculateProjectTextRecordCrc32(image);
                BinaryPrimitives.WriteUInt32LittleEndian(image.AsSpan(ProjectTextCrcOffset, 4), recordCrc);
                return true;
            }
            catch (Exception ex)
            {
                error = ex.Message;
                image = Array.Empty<byte>();
                return false;
            }
        }

        /// <summary>
        /// Checks a record read back from a bank against the expected object and returns its header
        /// and still-compressed payload. Nothing here decompresses the payload.
        /// </summary>
        private static bool TryParseProjectTextImage(
            ProjectTextObjectType expectedType,
            int expectedIndex,
            byte[] image,
            out ProjectTextHeader header,
            out byte[] payload,
            out string error)
        {
            header = new ProjectTextHeader();
            payload = Array.Empty<byte>();
            error = string.Empty;
            // The length check comes first, so the fixed-offset reads below cannot run past the
            // end of the array.
            if (image.Length < ProjectTextHeaderSize)
            {
                error = "文本镜像头不完整";
                return false;
            }

            uint magic = BinaryPrimitives.ReadUInt32LittleEndian(image.AsSpan(0, 4));
            ushort version = BinaryPrimitives.ReadUInt16LittleEndian(image.AsSpan(4, 2));
            ushort headerSize = BinaryPrimitives.ReadUInt16LittleEndian(image.AsSpan(6, 2));
            uint payloadSize = BinaryPrimitives.ReadUInt32LittleEndian(image.AsSpan(24, 4));
            uint recordCrc = BinaryPrimitives.ReadUInt32LittleEndian(image.AsSpan(ProjectTextCrcOffset, 4));
            // Besides the magic, version and header size, the record must belong to the requested
            // type and index. Its stated payload length must account for every byte after the
            // header, so trailing bytes also fail, and the record CRC must match.
            if (magic != ProjectTextMagic
                || version != ProjectTextVersion
                || headerSize != ProjectTextHeaderSize
                || image[8] != (byte)expectedType
                || image[9] != (byte)expectedIndex
                || payloadSize != image.Length - ProjectTextHeaderSize
                || CalculateProjectTextRecordCrc32(image) != recordCrc)
            {
                error = "文本镜像格式或 CRC 无效";
                return false;
            }

            header = new ProjectTextHeader
            {
                ObjectType = image[8],
                ObjectIndex = image[9],
                Flags = BinaryPrimitives.ReadUInt16LittleEndian(image.AsSpan(10, 2)),
                Generation = BinaryPrimitives.ReadUInt32LittleEndian(image.AsSpan(12, 4)),
                SourceImageSize = BinaryPrimitives.ReadUInt32LittleEndian(image.AsSpan(16, 4)),
                SourceCrc32 = BinaryPrimitives.ReadUInt32LittleEndian(image.AsSpan(20, 4)),
                PayloadSize = payloadSize,
                RecordCrc32 = recordCrc,
            };
            // Only the deflated-JSON flag value is accepted. Any other value is reported in hex
            // after the CRC has already passed.
            if (header.Flags != ProjectTextFlagDeflateJson)
            {
                error = $"不支持的文本镜像标志 0x{header.Flags:X4}";
                return false;
            }

            payload = image.AsSpan(ProjectTextHeaderSize, (int)payloadSize).ToArray();
            return true;
        }

        /// <summary>
        /// Reads one bank (selected by bankSelector) of an object's text image from the MCU in
        /// chunks, reporting progress as it goes. A bank whose reported total is 0 counts as empty:
        /// it succeeds with an empty image.
        /// </summary>
        private bool TryReadProjectTextBank(
            ProjectTextObjectType objectType,
            int objectIndex,
            byte bankSelector,
            out byte[] image,
            out string error)
        {
            image = Array.Empty<byte>();
            error = string.Empty;
            int imageSize = -1;
            int offset = 0;
            // chunkSize is passed by reference to the chunk reader, so a size it adjusts applies
            // to later requests as well.
            int chunkSize = ProjectTextReadChunkDataMaxLen;
            var result = new List<byte>();
            string stage = LocalText("读取备注和名称", "Reading text and names");
            SetMcuSaveStage(stage);
            while (true)
            {
                // The request holds the data type, object type, index and bank, then the offset as
                // a 16-bit big-endian value and the requested chunk length. Offsets above 65535
                // cannot be expressed.
                var request = new byte[]
                {
                    (byte)DATA_TYPE.PROJECT_TEXT,
                    (byte)objectType,
                    (byte)objectIndex,
                    bankSelector,
                    (byte)(offset >> 8),
                    (byte)(offset & 0xFF),
                    (byte)chunkSize,
                };
                if (!TryReadConfigurationImageChunk(request, ref chunkSize, out byte[] response, out string readError))
                {
                    error = string.Format(
                        LocalText(
                            "项目文本读取失败（类型 {0}，索引 {1}，区 {2}，偏移 {3}）：{4}",
                            "Project text read failed (type {0}, index {1}, bank {2}, offset {3}): {4}"),
                        (byte)objectType,
                        objectIndex,
                        bankSelector == 1 ? "A" : "B",
                        offset,
                        GetSerialSyncErrorText() + " [" + serial.LastSyncError + "]");
                    return false;
                }

                // The reply must echo the data type, object type and index, and be at least 9
                // bytes long. Its total size (bytes 4-5) and offset (bytes 6-7) are big-endian,
                // the data length is in byte 8, and the data starts at byte 9.
                if (response.Length < 9
                    || response[0] != (byte)DATA_TYPE.PROJECT_TEXT
                    || response[1] != (byte)objectType
                    || response[2] != (byte)objectIndex)
                {
                    error = "项目文本响应格式无效";
                    return false;
                }

                int total = (response[4] << 8) | response[5];
                int responseOffset = (response[6] << 8) | response[7];
                int count = response[8];
                // An empty bank is valid only on the first request and with no data. A zero total
                // after data has already arrived is an error.
                if (total == 0)
                {
                    if (offset != 0 || count != 0)
                    {
                        error = "空项目文本响应无效";
                        return false;
                    }

                    return true;
                }

                // Each chunk must fit the bank size, start exactly where the previous one ended,
                // carry exactly the data length it states, and not pass the declared total.
                if (total > GetProjectTextBankSize(objectType)
                    || responseOffset != offset
                    || response.Length != 9 + count
                    || responseOffset + count > total)
                {
                    error = "项目文本分片无效";
                    return false;
                }

                // The total from the first chunk is fixed as the image size. If a later chunk
                // reports a different total, the bank changed during the read and the read fails.
                if (imageSize < 0)
                {
                    imageSize = total;
                }
                else if (imageSize != total)
                {
                    error = "读取期间项目文本大小发生变化";
                    return false;
                }

                result.AddRange(response.AsSpan(9, count).ToArray());
                offset += count;
                ReportMcuSaveProgress(stage, offset, imageSize);
                // Success when the collected bytes reach the declared size. For example, a total
                // of 300 read in chunks of 128, 128 and 44 ends after the third reply with offset
                // 300.
                if (offset >= imageSize)
                {
                    image = result.ToArray();
                    return true;
                }

                // An empty chunk before completion fails the read. Without this check the loop
                // would keep sending the same offset and never finish.
                if (count == 0)
                {
                    error = "项目文本尚未读完但 MCU 返回空分片";
                    return false;
                }
            }
        }

        /// <summary>
        /// Gets the valid banks for one object. It tries the newest-copy lookup first and uses its
        /// answer whenever that lookup reports a definite outcome, found or not. Only when the
        /// outcome is undetermined does it fall back to reading both banks.
        /// </summary>
        private bool TryGetProjectTextBanks(
            ProjectTextObjectType objectType,
            int objectIndex,
            out List<(byte[] Image, ProjectTextHeader Header, byte[] Payload)> banks,
            out string error)
        {
            bool found = TryReadNewestProjectText((byte)objectType, objectIndex, out bool determined, out banks, out error);
            if (determined)
            {
                return found;
            }

            return TryReadBothProjectTextBanks(objectType, objectIndex, out banks, out error);
        }
    }
}
