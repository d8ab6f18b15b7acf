/*
 * Builds a top-most floating tool window that takes buttons created elsewhere and lays them out in
 * five stacked groups: program management, current task, all tasks, point matrix and jog. Callers
 * build it, then call the Attach methods. These move each button either into a grid cell or into
 * an invisible holding panel, and then ApplyCompactButtonText finds buttons by Name and rewrites
 * their short labels and tooltips. Operation buttons are also kept in a name-keyed dictionary,
 * which ApplyOperationButtonTypes uses to swap a plain button for a toggle in the same cell. The
 * form's own workspace buttons only raise events, and a user close hides the window so ShowFor can
 * place and reuse it.
 */
using System.Drawing;
using System.Windows.Forms;

namespace SyneRex;

internal sealed class TaskEditorFloatingForm : Form
{
    /// <summary>
    /// Every button grid here uses two equal 50% columns, so an index becomes a cell as column =
    /// index % 2 and row = index / 2.
    /// </summary>
    private const int ButtonColumnCount = 2;
    /// <summary>
    /// Fixed pixel height of each button row. Four rows of 28 plus padding fit inside the 140 and
    /// 134 pixel root rows.
    /// </summary>
    private const int ButtonRowHeight = 28;
    /// <summary>
    /// Gap in pixels kept between the window and the right and top edges of the screen working area
    /// in CalculateScreenTopRightLocation.
    /// </summary>
    private const int ScreenEdgeInset = 8;
    private static readonly Color WindowBackground = Color.FromArgb(214, 224, 234);
    private static readonly Color ButtonBorder = Color.FromArgb(151, 170, 190);
    private static readonly Color ButtonText = Color.FromArgb(30, 53, 76);
    /// <summary>
    /// Single-column stack of the five groups, docked to the top and auto-sized so its preferred
    /// height drives the window height in ShowFor.
    /// </summary>
    private readonly TableLayoutPanel _rootLayout;
    private readonly GroupBox _currentTaskGroup;
    private readonly TableLayoutPanel _buttonLayout;
    private readonly GroupBox _allTasksGroup;
    private readonly TableLayoutPanel _allTasksLayout;
    /// <summary>
    /// Occupies cell (0,0) of the all-tasks grid and holds the follow-execution check box.
    /// _moreOperations takes cell (1,0) next to it.
    /// </summary>
    private readonly FlowLayoutPanel _allTasksHeader;
    private readonly GroupBox _pointMatrixGroup;
    private readonly TableLayoutPanel _pointMatrixLayout;
    /// <summary>
    /// Invisible panel that receives every button the compact layout does not show. Adding a
    /// control to another parent's Controls removes it from its old parent, so these buttons leave
    /// their original forms but stay reachable through Controls.Find.
    /// </summary>
    private readonly Panel _hiddenActions;
    private readonly Button _loadProgram = new() { Name = "btnWorkspaceLoad" };
    private readonly Button _saveProgram = new() { Name = "btnWorkspaceSave" };
    private readonly Button _saveTemplate = new() { Name = "btnWorkspaceSaveTemplate" };
    private readonly Button _checkConsistency = new() { Name = "btnWorkspaceConsistency" };
    private readonly Button _moreOperations = new() { Name = "btnWorkspaceMore" };
    private readonly GroupBox _programManagementGroup;
    private readonly GroupBox _jogGroup;
    private readonly TableLayoutPanel _jogActions;
    private readonly Font _compactFont;
    private readonly ToolTip _compactToolTip;
    /// <summary>
    /// Operation buttons keyed by their Name with ordinal comparison. A later registration under
    /// the same name replaces the earlier entry.
    /// </summary>
    private readonly Dictionary<string, ButtonBase> _operationButtons = new(StringComparer.Ordinal);
    /// <summary>
    /// Set only by AttachTaskActions. AttachOperationPanel moves it into the all-tasks header only
    /// if it is already set, so task actions must be attached first.
    /// </summary>
    private CheckBox? _followExecution;
    /// <summary>
    /// Together with _editorSourceName and _currentTaskName, this feeds UpdateWindowTitle. Each
    /// setter calls that method again.
    /// </summary>
    private bool _templateEditorMode;
    private string _editorSourceName = string.Empty;
    private string _currentTaskName = string.Empty;

    internal event EventHandler? StateRefreshRequested;
    internal event EventHandler? LoadProgramRequested;
    internal event EventHandler? SaveProgramRequested;
    internal event EventHandler? SaveTemplateRequested;
    internal event EventHandler? ConsistencyCheckRequested;
    internal event EventHandler? MoreOperationsRequested;

    internal TaskEditorFloatingForm()
    {
        _hiddenActions = new Panel { Visible = false };
        // Temporary title. ApplyCompactButtonText at the end of the constructor calls
        // UpdateWindowTitle and replaces it with the full source/task form.
        Text = AppLocalization.Text("系统配置和调试", "System Configuration and Debug");
        // Owned by this form and disposed in Dispose after the controls that use it.
        _compactFont = new Font(SystemFonts.MessageBoxFont.FontFamily, 8.5F);
        _compactToolTip = new ToolTip
        {
            AutoPopDelay = 10000,
            InitialDelay = 350,
            ReshowDelay = 100,
            ShowAlways = true
        };
        Font = _compactFont;
        ClientSize = new Size(250, 708);
        FormBorderStyle = FormBorderStyle.SizableToolWindow;
        MaximizeBox = false;
        MinimizeBox = false;
        ShowInTaskbar = false;
        StartPosition = FormStartPosition.Manual;
        TopMost = true;
        BackColor = WindowBackground;

        // Current-task grid with 4 rows of 2, filled by AttachTaskActions with eight buttons.
        _buttonLayout = new TableLayoutPanel
        {
            ColumnCount = ButtonColumnCount,
            RowCount = 4,
            Dock = DockStyle.Fill,
            Padding = new Padding(3),
            Margin = Padding.Empty
        };
        for (var column = 0; column < ButtonColumnCount; column++)
        {
            _buttonLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50F));
        }
        for (var row = 0; row < 4; row++)
        {
            _buttonLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, ButtonRowHeight));
        }

        _currentTaskGroup = new ActionGroupBox
        {
            Text = "当前任务",
            Dock = DockStyle.Fill,
            Margin = new Padding(0, 0, 0, 4)
        };
        _currentTaskGroup.Controls.Add(_buttonLayout);

        // All-tasks grid. Row 0 holds the header and the more-operations button, and rows 1 to 3
        // hold the six compact operation buttons.
        _allTasksLayout = new TableLayoutPanel
        {
            ColumnCount = ButtonColumnCount,
            RowCount = 4,
            Dock = DockStyle.Fill,
            Padding = new Padding(3, 2, 3, 2),
            Margin = Padding.Empty
        };
        for (var column = 0; column < ButtonColumnCount; column++)
        {
            _allTasksLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50F));
        }
        for (var row = 0; row < 4; row++)
        {
            _allTasksLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, ButtonRowHeight));
        }

        _allTasksHeader = new FlowLayoutPanel
        {
            Dock = DockStyle.Fill,
            FlowDirection = FlowDirection.LeftToRight,
            WrapContents = false,
            AutoScroll = false,
            Margin = Padding.Empty,
            Padding = new Padding(1)
        };
        _allTasksLayout.Controls.Add(_allTasksHeader, 0, 0);

        _allTasksGroup = new ActionGroupBox
        {
            Text = "全部任务",
            Dock = DockStyle.Fill,
            Margin = Padding.Empty
        };
        _allTasksGroup.Controls.Add(_allTasksLayout);

        // Point-matrix grid with 2 rows of 2 for the four visible point buttons.
        _pointMatrixLayout = new TableLayoutPanel
        {
            ColumnCount = ButtonColumnCount,
            RowCount = 2,
            Dock = DockStyle.Fill,
            Padding = new Padding(3, 2, 3, 2),
            Margin = Padding.Empty
        };
        for (var column = 0; column < ButtonColumnCount; column++)
        {
            _pointMatrixLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50F));
        }
        for (var row = 0; row < 2; row++)
        {
            _pointMatrixLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, ButtonRowHeight));
        }

        _pointMatrixGroup = new ActionGroupBox
        {
            Text = "点阵",
            Dock = DockStyle.Fill,
            Margin = new Padding(0, 4, 0, 0)
        };
        _pointMatrixGroup.Controls.Add(_pointMatrixLayout);

        _rootLayout = new TableLayoutPanel
        {
            ColumnCount = 1,
            RowCount = 5,
            Dock = DockStyle.Top,
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            Padding = new Padding(3),
            Margin = Padding.Empty
        };
        _rootLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
        // Fixed heights of the five root rows. 86 + 140 + 134 + 82 + 260 = 702, and the 3-pixel
        // padding above and below makes 708, the same as the initial ClientSize height.
        _rootLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 86F));
        _rootLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 140F));
        _rootLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 134F));
        _rootLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 82F));
        _rootLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 260F));
        _programManagementGroup = new ActionGroupBox
        {
            Dock = DockStyle.Fill,
            Margin = new Padding(0, 0, 0, 4)
        };
        var programManagementLayout = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 2,
            RowCount = 2,
            Padding = new Padding(3),
            Margin = Padding.Empty
        };
        programManagementLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50F));
        programManagementLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50F));
        programManagementLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, ButtonRowHeight));
        programManagementLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, ButtonRowHeight));
        var programManagementButtons = new[] { _loadProgram, _saveProgram, _saveTemplate, _checkConsistency };
        // Lays out the four workspace buttons as load (0,0), save (1,0), save template (0,1) and
        // compare (1,1).
        for (var index = 0; index < programManagementButtons.Length; index++)
        {
            StyleActionButton(programManagementButtons[index]);
            AppLocalization.ExcludeText(programManagementButtons[index]);
            programManagementButtons[index].Dock = DockStyle.Fill;
            programManagementButtons[index].Margin = new Padding(2);
            programManagementLayout.Controls.Add(programManagementButtons[index], index % 2, index / 2);
        }
        // The first four events pass the form as sender, forwarding the click's EventArgs.
        _loadProgram.Click += (_, e) => LoadProgramRequested?.Invoke(this, e);
        _saveProgram.Click += (_, e) => SaveProgramRequested?.Invoke(this, e);
        _saveTemplate.Click += (_, e) => SaveTemplateRequested?.Invoke(this, e);
        _checkConsistency.Click += (_, e) => ConsistencyCheckRequested?.Invoke(this, e);
        // Unlike the other workspace events, the sender here is the more-operations button itself.
        _moreOperations.Click += (_, e) => MoreOperationsRequested?.Invoke(_moreOperations, e);
        _rootLayout.Controls.Add(_programManagementGroup, 0, 0);
        _programManagementGroup.Controls.Add(programManagementLayout);
        _rootLayout.Controls.Add(_currentTaskGroup, 0, 1);
        _rootLayout.Controls.Add(_allTasksGroup, 0, 2);
        _rootLayout.Controls.Add(_pointMatrixGroup, 0, 3);
        JogControl = new Jog
        {
            Dock = DockStyle.Fill,
            ShowExtendedSteps = true,
            Margin = Padding.Empty
        };
        JogControl.ApplyCompactLayout(_compactFont);
        // Two rows of ButtonRowHeight plus 6 pixels of padding above and below take 68 pixels,
        // which fits the 70-pixel row reserved for it in jogLayout.
        _jogActions = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 2,
            RowCount = ButtonColumnCount,
            Padding = new Padding(3, 6, 3, 6),
            Margin = Padding.Empty
        };
        _jogActions.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50F));
        _jogActions.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50F));
        _jogActions.RowStyles.Add(new RowStyle(SizeType.Absolute, ButtonRowHeight));
        _jogActions.RowStyles.Add(new RowStyle(SizeType.Absolute, ButtonRowHeight));
        var jogLayout = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 1,
            RowCount = 2,
            Padding = Padding.Empty,
            Margin = Padding.Empty
        };
        jogLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
        // The Jog control takes whatever height is left after the 70-pixel actions row.
        jogLayout.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
        jogLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 70F));
        jogLayout.Controls.Add(JogControl, 0, 0);
        jogLayout.Controls.Add(_jogActions, 0, 1);
        _jogGroup = new ActionGroupBox
        {
            Dock = DockStyle.Fill,
            Margin = new Padding(0, 4, 0, 0)
        };
        _jogGroup.Controls.Add(jogLayout);
        _rootLayout.Controls.Add(_jogGroup, 0, 4);

        // The root layout sits in an auto-scrolling panel. When ShowFor caps the window height
        // below the content height, the groups can still be scrolled into view.
        var scrollHost = new Panel { Dock = DockStyle.Fill, AutoScroll = true };
        scrollHost.Controls.Add(_rootLayout);
        Controls.Add(scrollHost);
        Controls.Add(_hiddenActions);
        ApplyCompactButtonText();
    }

    internal Jog JogControl { get; }

    /// <summary>
    /// Places buttons into the 2×2 jog actions grid by index: the first two go in row 0 and the
    /// next two in row 1. Unlike the workspace buttons, these are not passed to
    /// AppLocalization.ExcludeText here.
    /// </summary>
    internal void AttachJogActions(params Button[] buttons)
    {
        for (var index = 0; index < buttons.Length; index++)
        {
            StyleActionButton(buttons[index]);
            buttons[index].Dock = DockStyle.Fill;
            buttons[index].Margin = new Padding(2);
            _jogActions.Controls.Add(buttons[index], index % ButtonColumnCount, index / ButtonColumnCount);
        }
        ApplyCompactButtonText();
    }

    /// <summary>
    /// Shows eight of the given buttons in the current-task grid and moves the other ten into the
    /// hidden panel. It also stores the follow-execution check box for AttachOperationPanel to
    /// place later.
    /// </summary>
    internal void AttachTaskActions(
        Button readFromMcu,
        Button saveAndDownload,
        Button readFromBackend,
        Button backupToBackend,
        Button loadFromFile,
        Button saveToFile,
        Button append,
        Button delete,
        Button insert,
        Button moveUp,
        Button moveDown,
        Button runPause,
        Button stop,
        Button singleStep,
        Button readAllFromMcu,
        Button saveAllAndDownload,
        Button readAllFromBackend,
        Button backupAllToBackend,
        CheckBox followExecution)
    {
        // The order sets the grid: append (0,0), insert (1,0), delete (0,1), single step (1,1),
        // move up (0,2), move down (1,2), run/pause (0,3), stop (1,3).
        var visible = new[] { append, insert, delete, singleStep, moveUp, moveDown, runPause, stop };
        for (var index = 0; index < visible.Length; index++)
        {
            AddActionButton(visible[index], index % ButtonColumnCount, index / ButtonColumnCount);
        }
        var absorbed = new[]
        {
            readFromMcu, saveAndDownload, readFromBackend, backupToBackend, loadFromFile, saveToFile,
            saveAllAndDownload, readAllFromMcu, readAllFromBackend, backupAllToBackend
        };
        foreach (var button in absorbed)
        {
            _hiddenActions.Controls.Add(button);
        }
        _followExecution = followExecution;
        ApplyCompactButtonText();
    }

    /// <summary>
    /// Registers every given operation button by name. It shows six chosen ones in the all-tasks
    /// grid and moves the rest into the hidden panel.
    /// </summary>
    internal void AttachOperationPanel(IEnumerable<ButtonBase> operationButtons)
    {
        var buttons = operationButtons.ToArray();
        var resetHistory = buttons.FirstOrDefault(button => string.Equals(button.Name, "btnOperationResetCount", StringComparison.Ordinal));
        if (resetHistory is not null)
        {
            _operationButtons[resetHistory.Name] = resetHistory;
        }
        if (_followExecution is not null)
        {
            _followExecution.Anchor = AnchorStyles.None;
            _followExecution.AutoSize = true;
            _followExecution.Font = _compactFont;
            _followExecution.Margin = new Padding(4, 4, 0, 0);
            _allTasksHeader.Controls.Add(_followExecution);
        }
        foreach (var button in buttons)
        {
            _operationButtons[button.Name] = button;
        }
        // Cell (1,0) is beside the header, which already occupies (0,0).
        _allTasksLayout.Controls.Add(_moreOperations, 1, 0);
        StyleActionButton(_moreOperations);
        AppLocalization.ExcludeText(_moreOperations);
        _moreOperations.Dock = DockStyle.Fill;
        _moreOperations.Margin = new Padding(2);
        var compactNames = new[]
        {
            "btnOperationSingleRun", "btnOperationRun", "btnOperationPauseResume",
            "btnOperationStop", "btnOperationSystemReset", "btnOperationEmergencyReset"
        };
        // Each of the six names must match a button in the input, or First throws
        // InvalidOperationException. The order of compactNames sets the grid order.
        var compactButtons = compactNames
            .Select(name => buttons.First(button => button.Name == name))
            .ToArray();
        // Except compares by reference, so only buttons outside the six compact ones are hidden.
        foreach (var hidden in buttons.Except(compactButtons))
        {
            _hiddenActions.Controls.Add(hidden);
        }
        for (var index = 0; index < compactButtons.Length; index++)
        {
            var button = compactButtons[index];
            _operationButtons[button.Name] = button;
            // The index is offset by one full row so that row 0 stays free. For example, index 0
            // becomes cell 2, which is (0,1), and index 5 becomes cell 7, which is (1,3).
            var cell = index + ButtonColumnCount;
            var column = cell % ButtonColumnCount;
            var row = cell / ButtonColumnCount;
            AddOperationButton(button, column, row);
        }
        ApplyCompactButtonText();
    }

    /// <summary>
    /// Puts add, insert, delete and copy into the 2×2 point grid in that order and moves the other
    /// four buttons into the hidden panel. Unlike the other Attach methods, it does not call
    /// ApplyCompactButtonText itself.
    /// </summary>
    internal void AttachPointMatrixActions(
        Button add,
        Button insert,
        Button delete,
        Button copy,
        Button loadTemplate,
        Button readFromMcu,
        Button saveAndDownload,
        Button saveTemplate)
    {
        var visible = new[] { add, insert, delete, copy };
        for (var index = 0; index < visible.Length; index++)
        {
            AddPointMatrixButton(visible[index], index % ButtonColumnCount, index / ButtonColumnCount);
        }
        var absorbed = new[] { loadTemplate, readFromMcu, saveAndDownload, saveTemplate };
        foreach (var button in absorbed)
        {
            _hiddenActions.Controls.Add(button);
        }
    }

    /// <summary>
    /// Both arguments must be non-null. The template download button is moved into the hidden panel
    /// and given a tooltip through AppLocalization.Translate.
    /// </summary>
    internal void ReplaceWholeMachineDownloadAction(Button currentButton, Button templateDownloadButton)
    {
        ArgumentNullException.ThrowIfNull(currentButton);
        ArgumentNullException.ThrowIfNull(templateDownloadButton);
        _hiddenActions.Controls.Add(templateDownloadButton);
        _compactToolTip.SetToolTip(templateDownloadButton, AppLocalization.Translate("选择目标 MCU 机器和连接通道，并下载当前整机模板"));
    }

    /// <summary>
    /// Reapplies every short label and tooltip and then rebuilds the title. It runs at the end of
    /// the constructor and of the jog, task and operation Attach methods, so it must tolerate
    /// buttons that are not attached yet; SetCompactText skips those silently.
    /// </summary>
    internal void ApplyCompactButtonText()
    {
        _currentTaskGroup.Text = AppLocalization.Text("当前任务", "Current task");
        _allTasksGroup.Text = AppLocalization.Text("全部任务", "All tasks");
        _pointMatrixGroup.Text = AppLocalization.Text("点阵", "Points");
        _jogGroup.Text = AppLocalization.Text("手动移动", "Manual move");
        _programManagementGroup.Text = AppLocalization.Text("程序管理", "Program");
        _loadProgram.Text = AppLocalization.Text("加载程序", "Load program");
        _saveProgram.Text = AppLocalization.Text("保存和下发", "Save / Send");
        _saveTemplate.Text = AppLocalization.Text("保存为模板", "Save template");
        _compactToolTip.SetToolTip(_saveProgram, AppLocalization.Translate("保存和下发"));
        _compactToolTip.SetToolTip(_saveTemplate, AppLocalization.Translate("保存为模板"));
        _checkConsistency.Text = AppLocalization.Text("一致性检查", "Compare");
        _compactToolTip.SetToolTip(_checkConsistency, AppLocalization.Text("数据库程序和 MCU 程序一致性检查", "Compare database and MCU programs"));
        _moreOperations.Text = AppLocalization.Text("更多操作 ▾", "More ▾");
        if (_followExecution is not null)
        {
            AppLocalization.ExcludeText(_followExecution);
            _followExecution.Text = AppLocalization.Text("跟随执行", "Follow");
            _compactToolTip.SetToolTip(_followExecution, AppLocalization.Translate("跟随执行"));
        }
        // Each call takes a control name, the two short label variants and the full tooltip text.
        // Names with no matching button are ignored.
        SetCompactText("btnProgramAddSelectedOp", "追加", "Append", "追加");
        SetCompactText("btnProgramSeqInsert", "插入", "Insert", "插入");
        SetCompactText("btnProgramSeqDelete", "删除", "Delete", "删除");
        SetCompactText("btnProgramSeqUp", "上移", "Up", "上移");
        SetCompactText("btnProgramSeqDown", "下移", "Down", "下移");
        SetCompactText("btnProgramPointAdd", "新增", "Add", "新增");
        SetCompactText("btnProgramPointInsert", "插入", "Insert", "插入");
        SetCompactText("btnProgramPointDelete", "删除", "Delete", "删除");
        SetCompactText("btnProgramPointSelectAll", "复制", "Copy", "复制");
        SetCompactText("btnProgramPointReadFromMcu", "从MCU读取", "Read From MCU", "从 MCU 读取点阵");
        SetCompactText("btnProgramPointLoadFromLocal", "加载模板", "Load From DB", "加载点阵模板");
        SetCompactText("btnProgramReadFromMcu", "MCU读取", "Read From MCU", "从 MCU 读取当前任务");
        SetCompactText("btnProgramDownloadToMcu", "保存下发", "Save + Send", "保存当前任务并下载到 MCU");
        SetCompactText("btnProgramReadFromBackend", "载入任务模板", "Load Task", "从数据库加载单任务模板");
        SetCompactText("btnProgramBackupToBackend", "保存任务模板", "Save Task", "保存为单任务模板");
        SetCompactText("btnProgramLoadSlotFromLocal", "查看程序", "Read From DB", "查看数据库程序");
        SetCompactText("btnProgramSaveSlotToLocal", "保存草稿", "Save Draft", "保存数据库草稿");
        SetCompactText("btnProgramRunSingleStep", "单步", "Step", "单步运行");
        SetCompactText("btnProgramSaveToFile", "保存下发", "Save + Send", "保存全部任务并下载到 MCU");
        SetCompactText("btnProgramReadAllFromMcu", "MCU读取", "Read From MCU", "从 MCU 读取全部任务");
        SetCompactText("btnProjectReadFromBackend", "载入整机模板", "Load Template", "从数据库加载整机模板");
        SetCompactText("btnProjectBackupToBackend", "保存为整机模板", "Save as Template", "保存为整机模板");
        SetCompactText("btnOperationResetCount", "清零", "Reset", "计数清零");
        SetCompactText("btnOperationSingleRun", "单次运行", "Single run", "单次运行");
        SetCompactText("btnOperationRun", "连续运行", "Continuous run", "连续运行");
        SetCompactText("btnOperationPauseResume", "暂停/继续", "Pause/Resume", "暂停/继续");
        SetCompactText("btnOperationStop", "停机", "Stop", "停机");
        SetCompactText("btnOperationSystemReset", "复位", "Reset", "复位");
        SetCompactText("btnOperationEmergencyReset", "急停/复位", "E-Stop/Reset", "急停/复位");
        SetCompactText("btnOperationSystemReinitialize", "初始化", "Initialize", "系统初始化");
        SetCompactText("btnOperationRunPauseResume", "连续/暂停/继续", "Run/Pause", "连续运行/暂停/继续");
        SetCompactText("btnOperationEmergencyInitialize", "急停/初始化", "E-Stop/Init", "急停/系统初始化");
        SetCompactText("btnProgramSetCurrentPoint", "设置当前点", "Set point", "设置为当前点");
        SetCompactText("btnProgramMoveToSelectedPoint", "定位选中点", "Go to point", "移动到选中点");
        SetCompactText("btnTaskPageMultiAxisReset", "多轴复位", "Home axes", "多轴复位");
        SetCompactText("btnTaskPageSystemReset", "系统复位", "System reset", "系统复位");
        UpdateWindowTitle();
    }

    /// <summary>
    /// For example, with loaded = true, busy = false, connected = false and canConfigure = true,
    /// load, save, save template and more are enabled while compare stays disabled. Being busy
    /// disables all five.
    /// </summary>
    internal void SetWorkspaceActionsEnabled(bool loaded, bool busy, bool connected, bool canConfigure)
    {
        _loadProgram.Enabled = !busy;
        _saveProgram.Enabled = _saveTemplate.Enabled = loaded && !busy && canConfigure;
        _checkConsistency.Enabled = connected && !busy;
        _moreOperations.Enabled = !busy;
    }

    /// <summary>
    /// Looks for the button first anywhere under this form, including the hidden panel, because
    /// Controls.Find searches recursively. It then falls back to registered operation buttons that
    /// are not currently under the form. A name that neither contains, or a control that is not a
    /// ButtonBase, leaves nothing changed.
    /// </summary>
    private void SetCompactText(string name, string text, string englishText, string fullText)
    {
        var foundControl = Controls.Find(name, true).FirstOrDefault();
        var button = foundControl as ButtonBase;
        if (button is null)
        {
            _operationButtons.TryGetValue(name, out button);
        }
        if (button is null)
        {
            return;
        }
        AppLocalization.ExcludeText(button);
        button.Text = AppLocalization.Text(text, englishText);
        _compactToolTip.SetToolTip(button, AppLocalization.Translate(fullText));
    }

    /// <summary>
    /// Returns a snapshot array, so replacements made later by ApplyOperationButtonTypes do not
    /// show up in a list taken earlier.
    /// </summary>
    internal IReadOnlyList<ButtonBase> OperationButtons => _operationButtons.Values.ToArray();

    internal ButtonBase? GetOperationButton(string name)
        => _operationButtons.TryGetValue(name, out var button) ? button : null;

    /// <summary>
    /// For each name whose requested kind differs from the current one, it swaps between a plain
    /// Button and a MaintainedOperationButton toggle in the same grid cell with the same spans. It
    /// returns true if at least one swap happened.
    /// </summary>
    internal bool ApplyOperationButtonTypes(IReadOnlyDictionary<string, bool> maintainedModes)
    {
        var changed = false;
        foreach (var (name, maintained) in maintainedModes)
        {
            // The entry is skipped when the name is not registered or the button already has the
            // requested kind. The `is` test binds tighter than `==`, so this compares the flag
            // with the type check.
            if (!_operationButtons.TryGetValue(name, out var oldButton)
                || maintained == oldButton is MaintainedOperationButton)
            {
                continue;
            }
            // Buttons that are not in a grid, such as those in the hidden panel, are left as they
            // are.
            if (oldButton.Parent is not TableLayoutPanel parent)
            {
                continue;
            }
            var cell = parent.GetPositionFromControl(oldButton);
            var columnSpan = parent.GetColumnSpan(oldButton);
            var rowSpan = parent.GetRowSpan(oldButton);
            ButtonBase replacement = maintained
                ? new MaintainedOperationButton()
                : new Button { UseVisualStyleBackColor = true };
            // The replacement is a new control, so event handlers attached to the old button are
            // not carried over. A true return means callers holding the old reference now have a
            // disposed button.
            CopyButtonPresentation(oldButton, replacement);
            StyleActionButton(replacement);
            // The old button is removed before the replacement is added, so the replacement can
            // take the freed cell.
            parent.Controls.Remove(oldButton);
            parent.Controls.Add(replacement, cell.Column, cell.Row);
            parent.SetColumnSpan(replacement, columnSpan);
            parent.SetRowSpan(replacement, rowSpan);
            _operationButtons[name] = replacement;
            oldButton.Dispose();
            changed = true;
        }
        return changed;
    }

    /// <summary>
    /// Null becomes an empty string and other values are trimmed. An empty or whitespace name shows
    /// as the generic task text in the title.
    /// </summary>
    internal void SetCurrentTaskName(string taskName)
    {
        _currentTaskName = taskName?.Trim() ?? string.Empty;
        UpdateWindowTitle();
    }

    internal void SetEditorContext(string editorSourceName, bool templateEditorMode)
    {
        _editorSourceName = editorSourceName?.Trim() ?? string.Empty;
        _templateEditorMode = templateEditorMode;
        UpdateWindowTitle();
    }

    /// <summary>
    /// Sets the owner and the title context, sizes and places the window at the top right of the
    /// owner's screen, and shows it only if it is hidden.
    /// </summary>
    internal void ShowFor(Form owner, string editorSourceName, bool templateEditorMode, string taskName)
    {
        Owner = owner;
        SetEditorContext(editorSourceName, templateEditorMode);
        SetCurrentTaskName(taskName);
        var workingArea = Screen.FromControl(owner).WorkingArea;
        // The height is the content's preferred height plus the non-client frame, capped at the
        // working-area height minus 16 and never below 1. For example, content of 708 with a
        // 30-pixel frame on a 1040-pixel working area gives min(738, 1024) = 738.
        Height = Math.Min(_rootLayout.PreferredSize.Height + (Height - ClientSize.Height), Math.Max(1, workingArea.Height - 16));
        var screenLocation = CalculateScreenTopRightLocation(Size, workingArea);
        Location = screenLocation;
        if (!Visible)
        {
            Show(owner);
        }
        BringToFront();
    }

    /// <summary>
    /// Right-aligns the window with an inset and clamps it into the working area. For a 250×738
    /// window in (0,0,1920,1040), left = max(0, 1920 − 250 − 8) = 1662 and top = max(0, min(8,
    /// 294)) = 8. A 1040-tall window gives min(8, −8) = −8, which is clamped to top 0.
    /// </summary>
    internal static Point CalculateScreenTopRightLocation(Size windowSize, Rectangle workingArea)
    {
        var left = Math.Max(workingArea.Left, workingArea.Right - windowSize.Width - ScreenEdgeInset);
        var top = Math.Max(workingArea.Top, Math.Min(workingArea.Top + ScreenEdgeInset, workingArea.Bottom - windowSize.Height - ScreenEdgeInset));
        return new Point(left, top);
    }

    /// <summary>
    /// Produces "title · source / task". An empty source becomes the unnamed text, template mode
    /// puts the template word in front of the source, and an empty task becomes the generic task
    /// text.
    /// </summary>
    private void UpdateWindowTitle()
    {
        var sourceName = string.IsNullOrWhiteSpace(_editorSourceName) ? AppLocalization.Text("未命名", "Unnamed") : _editorSourceName;
        if (_templateEditorMode)
        {
            sourceName = AppLocalization.Text("模板", "Template") + " " + sourceName;
        }
        var taskName = string.IsNullOrWhiteSpace(_currentTaskName) ? AppLocalization.Text("任务", "Task") : _currentTaskName;
        Text = $"{AppLocalization.Text("系统配置和调试", "System Configuration and Debug")} · {sourceName} / {taskName}";
    }

    /// <summary>
    /// Raises StateRefreshRequested each time the window is activated, so subscribers can refresh
    /// state when the user returns to it.
    /// </summary>
    protected override void OnActivated(EventArgs e)
    {
        base.OnActivated(e);
        StateRefreshRequested?.Invoke(this, EventArgs.Empty);
    }

    private void AddActionButton(Button button, int column, int row)
    {
        StyleActionButton(button);
        button.Dock = DockStyle.Fill;
        button.Margin = new Padding(2);
        _buttonLayout.Controls.Add(button, column, row);
    }

    /// <summary>
    /// Offsets the index by one cell. Index 0 becomes (1,0), index 1 becomes (0,1) and index 2
    /// becomes (1,1).
    /// </summary>
    private void AddAllTasksButton(Button button, int index)
    {
        var cell = index + 1;
        AddAllTasksButton(button, cell % ButtonColumnCount, cell / ButtonColumnCount);
    }

    private void AddAllTasksButton(Button button, int column, int row)
    {
        StyleActionButton(button);
        button.Dock = DockStyle.Fill;
        button.Margin = new Padding(2);
        _allTasksLayout.Controls.Add(button, column, row);
    }

    private void AddPointMatrixButton(Button button, int column, int row)
    {
        StyleActionButton(button);
        button.Dock = DockStyle.Fill;
        button.Margin = new Padding(2);
        _pointMatrixLayout.Controls.Add(button, column, row);
    }

    private void AddOperationButton(ButtonBase button, int column, int row)
    {
        StyleActionButton(button);
        button.Dock = DockStyle.Fill;
        button.Margin = new Padding(2);
        _allTasksLayout.Controls.Add(button, column, row);
    }

    /// <summary>
    /// Gives every hosted button the same flat look: compact font, 1-pixel border, white background
    /// and hover and pressed colours.
    /// </summary>
    private void StyleActionButton(ButtonBase button)
    {
        button.Font = _compactFont;
        button.FlatStyle = FlatStyle.Flat;
        button.UseVisualStyleBackColor = false;
        button.FlatAppearance.BorderSize = 1;
        button.FlatAppearance.BorderColor = ButtonBorder;
        button.FlatAppearance.MouseOverBackColor = Color.FromArgb(232, 242, 252);
        button.FlatAppearance.MouseDownBackColor = Color.FromArgb(208, 228, 248);
        button.BackColor = Color.White;
        button.ForeColor = ButtonText;
        // BackColor was just set to white, so a toggle re-applies its own colours here to keep a
        // checked button green.
        if (button is MaintainedOperationButton maintained)
        {
            maintained.ApplyVisualState();
        }
    }

    /// <summary>
    /// Copies layout, text and enabled state to the replacement. Visible is forced to true, and the
    /// checked state is not copied, so a new toggle starts unchecked.
    /// </summary>
    private static void CopyButtonPresentation(ButtonBase source, ButtonBase target)
    {
        target.Name = source.Name;
        target.Text = source.Text;
        target.TabIndex = source.TabIndex;
        target.Enabled = source.Enabled;
        target.Visible = true;
        target.Dock = source.Dock;
        target.Anchor = source.Anchor;
        target.AutoSize = source.AutoSize;
        target.Size = source.Size;
        target.Margin = source.Margin;
        target.Font = source.Font;
        target.TextAlign = source.TextAlign;
    }

    /// <summary>
    /// Group box with UserPaint set, so OnPaint replaces the default frame drawing. ResizeRedraw
    /// repaints the whole box when its size changes.
    /// </summary>
    private sealed class ActionGroupBox : GroupBox
    {
        internal ActionGroupBox()
        {
            BackColor = Color.White;
            ForeColor = ButtonText;
            DoubleBuffered = true;
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw, true);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            // The header band is the font height plus 5 pixels. The caption is centred vertically
            // within it, 7 pixels in from each side.
            var headerHeight = Font.Height + 5;
            using var headerBrush = new SolidBrush(Color.FromArgb(232, 239, 247));
            e.Graphics.FillRectangle(headerBrush, 0, 0, Width, headerHeight);
            using var border = new Pen(ButtonBorder);
            e.Graphics.DrawRectangle(border, 0, 0, Width - 1, Height - 1);
            using var headerFont = new Font(Font, FontStyle.Bold);
            // NoPrefix draws an ampersand in the caption as itself instead of as a mnemonic
            // marker. EndEllipsis shortens captions that are too long for the width.
            TextRenderer.DrawText(
                e.Graphics,
                Text,
                headerFont,
                new Rectangle(7, 1, Math.Max(0, Width - 14), headerHeight - 2),
                ButtonText,
                TextFormatFlags.Left | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix | TextFormatFlags.EndEllipsis);
        }
    }

    /// <summary>
    /// A check box drawn as a button. AutoCheck flips Checked on each click, and the colours follow
    /// the state: green with white text when checked, and white with the normal text colour when
    /// not.
    /// </summary>
    private sealed class MaintainedOperationButton : CheckBox
    {
        internal MaintainedOperationButton()
        {
            Appearance = Appearance.Button;
            AutoCheck = true;
            FlatStyle = FlatStyle.Flat;
            TextAlign = ContentAlignment.MiddleCenter;
            UseVisualStyleBackColor = false;
            FlatAppearance.BorderColor = SystemColors.ControlDark;
            FlatAppearance.CheckedBackColor = Color.SeaGreen;
            FlatAppearance.MouseOverBackColor = SystemColors.ControlLight;
            ApplyVisualState();
        }

        /// <summary>
        /// The base call runs first so CheckedChanged subscribers fire, and then the colours are
        /// updated to the new state.
        /// </summary>
        protected override void OnCheckedChanged(EventArgs e)
        {
            base.OnCheckedChanged(e);
            ApplyVisualState();
        }

        internal void ApplyVisualState()
        {
            BackColor = Checked ? Color.SeaGreen : Color.White;
            ForeColor = Checked ? Color.White : ButtonText;
        }
    }

    /// <summary>
    /// When the user closes the window, the close is cancelled and the window is hidden, so the
    /// same instance can be shown again by ShowFor. Other close reasons, such as the owner or the
    /// application shutting down, go through normally.
    /// </summary>
    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        if (e.CloseReason == CloseReason.UserClosing)
        {
            e.Cancel = true;
            Hide();
        }
        base.OnFormClosing(e);
    }

    /// <summary>
    /// The tooltip is disposed before the base call. The font is disposed after it, because the
    /// base call disposes the child controls that still use the font.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            _compactToolTip.Dispose();
        }
        base.Dispose(disposing);
        if (disposing)
        {
            _compactFont.Dispose();
        }
    }
}
