/*
 * Builds the counter and software-update items of the main window's status bar and runs the host's
 * configuration-mode session with the MCU over the serial link. Entering the mode sends an enter
 * command, records the connected UART as owner, starts a keep-alive and stores a JSON snapshot of
 * the editable configuration. Exiting sends the exit command, compares a fresh snapshot with the
 * stored one and may offer to save database drafts. UpdateMcuModeUi turns the shared mode, owner
 * and authorization fields into status-bar text and menu states, and the ownership checks at the
 * end gate editing on those same fields plus account permissions.
 */
using System.Globalization;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text.Json;
using Dalbezo.Accounts;
using OpenCvSharp;
using Size = System.Drawing.Size;
using Dalbezo.Data;

namespace SyneRex
{
    public partial class MainForm : Form
    {
        /// <summary>
        /// Creates the five counter items, styles them and inserts them into statusStripMain at
        /// indexes 3 to 7, so the strip must already hold at least three items or Insert throws. An
        /// item later inserted at a lower index, such as the update label at index 1, shifts all
        /// five one place to the right.
        /// </summary>
        private void InitializeCounterStatusBar()
        {
            ConfigureCounterStatusTitle(_tsLblCounterTotalTitle, "tsLblCounterTotalTitle");
            ConfigureCounterStatusValue(_tsLblCounterTotalValue, "tsLblCounterTotalValue");
            ConfigureCounterStatusTitle(_tsLblCounterFromTitle, "tsLblCounterFromTitle");
            ConfigureCounterStatusValue(_tsLblCounterFromValue, "tsLblCounterFromValue");

            // The values are copied once from the operation panel's labels, and fall back to "0"
            // when no panel exists.
            _tsLblCounterTotalValue.Text = _operationPanelForm?.lblCounterTotalValue.Text ?? "0";
            _tsLblCounterFromValue.Text = _operationPanelForm?.lblCounterFromValue.Text ?? "0";

            _tsBtnCounterReset.Name = "tsBtnCounterReset";
            _tsBtnCounterReset.AutoSize = false;
            _tsBtnCounterReset.Size = new Size(64, 22);
            _tsBtnCounterReset.Margin = new Padding(3, 1, 4, 1);
            _tsBtnCounterReset.Padding = Padding.Empty;

            // The hosted control is styled directly because the flat colours and border belong to
            // the Button, not to the ToolStripControlHost.
            var resetButton = (Button)_tsBtnCounterReset.Control;
            resetButton.Name = "btnCounterReset";
            resetButton.Size = _tsBtnCounterReset.Size;
            resetButton.FlatStyle = FlatStyle.Flat;
            resetButton.UseVisualStyleBackColor = false;
            resetButton.BackColor = Color.FromArgb(49, 99, 150);
            resetButton.ForeColor = Color.White;
            resetButton.FlatAppearance.BorderColor = Color.FromArgb(25, 67, 109);
            resetButton.FlatAppearance.BorderSize = 1;
            resetButton.FlatAppearance.MouseOverBackColor = Color.FromArgb(61, 119, 177);
            resetButton.FlatAppearance.MouseDownBackColor = Color.FromArgb(37, 78, 120);
            // The permission is checked again on each click, so a role without MACHINE.OPERATE
            // gets no reset even if the button looks enabled.
            resetButton.Click += (_, _) =>
            {
                if (HostAccountContext.HasPermission("MACHINE.OPERATE"))
                    btnTaskPageResetCountClick();
            };

            // The status-bar button follows the enabled state of the operation page's reset
            // button, both now and on every later change. If that button is null, the status-bar
            // button keeps its default state.
            var resetCountButton = btnOperationResetCount;
            if (resetCountButton != null)
            {
                _tsBtnCounterReset.Enabled = resetCountButton.Enabled;
                resetCountButton.EnabledChanged += (_, _) => _tsBtnCounterReset.Enabled = resetCountButton.Enabled;
            }

            ToolStripItem[] counterItems =
            {
                _tsLblCounterTotalTitle,
                _tsLblCounterTotalValue,
                _tsLblCounterFromTitle,
                _tsLblCounterFromValue,
                _tsBtnCounterReset
            };
            for (int i = 0; i < counterItems.Length; i++)
            {
                // Offset 3 keeps the items in array order, after the first three existing items of
                // the strip.
                statusStripMain.Items.Insert(3 + i, counterItems[i]);
            }

            ApplyCounterStatusBarText();
        }

        private static void ConfigureCounterStatusTitle(ToolStripStatusLabel label, string name)
        {
            label.Name = name;
            label.Margin = new Padding(4, 0, 1, 0);
            label.Padding = new Padding(3, 0, 3, 0);
            label.Overflow = ToolStripItemOverflow.Never;
            label.TextAlign = ContentAlignment.MiddleRight;
        }

        private static void ConfigureCounterStatusValue(ToolStripStatusLabel label, string name)
        {
            label.Name = name;
            label.AutoSize = false;
            // The width fits the ten-digit string "4294967295" in the label's font, plus 12 pixels
            // of padding, and is never less than 76. Fixed widths stop the strip from reflowing as
            // counts grow.
            label.Width = Math.Max(76, TextRenderer.MeasureText("4294967295", label.Font).Width + 12);
            label.Overflow = ToolStripItemOverflow.Never;
            label.BorderSides = ToolStripStatusLabelBorderSides.All;
            label.BorderStyle = Border3DStyle.SunkenOuter;
            label.TextAlign = ContentAlignment.MiddleRight;
            label.Margin = new Padding(0, 0, 1, 0);
        }

        /// <summary>
        /// The titles and button text stay in fixed English, and only the tooltips go through T for
        /// localization. Calling this again after a language change refreshes those tooltips.
        /// </summary>
        private void ApplyCounterStatusBarText()
        {
            _tsLblCounterTotalTitle.Text = "Total";
            _tsLblCounterTotalTitle.ToolTipText = T("Counter.Total");
            _tsLblCounterFromTitle.Text = "Count";
            _tsLblCounterFromTitle.ToolTipText = T("Counter.From");
            _tsBtnCounterReset.Text = "Reset";
            _tsBtnCounterReset.ToolTipText = T("计数清零");
        }

        private void ShowTaskEditorWindow()
        {
            // Nothing opens while an MCU load is running, and that includes the load started by
            // ReadTaskEditorDataWithProgress.
            if (_startupMcuLoadInProgress) return;
            if (_templateEditorMode)
                AppMessageBox.Show(this, BuildTemplateTaskEditorNotice(_connectedMachineDisplayName),
                    "编辑整机模板", MessageBoxButtons.OK, MessageBoxIcon.Information);
            EnsureProgramOperationSelection();
            // The editor title is the slot name, followed by " / " and the function name when a
            // function is being edited, for example "Slot 2 / Home".
            var task = GetProgramSlotDisplayName(_activeProgramIndex);
            var function = GetEditingFunction();
            if (function != null)
                task += " / " + GetProgramFunctionDisplayName(function.FunctionId, function);
            _taskEditorWindow?.ShowFor(this, _connectedMachineDisplayName, _templateEditorMode, task);
            UpdateProgramControlButtonStates();
        }

        /// <summary>
        /// A read is needed only outside template mode, when no workspace data is loaded and the
        /// startup read of the program slots did not succeed.
        /// </summary>
        private bool RequiresMcuReadBeforeTaskEditing()
            => !_templateEditorMode && !_workspaceDataLoaded && !_startupMcuProgramsReadOk;

        /// <summary>
        /// Returns true at once when no read is needed, and false when another load is already
        /// running. Otherwise it shows a modal progress dialog and reads every program slot while
        /// that dialog is up. The result is then both returned and stored in
        /// _startupMcuProgramsReadOk, so a later call skips the read.
        /// </summary>
        private bool ReadTaskEditorDataWithProgress()
        {
            if (!RequiresMcuReadBeforeTaskEditing()) return true;
            if (_startupMcuLoadInProgress) return false;

            using StartupLoadProgressForm progressForm = new StartupLoadProgressForm(_uiLanguage != UiLanguage.Chinese);
            progressForm.Text = LocalText("任务编辑", "Task Editor");
            // For the length of the dialog, this form takes the place of the shared progress form
            // and the in-progress flag is raised. The finally block below restores both, even when
            // ShowDialog throws.
            var oldProgressForm = _startupLoadProgressForm;
            _startupLoadProgressForm = progressForm;
            _startupMcuLoadInProgress = true;
            bool readOk = false;

            progressForm.Shown += (_, _) =>
            {
                // BeginInvoke posts the read to the dialog's message loop, so it starts only after
                // the dialog is visible. It still runs on the UI thread.
                progressForm.BeginInvoke(new Action(() =>
                {
                    try
                    {
                        readOk = ReadAllProgramSlotsFromMcu(false, true);
                        _startupMcuProgramsReadOk = readOk;
                        if (readOk)
                            UpdateStartupLoadProgress(StartupText("加载完成", "Load complete"), 100);
                    }
                    catch (Exception ex)
                    {
                        // An exception goes to the status bar and leaves readOk false, so the
                        // caller treats it as a failed read.
                        SetStatus(ex.Message);
                    }
                    finally
                    {
                        // AllowClose must come before Close, and closing is what makes ShowDialog
                        // return. Without this finally block a failed read would leave the modal
                        // dialog open.
                        progressForm.AllowClose();
                        progressForm.Close();
                    }
                }));
            };

            try
            {
                progressForm.ShowDialog(this);
            }
            finally
            {
                _startupLoadProgressForm = oldProgressForm;
                _startupMcuLoadInProgress = false;
            }

            return readOk;
        }

        /// <summary>
        /// Builds the notice shown before the task editor opens in template mode. It embeds the
        /// template name and explains that no MCU is read or written.
        /// </summary>
        private static string BuildTemplateTaskEditorNotice(string templateName)
          => "当前打开的是整机模板“" + templateName + "”。\r\n\r\n" +
             "可以直接编辑模板中的任务、函数和点阵，不会读取或自动写入任何 MCU。\r\n" +
             "当前未连接 MCU 时，读取、保存下发、运行、单步、暂停、停止、复位等联机/调试按钮会保持灰色。\r\n\r\n" +
             "修改完成后请使用“保存为整机模板”保存模板；需要下发时请使用“下载到 MCU 机器”另选在线目标机。";

        /// <summary>
        /// Shows a modal About dialog with the application's display version, with every label in
        /// the current UI language.
        /// </summary>
        private void ShowAboutDialog()
        {
            string version = GetApplicationDisplayVersion();
            using var aboutDialog = new AboutForm(
                LocalText("关于 Dalbezo MotionPLC", "About Dalbezo MotionPLC"),
                LocalText($"版本：V{version}", $"Version: V{version}"),
                LocalText("平台：Windows x64", "Platform: Windows x64"),
                LocalText("关闭", "Close"));
            aboutDialog.ShowDialog(this);
        }

        private void HideInternalCalibrationTab()
        {
            // Keep the designer object alive, but never show the calibration UI.
            if (tabMain != null && tabpageCalib != null && tabMain.TabPages.Contains(tabpageCalib))
            {
                // Removing a page that is no longer present is avoided by the Contains check, so
                // repeated calls do nothing.
                tabMain.TabPages.Remove(tabpageCalib);
            }
        }

        /// <summary>
        /// The label starts hidden, and clicking it starts the manual update flow. Index 1 places
        /// it right after the strip's first item.
        /// </summary>
        private void InitializeSoftwareUpdateUi()
        {
            _tsLblUpdateAvailable.Name = "tsLblUpdateAvailable";
            _tsLblUpdateAvailable.IsLink = true;
            _tsLblUpdateAvailable.Visible = false;
            _tsLblUpdateAvailable.BorderSides = ToolStripStatusLabelBorderSides.Left | ToolStripStatusLabelBorderSides.Right;
            _tsLblUpdateAvailable.Padding = new Padding(6, 0, 6, 0);
            _tsLblUpdateAvailable.Click += async (_, _) => await ShowManualUpdateAsync();
            statusStripMain.Items.Insert(1, _tsLblUpdateAvailable);
            ApplySoftwareUpdateLanguage();
        }

        /// <summary>
        /// The checks run in a fixed order: the permission first, then an already-open host
        /// session, then the serial connection. Each failure shows its own message and changes no
        /// state.
        /// </summary>
        private void EnterMcuConfigMode()
        {
            if (!HostAccountContext.HasPermission("MACHINE.CONFIGURE"))
            {
                AppMessageBox.Show(this, "当前角色只能操作机器，不能进入配置调试模式或修改数据。",
                    "权限限制", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            if (_mcuSystemMode == SYSTEM_MODE.CFG && _hostConfigSessionAuthorized)
            {
                AppMessageBox.Show(this, "Host 已进入配置调试模式。", "配置调试模式",
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            if (serial == null || !serial.IsPortOpen || !serial.IsConnected)
            {
                AppMessageBox.Show(this, "机器未连接", "配置调试模式",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            // The snapshot is taken before the enter command is sent, so it records the
            // configuration as it was at entry. ExitMcuConfigModeAsync compares against this
            // value.
            string entrySnapshot = CaptureConfigurationSnapshot();
            byte[] payload = CreateConfigOwnerPayload();
            // If the command fails or times out, the local mode, owner and snapshot stay
            // unchanged, and the user is told to stop the device or free the config ownership held
            // by another port.
            if (!serial.SendCommandSync((byte)PktId.CMD_ENTER_CONFIG_MODE, payload, CMD_TIMEOUT_MS))
            {
                AppMessageBox.Show("进入配置调试模式失败: " + GetSerialSyncErrorText() + "\r\n请确认设备已停止且配置权未被其他端口占用。");
                return;
            }

            _mcuSystemMode = SYSTEM_MODE.CFG;
            // Ownership is taken from the UART the host is connected through, not from any reply
            // of the MCU.
            _mcuConfigOwner = GetConnectedConfigOwner();
            _hostConfigSessionAuthorized = true;
            _configModeConfirmationDeadlineUtc = DateTime.UtcNow.AddSeconds(3);
            _configEntrySnapshot = entrySnapshot;
            StartConfigModeKeepAlive();
            UpdateMcuModeUi();
            _configModeConfirmationDeadlineUtc = DateTime.UtcNow.AddSeconds(3);
            SetStatus("已进入配置调试模式：机器启动和运动操作已禁用");
        }

        /// <summary>
        /// If the exit command fails, the session stays fully active, including the keep-alive and
        /// the entry snapshot. Only on success is the state reset to run mode, and only then may
        /// drafts be offered.
        /// </summary>
        private async Task ExitMcuConfigModeAsync()
        {
            if (_mcuSystemMode != SYSTEM_MODE.CFG || !_hostConfigSessionAuthorized)
            {
                AppMessageBox.Show(this, "Host 尚未进入配置调试模式。", "配置调试模式",
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            if (serial == null || !serial.IsPortOpen || !serial.IsConnected)
            {
                AppMessageBox.Show("机器未连接");
                return;
            }

            byte[] payload = CreateConfigOwnerPayload();
            if (!serial.SendCommandSync((byte)PktId.CMD_EXIT_CONFIG_MODE, payload, CMD_TIMEOUT_SET_CONFIG_MS))
            {
                AppMessageBox.Show("退出配置调试模式失败: " + GetSerialSyncErrorText());
                return;
            }
            // Compared while the entry snapshot still exists; it is cleared below.
            bool changedInSession = HasConfigurationChangedSinceEntry();

            _mcuSystemMode = SYSTEM_MODE.RUN;
            _mcuConfigOwner = CONFIG_OWNER.NONE;
            _hostConfigSessionAuthorized = false;
            StopConfigModeKeepAlive();
            _configModeConfirmationDeadlineUtc = DateTime.MinValue;
            _configEntrySnapshot = null;
            UpdateMcuModeUi();
            SetStatus("已退出配置调试模式，机器运行权限已恢复");
            // Edits made in this session that neither the MCU nor a draft holds yet may be kept as
            // database drafts; the window opened next offers to restore or discard them. Without
            // complete system parameters the editor cannot be captured for a draft at all.
            bool unstored;
            // The draft prompt needs both a snapshot difference for this session and unstored
            // editor changes. An InvalidOperationException counts as nothing to save, and its
            // message goes to the editor save status.
            try { unstored = changedInSession && HasUnstoredEditorChanges(); }
            catch (InvalidOperationException ex)
            {
                unstored = false;
                SetEditorSaveStatus(LocalText("草稿未保存：", "Draft not saved: ") + ex.Message);
            }
            if (unstored && AppMessageBox.Show(this,
                    LocalText("配置调试模式中的修改尚未下发 MCU。\r\n是否保存为数据库草稿？下次打开本窗口时可恢复或丢弃。",
                        "Changes made in configuration mode are not on the MCU.\r\nSave them as a database draft? The next time this window opens they can be restored or discarded."),
                    LocalText("保存数据库草稿", "Save database draft"),
                    MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
                await SaveEditorDraftsAsync();
        }

        /// <summary>
        /// Derives the mode label and menu states from the connection, _mcuSystemMode,
        /// _mcuConfigOwner and _hostConfigSessionAuthorized. Every method that changes those fields
        /// calls this afterwards.
        /// </summary>
        private void UpdateMcuModeUi()
        {
            bool connected = serial != null && serial.IsPortOpen && serial.IsConnected;
            bool cfg = connected && _mcuSystemMode == SYSTEM_MODE.CFG && _hostConfigSessionAuthorized;
            // In the host's own session the owner comes from the live serial port, otherwise from
            // the last recorded _mcuConfigOwner. For example, a session held through McuUartPortId
            // 1 shows "MCU: CFG/U2".
            string owner = _hostConfigSessionAuthorized
                ? "当前连接端口" + FormatConfigOwnerSuffix(GetConnectedConfigOwner())
                : GetConfigOwnerDisplayText(_mcuConfigOwner);
            _tsLblMcuMode.ToolTipText = !connected
                ? LocalText("MCU: 未连接", "MCU: Disconnected")
                : _mcuSystemMode == SYSTEM_MODE.CFG
                    ? LocalText("MCU: 配置调试模式（" + owner + "）", "MCU: Configuration mode (" + GetConfigOwnerDisplayText(_hostConfigSessionAuthorized ? GetConnectedConfigOwner() : _mcuConfigOwner) + ")")
                    : LocalText("MCU: 运行模式", "MCU: Run mode");
            _tsLblMcuMode.Text = !connected
                ? "MCU: OFF"
                : _mcuSystemMode == SYSTEM_MODE.CFG
                    ? "MCU: CFG" + (_hostConfigSessionAuthorized
                        ? FormatCompactConfigOwner(GetConnectedConfigOwner())
                        : FormatCompactConfigOwner(_mcuConfigOwner))
                    : "MCU: RUN";
            _tsLblMcuMode.ForeColor = !connected
                ? SystemColors.GrayText
                : _mcuSystemMode == SYSTEM_MODE.CFG ? Color.DarkOrange : SystemColors.ControlText;
            // Entry is offered only in RUN mode, and exit only while the host holds an authorized
            // CFG session, so the two menu items are never enabled together.
            _menuEnterConfigMode.Enabled = connected && _mcuSystemMode == SYSTEM_MODE.RUN
                && HostAccountContext.HasUiPermission("MACHINE.CONFIGURE");
            _menuExitConfigMode.Enabled = cfg;
            ApplyConfigurationModeUiLock();
        }

        /// <summary>
        /// Maps the serial port's McuUartPortId to an owner. Note that 3 maps to UART5 and 4 maps
        /// to UART4. A null serial object or any other id gives NONE.
        /// </summary>
        private CONFIG_OWNER GetConnectedConfigOwner()
        {
            return serial?.McuUartPortId switch
            {
                0 => CONFIG_OWNER.UART1,
                1 => CONFIG_OWNER.UART2,
                2 => CONFIG_OWNER.UART3,
                4 => CONFIG_OWNER.UART4,
                3 => CONFIG_OWNER.UART5,
                _ => CONFIG_OWNER.NONE
            };
        }

        /// <summary>
        /// Returns a new one-byte array on each call, with the same content whichever port is
        /// connected. The enter and exit commands both use it.
        /// </summary>
        private byte[] CreateConfigOwnerPayload()
        {
            return new byte[] { 0x01 };
        }

        private static string GetConfigOwnerDisplayText(CONFIG_OWNER owner)
        {
            return owner switch
            {
                CONFIG_OWNER.UART1 => "UART1",
                CONFIG_OWNER.UART2 => "UART2",
                CONFIG_OWNER.UART3 => "UART3",
                CONFIG_OWNER.UART4 => "UART4",
                CONFIG_OWNER.UART5 => "UART5",
                _ => "未知端口"
            };
        }

        private static string FormatConfigOwnerSuffix(CONFIG_OWNER owner)
        {
            return owner == CONFIG_OWNER.NONE ? string.Empty : " " + GetConfigOwnerDisplayText(owner);
        }

        /// <summary>
        /// Gives the short suffix used in the status label, such as "/U3", or an empty string when
        /// the owner is NONE or unknown.
        /// </summary>
        private static string FormatCompactConfigOwner(CONFIG_OWNER owner)
        {
            return owner switch
            {
                CONFIG_OWNER.UART1 => "/U1",
                CONFIG_OWNER.UART2 => "/U2",
                CONFIG_OWNER.UART3 => "/U3",
                CONFIG_OWNER.UART4 => "/U4",
                CONFIG_OWNER.UART5 => "/U5",
                _ => string.Empty
            };
        }

        /// <summary>
        /// Serializes the program model, system parameter text, five grids and the affine data into
        /// one JSON string, so two captures can be compared as plain strings. Pending edits are
        /// committed first so that half-typed cell values are included. Any exception returns an
        /// empty string instead of propagating.
        /// </summary>
        private string CaptureConfigurationSnapshot()
        {
            try
            {
                CommitProgramEditorEdits();
                dgvRoi.EndEdit();
                dgvMatrixPoints.EndEdit();
                dgvInstructionTestSequence.EndEdit();
                // Uses the parsed inputs when they parse, otherwise the last saved motion config,
                // so an invalid field does not stop the capture.
                var config = TryReadMotionSystemConfigInputs(out var parsedConfig, out _)
                    ? parsedConfig
                    : _savedMotionSystemConfig;
                return JsonSerializer.Serialize(new
                {
                    Program = BuildProgramFileModel(config),
                    SystemParameters = CaptureSystemParameterText(tabControlSystemModeSettings),
                    Roi = CaptureGridConfiguration(dgvRoi),
                    Matrix = CaptureGridConfiguration(dgvMatrixPoints),
                    InstructionTest = CaptureGridConfiguration(dgvInstructionTestSequence),
                    SAcceleration = CaptureGridConfiguration(dgvSAccTable),
                    CAcceleration = CaptureGridConfiguration(dgvCAccTable),
                    Affine = affineData
                }, new JsonSerializerOptions { IncludeFields = true });
            }
            catch
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Turns each row into a list of cell texts and skips the new-row placeholder. Null values
        /// become empty strings, and invariant-culture formatting keeps the snapshot independent of
        /// the user's locale.
        /// </summary>
        private static List<List<string>> CaptureGridConfiguration(DataGridView grid)
        {
            var rows = new List<List<string>>();
            foreach (DataGridViewRow row in grid.Rows)
            {
                if (row.IsNewRow) continue;
                rows.Add(row.Cells.Cast<DataGridViewCell>()
                    .Select(cell => Convert.ToString(cell.Value, CultureInfo.InvariantCulture) ?? string.Empty)
                    .ToList());
            }
            return rows;
        }

        /// <summary>
        /// Walks the control tree recursively and maps each named text box to its trimmed text, so
        /// edits that only add whitespace do not count as changes. Grid editing controls and
        /// unnamed boxes are skipped. If two boxes share a name, the one visited later wins.
        /// </summary>
        private static Dictionary<string, string> CaptureSystemParameterText(Control parent)
        {
            var values = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (Control child in parent.Controls)
            {
                if (child is TextBoxBase textBox && child is not IDataGridViewEditingControl && !string.IsNullOrEmpty(textBox.Name))
                    values[textBox.Name] = textBox.Text.Trim();
                foreach (var pair in CaptureSystemParameterText(child))
                    values[pair.Key] = pair.Value;
            }
            return values;
        }

        /// <summary>
        /// Returns false when no entry snapshot exists, so it reports no change outside a session.
        /// </summary>
        private bool HasConfigurationChangedSinceEntry()
        {
            return _configEntrySnapshot != null &&
                !string.Equals(_configEntrySnapshot, CaptureConfigurationSnapshot(), StringComparison.Ordinal);
        }

        /// <summary>
        /// Requires a live connection, CFG mode, an authorized host session and the
        /// MACHINE.CONFIGURE permission, all at once.
        /// </summary>
        private bool HostOwnsConfigurationMode()
        {
            return serial != null && serial.IsPortOpen && serial.IsConnected
                && _mcuSystemMode == SYSTEM_MODE.CFG
                && _hostConfigSessionAuthorized
                && HostAccountContext.HasPermission("MACHINE.CONFIGURE");
        }

        /// <summary>
        /// Checks the same four conditions using HasUiPermission, and reads serial into a local
        /// once so that all connection checks look at one object.
        /// </summary>
        private bool HostOwnsConfigurationModeForUi()
        {
            SerialPortManager? serialPort = serial;
            return serialPort is { IsPortOpen: true, IsConnected: true }
                && _mcuSystemMode == SYSTEM_MODE.CFG
                && _hostConfigSessionAuthorized
                && HostAccountContext.HasUiPermission("MACHINE.CONFIGURE");
        }

        private bool CanEditStoredTemplateData()
        {
            return _templateEditorMode
                && HostAccountContext.HasUiPermission("MACHINE.CONFIGURE");
        }

        /// <summary>
        /// Editing is allowed either in a live host configuration session or when editing a stored
        /// template with the UI permission.
        /// </summary>
        private bool CanEditConfigurationData()
        {
            return HostOwnsConfigurationModeForUi() || CanEditStoredTemplateData();
        }

        /// <summary>
        /// Returns true silently when the host owns the session. Otherwise it picks a message by
        /// cause: a missing permission, or a missing connection or session. It writes that message
        /// to the status bar, shows it in a warning box and returns false.
        /// </summary>
        private bool EnsureHostOwnsConfigurationMode(string action)
        {
            if (HostOwnsConfigurationMode()) return true;

            string message = !HostAccountContext.HasPermission("MACHINE.CONFIGURE")
                ? "当前角色没有修改数据的权限，不能执行“" + action + "”。"
                : action + "需要先连接 MCU，并通过菜单进入配置调试模式。";
            SetStatus(message);
            AppMessageBox.Show(this, message, "配置调试模式保护",
                MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return false;
        }
    }
}
