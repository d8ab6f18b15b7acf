/*
 * Exercises the program editor by reaching MainForm's private members through WindowDriver's
 * reflection helpers Set, Get, Call and Nested. Most tests build a bare editor with NewEditor,
 * feed it step models made by Operation, and compare compact strings read back by ParameterRows,
 * PointRows or Steps. Tests that need a live window use ProgramTransferTests.Window over a
 * McuStandIn host; one signs in and builds a full MainForm, and one runs its body in a separate
 * host process through OwnHostProcess. The grouping test works on the shared database's
 * Ui.OperationGroups section and puts back whatever was stored there before.
 */
using System.Reflection;
using System.Runtime.Serialization;
using SyneRex.McuStand;
using static SyneRex.Tests.WindowDriver;

namespace SyneRex.Tests;

/// <summary>
/// The controller window's program editor: parameter rows and step summaries per operation
/// type in both languages, point offsets and generation, the function editor dialog and the
/// operation grouping store. The editor methods run on a MainForm built without its constructor,
/// holding only the grids and fields they use.
/// </summary>
// The window test signs in, which sets the shared UI language, so this runs apart from the language tests.
[Collection(nameof(LocalizationTests))]
public class ProgramEditorTests
{
    /// <summary>
    /// Builds a grid with one text column per name and stores the grid and each column in the
    /// MainForm fields of the same names, so editor code that reaches columns through its fields
    /// finds them. AllowUserToAddRows is off so Rows holds only rows the code adds, with no
    /// trailing new-row placeholder for the readers to skip.
    /// </summary>
    private static DataGridView Grid(MainForm form, string field, params string[] columns)
    {
        var grid = new DataGridView { AllowUserToAddRows = false };
        foreach (string name in columns)
        {
            var column = new DataGridViewTextBoxColumn { Name = name };
            grid.Columns.Add(column);
            Set(form, name, column);
        }
        Set(form, field, grid);
        return grid;
    }

    private static MainForm NewEditor(bool english)
    {
        // GetUninitializedObject skips every constructor, so the form has no controls or resources
        // and only the fields set below hold values.
        var form = (MainForm)FormatterServices.GetUninitializedObject(typeof(MainForm));
        // Form inherits a finalizer, and suppressing it keeps that cleanup from running on an
        // object whose constructor never ran.
        GC.SuppressFinalize(form);
        // The language is set by enum name, English or Chinese, before anything that reads it is
        // called.
        Set(form, "_uiLanguage", Enum.Parse(Nested("UiLanguage"), english ? "English" : "Chinese"));
        // CreateDefault is static, so it is invoked with a null target and no arguments.
        Set(form, "displayNames", Nested("DisplayNameConfig").GetMethod("CreateDefault", Any)!.Invoke(null, null));
        // Each of these fields gets a new instance of its own declared type, made with that type's
        // parameterless constructor.
        foreach (string name in new[] { "uiTextResources", "_programPoints", "roiList" })
        {
            FieldInfo field = typeof(MainForm).GetField(name, Any)!;
            field.SetValue(form, Activator.CreateInstance(field.FieldType));
        }
        Call(form, "EnforceCurrentTaskButtonUiText");
        // The slots come from the form's own factory, so step editing starts from its normal
        // default slots.
        Set(form, "_programSlots", Call(form, "CreateDefaultProgramSlots"));
        Set(form, "tsLblStatus", new ToolStripStatusLabel());
        // Column order matters to the readers below: ParameterRows takes the name from cell 0 and
        // the value from cell 1, and PointRows drops cell 0, the label.
        Grid(form, "dgvProgramParams", "colProgramParamName", "colProgramParamValue", "colProgramParamDescription");
        Grid(form, "dgvProgramSequence", "colProgramSeqMark");
        Grid(form, "dgvProgramPoints", "colProgramPointLabel", "colProgramPointIndex", "colProgramPointX", "colProgramPointY", "colProgramPointZ", "colProgramPointR");
        return form;
    }

    /// <summary>A step of the given type; parameters as "key=value;key=value".</summary>
    private static object Operation(string type, string parameters = "")
    {
        // The last argument allows a non-public constructor.
        object model = Activator.CreateInstance(Nested("ProgramOperationRowModel"), true)!;
        model.GetType().GetProperty("Type")!.SetValue(model, type);
        var values = (Dictionary<string, string>)model.GetType().GetProperty("Parameters")!.GetValue(model)!;
        // Each pair is split at its first '=', so the value may itself hold '=': "condition=>="
        // gives key condition and value ">=", and "assign_mode=+" gives "+". An empty string
        // yields no pairs and leaves the dictionary as the model was created.
        foreach (string pair in parameters.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
            values[pair.Substring(0, pair.IndexOf('='))] = pair.Substring(pair.IndexOf('=') + 1);
        return model;
    }

    /// <summary>Each row as key:name=value, the name left out where it is the key itself.</summary>
    private static string ParameterRows(bool english, string type)
    {
        MainForm form = NewEditor(english);
        // The rows come from a model with no parameters set, so every value shown is the editor's
        // default for that type.
        Call(form, "AddProgramParamRowsForModel", Operation(type));
        var grid = (DataGridView)Get(form, "dgvProgramParams")!;
        // Tag holds the parameter key, cell 0 the shown name and cell 1 the value. Equals compares
        // them as objects, so "point_index=0" means the name shown is the key itself, while
        // "delay_ms:Delay (ms)=100" has a translated name.
        return string.Join(" | ", grid.Rows.Cast<DataGridViewRow>().Select(row =>
            (Equals(row.Tag, row.Cells[0].Value) ? row.Tag : $"{row.Tag}:{row.Cells[0].Value}") + "=" + row.Cells[1].Value));
    }

    /// <summary>
    /// Each case lists the expected rows in Chinese, then in English. Keys such as x, point_index
    /// and safe_z keep their raw name in both languages, and values such as 系统默认 are translated
    /// along with the names.
    /// </summary>
    [Theory]
    [InlineData("END", "说明=任务结束", "Description=Task End")]
    [InlineData("SYSTEM_INITIALIZE", "说明=停止全部任务和电机，复位IO、变量及任务运行状态", "Description=Stop all tasks + motors, then reset IO, variables, + task runtime")]
    [InlineData("TEST_PRECISION", "说明=电机回零后按Test脉冲数量往返指定次数并统计误差 | axis:Axis=M0 | test_pulse_count:Test脉冲数量=10000 | test_count:测试次数=10",
        "Description=Home one motor, move by the test pulse count repeatedly, + measure error | axis:Axis=M0 | test_pulse_count:Test Pulse Count=10000 | test_count:Test Count=10")]
    [InlineData("DELAY_MS", "delay_ms:延时（毫秒）=100", "delay_ms:Delay (ms)=100")]
    [InlineData("TIMER_START", "timer_id:任务定时器=T0 | action:操作=启动 | preset_ms:预设时间（毫秒）=1000", "timer_id:Task Timer=T0 | action:Action=Start | preset_ms:Preset (ms)=1000")]
    [InlineData("MOVE_POINT_ID", "point_index=0 | compensation_id:补偿ID=4294967295", "point_index=0 | compensation_id:Offset ID=4294967295")]
    [InlineData("MOVE_RELATIVE_POINT", "point_index=0 | compensation_id:补偿ID=4294967295", "point_index=0 | compensation_id:Offset ID=4294967295")]
    [InlineData("MOVE_XYZR", "x=0 | y=0 | z=0 | r=0 | compensation_id:补偿ID=4294967295", "x=0 | y=0 | z=0 | r=0 | compensation_id:Offset ID=4294967295")]
    [InlineData("MOVE_RELATIVE", "x=0 | y=0 | z=0 | r=0 | compensation_id:补偿ID=4294967295", "x=0 | y=0 | z=0 | r=0 | compensation_id:Offset ID=4294967295")]
    [InlineData("MOVE_XYZ_WITH_OFFSET", "point_index:点位编号=0 | offset_option:Offset选项=XY | roi_id:补偿ID=0", "point_index:Point Index=0 | offset_option:Offset Option=XY | roi_id:Offset ID=0")]
    [InlineData("SAFE_MOVE_POINT", "point_index=0 | safe_z=0 | compensation_id:补偿ID=4294967295", "point_index=0 | safe_z=0 | compensation_id:Offset ID=4294967295")]
    [InlineData("SAFE_MOVE_POINT_WITH_OFFSET", "point_index=0 | safe_z=0 | roi_id:补偿ID=0", "point_index=0 | safe_z=0 | roi_id:Offset ID=0")]
    [InlineData("SAFE_MOVE_XYZR", "x=0 | y=0 | z=0 | r=0 | safe_z=0 | compensation_id:补偿ID=4294967295", "x=0 | y=0 | z=0 | r=0 | safe_z=0 | compensation_id:Offset ID=4294967295")]
    [InlineData("MOVE_AXIS_ABSOLUTE", "axis:Axis=X | pulse_count:目标坐标（脉冲）=0 | compensation_id:补偿ID=4294967295", "axis:Axis=X | pulse_count:Target Coordinate (pulses)=0 | compensation_id:Offset ID=4294967295")]
    [InlineData("MOVE_AXIS_RELATIVE", "axis:Axis=X | pulse_count:相对坐标（脉冲）=0 | compensation_id:补偿ID=4294967295", "axis:Axis=X | pulse_count:Relative Coordinate (pulses)=0 | compensation_id:Offset ID=4294967295")]
    [InlineData("MOVE_AXIS_ABSOLUTE_WITH_OFFSET", "axis:Axis=X | pulse_count:目标坐标（脉冲）=0 | roi_id:补偿ID=0", "axis:Axis=X | pulse_count:Target Coordinate (pulses)=0 | roi_id:Offset ID=0")]
    [InlineData("MOVE_AXIS_ABSOLUTE_POINT", "axis:Axis=X | point_index=0 | compensation_id:补偿ID=4294967295", "axis:Axis=X | point_index=0 | compensation_id:Offset ID=4294967295")]
    [InlineData("ARC_XY", "x=0 | y=0 | z=0 | i:Δcx=0 | j:Δcy=0 | direction=CW", "x=0 | y=0 | z=0 | i:Δcx=0 | j:Δcy=0 | direction=CW")]
    [InlineData("ARC_THREE_POINT_XY", "start_x:起点X=0 | start_y:起点Y=0 | via_x:经过点X=0 | via_y:经过点Y=0 | end_x:终点X=0 | end_y:终点Y=0",
        "start_x:Start X=0 | start_y:Start Y=0 | via_x:Via X=0 | via_y:Via Y=0 | end_x:End X=0 | end_y:End Y=0")]
    [InlineData("CIRCLE_XY", "center_x:圆心X=0 | center_y:圆心Y=0 | radius:半径=1000 | direction=CW", "center_x:Center X=0 | center_y:Center Y=0 | radius:Radius=1000 | direction=CW")]
    [InlineData("ELLIPSE_XY", "z=0 | i:Δcx=0 | j:Δcy=0 | major_radius:长半轴=1000 | minor_radius:短半轴=500 | rotation_angle_x1000:旋转角度×1000=0 | direction=CW",
        "z=0 | i:Δcx=0 | j:Δcy=0 | major_radius:Major Radius=1000 | minor_radius:Minor Radius=500 | rotation_angle_x1000:Rotation Angle ×1000=0 | direction=CW")]
    [InlineData("HOME", "home_mode:模式=2 | home_order:顺序=DEFAULT", "home_mode:Mode=2 | home_order:Order=DEFAULT")]
    [InlineData("RESET_AXIS", "axis:Axis=X | home_mode:模式=1", "axis:Axis=X | home_mode:Mode=1")]
    [InlineData("SET_MOTION_PROFILE",
        "start_rate_hz:启动速度（Hz）=系统默认 | line_rate_hz:直线最高速度（Hz）=系统默认 | line_accel_steps_s2:直线加速度（脉冲/s²）=系统默认 | arc_rate_hz:圆弧最高速度（Hz）=系统默认 | arc_accel_steps_s2:圆弧加速度（脉冲/s²）=系统默认 | pause_decel_steps_s2:暂停减速度（脉冲/s²）=系统默认",
        "start_rate_hz:Start Rate (Hz)=System Default | line_rate_hz:Linear Max Rate (Hz)=System Default | line_accel_steps_s2:Linear Acceleration (pulse/s²)=System Default | arc_rate_hz:Arc Max Rate (Hz)=System Default | arc_accel_steps_s2:Arc Acceleration (pulse/s²)=System Default | pause_decel_steps_s2:Pause Deceleration (pulse/s²)=System Default")]
    [InlineData("SET_HOME_PROFILE",
        "axis:Axis=X | stage1_rate_hz:第一段速度（Hz）=系统默认 | stage2_rate_hz:第二段速度（Hz）=系统默认 | stage3_rate_hz:第三段速度（Hz）=系统默认 | release_pulses:释放脉冲=系统默认 | max_travel_pulses:最大回零行程（脉冲）=系统默认",
        "axis:Axis=X | stage1_rate_hz:Stage 1 Speed (Hz)=System Default | stage2_rate_hz:Stage 2 Speed (Hz)=System Default | stage3_rate_hz:Stage 3 Speed (Hz)=System Default | release_pulses:Release Pulses=System Default | max_travel_pulses:Maximum Homing Travel (pulses)=System Default")]
    [InlineData("SET_AXIS_RATE_LIMIT",
        "x_rate_hz:X轴速度上限（Hz）=系统默认 | y_rate_hz:Y轴速度上限（Hz）=系统默认 | z_rate_hz:Z轴速度上限（Hz）=系统默认 | r_rate_hz:R轴速度上限（Hz）=系统默认",
        "x_rate_hz:X Axis Rate Limit (Hz)=System Default | y_rate_hz:Y Axis Rate Limit (Hz)=System Default | z_rate_hz:Z Axis Rate Limit (Hz)=System Default | r_rate_hz:R Axis Rate Limit (Hz)=System Default")]
    [InlineData("RESTORE_TASK_DEFAULTS", "group=ALL", "group=ALL")]
    [InlineData("SET_VAR", "variable_index=变量0 | assign_mode== | value=0", "variable_index=Variable 0 | assign_mode== | value=0")]
    [InlineData("RUN_MOTOR", "motor_index=M4 | run_mode:运行模式=连续模式 | pulse_count=0 | acceleration_steps_s2=32000", "motor_index=M4 | run_mode:Run Mode=Continuous | pulse_count=0 | acceleration_steps_s2=32000")]
    [InlineData("SET_MOTOR_SPEED", "motor_index=M4 | speed_hz=系统默认", "motor_index=M4 | speed_hz=System Default")]
    [InlineData("STOP_MOTOR", "motor_index=M4 | deceleration_steps_s2=32000", "motor_index=M4 | deceleration_steps_s2=32000")]
    [InlineData("SET_MOTOR_DIRECTION", "motor_index=M4 | direction=0", "motor_index=M4 | direction=0")]
    [InlineData("REQUEST_ROI_OFFSET", "roi_id:补偿ID=0", "roi_id:Offset ID=0")]
    [InlineData("OFFSET_COMPENSATION", "axis:Axis=X | roi_id:补偿ID=0", "axis:Axis=X | roi_id:Offset ID=0")]
    [InlineData("JUMP", "target_mark:目标 Mark=", "target_mark:Target Mark=")]
    [InlineData("CALL_FUNCTION", "function_id:函数=0", "function_id:Function=0")]
    [InlineData("IO_WRITE", "io_index:Y输出=Y0 | io_value:操作=闭合 | delay_ms:延时（毫秒）=0", "io_index:Y Output=Y0 | io_value:Action=Close | delay_ms:Delay (ms)=0")]
    [InlineData("RUN_INDEXER", "target:对象=M0 | input_index:感应器=X0", "target:Target=M0 | input_index:Sensor=X0")]
    [InlineData("PICK", "point_index=0 | safe_z=0 | io_index:Y输出=Y18 | io_value:IO状态=闭合 | io_delay_ms:IO延时ms=100",
        "point_index=0 | safe_z=0 | io_index:Y Output=Y18 | io_value:IO State=Close | io_delay_ms:IO Delay ms=100")]
    [InlineData("JUMP_IF_INPUT", "input_index:输入值1=X0 | compare_source:输入值2=XSTATE_CLOSE | condition:条件== | target_mark:跳转=本行",
        "input_index:Input Value 1=X0 | compare_source:Input Value 2=XSTATE_CLOSE | condition:Condition== | target_mark:Target=本行")]
    [InlineData("WAIT_FOR_SIGNAL", "input_index:输入值1=X0 | compare_source:输入值2=XSTATE_CLOSE | condition:条件== | timeout_ms:超时(ms)=0 | timeout_output:超时输出=Y4 | timeout_error_code:错误码=",
        "input_index:Input Value 1=X0 | compare_source:Input Value 2=XSTATE_CLOSE | condition:Condition== | timeout_ms:Timeout (ms)=0 | timeout_output:Timeout Output=Y4 | timeout_error_code:Error Code=")]
    public void ParameterRowsFollowTheOperationType(string type, string chinese, string english)
    {
        // Each call builds its own editor, so the two languages share no form state.
        Assert.Equal(chinese, ParameterRows(false, type));
        Assert.Equal(english, ParameterRows(true, type));
    }

    /// <summary>
    /// Parameters are given only in part, and the expected summaries show what the editor fills in
    /// for a missing or default value. Examples are 补偿 无 / Offset None where compensation_id is
    /// absent, 当前值 / Current for an unset profile field, and 系统默认 / Default for the literal
    /// DEFAULT.
    /// </summary>
    [Theory]
    [InlineData("END", "", "结束执行", "End execution")]
    [InlineData("SYSTEM_INITIALIZE", "", "停止全部任务 恢复启动状态", "Stop all tasks  restore startup state")]
    [InlineData("TEST_PRECISION", "axis=M2;test_pulse_count=2000;test_count=5", "M2  回零后 2000 脉冲 × 5 次", "M2  After homing 2000 pulses × 5")]
    [InlineData("IO_WRITE", "io_index=3;io_value=1;delay_ms=20", "Y3 = 断开  延时 20 ms", "Y3 = Open  Delay 20 ms")]
    [InlineData("DELAY_MS", "delay_ms=250", "延时 250 ms", "Delay 250 ms")]
    [InlineData("TIMER_START", "timer_id=T2;preset_ms=500", "T2  启动  500 ms", "T2  Start  500 ms")]
    [InlineData("MOVE_POINT_ID", "point_index=3;compensation_id=2", "点位 3  补偿 2", "Point 3  Offset 2")]
    [InlineData("MOVE_XYZR", "x=1;y=2;z=3;r=4", "X=1 Y=2 Z=3 R=4  补偿 无", "X=1 Y=2 Z=3 R=4  Offset None")]
    [InlineData("MOVE_XYZ_WITH_OFFSET", "point_index=5;offset_option=X;roi_id=1", "点位 5  补偿轴 X  补偿 1", "Point 5  Offset axes X  Offset 1")]
    [InlineData("SAFE_MOVE_POINT", "point_index=2;safe_z=-500;compensation_id=0", "点位 2  安全Z -500  补偿 0", "Point 2  Safe Z -500  Offset 0")]
    [InlineData("SAFE_MOVE_POINT_WITH_OFFSET", "point_index=2;safe_z=100;roi_id=3", "点位 2  安全Z 100  补偿 3", "Point 2  Safe Z 100  Offset 3")]
    [InlineData("SAFE_MOVE_XYZR", "x=1;y=2;z=3;r=4;safe_z=7", "X=1 Y=2 Z=3 R=4  安全Z 7  补偿 无", "X=1 Y=2 Z=3 R=4  Safe Z 7  Offset None")]
    [InlineData("MOVE_AXIS_RELATIVE", "axis=Z;pulse_count=-200", "Z  坐标 -200  补偿 无", "Z  Coordinate -200  Offset None")]
    [InlineData("MOVE_AXIS_ABSOLUTE_WITH_OFFSET", "axis=Y;pulse_count=50;roi_id=2", "Y  坐标 50  补偿 2", "Y  Coordinate 50  Offset 2")]
    [InlineData("MOVE_AXIS_ABSOLUTE_POINT", "axis=R;point_index=4", "R  点位 4  补偿 无", "R  Point 4  Offset None")]
    [InlineData("ARC_XY", "x=10;y=20;i=5;j=-5;direction=CCW", "X=10 Y=20 Z=0  ΔCX=5 ΔCY=-5  方向 CCW", "X=10 Y=20 Z=0  ΔCX=5 ΔCY=-5  Direction CCW")]
    [InlineData("ARC_THREE_POINT_XY", "start_x=1;start_y=2;via_x=3;via_y=4;end_x=5;end_y=6",
        "起点 X=1 Y=2  经点 X=3 Y=4  终点 X=5 Y=6", "Start X=1 Y=2  Via X=3 Y=4  End X=5 Y=6")]
    [InlineData("CIRCLE_XY", "center_x=100;center_y=200;radius=50", "圆心 X=100 Y=200  半径 50  方向 CW", "Center X=100 Y=200  Radius 50  Direction CW")]
    [InlineData("ELLIPSE_XY", "z=1;i=2;j=3;major_radius=40;minor_radius=20;rotation_angle_x1000=45500;direction=CCW",
        "Z=1 ΔCX=2 ΔCY=3  长半径 40  短半径 20  转角 45500 × 0.001°  方向 CCW", "Z=1 ΔCX=2 ΔCY=3  Major radius 40  Minor radius 20  Angle 45500 × 0.001°  Direction CCW")]
    [InlineData("HOME", "home_mode=1;home_order=B", "单段回零  顺序 B", "Single-stage home  Order B")]
    [InlineData("RESET_AXIS", "axis=Y;home_mode=2", "Y  三段回零", "Y  Three-stage home")]
    [InlineData("SET_MOTION_PROFILE", "start_rate_hz=500;line_rate_hz=DEFAULT",
        "起速 500 Hz  直线速度 系统默认  直线加速度 当前值  圆弧速度 当前值  圆弧加速度 当前值  暂停减速度 当前值",
        "Start 500 Hz  Line speed Default  Line accel Current  Arc speed Current  Arc accel Current  Pause decel Current")]
    [InlineData("SET_HOME_PROFILE", "axis=Z;stage1_rate_hz=1000;release_pulses=200",
        "Z  一段速度 1000 Hz  二段速度 当前值  三段速度 当前值  退开 200 pulse  最大行程 当前值",
        "Z  Stage 1 1000 Hz  Stage 2 Current  Stage 3 Current  Backoff 200 pulse  Max travel Current")]
    [InlineData("SET_AXIS_RATE_LIMIT", "x_rate_hz=9000", "X 9000 Hz  Y 当前值  Z 当前值  R 当前值", "X 9000 Hz  Y Current  Z Current  R Current")]
    [InlineData("RESTORE_TASK_DEFAULTS", "group=HOME", "恢复 回零参数", "Restore Homing")]
    [InlineData("SET_VAR", "variable_index=3;assign_mode=+;value=2", "变量3 += 2", "Variable 3 += 2")]
    [InlineData("RUN_MOTOR", "motor_index=5;run_mode=fixed_pulses;pulse_count=800;acceleration_steps_s2=1000",
        "M5  固定脉冲 800  加速度 1000 pulse/s²", "M5  Pulses 800  Accel 1000 pulse/s²")]
    [InlineData("SET_MOTOR_SPEED", "motor_index=1;speed_hz=3000", "M1  速度 3000 Hz", "M1  Speed 3000 Hz")]
    [InlineData("STOP_MOTOR", "motor_index=2;deceleration_steps_s2=5000", "M2  减速度 5000 pulse/s²", "M2  Decel 5000 pulse/s²")]
    [InlineData("SET_MOTOR_DIRECTION", "motor_index=6;direction=1", "M6  方向 1", "M6  Direction 1")]
    [InlineData("RUN_INDEXER", "target=Y5;input_index=X3", "对象 Y5  感应器 X3", "Target Y5  Sensor X3")]
    [InlineData("REQUEST_ROI_OFFSET", "roi_id=4", "补偿 4", "Offset 4")]
    [InlineData("OFFSET_COMPENSATION", "axis=Y;roi_id=1", "Y  补偿 1", "Y  Offset 1")]
    [InlineData("PICK", "point_index=1;safe_z=30;io_index=20;io_value=1;io_delay_ms=250", "点位 1  安全Z 30  Y20 = 断开  延时 250 ms", "Point 1  Safe Z 30  Y20 = Open  Delay 250 ms")]
    [InlineData("JUMP", "target_mark=A1", "跳转 A1", "Jump A1")]
    [InlineData("CALL_FUNCTION", "function_id=7", "F7", "F7")]
    [InlineData("WAIT_FOR_SIGNAL", "input_index=X2;compare_source=手动输入;compare_value=1;condition=<>;timeout_ms=1500;timeout_output=6",
        "X2 != 1  1500 ms  Y6  ", "X2 != 1  1500 ms  Y6  ")]
    [InlineData("JUMP_IF_INPUT", "input_index=X1;condition=>=;compare_source=X0", "X1 >= X0  跳转 本行", "X1 >= X0  Jump This row")]
    public void SummariesReadTheStepInBothLanguages(string type, string parameters, string chinese, string english)
    {
        // Operation is called once per language, so the two editors get separate models.
        Assert.Equal(chinese, Call(NewEditor(false), "BuildProgramOperationSummary", Operation(type, parameters)));
        Assert.Equal(english, Call(NewEditor(true), "BuildProgramOperationSummary", Operation(type, parameters)));
    }

    /// <summary>
    /// Joins every cell after the label with commas, index first and then X, Y, Z and R: a row ("",
    /// "0", "100", "200", "-5", "0") reads "0,100,200,-5,0".
    /// </summary>
    private static string[] PointRows(DataGridView grid) => grid.Rows.Cast<DataGridViewRow>()
        .Select(row => string.Join(",", row.Cells.Cast<DataGridViewCell>().Skip(1).Select(cell => cell.Value))).ToArray();

    /// <summary>
    /// Each box is a new TextBox stored straight into the named field, with no parent control.
    /// </summary>
    private static void SetText(MainForm form, params (string Field, string Text)[] boxes)
    {
        foreach (var (field, text) in boxes)
            Set(form, field, new TextBox { Text = text });
    }

    [Fact]
    public void OffsetsAreAddedToOrSubtractedFromTheSelectedPoints()
    {
        MainForm form = NewEditor(false);
        var grid = (DataGridView)Get(form, "dgvProgramPoints")!;
        // After the empty label each row holds index, X, Y, Z and R; row 1 has the non-number x in
        // its X cell.
        grid.Rows.Add("", "0", "100", "200", "-5", "0");
        grid.Rows.Add("", "1", "x", "1", "2", "3");
        grid.Rows.Add("", "2", "7", "7", "7", "7");
        grid.Rows[0].Selected = true;
        grid.Rows[1].Selected = true;
        // The R text has spaces around it and is still read as 90.
        SetText(form, ("txtProgramOffsetX", "5"), ("txtProgramOffsetY", "-10"), ("txtProgramOffsetZ", "0"), ("txtProgramOffsetR", " 90 "));

        // Minus subtracts each offset. Row 0 gives 100-5=95, 200-(-10)=210, -5-0=-5 and 0-90=-90.
        // Row 1 gives 0-5=-5 for the x cell, 1+10=11, 2 and 3-90=-87.
        Call(form, "btnProgramApplyOffsetMinusClick");
        // A cell that is not a number counts as 0; the unselected row keeps its values.
        Assert.Equal(new[] { "0,95,210,-5,-90", "1,-5,11,2,-87", "2,7,7,7,7" }, PointRows(grid));
        // Plus adds the offsets back and restores row 0. Row 1's X comes back as 0, not x, because
        // the first pass replaced the text with a number.
        Call(form, "btnProgramApplyOffsetPlusClick");
        Assert.Equal(new[] { "0,100,200,-5,0", "1,0,1,2,3", "2,7,7,7,7" }, PointRows(grid));
    }

    [Fact]
    public void GeneratedPointsRunEvenlyFromStartToEndAfterTheExistingOnes()
    {
        SignInBuiltIn();
        // The window is built on an empty program template with callbacks that do nothing, then
        // shown and pumped once before the grid is read.
        using var form = new MainForm(HostCentralDatabase.Shared.EnsureEmptyProgramTemplate(), () => { }, _ => { });
        form.Show();
        Application.DoEvents();
        var grid = (DataGridView)Get(form, "dgvProgramPoints")!;
        // A hand-added point whose index cell is empty; the expected rows read it back as index 0,
        // ahead of the generated ones.
        grid.Rows.Add("P", "", "1", "1", "1", "1");
        foreach (var (field, text) in new[] { ("txtProgramPointStartX", "0"), ("txtProgramPointStartY", "100"), ("txtProgramPointEndX", "10"), ("txtProgramPointEndY", "-100") })
            ((TextBox)Get(form, field)!).Text = text;
        ((NumericUpDown)Get(form, "nudProgramPointCount")!).Value = 4;

        ((Button)form.Controls.Find("btnProgramGeneratePointMatrix", true).Single()).PerformClick();
        // Four points run from (0,100) to (10,-100) in three equal steps of (10/3, -200/3),
        // rounded to the nearest whole number: 3.33 gives 3, 6.67 gives 7 and ±33.33 gives ±33.
        // Their Z and R are 0, and they take indices 1 to 4.
        Assert.Equal(new[] { "0,1,1,1,1", "1,0,100,0,0", "2,3,33,0,0", "3,7,-33,0,0", "4,10,-100,0,0" }, PointRows(grid).Skip(grid.Rows.Count - 5));
        // The point list the MCU image is built from holds the new points too.
        Assert.Equal(grid.Rows.Count, ((System.Collections.IList)Get(form, "_programPoints")!).Count);
    }

    [Fact]
    public void FunctionEditorClosesOnlyWhenTheOwnerAcceptsTheName()
    {
        // The task editor window's buttons stay usable while the dialog is open.
        using var tool = new TaskEditorFloatingForm();
        // A button on the floating task editor window that counts its clicks; it is clicked while
        // the function dialog is modal.
        var append = new Button();
        int appended = 0;
        append.Click += (_, _) => appended++;
        tool.Controls.Add(append);
        tool.Show();
        using var editor = new FunctionEditorForm();
        // Task 2 and function 5 appear in the title checked at the end, and 夹取 is the starting
        // name.
        editor.Configure(2, 5, "夹取", english: true);
        var accepted = new List<string>();
        bool accept = false;
        // The validator records every name it is asked about and answers with the current value of
        // accept.
        editor.SaveValidator = name => { accepted.Add(name); return accept; };
        // Shown fires inside ShowDialog's modal loop, so everything in this handler happens while
        // the dialog is open.
        editor.Shown += (_, _) =>
        {
            // The name box and Save button are found by layout: the dialog's single
            // FlowLayoutPanel holds one TextBox and a button whose text is Save.
            var nameBox = editor.Controls.OfType<FlowLayoutPanel>().Single().Controls.OfType<TextBox>().Single();
            var save = editor.Controls.OfType<FlowLayoutPanel>().Single().Controls.OfType<Button>().First(button => button.Text == "Save");
            Assert.Equal("夹取", nameBox.Text);
            append.PerformClick();
            // The validator refuses this first save, so DialogResult stays None and the dialog
            // stays open.
            save.PerformClick();
            Assert.Equal(DialogResult.None, editor.DialogResult);
            nameBox.Text = "Pick";
            accept = true;
            // With accept set, this save is taken and ShowDialog returns OK.
            save.PerformClick();
        };

        Assert.Equal(DialogResult.OK, editor.ShowDialog());
        // The validator saw both names in order, and the tool window's button took the one click
        // made during the dialog.
        Assert.Equal(new[] { "夹取", "Pick" }, accepted);
        Assert.Equal(1, appended);
        Assert.Equal("Task 2 · Function F5", editor.Text);
    }

    [Fact]
    public void RegroupedOperationsAreFoundRegroupedAfterARestart()
    {
        const string section = "Ui.OperationGroups";
        // Any stored section is kept aside and removed so that Load starts from the built-in
        // grouping. The finally block removes what the test saved and writes the kept section
        // back.
        bool hadStored = HostCentralDatabase.Shared.TryLoadConfiguration(section, out OperationGroupSettings? stored);
        HostCentralDatabase.Shared.DeleteConfiguration(section);
        try
        {
            string[] catalog = { "HOME", "SET_VAR", "DELAY_MS" };
            OperationGroupSettings settings = OperationGroupingStore.Load(catalog);
            // With nothing stored, HOME is in the homing group.
            Assert.Contains("HOME", settings.Groups.Single(group => group.Id == "homing").OperationTypes);

            OperationGroupingStore.Assign(settings, "HOME", "flow");
            OperationGroupingStore.Save(settings, catalog);
            // A type the catalog gains later lands in its default group, and one it lost is gone.
            OperationGroupSettings reloaded = OperationGroupingStore.Load(new[] { "HOME", "SET_VAR", "END" });

            // The flow group keeps SET_VAR first, then the reassigned HOME, then END, which joins
            // after them.
            Assert.Equal(new[] { "SET_VAR", "HOME", "END" }, reloaded.Groups.Single(group => group.Id == "flow").OperationTypes);
            // The homing group is still present after losing its only type, but it is empty.
            Assert.Empty(reloaded.Groups.Single(group => group.Id == "homing").OperationTypes);
            Assert.DoesNotContain(reloaded.Groups, group => group.OperationTypes.Contains("DELAY_MS"));
        }
        finally
        {
            HostCentralDatabase.Shared.DeleteConfiguration(section);
            // Only a section that existed before is written back; otherwise the deletion above
            // leaves none.
            if (hadStored) HostCentralDatabase.Shared.SaveConfiguration(section, stored);
        }
    }

    /// <summary>The current task's steps as Type(key=value,…), read from the rows' models.</summary>
    private static string Steps(MainForm form) => string.Join(" ", ((DataGridView)Get(form, "dgvProgramSequence")!).Rows.Cast<DataGridViewRow>()
        .Select(row => Call(form, "GetProgramOperationModel", row)!).Select(model => model.GetType().GetProperty("Type")!.GetValue(model) + "(" + string.Join(",",
            ((Dictionary<string, string>)model.GetType().GetProperty("Parameters")!.GetValue(model)!).OrderBy(pair => pair.Key).Select(pair => pair.Key + "=" + pair.Value)) + ")"));

    [Fact]
    public void InsertedDeletedAndMovedStepsKeepTheirOwnParameters()
    {
        using var standIn = new McuStandIn();
        using var window = new ProgramTransferTests.Window(standIn.Host);
        MainForm form = window.Form;
        var parameters = (DataGridView)Get(form, "dgvProgramParams")!;
        // Writes delay_ms in the parameter grid, which shows the selected step. The value goes
        // straight into the cell's Value, not through an edit.
        void Delay(string value) => parameters.Rows.Cast<DataGridViewRow>().Single(row => Equals(row.Tag, "delay_ms")).Cells["colProgramParamValue"].Value = value;
        Call(form, "InsertProgramOperationRow", 0, "IO_WRITE");
        Delay("333");
        // task is the whole step list as Steps renders it, and output is its first step, the
        // IO_WRITE just inserted at row 0.
        string task = Steps(form), output = task.Substring(0, task.IndexOf(' '));

        Call(form, "InsertProgramOperationRow", 0, "DELAY_MS");
        // The new DELAY_MS lands at row 0 with its default 100 while the IO_WRITE keeps its 333,
        // so each step carries its own parameters. Steps sorts the keys, which keeps the strings
        // comparable.
        Assert.Equal("DELAY_MS(delay_ms=100) " + task, Steps(form));
        Delay("250");
        // The inserted row is the selected one, so deleting it brings back exactly the list from
        // before, with its 250 gone.
        Call(form, "DeleteSelectedProgramOperation");
        Assert.Equal(task, Steps(form));
        Call(form, "InsertProgramOperationRow", 0, "DELAY_MS");
        Delay("250");
        // Moving the selected DELAY_MS down one row puts it right after the first step, still
        // holding the 250 written to it.
        Call(form, "MoveSelectedProgramOperation", 1);
        Assert.Equal(task.Insert(output.Length, " DELAY_MS(delay_ms=250)"), Steps(form));
    }

    /// <summary>Under Mono a button doesn't end the parameter grid's edit, so the step was written
    /// from the cell's old value.</summary>
    [Fact]
    public void AParameterStillBeingTypedReachesItsStepOnInsertAndMove()
    {
        using var standIn = new McuStandIn();
        using var window = new ProgramTransferTests.Window(standIn.Host);
        MainForm form = window.Form;
        ((TabControl)Get(form, "tabMain")!).SelectedTab = (TabPage)Get(form, "tabpageProgram")!;
        Call(form, "ApplyConfigurationModeUiLock");
        var parameters = (DataGridView)Get(form, "dgvProgramParams")!;
        void TypeDelay(string value)
        {
            parameters.CurrentCell = parameters.Rows.Cast<DataGridViewRow>().Single(row => Equals(row.Tag, "delay_ms")).Cells["colProgramParamValue"];
            // BeginEdit(true) opens the cell's editor with its text selected, so the new text sits
            // in the editing control and is not yet in the cell.
            Assert.True(parameters.BeginEdit(true));
            parameters.EditingControl.Text = value;
        }
        Call(form, "InsertProgramOperationRow", 0, "DELAY_MS");
        TypeDelay("555");
        // Inserting must first take the 555 still being typed into DELAY_MS. The new IO_WRITE goes
        // to row 0 with its default delay_ms 0, which Steps lists first because the keys are
        // sorted.
        Call(form, "InsertProgramOperationRow", 0, "IO_WRITE");
        Assert.StartsWith("IO_WRITE(delay_ms=0,", Steps(form));
        Assert.Contains(" DELAY_MS(delay_ms=555) ", Steps(form));
        TypeDelay("444");
        // Down moves the selected IO_WRITE below DELAY_MS, carrying the 444 typed before the
        // click.
        Call(form, "btnProgramSeqDownClick");
        Assert.StartsWith("DELAY_MS(delay_ms=555) IO_WRITE(delay_ms=444,", Steps(form));
        TypeDelay("333");
        // Up moves it back to row 0 with the 333 typed last.
        Call(form, "btnProgramSeqUpClick");
        Assert.StartsWith("IO_WRITE(delay_ms=333,", Steps(form));
    }

    [Fact]
    public void DisplayNamesAreEditableInConfigurationModeButTheMotionModeRow()
    {
        using var standIn = new McuStandIn();
        using var window = new ProgramTransferTests.Window(standIn.Host);
        var tree = (TreeView)Get(window.Form, "treeDisplayNames")!;
        var box = (TextBox)Get(window.Form, "txtSelectedDisplayName")!;
        // Selects the second-level node whose Tag has the given Key, runs the lock, and reports
        // whether the name box is enabled.
        bool EditableAt(string key)
        {
            tree.SelectedNode = tree.Nodes.Cast<TreeNode>().SelectMany(group => group.Nodes.Cast<TreeNode>())
                .First(node => node.Tag?.GetType().GetProperty("Key")!.GetValue(node.Tag) as string == key);
            // The lock runs on every heartbeat.
            Call(window.Form, "ApplyConfigurationModeUiLock");
            return box.Enabled;
        }

        Assert.True(EditableAt("X3"));
        box.Text = "Door";
        // Committing writes the text into the X dictionary of displayNames under the node's key.
        Call(window.Form, "CommitSelectedDisplayName");
        object names = Get(window.Form, "displayNames")!;
        Assert.Equal("Door", ((Dictionary<string, string>)names.GetType().GetProperty("X")!.GetValue(names)!)["X3"]);
        // Variable19 is the one row this test expects the lock to keep read-only.
        Assert.False(EditableAt("Variable19"));
    }

    /// <summary>Each commit of the edit raised CellValueChanged, whose handler committed it again
    /// under Mono; a hang ends the test's own process.</summary>
    [Fact]
    public void PointsTypedIntoTheGridOrSetToTheCurrentPositionAreKept() => OwnHostProcess.Run(typeof(ProgramEditorTests),
        nameof(PointsTypedIntoTheGridOrSetToTheCurrentPositionAreKept), () =>
    {
        // The body runs only in the child process, and its watchdog is cut to 60 seconds from the
        // default 180.
        using var standIn = new McuStandIn();
        using var window = new ProgramTransferTests.Window(standIn.Host);
        var grid = (DataGridView)Get(window.Form, "dgvProgramPoints")!;
        var points = (System.Collections.IList)Get(window.Form, "_programPoints")!;
        // Reads X from the first point model in _programPoints, the list the editor keeps beside
        // the grid.
        int X() => (int)points[0]!.GetType().GetProperty("X")!.GetValue(points[0])!;
        void Type(string text)
        {
            grid.CurrentCell = grid.Rows[0].Cells["colProgramPointX"];
            grid.BeginEdit(true);
            grid.EditingControl.Text = text;
        }
        // A point row is added before the program tab is selected and the lock is applied.
        Call(window.Form, "AddProgramPointRow");
        ((TabControl)Get(window.Form, "tabMain")!).SelectedTab = (TabPage)Get(window.Form, "tabpageProgram")!;
        Call(window.Form, "ApplyConfigurationModeUiLock");

        int changes = 0;
        grid.CellValueChanged += (_, _) => changes++;
        Type("123");
        // ProcessDialogKey is protected, so Enter is sent by reflection; it commits the edit as
        // pressing Enter would.
        typeof(DataGridView).GetMethod("ProcessDialogKey", Any)!.Invoke(grid, [Keys.Enter]);
        Assert.Equal(123, X());
        // Mono raises it once more when the edit is committed again, and no more.
        Assert.InRange(changes, 1, 2);
        // This 7 is left uncommitted while the current position is set.
        Type("7");
        ((MachinePosition)Get(window.Form, "machinePos")!).X = 4567;
        Call(window.Form, "btnProgramSetCurrentPointClick");
        // The point keeps the machine position's 4567, and the typed 7 does not overwrite it.
        Assert.Equal(4567, X());
    }, watchdogSeconds: 60);
}
