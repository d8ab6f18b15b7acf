/*
 * Manages homing settings and related safety checks for a four-axis motion controller (X, Y, Z,
 * R). Per-axis three-stage homing rates, release pulses and a reset order are normalized,
 * validated, shown in a grid and combo box, packed into a big-endian config parameter, and parsed
 * back from device payloads. It also decodes HOME, RESET_AXIS and SET_HOME_PROFILE program
 * records, blocks homing while heartbeat or UI state shows tasks running, coalesces heartbeat UI
 * updates through _heartbeatUiSync, and writes project text only when it differs from the active
 * bank. InitializeHomeProfileUi must run before the layout, update, read and dirty methods do any
 * work, because each returns early until _homeProfileUiInitialized is set.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Data;
using System.ComponentModel;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.IO.Ports;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using Dalbezo.Accounts;
using OpenCvSharp;

namespace SyneRex
{
    public partial class MainForm : Form
    {
        /// <summary>
        /// Writes a project-text bank only when it differs from the active one. If the bank query
        /// fails, it falls back to reading both banks directly, but only when
        /// _flashSignatureQueryFailed is set; otherwise it returns false. An unchanged text reports
        /// "Text unchanged" and returns true without writing.
        /// </summary>
        private bool TryWriteChangedProjectText<T>(ProjectTextObjectType objectType, int objectIndex, byte[] sourceImage, T payload, out string error)
        {
            if (!TryGetProjectTextBanks(objectType, objectIndex, out var banks, out error))
            {
                if (!_flashSignatureQueryFailed || !TryReadBothProjectTextBanks(objectType, objectIndex, out banks, out error))
                    return false;
            }
            var json = CompressProjectTextJson(payload);
            var sourceCrc = CalculateProjectTextCrc32(sourceImage);
            // The active bank is the one IsGenerationNewer ranks newest, rather than a plain
            // numeric maximum. With no banks, active stays default and is never read, because the
            // next check tests banks.Count first.
            var active = banks.Count == 0 ? default : banks.Aggregate((left, right) => IsGenerationNewer(right.Header.Generation, left.Header.Generation) ? right : left);
            // All three must match: the source image length, its CRC32, and the compressed JSON
            // byte for byte. A change in any one of them forces a new write.
            if (banks.Count != 0 && active.Header.SourceImageSize == sourceImage.Length && active.Header.SourceCrc32 == sourceCrc && active.Payload.AsSpan().SequenceEqual(json))
            {
                SetMcuSaveStage(LocalText("文本未变化", "Text unchanged"));
                return true;
            }
            // The next generation is the newest existing generation plus one. It starts at 1 when
            // no bank exists.
            var generation = banks.Count == 0 ? 1U : banks.Select(bank => bank.Header.Generation).Aggregate((left, right) => IsGenerationNewer(right, left) ? right : left) + 1U;
            // If the increment wraps to 0, the generation becomes 1, so a written bank never
            // carries generation 0.
            if (generation == 0)
                generation = 1;
            // The bank image is built from payload itself, not from the json computed above. That
            // json is used only for the equality test.
            if (!TryBuildProjectTextImage(objectType, objectIndex, generation, sourceImage, payload, out var bankImage, out error))
                return false;
            return TryWriteAndVerifyProjectText(objectType, objectIndex, bankImage, out error);
        }
        /// <summary>
        /// Coalesces heartbeats so that at most one BeginInvoke is outstanding. Later calls only
        /// replace _pendingUiHeartbeat, so the UI applies the newest data and skips the ones in
        /// between.
        /// </summary>
        private void QueueHeartbeatUiUpdate(byte[] data)
        {
            lock (_heartbeatUiSync)
            {
                _pendingUiHeartbeat = data;
                // An apply is already queued. It will pick up the data stored just above.
                if (_heartbeatUiQueued)
                    return;
                _heartbeatUiQueued = true;
            }

            try
            {
                // BeginInvoke throws InvalidOperationException when the form cannot accept
                // invokes. The catch clears the flag so a later heartbeat can queue again.
                BeginInvoke(new Action(ApplyPendingUiHeartbeat));
            }
            catch (InvalidOperationException)
            {
                lock (_heartbeatUiSync)
                {
                    _pendingUiHeartbeat = null;
                    _heartbeatUiQueued = false;
                }
            }
        }

        /// <summary>
        /// Runs on the UI thread. It takes and clears the pending data under the lock before
        /// calling UpdatePos, so a heartbeat arriving during UpdatePos queues a fresh invoke
        /// instead of being lost.
        /// </summary>
        private void ApplyPendingUiHeartbeat()
        {
            byte[]? data;
            lock (_heartbeatUiSync)
            {
                data = _pendingUiHeartbeat;
                _pendingUiHeartbeat = null;
                _heartbeatUiQueued = false;
            }
            // Data is dropped once the form is disposing or _editorClosing is set.
            // BeginHostClosePreparation sets _editorClosing.
            if (data != null && !IsDisposed && !Disposing && !_editorClosing)
                UpdatePos(data);
        }

        /// <summary>
        /// Fills in homing defaults on the given config. When per-axis rates are absent, each of
        /// the 12 entries takes legacy[i % 3]. For example, entries 0, 3, 6 and 9 (the first stage
        /// of X, Y, Z and R) all get HomeSearchRateHz. Existing arrays are cloned, so later element
        /// writes through this config do not reach arrays held by another reference.
        /// </summary>
        private static void NormalizeHomeProfiles(ref MotionSystemConfigModel config)
        {
            if (config.AxisHomeStageRateHz == null)
            {
                uint[] legacy = { config.HomeSearchRateHz, config.HomeBackoffRateHz, config.HomeLatchRateHz };
                config.AxisHomeStageRateHz = Enumerable.Range(0, 12).Select(i => legacy[i % 3]).ToArray();
            }
            else config.AxisHomeStageRateHz = (uint[])config.AxisHomeStageRateHz.Clone();
            // A missing backoff array becomes four zeros.
            config.AxisHomeBackoffPulses = config.AxisHomeBackoffPulses == null ? new uint[4] : (uint[])config.AxisHomeBackoffPulses.Clone();
            // Order 0 is treated as unset and replaced with 9, the last valid order and the
            // combo's default index 8.
            if (config.HomeResetOrder == 0u) config.HomeResetOrder = 9u;
        }

        /// <summary>
        /// Validates a normalized copy: exactly 12 rates, each from 1 to ProgramHomeMaxSpeedHz; an
        /// order from 1 to 9; and four release-pulse counts, each at most 65535. A missing array or
        /// order 0 is therefore judged by its defaults.
        /// </summary>
        private static bool IsHomeProfileValid(MotionSystemConfigModel config)
        {
            NormalizeHomeProfiles(ref config);
            return config.AxisHomeStageRateHz?.Length == 12 &&
                   config.AxisHomeStageRateHz.All(rate => rate > 0 && rate <= ProgramHomeMaxSpeedHz) &&
                   config.HomeResetOrder >= 1 && config.HomeResetOrder <= 9 &&
                   config.AxisHomeBackoffPulses?.Length == 4 && config.AxisHomeBackoffPulses.All(pulses => pulses <= 65535u);
        }

        /// <summary>
        /// Builds a one-line summary. With the grid defaults and order 9 it gives
        /// "X=4000/2000/1000, Y=4000/2000/1000, Z=4000/2000/1000, R=4000/2000/1000 Hz, backoff
        /// pulses=0/0/0/0, order=I", since 'A' + 9 - 1 is 'I'.
        /// </summary>
        private static string FormatHomeProfileSettings(MotionSystemConfigModel config)
        {
            NormalizeHomeProfiles(ref config);
            return string.Join(", ", "XYZR".Select((axis, index) => $"{axis}={string.Join("/", config.AxisHomeStageRateHz!.Skip(index * 3).Take(3))}")) + " Hz, backoff pulses=" + string.Join("/", config.AxisHomeBackoffPulses!) + ", order=" + (char)('A' + config.HomeResetOrder - 1);
        }

        /// <summary>
        /// Builds the grid and combo once. The grid has columns Axis, Stage0, Stage1, Stage2 and
        /// BackoffPulses, and rows X, Y, Z, R seeded with 4000/2000/1000 Hz and 0 pulses. Row index
        /// equals axis index everywhere else in this code.
        /// </summary>
        private void InitializeHomeProfileUi()
        {
            if (_homeProfileUiInitialized) return;
            _homeProfileUiInitialized = true;
            _axisHomeDefaultsGrid.Name = "dgvAxisHomeStageDefaults";
            _axisHomeDefaultsGrid.AllowUserToAddRows = false;
            _axisHomeDefaultsGrid.AllowUserToDeleteRows = false;
            _axisHomeDefaultsGrid.AllowUserToResizeRows = false;
            _axisHomeDefaultsGrid.RowHeadersVisible = false;
            _axisHomeDefaultsGrid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
            _axisHomeDefaultsGrid.BackgroundColor = Color.White;
            _axisHomeDefaultsGrid.ColumnHeadersHeight = 40;
            _axisHomeDefaultsGrid.RowTemplate.Height = 20;
            _axisHomeDefaultsGrid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Axis", ReadOnly = true, FillWeight = 45f });
            for (int stage = 0; stage < 3; stage++) _axisHomeDefaultsGrid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Stage" + stage, FillWeight = 90f });
            _axisHomeDefaultsGrid.Columns.Add(new DataGridViewTextBoxColumn { Name = "BackoffPulses", FillWeight = 100f });
            // Only the display position moves: BackoffPulses appears between Stage1 and Stage2.
            // Code still reads and writes it as Cells[4], because cells are indexed by column
            // index, not display order.
            _axisHomeDefaultsGrid.Columns[4].DisplayIndex = 3;
            foreach (string axis in new[] { "X", "Y", "Z", "R" })
                _axisHomeDefaultsGrid.Rows.Add(axis, "4000", "2000", "1000", "0");
            // Edits raised while _motionSystemUiLoading is set, such as values written by
            // UpdateHomeProfileUi, do not refresh the dirty markers.
            _axisHomeDefaultsGrid.CellValueChanged += (_, _) => { if (!_motionSystemUiLoading) UpdateMotionSystemDirtyIndicators(); };
            // Conversion errors in cells are swallowed. Bad text is rejected later by
            // TryReadHomeProfileUi.
            _axisHomeDefaultsGrid.DataError += (_, e) => { e.ThrowException = false; };
            _homeResetOrderCombo.Name = "comboDefaultHomeResetOrder";
            _homeResetOrderCombo.DropDownStyle = ComboBoxStyle.DropDownList;
            _homeResetOrderCombo.Items.AddRange(HomeResetOrders);
            // Index 8 is order 9, which matches the default NormalizeHomeProfiles applies to order
            // 0.
            _homeResetOrderCombo.SelectedIndex = 8;
            _homeResetOrderCombo.SelectedIndexChanged += (_, _) => { if (!_motionSystemUiLoading) UpdateMotionSystemDirtyIndicators(); };
            groupBoxMultiAxisHomingSettings.Controls.AddRange(new Control[] { _axisHomeDefaultsGrid, _homeResetOrderLabel, _homeResetOrderCombo });
        }

        /// <summary>
        /// Hides the legacy single-rate text boxes and labels, places the grid and order controls,
        /// and localizes the headers. When both group boxes share a parent, it moves the aux-motor
        /// group to 12 pixels below the homing group.
        /// </summary>
        private void ApplyHomeProfileLayout()
        {
            if (!_homeProfileUiInitialized) return;
            foreach (var obsolete in new Control[] { lblHomeSpeed, lblHomeBackoffSpeed, lblHomeLatchSpeed, txtHomeSpeed, txtHomeBackoffSpeed, txtHomeLatchSpeed }) obsolete.Visible = false;
            groupBoxMultiAxisHomingSettings.Height = 173;
            _axisHomeDefaultsGrid.SetBounds(12, 18, 312, 122);
            _axisHomeDefaultsGrid.Columns[0].HeaderText = LocalText("轴", "Axis");
            _axisHomeDefaultsGrid.Columns[1].HeaderText = LocalText("搜索 Hz", "Search Hz");
            _axisHomeDefaultsGrid.Columns[2].HeaderText = LocalText("退开 Hz", "Release Hz");
            _axisHomeDefaultsGrid.Columns[3].HeaderText = LocalText("贴近 Hz", "Latch Hz");
            _axisHomeDefaultsGrid.Columns[4].HeaderText = LocalText("退开脉冲", "Release pulses");
            _axisHomeDefaultsGrid.Columns[4].ToolTipText = LocalText("原点开关稳定释放后继续退开的脉冲数，0-65535；0 保持旧行为。", "Additional pulses after the home switch is stably released: 0-65535; 0 preserves legacy behavior.");
            _homeResetOrderLabel.Text = LocalText("默认复位顺序", "Default order"); _homeResetOrderLabel.SetBounds(12, 148, 115, 20);
            _homeResetOrderCombo.SetBounds(130, 144, 194, 24);
            if (ReferenceEquals(groupBoxMultiAxisAuxMotorSettings.Parent, groupBoxMultiAxisHomingSettings.Parent))
                groupBoxMultiAxisAuxMotorSettings.Top = groupBoxMultiAxisHomingSettings.Bottom + 12;
        }

        /// <summary>
        /// Loads normalized values into the grid as invariant-culture text and selects order minus
        /// one in the combo. Order 9 selects index 8.
        /// </summary>
        private void UpdateHomeProfileUi(MotionSystemConfigModel config)
        {
            NormalizeHomeProfiles(ref config);
            if (!_homeProfileUiInitialized || config.AxisHomeStageRateHz?.Length != 12) return;
            for (int axis = 0; axis < 4; axis++)
            {
                for (int stage = 0; stage < 3; stage++) _axisHomeDefaultsGrid.Rows[axis].Cells[stage + 1].Value = config.AxisHomeStageRateHz[axis * 3 + stage].ToString(CultureInfo.InvariantCulture);
                _axisHomeDefaultsGrid.Rows[axis].Cells[4].Value = config.AxisHomeBackoffPulses![axis].ToString(CultureInfo.InvariantCulture);
            }
            _homeResetOrderCombo.SelectedIndex = (int)config.HomeResetOrder - 1;
        }

        /// <summary>
        /// Reads the grid and combo back into config. Each rate must parse as an invariant-culture
        /// integer from 1 to ProgramHomeMaxSpeedHz, and each pulse count from 0 to 65535. The first
        /// bad cell sets reason and returns false.
        /// </summary>
        private bool TryReadHomeProfileUi(ref MotionSystemConfigModel config, out string reason)
        {
            reason = string.Empty;
            // Without the UI, config's own values are normalized and validated, and reason stays
            // empty even on a false result.
            if (!_homeProfileUiInitialized) { NormalizeHomeProfiles(ref config); return IsHomeProfileValid(config); }
            // Commits a cell still being edited, so its typed text is in Value before parsing.
            _axisHomeDefaultsGrid.EndEdit();
            // Config gets new arrays before parsing. On a false return it may already hold these
            // partly filled arrays.
            config.AxisHomeStageRateHz = new uint[12];
            for (int axis = 0; axis < 4; axis++)
                for (int stage = 0; stage < 3; stage++)
                    if (!uint.TryParse(_axisHomeDefaultsGrid.Rows[axis].Cells[stage + 1].Value?.ToString(), NumberStyles.Integer, CultureInfo.InvariantCulture, out uint rate) || rate == 0 || rate > ProgramHomeMaxSpeedHz) { reason = LocalText("各轴默认复位速度必须在 1-64000 Hz 之间。", "Each default homing speed must be between 1 and 64000 Hz."); return false; } else config.AxisHomeStageRateHz[axis * 3 + stage] = rate;
            config.AxisHomeBackoffPulses = new uint[4];
            for (int axis = 0; axis < 4; axis++)
            {
                if (!uint.TryParse(_axisHomeDefaultsGrid.Rows[axis].Cells[4].Value?.ToString(), NumberStyles.Integer, CultureInfo.InvariantCulture, out uint backoff) || backoff > 65535u) { reason = LocalText("各轴退开脉冲数必须在 0-65535 之间。", "Each axis release distance must be between 0 and 65535 pulses."); return false; }
                config.AxisHomeBackoffPulses[axis] = backoff;
            }
            // Combo index 0 to 8 maps to order 1 to 9.
            config.HomeResetOrder = (uint)(_homeResetOrderCombo.SelectedIndex + 1);
            return IsHomeProfileValid(config);
        }

        /// <summary>
        /// Marks each grid cell and the combo with MotionSystemDirtyColor when it differs from the
        /// saved config. A cell whose text does not parse also counts as changed.
        /// </summary>
        private void UpdateHomeProfileDirtyIndicators(MotionSystemConfigModel saved)
        {
            NormalizeHomeProfiles(ref saved);
            if (!_homeProfileUiInitialized || saved.AxisHomeStageRateHz?.Length != 12) return;
            for (int axis = 0; axis < 4; axis++)
            {
                for (int stage = 0; stage < 3; stage++) { var cell = _axisHomeDefaultsGrid.Rows[axis].Cells[stage + 1]; bool clean = uint.TryParse(cell.Value?.ToString(), out uint value) && value == saved.AxisHomeStageRateHz![axis * 3 + stage]; cell.Style.ForeColor = clean ? SystemColors.WindowText : MotionSystemDirtyColor; }
                var cellBackoff = _axisHomeDefaultsGrid.Rows[axis].Cells[4]; bool cleanBackoff = uint.TryParse(cellBackoff.Value?.ToString(), out uint backoffValue) && backoffValue == saved.AxisHomeBackoffPulses![axis]; cellBackoff.Style.ForeColor = cleanBackoff ? SystemColors.WindowText : MotionSystemDirtyColor;
            }
            SetMotionSystemDirty(_homeResetOrderCombo, _homeResetOrderCombo.SelectedIndex + 1 != saved.HomeResetOrder);
        }

        /// <summary>
        /// Packs the 72-byte HOME_PROFILE parameter. It holds type, totalCount, index and format
        /// byte 0x02 (4 bytes), then 12 rates (48), the order (4) and 4 release-pulse counts (16),
        /// all as big-endian uint32. An invalid profile throws instead of being sent.
        /// </summary>
        private byte[] BuildHomeProfileConfigParam(MotionSystemConfigModel config, byte totalCount, byte index)
        {
            NormalizeHomeProfiles(ref config);
            if (!IsHomeProfileValid(config)) throw new InvalidDataException("Invalid axis homing defaults.");
            var p = new byte[72]; int o = 0; p[o++] = (byte)DATA_TYPE.HOME_PROFILE; p[o++] = totalCount; p[o++] = index; p[o++] = 0x02;
            foreach (uint value in config.AxisHomeStageRateHz!) WriteUInt32BE(p, ref o, value);
            WriteUInt32BE(p, ref o, config.HomeResetOrder);
            foreach (uint backoff in config.AxisHomeBackoffPulses!) WriteUInt32BE(p, ref o, backoff);
            return p;
        }

        /// <summary>
        /// Parses a 70-byte reply laid out as type and 0x02, then rates in bytes 2-49, the order in
        /// bytes 50-53, and release pulses in bytes 54-69, all big-endian. It has the same fields
        /// as the sent parameter but without totalCount and index.
        /// </summary>
        private bool TryApplyHomeProfilePayload(byte[] payload)
        {
            if (payload.Length != 70 || payload[0] != (byte)DATA_TYPE.HOME_PROFILE || payload[1] != 0x02) return false;
            // Other settings come from the workspace capture or the saved config, or from defaults
            // when those are null. Only the homing fields are replaced.
            var config = _workspaceCaptureConfig ? _workspaceReadConfig ?? CreateDefaultMotionSystemConfig() : _savedMotionSystemConfig ?? CreateDefaultMotionSystemConfig();
            config.AxisHomeStageRateHz = new uint[12];
            for (int i = 0; i < 12; i++) { int o = 2 + i * 4; config.AxisHomeStageRateHz[i] = ParseUInt32Be(payload[o], payload[o + 1], payload[o + 2], payload[o + 3]); }
            config.HomeResetOrder = ParseUInt32Be(payload[50], payload[51], payload[52], payload[53]);
            config.AxisHomeBackoffPulses = new uint[4];
            for (int i = 0; i < 4; i++) { int o = 54 + i * 4; config.AxisHomeBackoffPulses[i] = ParseUInt32Be(payload[o], payload[o + 1], payload[o + 2], payload[o + 3]); }
            if (!IsHomeProfileValid(config)) return false;
            // During workspace capture the result is stored and its type recorded instead of being
            // shown in the UI.
            if (_workspaceCaptureConfig) { _workspaceReadConfig = config; _workspaceReadConfigTypes.Add(payload[0]); return true; }
            UpdateMotionSystemUi(config, true);
            return true;
        }
        /// <summary>
        /// Only HOME rows with a parameter dictionary get home_order set to the system default, and
        /// only when the key is absent. The compound condition reduces to Type == "HOME".
        /// </summary>
        private static void NormalizeHomingOperation(ProgramOperationRowModel model, Dictionary<string, string>? parameters)
        {
            if ((model.Type == "HOME" ||
                 model.Type == "RESET_AXIS" ||
                 model.Type == "SET_HOME_PROFILE") &&
                parameters != null &&
                model.Type == "HOME")
            {
                parameters.TryAdd("home_order", ProgramSystemDefaultParameterText);
            }
        }
        /// <summary>
        /// Asks the MCU for the HOME_PROFILE format with a 0xFF query byte. Support is confirmed
        /// only by a two-byte reply [HOME_PROFILE, 0x02], the same format byte used by
        /// BuildHomeProfileConfigParam and TryApplyHomeProfilePayload. No port or a failed send
        /// also yields the firmware error.
        /// </summary>
        private bool CheckHomeProfileFirmware(out string error)
        {
            error = string.Empty;
            if (serial != null &&
                serial.SendCommandSync((byte)UartCommand.CMD_0x04_SETTING_MODE,
                    new byte[] { (byte)DATA_TYPE.HOME_PROFILE, 0xFF },
                    CMD_TIMEOUT_SET_CONFIG_MS))
            {
                byte[] result = serial.GetLastResultPayloadSnapshot();
                if (result.Length == 2 && result[0] == (byte)DATA_TYPE.HOME_PROFILE && result[1] == 0x02)
                    return true;
            }
            error = LocalText(
                "MCU 尚不支持各轴退开脉冲数，请先更新固件。系统参数尚未下发。",
                "MCU does not support per-axis release pulses. Update firmware before downloading system settings.");
            return false;
        }
        /// <summary>
        /// Builds the multi-axis HOME parameter byte. The order (0 = default, 1 to 9 = A to I) goes
        /// in the low seven bits, ORed with MultiAxisHomeSingleStageFlag when home_mode is 1. For
        /// example, order C with mode 2 gives 3.
        /// </summary>
        private static bool TryGetMultiAxisHomeParameter(ProgramOperationRowModel model,
            out byte parameter,
            out string error)
        {
            parameter = 0;
            if (!TryGetHomeModeParam(model, 0x02, out byte homeMode, out error))
                return false;
            if (!TryGetHomeOrder(model, out byte order))
            {
                error = "HOME.home_order must be DEFAULT or A-I.";
                return false;
            }

            parameter = (byte)((order & 0x7F) | (homeMode == 1 ? MultiAxisHomeSingleStageFlag : 0));
            error = string.Empty;
            return true;
        }
        private static int GetProgramOperationSize(ProgramOperationRowModel model)
            => GetProgramOperationDefaultSize(model.Type);
        /// <summary>
        /// Decodes a HOME or RESET_AXIS record at offset. HOME needs an axis mask from 1 to 0x0F
        /// and an order of at most 9 in the low seven bits of the next byte. RESET_AXIS needs an
        /// axis index of at most 3 and a mode of 1 or 2. Anything else throws.
        /// </summary>
        private static ProgramOperationRowModel ParseProfileHomeRecord(
            byte[] image,
            int offset,
            string type)
        {
            if ((type == "HOME" && (image[offset + 4] == 0 ||
                                    image[offset + 4] > 0x0F ||
                                    (image[offset + 5] & 0x7F) > 9)) ||
                (type == "RESET_AXIS" && (image[offset + 4] > 3 ||
                                           image[offset + 5] is < 1 or > 2)))
            {
                throw new ArgumentOutOfRangeException(nameof(image),
                    "Invalid homing instruction parameter.");
            }
            var model = CreateDefaultProgramOperationModel(type);
            if (type == "HOME")
            {
                byte order = (byte)(image[offset + 5] & 0x7F);
                model.Parameters["axis_mask"] = DecodeHomeAxisMask(
                    image[offset + 4]);
                // A set single-stage flag maps back to mode "1", otherwise "2", which mirrors
                // TryGetMultiAxisHomeParameter. For example, byte 0x03 without the flag becomes
                // mode "2" and order "C".
                model.Parameters["home_mode"] = (image[offset + 5] & MultiAxisHomeSingleStageFlag) != 0
                    ? "1" : "2";
                model.Parameters["home_order"] = order == 0
                    ? ProgramSystemDefaultParameterText
                    : ((char)('A' + order - 1)).ToString();
            }
            else
            {
                model.Parameters["axis"] = DecodeResetAxis(image[offset + 4]);
                model.Parameters["home_mode"] = image[offset + 5].ToString(
                    CultureInfo.InvariantCulture);
            }
            return model;
        }
        /// <summary>
        /// Decodes SET_HOME_PROFILE. It reads an axis index of at most 3 and three little-endian
        /// rates at offset+8, +12 and +16. Each rate must not exceed ProgramHomeMaxSpeedHz, but 0
        /// is accepted here, unlike in IsHomeProfileValid.
        /// </summary>
        private static ProgramOperationRowModel ParseAxisHomeSpeedsRecord(
            byte[] image,
            int offset)
        {
            if (image[offset + 4] > 3)
                throw new ArgumentOutOfRangeException(nameof(image));
            var model = CreateDefaultProgramOperationModel(
                "SET_HOME_PROFILE");
            model.Parameters["axis"] = DecodeResetAxis(image[offset + 4]);
            for (int stage = 0; stage < 3; stage++)
            {
                uint rate = ParseUInt32Le(image, offset + 8 + stage * 4);
                if (rate > ProgramHomeMaxSpeedHz)
                    throw new ArgumentOutOfRangeException(nameof(image));
                model.Parameters[$"stage{stage + 1}_rate_hz"] = rate
                    .ToString(CultureInfo.InvariantCulture);
            }
            return model;
        }

        private static bool TryGetHomeOrder(ProgramOperationRowModel model,
            out byte order)
        {
            string text = GetProgramParam(model, "home_order",
                ProgramSystemDefaultParameterText).Trim().ToUpperInvariant();
            if (text == ProgramSystemDefaultParameterText || text == "0")
            {
                order = 0;
                return true;
            }
            if (text.Length == 1 && text[0] is >= 'A' and <= 'I')
            {
                order = (byte)(text[0] - 'A' + 1);
                return true;
            }
            order = 0xFF;
            return false;
        }

        /// <summary>
        /// Rebuilds the whole home-task mask from one heartbeat. A slot's bit is set when its state
        /// byte has low nibble 2 and high nibble 1 or 2; for example, 0x12 in slot 1 gives mask 2.
        /// Short heartbeats leave the previous mask unchanged.
        /// </summary>
        private void RecordHomeTaskStatesFromHeartbeat(byte[] data)
        {
            if (data.Length < HEARTBEAT_SYS_ERROR_OFFSET)
                return;
            int mask = 0;
            for (int slot = 0; slot < HEARTBEAT_PROGRAM_TASK_STATE_COUNT; slot++)
            {
                byte packed = data[HEARTBEAT_PROGRAM_TASK_STATE_OFFSET + slot];
                if ((packed & 0x0F) == 2 &&
                    ((packed >> 4) is 1 or 2))
                {
                    mask |= 1 << slot;
                }
            }
            _homeTaskActiveMask = mask;
        }

        private void ClearHomeTaskStateSnapshot()
        {
            _homeTaskActiveMask = 0;
        }

        /// <summary>
        /// A slot counts as active if either the heartbeat mask or the UI state (Running or Paused)
        /// says so. The message lists the slot indexes; an empty string means homing may proceed.
        /// </summary>
        private string GetHomeTaskInterlockMessage()
        {
            int activeMask = _homeTaskActiveMask;
            int[] activeSlots = Enumerable.Range(0, ProgramSlotCount)
                .Where(i => (activeMask & (1 << i)) != 0 ||
                            _programSlotUiStates[i] == ProgramSlotUiState.Running ||
                            _programSlotUiStates[i] == ProgramSlotUiState.Paused
                )
                .ToArray();
            return activeSlots.Length == 0
                ? string.Empty
                : AppLocalization.Translate(
                    "任务 " + string.Join("、", activeSlots) +
                    " 尚在运行或暂停中，请先停机，确认全部任务已停止后再复位/回零。");
        }

        /// <summary>
        /// Returns true only when no task is active. Otherwise it shows the message in the status
        /// bar and in a warning box.
        /// </summary>
        private bool CheckHomeTasksStopped()
        {
            string message = GetHomeTaskInterlockMessage();
            if (message.Length == 0)
                return true;
            SetStatus(message);
            ShowResetOperationWarning(message);
            return false;
        }

        private void ShowResetOperationWarning(string message)
        {
            if (!Visible || IsDisposed || Disposing)
                return;
            // The task editor window becomes the owner when it is visible and topmost, so the
            // warning is not hidden behind it.
            IWin32Window owner = _taskEditorWindow is { Visible: true, TopMost: true }
                ? _taskEditorWindow
                : this;
            AppMessageBox.Show(owner,
                message,
                LocalText("复位提示", "Reset notice"),
                MessageBoxButtons.OK,
                MessageBoxIcon.Warning);
        }

        /// <summary>
        /// True only when the port is open and connected, the MCU is in configuration mode, and
        /// this host's configuration session is authorized.
        /// </summary>
        private bool HasOwnedConfigurationSessionForClose()
        {
            SerialPortManager? port = serial;
            return port is { IsPortOpen: true, IsConnected: true } &&
                _mcuSystemMode == SYSTEM_MODE.CONFIGURATION &&
                _hostConfigSessionAuthorized;
        }

        /// <summary>
        /// Runs as async void, so any exception is caught and shown here. _editorClosing is set
        /// first, which also stops heartbeat UI updates; if the device is not approved for close,
        /// it is cleared again so editing resumes.
        /// </summary>
        private async void BeginHostClosePreparation()
        {
            _hostClosePreparationPending = true;
            _editorClosing = true;
            bool approved = false;
            try
            {
                approved = await PrepareDeviceForHostCloseAsync();
            }
            catch (Exception ex)
            {
                if (!IsDisposed && !Disposing)
                    AppMessageBox.Show(this, ex.Message,
                        LocalText("关闭 HOST", "Closing HOST"),
                        MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
            finally
            {
                _hostClosePreparationPending = false;
                if (!approved) _editorClosing = false;
            }
            if (!approved || IsDisposed || Disposing) return;
            // Both flags are set before the queued Close runs, so they are already in place when
            // the form closes.
            _hostClosePreparationComplete = true;
            _workspaceCloseApproved = true;
            BeginInvoke(new Action(Close));
        }
    }
}
