/*
 * Parses, encodes, decodes and displays timer-control operations for the task editor. Action text
 * in English or Chinese maps to codes 0–4. Records are 12 bytes, with type byte 43 for Start and
 * 52 for the other actions. Before download, slots using non-Start actions need a firmware feature
 * check. Program images can be scanned for type-52 records.
 */
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace SyneRex;

public partial class MainForm
{
    private static bool TryParseTimerAction(string text, out byte action)
    {
        // Matching trims the text and ignores case. 255 marks unknown text and makes the method
        // return false.
        action = text.Trim().ToUpperInvariant() switch
        {
            "START" or "启动" => 0,
            "STOP" or "停止" => 1,
            "PAUSE" or "暂停" => 2,
            "RESUME" or "继续" => 3,
            "RESET" or "复位" => 4,
            _ => (byte)255
        };
        return action != 255;
    }

    /// <summary>
    /// Inverse of the parser for codes 0–4. Any other code yields INVALID.
    /// </summary>
    private static string TimerActionKey(byte action) => action switch
    {
        0 => "START",
        1 => "STOP",
        2 => "PAUSE",
        3 => "RESUME",
        4 => "RESET",
        _ => "INVALID"
    };

    private string TimerActionDisplay(string value)
    {
        // Unparseable text is shown unchanged. Code 4 is reached through the default arm.
        if (!TryParseTimerAction(value, out byte action)) return value;
        return action switch
        {
            0 => LocalText("启动", "Start"),
            1 => LocalText("停止", "Stop"),
            2 => LocalText("暂停", "Pause"),
            3 => LocalText("继续", "Resume"),
            _ => LocalText("复位", "Reset")
        };
    }

    private bool TryAppendTaskTimerRecord(
        System.Collections.Generic.List<byte> buffer,
        ProgramOperationRowModel model,
        out string error)
    {
        error = string.Empty;
        // Missing parameters default to T0 and START, and both must parse.
        if (!TryParseProgramTimerId(GetProgramParam(model, "timer_id", "T0"), out byte timerId) || !TryParseTimerAction(GetProgramParam(model, "action", "START"), out byte action))
        {
            error = LocalText("请选择 T0-T3 和有效的定时器操作。", "Select T0-T3 and a valid timer action.");
            return false;
        }
        uint preset = 0;
        if (action == 0)
        {
            // Only Start needs a preset, in the range 1 to ProgramTimerMaxPresetMs. Other actions
            // write a preset of 0.
            if (!TryGetUInt32Param(model, "preset_ms", out preset, out error) || preset == 0 || preset > ProgramTimerMaxPresetMs)
            {
                error = LocalText("定时器预设时间必须为 1-2147483647 毫秒", "Timer preset must be 1-2147483647 ms.");
                return false;
            }
        }
        // Layout is a 4-byte header (type, size 12), timer id, action, two zero bytes, then the
        // preset as uint32 LE. For example, Pause on T2 gives type 52, bytes 2, 2, 0, 0, then four
        // zero bytes.
        AppendRecordHeader(buffer, action == 0 ? (byte)43 : (byte)52, 12);
        buffer.Add(timerId);
        buffer.Add(action);
        AppendUInt16LE(buffer, 0);
        AppendUInt32LE(buffer, preset);
        return true;
    }

    private static ProgramOperationRowModel ParseTimerControlRecord(byte[] image, int offset)
    {
        // Accepts only non-Start records: timer id below ProgramTaskTimerCount, action 1–4, and
        // zero padding and preset. Anything else throws.
        if (image[offset + 4] >= ProgramTaskTimerCount ||
            image[offset + 5] is < 1 or > 4 ||
            image[offset + 6] != 0 || image[offset + 7] != 0 ||
            ParseUInt32Le(image, offset + 8) != 0)
            throw new ArgumentOutOfRangeException(nameof(image), "Invalid timer control record.");
        // Every timer action is kept under the TIMER_START operation type and told apart by the
        // action parameter.
        ProgramOperationRowModel model = CreateDefaultProgramOperationModel("TIMER_START");
        model.Parameters["timer_id"] = $"T{image[offset + 4]}";
        model.Parameters["action"] = TimerActionKey(image[offset + 5]);
        return model;
    }

    private bool CheckTaskTimerControlFirmware(bool needed, out string error)
    {
        error = string.Empty;
        if (!needed) return true;
        // Queries the feature flags. Support requires a 3-byte reply that echoes the query id, has
        // 1 as its second byte and has bit 3 (mask 8) set. A missing serial, a failed send or any
        // other reply leads to the error.
        if (serial != null && serial.SendCommandSync((byte)CMD_ID_LONG.CONFIG_READ, new byte[] { (byte)ProgramOpApi.QueryFeatureFlags }, CMD_TIMEOUT_SET_CONFIG_MS))
        {
            byte[] response = serial.GetLastResultPayloadSnapshot();
            if (response.Length == 3 && response[0] == (byte)ProgramOpApi.QueryFeatureFlags && response[1] == 1 && (response[2] & 8) != 0)
                return true;
        }
        error = LocalText("MCU 尚不支持定时器停止、暂停、继续和复位，请先更新固件。未下发任务。",
            "MCU does not support timer Stop, Pause, Resume or Reset. Update firmware before downloading tasks.");
        return false;
    }

    /// <summary>
    /// True when any operation in the given slots, or in their functions, is a TIMER_START whose
    /// action parses to a non-Start code. Unparseable actions do not count.
    /// </summary>
    private bool SlotsNeedTaskTimerControl(IEnumerable<int> slots) => slots.SelectMany(index =>
        _programSlots[index].Operations.Concat(_programSlots[index].Functions.SelectMany(function => function.Operations)))
        .Any(operation => operation.Type == "TIMER_START" &&
            TryParseTimerAction(GetProgramParam(operation, "action", "START"), out byte action) && action != 0);

    private static bool ProgramImageContainsTaskTimerControl(byte[] image)
    {
        // The header is 20 bytes. The record-area length is the uint32 at offset 8, so a value of
        // 24 gives an end of 44. Computing in long keeps a large length from overflowing.
        if (image.Length < 20) return false;
        long end = 20 + ParseUInt32Le(image, 8);
        if (end > image.Length) return false;
        int offset = 20;
        while (offset + 4 <= end)
        {
            int size = image[offset + 1];
            // A record shorter than its header or running past the end stops the scan with false
            // instead of throwing.
            if (size < 4 || offset + size > end) return false;
            if (image[offset] == 52) return true;
            offset += size;
        }
        return false;
    }

    private string BuildTaskTimerSummary(ProgramOperationRowModel model)
    {
        string action = GetProgramParam(model, "action", "START");
        string text = GetProgramParam(model, "timer_id", "T0") + "  " + TimerActionDisplay(action);
        // The preset is shown only for Start, as raw text defaulting to 1000.
        if (TryParseTimerAction(action, out byte parsed) && parsed == 0)
            text += "  " + GetProgramParam(model, "preset_ms", "1000") + " ms";
        return text;
    }

    private void UpdateTaskTimerParameterVisibility(ProgramOperationRowModel model)
    {
        bool start = TryParseTimerAction(GetProgramParam(model, "action", "START"), out byte action) && action == 0;
        foreach (DataGridViewRow row in dgvProgramParams.Rows)
        {
            // Only the row tagged preset_ms is toggled; it is visible and editable just for Start.
            if (row.Tag as string != "preset_ms") continue;
            row.Cells[1].ReadOnly = !start;
            row.Visible = start;
        }
    }
}
