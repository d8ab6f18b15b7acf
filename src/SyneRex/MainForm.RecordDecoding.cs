/*
 * Decodes fixed-layout binary program records from a byte image into ProgramOperationRowModel
 * rows, and handles adding selected operations to the program grid. Each ParseXxxRecord method
 * starts from CreateDefaultProgramOperationModel, reads fields at fixed offsets counted from the
 * record start (the first field read is at offset + 4), and stores every value in Parameters as an
 * invariant-culture string. Some parsers take recordSize so that shorter records still decode,
 * with NoCompensationIdText or "0" used for trailing fields they lack. Records that carry default
 * and override masks are checked first and throw FormatException when a mask is malformed. Small
 * Decode helpers turn codes into display text, and the insert handlers resolve the selected type,
 * check it against the current editor and mode, and then insert a row.
 */
using System;
using System.Data.Common;
using System.Globalization;
using System.IO.Ports;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.WebSockets;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading;
using System.Windows.Forms;
using Npgsql;
using SyneRex;

namespace SyneRex
{
    public partial class MainForm : Form
    {
        /// <summary>
        /// Axis code at byte 4 and home mode at byte 5. A home-mode byte of 0 is stored as 1, so a
        /// record with 0 and a record with 1 decode to the same row, while 3 stays "3".
        /// </summary>
        private static MainForm.ProgramOperationRowModel ParseResetAxisRecord(
            byte[] image,
            int offset)
        {
            var model = CreateDefaultProgramOperationModel("RESET_AXIS");
            model.Parameters["axis"] = DecodeResetAxis(image[offset + 4]);
            model.Parameters["home_mode"] = (image[offset + 5] == 0 ? 1 : image[offset + 5]).ToString(System.Globalization.CultureInfo.InvariantCulture);
            return model;
        }

        private static MainForm.ProgramOperationRowModel ParseSetMotionProfileRecord(
            byte[] image,
            int offset)
        {
            // The six low bits (0x3F) match the six named fields below, with bit i belonging to
            // field i.
            const uint setMask = (1u << 0) | (1u << 1) | (1u << 2) | (1u << 3) | (1u << 4) | (1u << 5);
            var defaultMask = ParseUInt32Le(image, offset + 4);
            var override0Mask = ParseUInt32Le(image, offset + 8);
            // The default mask may use only those six bits, and every bit in override0Mask must
            // also be set in defaultMask. For example, default 0b000101 with override0 0b000100
            // passes, but override0 0b000010 throws because bit 1 is not a default bit.
            if ((defaultMask & ~setMask) != 0 || (override0Mask & ~defaultMask) != 0)
            {
                throw new System.FormatException("Invalid SET_MOTION_PROFILE masks.");
            }

            var model = CreateDefaultProgramOperationModel("SET_MOTION_PROFILE");
            string[] names =
            {
                "start_rate_hz",
                "line_rate_hz",
                "line_accel_steps_s2",
                "arc_rate_hz",
                "arc_accel_steps_s2",
                "pause_decel_steps_s2"
            };
            // Field i is read from offset + 12 + 4·i and uses mask bit 1 << i, so arc_rate_hz (i =
            // 3) comes from offset + 24 with bit 8; the last field ends at offset + 36.
            for (var i = 0; i < names.Length; i++)
            {
                model.Parameters[names[i]] = DecodeDefaultableUInt32(
                    defaultMask,
                    override0Mask,
                    1u << i,
                    ParseUInt32Le(image, offset + 12 + (i * 4)));
            }

            return model;
        }

        private static MainForm.ProgramOperationRowModel ParseRoiOffsetRequestRecord(
            byte[] image,
            int offset)
        {
            var model = CreateDefaultProgramOperationModel("REQUEST_ROI_OFFSET");
            model.Parameters["roi_id"] = ParseUInt32Le(image, offset + 4).ToString(System.Globalization.CultureInfo.InvariantCulture);
            return model;
        }

        private static MainForm.ProgramOperationRowModel ParseOffsetCompensationRecord(
            byte[] image,
            int offset)
        {
            var model = CreateDefaultProgramOperationModel("OFFSET_COMPENSATION");
            model.Parameters["roi_id"] = ParseUInt32Le(image, offset + 4).ToString(System.Globalization.CultureInfo.InvariantCulture);
            model.Parameters["axis"] = DecodeResetAxis(image[offset + 8]);
            return model;
        }

        private static MainForm.ProgramOperationRowModel ParseSetHomeProfileRecord(
            byte[] image,
            int offset)
        {
            // Byte 4 is the axis, bytes 5 and 6 are one-byte masks, and byte 7 must be zero.
            var axis = image[offset + 4];
            var defaultMask = image[offset + 5];
            var override0Mask = image[offset + 6];
            // Rejects axes above 3 (R) and any default bit outside the low five ((1 << 5) - 1 =
            // 31), one for each of the five fields, and requires override bits to be a subset of
            // the default bits.
            if (axis > 3 || image[offset + 7] != 0 || (defaultMask & ~((1 << 5) - 1)) != 0 ||
                (override0Mask & ~defaultMask) != 0)
            {
                throw new System.FormatException("Invalid SET_HOME_PROFILE header.");
            }

            var model = CreateDefaultProgramOperationModel("SET_HOME_PROFILE");
            model.Parameters["axis"] = DecodeResetAxis(axis);
            string[] names =
            {
                "stage1_rate_hz",
                "stage2_rate_hz",
                "stage3_rate_hz",
                "release_pulses",
                "max_travel_pulses"
            };
            // Values start at offset + 8 here, because the masks are single bytes, so
            // max_travel_pulses (i = 4) is read from offset + 24.
            for (var i = 0; i < names.Length; i++)
            {
                model.Parameters[names[i]] = DecodeDefaultableUInt32(
                    defaultMask,
                    override0Mask,
                    1u << i,
                    ParseUInt32Le(image, offset + 8 + (i * 4)));
            }

            return model;
        }

        private static MainForm.ProgramOperationRowModel ParseSetAxisRateLimitRecord(
            byte[] image,
            int offset)
        {
            // Four bits (0xF), one for each of X, Y, Z and R, checked with the same subset rule as
            // the motion profile; values start at offset + 12.
            const uint setMask = (1u << 0) | (1u << 1) | (1u << 2) | (1u << 3);
            var defaultMask = ParseUInt32Le(image, offset + 4);
            var override0Mask = ParseUInt32Le(image, offset + 8);
            if ((defaultMask & ~setMask) != 0 || (override0Mask & ~defaultMask) != 0)
            {
                throw new System.FormatException("Invalid SET_AXIS_RATE_LIMIT masks.");
            }

            var model = CreateDefaultProgramOperationModel("SET_AXIS_RATE_LIMIT");
            string[] names = { "x_rate_hz", "y_rate_hz", "z_rate_hz", "r_rate_hz" };
            for (var i = 0; i < names.Length; i++)
            {
                model.Parameters[names[i]] = DecodeDefaultableUInt32(
                    defaultMask,
                    override0Mask,
                    1u << i,
                    ParseUInt32Le(image, offset + 12 + (i * 4)));
            }

            return model;
        }

        private static MainForm.ProgramOperationRowModel ParseRestoreTaskDefaultsRecord(
        byte[] image,
        int offset)
        {
            var mask = ParseUInt32Le(image, offset + 4);
            // Only one group bit or the full value 15 is accepted. A combination such as 3 (MOTION
            // and HOME) throws rather than being split into two groups.
            var group = mask switch
            {
                1u => "MOTION",
                2u => "HOME",
                4u => "AXIS_LIMITS",
                8u => "MOTOR",
                15u => "ALL",
                _ => throw new System.FormatException("Invalid RESTORE_TASK_DEFAULTS mask.")
            };
            var model = CreateDefaultProgramOperationModel("RESTORE_TASK_DEFAULTS");
            model.Parameters["group"] = group;
            return model;
        }

        /// <summary>
        /// Shared by the move-axis variants. When signed is true the raw 32-bit value is
        /// reinterpreted as int, so 0xFFFFFFFF becomes "-1"; otherwise it prints as 4294967295.
        /// </summary>
        private static MainForm.ProgramOperationRowModel ParseMoveAxisRecord(
    byte[] image, int offset, string opType, bool signed, int recordSize = 12)
        {
            var model = CreateDefaultProgramOperationModel(opType);
            model.Parameters["axis"] = DecodeResetAxis(image[offset + 4]);
            var pulseCount = ParseUInt32Le(image, offset + 8);
            model.Parameters["pulse_count"] = signed
                ? ((int)pulseCount).ToString(System.Globalization.CultureInfo.InvariantCulture)
                : pulseCount.ToString(System.Globalization.CultureInfo.InvariantCulture);
            // The with-offset variant gets no compensation_id key at all; for the others the id is
            // read from offset + 12 only when the record is at least 16 bytes long.
            if (!string.Equals(opType, "MOVE_AXIS_ABSOLUTE_WITH_OFFSET", StringComparison.Ordinal))
            {
                model.Parameters["compensation_id"] = recordSize >= 16
                    ? ParseUInt32Le(image, offset + 12).ToString(System.Globalization.CultureInfo.InvariantCulture)
                    : NoCompensationIdText;
            }

            return model;
        }

        private static MainForm.ProgramOperationRowModel ParseMoveAxisWithOffsetRecord(
            byte[] image,
            int offset)
        {
            // Reuses the common axis and pulse layout as an unsigned move, then reads roi_id from
            // offset + 12, the same position that carries compensation_id in the longer plain
            // records.
            var model = ParseMoveAxisRecord(image, offset, "MOVE_AXIS_ABSOLUTE_WITH_OFFSET", false, 12);
            model.Parameters["roi_id"] =
                ParseUInt32Le(image, offset + 12).ToString(System.Globalization.CultureInfo.InvariantCulture);
            return model;
        }

        private static MainForm.ProgramOperationRowModel ParseEllipseXyRecord(
            byte[] image,
            int offset)
        {
            // Z and both radii are unsigned, while i, j and the rotation value are reinterpreted
            // as signed int. The direction byte at offset + 28 means the record spans at least 29
            // bytes from offset.
            var model = CreateDefaultProgramOperationModel("ELLIPSE_XY");
            model.Parameters["z"] = ParseUInt32Le(image, offset + 4).ToString(System.Globalization.CultureInfo.InvariantCulture);
            model.Parameters["i"] = ((int)ParseUInt32Le(image, offset + 8)).ToString(System.Globalization.CultureInfo.InvariantCulture);
            model.Parameters["j"] = ((int)ParseUInt32Le(image, offset + 12)).ToString(System.Globalization.CultureInfo.InvariantCulture);
            model.Parameters["major_radius"] =
                ParseUInt32Le(image, offset + 16).ToString(System.Globalization.CultureInfo.InvariantCulture);
            model.Parameters["minor_radius"] =
                ParseUInt32Le(image, offset + 20).ToString(System.Globalization.CultureInfo.InvariantCulture);
            model.Parameters["rotation_angle_x1000"] =
                ((int)ParseUInt32Le(image, offset + 24)).ToString(System.Globalization.CultureInfo.InvariantCulture);
            model.Parameters["direction"] = DecodeArcDirection(image[offset + 28]);
            return model;
        }

        private static MainForm.ProgramOperationRowModel ParseMoveXyzWithOffsetRecord(
            byte[] image,
            int offset)
        {
            var model = CreateDefaultProgramOperationModel("MOVE_XYZ_WITH_OFFSET");
            model.Parameters["point_index"] = ParseUInt32Le(image, offset + 4).ToString(System.Globalization.CultureInfo.InvariantCulture);
            model.Parameters["roi_id"] = ParseUInt32Le(image, offset + 8).ToString(System.Globalization.CultureInfo.InvariantCulture);
            model.Parameters["offset_option"] = DecodeMoveXyzWithOffsetOption(image[offset + 12]);
            return model;
        }

        private static MainForm.ProgramOperationRowModel ParsePickOrPlaceRecord(
            byte[] image,
            int offset,
            int recordSize,
            string opType)
        {
            // point_index goes through FormatProgramPointIndexParam, and the remaining four 32-bit
            // fields follow at 4-byte steps from offset + 8 to offset + 20.
            var model = CreateDefaultProgramOperationModel(opType);
            model.Parameters["point_index"] = FormatProgramPointIndexParam(ParseUInt32Le(image, offset + 4));
            model.Parameters["safe_z"] = ParseUInt32Le(image, offset + 8).ToString(System.Globalization.CultureInfo.InvariantCulture);
            model.Parameters["io_index"] = ParseUInt32Le(image, offset + 12).ToString(System.Globalization.CultureInfo.InvariantCulture);
            model.Parameters["io_value"] = ParseUInt32Le(image, offset + 16).ToString(System.Globalization.CultureInfo.InvariantCulture);
            model.Parameters["io_delay_ms"] = ParseUInt32Le(image, offset + 20).ToString(System.Globalization.CultureInfo.InvariantCulture);
            return model;
        }

        private static MainForm.ProgramOperationRowModel ParseSafeMovePointRecord(
    byte[] image, int offset, int recordSize,
    string opType = "SAFE_MOVE_POINT")
        {
            var model = CreateDefaultProgramOperationModel(opType);
            model.Parameters["point_index"] = FormatProgramPointIndexParam(ParseUInt32Le(image, offset + 4));
            model.Parameters["safe_z"] = ParseUInt32Le(image, offset + 8).ToString(System.Globalization.CultureInfo.InvariantCulture);
            // A 12-byte record has no compensation field and gets NoCompensationIdText; 16 bytes
            // or more reads it from offset + 12.
            model.Parameters["compensation_id"] = recordSize >= 16
                ? ParseUInt32Le(image, offset + 12).ToString(System.Globalization.CultureInfo.InvariantCulture)
                : NoCompensationIdText;
            return model;
        }

        private static MainForm.ProgramOperationRowModel ParseMoveAxisPointRecord(
    byte[] image, int offset, int recordSize, string opType)
        {
            var model = CreateDefaultProgramOperationModel(opType);
            // Axis at byte 4 and point index at offset + 8, with the optional compensation id
            // following the same 16-byte rule as the safe-move point record.
            model.Parameters["axis"] = DecodeResetAxis(image[offset + 4]);
            model.Parameters["point_index"] = FormatProgramPointIndexParam(ParseUInt32Le(image, offset + 8));
            model.Parameters["compensation_id"] = recordSize >= 16
                ? ParseUInt32Le(image, offset + 12).ToString(System.Globalization.CultureInfo.InvariantCulture)
                : NoCompensationIdText;
            return model;
        }

        private static MainForm.ProgramOperationRowModel ParseSafeMovePointWithOffsetRecord(
        byte[] image, int offset)
        {
            // Same point and safe-Z layout as the safe-move point record, but the third field is
            // stored as roi_id and no compensation_id key is set.
            var model = CreateDefaultProgramOperationModel("SAFE_MOVE_POINT_WITH_OFFSET");
            model.Parameters["point_index"] = FormatProgramPointIndexParam(ParseUInt32Le(image, offset + 4));
            model.Parameters["safe_z"] = ParseUInt32Le(image, offset + 8).ToString(System.Globalization.CultureInfo.InvariantCulture);
            model.Parameters["roi_id"] = ParseUInt32Le(image, offset + 12).ToString(System.Globalization.CultureInfo.InvariantCulture);
            return model;
        }

        private static MainForm.ProgramOperationRowModel ParseSafeMoveCoordinateRecord(
    byte[] image, int offset, string opType, bool relative, int recordSize)
        {
            var model = CreateDefaultProgramOperationModel(opType);
            // Reads x, y, z and r from offsets 4, 8, 12 and 16. Relative moves print them as
            // signed ints and absolute moves as unsigned, so a raw 0xFFFFFFF6 is "-10" when
            // relative.
            for (var i = 0; i < 4; i++)
            {
                var raw = ParseUInt32Le(image, offset + 4 + (i * 4));
                var value = relative
                    ? ((int)raw).ToString(System.Globalization.CultureInfo.InvariantCulture)
                    : raw.ToString(System.Globalization.CultureInfo.InvariantCulture);
                model.Parameters[i switch
                {
                    0 => "x",
                    1 => "y",
                    2 => "z",
                    _ => "r"
                }] = value;
            }

            model.Parameters["safe_z"] =
                ParseUInt32Le(image, offset + 20).ToString(System.Globalization.CultureInfo.InvariantCulture);
            // Safe Z sits at offset + 20, so the compensation id at offset + 24 exists only when
            // the record is at least 28 bytes long.
            model.Parameters["compensation_id"] = recordSize >= 28
                ? ParseUInt32Le(image, offset + 24).ToString(System.Globalization.CultureInfo.InvariantCulture)
                : NoCompensationIdText;
            return model;
        }

        private static MainForm.ProgramOperationRowModel ParseJumpRecord(byte[] image, int offset)
        {
            var model = CreateDefaultProgramOperationModel("JUMP");
            // The target row is kept under the ProgramLegacyJumpTargetRowParameter key, the same
            // key the conditional jump uses.
            model.Parameters[ProgramLegacyJumpTargetRowParameter] = ParseUInt32Le(image, offset + 4).ToString(System.Globalization.CultureInfo.InvariantCulture);
            return model;
        }

        private static MainForm.ProgramOperationRowModel ParseCallFunctionRecord(byte[] image, int offset)
        {
            var model = CreateDefaultProgramOperationModel("CALL_FUNCTION");
            // Only the single byte at offset + 4 is read, so function ids range from 0 to 255.
            model.Parameters["function_id"] = image[offset + 4].ToString(System.Globalization.CultureInfo.InvariantCulture);
            return model;
        }

        private static MainForm.ProgramOperationRowModel ParseJumpIfInputRecord(
            byte[] image,
            int offset,
            int recordSize,
            int currentRowIndex)
        {
            // Layout: input index, compare source, condition and compare index in bytes 4 to 7,
            // then the compare value at offset + 8 and the target row at offset + 12.
            var model = CreateDefaultProgramOperationModel("JUMP_IF_INPUT");
            var inputIndex = image[offset + 4];
            var compareSource = image[offset + 5];
            var condition = image[offset + 6];
            var compareIndex = image[offset + 7];
            var compareValue = ParseUInt32Le(image, offset + 8);
            var targetRow = ParseUInt32Le(image, offset + 12);

            model.Parameters["input_index"] = DecodeProgramInputIndex(inputIndex);
            model.Parameters["compare_source"] = DecodeProgramCompareSource(compareSource, compareIndex);
            // The compare value is stored only for source 2 (MANUAL_VALUE); for other sources the
            // bytes at offset + 8 are ignored.
            if (compareSource == 2)
            {
                model.Parameters["compare_value"] = compareValue.ToString(System.Globalization.CultureInfo.InvariantCulture);
            }

            model.Parameters["condition"] = DecodeProgramCondition(condition);
            // A target of uint.MaxValue, or one equal to the row being decoded, becomes
            // ProgramJumpTargetCurrentRowText. For example, target 5 decoded at row 5 shows the
            // current-row text, while target 7 shows "7".
            model.Parameters[ProgramLegacyJumpTargetRowParameter] = targetRow is uint.MaxValue || (int)targetRow == currentRowIndex
                ? ProgramJumpTargetCurrentRowText
                : targetRow.ToString(System.Globalization.CultureInfo.InvariantCulture);
            return model;
        }

        private static MainForm.ProgramOperationRowModel ParseSetVarRecord(byte[] image, int offset)
        {
            var model = CreateDefaultProgramOperationModel("SET_VAR");
            var variableIndex = image[offset + 4];
            // The system count variable is shown by its text name and always uses "+", ignoring
            // the assign-mode byte at offset + 5.
            model.Parameters["variable_index"] = variableIndex == ProgramSystemCountVariableIndex
                ? ProgramSystemCountVariableText
                : variableIndex.ToString(System.Globalization.CultureInfo.InvariantCulture);
            model.Parameters["assign_mode"] = variableIndex == ProgramSystemCountVariableIndex
                ? "+"
                : DecodeVarAssignMode(image[offset + 5]);
            model.Parameters["value"] = ParseUInt32Le(image, offset + 8).ToString(System.Globalization.CultureInfo.InvariantCulture);
            return model;
        }

        private static MainForm.ProgramOperationRowModel ParseMotorRunRecord(
            byte[] image,
            int offset,
            int recordSize)
        {
            var model = CreateDefaultProgramOperationModel("RUN_MOTOR");
            model.Parameters["motor_index"] = image[offset + 4].ToString(System.Globalization.CultureInfo.InvariantCulture);
            // Records of 12 bytes or more carry a mode byte (1 means fixed pulses, any other value
            // continuous) and a pulse count. Acceleration is present only from 16 bytes up and
            // otherwise shows "0".
            if (recordSize >= 12)
            {
                model.Parameters["run_mode"] = image[offset + 5] == 1 ? ProgramRunMotorModeFixedPulses : ProgramRunMotorModeContinuous;
                model.Parameters["pulse_count"] = ParseUInt32Le(image, offset + 8).ToString(System.Globalization.CultureInfo.InvariantCulture);
                model.Parameters["acceleration_steps_s2"] = (recordSize >= 16
                    ? ParseUInt32Le(image, offset + 12)
                    : 0).ToString(System.Globalization.CultureInfo.InvariantCulture);
            }
            else
            {
                // A short record (under 12 bytes) holds only the motor index, so it decodes as
                // continuous with zero pulses and zero acceleration.
                model.Parameters["run_mode"] = ProgramRunMotorModeContinuous;
                model.Parameters["pulse_count"] = "0";
                model.Parameters["acceleration_steps_s2"] = "0";
            }

            return model;
        }

        private static MainForm.ProgramOperationRowModel ParseMotorStopRecord(
            byte[] image,
            int offset,
            int recordSize)
        {
            var model = CreateDefaultProgramOperationModel("STOP_MOTOR");
            model.Parameters["motor_index"] = image[offset + 4].ToString(System.Globalization.CultureInfo.InvariantCulture);
            // Deceleration is read from offset + 8 only when the record is at least 12 bytes long;
            // shorter records show "0".
            model.Parameters["deceleration_steps_s2"] = (recordSize >= 12
                ? ParseUInt32Le(image, offset + 8)
                : 0).ToString(System.Globalization.CultureInfo.InvariantCulture);
            return model;
        }

        private static MainForm.ProgramOperationRowModel ParseSetMotorSpeedRecord(
        byte[] image,
        int offset)
        {
            var defaultMask = image[offset + 5];
            var override0Mask = image[offset + 6];
            // Only mask bit 0 (the single speed field) is allowed, override must be a subset of
            // default, and byte 7 must be zero.
            if (image[offset + 7] != 0 || (defaultMask & ~1) != 0 || (override0Mask & ~defaultMask) != 0)
            {
                throw new System.FormatException("Invalid SET_MOTOR_SPEED masks.");
            }

            var model = CreateDefaultProgramOperationModel("SET_MOTOR_SPEED");
            model.Parameters["motor_index"] = image[offset + 4].ToString(System.Globalization.CultureInfo.InvariantCulture);
            model.Parameters["speed_hz"] = DecodeDefaultableUInt32(
                defaultMask,
                override0Mask,
                1u,
                ParseUInt32Le(image, offset + 8));
            return model;
        }

        private static MainForm.ProgramOperationRowModel ParseSetMotorDirectionRecord(
        byte[] image,
        int offset)
        {
            var model = CreateDefaultProgramOperationModel("SET_MOTOR_DIRECTION");
            model.Parameters["motor_index"] = image[offset + 4].ToString(System.Globalization.CultureInfo.InvariantCulture);
            // The direction byte is shown as its raw number, not through DecodeArcDirection.
            model.Parameters["direction"] = image[offset + 5].ToString(System.Globalization.CultureInfo.InvariantCulture);
            return model;
        }

        private static MainForm.ProgramOperationRowModel ParseIndexerRunRecord(
            byte[] image,
            int offset)
        {
            var model = CreateDefaultProgramOperationModel("RUN_INDEXER");
            var targetCategory = image[offset + 4];
            var targetIndex = image[offset + 5];
            var inputIndex = image[offset + 6];
            // Category 1 gives a "Y" prefix and any other category gives "M", so category 1 with
            // index 3 shows "Y3" and category 0 with index 3 shows "M3".
            model.Parameters["target"] = (targetCategory == 1 ? "Y" : "M") + targetIndex.ToString(System.Globalization.CultureInfo.InvariantCulture);
            model.Parameters["input_index"] = "X" + inputIndex.ToString(System.Globalization.CultureInfo.InvariantCulture);
            return model;
        }

        private static MainForm.ProgramOperationRowModel ParseLegacySetTaskFlagRecord(
            byte[] image,
            int offset)
        {
            // Converts the older flag record into a SET_VAR row. The flag byte is shifted by 10,
            // so flag 2 becomes variable "12", and any nonzero value is stored as "1" with plain
            // assignment.
            var model = CreateDefaultProgramOperationModel("SET_VAR");
            model.Parameters["variable_index"] = (image[offset + 4] + 10)
                .ToString(System.Globalization.CultureInfo.InvariantCulture);
            model.Parameters["assign_mode"] = "=";
            model.Parameters["value"] = image[offset + 5] == 0 ? "0" : "1";
            return model;
        }

        private static MainForm.ProgramOperationRowModel ParseTestPrecisionRecord(
            byte[] image,
            int offset,
            int recordSize)
        {
            var model = CreateDefaultProgramOperationModel("TEST_PRECISION");
            // Records of 12 bytes or more carry the axis as a raw number, a 16-bit count at offset
            // + 6 and the pulse count at offset + 8. An 8- to 11-byte record holds only the pulse
            // count at offset + 4, and anything shorter adds no parameters.
            if (recordSize >= 12)
            {
                model.Parameters["axis"] = image[offset + 4].ToString(System.Globalization.CultureInfo.InvariantCulture);
                model.Parameters["test_count"] = ParseUInt16Le(image, offset + 6).ToString(System.Globalization.CultureInfo.InvariantCulture);
                model.Parameters["test_pulse_count"] = ParseUInt32Le(image, offset + 8).ToString(System.Globalization.CultureInfo.InvariantCulture);
            }
            else if (recordSize >= 8)
            {
                model.Parameters["test_pulse_count"] = ParseUInt32Le(image, offset + 4).ToString(System.Globalization.CultureInfo.InvariantCulture);
            }

            return model;
        }

        /// <summary>
        /// Bits 1, 2, 4 and 8 stand for X, Y, Z and R. Only the listed combinations get names, so a
        /// mask such as 9 (X and R) is shown as "9".
        /// </summary>
        private static string DecodeHomeAxisMask(byte axisMask) => axisMask switch
        {
            1 => "MTGM_OP_HOME_X_ONLY",
            2 => "MTGM_OP_HOME_Y_ONLY",
            4 => "MTGM_OP_HOME_Z_ONLY",
            8 => "MTGM_OP_HOME_R_ONLY",
            3 => "MTGM_OP_HOME_XY",
            5 => "MTGM_OP_HOME_XZ",
            6 => "MTGM_OP_HOME_YZ",
            7 => "MTGM_OP_HOME_XYZ",
            15 => "MTGM_OP_HOME_ALL",
            _ => axisMask.ToString(System.Globalization.CultureInfo.InvariantCulture)
        };

        /// <summary>
        /// Codes 0 to 3 map to X, Y, Z and R; any other code prints as its number, so 4 shows "4".
        /// </summary>
        private static string DecodeResetAxis(byte axis) => axis switch
        {
            0 => "X",
            1 => "Y",
            2 => "Z",
            3 => "R",
            _ => axis.ToString(System.Globalization.CultureInfo.InvariantCulture)
        };

        /// <summary>
        /// The checks run in order, so the false and true indices take precedence even if they fall
        /// inside a later range, and each later range is only reached when the earlier ones do not
        /// match.
        /// </summary>
        private static string DecodeProgramInputIndex(byte inputIndex)
        {
            if (inputIndex == ProgramValueFalseIndex)
            {
                return "0";
            }
            if (inputIndex == ProgramValueTrueIndex)
            {
                return "1";
            }
            // Indices up to 39 that are not the false or true index are physical X inputs, so 7
            // becomes "X7".
            if (inputIndex <= 39)
            {
                return $"X{inputIndex}";
            }
            // Indices from X_IO_STATUS_COUNT through 59 are numbered from zero relative to
            // X_IO_STATUS_COUNT, giving "VAR 0" upwards.
            if (inputIndex >= X_IO_STATUS_COUNT && inputIndex <= 59)
            {
                return $"VAR {inputIndex - X_IO_STATUS_COUNT}";
            }
            if (inputIndex >= ProgramYOutputIndexBase && inputIndex < ProgramTimerValueIndexBase)
            {
                return $"Y{inputIndex - ProgramYOutputIndexBase}";
            }
            if (inputIndex >= ProgramTimerValueIndexBase && inputIndex < ProgramTimerTimeoutIndexBase)
            {
                return $"T{inputIndex - ProgramTimerValueIndexBase}.Value";
            }
            if (inputIndex >= ProgramTimerTimeoutIndexBase && inputIndex < ProgramExtendedYOutputIndexBase)
            {
                return $"T{inputIndex - ProgramTimerTimeoutIndexBase}.Timeout";
            }
            // Extended outputs continue numbering at Y24, so ProgramExtendedYOutputIndexBase + 2
            // shows "Y26". Indices below 104 use this range.
            if (inputIndex >= ProgramExtendedYOutputIndexBase && inputIndex < 104)
            {
                return $"Y{24 + inputIndex - ProgramExtendedYOutputIndexBase}";
            }

            // Any index outside every range above still prints as an X input with its raw number.
            return $"X{inputIndex}";
        }

        /// <summary>
        /// Source 4 adds 10 to the index, the same shift the legacy flag record uses, so compare
        /// index 2 shows "VAR 12". Because the constant cases come after 0 to 4 in a switch
        /// expression, those constants cannot equal 0 to 4 without a compile error, and unknown
        /// sources fall back to MANUAL_VALUE.
        /// </summary>
        private static string DecodeProgramCompareSource(byte compareSource, byte compareIndex) => compareSource switch
        {
            0 => "STATE_CLOSE",
            1 => "STATE_OPEN",
            2 => "MANUAL_VALUE",
            3 => $"VAR {compareIndex}",
            4 => $"VAR {compareIndex + 10}",
            ProgramCompareSourceValueIndex => DecodeProgramInputIndex(compareIndex),
            ProgramCompareSourceYStateClose => ProgramYStateCloseText,
            ProgramCompareSourceYStateOpen => ProgramYStateOpenText,
            _ => "MANUAL_VALUE"
        };

        private static bool IsJumpIfInputBooleanCompareSource(string source)
        {
            // A timer input counts as boolean only when TryParseProgramTimerInput reports it as
            // the value form rather than the timeout form.
            if (TryParseProgramTimerInput(source, out _, out var isValueSource) && isValueSource)
            {
                return true;
            }

            return IsProgramXStateCloseText(source) || IsProgramXStateOpenText(source) ||
                IsProgramYStateCloseText(source) || IsProgramYStateOpenText(source);
        }

        private static bool TryParseProgramBooleanValue(string text, out bool value)
        {
            // The X and Y state texts are tried first, so a localized close or open label resolves
            // before the generic keywords. Close means true and open means false.
            var normalized = text.Trim();
            if (IsProgramXStateCloseText(normalized))
            {
                value = true;
                return true;
            }
            if (IsProgramXStateOpenText(normalized))
            {
                value = false;
                return true;
            }
            if (IsProgramYStateCloseText(normalized))
            {
                value = true;
                return true;
            }
            if (IsProgramYStateOpenText(normalized))
            {
                value = false;
                return true;
            }

            // Keywords are matched after Trim and ToUpperInvariant, so " on " and "State_Close"
            // both give true. Unrecognized text returns false and sets value to false.
            switch (normalized.ToUpperInvariant())
            {
                case "TRUE":
                case "CLOSE":
                case "STATE_CLOSE":
                case "ON":
                case "YES":
                case "1":
                    value = true;
                    return true;
                case "OPEN":
                case "FALSE":
                case "NO":
                case "OFF":
                case "STATE_OPEN":
                case "0":
                    value = false;
                    return true;
                default:
                    value = false;
                    return false;
            }
        }

        private static string GetJumpIfInputBooleanCompareValueDisplay(string compareSource, string compareValue)
        {
            // Text that does not parse as a boolean is shown as "True", the same as an explicit
            // true.
            return TryParseProgramBooleanValue(compareValue, out var value)
                ? value ? "True" : "False"
                : "True";
        }

        /// <summary>
        /// Codes 0 to 5 map to the six comparison operators, and any other code falls back to "=".
        /// </summary>
        private static string DecodeProgramCondition(byte condition) => condition switch
        {
            0 => "=",
            1 => "<",
            2 => ">",
            3 => "<=",
            4 => ">=",
            5 => "<>",
            _ => "="
        };

        /// <summary>
        /// Only 1 means counter-clockwise; every other byte, including 0, decodes as "CW".
        /// </summary>
        private static string DecodeArcDirection(byte direction) => direction == 1 ? "CCW" : "CW";

        /// <summary>
        /// Unknown modes fall back to plain assignment, like mode 0.
        /// </summary>
        private static string DecodeVarAssignMode(byte mode) => mode switch
        {
            0 => "=",
            1 => "+",
            2 => "-",
            _ => "=",
        };

        private void AddSelectedProgramOperation()
        {
            var operationType = GetSelectedProgramOperationType();
            if (string.IsNullOrWhiteSpace(operationType))
            {
                return;
            }

            if (!CanInsertOperationInCurrentEditor(operationType))
            {
                return;
            }

            // Appends at the end by using the current row count as the insert index.
            InsertProgramOperationRow(
                dgvProgramSequence.Rows.Count,
                CreateSelectedProgramOperationModel(operationType));
        }

        private void InsertSelectedProgramOperationAbove()
        {
            var operationType = GetSelectedProgramOperationType();
            if (string.IsNullOrWhiteSpace(operationType))
            {
                return;
            }

            if (!CanInsertOperationInCurrentEditor(operationType))
            {
                return;
            }

            // Inserts at the current row, which pushes that row down; with no current cell it
            // appends like AddSelectedProgramOperation.
            var insertIndex = dgvProgramSequence.CurrentCell?.RowIndex ?? dgvProgramSequence.Rows.Count;
            InsertProgramOperationRow(
                insertIndex,
                CreateSelectedProgramOperationModel(operationType));
        }

        private bool CanInsertOperationInCurrentEditor(string operationType)
        {
            // While a function is being edited (_editingFunctionId is 0 or more), END and
            // CALL_FUNCTION are refused, so functions cannot end the task or nest calls.
            if (_editingFunctionId >= 0 && operationType is "END" or "CALL_FUNCTION")
            {
                AppMessageBox.Show(
                    "任务内函数不允许包含 END 或再次调用函数。",
                    "任务内函数",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Information);
                return false;
            }

            if (string.Equals(operationType, "CALL_FUNCTION", StringComparison.Ordinal) &&
                _treeProgramTypes?.SelectedNode?.Tag is ProgramFunctionTreeSlot functionNode &&
                functionNode.Function != null)
            {
                // Finds the first operation in the called function that is incompatible with the
                // current interpolation mode, then calls the check again on that operation to get
                // its reason text for the message.
                var incompatible = functionNode.Function.Operations.FirstOrDefault(operation =>
                    TryGetProgramModeCompatibilityReason(operation, IsMultiAxisInterpolationMode(), out _));
                if (incompatible != null &&
                    TryGetProgramModeCompatibilityReason(
                        incompatible,
                        IsMultiAxisInterpolationMode(),
                        out var functionReason))
                {
                    AppMessageBox.Show(
                        this,
                        LocalText(
                            $"F{functionNode.FunctionId} 包含不兼容指令 {NormalizeProgramOperationType(incompatible.Type)}：{functionReason}\r\n\r\n该函数不能加入任务。",
                            $"F{functionNode.FunctionId} contains incompatible operation {NormalizeProgramOperationType(incompatible.Type)}: {functionReason}\r\n\r\nThis function cannot be added to the task."),
                        LocalText("指令不可用", "Operation unavailable"),
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Error);
                    return false;
                }
            }

            // The operation itself is built as a fresh model and checked against the current mode
            // as well. A CALL_FUNCTION that passed the function check can still be refused here.
            var candidate = CreateNewProgramOperationModel(operationType);
            if (TryGetProgramModeCompatibilityReason(
                    candidate,
                    IsMultiAxisInterpolationMode(),
                    out var reason))
            {
                AppMessageBox.Show(
                    this,
                    LocalText(
                        $"{NormalizeProgramOperationType(operationType)} 与当前 M0-M3 工作方式不兼容：\r\n{reason}\r\n\r\n该指令不能加入任务。",
                        $"{NormalizeProgramOperationType(operationType)} is incompatible with the current M0-M3 role:\r\n{reason}\r\n\r\nThis operation cannot be added to the task."),
                    LocalText("指令不可用", "Operation unavailable"),
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error);
                return false;
            }

            return true;
        }

        private string? GetSelectedProgramOperationType()
        {
            // Order of lookup: a tree slot holding a function means CALL_FUNCTION, then a tree
            // type option, then the grid row's Tag, and finally the text of the grid row's command
            // cell. The result is null when none of these yields a value.
            if (_treeProgramTypes?.SelectedNode?.Tag is ProgramFunctionTreeSlot { Function: not null })
            {
                return "CALL_FUNCTION";
            }
            if (_treeProgramTypes?.SelectedNode?.Tag is ProgramOperationTypeOption option)
            {
                return option.Type;
            }

            var current = dgvProgramTypes.CurrentRow;
            if (current?.Tag is ProgramOperationTypeOption rowOption)
            {
                return rowOption.Type;
            }

            return current?.Cells[colProgramTypeCommand.Name].Value?.ToString();
        }
    }
}
