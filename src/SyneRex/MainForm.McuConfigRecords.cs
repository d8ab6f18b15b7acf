/*
 * Exchanges motion-system configuration records with the MCU through `serial` and turns the
 * results into UI state and status text. Each write method builds a record of a DATA_TYPE tag, a
 * total count and a record index, followed by 4-byte fields, and sends it with a synchronous
 * CONFIG_WRITE. RequestMotorSpeedConfigFromMcu sends one CONFIG_READ per record type, and one per
 * chunk for the system buttons. TryApplyMotorSpeedConfigPayload decodes payloads of those same
 * types, handling several payload lengths, and merges each into a workspace base or into defaults.
 * The result is either captured into `_workspaceReadConfig` or pushed to the UI; the helpers below
 * read the serial object's last result to build localized failure text.
 */
using System;
using System.Buffers;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing.Drawing2D;
using System.Drawing.Printing;
using System.Globalization;
using System.Linq;
using System.IO.Ports;
using System.Net.NetworkInformation;
using System.Net.Http;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading;
using System.Windows.Forms;
using OpenCvSharp;

namespace SyneRex
{
    public partial class MainForm : Form
    {
        /// <summary>
        /// Returns false when there is no serial object; otherwise returns the result of the
        /// synchronous write. The 11-byte buffer holds the three header bytes plus two 4-byte
        /// fields. Each port enum is narrowed to a byte before it is widened into its 4-byte field.
        /// </summary>
        private bool SendCommPortConfig(MotionSystemConfigModel config, byte totalCount = 1, byte index = 0)
        {
            if (serial == null) return false;
            byte[] data = new byte[11];
            int offset = 0;
            data[offset++] = (byte)DATA_TYPE.COMM_PORT;
            data[offset++] = totalCount;
            data[offset++] = index;
            WriteUInt32BE(data, ref offset, (byte)config.ProtocolPort);
            WriteUInt32BE(data, ref offset, (byte)config.TracePort);
            return serial.SendCommandSync((byte)CMD_ID_LONG.CONFIG_WRITE, data, CMD_TIMEOUT_SET_CONFIG_MS);
        }

        /// <summary>
        /// Sends one CONFIG_WRITE per chunk, in order, and returns true only when every chunk is
        /// accepted. The first failure stops the loop, and any chunks already sent stay on the MCU.
        /// Each record is five header bytes followed by a 12-byte entry per button (enabled flag,
        /// input, type). That leaves 101 bytes of room for eight entries.
        /// </summary>
        private bool SendSystemButtonConfig(MotionSystemConfigModel config, byte totalCount = 1, byte index = 0)
        {
            if (serial == null) return false;
            uint[] inputs = NormalizePhysicalButtonInputs(config.PhysicalButtonInputs);
            uint[] types = NormalizePhysicalButtonTypes(config.PhysicalButtonTypes);
            // The loop indexes both normalized arrays by chunk * PhysicalSystemButtonsPerChunk +
            // i, so they must cover every slot of every chunk.
            for (int chunk = 0; chunk < PhysicalSystemButtonChunkCount; chunk++)
            {
                byte[] data = new byte[101];
                int offset = 0;
                data[offset++] = (byte)DATA_TYPE.SYSTEM_BUTTON;
                data[offset++] = totalCount;
                // Each chunk uses its own record index within totalCount. A caller that sends
                // other records in the same batch must therefore leave
                // PhysicalSystemButtonChunkCount consecutive indices free. For example, index 3
                // gives chunks 0 and 1 the indices 3 and 4.
                data[offset++] = (byte)(index + chunk);
                data[offset++] = (byte)chunk;
                // The decoder below accepts the per-chunk layout only when the byte after the
                // chunk number equals 2, so this byte and that check must change together.
                data[offset++] = 0x02;
                int baseIndex = chunk * PhysicalSystemButtonsPerChunk;
                for (int i = 0; i < PhysicalSystemButtonsPerChunk; i++)
                {
                    int globalIndex = baseIndex + i;
                    // uint.MaxValue marks an unassigned button. Input 5 is sent as flag 1 then 5,
                    // while an unassigned slot is sent as flag 0 then 0xFFFFFFFF.
                    WriteUInt32BE(data, ref offset, inputs[globalIndex] != uint.MaxValue ? 1u : 0u);
                    WriteUInt32BE(data, ref offset, inputs[globalIndex]);
                    // An assigned wire slot 2 is always sent as the reset-count type, whatever is
                    // stored for it. An unassigned slot 2 sends its stored type.
                    uint type = globalIndex == 2 && inputs[globalIndex] != uint.MaxValue ? PhysicalButtonTypeResetCount : types[globalIndex];
                    WriteUInt32BE(data, ref offset, type);
                }
                if (!serial.SendCommandSync((byte)CMD_ID_LONG.CONFIG_WRITE, data, CMD_TIMEOUT_SET_CONFIG_MS)) return false;
            }
            return true;
        }

        /// <summary>
        /// Sends the 8 motor default rates (type 0x0D) as 3 header bytes plus 8 × 4 bytes, which is
        /// 35 bytes.
        /// </summary>
        private bool SendRunMotorDefaultRateConfig(MotionSystemConfigModel config, byte totalCount = 1, byte index = 0)
        {
            if (serial == null) return false;
            // Normalizes the rates in place before they are read, so the eight values below come
            // from the normalized configuration.
            NormalizeMotorDefaultRates(ref config);
            byte[] data = new byte[35];
            int offset = 0;
            data[offset++] = (byte)DATA_TYPE.MOTOR_DEFAULT_RATE;
            data[offset++] = totalCount;
            data[offset++] = index;
            for (int bit = 0; bit < 8; bit++)
            {
                // The rate for each of the eight bits depends on the current interpolation flag,
                // so the same configuration can send different values in CNC and non-CNC mode.
                uint rate = GetModeMotorDefaultRateHz(config, bit, config.CncInterpolationEnabled);
                WriteUInt32BE(data, ref offset, rate);
            }
            return serial.SendCommandSync((byte)CMD_ID_LONG.CONFIG_WRITE, data, CMD_TIMEOUT_SET_CONFIG_MS);
        }

        /// <summary>
        /// Reads every configuration record from the MCU and returns true only when the required
        /// reads all succeed. Only the MOTION_BASE read is fatal: if it fails, the method stops
        /// before any other request. Each later failure clears `ok` but the remaining reads still
        /// run. A failed HOME_PROFILE read only reports that the firmware uses the older homing
        /// parameters and does not affect the result.
        /// </summary>
        private bool RequestMotorSpeedConfigFromMcu(bool showMessageOnDisconnected = true)
        {
            // All three checks must pass: an object that exists, an open port and a live
            // connection. The message box is optional, but the status update and the tab fallback
            // happen whenever any check fails.
            if (serial == null || !serial.IsPortOpen || !serial.IsConnected)
            {
                if (showMessageOnDisconnected)
                {
                    AppMessageBox.Show("机器未连接，无法读取运动系统参数");
                }
                SetStatus("运动系统参数读取失败: 机器未连接");
                ShowAllSystemModeSettingsTabsAfterMcuReadFailure();
                return false;
            }

            byte[] data = new byte[] { (byte)DATA_TYPE.MOTION_BASE };
            if (!serial.SendCommandSync((byte)CMD_ID_LONG.CONFIG_READ, data, CMD_TIMEOUT_SET_CONFIG_MS))
            {
                SetStatus("运动系统参数读取失败: " + GetSerialSyncErrorText());
                ShowAllSystemModeSettingsTabsAfterMcuReadFailure();
                return false;
            }

            bool ok = true;
            byte[] rateData = new byte[] { (byte)DATA_TYPE.MOTION_RATE_LIMIT };
            if (!serial.SendCommandSync((byte)CMD_ID_LONG.CONFIG_READ, rateData, CMD_TIMEOUT_SET_CONFIG_MS))
            {
                ok = false;
                SetStatus("运动限速参数读取失败: " + GetSerialSyncErrorText());
            }
            byte[] modeData = new byte[] { (byte)DATA_TYPE.MACHINE_MODE };
            if (!serial.SendCommandSync((byte)CMD_ID_LONG.CONFIG_READ, modeData, CMD_TIMEOUT_SET_CONFIG_MS))
            {
                ok = false;
                SetStatus("机器模式参数读取失败: " + GetSerialSyncErrorText());
            }
            byte[] portData = new byte[] { (byte)DATA_TYPE.COMM_PORT };
            if (!serial.SendCommandSync((byte)CMD_ID_LONG.CONFIG_READ, portData, CMD_TIMEOUT_SET_CONFIG_MS))
            {
                ok = false;
                SetStatus("通信端口参数读取失败: " + GetSerialSyncErrorText());
            }
            bool buttonOk = true;
            // Button chunks are requested one at a time, and the first failure stops the loop. The
            // error text built just after therefore describes the chunk that failed.
            for (byte chunk = 0; chunk < PhysicalSystemButtonChunkCount; chunk++)
            {
                byte[] buttonData = new byte[] { (byte)DATA_TYPE.SYSTEM_BUTTON, chunk };
                if (!serial.SendCommandSync((byte)CMD_ID_LONG.CONFIG_READ, buttonData, CMD_TIMEOUT_SET_CONFIG_MS))
                {
                    buttonOk = false;
                    break;
                }
            }
            if (!buttonOk)
            {
                ok = false;
                SetStatus("系统按钮参数读取失败: " + GetSerialSyncErrorText());
            }
            byte[] outputData = new byte[] { (byte)DATA_TYPE.MOTOR_DEFAULT_RATE };
            // The result of this read is stored now but reported only after the HOME_PROFILE
            // request.
            bool motorRateOk = serial.SendCommandSync((byte)CMD_ID_LONG.CONFIG_READ, outputData, CMD_TIMEOUT_SET_CONFIG_MS);
            byte[] resetProfileData = new byte[] { (byte)DATA_TYPE.HOME_PROFILE };
            if (!serial.SendCommandSync((byte)CMD_ID_LONG.CONFIG_READ, resetProfileData, CMD_TIMEOUT_SET_CONFIG_MS))
            {
                SetStatus(LocalText(
                    "MCU 使用旧版复位参数；下载新参数前需要更新固件。",
                    "MCU uses legacy homing parameters; update firmware before downloading new defaults."));
            }
            if (!motorRateOk)
            {
                ok = false;
                SetStatus("非插补电机默认速度读取失败: " + GetSerialSyncErrorText());
            }
            // While a workspace capture is in progress, neither the tab fallback nor the template
            // baseline is touched. The baseline is accepted even when some reads failed.
            if (!ok && !_workspaceCaptureConfig) ShowAllSystemModeSettingsTabsAfterMcuReadFailure();
            if (!_workspaceCaptureConfig) AcceptMcuReadForTemplateBaseline("SystemSettings");
            return ok;
        }

        /// <summary>
        /// Picks the most specific reason in this order: a recognized denial, then a busy result,
        /// then the serial's last error text. If none of these applies, or the error text is blank,
        /// it returns a generic "unknown reason".
        /// </summary>
        private string GetSerialSyncErrorText()
        {
            if (IsLastCommandDenied()) return GetLastDenyReasonStatusText();
            if (serial?.LastResultStatus == RESULT_STATUS.RES_BUSY)
                return LocalText("设备忙：仍有任务处于运行/暂停状态，或电机动作尚未完成", "Device busy: a task is running/paused or motor motion is still active");
            string? msg = serial?.LastSyncError;
            return string.IsNullOrWhiteSpace(msg) ? LocalText("未知原因", "Unknown reason") : msg;
        }

        private string LocalText(string zh, string en)
        {
            // Only English selects the English string; every other language value falls back to
            // Chinese.
            return _uiLanguage == UiLanguage.English ? en : zh;
        }

        /// <summary>
        /// A command counts as denied in two cases. One is when the failure kind is Denied. The
        /// other is when the result status is RES_DENY and the last error is exactly
        /// "RESULT=RES_DENY" under an ordinal comparison.
        /// </summary>
        private bool IsLastCommandDenied()
        {
            return serial != null && (
                serial.LastSyncFailureKind == SyncCommandFailureKind.Denied
                || serial.LastResultStatus == RESULT_STATUS.RES_DENY && string.Equals(serial.LastSyncError, "RESULT=RES_DENY", StringComparison.Ordinal));
        }

        private string GetCommandFailureStatusText(string fallbackZh, string fallbackEn)
        {
            return IsLastCommandDenied() ? GetLastDenyReasonStatusText() : LocalText(fallbackZh, fallbackEn);
        }

        /// <summary>
        /// A Denied failure kind already carries its text, which is passed to the translator.
        /// Otherwise the first byte of the last result payload is read as the reason. A missing or
        /// empty payload maps to DENY_UNKNOWN.
        /// </summary>
        private string GetLastDenyReasonStatusText()
        {
            if (serial?.LastSyncFailureKind == SyncCommandFailureKind.Denied)
                return AppLocalization.Translate(serial.LastSyncError);
            byte[] payload = serial?.GetLastResultPayloadSnapshot() ?? Array.Empty<byte>();
            DENY_REASON reason = payload.Length > 0 ? (DENY_REASON)payload[0] : DENY_REASON.DENY_UNKNOWN;
            return GetDenyReasonStatusText(reason);
        }

        /// <summary>
        /// Any reason not listed, including DENY_UNKNOWN or a byte outside the enum, falls to the
        /// generic "Command denied" text.
        /// </summary>
        private string GetDenyReasonStatusText(DENY_REASON reason)
        {
            return reason switch
            {
                DENY_REASON.DENY_BUTTON_PRESSED => LocalText("运行被互锁禁止：有按钮正在按下", "Run blocked: a button is currently pressed"),
                DENY_REASON.DENY_OTHER_CMD_RUNNING => LocalText("运行被互锁禁止：当前长命令未完成", "Run blocked: the current long command is not complete"),
                DENY_REASON.DENY_MOTOR_NOT_IDLE => LocalText("运行被互锁禁止：电机动作未完成", "Run blocked: motor action is not complete"),
                DENY_REASON.DENY_SYSTEM_RESET_REQUIRED => LocalText("系统需要复位后才能运行", "System reset is required before running"),
                DENY_REASON.DENY_BY_INTERLOCK => LocalText("运行被互锁禁止", "Run blocked by interlock"),
                DENY_REASON.DENY_MACHINE_LOCKED => LocalText("机器已锁定，禁止启动运动", "Machine is locked; motion start is blocked"),
                DENY_REASON.DENY_PROG_SESSION_ACTIVE => LocalText("MCU 已处于配置调试模式", "MCU is already in configuration mode"),
                DENY_REASON.DENY_PROG_SESSION_OWNED_BY_OTHER => LocalText("配置权属于其他 UART 端口", "Configuration is owned by another UART port"),
                DENY_REASON.DENY_PROG_SESSION_DISABLED => LocalText("TouchLCD 配置功能已禁用", "TouchLCD configuration is disabled"),
                _ => LocalText("命令被拒绝", "Command denied")
            };
        }

        /// <summary>
        /// The name is chosen by the wire index's position in ActivePhysicalButtonWireIndices, not
        /// by the wire index itself. If wire 7 sits at position 3, names[3] is returned. A wire
        /// that is not active, or a position past the end of the name table, is shown as its plain
        /// number.
        /// </summary>
        private string GetPhysicalSystemButtonDisplayName(int wireIndex)
        {
            int activeIndex = Array.IndexOf(ActivePhysicalButtonWireIndices, wireIndex);
            if (activeIndex < 0) return wireIndex.ToString(CultureInfo.InvariantCulture);
            string[] names = _uiLanguage == UiLanguage.English ? PhysicalSystemButtonEnglishNames : PhysicalSystemButtonNames;
            return activeIndex < names.Length ? names[activeIndex] : wireIndex.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Fails on the first physical input that two active wire slots share. The reason text
        /// names the input and both buttons. Slots beyond the array, unassigned slots and inputs at
        /// or above PhysicalXInputCount are skipped, so they never cause a failure here.
        /// </summary>
        private bool TryValidateUniquePhysicalButtonInputs(uint[] inputs, out string reason)
        {
            reason = string.Empty;
            // Maps each input to the first wire index that claimed it. If wires 2 and 7 both use
            // input 5, the check fails at wire 7 and names wire 2 as the earlier owner.
            var assigned = new Dictionary<uint, int>();
            foreach (int i in ActivePhysicalButtonWireIndices)
            {
                if (i >= inputs.Length) continue;
                uint input = inputs[i];
                if (input == uint.MaxValue || input >= PhysicalXInputCount) continue;
                if (assigned.TryGetValue(input, out int previous))
                {
                    string inputName = GetXInputDisplayText((int)input);
                    string previousName = GetPhysicalSystemButtonDisplayName(previous);
                    string currentName = GetPhysicalSystemButtonDisplayName(i);
                    reason = LocalText(
                        $"{inputName} 已被 {previousName} 使用，不能再分配给 {currentName}",
                        $"{inputName} is already assigned to {previousName}; it cannot also be assigned to {currentName}");
                    return false;
                }
                assigned[input] = i;
            }
            return true;
        }

        /// <summary>
        /// Decodes one configuration record, chosen by its first byte, into a full configuration.
        /// Fields the record does not carry come from a workspace base or from defaults. The method
        /// returns false for an empty payload, an unknown type, a payload that is too short, or
        /// values that fail validation. On success the result is either captured for the workspace
        /// or applied to the UI.
        /// </summary>
        private bool TryApplyMotorSpeedConfigPayload(byte[] payload)
        {
            if (payload == null || payload.Length == 0) return false;
            // HOME_PROFILE records are handled entirely by their own parser and skip all of the
            // merging and checks below.
            if (payload[0] == (byte)DATA_TYPE.HOME_PROFILE)
                return TryApplyHomeProfilePayload(payload);
            MotionSystemConfigModel parsed;
            bool legacyVisionConfig = false;
            bool physicalButtonConfig = false;
            bool motorDefaultConfig = false;
            if (payload[0] == (byte)DATA_TYPE.MOTION_SPEED)
            {
                // This record is the type byte plus three 4-byte values, 13 bytes in all.
                // Everything else comes from the defaults.
                if (payload.Length < 13) return false;
                parsed = CreateDefaultMotionSystemConfig();
                parsed.StartRateHz = ParseUInt32Be(payload[1], payload[2], payload[3], payload[4]);
                parsed.EndRateHz = ParseUInt32Be(payload[5], payload[6], payload[7], payload[8]);
                parsed.AccelerationStepsPerS2 = ParseUInt32Be(payload[9], payload[10], payload[11], payload[12]);
                NormalizePauseDeceleration(ref parsed);
                NormalizeHomeProfiles(ref parsed);
            }
            else if (payload[0] == (byte)DATA_TYPE.MOTION_BASE)
            {
                // The layout is chosen by payload length. From 85 bytes, R-axis fields are present
                // and every later field moves down. From 93 bytes, the four bytes at 77 are
                // skipped and vision, arc and pulse move four further on. A 77-byte payload reads
                // AxisMax from 57, vision from 69 and arc from 73, and has no pulse field.
                if (payload.Length < 77) return false;
                legacyVisionConfig = true;
                bool hasSystemMode = payload.Length >= 85;
                bool hasBaseline = payload.Length >= 93;
                int homeOffset = hasSystemMode ? 65 : 57;
                int visionOffset = hasSystemMode ? (hasBaseline ? 81 : 77) : 69;
                int arcOffset = hasSystemMode ? (hasBaseline ? 85 : 81) : 73;
                int pulseOffset = hasSystemMode ? (hasBaseline ? 89 : 85) : -1;
                // Each optional trailing field is read only when the payload reaches the end of
                // that field. For example, reset rate at 93 needs 97 bytes.
                int resetRateOffset = payload.Length >= 97 ? 93 : -1;
                int rAnglePulseOffset = payload.Length >= 101 ? 97 : -1;
                int pauseDecelerationOffset = payload.Length >= 105 ? 101 : -1;
                // Rate limits, mode flags, AxisMaxR and the ports are not part of this record and
                // are taken from defaults here. The vision flag read from this record is applied
                // to the runtime further down.
                parsed = new MotionSystemConfigModel
                {
                    StartRateHz = ParseUInt32Be(payload[1], payload[2], payload[3], payload[4]),
                    EndRateHz = ParseUInt32Be(payload[5], payload[6], payload[7], payload[8]),
                    AccelerationStepsPerS2 = ParseUInt32Be(payload[9], payload[10], payload[11], payload[12]),
                    HomeSearchRateHz = ParseUInt32Be(payload[13], payload[14], payload[15], payload[16]),
                    HomeBackoffRateHz = ParseUInt32Be(payload[17], payload[18], payload[19], payload[20]),
                    HomeLatchRateHz = ParseUInt32Be(payload[21], payload[22], payload[23], payload[24]),
                    HomeInitEnabled = ParseUInt32Be(payload[25], payload[26], payload[27], payload[28]) != 0,
                    HomeInitX = ParseInt32Be(payload[29], payload[30], payload[31], payload[32]),
                    HomeInitY = ParseInt32Be(payload[33], payload[34], payload[35], payload[36]),
                    HomeInitZ = ParseInt32Be(payload[37], payload[38], payload[39], payload[40]),
                    HomeInitR = hasSystemMode ? ParseInt32Be(payload[41], payload[42], payload[43], payload[44]) : 0,
                    RunEndEnabled = hasSystemMode ? ParseUInt32Be(payload[45], payload[46], payload[47], payload[48]) != 0 : ParseUInt32Be(payload[41], payload[42], payload[43], payload[44]) != 0,
                    RunEndX = hasSystemMode ? ParseInt32Be(payload[49], payload[50], payload[51], payload[52]) : ParseInt32Be(payload[45], payload[46], payload[47], payload[48]),
                    RunEndY = hasSystemMode ? ParseInt32Be(payload[53], payload[54], payload[55], payload[56]) : ParseInt32Be(payload[49], payload[50], payload[51], payload[52]),
                    RunEndZ = hasSystemMode ? ParseInt32Be(payload[57], payload[58], payload[59], payload[60]) : ParseInt32Be(payload[53], payload[54], payload[55], payload[56]),
                    RunEndR = hasSystemMode ? ParseInt32Be(payload[61], payload[62], payload[63], payload[64]) : 0,
                    AxisMaxX = ParseUInt32Be(payload[homeOffset], payload[homeOffset + 1], payload[homeOffset + 2], payload[homeOffset + 3]),
                    AxisMaxY = ParseUInt32Be(payload[homeOffset + 4], payload[homeOffset + 5], payload[homeOffset + 6], payload[homeOffset + 7]),
                    AxisMaxZ = ParseUInt32Be(payload[homeOffset + 8], payload[homeOffset + 9], payload[homeOffset + 10], payload[homeOffset + 11]),
                    AxisMaxR = DefaultAxisMaxR,
                    VisionEnabled = payload.Length > visionOffset + 3
                        ? ParseUInt32Be(payload[visionOffset], payload[visionOffset + 1], payload[visionOffset + 2], payload[visionOffset + 3]) != 0
                        : false,
                    ArcAccelerationStepsPerS2 = payload.Length > arcOffset + 3
                        ? ParseUInt32Be(payload[arcOffset], payload[arcOffset + 1], payload[arcOffset + 2], payload[arcOffset + 3])
                        : DefaultArcAccelerationStepsPerS2,
                    PulseEquivalentNm = pulseOffset >= 0 && payload.Length > pulseOffset + 3
                        ? ParseUInt32Be(payload[pulseOffset], payload[pulseOffset + 1], payload[pulseOffset + 2], payload[pulseOffset + 3])
                        : DefaultPulseEquivalentNm,
                    ResetRateHz = resetRateOffset >= 0
                        ? ParseUInt32Be(payload[resetRateOffset], payload[resetRateOffset + 1], payload[resetRateOffset + 2], payload[resetRateOffset + 3])
                        : ParseUInt32Be(payload[13], payload[14], payload[15], payload[16]),
                    RAnglePulseEquivalentX1000 = rAnglePulseOffset >= 0
                        ? ParseUInt32Be(payload[rAnglePulseOffset], payload[rAnglePulseOffset + 1], payload[rAnglePulseOffset + 2], payload[rAnglePulseOffset + 3])
                        : DefaultRAnglePulseEquivalentX1000,
                    PauseDecelerationStepsPerS2 = pauseDecelerationOffset >= 0
                        ? ParseUInt32Be(payload[pauseDecelerationOffset], payload[pauseDecelerationOffset + 1], payload[pauseDecelerationOffset + 2], payload[pauseDecelerationOffset + 3])
                        : DefaultPauseDecelerationStepsPerS2,
                    ArcMaxRateHz = DefaultArcMaxRateHz,
                    AxisMaxRateX = DefaultAxisMaxRateX,
                    AxisMaxRateY = DefaultAxisMaxRateY,
                    AxisMaxRateZ = DefaultAxisMaxRateZ,
                    AxisMaxRateR = DefaultAxisMaxRateR,
                    CncInterpolationEnabled = DefaultCncInterpolationEnabled,
                    RAxisEnabled = DefaultRAxisEnabled,
                    RAxisLimitEnabled = DefaultRAxisLimitEnabled,
                    AutoMultiAxisResetAfterSystemReset = DefaultAutoMultiAxisResetAfterSystemReset,
                    ProtocolPort = DefaultProtocolPort,
                    TracePort = DefaultTracePort
                };
                // Normalizing right after decoding means the checks below see normalized
                // pause-deceleration and homing values. The same normalization runs again before
                // the configuration is applied.
                NormalizePauseDeceleration(ref parsed);
                NormalizeHomeProfiles(ref parsed);
            }
            else if (payload[0] == (byte)DATA_TYPE.MOTION_RATE_LIMIT)
            {
                // Starts from the workspace base, or from defaults, so only the rate limits
                // change. The R-axis limit needs at least 21 bytes and otherwise falls back to its
                // default.
                if (payload.Length < 17) return false;
                if (!TryReadWorkspaceConfigBase(out parsed, out _)) parsed = CreateDefaultMotionSystemConfig();
                parsed.ArcMaxRateHz = ParseUInt32Be(payload[1], payload[2], payload[3], payload[4]);
                parsed.AxisMaxRateX = ParseUInt32Be(payload[5], payload[6], payload[7], payload[8]);
                parsed.AxisMaxRateY = ParseUInt32Be(payload[9], payload[10], payload[11], payload[12]);
                parsed.AxisMaxRateZ = ParseUInt32Be(payload[13], payload[14], payload[15], payload[16]);
                parsed.AxisMaxRateR = payload.Length >= 21 ? ParseUInt32Be(payload[17], payload[18], payload[19], payload[20]) : DefaultAxisMaxRateR;
            }
            else if (payload[0] == (byte)DATA_TYPE.MACHINE_MODE)
            {
                if (payload.Length < 5) return false;
                // The interpolation flag is confirmed to the MCU state here. The line after the
                // decoding step then skips the override for this record type, so this flag stands
                // as read.
                if (!TryReadWorkspaceConfigBase(out parsed, out _)) parsed = CreateDefaultMotionSystemConfig();
                parsed.CncInterpolationEnabled = ParseUInt32Be(payload[1], payload[2], payload[3], payload[4]) != 0;
                ConfirmMcuInterpolationMode(parsed.CncInterpolationEnabled);
                parsed.RAxisEnabled = payload.Length >= 9 && ParseUInt32Be(payload[5], payload[6], payload[7], payload[8]) != 0;
                // Fields beyond the payload read as false. The R-axis limit can only be true when
                // the R axis itself is enabled.
                parsed.RAxisLimitEnabled = payload.Length >= 13 && parsed.RAxisEnabled
                    && ParseUInt32Be(payload[9], payload[10], payload[11], payload[12]) != 0;
                parsed.AutoMultiAxisResetAfterSystemReset = payload.Length >= 17
                    && ParseUInt32Be(payload[13], payload[14], payload[15], payload[16]) != 0;
            }
            else if (payload[0] == (byte)DATA_TYPE.COMM_PORT)
            {
                if (payload.Length < 9) return false;
                if (!TryReadWorkspaceConfigBase(out parsed, out _)) parsed = CreateDefaultMotionSystemConfig();
                uint protocolPort = ParseUInt32Be(payload[1], payload[2], payload[3], payload[4]);
                uint tracePort = ParseUInt32Be(payload[5], payload[6], payload[7], payload[8]);
                // If either port value is invalid, the whole record is rejected and neither port
                // changes.
                if (!IsValidCommPort(protocolPort) || !IsValidCommPort(tracePort)) return false;
                parsed.ProtocolPort = (MtgmCommPort)(byte)protocolPort;
                parsed.TracePort = (MtgmCommPort)(byte)tracePort;
            }
            else if (payload[0] == (byte)DATA_TYPE.SYSTEM_BUTTON)
            {
                if (payload.Length < 33) return false;
                physicalButtonConfig = true;
                // Starts from the workspace base, or from defaults, so slots a layout does not
                // carry keep their earlier inputs and types.
                if (!TryReadWorkspaceConfigBase(out parsed, out _)) parsed = CreateDefaultMotionSystemConfig();
                uint[] inputs = NormalizePhysicalButtonInputs(parsed.PhysicalButtonInputs);
                uint[] types = NormalizePhysicalButtonTypes(parsed.PhysicalButtonTypes);
                // This is the per-chunk layout: a 99-byte payload is the type, the chunk number,
                // the byte 2, and eight 12-byte entries starting at offset 3. Only that chunk's
                // slots are replaced. A 99-byte payload whose third byte is not 2 falls through
                // instead: 98/12 is 8, too few, but 98/8 is 12, so it is read as the 8-byte
                // layout.
                if (payload.Length == 99 && payload[2] == 2 && payload[1] < PhysicalSystemButtonChunkCount)
                {
                    int chunk = payload[1];
                    int baseIndex = chunk * PhysicalSystemButtonsPerChunk;
                    for (int i = 0; i < PhysicalSystemButtonsPerChunk; i++)
                    {
                        int offset = 3 + i * 12;
                        int globalIndex = baseIndex + i;
                        bool enabled = ParseUInt32Be(payload[offset], payload[offset + 1], payload[offset + 2], payload[offset + 3]) != 0;
                        uint input = ParseUInt32Be(payload[offset + 4], payload[offset + 5], payload[offset + 6], payload[offset + 7]);
                        uint type = ParseUInt32Be(payload[offset + 8], payload[offset + 9], payload[offset + 10], payload[offset + 11]);
                        inputs[globalIndex] = enabled ? input : uint.MaxValue;
                        // Wire slot 2 keeps the reset-count type only when that type was sent, and
                        // Hold is kept as Hold. Every other value becomes Momentary, including
                        // reset-count on any other slot.
                        types[globalIndex] = globalIndex == 2 && type == PhysicalButtonTypeResetCount ? PhysicalButtonTypeResetCount : type == PhysicalButtonTypeHold ? PhysicalButtonTypeHold : PhysicalButtonTypeMomentary;
                    }
                }
                else
                {
                    // A flat layout of 12-byte entries starts at offset 1 and needs room for at
                    // least ten entries. A 121-byte payload gives 120/12 = 10 and is read here, up
                    // to PhysicalSystemButtonWireSlotCount entries.
                    int chunkSize = (payload.Length - 1) / 12;
                    if (chunkSize >= 10)
                    {
                        int count = Math.Min(PhysicalSystemButtonWireSlotCount, chunkSize);
                        for (int i = 0; i < count; i++)
                        {
                            int offset = 1 + i * 12;
                            bool enabled = ParseUInt32Be(payload[offset], payload[offset + 1], payload[offset + 2], payload[offset + 3]) != 0;
                            uint input = ParseUInt32Be(payload[offset + 4], payload[offset + 5], payload[offset + 6], payload[offset + 7]);
                            uint type = ParseUInt32Be(payload[offset + 8], payload[offset + 9], payload[offset + 10], payload[offset + 11]);
                            inputs[i] = enabled ? input : uint.MaxValue;
                            types[i] = i == 2 && type == PhysicalButtonTypeResetCount ? PhysicalButtonTypeResetCount : type == PhysicalButtonTypeHold ? PhysicalButtonTypeHold : PhysicalButtonTypeMomentary;
                        }
                    }
                    else
                    {
                        // The 8-byte entries carry only the enabled flag and the input, so the
                        // button types keep their base values.
                        int legacyChunkSize = (payload.Length - 1) / 8;
                        if (legacyChunkSize >= 10)
                        {
                            int count = Math.Min(PhysicalSystemButtonWireSlotCount, legacyChunkSize);
                            for (int i = 0; i < count; i++)
                            {
                                int offset = 1 + i * 8;
                                bool enabled = ParseUInt32Be(payload[offset], payload[offset + 1], payload[offset + 2], payload[offset + 3]) != 0;
                                uint input = ParseUInt32Be(payload[offset + 4], payload[offset + 5], payload[offset + 6], payload[offset + 7]);
                                inputs[i] = enabled ? input : uint.MaxValue;
                            }
                        }
                        else
                        {
                            // This is the fixed four-pair layout used when neither entry size fits
                            // ten entries. A 33-byte payload gives 32/12 = 2 and 32/8 = 4, so it
                            // lands here. It fills wire slots 7, 2, 3 and 8 and resets slot 2's
                            // type to 0.
                            bool vacuumEnabled = ParseUInt32Be(payload[1], payload[2], payload[3], payload[4]) != 0;
                            inputs[7] = vacuumEnabled ? ParseUInt32Be(payload[5], payload[6], payload[7], payload[8]) : uint.MaxValue;
                            bool alarmEnabled = ParseUInt32Be(payload[9], payload[10], payload[11], payload[12]) != 0;
                            inputs[2] = alarmEnabled ? ParseUInt32Be(payload[13], payload[14], payload[15], payload[16]) : uint.MaxValue;
                            types[2] = 0u;
                            bool boardVacuumEnabled = ParseUInt32Be(payload[17], payload[18], payload[19], payload[20]) != 0;
                            inputs[3] = boardVacuumEnabled ? ParseUInt32Be(payload[21], payload[22], payload[23], payload[24]) : uint.MaxValue;
                            bool machineLockEnabled = ParseUInt32Be(payload[25], payload[26], payload[27], payload[28]) != 0;
                            inputs[8] = machineLockEnabled ? ParseUInt32Be(payload[29], payload[30], payload[31], payload[32]) : uint.MaxValue;
                        }
                    }
                }
                parsed.PhysicalButtonInputs = inputs;
                parsed.PhysicalButtonTypes = types;
                SyncLegacyPhysicalButtonFields(ref parsed);
            }
            else if (payload[0] == (byte)DATA_TYPE.MOTOR_DEFAULT_RATE)
            {
                // The record is the type byte plus eight 4-byte rates. Any rate of 0 or above 4000
                // rejects the whole record before anything is applied.
                if (payload.Length < 33) return false;
                motorDefaultConfig = true;
                if (!TryReadWorkspaceConfigBase(out parsed, out _)) parsed = CreateDefaultMotionSystemConfig();
                NormalizeMotorDefaultRates(ref parsed);
                for (int bit = 0; bit < 8; bit++)
                {
                    int offset = 1 + bit * 4;
                    uint rate = ParseUInt32Be(payload[offset], payload[offset + 1], payload[offset + 2], payload[offset + 3]);
                    if (rate == 0 || rate > 4000u) return false;
                    SetMotorDefaultRateHz(ref parsed, bit, rate);
                    // With interpolation on, rates for bits 4 to 7 are also copied into the
                    // multi-axis auxiliary array at the same index.
                    if (parsed.CncInterpolationEnabled && bit >= 4)
                        parsed.MultiAxisAuxMotorDefaultRateHz[bit] = rate;
                }
            }
            else
            {
                return false;
            }
            // For every record except MACHINE_MODE, the interpolation mode confirmed from the MCU
            // overrides the flag the record was built with, so a base or default value cannot
            // change the mode.
            if (payload[0] != (byte)DATA_TYPE.MACHINE_MODE && _confirmedMcuInterpolationMode.HasValue)
                parsed.CncInterpolationEnabled = _confirmedMcuInterpolationMode.Value;

            // Button and motor-default records skip this check. For every other type, any required
            // field that is zero rejects the record. That includes fields taken from the base or
            // defaults rather than from the payload.
            if (!physicalButtonConfig && !motorDefaultConfig && (parsed.StartRateHz == 0 || parsed.EndRateHz == 0
                || parsed.AccelerationStepsPerS2 == 0 || parsed.HomeSearchRateHz == 0
                || parsed.HomeBackoffRateHz == 0 || parsed.HomeLatchRateHz == 0
                || parsed.AxisMaxX == 0 || parsed.AxisMaxY == 0 || parsed.AxisMaxZ == 0
                || parsed.PulseEquivalentNm == 0 || parsed.RAnglePulseEquivalentX1000 == 0
                || parsed.ArcAccelerationStepsPerS2 == 0
                || parsed.ArcMaxRateHz == 0 || parsed.AxisMaxRateX == 0
                || parsed.AxisMaxRateY == 0 || parsed.AxisMaxRateZ == 0 || parsed.AxisMaxRateR == 0))
            {
                return false;
            }

            if (physicalButtonConfig)
            {
                uint[] physicalInputs = NormalizePhysicalButtonInputs(parsed.PhysicalButtonInputs);
                // Any assigned input at or above PhysicalXInputCount rejects the whole button
                // record.
                if (physicalInputs.Any(input => input != uint.MaxValue && input >= PhysicalXInputCount))
                    return false;
            }
            // Skipped for motor-default records, whose rates have just been read from the payload.
            if (!motorDefaultConfig) PreserveIndependentMotorSettings(ref parsed);
            NormalizePauseDeceleration(ref parsed);
            NormalizeHomeProfiles(ref parsed);
            // In capture mode the configuration is only recorded, along with its record type. Each
            // later record replaces the stored configuration, and nothing reaches the UI or the
            // status line.
            if (_workspaceCaptureConfig)
            {
                _workspaceReadConfig = parsed;
                _workspaceReadConfigTypes.Add(payload[0]);
                return true;
            }
            UpdateMotionSystemUi(parsed, true);
            // Vision is switched on only for MOTION_BASE records, and only when interpolation and
            // vision are both enabled.
            if (legacyVisionConfig)
                ApplyVisionEnabledRuntime(parsed.CncInterpolationEnabled && parsed.VisionEnabled);

            string statusText = motorDefaultConfig
                ? "非插补电机默认速度已读取"
                : physicalButtonConfig
                    ? "系统按钮参数已读取: " + FormatSystemButtonInputs(parsed)
                    : $"运动系统参数已读取: 直线最高速度={parsed.EndRateHz}, 直线加速度={parsed.AccelerationStepsPerS2}, 暂停减速度={parsed.PauseDecelerationStepsPerS2}, 圆弧最高速度={parsed.ArcMaxRateHz}, 圆弧加速度={parsed.ArcAccelerationStepsPerS2}, XYZR复位={FormatHomeProfileSettings(parsed)}, 脉冲当量={parsed.PulseEquivalentNm}nm/pulse, R轴脉冲角度当量={FormatRAnglePulseEquivalent(parsed.RAnglePulseEquivalentX1000)}n脉冲/度, CNC插补={(parsed.CncInterpolationEnabled ? "启用" : "禁用")}, R轴={(parsed.RAxisEnabled ? "启用" : "禁用")}, R轴原点X3={(parsed.RAxisLimitEnabled ? "启用" : "禁用")}";
            // A vision initialization error replaces the normal MOTION_BASE status text.
            if (legacyVisionConfig && !string.IsNullOrWhiteSpace(_lastVisionInitError))
                statusText = $"运动系统参数已读取，但视觉初始化失败: {_lastVisionInitError}";
            SetStatus(statusText);
            return true;
        }
    }
}
