/*
 * Turns one program row into a binary record and appends it to a shared byte list, after checking
 * that row's parameters. A switch on the row's type string selects a numeric opcode and a record
 * size and decides which parameters to read. Helpers read, default and range-check each parameter,
 * then the values are written little-endian in a fixed field order. Jump rows are turned into
 * absolute targets by combining the row index, the mark-to-row table and a base offset. Any
 * failure returns false with a message in the error out parameter.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace SyneRex;

public partial class MainForm
{
    /// <summary>
    /// Encodes one row into buffer and returns true, or returns false with error set. In every
    /// shown case the size argument to AppendRecordHeader is four more than the payload bytes
    /// written after it, and every payload is a multiple of four bytes long. Some cases write the
    /// header before reading their parameters, so a false return can leave a partial record at the
    /// end of buffer. rowIndex, markRows and jumpTargetRowBase are used only by the jump cases.
    /// </summary>
    private bool TryAppendProgramOperationRecord(List<byte> buffer, ProgramOperationRowModel model, int rowIndex, int jumpTargetRowBase, IReadOnlyDictionary<string, int> markRows, out string error)
    {
        // The out parameter starts empty so that every successful path returns with an empty
        // message. Each failing helper overwrites it.
        error = string.Empty;
        // The match on model.Type is exact and case-sensitive. Several pairs of aliases share one
        // case label, and any string not listed falls to default as an error.
        switch (model.Type)
        {
            // END carries no payload, so its record is the bare header with size 4.
            case "END":
                AppendRecordHeader(buffer, 0, 4);
                return true;
            // function_id must fit in a byte. It is written first, then one zero byte and a zero
            // uint16 pad the payload to four bytes.
            case "CALL_FUNCTION":
                if (!TryGetByteParam(model, "function_id", out var functionId, out error)) return false;
                AppendRecordHeader(buffer, 40, 8);
                buffer.Add(functionId);
                buffer.Add(0);
                AppendUInt16LE(buffer, 0);
                return true;
            case "SYSTEM_INITIALIZE":
                AppendRecordHeader(buffer, 34, 4);
                return true;
            // The axis comes from the test-precision target helper. The two counts fall back to
            // default constants when they are absent, and are trimmed and parsed with the
            // invariant culture.
            case "TEST_PRECISION":
                if (!TryGetTestPrecisionTargetParam(model, out var testAxis, out error)) return false;
                // The pulse count must parse as a uint and must not be zero. For example, "0" or
                // "-5" both fail here.
                if (!uint.TryParse(GetProgramParam(model, "test_pulse_count", DefaultTestPrecisionPulseCount.ToString(CultureInfo.InvariantCulture)).Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var testPulseCount) || testPulseCount == 0u)
                {
                    error = "TEST_PRECISION.test_pulse_count invalid";
                    return false;
                }
                // test_count parses as a ushort and must be in 1 to MaxTestPrecisionCount. Values
                // above 65535 fail at parsing, before the bound is checked.
                if (!ushort.TryParse(GetProgramParam(model, "test_count", DefaultTestPrecisionCount.ToString(CultureInfo.InvariantCulture)).Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var testCount) || testCount == 0 || testCount > MaxTestPrecisionCount)
                {
                    error = $"TEST_PRECISION.test_count invalid, use 1-{MaxTestPrecisionCount}";
                    return false;
                }
                // The payload layout is axis byte, zero pad byte, uint16 count, then uint32 pulse
                // count, 8 bytes in all. Validation runs first, so a failed row leaves nothing in
                // buffer.
                AppendRecordHeader(buffer, 19, 12);
                buffer.Add(testAxis);
                buffer.Add(0);
                AppendUInt16LE(buffer, testCount);
                AppendUInt32LE(buffer, testPulseCount);
                return true;
            case "IO_WRITE":
                // The header goes in before validation. The four checks run left to right and stop
                // at the first failure. The output index must both encode and pass the Y-output
                // capability check. io_value defaults to "0".
                AppendRecordHeader(buffer, 1, 12);
                if (!TryEncodeProgramOutputIndexParam(model, "io_index", out var ioIndex, out error) ||
                    !TryValidateProgramYOutputCapability((int)ioIndex, "IO_WRITE.io_index", out error) ||
                    !TryEncodeProgramIoValueParam(model, "io_value", out var ioValue, out error, "0") ||
                    !TryGetUInt32Param(model, "delay_ms", out var ioDelayMs, out error)) return false;
                // The output index is narrowed to a byte, then the value byte and a zero uint16
                // follow, and finally the uint32 delay. The total is 8 bytes, matching size 12.
                buffer.Add((byte)ioIndex);
                buffer.Add(ioValue);
                AppendUInt16LE(buffer, 0);
                AppendUInt32LE(buffer, ioDelayMs);
                return true;
            // The whole payload is one uint32 delay in milliseconds.
            case "DELAY_MS":
                AppendRecordHeader(buffer, 2, 8);
                if (!TryGetUInt32Param(model, "delay_ms", out var delayMs, out error)) return false;
                AppendUInt32LE(buffer, delayMs);
                return true;
            case "TIMER_START":
                // Timer rows are built entirely by TryAppendTaskTimerRecord, which writes its own
                // header and fields.
                return TryAppendTaskTimerRecord(buffer, model, out error);
            // The point index is read as a plain uint32 here. The relative-point variants below go
            // through TryEncodeProgramPointIndexParam instead.
            case "MOVE_POINT_ID":
                AppendRecordHeader(buffer, 3, 12);
                if (!TryGetUInt32Param(model, "point_index", out var movePointIndex, out error) ||
                    !TryGetCompensationIdParam(model, out var moveCompensationId, out error)) return false;
                AppendUInt32LE(buffer, movePointIndex);
                AppendUInt32LE(buffer, moveCompensationId);
                return true;
            // This uses the same 12-byte layout as MOVE_POINT_ID with opcode 35. The point index
            // is produced by the point-index encoder rather than read raw.
            case "MOVE_RELATIVE_POINT":
                AppendRecordHeader(buffer, 35, 12);
                if (!TryEncodeProgramPointIndexParam(model, "point_index", out var relativePointIndex, out error) ||
                    !TryGetCompensationIdParam(model, out var relativeCompensationId, out error)) return false;
                AppendUInt32LE(buffer, relativePointIndex);
                AppendUInt32LE(buffer, relativeCompensationId);
                return true;
            // Both aliases share opcode 4 and read all four coordinates, so MOVE_XYZ still reads
            // an r value. The compensation id is the fifth uint32.
            case "MOVE_XYZ":
            case "MOVE_XYZR":
                AppendRecordHeader(buffer, 4, 24);
                if (!TryGetUInt32Param(model, "x", out var moveX, out error) ||
                    !TryGetUInt32Param(model, "y", out var moveY, out error) ||
                    !TryGetUInt32Param(model, "z", out var moveZ, out error) ||
                    !TryGetUInt32Param(model, "r", out var moveR, out error) ||
                    !TryGetCompensationIdParam(model, out var moveCompensationIdXyz, out error)) return false;
                AppendUInt32LE(buffer, moveX);
                AppendUInt32LE(buffer, moveY);
                AppendUInt32LE(buffer, moveZ);
                AppendUInt32LE(buffer, moveR);
                AppendUInt32LE(buffer, moveCompensationIdXyz);
                return true;
            // The payload is point index, ROI offset id, an option byte from
            // TryEncodeMoveXyzWithOffsetOption, then one zero byte and a zero uint16. That is 12
            // bytes, matching size 16.
            case "MOVE_XYZ_WITH_OFFSET":
                AppendRecordHeader(buffer, 25, 16);
                if (!TryGetUInt32Param(model, "point_index", out var offsetPointIndex, out error) ||
                    !TryGetOffsetIdParam(model, "roi_id", out var offsetId, out error) ||
                    !TryEncodeMoveXyzWithOffsetOption(model, out var offsetOption, out error)) return false;
                AppendUInt32LE(buffer, offsetPointIndex);
                AppendUInt32LE(buffer, offsetId);
                buffer.Add(offsetOption);
                buffer.Add(0);
                AppendUInt16LE(buffer, 0);
                return true;
            // Relative moves read signed deltas, then store them with their bit patterns unchanged
            // in uint32 slots.
            case "MOVE_RELATIVE":
                AppendRecordHeader(buffer, 5, 24);
                if (!TryGetInt32Param(model, "x", out var relativeX, out error) ||
                    !TryGetInt32Param(model, "y", out var relativeY, out error) ||
                    !TryGetInt32Param(model, "z", out var relativeZ, out error) ||
                    !TryGetInt32Param(model, "r", out var relativeR, out error) ||
                    !TryGetCompensationIdParam(model, out var relativeCompensationIdXyz, out error)) return false;
                // The unchecked cast keeps the two's-complement bits. For example, a delta of -5
                // is written as 0xFFFFFFFB, and the reader must treat the slot as signed to
                // recover -5.
                AppendUInt32LE(buffer, unchecked((uint)relativeX));
                AppendUInt32LE(buffer, unchecked((uint)relativeY));
                AppendUInt32LE(buffer, unchecked((uint)relativeZ));
                AppendUInt32LE(buffer, unchecked((uint)relativeR));
                AppendUInt32LE(buffer, relativeCompensationIdXyz);
                return true;
            // The layout is encoded point index, safe_z, then compensation id, three uint32
            // values.
            case "SAFE_MOVE_POINT":
                AppendRecordHeader(buffer, 29, 16);
                if (!TryEncodeProgramPointIndexParam(model, "point_index", out var safePointIndex, out error) ||
                    !TryGetUInt32Param(model, "safe_z", out var safeZ, out error) ||
                    !TryGetCompensationIdParam(model, out var safeCompensationId, out error)) return false;
                AppendUInt32LE(buffer, safePointIndex);
                AppendUInt32LE(buffer, safeZ);
                AppendUInt32LE(buffer, safeCompensationId);
                return true;
            // This is the relative-point form of SAFE_MOVE_POINT with opcode 36 and the same
            // three-field layout.
            case "SAFE_MOVE_RELATIVE_POINT":
                AppendRecordHeader(buffer, 36, 16);
                if (!TryEncodeProgramPointIndexParam(model, "point_index", out var safeRelativePointIndex, out error) ||
                    !TryGetUInt32Param(model, "safe_z", out var safeRelativeZ, out error) ||
                    !TryGetCompensationIdParam(model, out var safeRelativeCompensationId, out error)) return false;
                AppendUInt32LE(buffer, safeRelativePointIndex);
                AppendUInt32LE(buffer, safeRelativeZ);
                AppendUInt32LE(buffer, safeRelativeCompensationId);
                return true;
            // This has the same layout as SAFE_MOVE_POINT, except that an ROI offset id takes the
            // third slot where the compensation id would be.
            case "SAFE_MOVE_POINT_WITH_OFFSET":
                AppendRecordHeader(buffer, 32, 16);
                if (!TryEncodeProgramPointIndexParam(model, "point_index", out var safePointWithOffsetIndex, out error) ||
                    !TryGetUInt32Param(model, "safe_z", out var safePointWithOffsetZ, out error) ||
                    !TryGetOffsetIdParam(model, "roi_id", out var safePointWithOffsetId, out error)) return false;
                AppendUInt32LE(buffer, safePointWithOffsetIndex);
                AppendUInt32LE(buffer, safePointWithOffsetZ);
                AppendUInt32LE(buffer, safePointWithOffsetId);
                return true;
            case "SAFE_MOVE_XYZR":
            case "SAFE_MOVE_RELATIVE":
                // One header expression picks opcode 30 for SAFE_MOVE_XYZR and 31 for
                // SAFE_MOVE_RELATIVE. Both use size 28: four coordinates, then safe_z, then
                // compensation id.
                AppendRecordHeader(buffer, model.Type == "SAFE_MOVE_XYZR" ? (byte)30 : (byte)31, 28);
                // The absolute form reads unsigned coordinates, and the relative form reads signed
                // deltas cast unchecked. Both write four uint32 slots, so the later fields sit at
                // the same offsets.
                if (model.Type == "SAFE_MOVE_XYZR")
                {
                    if (!TryGetUInt32Param(model, "x", out var safeMoveX, out error) ||
                        !TryGetUInt32Param(model, "y", out var safeMoveY, out error) ||
                        !TryGetUInt32Param(model, "z", out var safeMoveZ, out error) ||
                        !TryGetUInt32Param(model, "r", out var safeMoveR, out error)) return false;
                    AppendUInt32LE(buffer, safeMoveX);
                    AppendUInt32LE(buffer, safeMoveY);
                    AppendUInt32LE(buffer, safeMoveZ);
                    AppendUInt32LE(buffer, safeMoveR);
                }
                else
                {
                    if (!TryGetInt32Param(model, "x", out var safeRelativeX, out error) ||
                        !TryGetInt32Param(model, "y", out var safeRelativeY, out error) ||
                        !TryGetInt32Param(model, "z", out var safeRelativeDeltaZ, out error) ||
                        !TryGetInt32Param(model, "r", out var safeRelativeR, out error)) return false;
                    AppendUInt32LE(buffer, unchecked((uint)safeRelativeX));
                    AppendUInt32LE(buffer, unchecked((uint)safeRelativeY));
                    AppendUInt32LE(buffer, unchecked((uint)safeRelativeDeltaZ));
                    AppendUInt32LE(buffer, unchecked((uint)safeRelativeR));
                }
                // safe_z and the compensation id are read only after the coordinates are written.
                // A failure here leaves header and coordinates in buffer.
                if (!TryGetUInt32Param(model, "safe_z", out var safeXyzZ, out error)) return false;
                AppendUInt32LE(buffer, safeXyzZ);
                if (!TryGetCompensationIdParam(model, out var safeXyzCompensationId, out error)) return false;
                AppendUInt32LE(buffer, safeXyzCompensationId);
                return true;
            // The axis byte comes from the reset-axis helper. The absolute pulse count is checked
            // against that axis by TryValidateAbsoluteAxisPulseCount before anything is written.
            case "MOVE_AXIS_ABSOLUTE":
                if (!TryGetResetAxisParam(model, out var absoluteAxis, out error) ||
                    !TryGetUInt32Param(model, "pulse_count", out var absolutePulses, out error) ||
                    !TryValidateAbsoluteAxisPulseCount(absoluteAxis, absolutePulses, out error)) return false;
                // The axis block is axis byte, zero byte and zero uint16, then the pulse count.
                // The compensation id is fetched after these are written.
                AppendRecordHeader(buffer, 27, 16);
                buffer.Add(absoluteAxis);
                buffer.Add(0);
                AppendUInt16LE(buffer, 0);
                AppendUInt32LE(buffer, absolutePulses);
                if (!TryGetCompensationIdParam(model, out var absoluteCompensationId, out error)) return false;
                AppendUInt32LE(buffer, absoluteCompensationId);
                return true;
            case "MOVE_AXIS_ABSOLUTE_WITH_OFFSET":
                // All four checks, including the ROI offset id, run before the header, so a failed
                // row writes nothing.
                if (!TryGetResetAxisParam(model, out var absoluteOffsetAxis, out error) ||
                    !TryGetUInt32Param(model, "pulse_count", out var absoluteOffsetPulses, out error) ||
                    !TryValidateAbsoluteAxisPulseCount(absoluteOffsetAxis, absoluteOffsetPulses, out error) ||
                    !TryGetOffsetIdParam(model, "roi_id", out var absoluteOffsetId, out error)) return false;
                AppendRecordHeader(buffer, 33, 16);
                buffer.Add(absoluteOffsetAxis);
                buffer.Add(0);
                AppendUInt16LE(buffer, 0);
                AppendUInt32LE(buffer, absoluteOffsetPulses);
                AppendUInt32LE(buffer, absoluteOffsetId);
                return true;
            case "MOVE_AXIS_RELATIVE":
                // The signed pulse count is validated per axis, then stored unchecked as a uint32,
                // the same way as the other relative deltas.
                if (!TryGetResetAxisParam(model, out var relativeAxis, out error) ||
                    !TryGetInt32Param(model, "pulse_count", out var relativePulses, out error) ||
                    !TryValidateRelativeAxisPulseCount(relativeAxis, relativePulses, out error)) return false;
                AppendRecordHeader(buffer, 28, 16);
                buffer.Add(relativeAxis);
                buffer.Add(0);
                AppendUInt16LE(buffer, 0);
                AppendUInt32LE(buffer, unchecked((uint)relativePulses));
                if (!TryGetCompensationIdParam(model, out var relativeAxisCompensationId, out error)) return false;
                AppendUInt32LE(buffer, relativeAxisCompensationId);
                return true;
            case "MOVE_AXIS_ABSOLUTE_POINT":
            case "MOVE_AXIS_RELATIVE_POINT":
                // Both point-based axis moves share this code. The type string picks opcode 37 for
                // absolute and 38 for relative, and both use the axis block followed by an encoded
                // point index.
                if (!TryGetResetAxisParam(model, out var pointAxis, out error) ||
                    !TryEncodeProgramPointIndexParam(model, "point_index", out var axisPointIndex, out error)) return false;
                AppendRecordHeader(buffer, model.Type == "MOVE_AXIS_ABSOLUTE_POINT" ? (byte)37 : (byte)38, 16);
                buffer.Add(pointAxis);
                buffer.Add(0);
                AppendUInt16LE(buffer, 0);
                AppendUInt32LE(buffer, axisPointIndex);
                if (!TryGetCompensationIdParam(model, out var axisPointCompensationId, out error)) return false;
                AppendUInt32LE(buffer, axisPointCompensationId);
                return true;
            // The record is the end point x, y, z, then the signed center offsets i and j, then a
            // direction byte padded to four bytes. direction defaults to "CW" when absent.
            case "ARC_XY":
                AppendRecordHeader(buffer, 17, 28);
                if (!TryGetUInt32Param(model, "x", out var arcX, out error) ||
                    !TryGetUInt32Param(model, "y", out var arcY, out error) ||
                    !TryGetUInt32Param(model, "z", out var arcZ, out error) ||
                    !TryGetInt32Param(model, "i", out var arcI, out error) ||
                    !TryGetInt32Param(model, "j", out var arcJ, out error) ||
                    !TryEncodeArcDirection(GetProgramParam(model, "direction", "CW"), out var arcDirection, out error)) return false;
                AppendUInt32LE(buffer, arcX);
                AppendUInt32LE(buffer, arcY);
                AppendUInt32LE(buffer, arcZ);
                AppendUInt32LE(buffer, unchecked((uint)arcI));
                AppendUInt32LE(buffer, unchecked((uint)arcJ));
                buffer.Add(arcDirection);
                buffer.Add(0);
                AppendUInt16LE(buffer, 0);
                return true;
            case "ARC_THREE_POINT_XY":
                // The start, via and end points are all read and checked by
                // TryValidateThreePointArcXyParameters before the header. The payload is the six
                // uint32 values in start, via, end order.
                if (!TryGetUInt32Param(model, "start_x", out var arc3pXys, out error) ||
                    !TryGetUInt32Param(model, "start_y", out var arc3pYys, out error) ||
                    !TryGetUInt32Param(model, "via_x", out var arc3pVxs, out error) ||
                    !TryGetUInt32Param(model, "via_y", out var arc3pVys, out error) ||
                    !TryGetUInt32Param(model, "end_x", out var arc3pXs, out error) ||
                    !TryGetUInt32Param(model, "end_y", out var arc3pYs, out error) ||
                    !TryValidateThreePointArcXyParameters(arc3pXys, arc3pYys, arc3pVxs, arc3pVys, arc3pXs, arc3pYs, out error)) return false;
                AppendRecordHeader(buffer, 44, 28);
                AppendUInt32LE(buffer, arc3pXys);
                AppendUInt32LE(buffer, arc3pYys);
                AppendUInt32LE(buffer, arc3pVxs);
                AppendUInt32LE(buffer, arc3pVys);
                AppendUInt32LE(buffer, arc3pXs);
                AppendUInt32LE(buffer, arc3pYs);
                return true;
            case "CIRCLE_XY":
                // The radius and center are validated together before writing. The payload is
                // center x, center y, radius and a padded direction byte, 16 bytes in all.
                if (!TryGetUInt32Param(model, "center_x", out var circleCenterX, out error) ||
                    !TryGetUInt32Param(model, "center_y", out var circleCenterY, out error) ||
                    !TryGetUInt32Param(model, "radius", out var circleRadius, out error) ||
                    !TryEncodeArcDirection(GetProgramParam(model, "direction", "CW"), out var circleDirection, out error) ||
                    !TryValidateCircleXyParameters(circleCenterX, circleCenterY, circleRadius, out error)) return false;
                AppendRecordHeader(buffer, 45, 20);
                AppendUInt32LE(buffer, circleCenterX);
                AppendUInt32LE(buffer, circleCenterY);
                AppendUInt32LE(buffer, circleRadius);
                buffer.Add(circleDirection);
                buffer.Add(0);
                AppendUInt16LE(buffer, 0);
                return true;
            case "ELLIPSE_XY":
                // i and j are the signed offsets from the current position to the ellipse center.
                // The rotation is in thousandths of a degree, so 90000 means 90°.
                AppendRecordHeader(buffer, 26, 32);
                if (!TryGetUInt32Param(model, "z", out var ellipseZ, out error) ||
                    !TryGetInt32Param(model, "i", out var ellipseCenterOffsetX, out error) ||
                    !TryGetInt32Param(model, "j", out var ellipseCenterOffsetY, out error) ||
                    !TryGetUInt32Param(model, "major_radius", out var ellipseMajorRadius, out error) ||
                    !TryGetUInt32Param(model, "minor_radius", out var ellipseMinorRadius, out error) ||
                    !TryGetInt32Param(model, "rotation_angle_x1000", out var ellipseRotationAngle, out error) ||
                    !TryEncodeArcDirection(GetProgramParam(model, "direction", "CW"), out var ellipseDirection, out error)) return false;
                // Requires major_radius >= minor_radius > 0. For example, major 500 with minor 800
                // is rejected here before the finer limits below.
                if (ellipseMajorRadius == 0 || ellipseMinorRadius == 0 || ellipseMajorRadius < ellipseMinorRadius)
                {
                    error = "ELLIPSE_XY requires major_radius >= minor_radius > 0";
                    return false;
                }
                if (ellipseMinorRadius < MinEllipseMinorRadiusSteps)
                {
                    error = LocalText(
                        $"ELLIPSE_XY 短半轴不能小于 {MinEllipseMinorRadiusSteps} pulse",
                        $"ELLIPSE_XY minor_radius cannot be less than {MinEllipseMinorRadiusSteps} pulses");
                    return false;
                }
                if (ellipseMajorRadius > MaxEllipseRadiusSteps)
                {
                    error = LocalText(
                        $"ELLIPSE_XY 长半轴不能超过 {MaxEllipseRadiusSteps} pulse",
                        $"ELLIPSE_XY major_radius cannot exceed {MaxEllipseRadiusSteps} pulses");
                    return false;
                }
                // The product is taken in ulong so that a large minor radius times the ratio
                // cannot wrap around in uint arithmetic. Wrapping would let an out-of-ratio
                // ellipse pass.
                if (ellipseMajorRadius > ellipseMinorRadius * (ulong)MaxEllipseAxisRatio)
                {
                    error = LocalText(
                        $"ELLIPSE_XY 长短半轴比例不能超过 {MaxEllipseAxisRatio}:1",
                        $"ELLIPSE_XY major/minor radius ratio cannot exceed {MaxEllipseAxisRatio}:1");
                    return false;
                }
                // The angle is limited to ±360000, which is one full turn in either direction at
                // the thousandths-of-a-degree scale.
                if (ellipseRotationAngle < -360000 || ellipseRotationAngle > 360000)
                {
                    error = "ELLIPSE_XY.rotation_angle_x1000 must be between -360000 + 360000";
                    return false;
                }
                {
                    // The start point relative to the center is (-i, -j). It is rotated by -theta
                    // into the ellipse's own axes, where it should satisfy xr²/a² + yr²/b² = 1.
                    var theta = ellipseRotationAngle / 1000.0 * Math.PI / 180.0d;
                    var cosTheta = Math.Cos(theta);
                    var sinTheta = Math.Sin(theta);
                    var dx = -(double)ellipseCenterOffsetX;
                    var dy = -(double)ellipseCenterOffsetY;
                    var xr = cosTheta * dx + sinTheta * dy;
                    var yr = -sinTheta * dx + cosTheta * dy;
                    var normalizedRadius = xr * xr / ((double)ellipseMajorRadius * ellipseMajorRadius) +
                                           yr * yr / ((double)ellipseMinorRadius * ellipseMinorRadius);
                    // The tolerance is the larger of 0.002 and 3/minor. Example: rotation 0, i =
                    // -1000, j = 0, major 1000, minor 500 gives xr = 1000, yr = 0 and a value of
                    // exactly 1. The tolerance there is 0.006, so the row passes.
                    var tolerance = Math.Max(0.002d, 3.0d / ellipseMinorRadius);
                    if (Math.Abs(normalizedRadius - 1.0d) > tolerance)
                    {
                        error = LocalText(
                            "ELLIPSE_XY 当前起点不在指定椭圆上，请检查圆心偏移、长短半轴和旋转角度",
                            "ELLIPSE_XY start point is not on the specified ellipse; check center offsets, radii, + rotation");
                        return false;
                    }
                }
                AppendUInt32LE(buffer, ellipseZ);
                AppendUInt32LE(buffer, unchecked((uint)ellipseCenterOffsetX));
                AppendUInt32LE(buffer, unchecked((uint)ellipseCenterOffsetY));
                AppendUInt32LE(buffer, ellipseMajorRadius);
                AppendUInt32LE(buffer, ellipseMinorRadius);
                // The signed center offsets and the rotation are stored unchecked. The direction
                // byte and its padding end the 28-byte payload.
                AppendUInt32LE(buffer, unchecked((uint)ellipseRotationAngle));
                buffer.Add(ellipseDirection);
                buffer.Add(0);
                AppendUInt16LE(buffer, 0);
                return true;
            case "HOME":
                // The mask and the multi-axis home parameter are each one byte. A zero uint16 pads
                // them to four bytes.
                AppendRecordHeader(buffer, 46, 8);
                if (!TryGetHomeAxisMask(model, out var homeAxisMask, out error) ||
                    !TryGetMultiAxisHomeParameter(model, out var multiAxisHomeParameter, out error)) return false;
                // Only the low four bits, one per axis, may be set, and at least one is required.
                // For example, 0b0101 (5) selects the first and third axes, while 0 or 16 fail.
                if (homeAxisMask == 0 || homeAxisMask > 0b1111)
                {
                    error = "HOME.axis_mask must select XYZR axes.";
                    return false;
                }
                buffer.Add(homeAxisMask);
                buffer.Add(multiAxisHomeParameter);
                AppendUInt16LE(buffer, 0);
                return true;
            case "RESET_AXIS":
                // TryGetHomeModeParam is given 1 as its second argument. The payload is the axis
                // byte, the mode byte and a zero uint16.
                AppendRecordHeader(buffer, 47, 8);
                if (!TryGetResetAxisParam(model, out var resetAxis, out error) ||
                    !TryGetHomeModeParam(model, 1, out var resetMode, out error)) return false;
                buffer.Add(resetAxis);
                buffer.Add(resetMode);
                AppendUInt16LE(buffer, 0);
                return true;
            case "SET_MOTION_PROFILE":
                {
                    // Each of the six parameters gets its own mask bit, 1u << index: start_rate_hz
                    // is bit 0 (1) and pause_decel_steps_s2 is bit 5 (32). The helper updates both
                    // masks through ref and fills the matching value slot.
                    uint motionOverrideMask = 0;
                    uint motionExplicitMask = 0;
                    var motionValues = new uint[6];
                    string[] motionNames = { "start_rate_hz", "line_rate_hz", "line_accel_steps_s2", "arc_rate_hz", "arc_accel_steps_s2", "pause_decel_steps_s2" };
                    for (var motionIndex = 0; motionIndex < motionNames.Length; motionIndex++)
                    {
                        if (!TryGetDefaultableUInt32Param(model, motionNames[motionIndex], 1u << motionIndex, ref motionOverrideMask, ref motionExplicitMask, out motionValues[motionIndex], out error)) return false;
                    }
                    // The payload is override mask, explicit mask, then the six values in the
                    // order of motionNames, 32 bytes in all.
                    AppendRecordHeader(buffer, 7, 36);
                    AppendUInt32LE(buffer, motionOverrideMask);
                    AppendUInt32LE(buffer, motionExplicitMask);
                    foreach (var motionValue in motionValues) AppendUInt32LE(buffer, motionValue);
                    return true;
                }
            case "SET_HOME_PROFILE":
                // The axis is read before any profile value, so a bad axis fails before the loop
                // runs.
                if (!TryGetResetAxisParam(model, out var homeProfileAxis, out error)) return false;
                uint homeOverrideMask = 0;
                uint homeExplicitMask = 0;
                var homeValues = new uint[5];
                string[] homeNames = { "stage1_rate_hz", "stage2_rate_hz", "stage3_rate_hz", "release_pulses", "max_travel_pulses" };
                for (var homeIndex = 0; homeIndex < homeNames.Length; homeIndex++)
                {
                    // This call passes homeExplicitMask in the position where the other profile
                    // cases pass their override mask, and homeOverrideMask where they pass the
                    // explicit mask.
                    if (!TryGetDefaultableUInt32Param(model, homeNames[homeIndex], 1u << homeIndex, ref homeExplicitMask, ref homeOverrideMask, out homeValues[homeIndex], out error)) return false;
                }
                // Only speeds whose bit is set in homeOverrideMask are range-checked. Each must
                // lie in 1 to ProgramHomeMaxSpeedHz, and a zero or too-large speed outside the
                // mask is not checked here.
                if ((homeOverrideMask & (1u << 0)) != 0 || (homeOverrideMask & (1u << 1)) != 0 || (homeOverrideMask & (1u << 2)) != 0)
                {
                    if (homeValues.Take(3).Where((v, i) => ((homeOverrideMask & (1u << i)) != 0)).Any(v => v == 0 || v > ProgramHomeMaxSpeedHz))
                    {
                        error = LocalText("回零速度必须在 1-64000 Hz 之间", "Homing speed must be 1-64000 Hz.");
                        return false;
                    }
                }
                // When their bits are set, release pulses may be 0 to 65535, and max travel must
                // be 1 to 65535.
                if (((homeOverrideMask & (1u << 3)) != 0 && homeValues[3] > 65535u) ||
                    ((homeOverrideMask & (1u << 4)) != 0 && (homeValues[4] == 0u || homeValues[4] > 65535u)))
                {
                    error = LocalText("释放脉冲或最大行程超出范围", "Release pulses or maximum travel is out of range.");
                    return false;
                }
                // The axis byte, then the two mask bytes in explicit-then-override order, then a
                // zero pad byte form 4 bytes. The five uint32 values follow, for 28 bytes in total
                // with the header.
                AppendRecordHeader(buffer, 48, 28);
                buffer.Add(homeProfileAxis);
                buffer.Add((byte)homeExplicitMask);
                buffer.Add((byte)homeOverrideMask);
                buffer.Add(0);
                foreach (var homeValue in homeValues) AppendUInt32LE(buffer, homeValue);
                return true;
            case "SET_AXIS_RATE_LIMIT":
                // Per-axis rate limits use the same mask and value scheme as the motion profile.
                // Bits 0 to 3 stand for x, y, z and r.
                uint xyzOverrideMask = 0;
                uint xyzExplicitMask = 0;
                var xyzValues = new uint[4];
                string[] xyzNames = { "x_rate_hz", "y_rate_hz", "z_rate_hz", "r_rate_hz" };
                for (var xyzIndex = 0; xyzIndex < xyzNames.Length; xyzIndex++)
                {
                    if (!TryGetDefaultableUInt32Param(model, xyzNames[xyzIndex], 1u << xyzIndex, ref xyzOverrideMask, ref xyzExplicitMask, out xyzValues[xyzIndex], out error)) return false;
                }
                AppendRecordHeader(buffer, 49, 28);
                AppendUInt32LE(buffer, xyzOverrideMask);
                AppendUInt32LE(buffer, xyzExplicitMask);
                foreach (var xyzValue in xyzValues) AppendUInt32LE(buffer, xyzValue);
                return true;
            case "RESTORE_TASK_DEFAULTS":
                AppendRecordHeader(buffer, 50, 8);
                {
                    // The group name is trimmed and upper-cased, so "motion" matches. ALL maps to
                    // 15, which is the four single-group bits 1, 2, 4 and 8 combined.
                    var resetGroup = GetProgramParam(model, "group", "ALL").Trim().ToUpperInvariant();
                    var resetMask = resetGroup switch
                    {
                        "MOTION" => 1u,
                        "HOME" => 2u,
                        "AXIS_LIMITS" => 4u,
                        "MOTOR" => 8u,
                        "ALL" => 15u,
                        _ => 0U
                    };
                    // A mask of 0 means the name matched no group. The header is already in buffer
                    // at this point.
                    if (resetMask == 0)
                    {
                        error = "RESTORE_TASK_DEFAULTS.group invalid: " + resetGroup;
                        return false;
                    }
                    AppendUInt32LE(buffer, resetMask);
                }
                return true;
            case "REQUEST_ROI_OFFSET":
                // The payload is only the ROI offset id, after it passes TryGetOffsetIdParam.
                AppendRecordHeader(buffer, 8, 8);
                if (!TryGetOffsetIdParam(model, "roi_id", out var requestRoiId, out error)) return false;
                AppendUInt32LE(buffer, requestRoiId);
                return true;
            case "OFFSET_COMPENSATION":
                // The payload is the ROI offset id followed by an axis byte padded to four bytes.
                AppendRecordHeader(buffer, 21, 12);
                if (!TryGetOffsetIdParam(model, "roi_id", out var compensationRoiId, out error) ||
                    !TryGetResetAxisParam(model, out var compensationAxis, out error)) return false;
                AppendUInt32LE(buffer, compensationRoiId);
                buffer.Add(compensationAxis);
                buffer.Add(0);
                AppendUInt16LE(buffer, 0);
                return true;
            case "PICK":
            case "PLACE":
                // PICK and PLACE differ only in opcode (22 or 23) and in the default io_value,
                // which is "0" for PICK and "1" for PLACE. Nothing is written until every check
                // passes.
                if (!TryEncodeProgramPointIndexParam(model, "point_index", out var pickPointIndex, out error) ||
                    !TryGetUInt32Param(model, "safe_z", out var pickSafeZ, out error) ||
                    !TryEncodeProgramOutputIndexParam(model, "io_index", out var pickIoIndex, out error) ||
                    !TryEncodeProgramIoValueParam(model, "io_value", out var pickIoValue, out error, model.Type == "PICK" ? "0" : "1") ||
                    !TryGetUInt32Param(model, "io_delay_ms", out var pickIoDelayMs, out error)) return false;
                // Output indexes above 31 are rejected before the Y-output capability check runs.
                if (pickIoIndex >= 32)
                {
                    error = "io_index must be 0-31";
                    return false;
                }
                if (!TryValidateProgramYOutputCapability((int)pickIoIndex, model.Type + ".io_index", out error)) return false;
                AppendPickOrPlaceRecord(buffer, model.Type == "PICK" ? (byte)22 : (byte)23, pickPointIndex, pickSafeZ, pickIoIndex, pickIoValue, pickIoDelayMs);
                return true;
            case "JUMP":
                // The resolved row is shifted by jumpTargetRowBase. For example, target row 3 with
                // base 10 writes 13.
                AppendRecordHeader(buffer, 9, 8);
                if (!TryResolveProgramJumpTargetRow(model, rowIndex, markRows, out var jumpTargetRow, out error)) return false;
                AppendUInt32LE(buffer, jumpTargetRow + (uint)jumpTargetRowBase);
                return true;
            case "WAIT_FOR_SIGNAL":
                // Signal-wait rows are built entirely by TryAppendSignalWaitRecord.
                return TryAppendSignalWaitRecord(buffer, model, out error);
            case "JUMP_IF_INPUT":
                AppendRecordHeader(buffer, 10, 16);
                // The input defaults to X0 and the condition to "=". The right-hand operand comes
                // back as a tag, a variable index and an immediate value, and all three are
                // written whatever the tag is.
                if (!TryEncodeProgramInputIndexForCurrentHardware(GetProgramParam(model, "input_index", "X0"), out var jumpInputIndex, out error) ||
                    !TryEncodeProgramCompareSource(model, out var jumpRightTag, out var jumpRightVarIndex, out var jumpRightImmediate, out error) ||
                    !TryEncodeProgramCondition(GetProgramParam(model, "condition", "="), out var jumpCondition, out error) ||
                    !TryResolveProgramJumpTargetRow(model, rowIndex, markRows, out var jumpIfTargetRow, out error)) return false;
                // uint.MaxValue is kept unchanged instead of being shifted by the base. Adding the
                // base to it would wrap it around to a small row number.
                if (jumpIfTargetRow != uint.MaxValue)
                {
                    jumpIfTargetRow += (uint)jumpTargetRowBase;
                }
                // The payload is four bytes (input, operand tag, condition, variable index), then
                // the immediate value and the target row, 12 bytes in all.
                buffer.Add(jumpInputIndex);
                buffer.Add(jumpRightTag);
                buffer.Add(jumpCondition);
                buffer.Add(jumpRightVarIndex);
                AppendUInt32LE(buffer, jumpRightImmediate);
                AppendUInt32LE(buffer, jumpIfTargetRow);
                return true;
            case "SET_VAR":
                AppendRecordHeader(buffer, 11, 12);
                // value is read as a uint32 regardless of the assignment mode.
                if (!TryGetProgramVariableParam(model, "variable_index", out var varIndex, out error) ||
                    !TryEncodeVarAssignMode(GetProgramParam(model, "assign_mode", "="), out var varAssignMode, out error) ||
                    !TryGetUInt32Param(model, "value", out var varValue, out error)) return false;
                // System count variables always get assignment mode 1, whatever the row asked for.
                // The motion-mode variable cannot be set from a task at all.
                if (IsProgramSystemCountVariable(varIndex))
                {
                    varAssignMode = 1;
                }
                else if (varIndex == ProgramMotionModeVariableIndex)
                {
                    error = T("ProgramVariable.MotionMode.TaskReadOnly");
                    return false;
                }
                buffer.Add(varIndex);
                buffer.Add(varAssignMode);
                AppendUInt16LE(buffer, 0);
                AppendUInt32LE(buffer, varValue);
                return true;
            case "RUN_MOTOR":
            case "MOTOR_RUN":
                // Both aliases use opcode 12. The motor index is validated before the run mode is
                // read, and run_mode defaults to the continuous mode constant.
                AppendRecordHeader(buffer, 12, 16);
                if (!TryGetByteParam(model, "motor_index", out var motorRunIndex, out error)) return false;
                if (!TryValidateProgramMotorIndex(motorRunIndex, "RUN_MOTOR", out error)) return false;
                var motorRunMode = NormalizeProgramRunMotorMode(GetProgramParam(model, "run_mode", ProgramRunMotorModeContinuous));
                var motorRunPulseCount = 0u;
                // pulse_count is read only in fixed-pulse mode, where it must be above zero. In
                // other modes it stays 0 in the record.
                if (IsProgramRunMotorFixedPulseMode(motorRunMode))
                {
                    if (!TryGetUInt32Param(model, "pulse_count", out motorRunPulseCount, out error) ||
                        motorRunPulseCount == 0)
                    {
                        error = "RUN_MOTOR 固定脉冲模式 pulse_count 必须大于 0";
                        return false;
                    }
                }
                if (!TryGetUInt32Param(model, "acceleration_steps_s2", out var motorRunAccelerationStepsS2, out error)) return false;
                buffer.Add(motorRunIndex);
                // The mode byte is 1 for fixed-pulse mode and 0 for any other mode. A zero uint16
                // pad, the pulse count and the acceleration follow.
                buffer.Add(IsProgramRunMotorFixedPulseMode(motorRunMode) ? (byte)1 : (byte)0);
                AppendUInt16LE(buffer, 0);
                AppendUInt32LE(buffer, motorRunPulseCount);
                AppendUInt32LE(buffer, motorRunAccelerationStepsS2);
                return true;
            case "SET_MOTOR_SPEED":
                AppendRecordHeader(buffer, 24, 12);
                if (!TryGetByteParam(model, "motor_index", out var motorSpeedIndex, out error)) return false;
                if (!TryValidateProgramMotorIndex(motorSpeedIndex, "SET_MOTOR_SPEED", out error)) return false;
                uint motorSpeedOverrideMask = 0;
                uint motorSpeedExplicitMask = 0;
                // speed_hz uses bit 1 in both masks. The range 1 to ProgramRunMotorMaxSpeedHz is
                // enforced only when the explicit bit comes back set.
                if (!TryGetDefaultableUInt32Param(model, "speed_hz", 1u, ref motorSpeedOverrideMask, ref motorSpeedExplicitMask, out var motorSpeedHz, out error)) return false;
                if ((motorSpeedExplicitMask & 1u) != 0 && (motorSpeedHz == 0 || motorSpeedHz > ProgramRunMotorMaxSpeedHz))
                {
                    error = $"SET_MOTOR_SPEED speed_hz 必须在 1-{ProgramRunMotorMaxSpeedHz} 之间";
                    return false;
                }
                // Motor index, override mask byte, explicit mask byte and a zero byte come first,
                // then the uint32 speed.
                buffer.Add(motorSpeedIndex);
                buffer.Add((byte)motorSpeedOverrideMask);
                buffer.Add((byte)motorSpeedExplicitMask);
                buffer.Add(0);
                AppendUInt32LE(buffer, motorSpeedHz);
                return true;
            case "STOP_MOTOR":
            case "MOTOR_STOP":
                AppendRecordHeader(buffer, 13, 12);
                // Both aliases use opcode 13. The payload is the motor byte padded to four bytes,
                // then the deceleration as a uint32.
                if (!TryGetByteParam(model, "motor_index", out var motorStopIndex, out error)) return false;
                if (!TryValidateProgramMotorIndex(motorStopIndex, "STOP_MOTOR", out error)) return false;
                if (!TryGetUInt32Param(model, "deceleration_steps_s2", out var motorStopDecelerationStepsS2, out error)) return false;
                buffer.Add(motorStopIndex);
                buffer.Add(0);
                AppendUInt16LE(buffer, 0);
                AppendUInt32LE(buffer, motorStopDecelerationStepsS2);
                return true;
            case "SET_MOTOR_DIRECTION":
                AppendRecordHeader(buffer, 14, 8);
                if (!TryGetByteParam(model, "motor_index", out var motorDirectionIndex, out error) ||
                    !TryGetByteParam(model, "direction", out var motorDirection, out error)) return false;
                if (!TryValidateProgramMotorIndex(motorDirectionIndex, "SET_MOTOR_DIRECTION", out error)) return false;
                // Only 0 and 1 are accepted. The motor index is validated before this check,
                // although both parameters were read together.
                if (motorDirection > 1)
                {
                    error = "SET_MOTOR_DIRECTION direction 必须为 0 或 1";
                    return false;
                }
                buffer.Add(motorDirectionIndex);
                buffer.Add(motorDirection);
                AppendUInt16LE(buffer, 0);
                return true;
            case "RUN_INDEXER":
            case "INDEXER_RUN":
                AppendRecordHeader(buffer, 15, 8);
                // Both aliases use opcode 15. The target defaults to M0, and this case sets the
                // error message itself because the encoder returns no message.
                if (!TryEncodeProgramIndexerTarget(GetProgramParam(model, "target", "M0"), out var indexerTargetType, out var indexerTargetIndex))
                {
                    error = $"RUN_INDEXER target invalid, use M0-M7 or Y0-Y{31}";
                    return false;
                }
                // Only target type 1 goes through the Y-output capability check.
                if (indexerTargetType == 1 && !TryValidateProgramYOutputCapability(indexerTargetIndex, "RUN_INDEXER.target", out error)) return false;
                if (!TryParseProgramXInputIndex(GetProgramParam(model, "input_index", "X0"), out var indexerInputIndex))
                {
                    error = "RUN_INDEXER input_index invalid, use X0-X39";
                    return false;
                }
                // The whole payload is four bytes: target type, target index, input index and a
                // zero pad.
                buffer.Add(indexerTargetType);
                buffer.Add(indexerTargetIndex);
                buffer.Add(indexerInputIndex);
                buffer.Add(0);
                return true;
            default:
                // Unknown types fail without writing anything, because the header is appended
                // inside each case.
                error = "unsupported op type: " + model.Type;
                return false;
        }

    }
}
