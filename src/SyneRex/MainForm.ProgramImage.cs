/*
 * Turns a program slot model into the byte image stored on the MCU and back, and moves those
 * images over the serial link. Building clones and normalizes the slot, writes the main task's
 * records, then each function bracketed by a function record and an END, then the point table.
 * Parsing checks the header, takes the point table from the image's tail, walks records by their
 * size byte, rebuilds the functions and rebases jump rows inside them. Transfer writes images in
 * numbered chunks and reads them back in offset-addressed chunks. Both steps are skipped when a
 * cached image or flash fingerprint already matches, and verification compares by fingerprint.
 */
using System.Globalization;

namespace SyneRex;

// The program slot image and the global point table: the record stream TryBuildProgramSlotImage
// puts behind its 20-byte header, the point table, and their parsers.
//   record stream: the main task's records (rows 0..n-1, ending with END), then each function in
//     FunctionId order as a function record [ProgramFunctionRecordOpCode, 8, 0, 0, function id, 0,
//     row count LE16], its rows and an END that returns; a row is one record, counted from the
//     stream's start, so the jumps of a function are its rows plus the row of its first record;
//     the slot's own points, when it has any, follow as a point table (header offset from the
//     image's start, and count).
//   point table: X, Y, Z, R as uint32 LE per point, 16 bytes a point.
public partial class MainForm
{
    /// <summary>
    /// Marks the start of a function. ParseProgramOperationRecord has no case for it, so
    /// TryParseProgramSlotImage handles it before that switch.
    /// </summary>
    private const byte ProgramFunctionRecordOpCode = 41;
    /// <summary>
    /// Four uint32 values per point: X, Y, Z and R.
    /// </summary>
    private const int ProgramPointRecordSize = 16;

    /// <summary>
    /// Fills stream with records only; the caller adds the 20-byte header. pointTableOffset and
    /// pointCount stay 0 when the slot has no points.
    /// </summary>
    private bool TryBuildProgramRecordStream(ProgramSlotModel slot, out List<byte> stream, out int pointTableOffset, out int pointCount, out string error)
    {
        stream = new List<byte>();
        pointTableOffset = 0;
        pointCount = 0;
        // A normalized copy (END closes the task) is what the text metadata describes row by row.
        var work = CloneProgramSlotModel(slot);
        // Points are taken from the original slot, with an empty list for null, so the count check
        // below never meets null.
        work.Points = slot.Points ?? new List<ProgramPointFileItem>();
        NormalizeProgramSlotModel(work);
        // row counts records across the whole stream, including function records and ENDs, so it
        // matches the row numbering the parser uses.
        var row = 0;
        if (!TryAppendProgramRecords(stream, work.Operations, ref row, LocalText("主程序", "Main"), out error))
            return false;
        // Ordering by FunctionId makes the stream independent of the order in the list, and the
        // parser sees ascending ids.
        foreach (var function in work.Functions.OrderBy(item => item.FunctionId))
        {
            var section = $"F{function.FunctionId}";
            // The id is written as one byte and must lie in 0 to ProgramFunctionMaxCount-1. The
            // row count is written as LE16, so it must fit 65535.
            if (function.FunctionId < 0 || function.FunctionId >= ProgramFunctionMaxCount || function.Operations.Count > ushort.MaxValue)
            {
                error = $"{section} invalid";
                return false;
            }
            AppendRecordHeader(stream, ProgramFunctionRecordOpCode, 8);
            stream.Add((byte)function.FunctionId);
            stream.Add(0);
            AppendUInt16LE(stream, (ushort)function.Operations.Count);
            // The function record takes a row of its own. Example: a main task with records in
            // rows 0 to 4 puts this record at row 5 and the function's first operation at row 6.
            row++;
            if (!TryAppendProgramRecords(stream, function.Operations, ref row, section, out error))
                return false;
            // An END record of size 4 closes the function and also counts as a row.
            AppendRecordHeader(stream, 0, 4);
            row++;
        }
        if (work.Points.Count > 0)
        {
            // The offset is measured from the image's start, so the header size is added. Example:
            // a 20-byte header and 100 bytes of records put the table at 120.
            pointTableOffset = ProgramOpFlashHeaderSize + stream.Count;
            if (!TryAppendProgramPointTable(stream, work, out error))
                return false;
            pointCount = work.Points.Count;
        }
        error = string.Empty;
        return true;
    }

    /// <summary>
    /// Checks the jump marks first. It then encodes each operation with baseRow, the stream row of
    /// the list's first record, so mark targets become stream rows. row is advanced by one per
    /// operation for the caller.
    /// </summary>
    private bool TryAppendProgramRecords(List<byte> stream, List<ProgramOperationRowModel> operations, ref int row, string section, out string error)
    {
        if (!TryValidateProgramJumpMarks(operations, out var markRows, out error))
        {
            error = $"{section}: {error}";
            return false;
        }
        // Captured before the loop, since row changes on each pass.
        var baseRow = row;
        for (var index = 0; index < operations.Count; index++, row++)
        {
            if (!TryAppendProgramOperationRecord(stream, operations[index], index, baseRow, markRows, out error))
            {
                // The message gives the row 1-based within its section, and the section names the
                // main task or the function.
                error = $"{section} {LocalText($"第 {index + 1} 行", $"row {index + 1}")} {operations[index].Type}: {error}";
                return false;
            }
        }
        return true;
    }

    private bool TryAppendProgramPointTable(List<byte> buffer, ProgramSlotModel slot, out string error)
    {
        for (var index = 0; index < slot.Points.Count; index++)
        {
            var point = slot.Points[index];
            // Each point is checked before any of its bytes are written, and the index is passed
            // for the error text.
            if (!TryValidateProgramPointCoordinates(point.X, point.Y, point.Z, point.R, index, out error))
                return false;
            // Negative coordinates are stored as two's complement. For example, -1 becomes
            // 0xFFFFFFFF, and the parser's cast to int turns it back into -1.
            AppendUInt32LE(buffer, (uint)point.X);
            AppendUInt32LE(buffer, (uint)point.Y);
            AppendUInt32LE(buffer, (uint)point.Z);
            AppendUInt32LE(buffer, (uint)point.R);
        }
        error = string.Empty;
        return true;
    }

    private bool TryParseProgramPointTable(byte[] data, int offset, uint length, List<ProgramPointFileItem> points, out string error)
    {
        // The range check is done in long, so offset + length cannot overflow. The length must be
        // a whole number of 16-byte points, and points are appended to the caller's list.
        if (offset < 0 || offset + (long)length > data.Length || length % ProgramPointRecordSize != 0)
        {
            error = $"point table invalid ({length} bytes at {offset})";
            return false;
        }
        for (var position = offset; position < offset + length; position += ProgramPointRecordSize)
        {
            points.Add(new ProgramPointFileItem
            {
                X = (int)ParseUInt32Le(data, position),
                Y = (int)ParseUInt32Le(data, position + 4),
                Z = (int)ParseUInt32Le(data, position + 8),
                R = (int)ParseUInt32Le(data, position + 12)
            });
        }
        error = string.Empty;
        return true;
    }

    /// <summary>The inverse of TryBuildProgramSlotImage: header, the main task, the functions and the
    /// slot's points; jumps come back as target rows and are bound to marks by normalizing.</summary>
    private bool TryParseProgramSlotImage(byte[] image, out ProgramSlotModel slot, out string error)
    {
        slot = new ProgramSlotModel();
        // The header must carry the magic value and one of the two known versions. The length
        // field at byte 8 must equal the image length minus the header, so a truncated or padded
        // image is rejected.
        if (image.Length < ProgramOpFlashHeaderSize || ParseUInt32Le(image, 0) != ProgramOpFlashMagic
            || ParseUInt16Le(image, 4) is not (ProgramOpFlashVersion or ProgramOpFlashFunctionVersion)
            || ProgramOpFlashHeaderSize + (long)ParseUInt32Le(image, 8) != image.Length)
        {
            error = "task image header invalid";
            return false;
        }
        // Without points, records run to the image's end.
        var recordEnd = image.Length;
        var pointOffset = ParseUInt32Le(image, 12);
        var pointCount = ParseUInt32Le(image, 16);
        if (pointCount > 0)
        {
            // The table must start after the header and end exactly at the image's end. For
            // example, in a 200-byte image 3 points must start at 152.
            if (pointOffset < ProgramOpFlashHeaderSize || pointOffset + (long)pointCount * ProgramPointRecordSize != image.Length)
            {
                error = "task image point table invalid";
                return false;
            }
            // Records stop where the point table starts.
            recordEnd = (int)pointOffset;
            if (!TryParseProgramPointTable(image, recordEnd, pointCount * ProgramPointRecordSize, slot.Points, out error))
                return false;
        }
        // Parse state: the open function, the operation count its record declared, and the stream
        // row of its first operation.
        ProgramFunctionModel? function = null;
        var functionRows = 0;
        var baseRow = 0;
        var row = 0;
        // Advances by each record's own size byte. row counts every record, including function
        // records and ENDs, as the builder does.
        for (var offset = (int)ProgramOpFlashHeaderSize; offset < recordEnd; offset += image[offset + 1], row++)
        {
            // Requires the 4-byte header, a size of at least 4 and a record that fits before
            // recordEnd. The size floor also keeps the offset moving forward.
            if (offset + 4 > recordEnd || image[offset + 1] < 4 || offset + image[offset + 1] > recordEnd)
            {
                error = $"task image record {row + 1} invalid";
                return false;
            }
            var opCode = image[offset];
            int size = image[offset + 1];
            // Once the declared number of operations has been read, the next record must be END.
            // That END is consumed without being added. A function that declares 0 rows needs END
            // right after its record.
            if (function != null && function.Operations.Count == functionRows)
            {
                // The END that returns from the function closes it.
                if (opCode != 0)
                {
                    error = $"F{function.FunctionId} has no END";
                    return false;
                }
                function = null;
                continue;
            }
            if (opCode == ProgramFunctionRecordOpCode)
            {
                // Rejects a function record nested in an open function, one shorter than 8 bytes,
                // one with an id out of range, and a repeated id.
                if (function != null || size < 8 || image[offset + 4] >= ProgramFunctionMaxCount
                    || slot.Functions.Any(item => item.FunctionId == image[offset + 4]))
                {
                    error = $"task image function record {row + 1} invalid";
                    return false;
                }
                function = new ProgramFunctionModel { FunctionId = image[offset + 4] };
                functionRows = ParseUInt16Le(image, offset + 6);
                slot.Functions.Add(function);
                // Operations of this function start at the row after its record.
                baseRow = row + 1;
                continue;
            }
            // After the first function, every record must belong to a function, so main-task
            // records can only come before the functions.
            if (slot.Functions.Count > 0 && function == null)
            {
                error = $"task image record {row + 1} outside a function";
                return false;
            }
            ProgramOperationRowModel? operation;
            // Decoder exceptions of these three types become a row-numbered error instead of
            // leaving the method.
            try
            {
                operation = ParseProgramOperationRecord(image, offset, size, row);
            }
            catch (Exception ex) when (ex is FormatException or ArgumentOutOfRangeException or IndexOutOfRangeException)
            {
                error = $"task image record {row + 1} (op {opCode}) invalid: {ex.Message}";
                return false;
            }
            if (operation == null)
            {
                error = $"task image record {row + 1}: unsupported op {opCode}";
                return false;
            }
            // Jump targets are rows of the whole stream; a function's rows count from its first.
            if (function != null && IsProgramJumpOperation(operation)
                && uint.TryParse(GetProgramParam(operation, ProgramLegacyJumpTargetRowParameter, string.Empty), NumberStyles.Integer, CultureInfo.InvariantCulture, out var target))
            {
                operation.Parameters[ProgramLegacyJumpTargetRowParameter] = ((long)target - baseRow).ToString(CultureInfo.InvariantCulture);
            }
            (function?.Operations ?? slot.Operations).Add(operation);
        }
        // Reached when the records end while a function is still open, either short of its rows or
        // without its END.
        if (function != null)
        {
            error = $"F{function.FunctionId} truncated";
            return false;
        }
        // Normalizing binds the target rows to marks, as the builder's normalized copy did.
        NormalizeProgramSlotModel(slot);
        error = string.Empty;
        return true;
    }

    /// <summary>One record by op code (the opcodes of TryAppendProgramOperationRecord); null for
    /// an op code no writer or reader knows. 6, 16, 18 and 20 are older records the host no longer
    /// writes.</summary>
    private static ProgramOperationRowModel? ParseProgramOperationRecord(byte[] image, int offset, int size, int row) => image[offset] switch
    {
        0 => CreateDefaultProgramOperationModel("END"),
        1 => ParseIoWriteRecord(image, offset, size),
        2 => ParseDelayRecord(image, offset),
        3 => ParseMovePointIdRecord(image, offset, size),
        4 => ParseMoveXyzRecord(image, offset, size),
        5 => ParseMoveRelativeRecord(image, offset, size),
        6 => ParseHomeRecord(image, offset),
        7 => ParseSetMotionProfileRecord(image, offset),
        8 => ParseRoiOffsetRequestRecord(image, offset),
        9 => ParseJumpRecord(image, offset),
        10 => ParseJumpIfInputRecord(image, offset, size, row),
        11 => ParseSetVarRecord(image, offset),
        12 => ParseMotorRunRecord(image, offset, size),
        13 => ParseMotorStopRecord(image, offset, size),
        14 => ParseSetMotorDirectionRecord(image, offset),
        15 => ParseIndexerRunRecord(image, offset),
        16 => ParseLegacySetTaskFlagRecord(image, offset),
        17 => ParseArcXyRecord(image, offset),
        18 => ParseResetAxisRecord(image, offset),
        19 => ParseTestPrecisionRecord(image, offset, size),
        20 => ParseAxisHomeSpeedsRecord(image, offset),
        21 => ParseOffsetCompensationRecord(image, offset),
        22 => ParsePickOrPlaceRecord(image, offset, size, "PICK"),
        23 => ParsePickOrPlaceRecord(image, offset, size, "PLACE"),
        24 => ParseSetMotorSpeedRecord(image, offset),
        25 => ParseMoveXyzWithOffsetRecord(image, offset),
        26 => ParseEllipseXyRecord(image, offset),
        27 => ParseMoveAxisRecord(image, offset, "MOVE_AXIS_ABSOLUTE", false, size),
        28 => ParseMoveAxisRecord(image, offset, "MOVE_AXIS_RELATIVE", true, size),
        29 => ParseSafeMovePointRecord(image, offset, size),
        30 => ParseSafeMoveCoordinateRecord(image, offset, "SAFE_MOVE_XYZR", false, size),
        31 => ParseSafeMoveCoordinateRecord(image, offset, "SAFE_MOVE_RELATIVE", true, size),
        32 => ParseSafeMovePointWithOffsetRecord(image, offset),
        33 => ParseMoveAxisWithOffsetRecord(image, offset),
        34 => CreateDefaultProgramOperationModel("SYSTEM_INITIALIZE"),
        35 => ParseMoveRelativePointRecord(image, offset, size),
        36 => ParseSafeMovePointRecord(image, offset, size, "SAFE_MOVE_RELATIVE_POINT"),
        37 => ParseMoveAxisPointRecord(image, offset, size, "MOVE_AXIS_ABSOLUTE_POINT"),
        38 => ParseMoveAxisPointRecord(image, offset, size, "MOVE_AXIS_RELATIVE_POINT"),
        40 => ParseCallFunctionRecord(image, offset),
        43 => ParseTimerStartRecord(image, offset),
        44 => ParseArcThreePointXyRecord(image, offset),
        45 => ParseCircleXyRecord(image, offset),
        46 => ParseProfileHomeRecord(image, offset, "HOME"),
        47 => ParseProfileHomeRecord(image, offset, "RESET_AXIS"),
        48 => ParseSetHomeProfileRecord(image, offset),
        49 => ParseSetAxisRateLimitRecord(image, offset),
        50 => ParseRestoreTaskDefaultsRecord(image, offset),
        51 => ParseSignalWaitRecord(image, offset),
        52 => ParseTimerControlRecord(image, offset),
        _ => null
    };

    // MOVE_RELATIVE_POINT writes its point through the point-index encoding (a variable keeps its flag).
    private static ProgramOperationRowModel ParseMoveRelativePointRecord(byte[] image, int offset, int size)
    {
        // Decoded first as a point-id move under this name, then point_index is replaced by the
        // raw uint32 at offset 4, formatted through the point-index encoding.
        var model = ParseMovePointIdRecord(image, offset, size, "MOVE_RELATIVE_POINT");
        model.Parameters["point_index"] = FormatProgramPointIndexParam(ParseUInt32Le(image, offset + 4));
        return model;
    }

    #region Transfer (McuWireLayout: LOAD_PROGRAM / LOAD_PROGRAM_DATA writes, CONFIG_READ 0x12 / 0x13 reads)

    /// <summary>
    /// The kind, together with the index, identifies an image for the flash cache and fingerprint
    /// calls.
    /// </summary>
    private const byte FlashKindProgramSlot = 1;
    private const byte FlashKindPointTable = 2;

    private static bool IsProgramSlotEmptyRead(string error) => error == ProgramSlotEmptyReadError;

    private bool TryReadProgramSlotImageBytes(int slot, out byte[] image, out string error)
        => TryReadProgramImageBytes(ProgramOpApi.ReadProgramSlotImage, FlashKindProgramSlot, slot, ProgramOpSlotMaxImageSize, ProgramSlotEmptyReadError, out image, out error);

    /// <summary>
    /// There is a single global table, so the index is always 0.
    /// </summary>
    private bool TryReadGlobalPointTableImageBytes(out byte[] image, out string error)
        => TryReadProgramImageBytes(ProgramOpApi.ReadPointTableImage, FlashKindPointTable, 0, ProgramPointTableMaxImageSize, ProgramPointTableEmptyReadError, out image, out error);

    /// <summary>Chunked read: [sub, index, offset BE16, chunk limit] answers [sub, index, total BE16,
    /// offset BE16, count, data]; total 0 is an empty image (emptyError). A cached image whose flash
    /// fingerprint still matches is not read again.</summary>
    private bool TryReadProgramImageBytes(ProgramOpApi sub, byte kind, int index, int maximum, string emptyError, out byte[] image, out string error)
    {
        // image stays empty on every failure path.
        image = Array.Empty<byte>();
        if (serial == null || !serial.IsConnected)
        {
            error = LocalText("机器未连接", "Machine is not connected");
            return false;
        }
        // A cached empty image counts as an empty read and reports emptyError without touching the
        // link.
        if (TryGetCachedFlashImage(kind, index, out var cached))
        {
            image = cached;
            error = cached.Length == 0 ? emptyError : string.Empty;
            return cached.Length > 0;
        }
        var result = new List<byte>();
        var total = -1;
        // chunkSize is passed by ref, so the chunk read can shrink it for later requests.
        var chunkSize = ProgramOpReadChunkDataMaxLen;
        using (BeginIoOperation("Reading MCU program..."))
        {
            while (true)
            {
                // The request offset is the number of bytes received so far, in big-endian order.
                // For example, 300 bytes received sends 0x01 and 0x2C.
                var request = new byte[] { (byte)sub, (byte)index, (byte)(result.Count >> 8), (byte)result.Count, (byte)chunkSize };
                if (!TryReadConfigurationImageChunk(request, ref chunkSize, out var response, out error))
                {
                    error = $"{LocalText("读取失败", "read failed")} ({result.Count}/{Math.Max(total, 0)}): {GetSerialSyncErrorText()}";
                    return false;
                }
                // A response shorter than 7 bytes gets size -1 and fails the validity check below.
                var size = response.Length >= 7 ? ParseUInt16Be(response[2], response[3]) : -1;
                var count = response.Length >= 7 ? response[6] : 0;
                // An empty image is recognised only on the first chunk: total 0, count 0, with the
                // echoed sub and index matching.
                if (size == 0 && result.Count == 0 && count == 0 && response[0] == (byte)sub && response[1] == (byte)index)
                {
                    error = emptyError;
                    return false;
                }
                // Rejects a wrong echo, a size over the maximum, a total that changes between
                // chunks, an offset that is not the one requested, a length that disagrees with
                // count, and data past the total. A zero count is also rejected, so every accepted
                // chunk moves the loop forward.
                if (size <= 0 || response[0] != (byte)sub || response[1] != (byte)index || size > maximum
                    || (total >= 0 && total != size) || ParseUInt16Be(response[4], response[5]) != result.Count
                    || response.Length != 7 + count || result.Count + count > size || count == 0)
                {
                    error = LocalText("MCU 读取响应无效", "Invalid MCU read response");
                    return false;
                }
                // The first accepted chunk fixes the total that every later chunk must repeat.
                total = size;
                result.AddRange(response.Skip(7));
                ReportIoProgress("Reading MCU program...", result.Count, total);
                if (result.Count == total)
                {
                    image = result.ToArray();
                    error = string.Empty;
                    return true;
                }
            }
        }
    }

    private bool TryReadProgramSlotImage(int slot, out ProgramSlotModel model, out string error)
    {
        model = CreateDefaultProgramSlotModel();
        if (!TryReadProgramSlotImageBytes(slot, out var image, out error) || !TryParseProgramSlotImage(image, out model, out error))
            return false;
        // The parsed image sets no name, so the host's name for the slot is kept.
        model.Name = _programSlots[slot].Name;
        // The MCU keeps the task's marks, labels and function names beside the image; an image
        // without a matching copy keeps the rows it has.
        if (!TryApplyProgramTextMetadata(slot, image, model, out error) && !error.StartsWith("没有与当前任务二进制匹配的", StringComparison.Ordinal))
            return false;
        error = string.Empty;
        return true;
    }

    private bool TryReadProgramSlotImageWithRetry(int slot, out ProgramSlotModel model, out string error)
    {
        // Up to three attempts, sleeping 100 ms and then 200 ms between them on the calling
        // thread. An empty-slot answer is final and is not retried.
        for (var attempt = 1; ; attempt++)
        {
            if (TryReadProgramSlotImage(slot, out model, out error))
                return true;
            if (IsProgramSlotEmptyRead(error) || attempt == 3)
                return false;
            Thread.Sleep(100 * attempt);
        }
    }

    private bool TrySendProgramSlotImage(int slot, byte[] image)
        => TrySendProgramImage(CMD_ID_LONG.LOAD_PROGRAM, FlashKindProgramSlot, slot, image, ProgramOpSlotMaxImageSize, LocalText("任务下发", "Task download"));

    private bool TrySendGlobalPointTableImage(byte[] image)
        => TrySendProgramImage(CMD_ID_LONG.LOAD_PROGRAM_DATA, FlashKindPointTable, 0, image, ProgramPointTableMaxImageSize, LocalText("点阵下发", "Point table download"));

    /// <summary>Chunked write: [index, chunk count, chunk, total BE16, offset BE16, length, data ≤ 71];
    /// an empty image is one chunk of count 0 that erases. An image the MCU already holds is not
    /// written again.</summary>
    private bool TrySendProgramImage(CMD_ID_LONG command, byte kind, int index, byte[] image, int maximum, string action)
    {
        // An oversize image, or failing to own configuration mode, returns false before any bytes
        // are sent.
        if (image.Length > maximum || !EnsureHostOwnsConfigurationMode(action))
            return false;
        try
        {
            // An empty image is never skipped, so the erase chunk is always sent.
            if (image.Length > 0 && IsFlashImageCurrent(kind, index, image))
            {
                SetStatus($"{action}: {LocalText("MCU 内容相同，未重写", "the MCU holds the same image; not rewritten")}");
                return true;
            }
        }
        catch (IOException ex)
        {
            SetStatus($"{action}: {ex.Message}");
            return false;
        }
        // The cached copy is dropped before writing, so a partial write is never taken as current.
        InvalidateFlashImage(kind, index);
        // Ceiling division. For example, 150 bytes with a 71-byte limit make 3 chunks. An empty
        // image makes 0 chunks, yet the do-while below still sends one chunk of length 0.
        var chunks = (image.Length + ProgramOpChunkDataMaxLen - 1) / ProgramOpChunkDataMaxLen;
        using (BeginIoOperation("Writing MCU program..."))
        {
            var chunk = 0;
            do
            {
                var offset = chunk * ProgramOpChunkDataMaxLen;
                var length = Math.Min(ProgramOpChunkDataMaxLen, image.Length - offset);
                // The 8 header bytes hold index, chunk count, chunk number, total BE16, offset
                // BE16 and length, followed by the data.
                var payload = new byte[8 + length];
                payload[0] = (byte)index;
                payload[1] = (byte)chunks;
                payload[2] = (byte)chunk;
                payload[3] = (byte)(image.Length >> 8);
                payload[4] = (byte)image.Length;
                payload[5] = (byte)(offset >> 8);
                payload[6] = (byte)offset;
                payload[7] = (byte)length;
                Buffer.BlockCopy(image, offset, payload, 8, length);
                // Each chunk waits for its acknowledgement within CMD_TIMEOUT_SET_CONFIG_MS. The
                // first failure stops the write with a status naming that chunk.
                if (!SendProgramControlCommand(command, payload, CMD_TIMEOUT_SET_CONFIG_MS))
                {
                    SetStatus($"{action} {chunk + 1}/{Math.Max(chunks, 1)}: {GetSerialSyncErrorText()}");
                    return false;
                }
                // The denominator is at least 1, so the single erase chunk reports 1 of 1.
                ReportIoProgress("Writing MCU program...", chunk + 1, Math.Max(chunks, 1));
            }
            while (++chunk < chunks);
        }
        return true;
    }

    private bool TryVerifyProgramSlotImage(int slot, byte[] image, out string error)
        => TryVerifyProgramImage(FlashKindProgramSlot, slot, image, out error);

    private bool TryVerifyGlobalPointTableImage(byte[] image, out string error)
    {
        // When the fingerprint check passes no read is made. Otherwise an empty image is still
        // accepted if a read reports the table as empty.
        if (TryVerifyProgramImage(FlashKindPointTable, 0, image, out error))
            return true;
        // Without flash fingerprints an erased table reads back as confirmed empty.
        return image.Length == 0 && !TryReadGlobalPointTableImageBytes(out _, out var readError)
            && readError == ProgramPointTableEmptyReadError;
    }

    /// <summary>The MCU's image against the one sent: by flash fingerprint where the MCU has them,
    /// else read back byte for byte.</summary>
    private bool TryVerifyProgramImage(byte kind, int index, byte[] image, out string error)
    {
        try
        {
            // An IOException from the fingerprint check becomes the error text instead of leaving
            // the method.
            if (IsFlashImageCurrent(kind, index, image))
            {
                error = string.Empty;
                return true;
            }
            error = LocalText("MCU 回读内容与下发内容不一致", "The MCU's image differs from the one sent");
        }
        catch (IOException ex)
        {
            error = ex.Message;
        }
        return false;
    }

    #endregion
}
