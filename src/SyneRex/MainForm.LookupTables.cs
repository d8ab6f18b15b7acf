/*
 * Holds the main form's static lookup data and no methods: ordinal sets of control names and
 * operation codes for membership tests, ordered field-name lists for the two motion configuration
 * modes, wire-index tables for the physical buttons, status colours, two JSON serializer option
 * sets and the bilingual UI text tables. Every member is static readonly, so each is built once by
 * the type's static initialization, and an exception in any initializer would surface as a
 * TypeInitializationException that makes the whole form type unusable. The case-insensitive
 * display-name map folds Chinese, English and legacy names into one upper-case code; for example
 * "delay (ms)" and "定时器" both give DELAY_MS. That code is the form used by the Ordinal operation
 * sets, the catalog array and the ProgramOp.<code> text keys.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Collections;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.IO.Ports;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Runtime.ConstrainedExecution;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Data.Sqlite;
using OpenCvSharp;

namespace SyneRex
{
    public partial class MainForm : Form
    {
        /// <summary>
        /// An ordinal set of 33 control names. A lookup succeeds only for a string equal to an
        /// entry character for character, including case, so a control name that drifts from this
        /// list silently drops out of the set. The set holds names rather than Button references,
        /// so it can be built statically before any control exists. Contains is a hash lookup and
        /// stays constant time as entries are added. A duplicate name in the source array would be
        /// collapsed by the HashSet constructor rather than throw.
        /// </summary>
        private static readonly HashSet<string> SerialConnectionRequiredButtons =
            new(new[]
            {
                "btnRunToSelectedRoi",
                "btnProgramMoveToSelectedPoint",
                "btnProgramRunReset",
                "btnProgramPointReadFromMcu",
                "btnProgramPointDownloadToMcu",
                "btnProgramReadFromMcu",
                "btnProgramDownloadToMcu",
                "btnProgramReadAllFromMcu",
                "btnProgramSaveToFile",
                "btnProgramUsageStatFromMcu",
                "btnGlobalVariablesRead",
                "btnGlobalVariableWrite",
                "btnGlobalVariablesClear",
                "btnProgramRunSingleStep",
                "btnProgramRunStopPrimary",
                "btnSystemStart",
                "btnSystemStop",
                "btnSystemStopCompat",
                "btnSystemPause",
                "btnSystemPauseCompat",
                "btnSystemReset",
                "btnOperationResetCount",
                "btnOperationRun",
                "btnOperationSingleRun",
                "btnOperationStop",
                "btnOperationPause",
                "btnOperationResume",
                "btnOperationSystemReset",
                "btnOperationSystemReinitialize",
                "btnOperationEmergencyInitialize",
                "btnOperationRunPauseResume",
                "btnOperationPauseResume",
                "btnOperationEmergencyReset"
            }, StringComparer.Ordinal);

        /// <summary>
        /// These are shared options for configuration templates. IncludeFields makes
        /// System.Text.Json read and write public fields, which it skips by default.
        /// PropertyNameCaseInsensitive lets a JSON key such as "startratehz" bind to a member named
        /// StartRateHz, and it affects only deserialization. Keeping one static instance lets the
        /// serializer reuse its cached type metadata. After the first serialize or deserialize call
        /// the instance becomes read-only, and setting any property on it afterwards throws
        /// InvalidOperationException.
        /// </summary>
        private static readonly JsonSerializerOptions ConfigurationTemplateJsonOptions = new()
        {
            IncludeFields = true,
            PropertyNameCaseInsensitive = true
        };

        /// <summary>
        /// These eleven names cover the settings common to both modes. CncInterpolationEnabled is
        /// the one name that also heads InterpolationMotionTemplateFields and
        /// NonInterpolationMotionTemplateFields, so the mode flag is present in all three lists.
        /// The entries are plain strings and are not checked against any member at compile time. A
        /// renamed configuration member therefore leaves a stale name here without a build error.
        /// </summary>
        private static readonly string[] CommonMotionTemplateFields =
        {
            "CncInterpolationEnabled",
            "ProtocolPort",
            "TracePort",
            "PhysicalRunResumeEnabled",
            "PhysicalRunResumeInput",
            "PhysicalPauseEnabled",
            "PhysicalPauseInput",
            "PhysicalEmergencyResetEnabled",
            "PhysicalEmergencyResetInput",
            "PhysicalButtonInputs",
            "PhysicalButtonTypes"
        };

        /// <summary>
        /// This list has forty-two names, the largest of the three. Per-axis values follow the same
        /// X, Y, Z, R order in every group (HomeInit, RunEnd, AxisMax, AxisMaxRate), matching
        /// YDirectionAxisNames. An array keeps its order, so inserting a name shifts the index of
        /// every name after it. readonly stops only reassignment of the field; a write such as
        /// InterpolationMotionTemplateFields[0] = "..." would still succeed and change the list for
        /// every MainForm instance.
        /// </summary>
        private static readonly string[] InterpolationMotionTemplateFields =
        {
            "CncInterpolationEnabled",
            "StartRateHz",
            "EndRateHz",
            "AccelerationStepsPerS2",
            "PauseDecelerationStepsPerS2",
            "HomeSearchRateHz",
            "HomeBackoffRateHz",
            "HomeLatchRateHz",
            "AxisHomeStageRateHz",
            "HomeResetOrder",
            "AxisHomeBackoffPulses",
            "HomeInitEnabled",
            "HomeInitX",
            "HomeInitY",
            "HomeInitZ",
            "HomeInitR",
            "RunEndEnabled",
            "RunEndX",
            "RunEndY",
            "RunEndZ",
            "RunEndR",
            "AxisMaxX",
            "AxisMaxY",
            "AxisMaxZ",
            "AxisMaxR",
            "VisionEnabled",
            "ArcAccelerationStepsPerS2",
            "ArcMaxRateHz",
            "AxisMaxRateX",
            "AxisMaxRateY",
            "AxisMaxRateZ",
            "AxisMaxRateR",
            "RAxisEnabled",
            "RAxisLimitEnabled",
            "AutoMultiAxisResetAfterSystemReset",
            "PulseEquivalentNm",
            "RAnglePulseEquivalentX1000",
            "MultiAxisAuxMotorDefaultRateHz",
            "MultiAxisAuxMotorHomeEnabled",
            "MultiAxisAuxMotorHomeRateHz",
            "MultiAxisAuxMotorHomeMaxTravel",
            "MultiAxisAuxMotorPostResetPosition"
        };

        /// <summary>
        /// These thirteen names are the mode flag, eight per-motor default rates numbered Motor0 to
        /// Motor7, and four motor homing settings. Only CncInterpolationEnabled is shared with the
        /// interpolation list. The homing names here carry no MultiAxisAux prefix, while the
        /// interpolation list has its own MultiAxisAuxMotorHome* and
        /// MultiAxisAuxMotorPostResetPosition names, so the two modes' homing values are separate
        /// entries, not one shared set.
        /// </summary>
        private static readonly string[] NonInterpolationMotionTemplateFields =
        {
            "CncInterpolationEnabled",
            "Motor0DefaultRateHz",
            "Motor1DefaultRateHz",
            "Motor2DefaultRateHz",
            "Motor3DefaultRateHz",
            "Motor4DefaultRateHz",
            "Motor5DefaultRateHz",
            "Motor6DefaultRateHz",
            "Motor7DefaultRateHz",
            "MotorHomeEnabled",
            "MotorHomeRateHz",
            "MotorHomeMaxTravel",
            "MotorPostResetPosition"
        };

        /// <summary>
        /// These are the axis letters in X, Y, Z, R order, with valid indices 0 to 3. Passing "Z"
        /// to the Io.AxisDirectionPlus format gives "Z direction +" from the English table and
        /// "Z轴方向+" from the Chinese one, where the format puts no space before 轴.
        /// </summary>
        private static readonly string[] YDirectionAxisNames = { "X", "Y", "Z", "R" };

        // Windows 完成登录后再等待一段短时间才自动检查，避免开机首屏和网络恢复竞争资源。
        private static readonly TimeSpan AutomaticUpdateCheckDelay = TimeSpan.FromSeconds(15);

        /// <summary>
        /// The interval is twenty-four hours, which is 5,760 times the 15-second start delay.
        /// TimeSpan.FromHours(24) equals TimeSpan.FromDays(1), or 864,000,000,000 ticks, so the two
        /// values can be compared or added directly as TimeSpans.
        /// </summary>
        private static readonly TimeSpan AutomaticUpdateCheckInterval = TimeSpan.FromHours(24);

        /// <summary>
        /// Red marks an active I/O point. Color.Red is a named known colour, and Color equality
        /// also compares that named state. As a result, Color.FromArgb(255, 0, 0) is not Equal to
        /// this field even though the ARGB values match. Compare ToArgb() results when matching a
        /// colour read back from a control against it.
        /// </summary>
        private static readonly Color IoActiveColor = Color.Red;
        /// <summary>
        /// SystemColors.GrayText is a known system colour, so its ARGB value comes from the Windows
        /// colour setting rather than being fixed in code. It can differ between machines, themes
        /// or high-contrast mode.
        /// </summary>
        private static readonly Color IoInactiveColor = SystemColors.GrayText;

        /// <summary>
        /// These are byte-backed port codes in which several names share a value. The five Uart
        /// names are aliases of the first five members, so MtgmCommPort.Uart3 == MtgmCommPort.Ttl
        /// is true and both reach the same CommPortCustomNames entry. Because of the aliases,
        /// ToString on a value may return either of its names. Store or compare the numeric value
        /// rather than the name text.
        /// </summary>
        private enum MtgmCommPort : byte
        {
            /// <summary>
            /// Clear has value 0. It is also the default of any MtgmCommPort field or array element
            /// that is never assigned.
            /// </summary>
            Clear = 0,
            /// <summary>
            /// Value 1 is shown as RS485-1; its alias Uart2 reaches the same dictionary entry.
            /// </summary>
            Rs485_1 = 1,
            /// <summary>
            /// Value 2 is named TTL in CommPortCustomNames and is aliased as Uart3.
            /// </summary>
            Ttl = 2,
            /// <summary>
            /// Rs485_2 is 4, while Ttl2, declared after it, is 3, so declaration order is not
            /// numeric order. Sorted by value, the members run Clear 0, Rs485_1 1, Ttl 2, Ttl2 3,
            /// Rs485_2 4, and a cast such as (MtgmCommPort)4 yields Rs485_2.
            /// </summary>
            Rs485_2 = 4,
            /// <summary>
            /// Value 3 casts to this member, whose alias is Uart5. Its CommPortCustomNames entry is
            /// "RS232-1", not the member name.
            /// </summary>
            Ttl2 = 3,
            /// <summary>
            /// Uart1 through Uart5 add no new values. Uart4 aliases Rs485_2 and Uart5 aliases Ttl2,
            /// so the Uart numbering does not track the numeric codes: Uart4 is 4 but Uart5 is 3.
            /// </summary>
            Uart1 = Clear,
            Uart2 = Rs485_1,
            Uart3 = Ttl,
            Uart4 = Rs485_2,
            /// <summary>
            /// The defined values are 0 to 4, so Enum.IsDefined rejects 5 and above. A byte of 5 or
            /// more still casts to an unnamed MtgmCommPort with no entry in CommPortCustomNames,
            /// and the dictionary indexer would throw KeyNotFoundException for it, whereas
            /// TryGetValue returns false.
            /// </summary>
            Uart5 = Ttl2
        }

        // UART names follow the MTGM v3.0 electrical/board port convention.
        private static readonly IReadOnlyDictionary<MtgmCommPort, string> CommPortCustomNames =
            new Dictionary<MtgmCommPort, string>
            {
                [MtgmCommPort.Clear] = string.Empty,
                [MtgmCommPort.Rs485_1] = "RS485-1",
                [MtgmCommPort.Ttl] = "TTL",
                [MtgmCommPort.Rs485_2] = "RS485-2",
                [MtgmCommPort.Ttl2] = "RS232-1"
            };

        // SyneRex 功能控制台配置底层只识别系统按钮模型的10路按钮。
        private static readonly int[] ActivePhysicalButtonWireIndices =
        {
            0, 1, 2, 3, 5, 6, 8, 9, 10, 13
        };

        /// <summary>
        /// These six wire indices are held out of use. Together with the ten active indices they
        /// cover 0 to 15 exactly once each, so every one of the sixteen wires is either active or
        /// reserved, never both. Moving a wire into one list means taking it out of the other to
        /// keep that split.
        /// </summary>
        private static readonly int[] ReservedPhysicalButtonWireIndices =
        {
            4, 7, 11, 12, 14, 15
        };

        /// <summary>
        /// The ten Chinese names match ActivePhysicalButtonWireIndices in count and are
        /// position-aligned with PhysicalSystemButtonEnglishNames. For example, entry 6 is
        /// 连续运行/暂停/继续 here and Continuous Run/Pause/Resume there. Indices into this array run 0 to
        /// 9, so wire numbers such as 10 and 13 cannot be used against it directly.
        /// </summary>
        private static readonly string[] PhysicalSystemButtonNames =
        {
            "连续运行", "停机", "计数清零", "暂停", "继续运行", "复位",
            "连续运行/暂停/继续", "急停/复位", "暂停/继续", "单次运行"
        };

        /// <summary>
        /// This is the English twin of the Chinese list, entry for entry. Nothing else here ties
        /// the two together but a shared index, so both must keep the same length and order.
        /// Reordering one without the other would pair a button with the wrong translation.
        /// </summary>
        private static readonly string[] PhysicalSystemButtonEnglishNames =
        {
            "Continuous Run", "Stop", "Reset Count", "Pause", "Resume",
            "Reset", "Continuous Run/Pause/Resume", "E-Stop/Reset",
            "Pause/Resume", "Single Run"
        };

        /// <summary>
        /// All eight values are taken from ActivePhysicalButtonWireIndices. The value 13 lies
        /// beyond the ten-entry name arrays, which shows these are wire numbers, not name
        /// positions. With HoldOnlyPhysicalButtonIndices holding 9, wire 10 is the one active wire
        /// in neither restriction list.
        /// </summary>
        private static readonly int[] MomentaryOnlyPhysicalButtonIndices =
        {
            0, 1, 2, 3, 5, 6, 8, 13
        };

        /// <summary>
        /// The single wire is 9, which is active and absent from the momentary list, so the
        /// momentary and hold restriction lists do not overlap.
        /// </summary>
        private static readonly int[] HoldOnlyPhysicalButtonIndices = { 9 };

        /// <summary>
        /// This is a bare object with no state. Equality for object is by reference, so a value
        /// matches it only when it is this exact instance, and no other object, including a second
        /// new object(), can be mistaken for it.
        /// </summary>
        private static readonly object EditableProgramComboCellTag = new();

        /// <summary>
        /// This set holds twenty-eight canonical codes compared Ordinal, so "move_xyz" does not
        /// match. Display names have to pass through ProgramOperationDisplayNameToType first, and
        /// every value of that map is an upper-case code. SYSTEM_INITIALIZE and TEST_PRECISION are
        /// not in this set. OFFSET_COMPENSATION is also in VisionOperationTypes, so one code can
        /// test true against both sets.
        /// </summary>
        private static readonly HashSet<string> MultiAxisInterpolationOperationTypes = new(StringComparer.Ordinal)
        {
            "MOVE_POINT_ID", "MOVE_XYZ", "MOVE_XYZR", "MOVE_XYZ_WITH_OFFSET",
            "MOVE_RELATIVE", "MOVE_RELATIVE_POINT", "MOVE_AXIS_ABSOLUTE",
            "MOVE_AXIS_ABSOLUTE_WITH_OFFSET", "MOVE_AXIS_RELATIVE",
            "MOVE_AXIS_ABSOLUTE_POINT", "MOVE_AXIS_RELATIVE_POINT",
            "SAFE_MOVE_POINT", "SAFE_MOVE_POINT_WITH_OFFSET", "SAFE_MOVE_XYZR",
            "SAFE_MOVE_RELATIVE", "SAFE_MOVE_RELATIVE_POINT",
            "ARC_XY", "ARC_THREE_POINT_XY", "CIRCLE_XY", "ELLIPSE_XY",
            "HOME", "RESET_AXIS", "SET_MOTION_PROFILE", "SET_HOME_PROFILE",
            "SET_AXIS_RATE_LIMIT", "OFFSET_COMPENSATION", "PICK", "PLACE"
        };

        /// <summary>
        /// The two codes overlap the multi-axis set on OFFSET_COMPENSATION, so the two sets are
        /// independent tests rather than a partition of operation types.
        /// </summary>
        private static readonly HashSet<string> VisionOperationTypes = new(StringComparer.Ordinal)
        {
            "REQUEST_ROI_OFFSET",
            "OFFSET_COMPENSATION"
        };

        // 始终把旧导出名称转换回 MCU 已有的调度/执行代码。
        private static readonly Dictionary<string, string> ProgramOperationDisplayNameToType =
            new(StringComparer.OrdinalIgnoreCase)
            {
                ["MOTOR_RUN"] = "RUN_MOTOR",
                ["INDEXER_RUN"] = "RUN_INDEXER",
                ["RUN_INDEXER"] = "RUN_INDEXER",
                ["JUMP_IF"] = "JUMP_IF_INPUT",
                ["SET_COUNTER"] = "SET_VAR",
                ["SET_TASK_FLAG"] = "SET_VAR",
                ["结束"] = "END",
                ["End"] = "END",
                ["输出IO"] = "IO_WRITE",
                ["Output IO"] = "IO_WRITE",
                ["延时"] = "DELAY_MS",
                ["延时（毫秒）"] = "DELAY_MS",
                ["Delay"] = "DELAY_MS",
                ["Delay (ms)"] = "DELAY_MS",
                ["定时器"] = "DELAY_MS",
                ["定时器（毫秒）"] = "DELAY_MS",
                ["Timer"] = "DELAY_MS",
                ["Timer (ms)"] = "DELAY_MS",
                ["启动定时器"] = "TIMER_START",
                ["Timer Start"] = "TIMER_START",
                ["移动到点位"] = "MOVE_POINT_ID",
                ["插补移动到点位"] = "MOVE_POINT_ID",
                ["插补绝对移动到点位"] = "MOVE_POINT_ID",
                ["Move to Point"] = "MOVE_POINT_ID",
                ["Interpolated Absolute Move to Point"] = "MOVE_POINT_ID",
                ["移动到XYZR"] = "MOVE_XYZR",
                ["插补移动到坐标"] = "MOVE_XYZR",
                ["插补绝对移动到坐标"] = "MOVE_XYZR",
                ["Move to XYZR"] = "MOVE_XYZR",
                ["Interpolated Absolute Move to Coordinates"] = "MOVE_XYZR",
                ["带Offset移动到XYZ"] = "MOVE_XYZ_WITH_OFFSET",
                ["插补移动到坐标（带偏移）"] = "MOVE_XYZ_WITH_OFFSET",
                ["Move XYZ With Offset"] = "MOVE_XYZ_WITH_OFFSET",
                ["Interpolated Move to Coordinates With Offset"] = "MOVE_XYZ_WITH_OFFSET",
                ["相对移动"] = "MOVE_RELATIVE",
                ["插补移动相对坐标"] = "MOVE_RELATIVE",
                ["插补相对移动到坐标"] = "MOVE_RELATIVE",
                ["Relative Move"] = "MOVE_RELATIVE",
                ["Interpolated Relative Move to Coordinates"] = "MOVE_RELATIVE",
                ["插补相对移动到点位"] = "MOVE_RELATIVE_POINT",
                ["Interpolated Relative Move to Point"] = "MOVE_RELATIVE_POINT",
                ["安全移动到点位"] = "SAFE_MOVE_POINT",
                ["安全绝对移动到点位"] = "SAFE_MOVE_POINT",
                ["Safe Move to Point"] = "SAFE_MOVE_POINT",
                ["Safe Absolute Move to Point"] = "SAFE_MOVE_POINT",
                ["安全移动到点位（带偏移）"] = "SAFE_MOVE_POINT_WITH_OFFSET",
                ["Safe Move to Point With Offset"] = "SAFE_MOVE_POINT_WITH_OFFSET",
                ["安全移动到坐标"] = "SAFE_MOVE_XYZR",
                ["安全绝对移动到坐标"] = "SAFE_MOVE_XYZR",
                ["Safe Move to Coordinates"] = "SAFE_MOVE_XYZR",
                ["Safe Absolute Move to Coordinates"] = "SAFE_MOVE_XYZR",
                ["安全移动相对坐标"] = "SAFE_MOVE_RELATIVE",
                ["安全相对移动到坐标"] = "SAFE_MOVE_RELATIVE",
                ["Safe Move by Relative Coordinates"] = "SAFE_MOVE_RELATIVE",
                ["Safe Relative Move to Coordinates"] = "SAFE_MOVE_RELATIVE",
                ["安全相对移动到点位"] = "SAFE_MOVE_RELATIVE_POINT",
                ["Safe Relative Move to Point"] = "SAFE_MOVE_RELATIVE_POINT",
                ["单轴绝对移动"] = "MOVE_AXIS_ABSOLUTE",
                ["单轴绝对移动XYZR"] = "MOVE_AXIS_ABSOLUTE",
                ["单轴移动到坐标"] = "MOVE_AXIS_ABSOLUTE",
                ["单轴绝对移动到坐标"] = "MOVE_AXIS_ABSOLUTE",
                ["Single-Axis Absolute Move"] = "MOVE_AXIS_ABSOLUTE",
                ["Single-Axis Absolute Move to Coordinate"] = "MOVE_AXIS_ABSOLUTE",
                ["单轴移动到坐标（带偏移）"] = "MOVE_AXIS_ABSOLUTE_WITH_OFFSET",
                ["单轴绝对移动（带偏移）"] = "MOVE_AXIS_ABSOLUTE_WITH_OFFSET",
                ["Single-Axis Move to Coordinate With Offset"] = "MOVE_AXIS_ABSOLUTE_WITH_OFFSET",
                ["Single-Axis Absolute Move With Offset"] = "MOVE_AXIS_ABSOLUTE_WITH_OFFSET",
                ["单轴相对移动"] = "MOVE_AXIS_RELATIVE",
                ["单轴相对移动XYZR"] = "MOVE_AXIS_RELATIVE",
                ["单轴移动相对坐标"] = "MOVE_AXIS_RELATIVE",
                ["单轴相对移动到坐标"] = "MOVE_AXIS_RELATIVE",
                ["Single-Axis Relative Move"] = "MOVE_AXIS_RELATIVE",
                ["Single-Axis Relative Move to Coordinate"] = "MOVE_AXIS_RELATIVE",
                ["单轴绝对移动到点位"] = "MOVE_AXIS_ABSOLUTE_POINT",
                ["Single-Axis Absolute Move to Point"] = "MOVE_AXIS_ABSOLUTE_POINT",
                ["单轴相对移动到点位"] = "MOVE_AXIS_RELATIVE_POINT",
                ["Single-Axis Relative Move to Point"] = "MOVE_AXIS_RELATIVE_POINT",
                ["圆弧XY"] = "ARC_XY",
                ["Arc XY"] = "ARC_XY",
                ["三点圆弧XY"] = "ARC_THREE_POINT_XY",
                ["Three-Point Arc XY"] = "ARC_THREE_POINT_XY",
                ["圆心半径整圆XY"] = "CIRCLE_XY",
                ["Center-Radius Circle XY"] = "CIRCLE_XY",
                ["椭圆XY"] = "ELLIPSE_XY",
                ["Ellipse XY"] = "ELLIPSE_XY",
                ["回零"] = "HOME",
                ["三段回零"] = "HOME",
                ["多轴回零"] = "HOME",
                ["Home"] = "HOME",
                ["Three-Stage Home"] = "HOME",
                ["Multi-Axis Home"] = "HOME",
                ["reset_axis(axis)"] = "RESET_AXIS",
                ["单段回零"] = "RESET_AXIS",
                ["单轴回零"] = "RESET_AXIS",
                ["單段回零"] = "RESET_AXIS",
                ["Single-Stage Home"] = "RESET_AXIS",
                ["Single-Axis Home"] = "RESET_AXIS",
                ["系统初始化"] = "SYSTEM_INITIALIZE",
                ["System Initialize"] = "SYSTEM_INITIALIZE",
                ["设置运动参数"] = "SET_MOTION_PROFILE",
                ["Set Motion Profile"] = "SET_MOTION_PROFILE",
                ["设置回零参数"] = "SET_HOME_PROFILE",
                ["Set Homing Profile"] = "SET_HOME_PROFILE",
                ["设置轴速度上限"] = "SET_AXIS_RATE_LIMIT",
                ["Set Axis Rate Limits"] = "SET_AXIS_RATE_LIMIT",
                ["恢复任务默认参数"] = "RESTORE_TASK_DEFAULTS",
                ["Restore Task Defaults"] = "RESTORE_TASK_DEFAULTS",
                ["设置变量"] = "SET_VAR",
                ["Set Variable"] = "SET_VAR",
                ["请求视觉偏移"] = "REQUEST_ROI_OFFSET",
                ["请求视觉补偿"] = "REQUEST_ROI_OFFSET",
                ["Request Vision Offset"] = "REQUEST_ROI_OFFSET",
                ["Request Vision Compensation"] = "REQUEST_ROI_OFFSET",
                ["Offset补偿"] = "OFFSET_COMPENSATION",
                ["相对补偿运动"] = "OFFSET_COMPENSATION",
                ["Offset Compensation"] = "OFFSET_COMPENSATION",
                ["Relative Compensation Move"] = "OFFSET_COMPENSATION",
                ["取料"] = "PICK",
                ["Pick"] = "PICK",
                ["放料"] = "PLACE",
                ["Place"] = "PLACE",
                ["跳转"] = "JUMP",
                ["Jump"] = "JUMP",
                ["条件跳转"] = "JUMP_IF_INPUT",
                ["條件跳轉"] = "JUMP_IF_INPUT",
                ["Conditional Jump"] = "JUMP_IF_INPUT",
                ["等待信号"] = "WAIT_FOR_SIGNAL",
                ["Wait For Signal"] = "WAIT_FOR_SIGNAL",
                ["条件等待"] = "WAIT_FOR_SIGNAL",
                ["Conditional Wait"] = "WAIT_FOR_SIGNAL",
                ["Wait For Condition"] = "WAIT_FOR_SIGNAL",
                ["WAIT_FOR_CONDITION"] = "WAIT_FOR_SIGNAL",
                ["辅助电机运行"] = "RUN_MOTOR",
                ["电机运行"] = "RUN_MOTOR",
                ["Aux Motor Run"] = "RUN_MOTOR",
                ["Motor Run"] = "RUN_MOTOR",
                ["设置电机速度"] = "SET_MOTOR_SPEED",
                ["Set Motor Speed"] = "SET_MOTOR_SPEED",
                ["停止辅助电机"] = "STOP_MOTOR",
                ["辅助电机停止"] = "STOP_MOTOR",
                ["輔助電機停止"] = "STOP_MOTOR",
                ["电机停止"] = "STOP_MOTOR",
                ["Aux Motor Stop"] = "STOP_MOTOR",
                ["Motor Stop"] = "STOP_MOTOR",
                ["设置电机方向"] = "SET_MOTOR_DIRECTION",
                ["Set Motor Direction"] = "SET_MOTOR_DIRECTION",
                ["转盘运行"] = "RUN_INDEXER",
                ["Run Indexer"] = "RUN_INDEXER",
                ["Indexer Run"] = "RUN_INDEXER",
                ["设置变量标志"] = "SET_VAR",
                ["Set Variable Flag"] = "SET_VAR",
                ["回零重复定位测试"] = "TEST_PRECISION",
                ["电机回零重复定位测试"] = "TEST_PRECISION",
                ["Homing Repeatability Test"] = "TEST_PRECISION",
                ["Motor Homing Repeatability Test"] = "TEST_PRECISION",
                ["任务结束"] = "END",
                ["Task End"] = "END"
            };

        /// <summary>
        /// Fuchsia for an empty slot is distinct from every other colour in this group, but several
        /// others repeat. Running, Error, LabelMismatch, MotionSystemDirty and IoActive are all
        /// Color.Red, and Paused and Special are both DarkOrange. Colour alone cannot tell those
        /// states apart; the ProgramSlot.State.* texts carry the distinction.
        /// </summary>
        private static readonly Color ProgramSlotEmptyColor = Color.Fuchsia;
        /// <summary>
        /// Color is a struct, so this readonly field holds the value itself and cannot be
        /// reassigned after initialization.
        /// </summary>
        private static readonly Color ProgramSlotStoppedColor = Color.Black;
        /// <summary>
        /// This has the same value as ProgramSlotErrorColor, so Equals between the two fields is
        /// true and a switch on colour could not separate running from error.
        /// </summary>
        private static readonly Color ProgramSlotRunningColor = Color.Red;
        /// <summary>
        /// This is the same DarkOrange as ProgramSlotSpecialColor.
        /// </summary>
        private static readonly Color ProgramSlotPausedColor = Color.DarkOrange;
        /// <summary>
        /// RoyalBlue is the only blue here, so a finished slot is the one state with a colour of
        /// its own besides the empty slot's Fuchsia.
        /// </summary>
        private static readonly Color ProgramSlotDoneColor = Color.RoyalBlue;
        /// <summary>
        /// This has the same value as the running colour; a running slot and an error slot differ
        /// only in their state text.
        /// </summary>
        private static readonly Color ProgramSlotErrorColor = Color.Red;
        /// <summary>
        /// This shares DarkOrange with the paused colour, so special and paused tasks look alike by
        /// colour.
        /// </summary>
        private static readonly Color ProgramSlotSpecialColor = Color.DarkOrange;
        /// <summary>
        /// This is another named Color.Red. It equals the other red fields here but not an unnamed
        /// FromArgb red with the same components.
        /// </summary>
        private static readonly Color LabelMismatchColor = Color.Red;
        /// <summary>
        /// The three-argument FromArgb sets alpha to 255, so this row colour is fully opaque. It
        /// carries no known-colour name, so Equals matches it only against another unnamed colour
        /// with the same ARGB, never against a named colour.
        /// </summary>
        private static readonly Color ProgramExecutionRowColor = Color.FromArgb(255, 244, 180);
        /// <summary>
        /// Goldenrod is a named colour distinct from ProgramExecutionRowColor, so the selected and
        /// unselected states of that row remain different values.
        /// </summary>
        private static readonly Color ProgramExecutionRowSelectionColor = Color.Goldenrod;
        /// <summary>
        /// This is also Color.Red, equal by value to the I/O active and running colours.
        /// </summary>
        private static readonly Color MotionSystemDirtyColor = Color.Red;

        /// <summary>
        /// This is the only ordered list of operation codes here, with thirty-nine entries: motion
        /// moves first, then vision, arcs, homing, profiles, motors, IO, timing, flow, and END
        /// last. It omits MOVE_XYZ_WITH_OFFSET, SAFE_MOVE_POINT_WITH_OFFSET,
        /// MOVE_AXIS_ABSOLUTE_WITH_OFFSET, PICK, PLACE and SET_MOTOR_DIRECTION, all of which
        /// ProgramOperationDisplayNameToType can produce. Membership here and membership in the
        /// Ordinal sets are therefore separate questions.
        /// </summary>
        private static readonly string[] ProgramOperationCatalogTypes =
        {
            "MOVE_POINT_ID",
            "MOVE_XYZR",
            "MOVE_RELATIVE",
            "MOVE_RELATIVE_POINT",
            "SAFE_MOVE_POINT",
            "SAFE_MOVE_XYZR",
            "SAFE_MOVE_RELATIVE_POINT",
            "SAFE_MOVE_RELATIVE",
            "MOVE_AXIS_ABSOLUTE_POINT",
            "MOVE_AXIS_ABSOLUTE",
            "MOVE_AXIS_RELATIVE_POINT",
            "MOVE_AXIS_RELATIVE",
            "REQUEST_ROI_OFFSET",
            "OFFSET_COMPENSATION",
            "ARC_XY",
            "ARC_THREE_POINT_XY",
            "CIRCLE_XY",
            "ELLIPSE_XY",
            "HOME",
            "RESET_AXIS",
            "SYSTEM_INITIALIZE",
            "TEST_PRECISION",
            "SET_MOTION_PROFILE",
            "SET_HOME_PROFILE",
            "SET_AXIS_RATE_LIMIT",
            "RESTORE_TASK_DEFAULTS",
            "SET_MOTOR_SPEED",
            "RUN_MOTOR",
            "STOP_MOTOR",
            "RUN_INDEXER",
            "IO_WRITE",
            "DELAY_MS",
            "TIMER_START",
            "WAIT_FOR_SIGNAL",
            "SET_VAR",
            "JUMP",
            "JUMP_IF_INPUT",
            "CALL_FUNCTION",
            "END"
        };

        /// <summary>
        /// This table holds Chinese UI text keyed by dotted identifiers. Its keys are Ordinal, so a
        /// lookup must match case exactly. Keys such as Control.&lt;name&gt;.Text and
        /// Control.&lt;grid&gt;.Column.&lt;column&gt;.HeaderText embed a control name and a
        /// property name; the rest group by prefix, such as Monitor., ProgramSlot.State. and
        /// ProgramOp.&lt;code&gt;. The indexer-style initializer overwrites a repeated key instead
        /// of throwing, so the second Control.lblPhysicalEmergencyResetButton.Text assignment,
        /// which has the same text, does not fail at startup. The table has no dgvProgramParams
        /// column keys, although UiTextEn does.
        /// </summary>
        private static readonly Dictionary<string, string> UiTextZh = new(StringComparer.Ordinal)
        {
            ["Ui.Language"] = "界面语言",
            ["Ui.Language.Chinese"] = "中文",
            ["Ui.Language.English"] = "English",
            ["Control.dgvProgramSequence.Column.colProgramSeqType.HeaderText"] = "指令",
            ["Control.dgvProgramSequence.Column.colProgramSeqMark.HeaderText"] = "标记",
            ["Control.dgvProgramSequence.Column.colProgramSeqLabel.HeaderText"] = "注释",
            ["Control.dgvProgramPoints.Column.colProgramPointLabel.HeaderText"] = "标签",
            ["Control.dgvProgramPoints.Column.colProgramPointIndex.HeaderText"] = "#",
            ["Control.btnProgramPointSelectAll.Text"] = "复制",
            ["Control.dgvProgramTypes.Column.colProgramTypeCommand.HeaderText"] = "指令",
            ["Control.dgvProgramTypes.Column.colProgramTypeDescription.HeaderText"] = "编号",
            ["Control.groupBoxProgramTypes.Text"] = "指令",
            ["Control.btnProgramUsageStatFromMcu.Text"] = "读取MCU统计",
            ["Control.btnClearSystemMonitorStats.Text"] = "清除统计",
            ["Control.groupBoxProgramUsage.Text"] = "任务空间占用",
            ["Control.groupBoxPulseIsrStats.Text"] = "中断占脉冲间隔",
            ["Control.groupBoxTaskStackStats.Text"] = "任务Stack水位",
            ["Monitor.ProgramUsage.Slot"] = "槽位",
            ["Monitor.ProgramUsage.TaskName"] = "任务名",
            ["Monitor.ProgramUsage.UsedBytes"] = "已用(字节)",
            ["Monitor.ProgramUsage.CapacityBytes"] = "容量(字节)",
            ["Monitor.ProgramUsage.Status"] = "状态",
            ["Monitor.Pulse.LastUs"] = "最近(us)",
            ["Monitor.Pulse.MaxUs"] = "最大(us)",
            ["Monitor.Pulse.Interval"] = "最短间隔",
            ["Monitor.Pulse.Load"] = "中断占间隔",
            ["Monitor.Stack.Task"] = "任务",
            ["Monitor.Stack.Depth"] = "总深度",
            ["Monitor.Stack.MinFree"] = "最小剩余",
            ["Monitor.Stack.MaxUsed"] = "最大已用",
            ["Motion.CncInterpolation"] = "M0-M3工作模式: 插补模式",
            ["Control.groupBoxSystemMode.Text"] = "M0-M3工作模式",
            ["Control.tabPageCommonSettings.Text"] = "通用参数",
            ["Control.radioButtonGeneralMode.Text"] = "非插补模式",
            ["Control.radioButtonMultiAxisInterpolationMode.Text"] = "插补模式",
            ["Control.tabPageGeneralModeSettings.Text"] = "非插补参数",
            ["Control.tabPageMultiAxisModeSettings.Text"] =
                "插补参数",
            ["Control.groupBoxInterpolationParameters.Text"] =
                "插补参数",
            ["Control.lblPauseDeceleration.Text"] =
                "暂停减速度(pulse/s2)",
            ["Control.checkBoxAutoMultiAxisResetAfterSystemReset.Text"] =
                "开机多轴自动复位",
            ["Control.groupBoxOperation.Text"] = "操作",
            ["Control.btnProgramRunReset.Text"] = "回零",
            ["Control.btnProgramRunSingle.Text"] = "运行/暂停",
            ["Control.btnProgramRunStopPrimary.Text"] = "停机",
            ["Control.btnProgramRunSingleStep.Text"] = "单步运行",
            ["Control.btnOpenOperationPanel.Text"] = "打开操作面板",
            ["Control.btnTaskPageResetCount.Text"] = "计数清零",
            ["Counter.Total"] = "总数",
            ["Counter.From"] = "计数",
            ["OperationPanel.Title"] = "操作面板",
            ["Control.btnOperationSystemReinitialize.Text"] = "系统初始化",
            ["Control.btnOperationEmergencyInitialize.Text"] = "急停/系统初始化",
            ["SystemReinitialize.ConfirmTitle"] = "确认重新初始化",
            ["SystemReinitialize.ConfirmMessage"] =
                "重新初始化将停止全部任务和运动，先将Z移动到0，再执行所有轴共同三段回零，并把变量和任务运行状态恢复到系统启动后的状态。\r\n\r\nMCU不会重启，程序、点位、计数和系统配置不会删除。\r\n\r\n是否确认继续？",
            ["SystemReinitialize.MultiAxisOnly"] =
                "重新初始化仅在插补模式下可用",
            ["SystemReinitialize.NotConnected"] =
                "重新初始化失败：机器未连接",
            ["SystemReinitialize.Starting"] =
                "重新初始化开始：正在停止任务并执行多轴回零",
            ["SystemReinitialize.Failed"] = "重新初始化失败",
            ["SystemReinitialize.Completed"] =
                "重新初始化完成：变量和任务已恢复到启动状态",
            ["EmergencySystemReinitialize.ConfirmTitle"] =
                "确认立即停止/系统初始化",
            ["EmergencySystemReinitialize.ConfirmMessage"] =
                "该操作将立即停止全部任务和运动，然后执行系统初始化：Z移动到0、所有轴共同三段回零，并恢复变量和任务运行状态。\r\n\r\n程序、点位、计数和系统配置不会删除。\r\n\r\n是否确认继续？",
            ["EmergencySystemReinitialize.Stopping"] =
                "立即停止/系统初始化：正在立即停止全部任务和运动",
            ["EmergencySystemReinitialize.Starting"] =
                "立即停止完成：正在执行系统初始化",
            ["EmergencySystemReinitialize.Failed"] =
                "立即停止/系统初始化失败",
            ["EmergencySystemReinitialize.Completed"] =
                "立即停止/系统初始化完成",
            ["Control.btnSystemStart.Text"] = "连续运行/继续",
            ["Control.btnSystemStop.Text"] = "停机",
            ["Control.btnSystemStopCompat.Text"] = "停机",
            ["Control.btnSystemPause.Text"] = "暂停",
            ["Control.btnSystemPauseCompat.Text"] = "暂停",
            ["Control.btnSystemReset.Text"] = "系统复位",
            ["Control.btnProgramReadAllFromMcu.Text"] = "从MCU读取",
            ["Control.btnProgramSaveToFile.Text"] = "保存并下载",
            ["Control.btnProgramDownloadToMcu.Text"] = "保存并下载",
            ["Control.btnProgramLoadSlotFromLocal.Text"] = "查看数据库程序",
            ["Control.btnProgramSaveSlotToLocal.Text"] = "保存数据库草稿",
            ["Control.btnLoadMotorSpeedConfigFromFile.Text"] = "加载当前区模板",
            ["Control.btnReadMotorSpeedConfig.Text"] = "从MCU读取",
            ["Control.btnSaveMotorSpeedConfigToFile.Text"] = "保存当前区模板",
            ["Control.btnSaveMotorSpeedConfig.Text"] = "保存并下载",
            ["Control.btnSwitchSystemMode.Text"] = "切换模式",
            ["Control.groupBoxSystemButtons.Text"] = "系统按钮设置",
            ["Control.lblPhysicalRunButton.Text"] = "连续运行",
            ["Control.lblPhysicalSingleRunButton.Text"] = "单次运行",
            ["Control.lblPhysicalStopButton.Text"] = "停机",
            ["Control.lblPhysicalResetCountButton.Text"] = "计数清零",
            ["Control.lblPhysicalPauseButton.Text"] = "暂停",
            ["Control.lblPhysicalResumeButton.Text"] = "继续运行",
            ["Control.lblPhysicalSystemResetButton.Text"] = "复位",
            ["Control.lblPhysicalRunPauseResumeButton.Text"] = "连续运行/暂停/继续",
            ["Control.lblPhysicalEmergencyResetButton.Text"] = "急停/复位",
            ["Control.lblPhysicalPauseResumeButton.Text"] = "暂停/继续",
            ["Task.AxisReset"] = "多轴复位",
            ["Control.lblPhysicalSystemInitializeButton.Text"] = "系统初始化",
            ["Control.lblPhysicalEmergencyInitializeButton.Text"] = "急停/系统初始化",
            ["Control.lblPhysicalEmergencyResetButton.Text"] = "急停/复位",
            ["SystemButton.Unused"] = "未使用",
            ["PhysicalButtonType.Momentary"] = "点动按钮",
            ["PhysicalButtonType.Hold"] = "保持按钮",
            ["Control.btnProgramPointLoadFromLocal.Text"] = "加载点阵模板",
            ["Control.btnReloadDisplayNames.Text"] = "加载字典模板",
            ["Control.btnSaveDisplayNames.Text"] = "保存并下发字典",
            ["Control.btnInstructionTestLoadLocal.Text"] = "加载任务模板",
            ["Control.btnInstructionTestSaveLocal.Text"] = "保存任务模板",
            ["Control.btnProgramPointReadFromMcu.Text"] = "从MCU读取",
            ["Control.btnProgramPointDownloadToMcu.Text"] = "保存并下载",
            ["MotorDefaults.Group"] = "电机参数",
            ["MotorDefaults.Motor"] = "电机",
            ["MotorDefaults.RequestedRate"] = "默认速度 (Hz)",
            ["MotorDefaults.DividerAndActual"] = "基频 / 分频 / 实际速度",
            ["MotorDefaults.HomeEnabled"] = "使用原点",
            ["MotorDefaults.HomeRate"] = "Home速度 (Hz)",
            ["MotorDefaults.MaxTravel"] = "最大行程 (脉冲)",
            ["MotorDefaults.PostResetPosition"] = "复位后位置",
            ["MotorDefaults.Enable"] = "启用",
            ["MotorDefaults.NotApplicable"] = "不适用",
            ["MotorDefaults.Run"] = "运行",
            ["MotorDefaults.Stop"] = "停止",
            ["MotorDefaults.InvalidRate"] = "速度范围 1-4000 Hz",
            ["MotorDefaults.DividerFormat"] = "{0} ÷ {1} = {2} Hz",
            ["Motion.EnableR"] = "启用R轴",
            ["Motion.EnableRLimit"] = "启用R轴原点(X3)",
            ["Motion.EnableVision"] = "启用视觉",
            ["Motion.FeatureOptions"] = "启用项",
            ["Motion.DropdownOptions"] = "下拉设置",
            ["Motion.Actions"] = "操作",
            ["DisplayNames.XInputs"] = "X输入",
            ["DisplayNames.YOutputs"] = "Y输出",
            ["DisplayNames.Motors"] = "电机",
            ["DisplayNames.UartPorts"] = "UART",
            ["DisplayNames.Programs"] = "任务",
            ["DisplayNames.Variables"] = "变量",
            ["DisplayNames.ErrorCodes"] = "错误码",
            ["DisplayNames.ProgramFormat"] = "任务{0}",
            ["DisplayNames.VariableFormat"] = "变量{0}",
            ["ProgramVariable.MotionMode.Short"] = "模式",
            ["ProgramVariable.MotionMode.Description"] = "运动模式（0-系统启动，1-S 单动，2-C 连动）",
            ["ProgramVariable.MotionMode.InvalidValue"] = "V19运动模式只能为0、1或2",
            ["ProgramVariable.MotionMode.TaskReadOnly"] = "V19是任务只读的运动模式，不能通过设置变量指令修改",
            ["DisplayNames.SelectId"] = "请选择编号",
            ["Program.SelectTitle"] = "任务",
            ["Io.AxisDirectionPlus"] = "{0}轴方向+",
            ["Io.AxisDirectionMinus"] = "{0}轴方向-",
            ["Io.AxisDirectionUnknown"] = "{0}轴方向+/-",
            ["Program.Group.SequenceFormat"] = "{0}",
            ["Program.Group.ParamsFormat"] = "{0} 指令参数区",
            ["Program.Group.PointMatrix"] = "点阵",
            ["Program.InstructionTest"] = "指令测试",
            ["Program.InstructionTestShort"] = "测试",
            ["ProgramSlot.State.Empty"] = "N/A",
            ["ProgramSlot.State.Stopped"] = "停止",
            ["ProgramSlot.State.Running"] = "运行中",
            ["ProgramSlot.State.Paused"] = "暂停中",
            ["ProgramSlot.State.Done"] = "END结束",
            ["ProgramSlot.State.Error"] = "错误",
            ["ProgramSlot.State.Special"] = "特殊任务",
            ["ProgramSlot.State.InstructionMismatch"] = "指令不一致",
            ["ProgramButton.Start"] = "启动",
            ["ProgramButton.Resume"] = "继续",
            ["ProgramButton.Running"] = "运行中",
            ["ProgramButton.EStop"] = "急停",
            ["ProgramButton.Reset"] = "复位",
            ["ProgramButton.Home"] = "回零",
            ["ProgramUsage.Local"] = "本地",
            ["ProgramUsage.PointTable"] = "点表",
            ["ProgramUsage.GlobalPointTable"] = "全局点表",
            ["ProgramUsage.LocalMcuBytesFormat"] = "本地{0}/MCU{1}",
            ["ProgramParam.JumpIf.Value1"] = "输入值1",
            ["ProgramParam.JumpIf.Value2"] = "输入值2",
            ["ProgramParam.JumpIf.Condition"] = "条件",
            ["ProgramParam.JumpIf.Target"] = "跳转",
            ["ProgramParam.JumpIf.XStateClose"] = "X状态闭合",
            ["ProgramParam.JumpIf.XStateOpen"] = "X状态断开",
            ["ProgramParam.MoveXYZWithOffset.PointIndex"] = "点位编号",
            ["ProgramParam.MoveXYZWithOffset.RoiIndex"] = "ROI编号",
            ["ProgramParam.MoveXYZWithOffset.OffsetOption"] = "Offset选项",
            ["ProgramParam.SafeMove.OffsetId"] = "偏移ID",
            ["ProgramOp.END"] = "任务结束",
            ["ProgramOp.IO_WRITE"] = "输出IO",
            ["ProgramOp.DELAY_MS"] = "延时",
            ["ProgramOp.TIMER_START"] = "定时器",
            ["ProgramOp.MOVE_POINT_ID"] = "插补绝对移动到点位",
            ["ProgramOp.MOVE_XYZ"] = "插补绝对移动到坐标",
            ["ProgramOp.MOVE_XYZR"] = "插补绝对移动到坐标",
            ["ProgramOp.MOVE_XYZ_WITH_OFFSET"] = "插补移动到坐标（带偏移）",
            ["ProgramOp.MOVE_RELATIVE"] = "插补相对移动到坐标",
            ["ProgramOp.MOVE_RELATIVE_POINT"] = "插补相对移动到点位",
            ["ProgramOp.SAFE_MOVE_POINT"] = "安全绝对移动到点位",
            ["ProgramOp.SAFE_MOVE_POINT_WITH_OFFSET"] = "安全移动到点位（带偏移）",
            ["ProgramOp.SAFE_MOVE_XYZR"] = "安全绝对移动到坐标",
            ["ProgramOp.SAFE_MOVE_RELATIVE_POINT"] = "安全相对移动到点位",
            ["ProgramOp.SAFE_MOVE_RELATIVE"] = "安全相对移动到坐标",
            ["ProgramOp.MOVE_AXIS_ABSOLUTE_POINT"] = "单轴绝对移动到点位",
            ["ProgramOp.MOVE_AXIS_ABSOLUTE"] = "单轴绝对移动到坐标",
            ["ProgramOp.MOVE_AXIS_ABSOLUTE_WITH_OFFSET"] = "单轴绝对移动（带偏移）",
            ["ProgramOp.SYSTEM_INITIALIZE"] = "系统初始化",
            ["ProgramOp.MOVE_AXIS_RELATIVE_POINT"] = "单轴相对移动到点位",
            ["ProgramOp.MOVE_AXIS_RELATIVE"] = "单轴相对移动到坐标",
            ["ProgramOp.ARC_XY"] = "圆弧XY",
            ["ProgramOp.ARC_THREE_POINT_XY"] = "三点圆弧XY",
            ["ProgramOp.CIRCLE_XY"] = "圆心半径整圆XY",
            ["ProgramOp.ELLIPSE_XY"] = "椭圆XY",
            ["ProgramOp.HOME"] = "多轴回零",
            ["ProgramOp.RESET_AXIS"] = "单轴回零",
            ["ProgramOp.SET_MOTION_PROFILE"] = "设置运动参数",
            ["ProgramOp.SET_HOME_PROFILE"] = "设置回零参数",
            ["ProgramOp.SET_AXIS_RATE_LIMIT"] = "设置轴速度上限",
            ["ProgramOp.RESTORE_TASK_DEFAULTS"] = "恢复任务默认参数",
            ["ProgramOp.SET_VAR"] = "设置变量",
            ["ProgramOp.REQUEST_ROI_OFFSET"] = "请求视觉补偿",
            ["ProgramOp.OFFSET_COMPENSATION"] = "相对补偿运动",
            ["ProgramOp.PICK"] = "取料",
            ["ProgramOp.PLACE"] = "放料",
            ["ProgramOp.JUMP"] = "跳转",
            ["ProgramOp.JUMP_IF_INPUT"] = "条件跳转",
            ["ProgramOp.WAIT_FOR_SIGNAL"] = "条件等待",
            ["ProgramOp.RUN_MOTOR"] = "电机运行",
            ["ProgramOp.SET_MOTOR_SPEED"] = "设置电机速度",
            ["ProgramOp.STOP_MOTOR"] = "电机停止",
            ["ProgramOp.SET_MOTOR_DIRECTION"] = "设置电机方向",
            ["ProgramOp.RUN_INDEXER"] = "运行转盘",
            ["ProgramOp.INDEXER_RUN"] = "转盘运行",
            ["ProgramOp.TEST_PRECISION"] = "电机回零重复定位测试"
        };

        /// <summary>
        /// This is the English counterpart of UiTextZh, with the same key scheme and Ordinal
        /// comparison. Several values are composite format strings. Program.Group.ParamsFormat with
        /// "Move" yields "Move Command Parameters", ProgramUsage.LocalMcuBytesFormat with 120 and
        /// 96 yields "Local 120/MCU 96", and MotorDefaults.DividerFormat takes three arguments
        /// where the Chinese text uses ÷ in place of /. A literal brace in any of these texts would
        /// have to be doubled, or string.Format throws FormatException. The key set is not
        /// identical to the Chinese table's, so a key found here can be missing there.
        /// </summary>
        private static readonly Dictionary<string, string> UiTextEn = new(StringComparer.Ordinal)
        {
            ["Ui.Language"] = "Language",
            ["Ui.Language.Chinese"] = "Chinese",
            ["Ui.Language.English"] = "English",
            ["Control.dgvProgramSequence.Column.colProgramSeqType.HeaderText"] = "Command",
            ["Control.dgvProgramSequence.Column.colProgramSeqMark.HeaderText"] = "Mark",
            ["Control.dgvProgramSequence.Column.colProgramSeqLabel.HeaderText"] = "Comments",
            ["Control.dgvProgramParams.Column.colProgramParamName.HeaderText"] = "Parameter",
            ["Control.dgvProgramParams.Column.colProgramParamValue.HeaderText"] = "Value",
            ["Control.dgvProgramParams.Column.colProgramParamDescription.HeaderText"] = "Details",
            ["Control.dgvProgramPoints.Column.colProgramPointLabel.HeaderText"] = "Label",
            ["Control.dgvProgramPoints.Column.colProgramPointIndex.HeaderText"] = "#",
            ["Control.btnProgramPointSelectAll.Text"] = "Copy",
            ["Control.dgvProgramTypes.Column.colProgramTypeCommand.HeaderText"] = "Command",
            ["Control.dgvProgramTypes.Column.colProgramTypeDescription.HeaderText"] = "No.",
            ["Control.groupBoxProgramTypes.Text"] = "Operations",
            ["Control.btnProgramUsageStatFromMcu.Text"] = "Read MCU Stats",
            ["Control.btnClearSystemMonitorStats.Text"] = "Clear Stats",
            ["Control.groupBoxProgramUsage.Text"] = "Task Space Usage",
            ["Control.groupBoxPulseIsrStats.Text"] = "Pulse ISR Interval Usage",
            ["Control.groupBoxTaskStackStats.Text"] = "Task Stack Watermark",
            ["Monitor.ProgramUsage.Slot"] = "Slot",
            ["Monitor.ProgramUsage.TaskName"] = "Task Name",
            ["Monitor.ProgramUsage.UsedBytes"] = "Used (bytes)",
            ["Monitor.ProgramUsage.CapacityBytes"] = "Capacity",
            ["Monitor.ProgramUsage.Status"] = "Status",
            ["Monitor.Pulse.LastUs"] = "Last (us)",
            ["Monitor.Pulse.MaxUs"] = "Max (us)",
            ["Monitor.Pulse.Interval"] = "Min interval",
            ["Monitor.Pulse.Load"] = "ISR Load",
            ["Monitor.Stack.Task"] = "Task",
            ["Monitor.Stack.Depth"] = "Stack depth",
            ["Monitor.Stack.MinFree"] = "Min free",
            ["Monitor.Stack.MaxUsed"] = "Max used",
            ["Motion.CncInterpolation"] = "M0-M3 mode: interpolation mode",
            ["Control.groupBoxSystemMode.Text"] = "M0-M3 Mode",
            ["Control.tabPageCommonSettings.Text"] = "Common Parameters",
            ["Control.radioButtonGeneralMode.Text"] = "Non-Interpolation Mode",
            ["Control.radioButtonMultiAxisInterpolationMode.Text"] =
                "Interpolation Mode",
            ["Control.tabPageGeneralModeSettings.Text"] =
                "Non-Interpolation Parameters",
            ["Control.tabPageMultiAxisModeSettings.Text"] =
                "Interpolation Parameters",
            ["Control.groupBoxInterpolationParameters.Text"] =
                "Interpolation Parameters",
            ["Control.lblPauseDeceleration.Text"] =
                "Pause Deceleration (pulse/s2)",
            ["Control.checkBoxAutoMultiAxisResetAfterSystemReset.Text"] =
                "Auto multi-axis reset after system reset",
            ["Control.groupBoxOperation.Text"] = "Operation",
            ["Control.btnProgramRunReset.Text"] = "Home",
            ["Control.btnProgramRunSingle.Text"] = "Run/Pause",
            ["Control.btnProgramRunStopPrimary.Text"] = "Stop",
            ["Control.btnProgramRunSingleStep.Text"] = "Step Run",
            ["Control.btnOpenOperationPanel.Text"] = "Open Operation Panel",
            ["Control.btnTaskPageResetCount.Text"] = "Reset Count",
            ["Counter.Total"] = "Total",
            ["Counter.From"] = "Count",
            ["OperationPanel.Title"] = "Operation Panel",
            ["Control.btnOperationSystemReinitialize.Text"] = "System Initialize",
            ["Control.btnOperationEmergencyInitialize.Text"] =
                "E-Stop/System Initialize",
            ["SystemReinitialize.ConfirmTitle"] = "Confirm Reinitialize",
            ["SystemReinitialize.ConfirmMessage"] =
                "Reinitialize stops all tasks + motion, moves Z to 0, performs shared three-stage homing on all axes, + restores variables + task runtime to startup state.\r\n\r\nThe MCU will not reboot. Programs, points, counters, + system configuration will be preserved.\r\n\r\nContinue?",
            ["SystemReinitialize.MultiAxisOnly"] =
                "Reinitialize is available only in interpolation mode",
            ["SystemReinitialize.NotConnected"] =
                "Reinitialize failed: machine is not connected",
            ["SystemReinitialize.Starting"] =
                "Reinitialize started: stopping tasks + homing all axes",
            ["SystemReinitialize.Failed"] = "Reinitialize failed",
            ["SystemReinitialize.Completed"] =
                "Reinitialize completed: variables + tasks restored to startup state",
            ["EmergencySystemReinitialize.ConfirmTitle"] =
                "Confirm E-Stop/System Initialize",
            ["EmergencySystemReinitialize.ConfirmMessage"] =
                "This operation immediately stops all tasks + motion, then initializes the system: Z moves to 0, all axes perform shared three-stage homing, + variables + task runtime are restored.\r\n\r\nPrograms, points, counters, + system configuration are preserved.\r\n\r\nContinue?",
            ["EmergencySystemReinitialize.Stopping"] =
                "E-Stop/System Initialize: stopping all tasks + motion",
            ["EmergencySystemReinitialize.Starting"] =
                "Emergency stop completed: initializing the system",
            ["EmergencySystemReinitialize.Failed"] =
                "E-Stop/System Initialize failed",
            ["EmergencySystemReinitialize.Completed"] =
                "E-Stop/System Initialize completed",
            ["Control.btnSystemStart.Text"] = "Continuous Run/Resume",
            ["Control.btnSystemStop.Text"] = "Stop",
            ["Control.btnSystemStopCompat.Text"] = "Stop",
            ["Control.btnSystemPause.Text"] = "Pause",
            ["Control.btnSystemPauseCompat.Text"] = "Pause",
            ["Control.btnSystemReset.Text"] = "System Reset",
            ["Control.btnProgramReadAllFromMcu.Text"] = "Load From MCU",
            ["Control.btnProgramSaveToFile.Text"] = "Save + Download",
            ["Control.btnProgramDownloadToMcu.Text"] = "Save + Download",
            ["Control.btnProgramLoadSlotFromLocal.Text"] = "View Database Program",
            ["Control.btnProgramSaveSlotToLocal.Text"] = "Save Database Draft",
            ["Control.btnLoadMotorSpeedConfigFromFile.Text"] = "Load Section Template",
            ["Control.btnReadMotorSpeedConfig.Text"] = "Load From MCU",
            ["Control.btnSaveMotorSpeedConfigToFile.Text"] = "Save Section Template",
            ["Control.btnSaveMotorSpeedConfig.Text"] = "Save + Download",
            ["Control.btnSwitchSystemMode.Text"] = "Switch Mode",
            ["Control.groupBoxSystemButtons.Text"] = "System Button Settings",
            ["Control.lblPhysicalRunButton.Text"] = "Continuous Run",
            ["Control.lblPhysicalSingleRunButton.Text"] = "Single Run",
            ["Control.lblPhysicalStopButton.Text"] = "Stop",
            ["Control.lblPhysicalResetCountButton.Text"] = "Reset Count",
            ["Control.lblPhysicalPauseButton.Text"] = "Pause",
            ["Control.lblPhysicalResumeButton.Text"] = "Resume",
            ["Control.lblPhysicalSystemResetButton.Text"] = "Reset",
            ["Control.lblPhysicalRunPauseResumeButton.Text"] =
                "Continuous Run/Pause/Resume",
            ["Control.lblPhysicalEmergencyResetButton.Text"] = "E-Stop/Reset",
            ["Control.lblPhysicalPauseResumeButton.Text"] = "Pause/Resume",
            ["Task.AxisReset"] = "Axis Reset",
            ["Control.lblPhysicalSystemInitializeButton.Text"] =
                "System Initialize",
            ["Control.lblPhysicalEmergencyInitializeButton.Text"] =
                "E-Stop/System Initialize",
            ["Control.lblPhysicalEmergencyResetButton.Text"] = "E-Stop/Reset",
            ["SystemButton.Unused"] = "Unused",
            ["PhysicalButtonType.Momentary"] = "Momentary",
            ["PhysicalButtonType.Hold"] = "Hold",
            ["Control.btnProgramPointLoadFromLocal.Text"] = "Load Point Template",
            ["Control.btnReloadDisplayNames.Text"] = "Load Dictionary Template",
            ["Control.btnSaveDisplayNames.Text"] = "Save + Download Dictionary",
            ["Control.btnInstructionTestLoadLocal.Text"] = "Load Task Template",
            ["Control.btnInstructionTestSaveLocal.Text"] = "Save Task Template",
            ["Control.btnProgramPointReadFromMcu.Text"] = "Read From MCU",
            ["Control.btnProgramPointDownloadToMcu.Text"] = "Save + Download",
            ["MotorDefaults.Group"] = "Motor Parameters",
            ["MotorDefaults.Motor"] = "Motor",
            ["MotorDefaults.RequestedRate"] = "Rate (Hz)",
            ["MotorDefaults.DividerAndActual"] = "Base / Div. / Actual",
            ["MotorDefaults.HomeEnabled"] = "Use Home",
            ["MotorDefaults.HomeRate"] = "Home Rate (Hz)",
            ["MotorDefaults.MaxTravel"] = "Max Travel (pulses)",
            ["MotorDefaults.PostResetPosition"] = "Post-Reset Position",
            ["MotorDefaults.Enable"] = "Enable",
            ["MotorDefaults.NotApplicable"] = "N/A",
            ["MotorDefaults.Run"] = "Run",
            ["MotorDefaults.Stop"] = "Stop",
            ["MotorDefaults.InvalidRate"] = "Rate must be 1-4000 Hz",
            ["MotorDefaults.DividerFormat"] = "{0} / {1} = {2} Hz",
            ["Motion.EnableR"] = "Enable R axis",
            ["Motion.EnableRLimit"] = "Enable R home (X3)",
            ["Motion.EnableVision"] = "Enable Vision",
            ["Motion.FeatureOptions"] = "Enable Options",
            ["Motion.DropdownOptions"] = "Selection Settings",
            ["Motion.Actions"] = "Actions",
            ["DisplayNames.XInputs"] = "X Inputs",
            ["DisplayNames.YOutputs"] = "Y Outputs",
            ["DisplayNames.Motors"] = "Motors",
            ["DisplayNames.UartPorts"] = "UART",
            ["DisplayNames.Programs"] = "Tasks",
            ["DisplayNames.Variables"] = "Variables",
            ["DisplayNames.ErrorCodes"] = "Error Codes",
            ["DisplayNames.ProgramFormat"] = "Task {0}",
            ["DisplayNames.VariableFormat"] = "Variable {0}",
            ["ProgramVariable.MotionMode.Short"] = "Mode",
            ["ProgramVariable.MotionMode.Description"] =
                "Motion Mode (0-System Startup, 1-S Single, 2-C Continuous)",
            ["ProgramVariable.MotionMode.InvalidValue"] =
                "V19 motion mode must be 0, 1, or 2",
            ["ProgramVariable.MotionMode.TaskReadOnly"] =
                "V19 is a task-read-only motion mode + cannot be changed by Set Variable",
            ["DisplayNames.SelectId"] = "Select an ID",
            ["Program.SelectTitle"] = "Task",
            ["Io.AxisDirectionPlus"] = "{0} direction +",
            ["Io.AxisDirectionMinus"] = "{0} direction -",
            ["Io.AxisDirectionUnknown"] = "{0} direction +/-",
            ["Program.Group.SequenceFormat"] = "{0}",
            ["Program.Group.ParamsFormat"] = "{0} Command Parameters",
            ["Program.Group.PointMatrix"] = "Point Matrix",
            ["Program.InstructionTest"] = "Instruction Test",
            ["Program.InstructionTestShort"] = "Test",
            ["ProgramSlot.State.Empty"] = "N/A",
            ["ProgramSlot.State.Stopped"] = "Stopped",
            ["ProgramSlot.State.Running"] = "Running",
            ["ProgramSlot.State.Paused"] = "Paused",
            ["ProgramSlot.State.Done"] = "END Completed",
            ["ProgramSlot.State.Error"] = "Error",
            ["ProgramSlot.State.Special"] = "Special",
            ["ProgramSlot.State.InstructionMismatch"] = "Instruction Mismatch",
            ["ProgramButton.Start"] = "Start",
            ["ProgramButton.Resume"] = "Resume",
            ["ProgramButton.Running"] = "Running",
            ["ProgramButton.EStop"] = "E-Stop",
            ["ProgramButton.Reset"] = "Reset",
            ["ProgramButton.Home"] = "Home",
            ["ProgramUsage.Local"] = "Local",
            ["ProgramUsage.PointTable"] = "Point Table",
            ["ProgramUsage.GlobalPointTable"] = "Global Point Table",
            ["ProgramUsage.LocalMcuBytesFormat"] = "Local {0}/MCU {1}",
            ["ProgramParam.JumpIf.Value1"] = "Input Value 1",
            ["ProgramParam.JumpIf.Value2"] = "Input Value 2",
            ["ProgramParam.JumpIf.Condition"] = "Condition",
            ["ProgramParam.JumpIf.Target"] = "Target",
            ["ProgramParam.JumpIf.XStateClose"] = "X State Close",
            ["ProgramParam.JumpIf.XStateOpen"] = "X State Open",
            ["ProgramParam.MoveXYZWithOffset.PointIndex"] = "Point Index",
            ["ProgramParam.MoveXYZWithOffset.RoiIndex"] = "ROI Index",
            ["ProgramParam.MoveXYZWithOffset.OffsetOption"] = "Offset Option",
            ["ProgramParam.SafeMove.OffsetId"] = "Offset ID",
            ["ProgramOp.END"] = "Task End",
            ["ProgramOp.IO_WRITE"] = "Output IO",
            ["ProgramOp.DELAY_MS"] = "Delay",
            ["ProgramOp.TIMER_START"] = "Timer",
            ["ProgramOp.MOVE_POINT_ID"] = "Interpolated Absolute Move to Point",
            ["ProgramOp.MOVE_XYZ"] = "Interpolated Absolute Move to Coordinates",
            ["ProgramOp.MOVE_XYZR"] = "Interpolated Absolute Move to Coordinates",
            ["ProgramOp.MOVE_XYZ_WITH_OFFSET"] = "Interpolated Move to Coordinates With Offset",
            ["ProgramOp.MOVE_RELATIVE"] = "Interpolated Relative Move to Coordinates",
            ["ProgramOp.MOVE_RELATIVE_POINT"] = "Interpolated Relative Move to Point",
            ["ProgramOp.SAFE_MOVE_POINT"] = "Safe Absolute Move to Point",
            ["ProgramOp.SAFE_MOVE_POINT_WITH_OFFSET"] = "Safe Move to Point With Offset",
            ["ProgramOp.SAFE_MOVE_XYZR"] = "Safe Absolute Move to Coordinates",
            ["ProgramOp.SAFE_MOVE_RELATIVE_POINT"] = "Safe Relative Move to Point",
            ["ProgramOp.SAFE_MOVE_RELATIVE"] = "Safe Relative Move to Coordinates",
            ["ProgramOp.MOVE_AXIS_ABSOLUTE_POINT"] = "Single-Axis Absolute Move to Point",
            ["ProgramOp.MOVE_AXIS_ABSOLUTE"] = "Single-Axis Absolute Move to Coordinate",
            ["ProgramOp.MOVE_AXIS_ABSOLUTE_WITH_OFFSET"] = "Single-Axis Absolute Move With Offset",
            ["ProgramOp.SYSTEM_INITIALIZE"] = "System Initialize",
            ["ProgramOp.MOVE_AXIS_RELATIVE_POINT"] = "Single-Axis Relative Move to Point",
            ["ProgramOp.MOVE_AXIS_RELATIVE"] = "Single-Axis Relative Move to Coordinate",
            ["ProgramOp.ARC_XY"] = "Arc XY",
            ["ProgramOp.ARC_THREE_POINT_XY"] = "Three-Point Arc XY",
            ["ProgramOp.CIRCLE_XY"] = "Center-Radius Circle XY",
            ["ProgramOp.ELLIPSE_XY"] = "Ellipse XY",
            ["ProgramOp.HOME"] = "Multi-Axis Home",
            ["ProgramOp.RESET_AXIS"] = "Single-Axis Home",
            ["ProgramOp.SET_MOTION_PROFILE"] = "Set Motion Profile",
            ["ProgramOp.SET_HOME_PROFILE"] = "Set Homing Profile",
            ["ProgramOp.SET_AXIS_RATE_LIMIT"] = "Set Axis Rate Limits",
            ["ProgramOp.RESTORE_TASK_DEFAULTS"] = "Restore Task Defaults",
            ["ProgramOp.SET_VAR"] = "Set Variable",
            ["ProgramOp.REQUEST_ROI_OFFSET"] = "Request Vision Compensation",
            ["ProgramOp.OFFSET_COMPENSATION"] = "Relative Compensation Move",
            ["ProgramOp.PICK"] = "Pick",
            ["ProgramOp.PLACE"] = "Place",
            ["ProgramOp.JUMP"] = "Jump",
            ["ProgramOp.JUMP_IF_INPUT"] = "Conditional Jump",
            ["ProgramOp.WAIT_FOR_SIGNAL"] = "Conditional Wait",
            ["ProgramOp.RUN_MOTOR"] = "Motor Run",
            ["ProgramOp.SET_MOTOR_SPEED"] = "Set Motor Speed",
            ["ProgramOp.STOP_MOTOR"] = "Motor Stop",
            ["ProgramOp.SET_MOTOR_DIRECTION"] = "Set Motor Direction",
            ["ProgramOp.RUN_INDEXER"] = "Run Indexer",
            ["ProgramOp.INDEXER_RUN"] = "Run Indexer",
            ["ProgramOp.TEST_PRECISION"] = "Motor Homing Repeatability Test"
        };

        /// <summary>
        /// This reverse table maps Chinese display text to English and is keyed by the text itself
        /// rather than by an identifier. A string matches only if every character agrees, including
        /// full-width brackets such as （ in 延时（毫秒） and the exact spacing in 点动/ ROI. Several keys
        /// are assigned twice with identical values, among them 暂停, 读取, 测试, 槽位, 状态 and 运行/继续. The
        /// indexer initializer overwrites on a repeat, whereas { key, value } Add-style entries
        /// would throw ArgumentException during static initialization. Its translations are
        /// independent of UiTextEn: 回零 gives Three-Stage Home here, while ProgramOp.HOME reads
        /// Multi-Axis Home.
        /// </summary>
        private static readonly Dictionary<string, string> DefaultUiTextEnByZh = new(StringComparer.Ordinal)
        {
            ["任务"] = "Task",
            ["系统按钮设置"] = "System Button Settings",
            ["运行/继续"] = "Run/Resume",
            ["连续运行/继续"] = "Continuous Run/Resume",
            ["停机"] = "Stop",
            ["暂停"] = "Pause",
            ["急停/复位"] = "E-Stop/Reset",
            ["未使用"] = "Unused",
            ["点动按钮"] = "Momentary",
            ["保持按钮"] = "Hold",
            ["读取MCU统计"] = "Read MCU Stats",
            ["清除统计"] = "Clear Stats",
            ["任务空间占用"] = "Task Space Usage",
            ["中断占脉冲间隔"] = "Pulse ISR Interval Usage",
            ["任务Stack水位"] = "Task Stack Watermark",
            ["槽位"] = "Slot",
            ["任务名"] = "Task Name",
            ["已用(字节)"] = "Used (bytes)",
            ["容量(字节)"] = "Capacity",
            ["状态"] = "Status",
            ["最近(us)"] = "Last (us)",
            ["最大(us)"] = "Max (us)",
            ["最短间隔"] = "Min interval",
            ["中断占间隔"] = "ISR interval load",
            ["总深度"] = "Stack depth",
            ["最小剩余"] = "Min free",
            ["最大已用"] = "Max used",
            ["指令测试"] = "Operation Test",
            ["操作测试"] = "Operation Test",
            ["操作参数区"] = "Operation Parameters",
            ["测试"] = "Test",
            ["点表"] = "Point Table",
            ["全局点表"] = "Global Point Table",
            ["全局变量调试"] = "Global Variable Debug",
            ["读取"] = "Read",
            ["写入选中"] = "Write Selected",
            ["全部清零"] = "Clear All",
            ["本地"] = "Local",
            ["全部任务"] = "All Tasks",
            ["暂停全部"] = "Pause",
            ["继续全部"] = "Resume",
            ["复位全部"] = "Home",
            ["停止全部"] = "Stop",
            ["运行全部"] = "Run",
            ["运行/继续"] = "Run/Resume",
            ["连续运行/继续"] = "Continuous Run/Resume",
            ["立即停止"] = "Stop",
            ["偏移参数"] = "Offset Parameters",
            ["偏移R"] = "Offset R",
            ["偏移X"] = "Offset X",
            ["偏移Y"] = "Offset Y",
            ["偏移Z"] = "Offset Z",
            ["应用 -"] = "Apply -",
            ["应用+"] = "Apply +",
            ["移动到选中点"] = "Move to Point",
            ["设置为当前点"] = "Set Current",
            ["点阵参数"] = "Point Matrix Parameters",
            ["生成点阵"] = "Generate Matrix",
            ["起始X"] = "Start X",
            ["起始Y"] = "Start Y",
            ["结束X"] = "End X",
            ["结束Y"] = "End Y",
            ["点数"] = "Quantity",
            ["移动"] = "Move",
            ["点阵"] = "Point Matrix",
            ["运行中"] = "Running",
            ["暂停中"] = "Paused",
            ["结束停止"] = "Done",
            ["错误"] = "Error",
            ["结束"] = "End",
            ["输出IO"] = "Output IO",
            ["延时"] = "Delay (ms)",
            ["延时（毫秒）"] = "Delay (ms)",
            ["移动到点位"] = "Interpolated Move to Point",
            ["插补移动到点位"] = "Interpolated Move to Point",
            ["移动到XYZR"] = "Interpolated Move to Coordinates",
            ["插补移动到坐标"] = "Interpolated Move to Coordinates",
            ["相对移动"] = "Interpolated Move by Relative Coordinates",
            ["插补移动相对坐标"] = "Interpolated Move by Relative Coordinates",
            ["安全移动到点位"] = "Safe Move to Point",
            ["安全移动到坐标"] = "Safe Move to Coordinates",
            ["安全移动相对坐标"] = "Safe Move by Relative Coordinates",
            ["圆弧XY"] = "Arc XY",
            ["回零"] = "Three-Stage Home",
            ["三段回零"] = "Three-Stage Home",
            ["单段回零"] = "Single-Stage Home",
            ["單段回零"] = "Single-Stage Home",
            ["设置速度"] = "Set Speed/Accel",
            ["设置速度/加速度"] = "Set Speed/Accel",
            ["设置变量"] = "Set Variable",
            ["请求视觉偏移"] = "Request Vision Offset",
            ["跳转"] = "Jump",
            ["条件跳转"] = "Conditional Jump",
            ["电机运行"] = "Motor Run",
            ["电机停止"] = "Motor Stop",
            ["辅助电机运行"] = "Motor Run",
            ["辅助电机停止"] = "Motor Stop",
            ["輔助電機停止"] = "Motor Stop",
            ["设置电机方向"] = "Set Motor Direction",
            ["转盘运行"] = "Run Indexer",
            ["设置变量标志"] = "Set Variable Flag",
            ["读取MCU"] = "Read MCU",
            ["下载MCU"] = "Save to MCU",
            ["从MCU加载"] = "Load From MCU",
            ["全选"] = "Select All",
            ["删除"] = "Delete",
            ["插入"] = "Insert",
            ["新增"] = "Add",
            ["参数区"] = "Parameters",
            ["参数名"] = "Parameter",
            ["参数值"] = "Value",
            ["参数 / 摘要"] = "Parameters / Summary",
            ["说明"] = "Description",
            ["下载"] = "Download",
            ["保存到文件"] = "Save to File",
            ["本地保存"] = "Save Local",
            ["从文件加载"] = "Load From File",
            ["从MCU读取任务"] = "Load From MCU",
            ["下载到MCU"] = "Save To MCU",
            ["本地加载"] = "Load Local",
            ["当前任务"] = "Current Task",
            ["单步"] = "Step",
            ["停止"] = "Stop",
            ["暂停"] = "Pause",
            ["继续"] = "Resume",
            ["运行"] = "Run",
            ["下移"] = "Move Down",
            ["读取"] = "Read",
            ["上移"] = "Move Up",
            ["指令"] = "Command",
            ["指令参数区"] = "Command Parameters",
            ["操作"] = "Operation",
            ["长度"] = "Length",
            ["下载全部"] = "Download All",
            ["读取全部"] = "Read All",
            ["添加到序列 ->"] = "Add to Sequence ->",
            ["追加"] = "Append",
            ["视觉坐标"] = "Vision Coordinates",
            ["清空"] = "Clear",
            ["测试"] = "Test",
            ["计算"] = "Calculate",
            ["保存矩阵"] = "Save Matrix",
            ["计算矩阵"] = "Calculate Matrix",
            ["添加机器坐标"] = "Add Machine Point",
            ["添加视觉坐标"] = "Add Vision Point",
            ["加载矩阵"] = "Load Matrix",
            ["点动/ ROI"] = "Jog / ROI",
            ["设置为当前ROI"] = "Set ROI",
            ["定位到当前ROI"] = "Move ROI",
            ["评估ROI"] = "Evaluate ROI",
            ["加载ROI"] = "Load ROI",
            ["删除ROI"] = "Delete ROI",
            ["保存ROI"] = "Save ROI",
            ["添加ROI"] = "Add ROI",
            ["内参标定"] = "Camera Calibration",
            ["采集图像"] = "Capture Image",
            ["数量"] = "Count",
            ["系统监控"] = "System Monitor",
            ["任务空间占用"] = "Task Space Usage",
            ["系统状态"] = "System Status",
            ["电机状态"] = "Motor Status",
            ["输出IO 状态（Y)"] = "Output IO Status (Y)",
            ["输入IO 状态(X)"] = "Input IO Status (X)",
            ["系统参数"] = "System Settings",
            ["显示名称字典"] = "Display Name Dictionary",
            ["重新加载"] = "Reload",
            ["保存"] = "Save",
            ["显示名称"] = "Display Name",
            ["请选择编号"] = "Select an ID",
            ["编号"] = "ID",
            ["X输入"] = "X Inputs",
            ["Y输出"] = "Y Outputs",
            ["电机"] = "Motors",
            ["运动系统参数"] = "Motion System Settings",
            ["下载保存"] = "Save To MCU",
            ["机器模式: 启用CNC插补算法"] = "Machine mode: CNC interpolation",
            ["通用参数"] = "Common Parameters",
            ["系统模式"] = "System Mode",
            ["通用模式"] = "General Mode",
            ["非插补模式"] = "Non-Interpolation Mode",
            ["非插补参数"] = "Non-Interpolation Parameters",
            ["插补模式"] = "Interpolation Mode",
            ["插补参数"] = "Interpolation Parameters",
            ["多轴插补模式"] = "Multi-Axis Interpolation",
            ["多轴插补参数"] = "Multi-Axis Interpolation Parameters",
            ["启用R轴"] = "Enable R Axis",
            ["启用R轴限位(X3)"] = "Enable R Limit (X3)",
            ["启用视觉"] = "Enable Vision",
            ["三轴最大脉冲 X/Y/Z"] = "Axis Max Pulses X/Y/Z",
            ["四轴最大脉冲 X/Y/Z/R"] = "Axis Max Pulses X/Y/Z/R",
            ["Home贴近速度(Hz)"] = "Home Latch Speed (Hz)",
            ["Home退开速度(Hz)"] = "Home Backoff Speed (Hz)",
            ["Reset速度(Hz)"] = "Reset Speed (Hz)",
            ["启用"] = "Enable",
            ["运行结束位置 X/Y/Z/R"] = "Run End Position X/Y/Z/R",
            ["Home后初始位置 X/Y/Z/R"] = "Home Initial Position X/Y/Z/R",
            ["Home搜索速度(Hz)"] = "Home Search Speed (Hz)",
            ["XY圆弧插补加速度"] = "Arc Interp Master-Axis Accel",
            ["XY圆弧插补主轴最大速度(Hz)"] = "Arc Interp Master-Axis Max Speed (Hz)",
            ["圆弧插补主轴最大速度(Hz)"] = "Arc Interp Master-Axis Max Speed (Hz)",
            ["圆弧插补主轴加速度(pulse/s2)"] = "Arc Interp Master-Axis Accel (pulse/s2)",
            ["插补主轴最大速度(Hz)"] = "Linear Interp Master-Axis Max Speed (Hz)",
            ["多轴插补运动主轴加速度(pulse/s2)"] = "Linear Interp Master-Axis Accel (pulse/s2)",
            ["单轴运动加速度(pulse/s2)"] = "Non-Interp Motor Accel/Decel (pulse/s2)",
            ["非插补电机运动加减速(pulse/s2)"] = "Non-Interp Motor Accel/Decel (pulse/s2)",
            ["圆弧向心加速度"] = "Arc Interp Master-Axis Accel",
            ["圆弧切向最大速度(Hz)"] = "Arc Interp Master-Axis Max Speed (Hz)",
            ["直线插补加速度(pulse/s2)"] = "Linear Interp Master-Axis Accel (pulse/s2)",
            ["直线插补主轴加速度(pulse/s2)"] = "Linear Interp Master-Axis Accel (pulse/s2)",
            ["XYZ轴直线加速度"] = "Linear Interp Master-Axis Accel (pulse/s2)",
            ["起步速度(Hz)"] = "Start Speed (Hz)",
            ["多轴直线插补主轴最大速度(Hz)"] = "Linear Interp Master-Axis Max Speed (Hz)",
            ["直线插补主轴最大速度(Hz)"] = "Linear Interp Master-Axis Max Speed (Hz)",
            ["直线插补最大速度(Hz)"] = "Linear Interp Master-Axis Max Speed (Hz)",
            ["直线最大速度(Hz)"] = "Linear Interp Master-Axis Max Speed (Hz)",
            ["脉冲当量(nm/pulse)"] = "Pulse Length Equivalent (nm/pulse)",
            ["脉冲长度(纳米)当量"] = "Pulse Length Equivalent (nm/pulse)",
            ["R轴脉冲角度当量(n脉冲/度)"] = "R Pulse Angle Equivalent (pulse/deg)",
            ["机器: 未连接"] = "Machine: Disconnected",
            ["心跳: 无"] = "Heartbeat: None",
            ["空"] = "Empty",
            ["槽位"] = "Slot",
            ["任务名"] = "Task Name",
            ["已用(字节)"] = "Used (bytes)",
            ["容量(字节)"] = "Capacity",
            ["状态"] = "Status",
            ["名称"] = "Name",
            ["机器x"] = "Machine X",
            ["机器y"] = "Machine Y",
            ["应用并保存"] = "Apply & Save",
            ["物料"] = "Material",
            ["真空"] = "Vacuum",
            ["X轴原点"] = "X Home",
            ["Y轴原点"] = "Y Home",
            ["Z轴原点"] = "Z Home",
            ["X轴方向"] = "X Direction",
            ["Y轴方向"] = "Y Direction",
            ["Z轴方向"] = "Z Direction"
        };
        // Boot-only hardware can disappear during removable-storage enumeration.
        // Keep retrying inside the same update session until the selected device returns.
        private static readonly TimeSpan BootloaderOnlyUpdateRetryInterval = TimeSpan.FromSeconds(60);

        /// <summary>
        /// This table holds nine homing orders lettered A to I, so an entry's array index is its
        /// letter minus 'A'; for example, G is index 6. Each text is the letter, two spaces, then
        /// axes separated by /, with parentheses grouping axes such as (XY), and Z comes first in
        /// all nine. Inserting an entry in the middle would shift the index of every later letter.
        /// </summary>
        private static readonly string[] HomeResetOrders =
        {
            "A  Z/X/Y/R",
            "B  Z/X/R/Y",
            "C  Z/Y/X/R",
            "D  Z/Y/R/X",
            "E  Z/R/X/Y",
            "F  Z/R/Y/X",
            "G  Z/(XY)/R",
            "H  Z/R/(XY)",
            "I  Z/(XYR)"
        };

        private static readonly JsonSerializerOptions ProjectTextJsonOptions = new()
        {
            Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
            PropertyNameCaseInsensitive = true
        };

        /// <summary>
        /// The five timer actions are in fixed order, from START at index 0 to RESET at index 4,
        /// all upper-case like the operation codes. A plain array offers no hashed or
        /// case-insensitive lookup, so finding an action by value means an exact comparison against
        /// each of the five entries.
        /// </summary>
        private static readonly string[] TimerActions =
        {
            "START",
            "PAUSE",
            "RESUME",
            "STOP",
            "RESET"
        };
    }
}
