using System.Globalization;

namespace SyneRex;

// The program slot image and the global point table (M4): the record stream TryBuildProgramSlotImage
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
    private const byte ProgramFunctionRecordOpCode = 41;
    private const int ProgramPointRecordSize = 16;

    private bool TryBuildProgramRecordStream(ProgramSlotModel slot, out List<byte> stream, out int pointTableOffset, out int pointCount, out string error)
    {
        stream = new List<byte>();
        pointTableOffset = 0;
        pointCount = 0;
        // A normalized copy (END closes the task) is what the text metadata describes row by row.
        var work = CloneProgramSlotModel(slot);
        work.Points = slot.Points ?? new List<ProgramPointFileItem>();
        NormalizeProgramSlotModel(work);
        var row = 0;
        if (!TryAppendProgramRecords(stream, work.Operations, ref row, LocalText("主程序", "Main"), out error))
            return false;
        foreach (var function in work.Functions.OrderBy(item => item.FunctionId))
        {
            var section = $"F{function.FunctionId}";
            if (function.FunctionId < 0 || function.FunctionId >= ProgramFunctionMaxCount || function.Operations.Count > ushort.MaxValue)
            {
                error = $"{section} invalid";
                return false;
            }
            AppendRecordHeader(stream, ProgramFunctionRecordOpCode, 8);
            stream.Add((byte)function.FunctionId);
            stream.Add(0);
            AppendUInt16LE(stream, (ushort)function.Operations.Count);
            row++;
            if (!TryAppendProgramRecords(stream, function.Operations, ref row, section, out error))
                return false;
            AppendRecordHeader(stream, 0, 4);
            row++;
        }
        if (work.Points.Count > 0)
        {
            pointTableOffset = ProgramOpFlashHeaderSize + stream.Count;
            if (!TryAppendProgramPointTable(stream, work, out error))
                return false;
            pointCount = work.Points.Count;
        }
        error = string.Empty;
        return true;
    }

    private bool TryAppendProgramRecords(List<byte> stream, List<ProgramOperationRowModel> operations, ref int row, string section, out string error)
    {
        if (!TryValidateProgramJumpMarks(operations, out var markRows, out error))
        {
            error = $"{section}: {error}";
            return false;
        }
        var baseRow = row;
        for (var index = 0; index < operations.Count; index++, row++)
        {
            if (!TryAppendProgramOperationRecord(stream, operations[index], index, baseRow, markRows, out error))
            {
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
            if (!TryValidateProgramPointCoordinates(point.X, point.Y, point.Z, point.R, index, out error))
                return false;
            AppendUInt32LE(buffer, (uint)point.X);
            AppendUInt32LE(buffer, (uint)point.Y);
            AppendUInt32LE(buffer, (uint)point.Z);
            AppendUInt32LE(buffer, (uint)point.R);
        }
        error = string.Empty;
        return true;
    }
}
