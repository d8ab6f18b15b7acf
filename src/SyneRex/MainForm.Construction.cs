/*
 * Builds the main configuration and debugging window in three ways: the parameterless constructor
 * creates the controls and wires handlers and sub-panels, one overload also attaches a shared
 * serial transport and machine identity, and another turns the window into an offline
 * whole-machine template editor. Both overloads chain to the parameterless constructor first, so
 * every control, menu item and the floating task editor already exist when they set fields and
 * button states. Work that needs a visible window runs from Shown handlers, which run in the order
 * they were added. The status strip is assembled first and then reordered into a compact single
 * line.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO.Compression;
using System.IO.Ports;
using System.Windows.Forms;
using OpenCvSharp;
using Dalbezo.Accounts;

namespace SyneRex
{
    public partial class MainForm : Form
    {
        private readonly Dictionary<string, Action> buttonClickHandlers = new Dictionary<string, Action>();

        public MainForm()
        {
            // 先初始化控件，再绑定事件
            InitializeComponent();

            // These three program sequence columns are passed to AppLocalization.ExcludeCellText,
            // which keeps them out of its cell-text handling.
            foreach (var col in new[] { colProgramSeqMark, colProgramSeqLabel, colProgramPointLabel })
            {
                AppLocalization.ExcludeCellText(col);
            }
            // The parameterless constructor adds these two Shown handlers before either overload
            // adds its own, so server editing starts and the update schedule begins before any
            // overload's Shown work. The update task is discarded so the handler does not wait on
            // the schedule.
            Shown += (_, _) => InitializeServerEditing();
            Shown += (_, _) => _ = RunAutomaticUpdateCheckScheduleAsync(AutomaticUpdateCheckDelay, AutomaticUpdateCheckInterval);
            _btnProgramReadFromBackend.Click += (_, _) => ReadActiveProgramSlotFromBackend();
            _btnProgramBackupToBackend.Click += (_, _) => BackupActiveProgramSlotToBackend();
            _btnProjectReadFromBackend.Click += (_, _) => ReadProjectFromBackend();
            _btnProjectBackupToBackend.Click += (_, _) => BackupProjectToBackend();
            InitializeEspIntegration();
            InitializeSoftwareUpdateUi();
            EnsureOperationPanelEntryButton();
            ApplyVersionToWindowTitle();
            ApplyBranding();
            InitPhysicalButtonTypeUi();
            InitMotorDefaultSpeedUi();   // 电机默认速度面板
            InitModeSpecificMotionLayout();
            // The designer fields are null-checked before wiring, so a layout without one of these
            // controls still constructs.
            if (checkBoxRAxisEnabled != null)
                checkBoxRAxisEnabled.CheckedChanged += (_, __) => UpdateRAxisLimitVisibility();
            if (checkBoxVisionEnabled != null)
                checkBoxVisionEnabled.CheckedChanged += (_, __) =>
                {
                    // The program type list is rebuilt before the parameter grid is refreshed,
                    // because vision on or off changes which types the grid can show.
                    InitProgramTypeList();
                    RefreshProgramParamGrid();
                };
            if (radioButtonMultiAxisInterpolationMode != null)
            {
                // With AutoCheck off, a click does not toggle these radio buttons; only code
                // changes Checked, and a change on the multi-axis button triggers
                // OnMotionSystemModeChanged.
                radioButtonGeneralMode.AutoCheck = false;
                radioButtonMultiAxisInterpolationMode.AutoCheck = false;
                radioButtonMultiAxisInterpolationMode.CheckedChanged += (_, __) => OnMotionSystemModeChanged();
            }
            if (tabControlSystemModeSettings != null)
            {
                tabControlSystemModeSettings.SelectedIndexChanged += (_, __) =>
                {
                    // While the motion system UI is being populated, tab switches are ignored so
                    // the dirty indicators are not recomputed from half-loaded values.
                    if (_motionSystemUiLoading) return;
                    UpdateMotionSystemDirtyIndicators();
                };
            }
            if (tabMain != null)
            {
                tabMain.SelectedIndexChanged += (_, __) =>
                {
                    if (ReferenceEquals(tabMain.SelectedTab, tabSysConfig)) ShowCommonSystemSettingsTab();
                };
            }
            // The mode layout is applied before dirty tracking starts, so the layout changes are
            // not recorded as user edits.
            ApplyMotionSystemModeLayout();
            InitMotionSystemDirtyTracking();
            // This creates _taskEditorWindow; the template overload calls
            // ReplaceWholeMachineDownloadAction on it and depends on the chained call having run
            // this first.
            InitializeConfigurationOperationsWindow();
            BindMyButtons();
            HideInternalCalibrationTab();
            ApplyPhysicalSystemButtonText();
            InitProgramTabUi();
            InitializeOperationGrouping();
            InitHomePrecisionMonitorUi();
            InitializeTaskTimerMonitor();
            InitializeMachineAccessUi();
            InitializeResponsiveHostLayout();
            // The event is static, so the handler is removed on Disposed; otherwise the static
            // event would keep a reference to the disposed form.
            AppLocalization.LanguageChanged += OnSharedUiLanguageChanged;
            Disposed += (_, _) => AppLocalization.LanguageChanged -= OnSharedUiLanguageChanged;
        }

        /// <summary>使用持久传输层打开配置/调试模块，避免每次进入页面创建临时连接。</summary>
        internal MainForm(
            SerialPortManager sharedTransport,
            string machineDisplayName,
            Action showFarmWindow,
            Guid? backendMachineId = null,
            string mcuUid = null,
            MachineAccessRoute accessRoute = MachineAccessRoute.Unknown,
            string connectionEndpoint = null,
            bool ownsTransport = false,
            bool firmwareRecoveryMode = false,
            ProgramLoadRequest initialLoad = null)
            : this()
        {
            // A null transport throws before any other field is set.
            serial = sharedTransport ?? throw new ArgumentNullException(nameof(sharedTransport));
            _ownsSerialTransport = ownsTransport;
            _firmwareRecoveryMode = firmwareRecoveryMode;
            _initialWorkspaceLoad = initialLoad;
            _showFarmWindow = showFarmWindow;
            _backendMachineId = backendMachineId;
            _connectedMachineDisplayName = machineDisplayName;
            _connectedMcuUid = mcuUid;
            _machineAccessRoute = accessRoute;
            _machineConnectionEndpoint = connectionEndpoint;
            // In firmware recovery mode all four backend read and backup buttons are disabled.
            _btnProgramReadFromBackend.Enabled = !firmwareRecoveryMode;
            _btnProgramBackupToBackend.Enabled = !firmwareRecoveryMode;
            _btnProjectReadFromBackend.Enabled = !firmwareRecoveryMode;
            _btnProjectBackupToBackend.Enabled = !firmwareRecoveryMode;
            // Serial events and jog bindings are registered only after serial holds the shared
            // transport.
            RegisterSerialRuntimeEvents();
            BindJogControlsToSerial();
            // With a base title T and a machine name M1, the title becomes "T · M1", or gets the
            // recovery-mode suffix appended in recovery mode.
            Text = firmwareRecoveryMode ? Text + " · " + machineDisplayName + " · 固件恢复模式" : Text + " · " + machineDisplayName;
            Shown += (_, _) =>
            {
                // Recovery mode locks the UI and posts the manual firmware update with
                // BeginInvoke, so it runs after Shown has finished. Otherwise, an already
                // connected transport is announced through OnSerialConnected, with "农场/" plus the
                // machine name used when no port name is available.
                if (_firmwareRecoveryMode)
                {
                    ApplyConfigurationModeUiLock();
                    BeginInvoke(new Action(() => menuManualFirmwareUpdate_Click(this, EventArgs.Empty)));
                }
                else if (serial.IsConnected)
                    OnSerialConnected(serial.CurrentPortName ?? "农场/" + machineDisplayName);
            };
        }

        /// <summary>离线模板编辑器：不访问 MCU，只把模板字段映射到通用 PLC 表单。</summary>
        internal MainForm(
            HostProgramTemplate template,
            Action showFarmWindow,
            Action<HostProgramTemplate> downloadTemplateToMcuMachine) : this()
        {
            // Both arguments are checked by discarding the result of a throw expression, so null
            // fails before any state is changed.
            _ = template ?? throw new ArgumentNullException(nameof(template));
            _ = downloadTemplateToMcuMachine ?? throw new ArgumentNullException(nameof(downloadTemplateToMcuMachine));
            // The template must belong to the whole-machine scope.
            EnsureTemplateScope(template, WholeMachineTemplateScope, "整机模板");
            _templateEditorMode = true;
            _templateWorkspaceDownload = () => downloadTemplateToMcuMachine(template);
            _openedTemplateId = template.TemplateId;
            // The template id also fills the backend machine id, so backend calls that read that
            // field use the template id.
            _backendMachineId = template.TemplateId;
            _connectedMachineDisplayName = template.Name;
            _connectedMcuUid = null;
            _showFarmWindow = showFarmWindow;
            _machineAccessRoute = MachineAccessRoute.Unknown;
            _machineConnectionEndpoint = null;
            // Unlike the transport overload, the backend buttons are always enabled here.
            _btnProgramReadFromBackend.Enabled = true;
            _btnProgramBackupToBackend.Enabled = true;
            _btnProjectReadFromBackend.Enabled = true;
            _btnProjectBackupToBackend.Enabled = true;
            // A new button takes the place of btnProgramSaveToFile in the task editor; it and
            // _templateWorkspaceDownload both send this same template to an MCU machine.
            _btnDownloadTemplateToMcuMachine = new Button { Name = "btnDownloadTemplateToMcuMachine", Text = "下载到 MCU 机器", UseVisualStyleBackColor = true };
            _btnDownloadTemplateToMcuMachine.Click += (_, _) => downloadTemplateToMcuMachine(template);
            _taskEditorWindow.ReplaceWholeMachineDownloadAction(btnProgramSaveToFile, _btnDownloadTemplateToMcuMachine);
            Text += " · 整机模板：" + template.Name + "（离线编辑）";
            // The template workspace loads only once the window is shown.
            Shown += (_, _) => LoadWholeMachineTemplateWorkspace(template);
        }

        private void InitializeConfigurationOperationsWindow()
        {
            _taskEditorWindow = new TaskEditorFloatingForm();
            // Adding the floating editor to components ties its disposal to the form's container.
            components.Add(_taskEditorWindow);
            _taskEditorWindow.AttachJogActions(new[] {
                btnProgramSetCurrentPoint, btnProgramMoveToSelectedPoint,
                btnTaskPageMultiAxisReset, btnTaskPageSystemReset });
            _taskEditorWindow.JogControl.StatusChanged += SetStatus;
            _taskEditorWindow.AttachTaskActions(
                btnProgramReadFromMcu, btnProgramDownloadToMcu,
                _btnProgramReadFromBackend, _btnProgramBackupToBackend,
                btnProgramLoadSlotFromLocal, btnProgramSaveSlotToLocal,
                btnProgramAddSelectedOp, btnProgramSeqDelete,
                btnProgramSeqInsert, btnProgramSeqUp, btnProgramSeqDown,
                btnProgramRunSingle, btnProgramRunStopPrimary,
                btnProgramRunSingleStep, btnProgramReadAllFromMcu,
                btnProgramSaveToFile, _btnProjectReadFromBackend,
                _btnProjectBackupToBackend, checkBoxFollowProgramExecution);
            _taskEditorWindow.AttachOperationPanel(_operationPanelForm.OperationButtons);
            // Button types are first taken from a newly created default motion system config.
            ApplyOperationPanelButtonTypes(CreateDefaultMotionSystemConfig());
            _taskEditorWindow.StateRefreshRequested += (_, _) => UpdateProgramControlButtonStates();
            InitializeWorkspaceActions();
            _menuExit.Text = "退出";
            _menuExit.Click += (_, _) => Close();
            _menuEditTask.Text = "系统配置和调试";
            _menuEditTask.Click += (_, _) => ShowTaskEditorWindow();
            _menuAutomaticUpdate.Click += async (_, _) => await ShowManualUpdateAsync();
            _menuManualFirmwareUpdate.Click += menuManualFirmwareUpdate_Click;
            _menuClearFirmwareUpdateRecord.Click += menuClearFirmwareUpdateRecord_Click;
            _menuSoftwareUpdate.DropDownItems.AddRange(new ToolStripItem[] { _menuAutomaticUpdate, _menuManualFirmwareUpdate, _menuFirmwareMaintenanceSeparator, _menuClearFirmwareUpdateRecord });
            // The firmware maintenance separator and the clear-record item start hidden.
            _menuFirmwareMaintenanceSeparator.Visible = false;
            _menuClearFirmwareUpdateRecord.Visible = false;
            ApplySoftwareUpdateLanguage();
            _menuAbout.Text = "关于 Dalbezo MotionPLC";
            _menuAbout.Click += (_, _) => ShowAboutDialog();
            _menuEnterConfigMode.Text = "进入配置调试模式";
            _menuEnterConfigMode.Click += (_, _) => EnterMcuConfigMode();
            _menuExitConfigMode.Text = "退出配置调试模式";
            _menuExitConfigMode.Click += async (_, _) => await ExitMcuConfigModeAsync();
            _menuLanguageChinese.Click += (_, _) => ChangeUiLanguage(UiLanguage.Chinese);
            _menuLanguageEnglish.Click += (_, _) => ChangeUiLanguage(UiLanguage.English);
            _menuLanguage.DropDownItems.AddRange(new ToolStripItem[] { _menuLanguageChinese, _menuLanguageEnglish });
            RefreshLanguageMenu();

            _statusMenu.Name = "statusMenu";
            _statusMenu.Text = "菜单";
            _statusMenu.ToolTipText = AppLocalization.Translate("基本操作");
            _statusMenu.DropDownItems.AddRange(new ToolStripItem[] {
                _menuEditTask,
                new ToolStripSeparator(),
                _menuEnterConfigMode,
                _menuExitConfigMode,
                new ToolStripSeparator(),
                _menuLanguage,
                _menuSoftwareUpdate,
                _menuAbout,
                new ToolStripSeparator(),
                _menuExit
            });
            // The menu goes in at index 1 and the MCU mode label at index 2;
            // InitializeCompactStatusBar moves both again.
            statusStripMain.Items.Insert(1, _statusMenu);
            _tsLblMcuMode.Name = "tsLblMcuMode";
            _tsLblMcuMode.BorderSides = ToolStripStatusLabelBorderSides.Left | ToolStripStatusLabelBorderSides.Right;
            _tsLblMcuMode.Padding = new Padding(6, 0, 6, 0);
            _tsLblMcuMode.Text = "MCU: 运行模式";
            statusStripMain.Items.Insert(2, _tsLblMcuMode);
            // The counter items are created before the compact layout, which includes them in its
            // ordering.
            InitializeCounterStatusBar();
            InitializeCompactStatusBar();
            UpdateMcuModeUi();
        }

        private void InitializeCompactStatusBar()
        {
            statusStripMain.ShowItemToolTips = true;
            ResizeStatusMenu();
            ToolStripItem[] singleLineItems = {
                _statusMenu, _tsLblMcuMode,
                _tsLblCounterTotalTitle, _tsLblCounterTotalValue,
                _tsLblCounterFromTitle, _tsLblCounterFromValue, _tsBtnCounterReset
            };
            // Each item is removed and reinserted at its array index, so the seven items end up in
            // array order at the start of the strip. For example, the menu moves from index 1 to
            // 0. Overflow Never keeps them from being pushed into the overflow menu.
            for (int index = 0; index < singleLineItems.Length; index++)
            {
                statusStripMain.Items.Remove(singleLineItems[index]);
                statusStripMain.Items.Insert(index, singleLineItems[index]);
                singleLineItems[index].Overflow = ToolStripItemOverflow.Never;
            }
            _tsLblMcuMode.AutoSize = false;
            // The width is fixed to the measured sample text plus 16 pixels, so the label does not
            // resize as the mode text changes.
            _tsLblMcuMode.Width = TextRenderer.MeasureText("MCU: CFG/U5", statusStripMain.Font).Width + 16;
            _tsLblMcuMode.TextAlign = ContentAlignment.MiddleLeft;
            tsLblMachineConn.AutoSize = false;
            // The connection label is sized the same way from its own sample text plus 12 pixels.
            tsLblMachineConn.Width = TextRenderer.MeasureText("COM99/U5", statusStripMain.Font).Width + 12;
            tsLblMachineConn.TextAlign = ContentAlignment.MiddleLeft;
            tsLblTestPrecisionResult.Visible = false;
        }
    }
}
