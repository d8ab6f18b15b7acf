/*
 * Turns the text parameters of program operation rows into the numeric fields that motion, output
 * and program commands carry, and checks motion targets against the configured axis travel. Each
 * Try helper reads one parameter through GetProgramParam, parses it with the invariant culture and
 * returns false with an error message naming the row type and key when the text does not fit.
 * Parameters that can be left unset are packed as a value plus bits in an update mask and an
 * override mask, and DecodeDefaultableUInt32 turns them back into text. The XY arc and circle
 * checks read the axis maxima through TryReadProgramPointAxisMax and return localized errors. The
 * error code helpers accept "code - text" display labels, so stored values and dropdown entries go
 * through the same parser.
 */
using System.Globalization;
using System.Linq;
using System.Text.Json.Serialization;

namespace SyneRex
{
    public partial class MainForm
    {
        #region 运动、输出与程序命令

        /// <summary>
        /// Falls back only when the key is absent or its value is null; an empty stored string is
        /// returned as it is, so a numeric caller then fails to parse it rather than using the
        /// fallback.
        /// </summary>
        private static string GetProgramParam(ProgramOperationRowModel model, string key, string fallback)
        {
            return model.Parameters.TryGetValue(key, out var value) ? value ?? fallback : fallback;
        }

        /// <summary>
        /// A missing key parses as "0". The text is trimmed first; negative numbers, hex and
        /// fractions fail, and the error carries the type, the key and the offending text.
        /// </summary>
        private static bool TryGetUInt32Param(
            ProgramOperationRowModel model,
            string key,
            out uint value,
            out string error)
        {
            var text = GetProgramParam(model, key, "0").Trim();
            if (!uint.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out value))
            {
                error = $"{model.Type}.{key} invalid: {text}";
                return false;
            }

            error = string.Empty;
            return true;
        }

        /// <summary>
        /// Three-state parameter: "use current" leaves both mask bits clear; "system default" sets
        /// the bit only in updateMask; a number sets it in both masks and returns the number.
        /// Example: bit 0x04 and text "500" give updateMask |= 0x04, overrideMask |= 0x04 and value
        /// 500. The masks are passed by ref, so several calls with different bits build up one
        /// shared pair. A missing key counts as system default.
        /// </summary>
        private static bool TryGetDefaultableUInt32Param(
            ProgramOperationRowModel model,
            string key,
            uint bit,
            ref uint updateMask,
            ref uint overrideMask,
            out uint value,
            out string error)
        {
            var text = GetProgramParam(model, key, ProgramSystemDefaultParameterText).Trim();
            value = 0;
            // The constant and both its Chinese and English labels are matched, ignoring case, so
            // rows saved in either UI language decode the same way.
            if (string.Equals(text, ProgramUseCurrentParameterText, StringComparison.OrdinalIgnoreCase)
                || string.Equals(text, "使用当前值", StringComparison.OrdinalIgnoreCase)
                || string.Equals(text, "Use Current", StringComparison.OrdinalIgnoreCase))
            {
                error = string.Empty;
                return true;
            }

            // The update bit is set before the default test, so both system default and an
            // explicit number mark the field as updated. Invalid text also leaves this bit set
            // while the method returns false.
            updateMask |= bit;
            if (string.Equals(text, ProgramSystemDefaultParameterText, StringComparison.OrdinalIgnoreCase)
                || string.Equals(text, "系统默认", StringComparison.OrdinalIgnoreCase)
                || string.Equals(text, "System Default", StringComparison.OrdinalIgnoreCase))
            {
                error = string.Empty;
                return true;
            }

            if (uint.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out value))
            {
                overrideMask |= bit;
                error = string.Empty;
                return true;
            }

            error = $"{model.Type}.{key} invalid: {text}";
            return false;
        }

        /// <summary>
        /// Inverse of TryGetDefaultableUInt32Param: a clear update bit gives the use-current text,
        /// update without override gives the system-default text, and both bits give the number.
        /// value is ignored unless both bits are set.
        /// </summary>
        private static string DecodeDefaultableUInt32(uint updateMask, uint overrideMask, uint bit, uint value)
        {
            if ((updateMask & bit) == 0)
            {
                return ProgramUseCurrentParameterText;
            }

            return (overrideMask & bit) == 0
                ? ProgramSystemDefaultParameterText
                : value.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// A point index is either a literal number or a variable reference. A variable reference
        /// is stored as ProgramPointIndexVariableFlag OR'd with the index from
        /// TryParseProgramVariableIndex, so the device can tell the two apart by that bit.
        /// </summary>
        private static bool TryEncodeProgramPointIndexParam(
            ProgramOperationRowModel model,
            string key,
            out uint value,
            out string error)
        {
            var text = GetProgramParam(model, key, "0").Trim();
            if (uint.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out value))
            {
                // A literal that already has the flag bit set would be read as a variable
                // reference, so it is rejected as out of range.
                if ((value & ProgramPointIndexVariableFlag) == 0)
                {
                    error = string.Empty;
                    return true;
                }

                error = $"{model.Type}.{key} out of range: {text}";
                return false;
            }

            // The numeric parse runs first, so text that is a plain number never reaches the
            // variable parser.
            if (TryParseProgramVariableIndex(text, out var variableIndex))
            {
                value = ProgramPointIndexVariableFlag | variableIndex;
                error = string.Empty;
                return true;
            }

            error = $"{model.Type}.{key} invalid: {text}";
            return false;
        }

        /// <summary>
        /// True when the text names the row itself as a jump target: the current-row constant, the
        /// use-current constant, "CURRENT_ROW" or "SELF", compared after trimming and ignoring
        /// case.
        /// </summary>
        private static bool IsProgramCurrentRowTargetText(string text)
        {
            var normalized = text.Trim();
            return string.Equals(normalized, ProgramJumpTargetCurrentRowText, StringComparison.OrdinalIgnoreCase)
                || string.Equals(normalized, ProgramUseCurrentParameterText, StringComparison.OrdinalIgnoreCase)
                || string.Equals(normalized, "CURRENT_ROW", StringComparison.OrdinalIgnoreCase)
                || string.Equals(normalized, "SELF", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Signed counterpart of TryGetUInt32Param: negative values are accepted, and a missing key
        /// gives 0.
        /// </summary>
        private static bool TryGetInt32Param(
            ProgramOperationRowModel model,
            string key,
            out int value,
            out string error)
        {
            var text = GetProgramParam(model, key, "0").Trim();
            if (!int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out value))
            {
                error = $"{model.Type}.{key} invalid: {text}";
                return false;
            }

            error = string.Empty;
            return true;
        }

        /// <summary>
        /// Validates a three-point XY arc in order: all points inside travel, not collinear, a
        /// center rounded to whole pulses that still fits all three points, and a swept path, bulge
        /// included, that stays inside travel. An error from TryReadProgramPointAxisMax is passed
        /// through unchanged.
        /// </summary>
        private bool TryValidateThreePointArcXyParameters(
            uint startX,
            uint startY,
            uint viaX,
            uint viaY,
            uint endX,
            uint endY,
            out string error)
        {
            if (!TryReadProgramPointAxisMax(out var maxX, out var maxY, out _, out _, out error))
            {
                return false;
            }

            // Checking the three points only screens the endpoints; the arc can still bulge
            // outside travel, which is tested further down.
            if (startX > maxX || viaX > maxX || endX > maxX ||
                startY > maxY || viaY > maxY || endY > maxY)
            {
                error = LocalText(
                    $"ARC_THREE_POINT_XY 的三个点必须位于 XY 行程内（X:0-{maxX}, Y:0-{maxY}）",
                    $"All ARC_THREE_POINT_XY points must be inside XY travel (X:0-{maxX}, Y:0-{maxY}).");
                return false;
            }

            // The differences are taken in decimal, so negative deltas between unsigned
            // coordinates neither wrap nor overflow.
            var viaDeltaX = (decimal)viaX - startX;
            var viaDeltaY = (decimal)viaY - startY;
            var deltaX = (decimal)endX - startX;
            var deltaY = (decimal)endY - startY;
            // Cross product of start→via and start→end; zero means the points are collinear.
            // Example: start (0,0), via (1,1), end (2,2) gives 1*2 − 1*2 = 0 and is rejected.
            var denominator = viaDeltaX * deltaY - viaDeltaY * deltaX;
            if (denominator == 0)
            {
                error = LocalText(
                    "ARC_THREE_POINT_XY 的起点、经过点、终点不能在同一直线上",
                    "ARC_THREE_POINT_XY start, via, + end points must not be collinear.");
                return false;
            }

            var viaOffsetX = (double)viaDeltaX;
            var viaOffsetY = (double)viaDeltaY;
            var endOffsetX = (double)deltaX;
            var endOffsetY = (double)deltaY;
            var firstDistanceSquared = viaOffsetX * viaOffsetX + viaOffsetY * viaOffsetY;
            var lastDistanceSquared = endOffsetX * endOffsetX + endOffsetY * endOffsetY;
            var doubledDenominator = 2.0 * (double)denominator;
            // Circumcenter relative to the start point. Example: start (0,0), via (10,10), end
            // (20,0): denominator 10*0 − 10*20 = −200, squared distances 200 and 400, so centerX =
            // (200*0 − 400*10)/−400 = 10 and centerY = (10*400 − 20*200)/−400 = 0; the center is
            // (10,0) with radius 10.
            var centerX = (firstDistanceSquared * endOffsetY - lastDistanceSquared * viaOffsetY) / doubledDenominator;
            var centerY = (viaOffsetX * lastDistanceSquared - endOffsetX * firstDistanceSquared)
                / doubledDenominator;
            // NaN, infinity and offsets beyond the int range are rejected before the values are
            // rounded and converted to long.
            if (!double.IsFinite(centerX) || !double.IsFinite(centerY) ||
                centerX < int.MinValue || centerX > int.MaxValue ||
                centerY < int.MinValue || centerY > int.MaxValue)
            {
                error = LocalText(
                    "ARC_THREE_POINT_XY 计算得到的圆心超出 MCU 可表示范围",
                    "ARC_THREE_POINT_XY produces a center outside the MCU coordinate range.");
                return false;
            }

            // Offsets are rounded half away from zero. The absolute center may be negative even
            // though every point is unsigned, so it is checked against the int range. A zero
            // offset would put the center on the start point, giving zero radius.
            var centerOffsetX = (long)Math.Round(centerX, MidpointRounding.AwayFromZero);
            var centerOffsetY = (long)Math.Round(centerY, MidpointRounding.AwayFromZero);
            var centerPulseX = startX + centerOffsetX;
            var centerPulseY = startY + centerOffsetY;
            if ((centerOffsetX == 0 && centerOffsetY == 0) ||
                centerPulseX < int.MinValue || centerPulseX > int.MaxValue ||
                centerPulseY < int.MinValue || centerPulseY > int.MaxValue)
            {
                error = LocalText(
                    "ARC_THREE_POINT_XY 的圆心或半径无效",
                    "ARC_THREE_POINT_XY center or radius is invalid.");
                return false;
            }

            // After rounding, the three distances to the center can differ, so each is measured
            // separately and compared with the start radius.
            double doubleCenterX = centerPulseX;
            double doubleCenterY = centerPulseY;
            var startRadiusPulses = Math.Sqrt(
                (startX - doubleCenterX) * (startX - doubleCenterX) +
                (startY - doubleCenterY) * (startY - doubleCenterY));
            var viaRadiusPulses = Math.Sqrt(
                (viaX - doubleCenterX) * (viaX - doubleCenterX) +
                (viaY - doubleCenterY) * (viaY - doubleCenterY));
            var endRadiusPulses = Math.Sqrt(
                (endX - doubleCenterX) * (endX - doubleCenterX) +
                (endY - doubleCenterY) * (endY - doubleCenterY));
            // The tolerance is two pulses plus the start radius divided by
            // RAnglePulseEquivalentScale, so larger arcs are allowed more mismatch between their
            // vertices.
            var allowedVertexError = 2.0 + startRadiusPulses / RAnglePulseEquivalentScale;
            if (startRadiusPulses <= 0.0 ||
                Math.Abs(viaRadiusPulses - startRadiusPulses) > allowedVertexError ||
                Math.Abs(endRadiusPulses - startRadiusPulses) > allowedVertexError)
            {
                error = LocalText(
                    "ARC_THREE_POINT_XY 的整数脉冲圆心无法同时满足三个点，请调整点位",
                    "ARC_THREE_POINT_XY cannot fit all three points with an integer-pulse center; adjust the points.");
                return false;
            }

            // The sign of the cross product sets the sweep direction given to
            // IsAngleOnDirectedArc; in the (0,0)/(10,10)/(20,0) example it is −200, so this is
            // false.
            var clockwise = denominator > 0;
            var startAngle = Math.Atan2(startY - doubleCenterY, startX - doubleCenterX);
            var endAngle = Math.Atan2(endY - doubleCenterY, endX - doubleCenterX);
            // The bounding box starts from the three points. Each axis extreme (0, 90, 180 and 270
            // degrees) that lies on the swept arc then widens it, because those are the only
            // places the arc can reach past its endpoints in x or y.
            double arcMinX = Math.Min(startX, Math.Min(viaX, endX));
            double arcMaxX = Math.Max(startX, Math.Max(viaX, endX));
            double arcMinY = Math.Min(startY, Math.Min(viaY, endY));
            double arcMaxY = Math.Max(startY, Math.Max(viaY, endY));
            foreach (var axisAngle in new[] { 0.0, Math.PI / 2.0, Math.PI, 3.0 * Math.PI / 2.0 })
            {
                if (!IsAngleOnDirectedArc(startAngle, endAngle, axisAngle, clockwise))
                {
                    continue;
                }

                var pointX = doubleCenterX + startRadiusPulses * Math.Cos(axisAngle);
                var pointY = doubleCenterY + startRadiusPulses * Math.Sin(axisAngle);
                arcMinX = Math.Min(arcMinX, pointX);
                arcMaxX = Math.Max(arcMaxX, pointX);
                arcMinY = Math.Min(arcMinY, pointY);
                arcMaxY = Math.Max(arcMaxY, pointY);
            }

            // Half a pulse of slack keeps cos/sin rounding from rejecting an arc that touches
            // exactly 0 or the axis maximum.
            if (arcMinX < -0.5 || arcMinY < -0.5 ||
                arcMaxX > maxX + 0.5 || arcMaxY > maxY + 0.5)
            {
                error = LocalText(
                    "ARC_THREE_POINT_XY 的圆弧路径超出 XY 行程范围",
                    "ARC_THREE_POINT_XY path exceeds the configured XY travel.");
                return false;
            }

            error = string.Empty;
            return true;
        }

        /// <summary>
        /// A full circle needs a radius above zero and must fit entirely inside travel, from center
        /// − radius to center + radius on both axes.
        /// </summary>
        private bool TryValidateCircleXyParameters(
            uint centerX,
            uint centerY,
            uint radius,
            out string error)
        {
            if (!TryReadProgramPointAxisMax(out var maxX, out var maxY, out _, out _, out error))
            {
                return false;
            }

            if (radius == 0)
            {
                error = LocalText(
                    "CIRCLE_XY.radius 必须大于 0",
                    "CIRCLE_XY.radius must be greater than 0.");
                return false;
            }

            // Short-circuit order matters: centerX > maxX is tested before maxX − centerX, so the
            // unsigned subtraction cannot wrap. The extent test uses comparisons instead of
            // subtraction. Example: maxX 1000, center 100, radius 150 fails at 100 < 150. The
            // radius is also capped by ProgramTimerMaxPresetMs.
            if (radius > ProgramTimerMaxPresetMs ||
                centerX > maxX || centerY > maxY ||
                centerX < radius || centerY < radius ||
                radius > maxX - centerX || radius > maxY - centerY)
            {
                error = LocalText(
                    $"CIRCLE_XY 整圆必须完全位于 XY 行程内（X:0-{maxX}, Y:0-{maxY}）",
                    $"CIRCLE_XY must fit completely inside XY travel (X:0-{maxX}, Y:0-{maxY}).");
                return false;
            }

            error = string.Empty;
            return true;
        }

        /// <summary>
        /// Tests whether candidateAngle lies on the arc swept from startAngle to endAngle in the
        /// given direction by comparing the candidate's normalized offset from start with the
        /// normalized span. Example: counterclockwise, start 0, end π/2: candidate π/4 gives offset
        /// π/4 ≤ π/2, true; candidate π gives false. A tiny epsilon keeps a candidate exactly at
        /// the end angle.
        /// </summary>
        private static bool IsAngleOnDirectedArc(
            double startAngle,
            double endAngle,
            double candidateAngle,
            bool counterClockwise)
        {
            // C# % keeps the sign of the dividend, so a negative remainder is shifted up by 2π to
            // land in [0, 2π).
            static double NormalizeAngle(double angle)
            {
                var normalized = angle % (2.0 * Math.PI);
                return normalized < 0.0 ? normalized + 2.0 * Math.PI : normalized;
            }

            var arcSpan = counterClockwise
                ? NormalizeAngle(endAngle - startAngle)
                : NormalizeAngle(startAngle - endAngle);
            var candidateOffset = counterClockwise
                ? NormalizeAngle(candidateAngle - startAngle)
                : NormalizeAngle(startAngle - candidateAngle);
            return candidateOffset <= arcSpan + 0.000000001;
        }

        /// <summary>
        /// For motor_index, indexer motor text from TryParseProgramIndexerMotorTarget is tried
        /// first. Any other key, or motor text that does not parse that way, must be a number no
        /// larger than ProgramPointIndexVariableMask before it is narrowed to byte.
        /// </summary>
        private static bool TryGetByteParam(
            ProgramOperationRowModel model,
            string key,
            out byte value,
            out string error)
        {
            if (key == "motor_index" &&
                TryParseProgramIndexerMotorTarget(GetProgramParam(model, key, "0"), out var indexerMotor))
            {
                value = indexerMotor;
                error = string.Empty;
                return true;
            }
            if (TryGetUInt32Param(model, key, out var parsed, out error) && parsed <= ProgramPointIndexVariableMask)
            {
                value = (byte)parsed;
                return true;
            }

            value = 0;
            // When the number parsed but is too large, TryGetUInt32Param leaves error empty, so
            // the out-of-range message is filled in here.
            if (string.IsNullOrEmpty(error))
            {
                error = model.Type + "." + key + " out of range";
            }
            return false;
        }

        /// <summary>
        /// Accepts only what TryParseProgramYOutputIndex accepts. Whether the connected MCU has
        /// that output is checked separately, by TryValidateProgramYOutputCapability.
        /// </summary>
        private static bool TryEncodeProgramOutputIndexParam(
            ProgramOperationRowModel model,
            string key,
            out uint value,
            out string error)
        {
            var text = GetProgramParam(model, key, "0").Trim();
            if (TryParseProgramYOutputIndex(text, out var outputIndex))
            {
                value = outputIndex;
                error = string.Empty;
                return true;
            }

            value = 0;
            error = $"{model.Type}.{key} invalid: {text}, use Y0-Y31";
            return false;
        }

        /// <summary>
        /// defaultValue is used only when the key is missing; the text itself is encoded by
        /// TryEncodeProgramIoValue.
        /// </summary>
        private static bool TryEncodeProgramIoValueParam(
            ProgramOperationRowModel model,
            string key,
            out byte value,
            out string error,
            string defaultValue = "0")
        {
            var text = GetProgramParam(model, key, defaultValue).Trim();
            if (TryEncodeProgramIoValue(text, out value))
            {
                error = string.Empty;
                return true;
            }

            error = $"{model.Type}.{key} invalid: {text}, use 断开/闭合";
            return false;
        }

        /// <summary>
        /// Only codes 128 to 255 are accepted, checked after legacy normalization. Every failure,
        /// whether bad text or out of range, gets the same localized message.
        /// </summary>
        private static bool TryGetErrorCodeParam(
            ProgramOperationRowModel model,
            string key,
            out ushort value,
            out string error)
        {
            if (TryParseErrorCodeText(GetProgramParam(model, key, string.Empty), out value) &&
                value >= 128 && value <= 255)
            {
                error = string.Empty;
                return true;
            }

            error = AppLocalization.Text(
                "请选择数据字典中已定义的用户错误码。",
                "Select a user error code defined in the data dictionary.");
            return false;
        }

        /// <summary>
        /// Display labels such as "0x80 - Door open" are cut at the first " - ", then parsed as hex
        /// after "0x" or as decimal, and passed through NormalizeLegacyErrorCode. Null or empty
        /// text fails to parse and returns false.
        /// </summary>
        private static bool TryParseErrorCodeText(string? text, out ushort value)
        {
            value = 0;
            var normalized = (text ?? string.Empty).Trim();
            var separator = normalized.IndexOf(" - ", StringComparison.Ordinal);
            if (separator >= 0)
            {
                normalized = normalized[..separator].Trim();
            }

            if (normalized.StartsWith("0x", StringComparison.OrdinalIgnoreCase))
            {
                if (!ushort.TryParse(
                        normalized[2..],
                        NumberStyles.AllowHexSpecifier,
                        CultureInfo.InvariantCulture,
                        out value))
                {
                    return false;
                }

                value = NormalizeLegacyErrorCode(value);
                return true;
            }

            if (!ushort.TryParse(normalized, NumberStyles.Integer, CultureInfo.InvariantCulture, out value))
            {
                return false;
            }

            value = NormalizeLegacyErrorCode(value);
            return true;
        }

        /// <summary>
        /// Builds the dropdown from dictionary keys in the 128–255 range. Each entry is rebuilt as
        /// a formatted "code - localized text" label, so it matches what GetErrorCodeDisplayValue
        /// produces for a stored value, and the list is sorted ignoring case.
        /// </summary>
        private string[] GetErrorCodeOptions()
        {
            return displayNames.ErrorCodes.Keys
                .Where(key => TryParseErrorCodeText(key, out var code) && code >= 128 && code <= 255)
                .Select(key => TryParseErrorCodeText(key, out var code)
                    ? $"{FormatErrorCodeKey(code)} - {GetLocalizedErrorText(code)}"
                    : key)
                .OrderBy(value => value, StringComparer.OrdinalIgnoreCase)
                .ToArray();
        }

        /// <summary>
        /// Text that does not parse as a code is returned unchanged, so a custom entry is shown as
        /// typed.
        /// </summary>
        private string GetErrorCodeDisplayValue(string? value)
        {
            return TryParseErrorCodeText(value, out var code)
                ? $"{FormatErrorCodeKey(code)} - {GetLocalizedErrorText(code)}"
                : value!;
        }

        /// <summary>
        /// A missing key falls back to NoCompensationIdText. Accepted ids are 0–7, or uint.MaxValue
        /// for no compensation; on failure value is set to uint.MaxValue.
        /// </summary>
        private static bool TryGetCompensationIdParam(
            ProgramOperationRowModel model,
            out uint value,
            out string error)
        {
            var text = GetProgramParam(model, "compensation_id", NoCompensationIdText).Trim();
            if (uint.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out value)
                && (value == uint.MaxValue || value < 8))
            {
                error = string.Empty;
                return true;
            }

            value = uint.MaxValue;
            error = $"{model.Type}.compensation_id invalid: {text}, use 0-7 or 0xFFFFFFFF for no compensation";
            return false;
        }

        /// <summary>
        /// Offset ids are limited to 0–7; on failure value is reset to 0.
        /// </summary>
        private static bool TryGetOffsetIdParam(
            ProgramOperationRowModel model,
            string key,
            out uint value,
            out string error)
        {
            var text = GetProgramParam(model, key, "0").Trim();
            if (uint.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out value) &&
                value < 8)
            {
                error = string.Empty;
                return true;
            }

            value = 0;
            error = $"{model.Type}.{key} invalid: {text}, use 0-7";
            return false;
        }

        /// <summary>
        /// The system count variable is encoded as 255; other text must be a variable index
        /// accepted by TryParseProgramVariableIndex.
        /// </summary>
        private static bool TryGetProgramVariableParam(
            ProgramOperationRowModel model,
            string key,
            out byte value,
            out string error)
        {
            var text = GetProgramParam(model, key, "0").Trim();
            if (IsProgramSystemCountVariable(text))
            {
                value = 255;
                error = string.Empty;
                return true;
            }

            if (TryParseProgramVariableIndex(text, out value))
            {
                error = string.Empty;
                return true;
            }

            error = $"{model.Type}.{key} invalid: {text}";
            return false;
        }

        /// <summary>
        /// Named masks use bit 0 for X, bit 1 for Y, bit 2 for Z and bit 3 for R, so
        /// "MTGM_OP_HOME_XZ" gives 0x05. Names are matched case-sensitively. An unknown name maps
        /// to 0, so a literal "0" is accepted as an empty mask and any other text must parse as a
        /// decimal byte.
        /// </summary>
        private static bool TryGetHomeAxisMask(ProgramOperationRowModel model, out byte axisMask, out string error)
        {
            var text = GetProgramParam(model, "axis_mask", "MTGM_OP_HOME_ALL").Trim();
            axisMask = text switch
            {
                "MTGM_OP_HOME_X_ONLY" => 0x01,
                "MTGM_OP_HOME_Y_ONLY" => 0x02,
                "MTGM_OP_HOME_Z_ONLY" => 0x04,
                "MTGM_OP_HOME_R_ONLY" => 0x08,
                "MTGM_OP_HOME_XY" => 0x03,
                "MTGM_OP_HOME_XZ" => 0x05,
                "MTGM_OP_HOME_YZ" => 0x06,
                "MTGM_OP_HOME_XYZ" => 0x07,
                "MTGM_OP_HOME_ALL" => 0x0F,
                _ => 0x00,
            };

            if (axisMask != 0 || text == "0")
            {
                error = string.Empty;
                return true;
            }

            if (byte.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out axisMask))
            {
                error = string.Empty;
                return true;
            }

            error = $"{model.Type}.axis_mask invalid: {text}";
            return false;
        }

        /// <summary>
        /// X, Y and Z (0–2) must not exceed that axis's travel maximum. R (3) is accepted without a
        /// limit and values of 4 or more are rejected, both before the maxima are read.
        /// </summary>
        private bool TryValidateAbsoluteAxisPulseCount(byte axis, uint pulseCount, out string error)
        {
            if (axis >= 4)
            {
                error = $"axis invalid: {axis}, use X/Y/Z/R";
                return false;
            }

            if (axis == 3)
            {
                error = string.Empty;
                return true;
            }

            if (!TryReadProgramPointAxisMax(out var maxX, out var maxY, out var maxZ, out _, out error))
            {
                return false;
            }

            var maxPulse = axis switch
            {
                0 => maxX,
                1 => maxY,
                _ => maxZ,
            };

            if (pulseCount > maxPulse)
            {
                var axisLabel = axis switch
                {
                    0 => "X",
                    1 => "Y",
                    _ => "Z",
                };
                error = LocalText(
                    $"单轴绝对移动 {axisLabel} 目标脉冲 {pulseCount} 超过轴最大值 {maxPulse}",
                    $"Single-axis absolute {axisLabel} target {pulseCount} exceeds axis maximum {maxPulse}");
                return false;
            }

            error = string.Empty;
            return true;
        }

        /// <summary>
        /// The delta is compared by magnitude with the axis maximum. Example: maximum 1000 and
        /// delta −1200 give 1200 &gt; 1000, so it is rejected. R is not limited.
        /// </summary>
        private bool TryValidateRelativeAxisPulseCount(byte axis, int pulseCount, out string error)
        {
            if (axis >= 4)
            {
                error = $"axis invalid: {axis}, use X/Y/Z/R";
                return false;
            }

            if (axis == 3)
            {
                error = string.Empty;
                return true;
            }

            if (!TryReadProgramPointAxisMax(out var maxX, out var maxY, out var maxZ, out _, out error))
            {
                return false;
            }

            var maxPulse = axis switch
            {
                0 => maxX,
                1 => maxY,
                _ => maxZ,
            };

            // The value is widened to long before negating, so int.MinValue does not overflow.
            var absolutePulse = (ulong)(pulseCount < 0 ? -(long)pulseCount : pulseCount);
            if (absolutePulse > maxPulse)
            {
                var axisLabel = axis switch
                {
                    0 => "X",
                    1 => "Y",
                    _ => "Z",
                };
                error = LocalText(
                    $"单轴相对移动 {axisLabel} 脉冲变化量 {pulseCount} 超过轴范围 ±{maxPulse}",
                    $"Single-axis relative {axisLabel} delta {pulseCount} exceeds axis range ±{maxPulse}");
                return false;
            }

            error = string.Empty;
            return true;
        }

        /// <summary>
        /// Axis names, with or without the MTGM_AXIS_ prefix, are matched ignoring case; otherwise
        /// a number from 0 to 3 is accepted. byte.MaxValue marks "no name matched".
        /// </summary>
        private static bool TryGetResetAxisParam(
            ProgramOperationRowModel model,
            out byte axis,
            out string error)
        {
            var text = GetProgramParam(model, "axis", "X").Trim();
            var normalized = text.Trim().ToUpperInvariant();
            axis = normalized switch
            {
                "MTGM_AXIS_X" or "X" => 0,
                "MTGM_AXIS_Y" or "Y" => 1,
                "MTGM_AXIS_Z" or "Z" => 2,
                "MTGM_AXIS_R" or "R" => 3,
                _ => byte.MaxValue,
            };

            if (axis != byte.MaxValue)
            {
                error = string.Empty;
                return true;
            }

            if (byte.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out axis) && axis <= 3)
            {
                error = string.Empty;
                return true;
            }

            axis = 0;
            error = $"{model.Type}.axis invalid: {text}, use X/Y/Z/R";
            return false;
        }

        /// <summary>
        /// In multi-axis interpolation mode the target is an axis 0–3 with default X; otherwise it
        /// is a motor 0–7 with default M0. ParseTarget accepts names, M-prefixed numbers and bare
        /// numbers in either mode, so "M2" yields 2 in both. Unparseable text yields 255, which is
        /// always over the limit.
        /// </summary>
        private bool TryGetTestPrecisionTargetParam(
            ProgramOperationRowModel model,
            out byte target,
            out string error)
        {
            static byte ParseTarget(string normalized)
            {
                return normalized switch
                {
                    "MTGM_AXIS_X" or "X" => 0,
                    "MTGM_AXIS_Y" or "Y" => 1,
                    "MTGM_AXIS_Z" or "Z" => 2,
                    "MTGM_AXIS_R" or "R" => 3,
                    _ when normalized.StartsWith("M", StringComparison.Ordinal) &&
                           byte.TryParse(
                               normalized[1..],
                               NumberStyles.Integer,
                               CultureInfo.InvariantCulture,
                               out var motorLabel)
                        => motorLabel,
                    _ when byte.TryParse(
                               normalized,
                               NumberStyles.Integer,
                               CultureInfo.InvariantCulture,
                               out var numeric)
                        => numeric,
                    _ => byte.MaxValue,
                };
            }

            var defaultTarget = IsMultiAxisInterpolationMode() ? "X" : "M0";
            var text = GetProgramParam(model, "axis", defaultTarget).Trim();
            target = ParseTarget(text.ToUpperInvariant());
            var targetLimit = IsMultiAxisInterpolationMode() ? 4 : 8;
            if (target < targetLimit)
            {
                error = string.Empty;
                return true;
            }

            target = 0;
            error = IsMultiAxisInterpolationMode()
                ? $"{model.Type}.axis invalid: {text}, use X/Y/Z/R"
                : $"{model.Type}.motor invalid: {text}, use M0-M7";
            return false;
        }

        /// <summary>
        /// Normalizes a stored target for display; unparseable text counts as 0. In multi-axis mode
        /// 0–3 map to letters and anything else shows as X. Otherwise the number is clamped, so
        /// "12" shows as "M7" and "-3" as "M0".
        /// </summary>
        private string GetTestPrecisionTargetDisplayValue(string? value)
        {
            var normalized = (value ?? string.Empty).Trim().ToUpperInvariant();
            var numeric = normalized switch
            {
                "X" => 0,
                "Y" => 1,
                "Z" => 2,
                "R" => 3,
                _ when normalized.StartsWith("M", StringComparison.Ordinal) &&
                       int.TryParse(normalized[1..], NumberStyles.Integer, CultureInfo.InvariantCulture, out var motor)
                    => motor,
                _ when int.TryParse(normalized, NumberStyles.Integer, CultureInfo.InvariantCulture, out var indexOrMotor)
                    => indexOrMotor,
                _ => 0
            };

            if (IsMultiAxisInterpolationMode())
            {
                return numeric switch
                {
                    0 => "X",
                    1 => "Y",
                    2 => "Z",
                    3 => "R",
                    _ => "X",
                };
            }

            return $"M{Math.Clamp(numeric, 0, 7)}";
        }

        /// <summary>
        /// Only modes 1 and 2 are valid. The default is used as the text when the key is missing,
        /// and mode is reset to it on failure.
        /// </summary>
        private static bool TryGetHomeModeParam(
            ProgramOperationRowModel model,
            byte defaultMode,
            out byte mode,
            out string error)
        {
            var text = GetProgramParam(model, "home_mode", defaultMode.ToString(CultureInfo.InvariantCulture)).Trim();
            if (byte.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out mode) &&
                (mode == 1 || mode == 2))
            {
                error = string.Empty;
                return true;
            }
            mode = defaultMode;
            error = $"{model.Type}.home_mode invalid: {text}, use 1 or 2";
            return false;
        }

        /// <summary>
        /// Option bits: 0x01 offsets X, 0x02 offsets Y, 0x03 offsets both. Names are matched
        /// ignoring case and the default is XY; a number from 1 to 3 is also accepted, and any
        /// failure leaves 0x03.
        /// </summary>
        private static bool TryEncodeMoveXyzWithOffsetOption(
            ProgramOperationRowModel model,
            out byte option,
            out string error)
        {
            var text = GetProgramParam(model, "offset_option", "XY").Trim();
            var normalized = text.Trim().ToUpperInvariant();
            option = normalized switch
            {
                "MTGM_OP_MOVE_XYZ_OFFSET_X" or "X" => 0x01,
                "MTGM_OP_MOVE_XYZ_OFFSET_Y" or "Y" => 0x02,
                "XY" or "X,Y" or "X+Y" or "MTGM_OP_MOVE_XYZ_OFFSET_XY" => 0x03,
                _ => byte.MaxValue,
            };

            if (option != byte.MaxValue)
            {
                error = string.Empty;
                return true;
            }

            if (byte.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out option) &&
                option is >= 1 and <= 3)
            {
                error = string.Empty;
                return true;
            }

            option = 0x03;
            error = $"{model.Type}.offset_option invalid: {text}, use X/Y/XY";
            return false;
        }

        /// <summary>
        /// Inverse of the encoder; any other value is shown as its decimal number.
        /// </summary>
        private static string DecodeMoveXyzWithOffsetOption(byte option)
        {
            return option switch
            {
                0x01 => "X",
                0x02 => "Y",
                0x03 => "XY",
                _ => option.ToString(CultureInfo.InvariantCulture),
            };
        }

        /// <summary>
        /// Beyond the constant, this also matches labels that begin with "XSTATE_CLOSE " or
        /// "XSTATE_CLOSE(" and so carry trailing detail, plus a bare "STATE_CLOSE".
        /// </summary>
        private static bool IsProgramXStateCloseText(string value)
        {
            var normalized = value.Trim();
            return string.Equals(normalized, ProgramXStateCloseText, StringComparison.OrdinalIgnoreCase)
                   || normalized.StartsWith("XSTATE_CLOSE ", StringComparison.OrdinalIgnoreCase)
                   || normalized.StartsWith("XSTATE_CLOSE(", StringComparison.OrdinalIgnoreCase)
                   || string.Equals(normalized, "STATE_CLOSE", StringComparison.OrdinalIgnoreCase);
        }

        private static bool IsProgramXStateOpenText(string value)
        {
            var normalized = value.Trim();
            return string.Equals(normalized, ProgramXStateOpenText, StringComparison.OrdinalIgnoreCase)
                   || normalized.StartsWith("XSTATE_OPEN ", StringComparison.OrdinalIgnoreCase)
                   || normalized.StartsWith("XSTATE_OPEN(", StringComparison.OrdinalIgnoreCase)
                   || string.Equals(normalized, "STATE_OPEN", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// The Y checks accept the constant and the prefixed forms, but not a bare "STATE_CLOSE" or
        /// "STATE_OPEN".
        /// </summary>
        private static bool IsProgramYStateCloseText(string value)
        {
            var normalized = value.Trim();
            return string.Equals(normalized, ProgramYStateCloseText, StringComparison.OrdinalIgnoreCase)
                   || normalized.StartsWith("YSTATE_CLOSE ", StringComparison.OrdinalIgnoreCase)
                   || normalized.StartsWith("YSTATE_CLOSE(", StringComparison.OrdinalIgnoreCase);
        }

        private static bool IsProgramYStateOpenText(string value)
        {
            var normalized = value.Trim();
            return string.Equals(normalized, ProgramYStateOpenText, StringComparison.OrdinalIgnoreCase)
                   || normalized.StartsWith("YSTATE_OPEN ", StringComparison.OrdinalIgnoreCase)
                   || normalized.StartsWith("YSTATE_OPEN(", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Accepts "T0" to "T3" with either case of T. "T" alone fails the length check and "T4"
        /// fails the &lt; 4 test.
        /// </summary>
        private static bool TryParseProgramTimerId(string? text, out byte timerId)
        {
            timerId = 0;
            var normalized = (text ?? string.Empty).Trim();
            return normalized.Length >= 2
                   && (normalized[0] is 'T' or 't')
                   && byte.TryParse(
                       normalized[1..],
                       NumberStyles.Integer,
                       CultureInfo.InvariantCulture,
                       out timerId)
                   && timerId < 4;
        }

        /// <summary>
        /// Expects exactly one dot, as in "Tn.Value" or "Tn.Timeout", with parts trimmed and case
        /// ignored. Example: "t2.timeout" gives timerId 2 and timeout true; "T1" alone fails.
        /// </summary>
        private static bool TryParseProgramTimerInput(
            string? text,
            out byte timerId,
            out bool timeout)
        {
            timerId = 0;
            timeout = false;
            var parts = (text ?? string.Empty).Trim().Split('.').Select(part => part.Trim()).ToArray();
            if (parts.Length != 2 || !TryParseProgramTimerId(parts[0], out timerId))
            {
                return false;
            }

            if (string.Equals(parts[1], "Value", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            if (string.Equals(parts[1], "Timeout", StringComparison.OrdinalIgnoreCase))
            {
                timeout = true;
                return true;
            }

            return false;
        }

        /// <summary>
        /// Generic encoding runs first. Text with a Y prefix is then also checked against the
        /// current MCU's Y output count under the JUMP_IF_INPUT context. Y-prefixed text that is
        /// not a valid Y index keeps its generic encoding.
        /// </summary>
        private bool TryEncodeProgramInputIndexForCurrentHardware(
            string? text,
            out byte inputIndex,
            out string error)
        {
            if (!TryEncodeProgramInputIndex(text, out inputIndex, out error))
            {
                return false;
            }

            // Only a Y-prefixed input is a Y output; a bare number is a variable.
            return text?.Trim().StartsWith("Y", StringComparison.OrdinalIgnoreCase) != true ||
                   !TryParseProgramYOutputIndex(text.Trim(), out var yIndex) ||
                   TryValidateProgramYOutputCapability(yIndex, "JUMP_IF_INPUT", out error);
        }

        /// <summary>
        /// CanUseYOutputIndex decides whether the output exists. Example: with a limit of 16, Y20
        /// fails and the message reports Y0-Y15.
        /// </summary>
        private bool TryValidateProgramYOutputCapability(int yIndex, string context, out string error)
        {
            var yOutputLimit = GetCurrentYOutputLimit();
            if (CanUseYOutputIndex(yIndex, yOutputLimit))
            {
                error = string.Empty;
                return true;
            }

            error = $"{context} uses Y{yIndex}, but the current MCU supports only Y0-Y{yOutputLimit - 1}";
            return false;
        }
        #endregion
    }
}
