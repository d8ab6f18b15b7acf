/*
 * Refreshes the form's motor and Y-output buttons on a UI timer and sends ROI configuration
 * records over the serial link. It also looks up an ROI's machine position by id. Each tick
 * updates the connection duration, re-applies Y-output states when the output limit has changed,
 * then updates IO status. An ROI record is sent only after the host holds configuration mode; it
 * is packed as three header bytes plus three big-endian int32 values.
 */
using Microsoft.Win32;
using OpenCvSharp;
using System;
using System.Buffers.Binary;
using System.ComponentModel.Design;
using System.Drawing;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Windows.Forms;

namespace SyneRex
{
    public partial class MainForm : Form
    {
        private void RefreshYOutputCapabilityUi(bool force = false)
        {
            int limit = GetCurrentYOutputLimit();
            // Skips the redraw when the limit is unchanged since the last apply, unless forced, so
            // the per-tick call is cheap.
            if (!force && _lastAppliedYOutputLimit == limit) return;
            _lastAppliedYOutputLimit = limit;
            // Each Y button is re-applied with its stored active flag, so only its
            // capability-dependent look changes.
            for (int i = 0; i < yStateButtons.Length; i++)
                ApplyYIoButtonState(i, yStateButtonActive[i]);
            // The parameter grid is left alone while a program is loading into the UI or before
            // the grid exists.
            if (!_programUiLoading && dgvProgramParams != null)
                RefreshProgramParamGrid();
        }
        private void ApplyMotorButtonState(int index, bool isRunning)
        {
            if (index < 0 || index >= motorStateButtons.Length)
                return;

            Button button = motorStateButtons[index];
            if (button == null)
                return;

            // The running flag is stored even when the button cannot be operated, so
            // ClearMotorButtonStates and later refreshes see the latest state.
            motorStateButtonActive[index] = isRunning;

            bool matchedDeviceAccess = CanOperateMotorButton(index);
            button.Text = GetMotorButtonDisplayText(index, isRunning);
            button.BackColor = isRunning ? IoActiveColor : SystemColors.Control;
            button.ForeColor = isRunning ? Color.White : IoInactiveColor;
            // A button can show running colors yet be disabled when device access does not match.
            button.Enabled = matchedDeviceAccess;
            button.Cursor = matchedDeviceAccess ? Cursors.Hand : Cursors.No;
        }

        private void ClearMotorButtonStates()
        {
            for (int i = 0; i < motorStateButtons.Length; i++)
                ApplyMotorButtonState(i, false);
        }

        private static void ApplyIoCheckBoxState(CheckBox checkBox, bool isOn)
        {
            checkBox.Checked = isOn;
            checkBox.ForeColor = isOn ? IoActiveColor : IoInactiveColor;
        }
        private void timerUI_Tick(object sender, EventArgs e)
        {
            RefreshConnectionDurationStatus();
            RefreshYOutputCapabilityUi();
            UpdateIoStatusUI();
        }

        private bool SendRoiConfigRecord(DATA_TYPE type, byte totalCount, byte index, int roiId, int x, int y)
        {
            if (!EnsureHostOwnsConfigurationMode("ROI配置下载"))
                return false;

            // 15 bytes are 3 header bytes (type, total count, index) plus roiId, x and y at 4
            // bytes each.
            var bytes = new byte[15];
            int idx = 0;

            bytes[idx++] = (byte)type;        // DataType
            bytes[idx++] = totalCount;        // ArrayNumber（数组总数量）
            bytes[idx++] = index;             // ArrayIndex（当前下标）
            WriteInt32BE(bytes, ref idx, roiId);      // ROI编号（大端）
            WriteInt32BE(bytes, ref idx, x);          // X（大端）
            WriteInt32BE(bytes, ref idx, y);          // Y（大端）

            // Success depends on the synchronous send returning true within the configuration
            // timeout.
            return serial.SendCommandSync(
                (byte)CMD_ID_LONG.CONFIG_WRITE,
                bytes,
                CMD_TIMEOUT_SET_CONFIG_MS);
        }

        private bool TryResolveRoiMachinePositionById(
            int roiId,
            out int idValue,
            out int machineX,
            out int machineY,
            out string failureReason)
        {
            idValue = 0;
            machineX = 0;
            machineY = 0;
            failureReason = string.Empty;

            // Only the first ROI with this id is used; later duplicates are ignored.
            VisionROIDefine roi = roiList.FirstOrDefault(r => r.Id == roiId);
            if (roi == null)
            {
                failureReason = $"Offset ID={roiId} not found";
                return false;
            }

            // On failure machineX may already hold a rounded value, so callers must check the
            // return value.
            if (!TryRoundToInt32(roi.Mx, out machineX) || !TryRoundToInt32(roi.My, out machineY))
            {
                failureReason = $"Offset ID={roi.Id} Mx/My out of int32 range: ({roi.Mx},{roi.My})";
                return false;
            }

            idValue = roi.Id;
            return true;
        }

        private static bool TryRoundToInt32(double value, out int result)
        {
            result = 0;
            if (double.IsNaN(value) || double.IsInfinity(value))
                return false;

            // Math.Round uses banker's rounding by default: 2.5 becomes 2, 3.5 becomes 4.
            double rounded = Math.Round(value);
            // The range check comes before the cast so values beyond int32 are rejected rather
            // than converted.
            if (rounded < int.MinValue || rounded > int.MaxValue)
                return false;

            result = (int)rounded;
            return true;
        }

        private static int GetProtocolRoiIdOrZero(int? roiId)
        {
            // A missing id is sent as ROI_REQUEST_NONE_ID.
            return roiId ?? ROI_REQUEST_NONE_ID;
        }

        private void treeDisplayNames_AfterSelect_1(object sender, TreeViewEventArgs e)
        {

        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
