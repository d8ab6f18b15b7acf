/*
 * Keeps the form's bilingual UI text table, uiTextResources, filled and current, and runs the
 * software update checks. Default texts are gathered by walking the control tree and only fill
 * blank Chinese or English fields. MigrateUiTextResources replaces specific old default wordings
 * with newer ones and leaves customised text alone. The automatic update schedule loops on a delay
 * until the window's lifetime token is cancelled, and each attempt is gated by a timestamp kept in
 * the shared host database. The manual path is guarded by a permission and by
 * _manualUpdateInProgress; it runs a StartupUpdateForm, then shows the update label, reports the
 * version as current and may offer MCU firmware, or reports the check as unavailable.
 */
using SyneRex.Updates;
using OpenCvSharp;
using System;
using System.Windows.Forms;
using System.Drawing;
using System.Diagnostics;
using System.Text.Json;
using System.IO.Ports;
using System.Net.Sockets;
using System.Threading.Tasks;
using System.Runtime.CompilerServices;
using MvCamCtrl.NET;
using Dalbezo.Data;
using Dalbezo.Accounts;
using System.ComponentModel.Design;
using PixelFormat = System.Drawing.Imaging.PixelFormat;
namespace SyneRex
{
    public partial class MainForm : Form
    {
        /// <summary>
        /// Runs a fixed, ordered list of rewrites. Each call replaces text only if it is blank or
        /// still equal to that call's old default, so an edited entry keeps its Chinese. Calls that
        /// share a key form a chain, so their order matters. For Program.Group.SequenceFormat, the
        /// first call creates a missing entry with "{0} 操作", which is the second call's old
        /// Chinese. The second call then matches it, and the entry ends as "{0}" in both languages.
        /// </summary>
        private void MigrateUiTextResources()
        {
            // The arguments are key, old Chinese, new Chinese, old English, new English. A key
            // with no entry gets the new pair outright. For an existing entry, only the Chinese
            // side decides whether customised text is migrated, and English follows it as
            // described in MigrateUiTextEntry.
            MigrateUiTextEntry("Control.tabpageProgram.Text", "程序", "任务", "Program", "Task");
            MigrateUiTextEntry("Control.groupBoxSelectProgram.Text", "程序", "任务", "Program", "Task");
            MigrateUiTextEntry("Control.groupBoxProgramSequence.Text", "当前程序", "当前任务", "Current Program", "Current Task");
            MigrateUiTextEntry("Control.groupBoxProgramUsage.Text", "程序空间占用", "任务空间占用", "Program Space Usage", "Task Space Usage");
            MigrateUiTextEntry("Control.dgvProgramUsage.Column.colUsageName.HeaderText", "程序名", "任务名", "Program Name", "Task Name");
            MigrateUiTextEntry("DisplayNames.Programs", "程序", "任务", "Programs", "Tasks");
            MigrateUiTextEntry("DisplayNames.ProgramFormat", "程序{0}", "任务{0}", "Program {0}", "Task {0}");
            MigrateUiTextEntry("Program.SelectTitle", "程序", "任务", "Program", "Task");
            MigrateUiTextEntry("ProgramSlot.State.Special", "特殊程序", "特殊任务", "Special Program", "Special Task");
            MigrateUiTextEntry("Control.dgvProgramSequence.Column.colProgramSeqType.HeaderText", "操作", "指令", "Operation", "Command");
            MigrateUiTextEntry("Control.dgvProgramSequence.Column.colProgramSeqMark.HeaderText", "Mark", "标记", "Mark", "Mark");
            // These two calls map different earlier wordings of this column header to the same new
            // pair. The call whose old Chinese matches the stored Zh does the rewrite. The other
            // call then finds a non-matching Zh and can change English only if it is blank or
            // equals that call's own old English.
            MigrateUiTextEntry("Control.dgvProgramSequence.Column.colProgramSeqLabel.HeaderText", "标签", "注释", "Label", "Comments");
            MigrateUiTextEntry("Control.dgvProgramSequence.Column.colProgramSeqLabel.HeaderText", "备注", "注释", "Comment", "Comments");
            MigrateUiTextEntry("Control.dgvProgramTypes.Column.colProgramTypeCommand.HeaderText", "操作", "指令", "Operation", "Command");
            MigrateUiTextEntry("Control.dgvProgramTypes.Column.colProgramTypeDescription.HeaderText", "说明", "编号", "Description", "No.");
            MigrateUiTextEntry("Control.groupBoxProgramTypes.Text", "操作", "指令", "Commands", "Operations");
            MigrateUiTextEntry("Program.Group.SequenceFormat", "{0} 指令", "{0} 操作", "{0} Commands", "{0} Operations");
            MigrateUiTextEntry("Program.Group.SequenceFormat", "{0} 操作", "{0}", "{0} Operations", "{0}");
            MigrateUiTextEntry("Program.Group.ParamsFormat", "{0} 操作参数区", "{0} 指令参数区", "{0} Operation Parameters", "{0} Command Parameters");
            MigrateUiTextEntry("Program.InstructionTest", "操作测试", "指令测试", "Operation Test", "Instruction Test");
            // Four successive old wordings of this label all lead to one new pair. Once any call
            // has set Zh to the new text, the later calls find a Zh that matches none of their old
            // values. They leave Chinese alone and change English only if it is blank or equals
            // their own old English.
            MigrateUiTextEntry("Control.lblMotorEndRate.Text", "直线插补最大速度(Hz)", "直线插补主轴最大速度(Hz)", "Linear Interp Max Speed (Hz)", "Linear Interp Master-Axis Max Speed (Hz)");
            MigrateUiTextEntry("Control.lblMotorEndRate.Text", "直线最大速度(Hz)", "直线插补主轴最大速度(Hz)", "Linear Max Speed (Hz)", "Linear Interp Master-Axis Max Speed (Hz)");
            MigrateUiTextEntry("Control.lblMotorEndRate.Text", "多轴直线插补主轴最大速度(Hz)", "直线插补主轴最大速度(Hz)", "Multi-Axis Linear Master-Axis Max Speed (Hz)", "Linear Interp Master-Axis Max Speed (Hz)");
            MigrateUiTextEntry("Control.lblMotorEndRate.Text", "插补主轴最大速度(Hz)", "直线插补主轴最大速度(Hz)", "Interp Master-Axis Max Speed (Hz)", "Linear Interp Master-Axis Max Speed (Hz)");
            MigrateUiTextEntry("Control.lblMotorAcceleration.Text", "直线插补加速度(pulse/s2)", "直线插补主轴加速度(pulse/s2)", "Linear Interp Accel (pulse/s2)", "Linear Interp Master-Axis Accel (pulse/s2)");
            MigrateUiTextEntry("Control.lblMotorAcceleration.Text", "XYZ轴直线加速度", "直线插补主轴加速度(pulse/s2)", "XYZ Linear Accel", "Linear Interp Master-Axis Accel (pulse/s2)");
            MigrateUiTextEntry("Control.lblMotorAcceleration.Text", "多轴插补运动主轴加速度(pulse/s2)", "直线插补主轴加速度(pulse/s2)", "Multi-Axis Interp Master-Axis Accel (pulse/s2)", "Linear Interp Master-Axis Accel (pulse/s2)");
            MigrateUiTextEntry("Control.lblArcAcceleration.Text", "圆弧向心加速度", "圆弧插补主轴加速度(pulse/s2)", "XY Arc Interp Accel", "Arc Interp Master-Axis Accel (pulse/s2)");
            MigrateUiTextEntry("Control.lblArcAcceleration.Text", "XY圆弧插补加速度", "圆弧插补主轴加速度(pulse/s2)", "XY Arc Interp Accel", "Arc Interp Master-Axis Accel (pulse/s2)");
            MigrateUiTextEntry("Control.lblArcAcceleration.Text", "单轴运动加速度(pulse/s2)", "圆弧插补主轴加速度(pulse/s2)", "Single-Axis Motion Accel (pulse/s2)", "Arc Interp Master-Axis Accel (pulse/s2)");
            MigrateUiTextEntry("Control.lblArcAcceleration.Text", "非插补电机运动加减速(pulse/s2)", "圆弧插补主轴加速度(pulse/s2)", "Non-Interp Motor Accel/Decel (pulse/s2)", "Arc Interp Master-Axis Accel (pulse/s2)");
            MigrateUiTextEntry("Control.lblArcMaxSpeed.Text", "圆弧切向最大速度(Hz)", "圆弧插补主轴最大速度(Hz)", "XY Arc Tangential Max Speed (Hz)", "Arc Interp Master-Axis Max Speed (Hz)");
            MigrateUiTextEntry("Control.lblArcMaxSpeed.Text", "XY圆弧插补主轴最大速度(Hz)", "圆弧插补主轴最大速度(Hz)", "XY Arc Master-Axis Max Speed (Hz)", "Arc Interp Master-Axis Max Speed (Hz)");
            MigrateUiTextEntry("Control.lblArcMaxSpeed.Text", "插补主轴最大速度(Hz)", "圆弧插补主轴最大速度(Hz)", "Interp Master-Axis Max Speed (Hz)", "Arc Interp Master-Axis Max Speed (Hz)");
            MigrateUiTextEntry("Control.lblAxisMax.Text", "三轴最大脉冲 X/Y/Z", "四轴最大脉冲 X/Y/Z/R", "Axis Max Pulses X/Y/Z", "Axis Max Pulses X/Y/Z/R");
            MigrateUiTextEntry("Control.checkBoxRAxisLimitEnabled.Text", "启用R轴限位(X3)", "启用R轴原点(X3)", "Enable R Limit (X3)", "Enable R home (X3)");
            MigrateUiTextEntry("Control.lblPulseEquivalent.Text", "脉冲当量(nm/pulse)", "脉冲长度(纳米)当量", "脉冲当量(nm/pulse)", "Pulse Length Equivalent (nm/pulse)");
            MigrateUiTextEntry("脉冲当量(nm/pulse)", "脉冲当量(nm/pulse)", "脉冲长度(纳米)当量", "Pulse Equivalent (nm/pulse)", "Pulse Length Equivalent (nm/pulse)");
            MigrateUiTextEntry("Control.btnProgramPointDownloadToMcu.Text", "下载MCU", "保存并下载", "Download MCU", "Save and Download");
            MigrateUiTextEntry("Control.btnProgramPointReadFromMcu.Text", "读取MCU", "从MCU读取", "Read MCU", "Load From MCU");
            MigrateUiTextEntry("Control.btnProgramReadFromMcu.Text", "读取", "从MCU读取", "Read", "Load From MCU");
            MigrateUiTextEntry("Control.btnProgramDownloadToMcu.Text", "下载", "保存并下载", "Download", "Save and Download");
            MigrateUiTextEntry("Control.btnProgramDownloadToMcu.Text", "下载到MCU", "保存并下载", "Save To MCU", "Save and Download");
            MigrateUiTextEntry("Control.btnProgramAddSelectedOp.Text", "添加到序列 ->", "追加", "Add to Sequence ->", "Append");
            MigrateUiTextEntry("Control.btnProgramAddSelectedOp.Text", "添加到序列", "追加", "Add to Sequence", "Append");
            // Chinese is identical on both sides here, so the forced English rewrite does not
            // apply. English moves from "Point Count" to "Quantity" only if it is blank or still
            // exactly "Point Count".
            MigrateUiTextEntry("Control.lblProgramPointCount.Text", "点数", "点数", "Point Count", "Quantity");
            MigrateUiTextEntry("Control.btnInstructionTestDownload.Text", "下载", "下载", "Download", "Save to MCU");
            MigrateUiTextEntry("Control.btnProgramReadAllFromMcu.Text", "读取全部", "从MCU读取", "Read All", "Load From MCU");
            MigrateUiTextEntry("Control.btnProgramReadAllFromMcu.Text", "从MCU读取任务", "从MCU读取", "Load From MCU", "Load From MCU");
            MigrateUiTextEntry("Control.btnProgramReadAllFromMcu.Text", "Load From MCU", "从MCU读取", "Load From MCU", "Load From MCU");
            MigrateUiTextEntry("Control.btnProgramSaveToFile.Text", "本地保存", "保存并下载", "Save Local", "Save and Download");
            MigrateUiTextEntry("Control.btnProgramSaveToFile.Text", "保存到文件", "保存并下载", "Save to File", "Save and Download");
            MigrateUiTextEntry("Control.btnProgramSaveToFile.Text", "Save", "保存并下载", "Save", "Save and Download");
            MigrateUiTextEntry("Control.btnProgramSaveToFile.Text", "下载到MCU并保存", "保存并下载", "Download to MCU and Save", "Save and Download");
            MigrateUiTextEntry("Control.btnProgramLoadSlotFromLocal.Text", "本地加载", "查看数据库程序", "Load Local", "View Database Program");
            MigrateUiTextEntry("Control.btnProgramLoadSlotFromLocal.Text", "从文件加载", "查看数据库程序", "Load From File", "View Database Program");
            MigrateUiTextEntry("Control.btnProgramSaveSlotToLocal.Text", "本地保存", "保存数据库草稿", "Save Local", "Save Database Draft");
            MigrateUiTextEntry("Control.btnProgramSaveSlotToLocal.Text", "保存到文件", "保存数据库草稿", "Save to File", "Save Database Draft");
            // This call repeats an earlier key with the same old and new pair. After the earlier
            // call has run, Zh already holds the new text, so this call changes English only if it
            // is blank or still equals "Download MCU".
            MigrateUiTextEntry("Control.btnProgramPointDownloadToMcu.Text", "下载MCU", "保存并下载", "Download MCU", "Save and Download");
            MigrateUiTextEntry("Control.btnProgramPointDownloadToMcu.Text", "下载到MCU", "保存并下载", "Save to MCU", "Save and Download");
            MigrateUiTextEntry("Control.btnProgramPointReadFromMcu.Text", "读取MCU", "从MCU读取", "Read MCU", "Load From MCU");
            MigrateUiTextEntry("Control.btnProgramPointLoadFromLocal.Text", "本地加载", "加载点阵模板", "Load Local", "Load Point Template");
            MigrateUiTextEntry("Control.btnProgramPointLoadFromLocal.Text", "从文件加载", "加载点阵模板", "Load From File", "Load Point Template");
            MigrateUiTextEntry("Control.btnSaveMotorSpeedConfig.Text", "下载保存", "保存并下载", "Download & Save", "Save and Download");
            MigrateUiTextEntry("Control.btnSaveMotorSpeedConfig.Text", "下载到MCU", "保存并下载", "Save To MCU", "Save and Download");
            MigrateUiTextEntry("Control.btnSaveMotorSpeedConfig.Text", "下载到MCU并保存", "保存并下载", "Download to MCU and Save", "Save and Download");
            MigrateUiTextEntry("Control.btnReadMotorSpeedConfig.Text", "读取", "从MCU读取", "Read", "Load From MCU");
            MigrateUiTextEntry("Control.btnReadMotorSpeedConfig.Text", "从MCU加载", "从MCU读取", "Load From MCU", "Load From MCU");
            MigrateUiTextEntry("Control.btnSwitchSystemMode.Text", "切换工作方式", "切换模式", "Switch M0-M3 Role", "Switch Mode");
            MigrateUiTextEntry("Control.btnSwitchSystemMode.Text", "切换模式", "切换模式", "Switch Role", "Switch Mode");
            MigrateUiTextEntry("Control.btnLoadMotorSpeedConfigFromFile.Text", "从文件加载", "加载当前区模板", "Load From File", "Load Section Template");
            MigrateUiTextEntry("Control.btnSaveMotorSpeedConfigToFile.Text", "保存到文件", "保存当前区模板", "Save to File", "Save Section Template");
            MigrateUiTextEntry("Control.tabPageCommonSettings.Text", "通用模式", "通用参数", "General Mode", "Common Parameters");
            MigrateUiTextEntry("Control.radioButtonGeneralMode.Text", "普通模式", "非插补模式", "General Mode", "Non-Interpolation Mode");
            MigrateUiTextEntry("Control.radioButtonGeneralMode.Text", "通用模式", "非插补模式", "General Mode", "Non-Interpolation Mode");
            MigrateUiTextEntry("Control.radioButtonGeneralMode.Text", "独立电机 M0-M3", "非插补模式", "Independent Motors M0-M3", "Non-Interpolation Mode");
            MigrateUiTextEntry("Control.radioButtonMultiAxisInterpolationMode.Text", "多轴插补模式", "插补模式", "Multi-Axis Interpolation", "Interpolation Mode");
            MigrateUiTextEntry("Control.radioButtonMultiAxisInterpolationMode.Text", "坐标轴 X/Y/Z/R", "插补模式", "Coordinate Axes X/Y/Z/R", "Interpolation Mode");
            MigrateUiTextEntry("Control.tabPageGeneralModeSettings.Text", "普通参数", "非插补参数", "General Parameters", "Non-Interpolation Parameters");
            MigrateUiTextEntry("Control.tabPageGeneralModeSettings.Text", "通用模式", "非插补参数", "General Mode", "Non-Interpolation Parameters");
            MigrateUiTextEntry("Control.tabPageGeneralModeSettings.Text", "独立电机参数", "非插补参数", "Independent Motor Parameters", "Non-Interpolation Parameters");
            MigrateUiTextEntry("Control.tabPageMultiAxisModeSettings.Text", "多轴插补模式", "插补参数", "Multi-Axis Interpolation", "Interpolation Parameters");
            MigrateUiTextEntry("Control.tabPageMultiAxisModeSettings.Text", "坐标轴参数", "插补参数", "Coordinate Axis Parameters", "Interpolation Parameters");
            MigrateUiTextEntry("Control.groupBoxInterpolationParameters.Text", "多轴插补参数", "插补参数", "Multi-Axis Interpolation Parameters", "Interpolation Parameters");
            MigrateUiTextEntry("Control.groupBoxInterpolationParameters.Text", "多轴插补模式", "插补参数", "Multi-Axis Interpolation", "Interpolation Parameters");
            MigrateUiTextEntry("Control.groupBoxInterpolationParameters.Text", "坐标轴插补参数", "插补参数", "Coordinate Interpolation Parameters", "Interpolation Parameters");
            MigrateUiTextEntry("Control.groupBoxSystemMode.Text", "系统模式", "M0-M3工作模式", "System Mode", "M0-M3 Mode");
            MigrateUiTextEntry("Control.groupBoxSystemMode.Text", "M0-M3工作方式", "M0-M3工作模式", "M0-M3 Role", "M0-M3 Mode");
            MigrateUiTextEntry("Control.groupBoxSystemButtons.Text", "系统按钮设置", "系统按钮设置", "System Button Settings", "System Button Settings");
            MigrateUiTextEntry("Control.lblPhysicalRunButton.Text", "开始运行", "运行", "Start Run", "Run");
            MigrateUiTextEntry("Control.btnOperationSystemReinitialize.Text", "重新初始化", "系统初始化", "Reinitialize", "System Initialize");
            MigrateUiTextEntry("Control.btnProgramRunSingle.Text", "运行", "运行/暂停", "Run", "Run/Pause");
            MigrateUiTextEntry("Control.btnProgramRunSingleStep.Text", "单步", "单步运行", "Step", "Step Run");
            MigrateUiTextEntry("Control.btnProgramRunSingleStep.Text", "单步当前", "单步运行", "Step Current", "Step Run");
            MigrateUiTextEntry("Control.lblPhysicalEmergencyResetButton.Text", "急停/复位", "急停/复位", "E-Stop/Reset", "E-Stop/Reset");
            MigrateUiTextEntry("Control.btnReloadDisplayNames.Text", "重新加载", "加载字典模板", "Reload", "Load Dictionary Template");
            MigrateUiTextEntry("Control.btnReloadDisplayNames.Text", "从文件加载", "加载字典模板", "Load From File", "Load Dictionary Template");
            MigrateUiTextEntry("Control.btnSaveDisplayNames.Text", "保存", "保存并下发字典", "Save", "Save and Download Dictionary");
            MigrateUiTextEntry("Control.btnSaveDisplayNames.Text", "保存到文件", "保存并下发字典", "Save To File", "Save and Download Dictionary");
            MigrateUiTextEntry("Control.btnInstructionTestLoadLocal.Text", "本地加载", "加载任务模板", "Load Local", "Load Task Template");
            MigrateUiTextEntry("Control.btnInstructionTestSaveLocal.Text", "本地保存", "保存任务模板", "Save Local", "Save Task Template");
            MigrateUiTextEntry("Control.btnProgramSetCurrentPoint.Text", "设置为当前点", "设置为当前点", "Set as Current Point", "Set Current");
            MigrateUiTextEntry("Control.btnProgramMoveToSelectedPoint.Text", "移动到选中点", "移动到选中点", "Move to Selected Point", "Move to Point");
            MigrateUiTextEntry("Control.button7.Text", "设置为当前ROI", "设置为当前ROI", "Set as Current ROI", "Set ROI");
            MigrateUiTextEntry("Control.btnRunToSelectedRoi.Text", "定位到当前ROI", "定位到当前ROI", "Move to Current ROI", "Move ROI");
            MigrateUiTextEntry("Control.tsLblJogWindow.Text", "移动控制板", "移动 / Jog", "Motion Control Panel", "Motion / Jog");
            MigrateUiTextEntry("ProgramParam.JumpIf.Value1", "值1", "输入值1", "Value1", "Input Value 1");
            MigrateUiTextEntry("ProgramParam.JumpIf.Value2", "值2", "输入值2", "Value2", "Input Value 2");
            // The timer renames run in this order: DELAY_MS goes from "Timer" or "Timer (ms)" to
            // "Delay", and TIMER_START goes from "Timer Start" to "Timer".
            MigrateUiTextEntry("ProgramOp.DELAY_MS", "定时器", "延时", "Timer", "Delay");
            MigrateUiTextEntry("ProgramOp.DELAY_MS", "定时器（毫秒）", "延时", "Timer (ms)", "Delay");
            MigrateUiTextEntry("ProgramOp.TIMER_START", "启动定时器", "定时器", "Timer Start", "Timer");
            MigrateUiTextEntry("ProgramOp.MOVE_XYZ_WITH_OFFSET", "带Offset移动到XYZ", "插补移动到坐标（带偏移）", "Move XYZ With Offset", "Interpolated Move to Coordinates With Offset");
            MigrateUiTextEntry("ProgramOp.MOVE_AXIS_ABSOLUTE", "单轴移动到坐标", "单轴绝对移动", "Single-Axis Move to Coordinate", "Single-Axis Absolute Move");
            MigrateUiTextEntry("ProgramOp.MOVE_AXIS_ABSOLUTE_WITH_OFFSET", "单轴移动到坐标（带偏移）", "单轴绝对移动（带偏移）", "Single-Axis Move to Coordinate With Offset", "Single-Axis Absolute Move With Offset");
            MigrateUiTextEntry("ProgramOp.MOVE_AXIS_RELATIVE", "单轴移动相对坐标", "单轴相对移动", "Single-Axis Move by Relative Coordinate", "Single-Axis Relative Move");
            MigrateUiTextEntry("ProgramOp.HOME", "回零", "三段回零", "Home", "Three-Stage Home");
            MigrateUiTextEntry("ProgramOp.RESET_AXIS", "reset_axis(axis)", "单段回零", "reset_axis(axis)", "Single-Stage Home");
            MigrateUiTextEntry("ProgramOp.SET_MOTOR_SPEED", "设置电机速度", "设置电机速度", "Set Motor Speed", "Set Motor Speed");
            MigrateUiTextEntry("ProgramOp.RUN_MOTOR", "辅助电机运行", "电机运行", "Aux Motor Run", "Motor Run");
            MigrateUiTextEntry("ProgramOp.RUN_INDEXER", "run_indexer", "运行转盘", "run_indexer", "Run Indexer");
            MigrateUiTextEntry("ProgramOp.STOP_MOTOR", "停止辅助电机", "电机停止", "Aux Motor Stop", "Motor Stop");
            MigrateUiTextEntry("ProgramOp.STOP_MOTOR", "辅助电机停止", "电机停止", "Aux Motor Stop", "Motor Stop");
            MigrateUiTextEntry("ProgramOp.ARC_THREE_POINT_XY", "三点圆弧XY", "三点圆弧XY", "Three-Point Arc XY", "Three-Point Arc XY");
            MigrateUiTextEntry("ProgramOp.CIRCLE_XY", "圆心半径整圆XY", "圆心半径整圆XY", "Center-Radius Circle XY", "Center-Radius Circle XY");
        }

        /// <summary>
        /// Rewrites one entry of uiTextResources from an old default pair to a new one. A missing
        /// key is created with only Zh and En set. Chinese is replaced only when it is blank or,
        /// after trimming, ordinally equal to oldZh; any other stored Zh counts as customised.
        /// Trimming is used only for the comparison, so a kept value keeps its whitespace.
        /// </summary>
        private void MigrateUiTextEntry(string key, string oldZh, string newZh, string oldEn, string newEn)
        {
            if (!uiTextResources.TryGetValue(key, out UiTextEntry entry))
            {
                uiTextResources[key] = new UiTextEntry
                {
                    Zh = newZh,
                    En = newEn
                };
                return;
            }

            // A null or blank Zh counts as an old default and is caught before Trim is called; for
            // example, Zh "  " becomes newZh whatever oldZh is. The English test below
            // short-circuits null the same way.
            bool zhIsOldDefault = string.IsNullOrWhiteSpace(entry.Zh) || string.Equals(entry.Zh.Trim(), oldZh, StringComparison.Ordinal);
            if (zhIsOldDefault)
            {
                entry.Zh = newZh;
            }

            // English is rewritten whenever Chinese was migrated to a different text, even if the
            // English was customised, so the two languages stay a matching pair; otherwise it
            // moves only when blank or equal to oldEn.
            if ((zhIsOldDefault && !string.Equals(oldZh, newZh, StringComparison.Ordinal)) || string.IsNullOrWhiteSpace(entry.En) || string.Equals(entry.En.Trim(), oldEn, StringComparison.Ordinal))
            {
                entry.En = newEn;
            }
        }

        /// <summary>
        /// The automatic update check's schedule, started when the window is shown: the first
        /// attempt after <paramref name="delay"/>, then one every <paramref name="interval"/>, until
        /// the window closes. Each attempt is still skipped unless the last check (from any window
        /// or an earlier start) is an AutomaticUpdateCheckInterval old.
        /// </summary>
        private async Task RunAutomaticUpdateCheckScheduleAsync(TimeSpan delay, TimeSpan interval)
        {
            // The token is read once. Cancelling _updateCheckLifetime ends either wait below by
            // throwing OperationCanceledException.
            CancellationToken lifetime = _updateCheckLifetime.Token;
            try
            {
                await Task.Delay(delay, lifetime);
                // Disposal is checked as well, so the loop also stops if the form is disposed
                // while the token is still live.
                while (!lifetime.IsCancellationRequested && !IsDisposed && !Disposing)
                {
                    try
                    {
                        // Any failure other than cancellation is logged, and the loop goes on to
                        // the next wait. An OperationCanceledException skips the log and leaves
                        // the loop. The outer handler swallows it only if the lifetime token was
                        // cancelled; otherwise it faults the returned task.
                        await RunAutomaticUpdateCheckAsync();
                    }
                    catch (Exception ex) when (ex is not OperationCanceledException)
                    {
                        LogInfo("Host升级监测（自动）：" + ex.Message);
                    }
                    // The interval is counted from the end of each attempt, so attempts start
                    // later by however long each check took.
                    await Task.Delay(interval, lifetime);
                }
            }
            catch (OperationCanceledException) when (lifetime.IsCancellationRequested)
            {
                // The window closed while the schedule waited.
            }
        }

        private async Task RunAutomaticUpdateCheckAsync()
        {
            // The attempt is skipped if the shared timestamp shows a check within
            // AutomaticUpdateCheckInterval, if a manual update is running, or if the form is going
            // away.
            if (!IsAutomaticUpdateCheckDue() || _manualUpdateInProgress ||
                IsDisposed || Disposing)
            {
                return;
            }

            // The timestamp is written before the network check. A check that throws or finds the
            // server offline therefore still counts, and the next attempt waits a full interval.
            MarkAutomaticUpdateCheckAttempt();
            var result = await new UpdateCoordinator(this)
                .CheckDetailedAsync(message => LogInfo("Host升级监测（自动）：" + message));
            // The form may have closed during the await, so this returns before any control is
            // touched.
            if (IsDisposed || Disposing)
            {
                return;
            }

            // A quick host update takes precedence over the plain notification and goes straight
            // to the manual update flow, but only for a user who may manage updates. Otherwise the
            // result falls through to the eligibility test below.
            if (AutomaticUpdateChecker.ShouldQuicklyUpdateHost(result) && CanManageUpdates())
            {
                ShowManualUpdate();
                return;
            }

            // A null result counts as no update. Otherwise the label appears only for an update
            // that AutomaticUpdateChecker accepts as an eligible host update.
            if (result?.UpdateAvailable == true && AutomaticUpdateChecker.IsEligibleHostUpdate(result))
            {
                ShowUpdateAvailable(result!);
            }
        }

        /// <summary>
        /// Returns due when no timestamp is stored, when loading throws, or when at least
        /// AutomaticUpdateCheckInterval has passed since the stored time. A database that cannot be
        /// read therefore lets every scheduled attempt run. A stored time later than now gives a
        /// negative difference, so checks wait until the clock passes it by a full interval.
        /// </summary>
        private bool IsAutomaticUpdateCheckDue()
        {
            try
            {
                if (HostCentralDatabase.Shared.TryLoadConfiguration<DateTimeOffset>(
                    AutomaticUpdateCheckDatabaseSection, out var previousCheck))
                {
                    return DateTimeOffset.UtcNow - previousCheck >=
                        AutomaticUpdateCheckInterval;
                }
            }
            catch
            {
            }

            return true;
        }

        /// <summary>
        /// Stores the current UTC time in the database section that IsAutomaticUpdateCheckDue
        /// reads, which is shared across windows. A failed save is ignored: the attempt proceeds,
        /// and the next one is judged by whatever was stored before.
        /// </summary>
        private void MarkAutomaticUpdateCheckAttempt()
        {
            try
            {
                HostCentralDatabase.Shared.SaveConfiguration(
                    AutomaticUpdateCheckDatabaseSection,
                    DateTimeOffset.UtcNow);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Runs a check the user asked for through StartupUpdateForm. The permission test comes
        /// first, so a user without MACHINE.CONFIGURE sees the warning even while another update is
        /// running.
        /// </summary>
        private async Task ShowManualUpdateAsync()
        {
            if (!HostAccountContext.HasPermission("MACHINE.CONFIGURE"))
            {
                AppMessageBox.Show(
                    this,
                    "当前角色没有软件或固件升级权限。",
                    "权限限制",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Warning);
                return;
            }

            if (_manualUpdateInProgress || IsDisposed || Disposing)
            {
                return;
            }

            // The flag and the disabled menu item are set before the first await. A second request
            // made while this check runs is then turned away by the guard above.
            bool updateCoordinatorStarted = false;
            _manualUpdateInProgress = true;
            _menuSoftwareUpdate.Enabled = false;
            SetStatus(SoftwareUpdateText(
                "正在检查更新…",
                "Checking for updates…"));
            try
            {
                using (var updateForm = new StartupUpdateForm())
                {
                    await updateForm.CheckAndShowIfNeededAsync(this);
                    // When the form has started an update, the early return still runs the finally
                    // block. That block leaves the flag set and the menu disabled, so neither
                    // another manual check nor RunAutomaticUpdateCheckAsync can start while the
                    // update is in flight.
                    if (updateForm.UpdateStarted)
                    {
                        updateCoordinatorStarted = true;
                        SetStatus(SoftwareUpdateText(
                            "正在后台下载并验证更新…",
                            "Downloading + verifying update…"));
                        return;
                    }

                    // Otherwise the form's check result picks one of three outcomes: an update was
                    // found, the server is online and the version is current, or neither (a null
                    // result or offline).
                    var result = updateForm.CheckResult;
                    if (result?.UpdateAvailable == true)
                    {
                        ShowUpdateAvailable(result!);
                    }
                    else if (result?.IsOnline == true)
                    {
                        ClearUpdateAvailable(showLatestStatus: true);
                        // Manifests before schema 3 carry no target, so both host and MCU are
                        // assumed. A null Manifest makes the comparison false and gives "both",
                        // and hasMcuFirmware is then false because there is no firmware entry. For
                        // example, schema 3 with UpdateTarget "Host" lowers to "host", so no
                        // firmware offer is made even when McuFirmware is present.
                        var updateTarget = result.Manifest?.SchemaVersion >= 3
                            ? result.Manifest.UpdateTarget.ToLowerInvariant()
                            : "both";
                        var hasMcuFirmware = result.Manifest?.McuFirmware != null &&
                            (updateTarget == "mcu" || updateTarget == "both");
                        if (hasMcuFirmware)
                        {
                            // By this point the status already shows the version as current; the
                            // firmware offer follows while the update form is still undisposed.
                            await OfferAutomaticMcuFirmwareUpdateAsync(result);
                        }
                    }
                    else
                    {
                        SetStatus(SoftwareUpdateText(
                            "暂时无法检查更新",
                            "Update check unavailable"));
                    }
                }
            }
            finally
            {
                // The flag is cleared unless an update was started, and the menu item is
                // re-enabled on the same rule. The menu item is not touched once the form is
                // disposing.
                _manualUpdateInProgress = updateCoordinatorStarted;
                if (!IsDisposed && !Disposing)
                {
                    _menuSoftwareUpdate.Enabled = !updateCoordinatorStarted;
                }
            }
        }

        /// <summary>
        /// Keeps the result in _availableUpdate and shows the status-strip label with its version.
        /// For example, LatestVersion "2.1.0" gives "Upd V2.1.0", and a blank version gives just
        /// "Upd". The tooltip follows the current language.
        /// </summary>
        private void ShowUpdateAvailable(UpdateCheckResult result)
        {
            _availableUpdate = result;
            string versionText = string.IsNullOrWhiteSpace(result.LatestVersion)
                ? string.Empty
                : " V" + result.LatestVersion;
            _tsLblUpdateAvailable.Text = $"Upd{versionText}";
            _tsLblUpdateAvailable.ToolTipText = SoftwareUpdateText(
                "点击查看并升级",
                "Click to review + update");
            _tsLblUpdateAvailable.Visible = true;
        }

        /// <summary>
        /// Forgets any stored update and hides the label. With showLatestStatus set, the status
        /// line also reports the packaged version as current.
        /// </summary>
        private void ClearUpdateAvailable(bool showLatestStatus)
        {
            _availableUpdate = null;
            _tsLblUpdateAvailable.Visible = false;
            if (showLatestStatus)
            {
                SetStatus(SoftwareUpdateText(
                    "当前已是最新版本 V" + GetPackagedApplicationVersion(),
                    "Up to date: V" + GetPackagedApplicationVersion()));
            }
        }

        /// <summary>
        /// Sets the update menu texts from fixed pairs for the current _uiLanguage. These strings
        /// do not go through uiTextResources, so they change language only when this method runs
        /// again.
        /// </summary>
        private void ApplySoftwareUpdateLanguage()
        {
            _menuSoftwareUpdate.Text = SoftwareUpdateText("检查升级", "Check for Updates");
            _menuAutomaticUpdate.Text = SoftwareUpdateText("自动升级", "Automatic Update");
            _menuAutomaticUpdate.ToolTipText = SoftwareUpdateText(
                "从签名服务器检查并升级 Host 或 MCU",
                "Check the signed server + update the Host or MCU");
            _menuManualFirmwareUpdate.Text = SoftwareUpdateText(
                "手动升级固件…",
                "Manual Firmware Update…");
            _menuManualFirmwareUpdate.ToolTipText = SoftwareUpdateText(
                "手动选择 MCU 用户程序 BIN 并下载",
                "Select a local MCU application BIN + download it");
            _menuClearFirmwareUpdateRecord.Text = SoftwareUpdateText(
                "清除升级记录…",
                "Clear Update Record…");
        }

        /// <summary>
        /// Any language other than English gets the Chinese text.
        /// </summary>
        private string SoftwareUpdateText(string chinese, string english)
        {
            return _uiLanguage == UiLanguage.English ? english : chinese;
        }

        /// <summary>
        /// Walks the control tree depth-first and records each localisable text under a key built
        /// from names. Grid column headers and top-level ToolStrip items are read from their
        /// container because they are not child controls; items nested in drop-downs are not
        /// visited. Two controls with the same Name map to one key, and the first one seen supplies
        /// the text because AddUiTextDefault only fills blanks.
        /// </summary>
        private void EnsureUiTextDefaultsFromControl(Control control)
        {
            if (control == null)
            {
                return;
            }

            if (ShouldLocalizeControlText(control))
            {
                // The control's current Text serves as the Chinese default, and
                // DefaultEnglishForText(control.Text) gives the English candidate.
                AddUiTextDefault(GetControlTextKey(control), control.Text, DefaultEnglishForText(control.Text));
            }

            if (control is DataGridView grid)
            {
                foreach (DataGridViewColumn column in grid.Columns)
                {
                    // Columns without a Name or header text are skipped, since the key needs the
                    // column name and blank text would not be stored.
                    if (!string.IsNullOrWhiteSpace(column.Name) && !string.IsNullOrWhiteSpace(column.HeaderText))
                    {
                        AddUiTextDefault(GetColumnHeaderTextKey(grid, column), column.HeaderText, DefaultEnglishForText(column.HeaderText));
                    }
                }
            }
            else if (control is ToolStrip toolStrip)
            {
                foreach (ToolStripItem item in toolStrip.Items)
                {
                    if (!string.IsNullOrWhiteSpace(item.Name) && !string.IsNullOrWhiteSpace(item.Text))
                    {
                        AddUiTextDefault(GetToolStripTextKey(item), item.Text, DefaultEnglishForText(item.Text));
                    }
                }
            }

            // Children are visited for grids and tool strips too, so controls hosted inside them
            // are also collected.
            foreach (Control child in control.Controls)
            {
                EnsureUiTextDefaultsFromControl(child);
            }
        }

        /// <summary>
        /// Text-entry and value controls (text boxes, combo boxes, numeric boxes, picture boxes and
        /// grids) are rejected first. Of the rest, only tab pages, group boxes, labels and
        /// ButtonBase types such as buttons, check boxes and radio buttons are localised. Panels
        /// and any other type return false.
        /// </summary>
        private static bool ShouldLocalizeControlText(Control control)
        {
            if (control is TextBoxBase || control is ComboBox || control is NumericUpDown ||
                control is PictureBox || control is DataGridView)
            {
                return false;
            }

            return control is TabPage || control is GroupBox || control is Label || control is ButtonBase;
        }

        /// <summary>
        /// Controls and tool strip items share the Control.{Name}.Text form, so an item and a
        /// control with the same name share one entry. These are the keys MigrateUiTextResources
        /// rewrites, such as Control.tsLblJogWindow.Text.
        /// </summary>
        private static string GetControlTextKey(Control control)
        {
            return $"Control.{control.Name}.Text";
        }

        private static string GetColumnHeaderTextKey(DataGridView grid, DataGridViewColumn column)
        {
            // For example, column colUsageName in grid dgvProgramUsage gives
            // Control.dgvProgramUsage.Column.colUsageName.HeaderText, a key that
            // MigrateUiTextResources also migrates.
            return $"Control.{grid.Name}.Column.{column.Name}.HeaderText";
        }

        private static string GetToolStripTextKey(ToolStripItem item)
        {
            return $"Control.{item.Name}.Text";
        }

        /// <summary>
        /// Adds or completes one entry without overwriting stored text. A blank key or blank
        /// Chinese text is ignored.
        /// </summary>
        private void AddUiTextDefault(string key, string zh, string en)
        {
            if (string.IsNullOrWhiteSpace(key) || string.IsNullOrWhiteSpace(zh))
            {
                return;
            }

            // A blank English candidate, or one that still contains CJK characters, is replaced by
            // AppLocalization's English translation of the Chinese text when one exists. A CJK
            // candidate with no translation is kept unchanged.
            if (string.IsNullOrWhiteSpace(en) || ContainsCjk(en))
            {
                if (AppLocalization.TryTranslateChinese(zh, AppUiLanguage.English, out string translatedEn))
                {
                    en = translatedEn;
                }
            }

            // If no English is left, the Chinese text doubles as English, so this method never
            // stores a blank En.
            en = string.IsNullOrWhiteSpace(en) ? zh : en;
            // Only a newly created entry gets Name, set to the Chinese text; neither method here
            // assigns Name to an entry that MigrateUiTextEntry created.
            if (!uiTextResources.TryGetValue(key, out UiTextEntry entry))
            {
                uiTextResources[key] = new UiTextEntry
                {
                    Name = zh,
                    Zh = zh,
                    En = en
                };
                return;
            }

            // Existing entries keep any non-blank Zh and En, so customised or migrated text
            // survives. For example, an entry with Zh set and En blank gets only En filled.
            if (string.IsNullOrWhiteSpace(entry.Zh))
            {
                entry.Zh = zh;
            }

            if (string.IsNullOrWhiteSpace(entry.En))
            {
                entry.En = en;
            }
        }
    }
}
