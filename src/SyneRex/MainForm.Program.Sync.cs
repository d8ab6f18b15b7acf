/*
 * Exchanges the controller's global variables with row 0 of the global-variable grid over the
 * serial link: one method reads every value into the grid, one writes the selected cell, and one
 * clears them all. Each method first needs an open, connected port. It then sends a synchronous
 * GLOBAL_VARIABLES command whose first payload byte selects the action, and reports the outcome
 * through SetStatus and its bool result.
 */
using System.Globalization;
using System.Text.Json;
using System.Windows.Forms;

namespace SyneRex;

public partial class MainForm
{
    private bool RefreshGlobalVariablesFromMcu(bool showStatus = true)
    {
        if (serial == null || !serial.IsPortOpen || !serial.IsConnected)
        {
            if (showStatus) SetStatus("读取全局变量失败: 机器未连接");
            return false;
        }
        if (!serial.SendCommandSync((byte)CMD_ID_LONG.GLOBAL_VARIABLES, new byte[] { GlobalVariableDebugReadAction }, CMD_TIMEOUT_SET_CONFIG_MS))
        {
            if (showStatus) SetStatus("读取全局变量失败");
            return false;
        }

        // The reply holds consecutive 4-byte little-endian values, and variable i is read from
        // offset i*4, so V3 comes from bytes 12 to 15; 80 bytes covers twenty such values.
        byte[] payload = serial.GetLastResultPayloadSnapshot();
        if (payload.Length < 80)
        {
            if (showStatus) SetStatus($"读取全局变量失败: 数据长度 {payload.Length}");
            return false;
        }
        if (dgvGlobalVariables.Rows.Count == 0) dgvGlobalVariables.Rows.Add();
        for (int i = 0; i < ProgramVariableCount; i++)
        {
            dgvGlobalVariables.Rows[0].Cells[i].Value = ParseUInt32Le(payload, i * 4).ToString(CultureInfo.InvariantCulture);
        }
        if (showStatus) SetStatus("已读取20个全局变量");
        return true;
    }

    private bool WriteSelectedGlobalVariableToMcu()
    {
        if (serial == null || !serial.IsPortOpen || !serial.IsConnected)
        {
            SetStatus("写入全局变量失败: 机器未连接");
            return false;
        }
        // EndEdit commits any cell edit still in progress, so cell.Value holds what the user just
        // typed rather than the earlier value.
        dgvGlobalVariables.EndEdit();
        var cell = dgvGlobalVariables.CurrentCell;
        // Only a cell in row 0 whose column maps to a variable is accepted; the column index is
        // also the variable number sent to the controller.
        if (cell == null || cell.RowIndex != 0 || cell.ColumnIndex < 0 || cell.ColumnIndex >= ProgramVariableCount)
        {
            SetStatus("请先选择一个全局变量");
            return false;
        }
        string text = cell.Value?.ToString()?.Trim() ?? string.Empty;
        if (!uint.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out uint value))
        {
            SetStatus($"V{cell.ColumnIndex}数值无效: {text}");
            return false;
        }
        // The motion-mode variable accepts only 0, 1 or 2; larger values are rejected before
        // anything is sent.
        if (cell.ColumnIndex == ProgramMotionModeVariableIndex && value > 2u)
        {
            SetStatus(T("ProgramVariable.MotionMode.InvalidValue"));
            return false;
        }

        // The payload is the action byte, the variable index byte, then the 4-byte value written
        // by WriteUInt32BE: 1 + 1 + 4 = 6 bytes.
        byte[] payload = new byte[6];
        int offset = 0;
        payload[offset++] = GlobalVariableDebugWriteAction;
        payload[offset++] = (byte)cell.ColumnIndex;
        WriteUInt32BE(payload, ref offset, value);
        if (!serial.SendCommandSync((byte)CMD_ID_LONG.GLOBAL_VARIABLES, payload, CMD_TIMEOUT_SET_CONFIG_MS))
        {
            SetStatus($"写入V{cell.ColumnIndex}失败");
            return false;
        }
        SetStatus($"已写入V{cell.ColumnIndex}={value}");
        return true;
    }

    private bool ClearGlobalVariablesOnMcu()
    {
        if (serial == null || !serial.IsPortOpen || !serial.IsConnected)
        {
            SetStatus("全局变量清零失败: 机器未连接");
            return false;
        }
        if (!serial.SendCommandSync((byte)CMD_ID_LONG.GLOBAL_VARIABLES, new byte[] { GlobalVariableDebugClearAction }, CMD_TIMEOUT_SET_CONFIG_MS))
        {
            SetStatus("全局变量清零失败");
            return false;
        }
        // The grid is zeroed only after the controller confirms the clear. Row 0 is created
        // first if it does not exist yet.
        if (dgvGlobalVariables.Rows.Count == 0) dgvGlobalVariables.Rows.Add();
        for (int i = 0; i < ProgramVariableCount; i++)
        {
            dgvGlobalVariables.Rows[0].Cells[i].Value = "0";
        }
        SetStatus("20个全局变量已全部清零");
        return true;
    }

}
