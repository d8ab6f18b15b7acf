namespace SyneRex;

public partial class MainForm
{
    /// <summary>
    /// Creates the window's controls. Each control, column, page and status item is named after
    /// its field: AddButton, the "Control.&lt;Name&gt;" text keys and the task window find them by
    /// name. The program, monitor and settings pages, the affine cards and the display-name panel
    /// are placed again by code at run time (InitializeResponsiveHostLayout,
    /// ApplyLocalizedControlLayout); the bounds given here for them are start values only.
    /// Controls created in code (ratio group, error-code buttons, task timer page, menus) are not
    /// created here.
    /// </summary>
    private void InitializeComponent()
    {
        components = new System.ComponentModel.Container();
        timerUI = new System.Windows.Forms.Timer(components);
        bsRoi = new BindingSource(components);
        bsRule = new BindingSource(components);
        SuspendLayout();

        // ---- Window: the page tabs over the status strip ----
        tabMain = Docked(this, new TabControl(), nameof(tabMain), DockStyle.Fill);
        statusStripMain = Docked(this, new StatusStrip(), nameof(statusStripMain), DockStyle.Bottom);
        tsLblStatus = new ToolStripStatusLabel { Name = nameof(tsLblStatus), Text = "就绪", Spring = true, TextAlign = ContentAlignment.MiddleLeft };
        tsLblTestPrecisionResult = new ToolStripStatusLabel { Name = nameof(tsLblTestPrecisionResult) };
        tsLblMachineConn = new ToolStripStatusLabel { Name = nameof(tsLblMachineConn), Text = "未连接" };
        tsLblHeartbeat = new ToolStripStatusLabel { Name = nameof(tsLblHeartbeat) };
        tsLblLcState = new ToolStripStatusLabel { Name = nameof(tsLblLcState) };
        statusStripMain.Items.AddRange(new ToolStripItem[] { tsLblStatus, tsLblTestPrecisionResult, tsLblMachineConn, tsLblHeartbeat, tsLblLcState });

        tabpageProgram = Page(tabMain, new TabPage(), nameof(tabpageProgram), "任务编辑");
        tabpageMonitor = Page(tabMain, new TabPage(), nameof(tabpageMonitor), "系统监控");
        tabSysConfig = Page(tabMain, new TabPage(), nameof(tabSysConfig), "系统配置");
        tabpageVision = Page(tabMain, new TabPage(), nameof(tabpageVision), "视觉");
        tabpageCalib = Page(tabMain, new TabPage(), nameof(tabpageCalib), "相机标定");
        MotorAcc = Page(tabMain, new TabPage(), nameof(MotorAcc), "加速表");

        // ---- Program page ----
        groupBoxSelectProgram = Add(tabpageProgram, new GroupBox(), nameof(groupBoxSelectProgram), "任务", 8, 8, 900, 90);
        rbProgram0 = Add(groupBoxSelectProgram, new RadioButton(), nameof(rbProgram0), "0", 8, 16, 50, 20);
        rbProgram1 = Add(groupBoxSelectProgram, new RadioButton(), nameof(rbProgram1), "1", 88, 16, 50, 20);
        rbProgram2 = Add(groupBoxSelectProgram, new RadioButton(), nameof(rbProgram2), "2", 168, 16, 50, 20);
        rbProgram3 = Add(groupBoxSelectProgram, new RadioButton(), nameof(rbProgram3), "3", 248, 16, 50, 20);
        rbProgram4 = Add(groupBoxSelectProgram, new RadioButton(), nameof(rbProgram4), "4", 328, 16, 50, 20);
        rbProgram5 = Add(groupBoxSelectProgram, new RadioButton(), nameof(rbProgram5), "5", 408, 16, 50, 20);
        rbProgram6 = Add(groupBoxSelectProgram, new RadioButton(), nameof(rbProgram6), "6", 488, 16, 50, 20);
        rbProgram7 = Add(groupBoxSelectProgram, new RadioButton(), nameof(rbProgram7), "7", 568, 16, 50, 20);
        rbProgram8 = Add(groupBoxSelectProgram, new RadioButton(), nameof(rbProgram8), "8", 648, 16, 50, 20);
        rbProgram9 = Add(groupBoxSelectProgram, new RadioButton(), nameof(rbProgram9), "9", 728, 16, 50, 20);
        rbProgramTest = Add(groupBoxSelectProgram, new RadioButton(), nameof(rbProgramTest), "测试", 808, 16, 60, 20);
        lblProgramSlotName0 = Add(groupBoxSelectProgram, new Label(), nameof(lblProgramSlotName0), null, 12, 38, 72, 17);
        lblProgramSlotName1 = Add(groupBoxSelectProgram, new Label(), nameof(lblProgramSlotName1), null, 92, 38, 72, 17);
        lblProgramSlotName2 = Add(groupBoxSelectProgram, new Label(), nameof(lblProgramSlotName2), null, 172, 38, 72, 17);
        lblProgramSlotName3 = Add(groupBoxSelectProgram, new Label(), nameof(lblProgramSlotName3), null, 252, 38, 72, 17);
        lblProgramSlotName4 = Add(groupBoxSelectProgram, new Label(), nameof(lblProgramSlotName4), null, 332, 38, 72, 17);
        lblProgramSlotName5 = Add(groupBoxSelectProgram, new Label(), nameof(lblProgramSlotName5), null, 412, 38, 72, 17);
        lblProgramSlotName6 = Add(groupBoxSelectProgram, new Label(), nameof(lblProgramSlotName6), null, 492, 38, 72, 17);
        lblProgramSlotName7 = Add(groupBoxSelectProgram, new Label(), nameof(lblProgramSlotName7), null, 572, 38, 72, 17);
        lblProgramSlotName8 = Add(groupBoxSelectProgram, new Label(), nameof(lblProgramSlotName8), null, 652, 38, 72, 17);
        lblProgramSlotName9 = Add(groupBoxSelectProgram, new Label(), nameof(lblProgramSlotName9), null, 732, 38, 72, 17);
        lblProgramSlotName10 = Add(groupBoxSelectProgram, new Label(), nameof(lblProgramSlotName10), null, 812, 38, 72, 17);
        lblProgramSlotStatus0 = Add(groupBoxSelectProgram, new Label(), nameof(lblProgramSlotStatus0), null, 12, 59, 72, 20);
        lblProgramSlotStatus1 = Add(groupBoxSelectProgram, new Label(), nameof(lblProgramSlotStatus1), null, 92, 59, 72, 20);
        lblProgramSlotStatus2 = Add(groupBoxSelectProgram, new Label(), nameof(lblProgramSlotStatus2), null, 172, 59, 72, 20);
        lblProgramSlotStatus3 = Add(groupBoxSelectProgram, new Label(), nameof(lblProgramSlotStatus3), null, 252, 59, 72, 20);
        lblProgramSlotStatus4 = Add(groupBoxSelectProgram, new Label(), nameof(lblProgramSlotStatus4), null, 332, 59, 72, 20);
        lblProgramSlotStatus5 = Add(groupBoxSelectProgram, new Label(), nameof(lblProgramSlotStatus5), null, 412, 59, 72, 20);
        lblProgramSlotStatus6 = Add(groupBoxSelectProgram, new Label(), nameof(lblProgramSlotStatus6), null, 492, 59, 72, 20);
        lblProgramSlotStatus7 = Add(groupBoxSelectProgram, new Label(), nameof(lblProgramSlotStatus7), null, 572, 59, 72, 20);
        lblProgramSlotStatus8 = Add(groupBoxSelectProgram, new Label(), nameof(lblProgramSlotStatus8), null, 652, 59, 72, 20);
        lblProgramSlotStatus9 = Add(groupBoxSelectProgram, new Label(), nameof(lblProgramSlotStatus9), null, 732, 59, 72, 20);
        lblProgramSlotStatus10 = Add(groupBoxSelectProgram, new Label(), nameof(lblProgramSlotStatus10), null, 812, 59, 72, 20);

        groupBoxProgramTypes = Add(tabpageProgram, new GroupBox(), nameof(groupBoxProgramTypes), "指令", 8, 106, 200, 240);
        treeProgramTypes = Add(groupBoxProgramTypes, new TreeView(), nameof(treeProgramTypes), null, 10, 24, 180, 200);
        treeProgramTypes.AllowDrop = true;
        // The operation tree took the place of this list (FitGroupGrid places only the tree); the
        // list stays as the fallback source of the selected operation type.
        dgvProgramTypes = Add(groupBoxProgramTypes, new DataGridView(), nameof(dgvProgramTypes), null, 10, 24, 180, 200);
        dgvProgramTypes.Visible = false;
        dgvProgramTypes.AllowUserToAddRows = false;
        dgvProgramTypes.ReadOnly = true;
        dgvProgramTypes.Columns.AddRange(
            Column(colProgramTypeCommand = new DataGridViewTextBoxColumn(), nameof(colProgramTypeCommand), "指令"),
            Column(colProgramTypeDescription = new DataGridViewTextBoxColumn(), nameof(colProgramTypeDescription), "编号"));
        btnProgramAddSelectedOp = Add(groupBoxProgramTypes, new Button(), nameof(btnProgramAddSelectedOp), "追加", 10, 210, 90, 26);
        contextMenuProgramFunction = new ContextMenuStrip(components) { Name = nameof(contextMenuProgramFunction) };
        menuEditProgramFunction = new ToolStripMenuItem { Name = nameof(menuEditProgramFunction), Text = "编辑函数" };
        menuRenameProgramFunction = new ToolStripMenuItem { Name = nameof(menuRenameProgramFunction), Text = "重命名" };
        menuClearProgramFunction = new ToolStripMenuItem { Name = nameof(menuClearProgramFunction), Text = "清除" };
        contextMenuProgramFunction.Items.AddRange(new ToolStripItem[] { menuEditProgramFunction, menuRenameProgramFunction, menuClearProgramFunction });

        groupBoxProgramParams = Add(tabpageProgram, new GroupBox(), nameof(groupBoxProgramParams), "参数", 8, 354, 200, 180);
        dgvProgramParams = Add(groupBoxProgramParams, new DataGridView(), nameof(dgvProgramParams), null, 10, 24, 180, 140);
        dgvProgramParams.AllowUserToAddRows = false;
        dgvProgramParams.Columns.AddRange(
            Column(colProgramParamName = new DataGridViewTextBoxColumn(), nameof(colProgramParamName), "参数"),
            Column(colProgramParamValue = new DataGridViewTextBoxColumn(), nameof(colProgramParamValue), "值"),
            Column(colProgramParamDescription = new DataGridViewTextBoxColumn(), nameof(colProgramParamDescription), "说明"));

        groupBoxProgramSequence = Add(tabpageProgram, new GroupBox(), nameof(groupBoxProgramSequence), "任务序列", 216, 106, 480, 428);
        dgvProgramSequence = Add(groupBoxProgramSequence, new DataGridView(), nameof(dgvProgramSequence), null, 10, 24, 460, 390);
        dgvProgramSequence.AllowUserToAddRows = false;
        // Rows are inserted positionally as Mark, Label, Index, Type, Summary, Size.
        dgvProgramSequence.Columns.AddRange(
            Column(colProgramSeqMark = new DataGridViewTextBoxColumn(), nameof(colProgramSeqMark), "Mark"),
            Column(colProgramSeqLabel = new DataGridViewTextBoxColumn(), nameof(colProgramSeqLabel), "标签"),
            Column(colProgramSeqIndex = new DataGridViewTextBoxColumn(), nameof(colProgramSeqIndex), "序号"),
            Column(colProgramSeqType = new DataGridViewTextBoxColumn(), nameof(colProgramSeqType), "指令"),
            Column(colProgramSeqSummary = new DataGridViewTextBoxColumn(), nameof(colProgramSeqSummary), "参数摘要"),
            Column(colProgramSeqSize = new DataGridViewTextBoxColumn(), nameof(colProgramSeqSize), "字节"));
        btnProgramSeqInsert = Add(groupBoxProgramSequence, new Button(), nameof(btnProgramSeqInsert), "插入", 10, 390, 80, 26);
        btnProgramSeqDelete = Add(groupBoxProgramSequence, new Button(), nameof(btnProgramSeqDelete), "删除", 96, 390, 80, 26);
        btnProgramSeqUp = Add(groupBoxProgramSequence, new Button(), nameof(btnProgramSeqUp), "上移", 182, 390, 80, 26);
        btnProgramSeqDown = Add(groupBoxProgramSequence, new Button(), nameof(btnProgramSeqDown), "下移", 268, 390, 80, 26);

        groupBoxProgramPointMatrix = Add(tabpageProgram, new GroupBox(), nameof(groupBoxProgramPointMatrix), "点阵生成", 704, 8, 360, 112);
        lblProgramPointStartX = Add(groupBoxProgramPointMatrix, new Label(), nameof(lblProgramPointStartX), "起点X", 8, 34, 60, 23);
        txtProgramPointStartX = Add(groupBoxProgramPointMatrix, new TextBox(), nameof(txtProgramPointStartX), "0", 68, 34, 100, 23);
        lblProgramPointEndX = Add(groupBoxProgramPointMatrix, new Label(), nameof(lblProgramPointEndX), "终点X", 8, 63, 60, 23);
        txtProgramPointEndX = Add(groupBoxProgramPointMatrix, new TextBox(), nameof(txtProgramPointEndX), "0", 68, 63, 100, 23);
        lblProgramPointCount = Add(groupBoxProgramPointMatrix, new Label(), nameof(lblProgramPointCount), "点数", 8, 92, 60, 23);
        nudProgramPointCount = Add(groupBoxProgramPointMatrix, new NumericUpDown(), nameof(nudProgramPointCount), null, 68, 92, 100, 23);
        nudProgramPointCount.Maximum = 1000;
        lblProgramPointStartY = Add(groupBoxProgramPointMatrix, new Label(), nameof(lblProgramPointStartY), "起点Y", 184, 34, 60, 23);
        txtProgramPointStartY = Add(groupBoxProgramPointMatrix, new TextBox(), nameof(txtProgramPointStartY), "0", 244, 34, 100, 23);
        lblProgramPointEndY = Add(groupBoxProgramPointMatrix, new Label(), nameof(lblProgramPointEndY), "终点Y", 184, 63, 60, 23);
        txtProgramPointEndY = Add(groupBoxProgramPointMatrix, new TextBox(), nameof(txtProgramPointEndY), "0", 244, 63, 100, 23);
        btnProgramGeneratePointMatrix = Add(groupBoxProgramPointMatrix, new Button(), nameof(btnProgramGeneratePointMatrix), "生成点阵", 184, 78, 160, 26);

        groupBoxProgramOffsets = Add(tabpageProgram, new GroupBox(), nameof(groupBoxProgramOffsets), "点位偏移", 704, 128, 360, 108);
        lblProgramOffsetX = Add(groupBoxProgramOffsets, new Label(), nameof(lblProgramOffsetX), "偏移X", 8, 34, 60, 23);
        txtProgramOffsetX = Add(groupBoxProgramOffsets, new TextBox(), nameof(txtProgramOffsetX), "0", 68, 34, 100, 23);
        lblProgramOffsetY = Add(groupBoxProgramOffsets, new Label(), nameof(lblProgramOffsetY), "偏移Y", 8, 63, 60, 23);
        txtProgramOffsetY = Add(groupBoxProgramOffsets, new TextBox(), nameof(txtProgramOffsetY), "0", 68, 63, 100, 23);
        lblProgramOffsetZ = Add(groupBoxProgramOffsets, new Label(), nameof(lblProgramOffsetZ), "偏移Z", 8, 92, 60, 23);
        txtProgramOffsetZ = Add(groupBoxProgramOffsets, new TextBox(), nameof(txtProgramOffsetZ), "0", 68, 92, 100, 23);
        lblProgramOffsetR = Add(groupBoxProgramOffsets, new Label(), nameof(lblProgramOffsetR), "偏移R", 184, 92, 60, 23);
        txtProgramOffsetR = Add(groupBoxProgramOffsets, new TextBox(), nameof(txtProgramOffsetR), "0", 244, 92, 100, 23);
        btnProgramApplyOffsetPlus = Add(groupBoxProgramOffsets, new Button(), nameof(btnProgramApplyOffsetPlus), "应用+", 184, 18, 160, 26);
        btnProgramApplyOffsetMinus = Add(groupBoxProgramOffsets, new Button(), nameof(btnProgramApplyOffsetMinus), "应用-", 184, 47, 160, 26);

        groupBoxProgramPoints = Add(tabpageProgram, new GroupBox(), nameof(groupBoxProgramPoints), "点位表", 704, 244, 360, 290);
        btnProgramPointAdd = Add(groupBoxProgramPoints, new Button(), nameof(btnProgramPointAdd), "新增", 8, 24, 78, 26);
        btnProgramPointInsert = Add(groupBoxProgramPoints, new Button(), nameof(btnProgramPointInsert), "插入", 94, 24, 78, 26);
        btnProgramPointDelete = Add(groupBoxProgramPoints, new Button(), nameof(btnProgramPointDelete), "删除", 180, 24, 78, 26);
        btnProgramPointSelectAll = Add(groupBoxProgramPoints, new Button(), nameof(btnProgramPointSelectAll), null, 266, 24, 78, 26);
        btnProgramPointLoadFromLocal = Add(groupBoxProgramPoints, new Button(), nameof(btnProgramPointLoadFromLocal), null, 8, 58, 110, 26);
        btnProgramPointReadFromMcu = Add(groupBoxProgramPoints, new Button(), nameof(btnProgramPointReadFromMcu), null, 125, 58, 110, 26);
        btnProgramPointDownloadToMcu = Add(groupBoxProgramPoints, new Button(), nameof(btnProgramPointDownloadToMcu), null, 242, 58, 110, 26);
        dgvProgramPoints = Add(groupBoxProgramPoints, new DataGridView(), nameof(dgvProgramPoints), null, 8, 90, 344, 190);
        dgvProgramPoints.AllowUserToAddRows = false;
        // Rows are added positionally as Label, Index, X, Y, Z, R.
        dgvProgramPoints.Columns.AddRange(
            Column(colProgramPointLabel = new DataGridViewTextBoxColumn(), nameof(colProgramPointLabel), "标签"),
            Column(colProgramPointIndex = new DataGridViewTextBoxColumn(), nameof(colProgramPointIndex), "序号"),
            Column(colProgramPointX = new DataGridViewTextBoxColumn(), nameof(colProgramPointX), "X"),
            Column(colProgramPointY = new DataGridViewTextBoxColumn(), nameof(colProgramPointY), "Y"),
            Column(colProgramPointZ = new DataGridViewTextBoxColumn(), nameof(colProgramPointZ), "Z"),
            Column(colProgramPointR = new DataGridViewTextBoxColumn(), nameof(colProgramPointR), "R"));

        // Task actions: the constructor moves these into the task editor window
        // (AttachTaskActions / AttachJogActions), so their place here is only until then.
        btnProgramReadFromMcu = Add(tabpageProgram, new Button(), nameof(btnProgramReadFromMcu), "从MCU读取", 8, 540, 100, 26);
        btnProgramDownloadToMcu = Add(tabpageProgram, new Button(), nameof(btnProgramDownloadToMcu), null, 112, 540, 100, 26);
        btnProgramReadAllFromMcu = Add(tabpageProgram, new Button(), nameof(btnProgramReadAllFromMcu), null, 216, 540, 100, 26);
        btnProgramSaveToFile = Add(tabpageProgram, new Button(), nameof(btnProgramSaveToFile), null, 320, 540, 100, 26);
        btnProgramSaveSlotToLocal = Add(tabpageProgram, new Button(), nameof(btnProgramSaveSlotToLocal), null, 424, 540, 100, 26);
        btnProgramLoadSlotFromLocal = Add(tabpageProgram, new Button(), nameof(btnProgramLoadSlotFromLocal), null, 528, 540, 100, 26);
        btnProgramRunSingle = Add(tabpageProgram, new Button(), nameof(btnProgramRunSingle), null, 632, 540, 100, 26);
        btnProgramRunStopPrimary = Add(tabpageProgram, new Button(), nameof(btnProgramRunStopPrimary), null, 736, 540, 100, 26);
        btnProgramRunSingleStep = Add(tabpageProgram, new Button(), nameof(btnProgramRunSingleStep), null, 840, 540, 100, 26);
        btnProgramSetCurrentPoint = Add(tabpageProgram, new Button(), nameof(btnProgramSetCurrentPoint), "设为当前点", 8, 570, 100, 26);
        btnProgramMoveToSelectedPoint = Add(tabpageProgram, new Button(), nameof(btnProgramMoveToSelectedPoint), "移动到选中点", 112, 570, 100, 26);
        checkBoxFollowProgramExecution = Add(tabpageProgram, new CheckBox(), nameof(checkBoxFollowProgramExecution), "跟随执行", 216, 570, 100, 24);
        groupBox1 = Add(tabpageProgram, new GroupBox(), nameof(groupBox1), "复位", 320, 570, 220, 56);
        btnTaskPageMultiAxisReset = Add(groupBox1, new Button(), nameof(btnTaskPageMultiAxisReset), "多轴复位", 8, 20, 100, 26);
        btnTaskPageSystemReset = Add(groupBox1, new Button(), nameof(btnTaskPageSystemReset), "系统复位", 112, 20, 100, 26);
        // Emptied by AttachJogActions; nothing shows it again.
        groupBox1.Visible = false;

        // Older task-page run buttons and the instruction-test panel: the state refresh still
        // updates them, but nothing binds their clicks and the test slot (rbProgramTest) took
        // their place, so they stay hidden as the code leaves them.
        btnProgramRunReset = Add(tabpageProgram, new Button(), nameof(btnProgramRunReset), null, 8, 630, 100, 26);
        btnSystemStart = Add(tabpageProgram, new Button(), nameof(btnSystemStart), null, 112, 630, 100, 26);
        btnSystemStop = Add(tabpageProgram, new Button(), nameof(btnSystemStop), null, 216, 630, 100, 26);
        btnSystemStopCompat = Add(tabpageProgram, new Button(), nameof(btnSystemStopCompat), null, 320, 630, 100, 26);
        btnSystemPause = Add(tabpageProgram, new Button(), nameof(btnSystemPause), null, 424, 630, 100, 26);
        btnSystemPauseCompat = Add(tabpageProgram, new Button(), nameof(btnSystemPauseCompat), null, 528, 630, 100, 26);
        btnSystemReset = Add(tabpageProgram, new Button(), nameof(btnSystemReset), null, 632, 630, 100, 26);
        foreach (Control legacy in new Control[] { btnProgramRunReset, btnSystemStart, btnSystemStop, btnSystemStopCompat, btnSystemPause, btnSystemPauseCompat, btnSystemReset })
            legacy.Visible = false;

        groupBoxInstructionTest = Add(tabpageProgram, new GroupBox(), nameof(groupBoxInstructionTest), "指令测试", 8, 660, 760, 260);
        groupBoxInstructionTest.Visible = false;
        btnInstructionTestRead = Add(groupBoxInstructionTest, new Button(), nameof(btnInstructionTestRead), "从MCU读取", 10, 22, 86, 26);
        btnInstructionTestDownload = Add(groupBoxInstructionTest, new Button(), nameof(btnInstructionTestDownload), "下载", 100, 22, 86, 26);
        btnInstructionTestLoadLocal = Add(groupBoxInstructionTest, new Button(), nameof(btnInstructionTestLoadLocal), null, 190, 22, 100, 26);
        btnInstructionTestSaveLocal = Add(groupBoxInstructionTest, new Button(), nameof(btnInstructionTestSaveLocal), null, 294, 22, 100, 26);
        btnInstructionTestInsert = Add(groupBoxInstructionTest, new Button(), nameof(btnInstructionTestInsert), "插入", 398, 22, 80, 26);
        btnInstructionTestDelete = Add(groupBoxInstructionTest, new Button(), nameof(btnInstructionTestDelete), "删除", 482, 22, 80, 26);
        btnInstructionTestUp = Add(groupBoxInstructionTest, new Button(), nameof(btnInstructionTestUp), "上移", 566, 22, 80, 26);
        btnInstructionTestDown = Add(groupBoxInstructionTest, new Button(), nameof(btnInstructionTestDown), "下移", 650, 22, 80, 26);
        dgvInstructionTestSequence = Add(groupBoxInstructionTest, new DataGridView(), nameof(dgvInstructionTestSequence), null, 10, 54, 520, 196);
        dgvInstructionTestSequence.AllowUserToAddRows = false;
        // Rows are inserted positionally as Index, Type, Summary, Size.
        dgvInstructionTestSequence.Columns.AddRange(
            Column(colInstructionTestSeqIndex = new DataGridViewTextBoxColumn(), nameof(colInstructionTestSeqIndex), "序号"),
            Column(colInstructionTestSeqType = new DataGridViewTextBoxColumn(), nameof(colInstructionTestSeqType), "指令"),
            Column(colInstructionTestSeqSummary = new DataGridViewTextBoxColumn(), nameof(colInstructionTestSeqSummary), "参数摘要"),
            Column(colInstructionTestSeqSize = new DataGridViewTextBoxColumn(), nameof(colInstructionTestSeqSize), "字节"));
        groupBoxInstructionTestRun = Add(groupBoxInstructionTest, new GroupBox(), nameof(groupBoxInstructionTestRun), "运行", 540, 54, 210, 160);
        btnInstructionTestRun = Add(groupBoxInstructionTestRun, new Button(), nameof(btnInstructionTestRun), "运行", 10, 22, 90, 26);
        btnInstructionTestStep = Add(groupBoxInstructionTestRun, new Button(), nameof(btnInstructionTestStep), "单步", 108, 22, 90, 26);
        btnInstructionTestPause = Add(groupBoxInstructionTestRun, new Button(), nameof(btnInstructionTestPause), "暂停", 10, 56, 90, 26);
        btnInstructionTestResume = Add(groupBoxInstructionTestRun, new Button(), nameof(btnInstructionTestResume), "继续", 108, 56, 90, 26);
        btnInstructionTestStop = Add(groupBoxInstructionTestRun, new Button(), nameof(btnInstructionTestStop), "停止", 10, 90, 90, 26);
        lblInstructionTestStatus = Add(groupBoxInstructionTest, new Label(), nameof(lblInstructionTestStatus), null, 540, 222, 210, 23);

        // ---- Monitor page ----
        groupBoxGlobalVariables = Add(tabpageMonitor, new GroupBox(), nameof(groupBoxGlobalVariables), "全局变量", 8, 8, 760, 116);
        dgvGlobalVariables = Add(groupBoxGlobalVariables, new DataGridView(), nameof(dgvGlobalVariables), null, 6, 22, 630, 88);
        dgvGlobalVariables.AllowUserToAddRows = false;
        btnGlobalVariablesRead = Add(groupBoxGlobalVariables, new Button(), nameof(btnGlobalVariablesRead), "读取", 657, 20, 104, 27);
        btnGlobalVariableWrite = Add(groupBoxGlobalVariables, new Button(), nameof(btnGlobalVariableWrite), "写入选中", 657, 51, 104, 27);
        btnGlobalVariablesClear = Add(groupBoxGlobalVariables, new Button(), nameof(btnGlobalVariablesClear), "全部清零", 657, 82, 104, 27);

        groupBox7 = Add(tabpageMonitor, new GroupBox(), nameof(groupBox7), "输入 X", 8, 132, 760, 200);
        tableLayoutPanel4 = Docked(groupBox7, new TableLayoutPanel(), nameof(tableLayoutPanel4), DockStyle.Fill);
        Cells(tableLayoutPanel4, 8, 5);
        checkBoxX0 = Cell(tableLayoutPanel4, new CheckBox(), nameof(checkBoxX0), "X0", 0, 0);
        checkBoxX1 = Cell(tableLayoutPanel4, new CheckBox(), nameof(checkBoxX1), "X1", 1, 0);
        checkBoxX2 = Cell(tableLayoutPanel4, new CheckBox(), nameof(checkBoxX2), "X2", 2, 0);
        checkBoxX3 = Cell(tableLayoutPanel4, new CheckBox(), nameof(checkBoxX3), "X3", 3, 0);
        checkBoxX4 = Cell(tableLayoutPanel4, new CheckBox(), nameof(checkBoxX4), "X4", 4, 0);
        checkBoxX5 = Cell(tableLayoutPanel4, new CheckBox(), nameof(checkBoxX5), "X5", 5, 0);
        checkBoxX6 = Cell(tableLayoutPanel4, new CheckBox(), nameof(checkBoxX6), "X6", 6, 0);
        checkBoxX7 = Cell(tableLayoutPanel4, new CheckBox(), nameof(checkBoxX7), "X7", 7, 0);
        checkBoxX8 = Cell(tableLayoutPanel4, new CheckBox(), nameof(checkBoxX8), "X8", 0, 1);
        checkBoxX9 = Cell(tableLayoutPanel4, new CheckBox(), nameof(checkBoxX9), "X9", 1, 1);
        checkBoxX10 = Cell(tableLayoutPanel4, new CheckBox(), nameof(checkBoxX10), "X10", 2, 1);
        checkBoxX11 = Cell(tableLayoutPanel4, new CheckBox(), nameof(checkBoxX11), "X11", 3, 1);
        checkBoxX12 = Cell(tableLayoutPanel4, new CheckBox(), nameof(checkBoxX12), "X12", 4, 1);
        checkBoxX13 = Cell(tableLayoutPanel4, new CheckBox(), nameof(checkBoxX13), "X13", 5, 1);
        checkBoxX14 = Cell(tableLayoutPanel4, new CheckBox(), nameof(checkBoxX14), "X14", 6, 1);
        checkBoxX15 = Cell(tableLayoutPanel4, new CheckBox(), nameof(checkBoxX15), "X15", 7, 1);
        checkBoxX16 = Cell(tableLayoutPanel4, new CheckBox(), nameof(checkBoxX16), "X16", 0, 2);
        checkBoxX17 = Cell(tableLayoutPanel4, new CheckBox(), nameof(checkBoxX17), "X17", 1, 2);
        checkBoxX18 = Cell(tableLayoutPanel4, new CheckBox(), nameof(checkBoxX18), "X18", 2, 2);
        checkBoxX19 = Cell(tableLayoutPanel4, new CheckBox(), nameof(checkBoxX19), "X19", 3, 2);
        checkBoxX20 = Cell(tableLayoutPanel4, new CheckBox(), nameof(checkBoxX20), "X20", 4, 2);
        checkBoxX21 = Cell(tableLayoutPanel4, new CheckBox(), nameof(checkBoxX21), "X21", 5, 2);
        checkBoxX22 = Cell(tableLayoutPanel4, new CheckBox(), nameof(checkBoxX22), "X22", 6, 2);
        checkBoxX23 = Cell(tableLayoutPanel4, new CheckBox(), nameof(checkBoxX23), "X23", 7, 2);
        checkBoxX24 = Cell(tableLayoutPanel4, new CheckBox(), nameof(checkBoxX24), "X24", 0, 3);
        checkBoxX25 = Cell(tableLayoutPanel4, new CheckBox(), nameof(checkBoxX25), "X25", 1, 3);
        checkBoxX26 = Cell(tableLayoutPanel4, new CheckBox(), nameof(checkBoxX26), "X26", 2, 3);
        checkBoxX27 = Cell(tableLayoutPanel4, new CheckBox(), nameof(checkBoxX27), "X27", 3, 3);
        checkBoxX28 = Cell(tableLayoutPanel4, new CheckBox(), nameof(checkBoxX28), "X28", 4, 3);
        checkBoxX29 = Cell(tableLayoutPanel4, new CheckBox(), nameof(checkBoxX29), "X29", 5, 3);
        checkBoxX30 = Cell(tableLayoutPanel4, new CheckBox(), nameof(checkBoxX30), "X30", 6, 3);
        checkBoxX31 = Cell(tableLayoutPanel4, new CheckBox(), nameof(checkBoxX31), "X31", 7, 3);
        checkBoxX32 = Cell(tableLayoutPanel4, new CheckBox(), nameof(checkBoxX32), "X32", 0, 4);
        checkBoxX33 = Cell(tableLayoutPanel4, new CheckBox(), nameof(checkBoxX33), "X33", 1, 4);
        checkBoxX34 = Cell(tableLayoutPanel4, new CheckBox(), nameof(checkBoxX34), "X34", 2, 4);
        checkBoxX35 = Cell(tableLayoutPanel4, new CheckBox(), nameof(checkBoxX35), "X35", 3, 4);
        checkBoxX36 = Cell(tableLayoutPanel4, new CheckBox(), nameof(checkBoxX36), "X36", 4, 4);
        checkBoxX37 = Cell(tableLayoutPanel4, new CheckBox(), nameof(checkBoxX37), "X37", 5, 4);
        checkBoxX38 = Cell(tableLayoutPanel4, new CheckBox(), nameof(checkBoxX38), "X38", 6, 4);
        checkBoxX39 = Cell(tableLayoutPanel4, new CheckBox(), nameof(checkBoxX39), "X39", 7, 4);

        groupBox8 = Add(tabpageMonitor, new GroupBox(), nameof(groupBox8), "输出 Y", 8, 340, 760, 140);
        tableLayoutPanel5 = Docked(groupBox8, new TableLayoutPanel(), nameof(tableLayoutPanel5), DockStyle.Fill);
        Cells(tableLayoutPanel5, 8, 3);
        buttonY0 = Cell(tableLayoutPanel5, new Button(), nameof(buttonY0), "Y0", 0, 0);
        buttonY1 = Cell(tableLayoutPanel5, new Button(), nameof(buttonY1), "Y1", 1, 0);
        buttonY2 = Cell(tableLayoutPanel5, new Button(), nameof(buttonY2), "Y2", 2, 0);
        buttonY3 = Cell(tableLayoutPanel5, new Button(), nameof(buttonY3), "Y3", 3, 0);
        buttonY4 = Cell(tableLayoutPanel5, new Button(), nameof(buttonY4), "Y4", 4, 0);
        buttonY5 = Cell(tableLayoutPanel5, new Button(), nameof(buttonY5), "Y5", 5, 0);
        buttonY6 = Cell(tableLayoutPanel5, new Button(), nameof(buttonY6), "Y6", 6, 0);
        buttonY7 = Cell(tableLayoutPanel5, new Button(), nameof(buttonY7), "Y7", 7, 0);
        buttonY8 = Cell(tableLayoutPanel5, new Button(), nameof(buttonY8), "Y8", 0, 1);
        buttonY9 = Cell(tableLayoutPanel5, new Button(), nameof(buttonY9), "Y9", 1, 1);
        buttonY10 = Cell(tableLayoutPanel5, new Button(), nameof(buttonY10), "Y10", 2, 1);
        buttonY11 = Cell(tableLayoutPanel5, new Button(), nameof(buttonY11), "Y11", 3, 1);
        buttonY12 = Cell(tableLayoutPanel5, new Button(), nameof(buttonY12), "Y12", 4, 1);
        buttonY13 = Cell(tableLayoutPanel5, new Button(), nameof(buttonY13), "Y13", 5, 1);
        buttonY14 = Cell(tableLayoutPanel5, new Button(), nameof(buttonY14), "Y14", 6, 1);
        buttonY15 = Cell(tableLayoutPanel5, new Button(), nameof(buttonY15), "Y15", 7, 1);
        buttonY16 = Cell(tableLayoutPanel5, new Button(), nameof(buttonY16), "Y16", 0, 2);
        buttonY17 = Cell(tableLayoutPanel5, new Button(), nameof(buttonY17), "Y17", 1, 2);
        buttonY18 = Cell(tableLayoutPanel5, new Button(), nameof(buttonY18), "Y18", 2, 2);
        buttonY19 = Cell(tableLayoutPanel5, new Button(), nameof(buttonY19), "Y19", 3, 2);
        buttonY20 = Cell(tableLayoutPanel5, new Button(), nameof(buttonY20), "Y20", 4, 2);
        buttonY21 = Cell(tableLayoutPanel5, new Button(), nameof(buttonY21), "Y21", 5, 2);
        buttonY22 = Cell(tableLayoutPanel5, new Button(), nameof(buttonY22), "Y22", 6, 2);
        buttonY23 = Cell(tableLayoutPanel5, new Button(), nameof(buttonY23), "Y23", 7, 2);

        groupBox9 = Add(tabpageMonitor, new GroupBox(), nameof(groupBox9), "电机 M", 8, 488, 760, 80);
        tableLayoutPanel6 = Docked(groupBox9, new TableLayoutPanel(), nameof(tableLayoutPanel6), DockStyle.Fill);
        Cells(tableLayoutPanel6, 8, 1);
        buttonM0 = Cell(tableLayoutPanel6, new Button(), nameof(buttonM0), "M0", 0, 0);
        buttonM1 = Cell(tableLayoutPanel6, new Button(), nameof(buttonM1), "M1", 1, 0);
        buttonM2 = Cell(tableLayoutPanel6, new Button(), nameof(buttonM2), "M2", 2, 0);
        buttonM3 = Cell(tableLayoutPanel6, new Button(), nameof(buttonM3), "M3", 3, 0);
        buttonM4 = Cell(tableLayoutPanel6, new Button(), nameof(buttonM4), "M4", 4, 0);
        buttonM5 = Cell(tableLayoutPanel6, new Button(), nameof(buttonM5), "M5", 5, 0);
        buttonM6 = Cell(tableLayoutPanel6, new Button(), nameof(buttonM6), "M6", 6, 0);
        buttonM7 = Cell(tableLayoutPanel6, new Button(), nameof(buttonM7), "M7", 7, 0);

        btnProgramUsageStatFromMcu = Add(tabpageMonitor, new Button(), nameof(btnProgramUsageStatFromMcu), null, 785, 8, 140, 30);
        btnClearSystemMonitorStats = Add(tabpageMonitor, new Button(), nameof(btnClearSystemMonitorStats), null, 935, 8, 110, 30);
        groupBoxProgramUsage = Add(tabpageMonitor, new GroupBox(), nameof(groupBoxProgramUsage), null, 785, 44, 465, 318);
        dgvProgramUsage = Docked(groupBoxProgramUsage, new DataGridView(), nameof(dgvProgramUsage), DockStyle.Fill);
        dgvProgramUsage.AllowUserToAddRows = false;
        lblProgramUsageTotal = Docked(groupBoxProgramUsage, new Label(), nameof(lblProgramUsageTotal), DockStyle.Bottom);
        groupBoxPulseIsrStats = Add(tabpageMonitor, new GroupBox(), nameof(groupBoxPulseIsrStats), null, 785, 374, 465, 104);
        dgvPulseIsrStats = Docked(groupBoxPulseIsrStats, new DataGridView(), nameof(dgvPulseIsrStats), DockStyle.Fill);
        dgvPulseIsrStats.AllowUserToAddRows = false;
        groupBoxTaskStackStats = Add(tabpageMonitor, new GroupBox(), nameof(groupBoxTaskStackStats), null, 785, 490, 465, 186);
        dgvTaskStackStats = Docked(groupBoxTaskStackStats, new DataGridView(), nameof(dgvTaskStackStats), DockStyle.Fill);
        dgvTaskStackStats.AllowUserToAddRows = false;

        // Hidden by InitializeMachineAccessUi; kept for the access state it renders.
        groupBoxMachineAccessStatus = Add(tabpageMonitor, new GroupBox(), nameof(groupBoxMachineAccessStatus), "机器访问", 8, 576, 465, 130);
        lblMachineAccessServerStatus = Add(groupBoxMachineAccessStatus, new Label(), nameof(lblMachineAccessServerStatus), null, 10, 20, 330, 20);
        lblMachineAccessMcuStatus = Add(groupBoxMachineAccessStatus, new Label(), nameof(lblMachineAccessMcuStatus), null, 10, 44, 330, 20);
        lblMachineAccessSyncStatus = Add(groupBoxMachineAccessStatus, new Label(), nameof(lblMachineAccessSyncStatus), null, 10, 68, 330, 20);
        lblMachineAccessDetail = Add(groupBoxMachineAccessStatus, new Label(), nameof(lblMachineAccessDetail), null, 10, 92, 440, 32);
        btnMachineAccessRefresh = Add(groupBoxMachineAccessStatus, new Button(), nameof(btnMachineAccessRefresh), "刷新", 350, 20, 100, 26);
        btnMachineAccessRefresh.Click += btnMachineAccessRefresh_Click;

        // ---- Settings page ----
        tabControlSystemModeSettings = Add(tabSysConfig, new TabControl(), nameof(tabControlSystemModeSettings), null, 10, 10, 900, 600);
        tabPageCommonSettings = Page(tabControlSystemModeSettings, new TabPage(), nameof(tabPageCommonSettings), "通用参数");
        tabPageGeneralModeSettings = Page(tabControlSystemModeSettings, new TabPage(), nameof(tabPageGeneralModeSettings), "非插补参数");
        tabPageMultiAxisModeSettings = Page(tabControlSystemModeSettings, new TabPage(), nameof(tabPageMultiAxisModeSettings), "插补参数");
        btnReadMotorSpeedConfig = Add(tabSysConfig, new Button(), nameof(btnReadMotorSpeedConfig), null, 10, 620, 160, 30);
        btnLoadMotorSpeedConfigFromFile = Add(tabSysConfig, new Button(), nameof(btnLoadMotorSpeedConfigFromFile), null, 180, 620, 160, 30);
        btnSaveMotorSpeedConfigToFile = Add(tabSysConfig, new Button(), nameof(btnSaveMotorSpeedConfigToFile), null, 350, 620, 160, 30);
        btnSaveMotorSpeedConfig = Add(tabSysConfig, new Button(), nameof(btnSaveMotorSpeedConfig), null, 520, 620, 160, 30);

        groupDisplayNames = Add(tabSysConfig, new GroupBox(), nameof(groupDisplayNames), "数据字典", 920, 10, 330, 660);
        treeDisplayNames = Add(groupDisplayNames, new TreeView(), nameof(treeDisplayNames), null, 10, 24, 310, 470);
        lblSelectedDisplayKeyCaption = Add(groupDisplayNames, new Label(), nameof(lblSelectedDisplayKeyCaption), "键", 10, 539, 100, 20);
        lblSelectedDisplayKey = Add(groupDisplayNames, new Label(), nameof(lblSelectedDisplayKey), null, 120, 536, 190, 23);
        lblSelectedDisplayName = Add(groupDisplayNames, new Label(), nameof(lblSelectedDisplayName), "显示名称", 10, 565, 100, 20);
        txtSelectedDisplayName = Add(groupDisplayNames, new TextBox(), nameof(txtSelectedDisplayName), null, 120, 562, 190, 23);
        btnReloadDisplayNames = Add(groupDisplayNames, new Button(), nameof(btnReloadDisplayNames), null, 10, 596, 150, 26);
        btnSaveDisplayNames = Add(groupDisplayNames, new Button(), nameof(btnSaveDisplayNames), null, 170, 628, 150, 26);

        groupBoxSystemMode = Add(tabPageCommonSettings, new GroupBox(), nameof(groupBoxSystemMode), null, 10, 10, 320, 90);
        radioButtonGeneralMode = Add(groupBoxSystemMode, new RadioButton(), nameof(radioButtonGeneralMode), null, 12, 22, 140, 24);
        radioButtonMultiAxisInterpolationMode = Add(groupBoxSystemMode, new RadioButton(), nameof(radioButtonMultiAxisInterpolationMode), null, 160, 22, 140, 24);
        btnSwitchSystemMode = Add(groupBoxSystemMode, new Button(), nameof(btnSwitchSystemMode), null, 12, 54, 150, 26);
        // One row per physical input: the action (a button used as a caption), its X input and
        // its button type; the rows follow GetPhysicalButtonTypeCombos.
        groupBoxSystemButtons = Add(tabPageCommonSettings, new GroupBox(), nameof(groupBoxSystemButtons), null, 10, 140, 780, 200);
        lblPhysicalRunButton = Add(groupBoxSystemButtons, new Button(), nameof(lblPhysicalRunButton), null, 12, 22, 150, 26);
        comboPhysicalRunInput = Add(groupBoxSystemButtons, new ComboBox(), nameof(comboPhysicalRunInput), null, 168, 23, 110, 24);
        comboRunBtnType = Add(groupBoxSystemButtons, new ComboBox(), nameof(comboRunBtnType), null, 284, 23, 90, 24);
        lblPhysicalStopButton = Add(groupBoxSystemButtons, new Button(), nameof(lblPhysicalStopButton), null, 12, 56, 150, 26);
        comboPhysicalStopInput = Add(groupBoxSystemButtons, new ComboBox(), nameof(comboPhysicalStopInput), null, 168, 57, 110, 24);
        comboPhysicalStopBtnType = Add(groupBoxSystemButtons, new ComboBox(), nameof(comboPhysicalStopBtnType), null, 284, 57, 90, 24);
        lblPhysicalResetCountButton = Add(groupBoxSystemButtons, new Button(), nameof(lblPhysicalResetCountButton), null, 12, 90, 150, 26);
        comboPhysicalResetCountInput = Add(groupBoxSystemButtons, new ComboBox(), nameof(comboPhysicalResetCountInput), null, 168, 91, 110, 24);
        comboPhysicalResetCountBtnType = Add(groupBoxSystemButtons, new ComboBox(), nameof(comboPhysicalResetCountBtnType), null, 284, 91, 90, 24);
        lblPhysicalPauseButton = Add(groupBoxSystemButtons, new Button(), nameof(lblPhysicalPauseButton), null, 12, 124, 150, 26);
        comboPhysicalPauseInput = Add(groupBoxSystemButtons, new ComboBox(), nameof(comboPhysicalPauseInput), null, 168, 125, 110, 24);
        comboPhysicalPauseBtnType = Add(groupBoxSystemButtons, new ComboBox(), nameof(comboPhysicalPauseBtnType), null, 284, 125, 90, 24);
        lblPhysicalResumeButton = Add(groupBoxSystemButtons, new Button(), nameof(lblPhysicalResumeButton), null, 12, 158, 150, 26);
        comboPhysicalResumeInput = Add(groupBoxSystemButtons, new ComboBox(), nameof(comboPhysicalResumeInput), null, 168, 159, 110, 24);
        comboPhysicalResumeBtnType = Add(groupBoxSystemButtons, new ComboBox(), nameof(comboPhysicalResumeBtnType), null, 284, 159, 90, 24);
        lblPhysicalSystemResetButton = Add(groupBoxSystemButtons, new Button(), nameof(lblPhysicalSystemResetButton), null, 392, 22, 150, 26);
        comboPhysicalSystemResetInput = Add(groupBoxSystemButtons, new ComboBox(), nameof(comboPhysicalSystemResetInput), null, 548, 23, 110, 24);
        comboPhysicalSystemResetBtnType = Add(groupBoxSystemButtons, new ComboBox(), nameof(comboPhysicalSystemResetBtnType), null, 664, 23, 90, 24);
        lblPhysicalRunPauseResumeButton = Add(groupBoxSystemButtons, new Button(), nameof(lblPhysicalRunPauseResumeButton), null, 392, 56, 150, 26);
        comboPhysicalRunPauseResumeInput = Add(groupBoxSystemButtons, new ComboBox(), nameof(comboPhysicalRunPauseResumeInput), null, 548, 57, 110, 24);
        comboPhysicalRunPauseResumeBtnType = Add(groupBoxSystemButtons, new ComboBox(), nameof(comboPhysicalRunPauseResumeBtnType), null, 664, 57, 90, 24);
        lblPhysicalEmergencyResetButton = Add(groupBoxSystemButtons, new Button(), nameof(lblPhysicalEmergencyResetButton), null, 392, 90, 150, 26);
        comboPhysicalEmergencyResetInput = Add(groupBoxSystemButtons, new ComboBox(), nameof(comboPhysicalEmergencyResetInput), null, 548, 91, 110, 24);
        comboPhysicalEmergencyResetBtnType = Add(groupBoxSystemButtons, new ComboBox(), nameof(comboPhysicalEmergencyResetBtnType), null, 664, 91, 90, 24);
        lblPhysicalPauseResumeButton = Add(groupBoxSystemButtons, new Button(), nameof(lblPhysicalPauseResumeButton), null, 392, 124, 150, 26);
        comboPhysicalPauseResumeInput = Add(groupBoxSystemButtons, new ComboBox(), nameof(comboPhysicalPauseResumeInput), null, 548, 125, 110, 24);
        comboPhysicalPauseResumeBtnType = Add(groupBoxSystemButtons, new ComboBox(), nameof(comboPhysicalPauseResumeBtnType), null, 664, 125, 90, 24);
        lblPhysicalSingleRunButton = Add(groupBoxSystemButtons, new Button(), nameof(lblPhysicalSingleRunButton), null, 392, 158, 150, 26);
        comboPhysicalSingleRunInput = Add(groupBoxSystemButtons, new ComboBox(), nameof(comboPhysicalSingleRunInput), null, 548, 159, 110, 24);
        comboPhysicalSingleRunBtnType = Add(groupBoxSystemButtons, new ComboBox(), nameof(comboPhysicalSingleRunBtnType), null, 664, 159, 90, 24);
        foreach (Control control in groupBoxSystemButtons.Controls)
            if (control is ComboBox combo)
                combo.DropDownStyle = ComboBoxStyle.DropDownList;

        groupBoxGeneralMotorSettings = Add(tabPageGeneralModeSettings, new GroupBox(), nameof(groupBoxGeneralMotorSettings), "电机默认速度", 10, 10, 860, 300);
        _generalMotorSettingsGrid = Docked(groupBoxGeneralMotorSettings, new DataGridView(), nameof(_generalMotorSettingsGrid), DockStyle.Fill);

        // Interpolation: labels on the left of each box; ApplyLocalizedControlLayout sets the
        // boxes' left edges and widths and keeps their tops.
        groupBoxInterpolationParameters = Add(tabPageMultiAxisModeSettings, new GroupBox(), nameof(groupBoxInterpolationParameters), "插补参数", 10, 10, 880, 140);
        lblMotorStartRate = Add(groupBoxInterpolationParameters, new Label(), nameof(lblMotorStartRate), null, 12, 25, 215, 20);
        txtMotorStartRate = Add(groupBoxInterpolationParameters, new TextBox(), nameof(txtMotorStartRate), null, 230, 22, 100, 23);
        lblMotorEndRate = Add(groupBoxInterpolationParameters, new Label(), nameof(lblMotorEndRate), null, 12, 53, 215, 20);
        txtMotorEndRate = Add(groupBoxInterpolationParameters, new TextBox(), nameof(txtMotorEndRate), null, 230, 50, 100, 23);
        lblMotorAcceleration = Add(groupBoxInterpolationParameters, new Label(), nameof(lblMotorAcceleration), null, 12, 81, 215, 20);
        txtMotorAcceleration = Add(groupBoxInterpolationParameters, new TextBox(), nameof(txtMotorAcceleration), null, 230, 78, 100, 23);
        lblRAnglePulseEquivalent = Add(groupBoxInterpolationParameters, new Label(), nameof(lblRAnglePulseEquivalent), null, 12, 109, 215, 20);
        txtRAnglePulseEquivalent = Add(groupBoxInterpolationParameters, new TextBox(), nameof(txtRAnglePulseEquivalent), null, 230, 106, 100, 23);
        lblArcMaxSpeed = Add(groupBoxInterpolationParameters, new Label(), nameof(lblArcMaxSpeed), null, 400, 25, 245, 20);
        txtArcMaxSpeed = Add(groupBoxInterpolationParameters, new TextBox(), nameof(txtArcMaxSpeed), null, 650, 22, 120, 23);
        lblArcAcceleration = Add(groupBoxInterpolationParameters, new Label(), nameof(lblArcAcceleration), null, 400, 53, 245, 20);
        txtArcAcceleration = Add(groupBoxInterpolationParameters, new TextBox(), nameof(txtArcAcceleration), null, 650, 50, 120, 23);
        lblPulseEquivalent = Add(groupBoxInterpolationParameters, new Label(), nameof(lblPulseEquivalent), null, 400, 81, 245, 20);
        txtPulseEquivalentNm = Add(groupBoxInterpolationParameters, new TextBox(), nameof(txtPulseEquivalentNm), null, 650, 78, 120, 23);
        lblPauseDeceleration = Add(groupBoxInterpolationParameters, new Label(), nameof(lblPauseDeceleration), null, 400, 109, 245, 20);
        txtPauseDeceleration = Add(groupBoxInterpolationParameters, new TextBox(), nameof(txtPauseDeceleration), null, 650, 106, 120, 23);

        // Homing and travel: the per-axis homing grid that InitializeHomeProfileUi adds takes the
        // left part (its single home speeds are hidden); home-init, run-end and axis-limit rows
        // and the axis options sit to its right, where ApplyLocalizedControlLayout places them.
        groupBoxMultiAxisHomingSettings = Add(tabPageMultiAxisModeSettings, new GroupBox(), nameof(groupBoxMultiAxisHomingSettings), "多轴回零与行程参数", 10, 160, 880, 173);
        lblHomeSpeed = Add(groupBoxMultiAxisHomingSettings, new Label(), nameof(lblHomeSpeed), "回零速度", 12, 22, 210, 20);
        txtHomeSpeed = Add(groupBoxMultiAxisHomingSettings, new TextBox(), nameof(txtHomeSpeed), null, 230, 19, 90, 23);
        lblHomeBackoffSpeed = Add(groupBoxMultiAxisHomingSettings, new Label(), nameof(lblHomeBackoffSpeed), "退开速度", 12, 47, 210, 20);
        txtHomeBackoffSpeed = Add(groupBoxMultiAxisHomingSettings, new TextBox(), nameof(txtHomeBackoffSpeed), null, 230, 44, 90, 23);
        lblHomeLatchSpeed = Add(groupBoxMultiAxisHomingSettings, new Label(), nameof(lblHomeLatchSpeed), "贴近速度", 12, 72, 210, 20);
        txtHomeLatchSpeed = Add(groupBoxMultiAxisHomingSettings, new TextBox(), nameof(txtHomeLatchSpeed), null, 230, 69, 90, 23);
        lblHomeInitPos = Add(groupBoxMultiAxisHomingSettings, new Label(), nameof(lblHomeInitPos), "回零后初始位置 XYZR", 340, 21, 235, 20);
        txtHomeInitX = Add(groupBoxMultiAxisHomingSettings, new TextBox(), nameof(txtHomeInitX), null, 580, 19, 53, 23);
        txtHomeInitY = Add(groupBoxMultiAxisHomingSettings, new TextBox(), nameof(txtHomeInitY), null, 635, 19, 53, 23);
        txtHomeInitZ = Add(groupBoxMultiAxisHomingSettings, new TextBox(), nameof(txtHomeInitZ), null, 690, 19, 53, 23);
        txtHomeInitR = Add(groupBoxMultiAxisHomingSettings, new TextBox(), nameof(txtHomeInitR), null, 745, 19, 53, 23);
        checkBoxHomeInitEnabled = Add(groupBoxMultiAxisHomingSettings, new CheckBox(), nameof(checkBoxHomeInitEnabled), "启用", 800, 21, 70, 20);
        lblRunEndPos = Add(groupBoxMultiAxisHomingSettings, new Label(), nameof(lblRunEndPos), "运行结束位置 XYZR", 340, 48, 235, 20);
        txtRunEndX = Add(groupBoxMultiAxisHomingSettings, new TextBox(), nameof(txtRunEndX), null, 580, 46, 53, 23);
        txtRunEndY = Add(groupBoxMultiAxisHomingSettings, new TextBox(), nameof(txtRunEndY), null, 635, 46, 53, 23);
        txtRunEndZ = Add(groupBoxMultiAxisHomingSettings, new TextBox(), nameof(txtRunEndZ), null, 690, 46, 53, 23);
        txtRunEndR = Add(groupBoxMultiAxisHomingSettings, new TextBox(), nameof(txtRunEndR), null, 745, 46, 53, 23);
        checkBoxRunEndEnabled = Add(groupBoxMultiAxisHomingSettings, new CheckBox(), nameof(checkBoxRunEndEnabled), "启用", 800, 52, 70, 20);
        lblAxisMax = Add(groupBoxMultiAxisHomingSettings, new Label(), nameof(lblAxisMax), "行程上限 XYZR", 340, 75, 235, 20);
        txtAxisMaxX = Add(groupBoxMultiAxisHomingSettings, new TextBox(), nameof(txtAxisMaxX), null, 580, 73, 53, 23);
        txtAxisMaxY = Add(groupBoxMultiAxisHomingSettings, new TextBox(), nameof(txtAxisMaxY), null, 635, 73, 53, 23);
        txtAxisMaxZ = Add(groupBoxMultiAxisHomingSettings, new TextBox(), nameof(txtAxisMaxZ), null, 690, 73, 53, 23);
        txtAxisMaxR = Add(groupBoxMultiAxisHomingSettings, new TextBox(), nameof(txtAxisMaxR), null, 745, 73, 53, 23);
        checkBoxVisionEnabled = Add(groupBoxMultiAxisHomingSettings, new CheckBox(), nameof(checkBoxVisionEnabled), "启用视觉", 340, 102, 110, 22);
        lblVisionEnabled = Add(groupBoxMultiAxisHomingSettings, new Label(), nameof(lblVisionEnabled), "视觉", 340, 130, 110, 20);
        checkBoxRAxisEnabled = Add(groupBoxMultiAxisHomingSettings, new CheckBox(), nameof(checkBoxRAxisEnabled), "启用R轴", 455, 102, 105, 22);
        checkBoxRAxisLimitEnabled = Add(groupBoxMultiAxisHomingSettings, new CheckBox(), nameof(checkBoxRAxisLimitEnabled), "R轴限位", 565, 102, 140, 22);
        checkBoxAutoMultiAxisResetAfterSystemReset = Add(groupBoxMultiAxisHomingSettings, new CheckBox(), nameof(checkBoxAutoMultiAxisResetAfterSystemReset), null, 710, 102, 165, 22);

        // ApplyHomeProfileLayout moves this group below the homing group.
        groupBoxMultiAxisAuxMotorSettings = Add(tabPageMultiAxisModeSettings, new GroupBox(), nameof(groupBoxMultiAxisAuxMotorSettings), "辅助电机默认速度", 10, 345, 880, 160);
        _multiAxisAuxMotorSettingsGrid = Docked(groupBoxMultiAxisAuxMotorSettings, new DataGridView(), nameof(_multiAxisAuxMotorSettingsGrid), DockStyle.Fill);

        // ---- Vision page: camera view | ROI list and buttons / ROI rule / affine calibration ----
        splitContainerVision = Split(tabpageVision, new SplitContainer(), nameof(splitContainerVision), Orientation.Vertical, 760);
        UserVisionControl = Docked(splitContainerVision.Panel1, new VisionControl(), nameof(UserVisionControl), DockStyle.Fill);
        splitContainer9 = Split(splitContainerVision.Panel2, new SplitContainer(), nameof(splitContainer9), Orientation.Horizontal, 260);
        dgvRoi = Docked(splitContainer9.Panel1, new DataGridView(), nameof(dgvRoi), DockStyle.Fill);
        groupBox5 = Docked(splitContainer9.Panel1, new GroupBox(), nameof(groupBox5), DockStyle.Bottom, "ROI");
        groupBox5.Height = 86;
        btnAddRoi = Add(groupBox5, new Button(), nameof(btnAddRoi), "添加ROI", 6, 20, 100, 26);
        btnDeleteRoi = Add(groupBox5, new Button(), nameof(btnDeleteRoi), "删除ROI", 110, 20, 100, 26);
        btnEvaluateRoi = Add(groupBox5, new Button(), nameof(btnEvaluateRoi), "评估ROI", 214, 20, 100, 26);
        btnRunToSelectedRoi = Add(groupBox5, new Button(), nameof(btnRunToSelectedRoi), "定位到当前ROI", 318, 20, 120, 26);
        button7 = Add(groupBox5, new Button(), nameof(button7), "设置为当前ROI", 6, 52, 120, 26);
        btnSaveRoiToFile = Add(groupBox5, new Button(), nameof(btnSaveRoiToFile), "保存ROI", 130, 52, 100, 26);
        btnLoadRoiFromFile = Add(groupBox5, new Button(), nameof(btnLoadRoiFromFile), "加载ROI", 234, 52, 100, 26);
        splitContainer13 = Split(splitContainer9.Panel2, new SplitContainer(), nameof(splitContainer13), Orientation.Horizontal, 180);
        pgRoiRule = Docked(splitContainer13.Panel1, new PropertyGrid(), nameof(pgRoiRule), DockStyle.Fill);
        tabCalAffine = Add(splitContainer13.Panel2, new TabControl(), nameof(tabCalAffine), null, 3, 3, 320, 125);
        tabpageV2W = Page(tabCalAffine, new TabPage(), nameof(tabpageV2W), "视觉-世界");
        lblMatrixV2W = Add(tabpageV2W, new Label(), nameof(lblMatrixV2W), null, 4, 8, 300, 44);
        lblTestV2W = Add(tabpageV2W, new Label(), nameof(lblTestV2W), null, 4, 55, 300, 27);
        tabpageV2M = Page(tabCalAffine, new TabPage(), nameof(tabpageV2M), "视觉-机器");
        lblMatrixV2M = Add(tabpageV2M, new Label(), nameof(lblMatrixV2M), null, 4, 8, 127, 44);
        lblTestV2M = Add(tabpageV2M, new Label(), nameof(lblTestV2M), null, 5, 55, 126, 27);
        btnCalMatrixV2M = Add(tabpageV2M, new Button(), nameof(btnCalMatrixV2M), "计算矩阵", 135, 8, 190, 26);
        btnTestMatrixV2M = Add(tabpageV2M, new Button(), nameof(btnTestMatrixV2M), "测试矩阵", 135, 55, 190, 26);
        tabpageW2M = Page(tabCalAffine, new TabPage(), nameof(tabpageW2M), "世界-机器");
        lblMatrixW2M = Add(tabpageW2M, new Label(), nameof(lblMatrixW2M), null, 4, 8, 127, 44);
        lblTestW2M = Add(tabpageW2M, new Label(), nameof(lblTestW2M), null, 4, 55, 127, 26);
        btnCalMatrixW2M = Add(tabpageW2M, new Button(), nameof(btnCalMatrixW2M), "计算矩阵", 135, 8, 190, 26);
        btnTestMatrixW2M = Add(tabpageW2M, new Button(), nameof(btnTestMatrixW2M), "测试矩阵", 135, 55, 190, 26);
        btnCalAffineMatrix = Add(splitContainer13.Panel2, new Button(), nameof(btnCalAffineMatrix), "计算", 327, 14, 68, 26);
        btnTestMatrix = Add(splitContainer13.Panel2, new Button(), nameof(btnTestMatrix), "测试", 327, 52, 68, 26);
        btnClearMatrixToZero = Add(splitContainer13.Panel2, new Button(), nameof(btnClearMatrixToZero), "清零", 327, 90, 68, 26);
        btnAddVxy = Add(splitContainer13.Panel2, new Button(), nameof(btnAddVxy), null, 3, 132, 95, 26);
        btnAddMxy = Add(splitContainer13.Panel2, new Button(), nameof(btnAddMxy), null, 101, 132, 95, 26);
        btnSaveAffineToFile = Add(splitContainer13.Panel2, new Button(), nameof(btnSaveAffineToFile), "保存矩阵", 199, 132, 95, 26);
        btnLoadAffineFromFile = Add(splitContainer13.Panel2, new Button(), nameof(btnLoadAffineFromFile), null, 297, 132, 98, 26);
        dgvMatrixPoints = Add(splitContainer13.Panel2, new DataGridView(), nameof(dgvMatrixPoints), null, 3, 162, 392, 200);
        dgvMatrixPoints.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;

        // ---- Calibration page (InitializeComponent keeps it; the constructor removes the tab) ----
        splitContainer6 = Split(tabpageCalib, new SplitContainer(), nameof(splitContainer6), Orientation.Vertical, 900);
        tableLayoutPanel1 = Docked(splitContainer6.Panel1, new TableLayoutPanel(), nameof(tableLayoutPanel1), DockStyle.Fill);
        Cells(tableLayoutPanel1, 4, 4);
        pbCalib01 = Cell(tableLayoutPanel1, new PictureBox(), nameof(pbCalib01), null, 0, 0);
        pbCalib02 = Cell(tableLayoutPanel1, new PictureBox(), nameof(pbCalib02), null, 1, 0);
        pbCalib03 = Cell(tableLayoutPanel1, new PictureBox(), nameof(pbCalib03), null, 2, 0);
        pbCalib04 = Cell(tableLayoutPanel1, new PictureBox(), nameof(pbCalib04), null, 3, 0);
        pbCalib05 = Cell(tableLayoutPanel1, new PictureBox(), nameof(pbCalib05), null, 0, 1);
        pbCalib06 = Cell(tableLayoutPanel1, new PictureBox(), nameof(pbCalib06), null, 1, 1);
        pbCalib07 = Cell(tableLayoutPanel1, new PictureBox(), nameof(pbCalib07), null, 2, 1);
        pbCalib08 = Cell(tableLayoutPanel1, new PictureBox(), nameof(pbCalib08), null, 3, 1);
        pbCalib09 = Cell(tableLayoutPanel1, new PictureBox(), nameof(pbCalib09), null, 0, 2);
        pbCalib10 = Cell(tableLayoutPanel1, new PictureBox(), nameof(pbCalib10), null, 1, 2);
        pbCalib11 = Cell(tableLayoutPanel1, new PictureBox(), nameof(pbCalib11), null, 2, 2);
        pbCalib12 = Cell(tableLayoutPanel1, new PictureBox(), nameof(pbCalib12), null, 3, 2);
        pbCalib13 = Cell(tableLayoutPanel1, new PictureBox(), nameof(pbCalib13), null, 0, 3);
        pbCalib14 = Cell(tableLayoutPanel1, new PictureBox(), nameof(pbCalib14), null, 1, 3);
        pbCalib15 = Cell(tableLayoutPanel1, new PictureBox(), nameof(pbCalib15), null, 2, 3);
        pbCalib16 = Cell(tableLayoutPanel1, new PictureBox(), nameof(pbCalib16), null, 3, 3);
        foreach (Control picture in tableLayoutPanel1.Controls)
        {
            ((PictureBox)picture).SizeMode = PictureBoxSizeMode.Zoom;
            ((PictureBox)picture).BorderStyle = BorderStyle.FixedSingle;
        }
        label1 = Add(splitContainer6.Panel2, new Label(), nameof(label1), "标定板 间距/行/列", 10, 14, 200, 20);
        txtCalibSize = Add(splitContainer6.Panel2, new TextBox(), nameof(txtCalibSize), null, 10, 38, 60, 23);
        txtCalibRows = Add(splitContainer6.Panel2, new TextBox(), nameof(txtCalibRows), null, 76, 38, 60, 23);
        txtCalibCols = Add(splitContainer6.Panel2, new TextBox(), nameof(txtCalibCols), null, 142, 38, 60, 23);
        btnCalibGrab = Add(splitContainer6.Panel2, new Button(), nameof(btnCalibGrab), "采集图像", 10, 72, 100, 26);
        btnCalibRun = Add(splitContainer6.Panel2, new Button(), nameof(btnCalibRun), "标定", 116, 72, 100, 26);
        btnCalibClear = Add(splitContainer6.Panel2, new Button(), nameof(btnCalibClear), "清除", 10, 104, 100, 26);
        lblPickCount = Add(splitContainer6.Panel2, new Label(), nameof(lblPickCount), "0", 116, 108, 100, 20);

        // ---- Acceleration tables page: S curve | C curve, the table in use above ----
        splitContainer10 = Split(MotorAcc, new SplitContainer(), nameof(splitContainer10), Orientation.Vertical, 620);
        groupBox16 = Docked(MotorAcc, new GroupBox(), nameof(groupBox16), DockStyle.Top, "使用的加速表");
        groupBox16.Height = 52;
        rdbtnUseSAccTable = Add(groupBox16, new RadioButton(), nameof(rdbtnUseSAccTable), "S 曲线", 12, 20, 100, 24);
        rdbtnUseCAccTable = Add(groupBox16, new RadioButton(), nameof(rdbtnUseCAccTable), "C 曲线", 120, 20, 100, 24);
        label11 = Add(groupBox16, new Label(), nameof(label11), "S 表:", 240, 24, 200, 20);
        label12 = Add(groupBox16, new Label(), nameof(label12), "C 表:", 450, 24, 200, 20);

        splitContainer11 = Split(splitContainer10.Panel1, new SplitContainer(), nameof(splitContainer11), Orientation.Horizontal, 200);
        groupBox14 = Docked(splitContainer11.Panel1, new GroupBox(), nameof(groupBox14), DockStyle.Fill, "S 曲线参数");
        label2 = Add(groupBox14, new Label(), nameof(label2), "表数量", 10, 24, 90, 20);
        npdNumOfSAccTable = Add(groupBox14, new NumericUpDown(), nameof(npdNumOfSAccTable), null, 104, 22, 90, 23);
        label3 = Add(groupBox14, new Label(), nameof(label3), "起始频率", 10, 52, 90, 20);
        txtSAccStartFreq = Add(groupBox14, new TextBox(), nameof(txtSAccStartFreq), null, 104, 50, 90, 23);
        label4 = Add(groupBox14, new Label(), nameof(label4), "目标频率", 10, 80, 90, 20);
        txtSAccTargetFreq = Add(groupBox14, new TextBox(), nameof(txtSAccTargetFreq), null, 104, 78, 90, 23);
        label5 = Add(groupBox14, new Label(), nameof(label5), "最大加速度", 10, 108, 90, 20);
        txtSAccMaxAcc = Add(groupBox14, new TextBox(), nameof(txtSAccMaxAcc), null, 104, 106, 90, 23);
        label6 = Add(groupBox14, new Label(), nameof(label6), "加加速度 J", 10, 136, 90, 20);
        txtSAccJ = Add(groupBox14, new TextBox(), nameof(txtSAccJ), null, 104, 134, 90, 23);
        btnGenSAccTable = Add(groupBox14, new Button(), nameof(btnGenSAccTable), "生成", 220, 22, 100, 26);
        btnCopySAccArray = Add(groupBox14, new Button(), nameof(btnCopySAccArray), "复制数组", 220, 54, 100, 26);
        btnLoadSAccTableFromFile = Add(groupBox14, new Button(), nameof(btnLoadSAccTableFromFile), "加载", 220, 86, 100, 26);
        btnSaveSAccTableToFile = Add(groupBox14, new Button(), nameof(btnSaveSAccTableToFile), "保存", 220, 118, 100, 26);
        groupBox17 = Docked(splitContainer11.Panel2, new GroupBox(), nameof(groupBox17), DockStyle.Fill, "S 曲线表");
        dgvSAccTable = Docked(groupBox17, new DataGridView(), nameof(dgvSAccTable), DockStyle.Fill);
        dgvSAccTable.AllowUserToAddRows = false;

        splitContainer12 = Split(splitContainer10.Panel2, new SplitContainer(), nameof(splitContainer12), Orientation.Horizontal, 200);
        groupBox15 = Docked(splitContainer12.Panel1, new GroupBox(), nameof(groupBox15), DockStyle.Fill, "C 曲线参数");
        rdCAccNumOfTable = Add(groupBox15, new RadioButton(), nameof(rdCAccNumOfTable), "表数量", 10, 22, 90, 22);
        numericUpDown1 = Add(groupBox15, new NumericUpDown(), nameof(numericUpDown1), null, 104, 22, 90, 23);
        rdCAcc = Add(groupBox15, new RadioButton(), nameof(rdCAcc), "加速度", 10, 50, 90, 22);
        label7 = Add(groupBox15, new Label(), nameof(label7), "首频率", 10, 80, 90, 20);
        txtCAccFirstFreq = Add(groupBox15, new TextBox(), nameof(txtCAccFirstFreq), null, 104, 78, 90, 23);
        label8 = Add(groupBox15, new Label(), nameof(label8), "目标频率", 10, 108, 90, 20);
        txtCAccTargetFreq = Add(groupBox15, new TextBox(), nameof(txtCAccTargetFreq), null, 104, 106, 90, 23);
        label9 = Add(groupBox15, new Label(), nameof(label9), "最大 S", 10, 136, 90, 20);
        txtCAccMaxS = Add(groupBox15, new TextBox(), nameof(txtCAccMaxS), null, 104, 134, 90, 23);
        label10 = Add(groupBox15, new Label(), nameof(label10), "", 10, 164, 200, 20);
        btnGenCAccTable = Add(groupBox15, new Button(), nameof(btnGenCAccTable), "生成", 220, 22, 100, 26);
        btnCopyCAccArray = Add(groupBox15, new Button(), nameof(btnCopyCAccArray), "复制数组", 220, 54, 100, 26);
        btnLoadCAccTableFromFile = Add(groupBox15, new Button(), nameof(btnLoadCAccTableFromFile), "加载", 220, 86, 100, 26);
        btnSaveCAccTableToFile = Add(groupBox15, new Button(), nameof(btnSaveCAccTableToFile), "保存", 220, 118, 100, 26);
        groupBox18 = Docked(splitContainer12.Panel2, new GroupBox(), nameof(groupBox18), DockStyle.Fill, "C 曲线表");
        dgvCAccTable = Docked(groupBox18, new DataGridView(), nameof(dgvCAccTable), DockStyle.Fill);
        dgvCAccTable.AllowUserToAddRows = false;

        // ---- The window itself ----
        Name = nameof(MainForm);
        Text = "SyneRex";
        ClientSize = new Size(1280, 760);
        StartPosition = FormStartPosition.CenterScreen;
        Load += MainForm_Load;
        FormClosing += MainForm_FormClosing;
        btnReadMotorSpeedConfig.Click += btnReadMotorSpeedConfig_Click;
        btnSaveMotorSpeedConfig.Click += btnSaveMotorSpeedConfig_Click;
        btnSwitchSystemMode.Click += btnSwitchSystemMode_Click;
        btnLoadMotorSpeedConfigFromFile.Click += (_, _) => LoadSelectedMotionSectionTemplate();
        btnSaveMotorSpeedConfigToFile.Click += (_, _) => SaveSelectedMotionSectionTemplate();
        ResumeLayout(false);
        PerformLayout();

        static T Add<T>(Control parent, T control, string name, string? text, int x, int y, int width, int height) where T : Control
        {
            control.Name = name;
            if (text != null)
                control.Text = text;
            control.SetBounds(x, y, width, height);
            parent.Controls.Add(control);
            return control;
        }

        static T Docked<T>(Control parent, T control, string name, DockStyle dock, string? text = null) where T : Control
        {
            control.Name = name;
            if (text != null)
                control.Text = text;
            control.Dock = dock;
            parent.Controls.Add(control);
            return control;
        }

        static TabPage Page(TabControl tabs, TabPage page, string name, string text)
        {
            page.Name = name;
            page.Text = text;
            page.UseVisualStyleBackColor = true;
            tabs.TabPages.Add(page);
            return page;
        }

        // The splitter is placed while the container still has its own size; Dock follows.
        static SplitContainer Split(Control parent, SplitContainer split, string name, Orientation orientation, int distance)
        {
            split.Name = name;
            split.Orientation = orientation;
            split.Size = new Size(1260, 700);
            split.SplitterDistance = distance;
            split.Dock = DockStyle.Fill;
            parent.Controls.Add(split);
            return split;
        }

        static void Cells(TableLayoutPanel table, int columns, int rows)
        {
            table.ColumnCount = columns;
            table.RowCount = rows;
            for (int column = 0; column < columns; column++)
                table.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F / columns));
            for (int row = 0; row < rows; row++)
                table.RowStyles.Add(new RowStyle(SizeType.Percent, 100F / rows));
        }

        static T Cell<T>(TableLayoutPanel table, T control, string name, string? text, int column, int row) where T : Control
        {
            control.Name = name;
            if (text != null)
                control.Text = text;
            control.Dock = DockStyle.Fill;
            control.Margin = new Padding(2);
            table.Controls.Add(control, column, row);
            return control;
        }

        static DataGridViewTextBoxColumn Column(DataGridViewTextBoxColumn column, string name, string header)
        {
            column.Name = name;
            column.HeaderText = header;
            return column;
        }
    }
}
