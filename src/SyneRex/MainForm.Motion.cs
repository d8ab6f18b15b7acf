/*
 * Reacts to serial transport events (connect, disconnect, error and heartbeat) on the UI thread.
 * It resets the cached device state and refreshes the status-bar labels for connection route,
 * heartbeat duration and MCU error. The connect handler takes one of three paths: firmware
 * recovery, bootloader, or normal start-up, which queues readiness checks, access sync, a slot 10
 * restore and the startup program load. The vision helpers fit a RANSAC affine matrix from grid
 * point pairs, apply stored 2x3 matrices to turn pixel coordinates into machine coordinates, and
 * test circle-grid detection on captured calibration images. Form closing is gated on the template
 * save and on configuration-session preparation before serial events are unhooked, and the last
 * region binds the ROI list to a grid and mirrors the selected row's rule in a property grid.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace SyneRex
{
    public partial class MainForm
    {
        /// <summary>
        /// Builds the connection label and its tooltip from a route and an endpoint. A route
        /// recorded in _machineAccessRoute always wins, and a route is only inferred when none is
        /// recorded and the link is up. For example, with no recorded route, a non-physical
        /// transport and portName "后端/x", the route becomes Cloud. Any other port name gives None,
        /// which formats as the generic channel text.
        /// </summary>
        private void UpdateMachineConnectionStatus(bool connected, string? portName = null)
        {
            // Prefer the recorded access route. Without one, infer it from the transport:
            // the MCU's physical UART is the serial route, a "后端/..." relay channel is the
            // cloud route.
            var route = _machineAccessRoute;
            if (route == MachineAccessRoute.None && connected)
            {
                route = serial?.IsPhysicalSerial == true
                    ? MachineAccessRoute.Serial
                    : portName?.StartsWith("后端/", StringComparison.OrdinalIgnoreCase) == true
                        ? MachineAccessRoute.Cloud
                        : MachineAccessRoute.None;
            }

            // The recorded endpoint is preferred over the port name. On disconnect the caller
            // passes null, so endpoint can be null here despite the suppression operator, and the
            // tooltip below then falls back to the text alone.
            string endpoint = string.IsNullOrWhiteSpace(_machineConnectionEndpoint) ? portName! : _machineConnectionEndpoint;
            // The long, language-dependent text goes only into the tooltip, while the label itself
            // gets the compact form built from the same route, endpoint and UART port id.
            string text = FormatMachineConnectionText(connected, route, endpoint, _uiLanguage == UiLanguage.Chinese,
                serial?.McuUartPortId);
            tsLblMachineConn.Text = FormatCompactMachineConnectionText(connected, route, endpoint,
                serial?.McuUartPortId);
            tsLblMachineConn.ToolTipText = string.IsNullOrWhiteSpace(endpoint)
                ? text
                : $"{text} — {endpoint}";
        }

        /// <summary>
        /// Pure formatter with no form state, so it can be called statically. When disconnected it
        /// returns the disconnected text whatever the route is. When connected it prefixes a method
        /// name chosen by route.
        /// </summary>
        internal static string FormatMachineConnectionText(
            bool connected, MachineAccessRoute route, string? endpoint, bool chinese,
            byte? mcuUartPortId = null)
        {
            if (!connected)
                return chinese ? "连接方式: 未连接" : "Connection: Disconnected";

            // For the English serial route, a missing UART port id is formatted as 255 and "UART"
            // is rewritten as "Uart" inside Direct(...). Cloud and Bluetooth give the fixed names
            // Wifi and BLE in both languages, and None or any other route falls to the generic
            // channel text.
            string method = route switch
            {
                // Direct data path through the MCU's physical UART port.
                MachineAccessRoute.Serial => chinese
                    ? MachineManagementForm.FormatDirectRoute(mcuUartPortId)
                    : $"Direct({SerialPortManager.FormatMcuUartPort(mcuUartPortId ?? (byte)255).Replace("UART", "Uart")})",
                MachineAccessRoute.Cloud => "Wifi",
                MachineAccessRoute.Bluetooth => "BLE",
                _ => chinese ? "通信通道" : "Communication channel"
            };
            return chinese ? $"连接方式: {method}" : $"Connection: {method}";
        }

        /// <summary>
        /// A received frame restarts duration tracking against the transport's heartbeat timeout,
        /// and anything else resets it. The duration label is refreshed in both cases, so a reset
        /// shows at once.
        /// </summary>
        private void UpdateHeartbeatStatus(bool received)
        {
            if (received)
            {
                _connectionDuration.RecordHeartbeat(serial.HeartbeatTimeout);
            }
            else
            {
                _connectionDuration.Reset();
            }

            RefreshConnectionDurationStatus();

            // A frame that just arrived closes a stale "connection lost" status.
            if (received)
            {
                ClearStaleDisconnectedStatus();
            }
        }

        /// <summary>
        /// The two snapshot clears run before the dispose and thread checks. They therefore run
        /// even while the form is being torn down, and run a second time when the call is
        /// re-dispatched to the UI thread.
        /// </summary>
        private void OnSerialConnected(string portName)
        {
            // Neither cached mode is reusable by the next serial session.
            ClearHomeTaskStateSnapshot();
            ClearSystemInitializeLifecycleSnapshot();
            if (IsDisposed || Disposing) return;
            // Serial events can arrive on a worker thread. The whole handler is re-posted
            // asynchronously so that every control access below happens on the UI thread.
            if (InvokeRequired)
            {
                // Re-dispatch the same continuation on the UI thread.
                BeginInvoke(new Action(() => OnSerialConnected(portName)));
                return;
            }
            // Per-session caches are dropped before any label is updated, so the status shown
            // afterwards never mixes values from the previous connection.
            ResetHomeCommandState();
            // A fresh transport makes the previous OS file metadata unverified.
            ResetFlashSynchronizationCache();
            // Cleared so the interpolation mode has to be confirmed again by the newly connected
            // MCU.
            _confirmedMcuInterpolationMode = null;
            _lastMachinePortName = portName;
            // The IO snapshot flag and IO view are cleared before the forced Y-output capability
            // refresh, so that refresh starts from an empty IO state.
            hasHeartbeatIoSnapshot = false;
            ClearIoStatusUI();
            RefreshYOutputCapabilityUi(force: true);
            UpdateMachineConnectionStatus(true, portName);
            UpdateHeartbeatStatus(false); // state unknown until first frame arrives
            // Read the real MCU mode immediately. The status bar must not keep a 用户
            // value optimistically while the device is still in the Bootloader state.
            UpdateMcuModeUi();
            // In firmware recovery mode the handler stops here. Readiness checks, the program
            // list, access sync, the slot 10 restore and the startup load are all skipped.
            if (_firmwareRecoveryMode)
            {
                SetStatus(StartupText($"固件恢复连接已就绪: {portName}；普通任务读取已禁用",
                    $"Firmware recovery connection ready: {portName}; normal task loading is disabled"));
                return;
            }

            // Bootloader path. BootloaderApplicationValid is a nullable bool, so only an explicit
            // false selects the no-bootable-application message, while true or unknown show the
            // resume-update message. The connection is still reported. The bootloader-only
            // firmware update check is queued only on explicit false, and the handler returns
            // before any normal startup work.
            if (serial.IsBootloaderMode)
            {
                var valid = serial.BootloaderApplicationValid;
                SetStatus(valid == false
                    ? StartupText($"检测到 MCU Bootloader: {portName}，没有可启动的用户程序；请保持联网并选择“菜单 → 检查升级 → 自动升级”",
                        $"MCU bootloader detected on {portName} with no bootable application; stay online + select Menu > Check for Updates > Automatic Update")
                    : StartupText($"检测到 MCU Bootloader: {portName}，请选择“菜单 → 检查升级 → 自动升级”继续固件升级",
                        $"MCU bootloader detected on {portName}; select Menu > Check for Updates > Automatic Update to resume the firmware update"));
                ReportMcuConnectionSucceeded(portName);
                if (serial.BootloaderApplicationValid == false)
                    QueueBootloaderOnlyFirmwareUpdateCheck();
                return;
            }

            // Normal path order: readiness check, program list, status, backend report, access
            // sync, then the slot 10 backup and restore, and only after those the startup program
            // load.
            QueueResetTaskStateReadinessCheck();

            InitProgramTypeList();
            SetStatus(StartupText($"机器连接成功: {portName}", $"Machine connected: {portName}"));
            // Let the backend know we are live on this port so it can attribute the upcoming
            // program downloads + status heartbeats to this device.
            ReportMcuConnectionSucceeded(portName);
            QueueMachineAccessSync();
            LoadPendingFunctionDebugSlot10Backup();
            // If a pending slot 10 restore fails, the handler returns before QueueStartupMcuLoad.
            // Startup reading then stays paused until the next connect reaches this point again.
            if (_functionDebugRestorePending)
            {
                if (RestoreFunctionDebugSlot10(false)) SetStatus("机器已重连，槽10原任务已自动恢复");
                else { SetStatus("槽10原任务仍待恢复，已暂停启动读取和运行操作；请检查连接后重新连接"); return; }
            }
            // Kick off the startup MCU program load on the freshly-connected port.
            QueueStartupMcuLoad();
        }

        /// <summary>
        /// Mirrors OnSerialConnected. The snapshot clears run before the dispose and thread checks,
        /// and the handler re-posts itself to the UI thread.
        /// </summary>
        private void OnSerialDisconnected()
        {
            ClearHomeTaskStateSnapshot();
            ClearSystemInitializeLifecycleSnapshot();
            if (IsDisposed || Disposing) return;
            if (InvokeRequired)
            {
                BeginInvoke(new Action(OnSerialDisconnected));
                return;
            }
            // Report the disconnect for the port that was last connected.
            ReportMcuDisconnected(_lastMachinePortName);
            // Startup readiness is invalidated so the next connection has to establish it afresh.
            InvalidateMcuStartupReadiness();
            HideTestPrecisionResultStatus();
            SerialLogger.Shared.Log("UI-DIAG", $"event=disconnected-clear-io {serial?.DiagnosticContext}");
            ResetHomeCommandState();
            _confirmedMcuInterpolationMode = null;
            // Cleared only after ReportMcuDisconnected above has used it to name the port.
            _lastMachinePortName = null;
            // The error-protocol fields are zeroed together. UpdateLcStatusBar then takes its
            // legacy SysErrorCode path until this state is set again.
            _errorProtocolAvailable = false;
            _heartbeatErrorSequence = 0;
            _heartbeatErrorCount = 0;
            _heartbeatPrimaryErrorCode = 0;
            _heartbeatPrimaryErrorSeverity = 0;
            _activeErrorEvents.Clear();
            hasHeartbeatIoSnapshot = false;
            // The kept paused-signal timeout text is emptied and the signal-wait session counter
            // advanced, so the next connection begins with a new session value.
            _keptPausedSignalTimeout = string.Empty;
            _signalWaitSession++;
            // A new transport implies a new remote host/process authority. Keeping
            // the previous device's confirmed OS hash/size is a false positive.
            ResetFlashSynchronizationCache();
            // The compact-error flag and signature are cleared. This also stops the red colouring
            // that compact errors force in UpdateLcStatusBar.
            _compactErrorsAvailable = false;
            _compactErrorSignature = string.Empty;
            // Task timer values are reset together with the IO view and the forced Y-output
            // capability refresh, the same pair that runs on connect.
            ResetTaskTimerValues(true);
            ClearIoStatusUI();
            RefreshYOutputCapabilityUi(force: true);
            // No route selection is authoritative after disconnect.
            UpdateMachineConnectionStatus(false, null);
            UpdateHeartbeatStatus(false);
            // Machine is physically disconnected — no MCU work possible.
            // Clear the chip's MODE:* so an upper-PC mode change before disconnect
            // doesn't strand the toolbar on 用户/用户测试 once the port goes away.
            _mcuSystemMode = SYSTEM_MODE.SYS_BOOT;
            // Configuration ownership is dropped in full: owner none, host session unauthorized,
            // keep-alive stopped and the confirmation deadline pushed back to DateTime.MinValue.
            _mcuConfigOwner = CONFIG_OWNER.OWNER_NONE;
            _hostConfigSessionAuthorized = false;
            StopConfigModeKeepAlive();
            _configModeConfirmationDeadlineUtc = DateTime.MinValue;
            // Reset startup-load latch so the next connect can re-trigger it.
            _startupMcuLoadStarted = false;
            // The programs-read flag is cleared along with the startup latch, so a later connect
            // cannot treat the old read as done.
            _startupMcuProgramsReadOk = false;
            // Machine access state is reset before UpdateMcuModeUi runs below, so the toolbar is
            // rebuilt from the cleared state.
            ResetMachineAccessOnDisconnect();
            // 功能调试 is a serial-link-scoped session in both Host and standalone modes. A
            // later reconnect must require a fresh 开始/确认发送; it must not reuse stale
            // active-button state after the chip has dropped out of 功能调试.
            _functionDebugActive = false;
            UpdateMcuModeUi();            // sets toolbar to 机器未连接 + disables actions
            InitProgramTypeList();        // reset program list to disconnected state
            // The final status overwrites any message set while the connection was being torn
            // down.
            SetStatus(StartupText("机器已断开", "Machine disconnected"));
        }

        /// <summary>
        /// A serial error neither clears the snapshots nor changes the connection label or MCU
        /// mode. It only clears HOME and heartbeat state, shows the message and reports the fault.
        /// </summary>
        private void OnSerialError(string message)
        {
            if (IsDisposed || Disposing) return;
            if (InvokeRequired)
            {
                BeginInvoke(new Action(() => OnSerialError(message)));
                return;
            }
            // An in-flight HOME command's reply is now lost. Clear the HOME command state
            // so the next connect re-derives it instead of showing a stale "in progress" UI.
            ResetHomeCommandState();
            // Link dropped on a serial error — clear heartbeat state.
            UpdateHeartbeatStatus(false);
            SetStatus(StartupText($"串口错误: {message}", $"Serial port error: {message}"));
            ReportHostSerialFault(message);
        }

        /// <summary>
        /// Two display modes. When the error protocol is available, the label shows the heartbeat's
        /// primary error and a count of further errors. Otherwise it falls back to the single
        /// legacy SysErrorCode. In both modes an error-free state empties the text and tooltip and
        /// restores the normal colour.
        /// </summary>
        private void UpdateLcStatusBar()
        {
            if (_errorProtocolAvailable)
            {
                if (_heartbeatErrorCount == 0)
                {
                    tsLblLcState.ForeColor = SystemColors.ControlText;
                    tsLblLcState.Text = string.Empty;
                    tsLblLcState.ToolTipText = string.Empty;
                    return;
                }

                // Red is used when compact errors are available or the primary severity is 2 or
                // more, and dark orange for lower severities.
                tsLblLcState.ForeColor = _compactErrorsAvailable || _heartbeatPrimaryErrorSeverity >= 2
                    ? Color.Red
                    : Color.DarkOrange;
                // The heartbeat carries one representative error; show it with the count of
                // further active errors.
                tsLblLcState.ToolTipText = $"{FormatErrorCodeKey(_heartbeatPrimaryErrorCode)} {GetLocalizedErrorText(_heartbeatPrimaryErrorCode)}" +
                    (_heartbeatErrorCount > 1 ? $" (+{_heartbeatErrorCount - 1})" : string.Empty);
                // Worked example: if the heartbeat reports 3 active errors, the label reads "ERR
                // <key> +2" and the tooltip ends with " (+2)". With exactly one error, no suffix
                // is added.
                tsLblLcState.Text = "ERR " + FormatErrorCodeKey(_heartbeatPrimaryErrorCode) +
                    (_heartbeatErrorCount > 1 ? $" +{_heartbeatErrorCount - 1}" : string.Empty);
                return;
            }

            if (heartbeatSysError == SysErrorCode.NoError)
            {
                tsLblLcState.ForeColor = SystemColors.ControlText;
                tsLblLcState.Text = string.Empty;
                tsLblLcState.ToolTipText = string.Empty;
                return;
            }

            tsLblLcState.ForeColor = Color.Red;
            // heartbeatSysError holds a SysErrorCode value, not a raw lifecycle state byte.
            // Format as hex.
            tsLblLcState.Text = $"ERR 0x{(byte)heartbeatSysError:X2}";
            tsLblLcState.ToolTipText = "SysError=" + GetSysErrorText(heartbeatSysError);
        }

        /// <summary>
        /// Formats the named SysErrorCode case with its numeric value when one exists,
        /// otherwise just the numeric value.
        /// </summary>
        private static string GetSysErrorText(SysErrorCode error)
        {
            // The value is narrowed to a byte for display. An undefined value such as 200 prints
            // as "200" alone.
            byte value = (byte)error;
            return Enum.IsDefined(typeof(SysErrorCode), error)
                ? $"{error}({value})"
                : value.ToString();
        }

        /// <summary>
        /// Shows a modal legacy MCU error prompt once per distinct SysErrorCode. The "last
        /// prompted" value acts as a gate: it is reset whenever the error protocol is active or the
        /// heartbeat reports NoError, so the same error prompts again after a recovery.
        /// </summary>
        private void NotifyHeartbeatSysErrorIfNeeded()
        {
            // The error protocol replaces this legacy prompt.
            if (_errorProtocolAvailable)
            {
                lastPromptedHeartbeatSysError = SysErrorCode.NoError;
                return;
            }
            // Reset the "have I prompted for this value already" gate when the
            // heartbeat resets to NoError, so a new error after recovery still
            // pops the dialog.
            if (heartbeatSysError == SysErrorCode.NoError)
            {
                lastPromptedHeartbeatSysError = SysErrorCode.NoError;
                return;
            }
            if (heartbeatSysError == lastPromptedHeartbeatSysError)
                return;

            // Legacy firmware repeats the same SysErrorCode every heartbeat; prompt
            // once per new value, and only while the Host is connected.
            if (serial == null || !serial.IsConnected)
                return;

            // The value is recorded before reporting and showing the dialog, so later heartbeats
            // carrying the same value return at the duplicate check above.
            lastPromptedHeartbeatSysError = heartbeatSysError;
            ReportLegacyMcuFault(heartbeatSysError);
            AppMessageBox.Show(
                $"MCU error: {GetSysErrorText(heartbeatSysError)}",
                "MCU Error",
                MessageBoxButtons.OK,
                MessageBoxIcon.Error);
        }

        /// <summary>
        /// Maps lifecycle bytes 0 through 6 to names. Any other value is shown as two-digit hex,
        /// for example 9 becomes "0x09".
        /// </summary>
        private static string GetLcStateName(byte state)
        {
            switch (state)
            {
                case 0: return "IDLE";
                case 1: return "INIT";
                case 2: return "WAIT_PCB_OFFSET";
                case 3: return "WAIT_M_OFFSET";
                case 4: return "RUNNING";
                case 5: return "POINT_DONE";
                case 6: return "PCB_DONE";
                default: return $"0x{state:X2}";
            }
        }

        /// <summary>
        /// When no task editor window exists, nothing is bound.
        /// </summary>
        private void BindJogControlsToSerial()
        {
            // Jog controls live inside TaskEditorWindow's manual tab. Wire the
            // SerialPortManager directly so jog moves go out through the user's serial port.
            if (_taskEditorWindow == null) return;
            var jog = _taskEditorWindow.JogControl;
            jog.SerialManager = serial;
            // Removing the handler before adding it keeps exactly one subscription when this
            // method runs more than once.
            jog.StatusChanged -= SetStatus;
            jog.StatusChanged += SetStatus;
        }

        private void UserVisionControl_OnDistanceCalculated(
            double p1x, double p1y,
            double p2x, double p2y,
            double dx, double dy, double dist)
        {
            // Debug switch only — no logging to txtLog/cmdLog.
            // Keep the callback alive in case future code wants to react to it.
        }

        // 行 Click 辅助：单元格转为 double
        private double GetCellDouble(DataGridViewCell cell)
        {
            if (cell.Value == null || string.IsNullOrWhiteSpace(cell.Value.ToString()))
                return 0;

            return Convert.ToDouble(cell.Value);
        }

        // 4. 计算仿射矩阵 + 行颜色
        private OpenCvSharp.Mat ComputeAffine(MatrixDir matrixDir)
        {
            // Fits a 2x3 affine matrix from point pairs in dgvMatrixPoints, with the source and
            // target columns chosen by direction: Vx/Vy to Wx/Wy, Vx/Vy to Mx/My, or Wx/Wy to
            // Mx/My. It also colours each grid row by its RANSAC inlier status, and returns null
            // after a message when fitting is not possible.
            var dgv = dgvMatrixPoints;
            var src = new List<OpenCvSharp.Point2f>();
            var dst = new List<OpenCvSharp.Point2f>();

            foreach (DataGridViewRow row in dgv.Rows)
            {
                // The grid's trailing new-row placeholder is skipped, so pair i always comes from
                // grid row i, which the colouring loop below relies on.
                if (!row.IsNewRow)
                {
                    // -------------------------
                    // V->W
                    // -------------------------
                    if(matrixDir == MatrixDir.MATRIX_V2W)
                    {
                        double vx = GetCellDouble(row.Cells["Vx"]);
                        double vy = GetCellDouble(row.Cells["Vy"]);
                        double wx = GetCellDouble(row.Cells["Wx"]);
                        double wy = GetCellDouble(row.Cells["Wy"]);

                        src.Add(new OpenCvSharp.Point2f((float)vx, (float)vy));
                        dst.Add(new OpenCvSharp.Point2f((float)wx, (float)wy));
                    }

                    // -------------------------
                    // V->M
                    // -------------------------
                    else if(matrixDir == MatrixDir.MATRIX_V2M)
                    {
                        double vx = GetCellDouble(row.Cells["Vx"]);
                        double vy = GetCellDouble(row.Cells["Vy"]);
                        double mx = GetCellDouble(row.Cells["Mx"]);
                        double my = GetCellDouble(row.Cells["My"]);

                        src.Add(new OpenCvSharp.Point2f((float)vx, (float)vy));
                        dst.Add(new OpenCvSharp.Point2f((float)mx, (float)my));
                    }

                    // -------------------------
                    // W->M
                    // -------------------------
                    else if(matrixDir == MatrixDir.MATRIX_W2M)
                    {
                        double wx = GetCellDouble(row.Cells["Wx"]);
                        double wy = GetCellDouble(row.Cells["Wy"]);
                        double mx = GetCellDouble(row.Cells["Mx"]);
                        double my = GetCellDouble(row.Cells["My"]);

                        src.Add(new OpenCvSharp.Point2f((float)wx, (float)wy));
                        dst.Add(new OpenCvSharp.Point2f((float)mx, (float)my));
                    }
                }
            }

            // Three pairs are the minimum for an affine fit. A direction other than the three
            // handled ones adds no pairs and also ends here.
            if (src.Count < 3)
            {
                AppMessageBox.Show("至少需要 3 个点");
                return null;
            }

            // -------------------------
            // 计算仿射
            // -------------------------
            var inliers = new OpenCvSharp.Mat();
            OpenCvSharp.Mat M = null;

            // RANSAC with a 3.0 reprojection threshold lets outlying pairs be rejected rather than
            // distort the fit, and the inliers mask gets one byte per pair.
            M = OpenCvSharp.Cv2.EstimateAffine2D(
                OpenCvSharp.InputArray.Create(src),
                OpenCvSharp.InputArray.Create(dst),
                inliers,
                OpenCvSharp.RobustEstimationAlgorithms.RANSAC,
                3.0
            );

            if (M.Empty())
            {
                AppMessageBox.Show("仿射矩阵计算失败");
                return null;
            }

            // -------------------------
            // 标红标绿
            // -------------------------
            for (int i = 0; i < src.Count; i++)
            {
                byte inlier = inliers.At<byte>(i, 0);
                var row = dgv.Rows[i];

                if (inlier == 1)
                    row.DefaultCellStyle.BackColor = Color.LightGreen;
                else
                    row.DefaultCellStyle.BackColor = Color.LightCoral;
            }

            return M;
        }


        /// <summary>
        /// Applies a row-major 2x3 matrix: X = m00·x + m01·y + m02 and Y = m10·x + m11·y + m12. For
        /// example, with [[1,0,10],[0,2,0]] the point (3,4) becomes (13,8). The result is narrowed
        /// to float, and a null matrix throws.
        /// </summary>
        private OpenCvSharp.Point2f ApplyAffine(List<List<double>> m, double x, double y)
        {
            if (m == null)
                throw new Exception("矩阵未初始化");

            double X = m[0][0] * x + m[0][1] * y + m[0][2];
            double Y = m[1][0] * x + m[1][1] * y + m[1][2];

            return new OpenCvSharp.Point2f((float)X, (float)Y);
        }

        private OpenCvSharp.Point2f AffineTransformV2W(double Vx, double Vy)
        {
            return ApplyAffine(affineData.affineMatrixVtoW, Vx, Vy);
        }
        private OpenCvSharp.Point2f AffineTransformV2M(double Vx, double Vy)
        {
            return ApplyAffine(affineData.affineMatrixVtoM, Vx, Vy);
        }

        // Pixel → machine coordinates.
        private OpenCvSharp.Point2f VisionToMachine(double vx, double vy)
        {
            if (affineData.affineMatrixVtoM != null)
            {
                // Preferred path: direct V -> M matrix
                return ApplyAffine(affineData.affineMatrixVtoM, vx, vy);
            }
            if (affineData.affineMatrixVtoW != null &&
                affineData.affineMatrixWtoM != null)
            {
                // Fallback path: V -> W -> M
                var w = ApplyAffine(affineData.affineMatrixVtoW, vx, vy);
                return ApplyAffine(affineData.affineMatrixWtoM, w.X, w.Y);
            }
            throw new Exception("No available transform matrix (V->M or V->W->M)");
        }

        private void Serial_OnComLog(string msg)
        {
            // Forwards raw transport log lines to the shared serial logger under the COM tag.
            SerialLogger.Shared.Log("COM", msg);
        }

        // ---------------------------
        // 工具函数
        // ---------------------------
        private string MatToString(OpenCvSharp.Mat m)
        {
            // A null or empty matrix gives an empty string. Elements are read as doubles and
            // printed with 8 decimals; each element is followed by a tab, and each row ends with a
            // newline.
            if (m == null || m.Empty())
                return "";

            var sb = new System.Text.StringBuilder();

            for (int r = 0; r < m.Rows; r++)
            {
                for (int c = 0; c < m.Cols; c++)
                {
                    double v = m.At<double>(r, c);
                    sb.Append(v.ToString("F8")).Append("\t");
                }
                sb.AppendLine();
            }

            return sb.ToString();
        }

        private bool TestCircleGridFromCalibImages()
        {
            // Runs circle-grid detection on the first calibIdx captured images and draws the found
            // centres onto each source image. It reports success/total, where total counts only
            // the non-empty images, and returns true when at least one image matched.
            if (calibImgs == null)
            {
                SetStatus("calibImgs 为空");
                return false;
            }

            // -------------------------
            // 行列
            // -------------------------
            if (!int.TryParse(txtCalibRows.Text.Trim(), out int rows) ||
                !int.TryParse(txtCalibCols.Text.Trim(), out int cols) ||
                rows < 2 || cols < 2)
            {
                SetStatus("行列参数错误");
                return false;
            }

            int success = 0;
            int total = 0;

            // OpenCV's Size is (width, height), so the pattern is cols points per row by rows
            // points per column. For example, rows 4 and cols 11 tries an 11×4 grid first.
            var patternSize = new OpenCvSharp.Size(cols, rows);

            for (int i = 0; i < calibIdx; i++)
            {
                try
                {
                    var srcImg = calibImgs[i];
                    if (srcImg == null || srcImg.Empty())
                        continue;

                    // An image is counted in total before detection, so an exception later in the
                    // loop leaves it counted as a failure.
                    total++;

                    bool found = false;
                    var foundSize = patternSize;
                    OpenCvSharp.Point2f[] centers = null;

                    // =========================
                    // 一波：标准对比度增强
                    // =========================
                    try
                    {
                        // Three-channel images are converted to grey. Other images are cloned, so
                        // the in-place equalize and blur never alter the stored calibration image.
                        using var gray = srcImg.Channels() == 3
                            ? srcImg.CvtColor(OpenCvSharp.ColorConversionCodes.BGR2GRAY)
                            : srcImg.Clone();

                        // 对比度增强（提升方形轮廓的锐度）
                        OpenCvSharp.Cv2.EqualizeHist(gray, gray);

                        // 保留噪声抑制，但不要太猛
                        OpenCvSharp.Cv2.MedianBlur(gray, gray, 5);
                        found = false;

                                    // 2. 再用 SimpleBlobDetector 检测亮点
                                    var patternCirGrid = patternSize; // cols 列 rows 行
                                    var patternCirGrid45 = new OpenCvSharp.Size(rows, cols); // 行列互换
                                    var bp = new OpenCvSharp.SimpleBlobDetector.Params
                                    {
                                        FilterByArea = true,
                                        MinArea = 50,           // 根据圆点大小调
                                        MaxArea = 20000,

                                        FilterByCircularity = true,
                                        MinCircularity = 0.6f,

                                        FilterByConvexity = false,
                                        FilterByInertia = false,
                                        FilterByColor = false
                                    };
                                    // The processed grey image is written to debug_gray.png in the
                                    // working directory and overwritten for each image.
                                    OpenCvSharp.Cv2.ImWrite("debug_gray.png", gray);
                                    var blobs = OpenCvSharp.SimpleBlobDetector.Create(bp);
                                    var keyPoints = blobs.Detect(gray);
                                    // 3. 尝试圆点网格
                                    found = OpenCvSharp.Cv2.FindCirclesGrid(
                                            gray,
                                            patternCirGrid,
                                            out centers,
                                            OpenCvSharp.FindCirclesGridFlags.SymmetricGrid
                                        );
                                    // If the cols×rows orientation fails, the transposed rows×cols
                                    // size is tried, and foundSize records which one matched so
                                    // the drawing uses the same layout.
                                    if (!found)
                                    {
                                        // 再试行列互换
                                        found = OpenCvSharp.Cv2.FindCirclesGrid(
                                            gray,
                                            patternCirGrid45,
                                            out centers,
                                            OpenCvSharp.FindCirclesGridFlags.SymmetricGrid
                                        );
                                        if (found) foundSize = patternCirGrid45;
                                    }
                        
                    }
                    catch { found = false; }

                        // ========== 绘制 ==========
                        if (found && centers != null)
                    {
                        success++;

                        // Draws directly onto the image held in calibImgs, so the stored image
                        // keeps the overlay.
                        OpenCvSharp.Cv2.DrawChessboardCorners(
                            srcImg,
                            foundSize,
                            centers,
                            true);
                    }
                  
                }
                catch
                {
                }
            }

            SetStatus($"检测完成功:{success}/{total}");
            return success > 0;
        }

        private void MainForm_FormClosing(object? sender, FormClosingEventArgs e)
        {
            // Close-request gates in order. Each of them cancels the close: a preparation already
            // pending, a declined template save, and an owned configuration session whose
            // preparation is not yet complete. In the last case the preparation is started before
            // returning.
            if (e.Cancel) return;

            // A close preparation already in progress cancels further close requests.
            if (_hostClosePreparationPending)
            {
                e.Cancel = true;
                return;
            }

            if (!ConfirmHostCloseTemplateSave())
            {
                e.Cancel = true;
                return;
            }

            if (!_hostClosePreparationComplete && HasOwnedConfigurationSessionForClose())
            {
                e.Cancel = true;
                BeginHostClosePreparation();
                return;
            }

            // Cleanup starts only once every gate has passed. The progress scope exists only while
            // function debug is active; otherwise the using holds null and disposes nothing.
            _editorClosing = true;
            using var cleanupProgress = _functionDebugActive
                ? BeginWorkspaceProgress(LocalText("关闭 HOST", "Closing HOST"))
                : null;
            StopConfigModeKeepAlive();
            // Standalone function debug is ended with slot 10 restored before the transport is
            // unhooked below.
            EndFunctionStandaloneDebug(restoreSlot10: true);

            // Cancel the staged-update version poll.
            _updateCheckLifetime.Cancel();
            DisposeMachineAccessSync();

            if (serial != null)
            {
                // Stop any reconnect loop on form close so the worker isn't left running
                // after the form is destroyed.
                serial.AutoReconnectEnabled = false;
                // Every serial event handler this form attached is detached, so the transport can
                // no longer call into the closing form.
                serial.OnHeartbeat -= OnHeartbeatGetSystemStatus;
                serial.OnCommandResult -= OnSerialCommandResult;
                serial.OnCommandFromMcu -= OnSerialCommandFromMcu;
                serial.OnConnected -= OnSerialConnected;
                serial.OnDisconnected -= OnSerialDisconnected;
                serial.OnError -= OnSerialError;
                serial.OnRunSafetyBlocked -= OnRunSafetyBlocked;
                serial.OnComLog -= Serial_OnComLog;
                // The port is closed only when this form owns the transport.
                if (_ownsSerialTransport)
                    serial.ClosePort();
            }
            global::CameraManager.Instance.Shutdown();
        }

        private void UserVisionControl_OnResetVision()
        {
            // Resets the last selected vision centre to the origin (0, 0).
            latestSelectedCvCenterX = 0;
            latestSelectedCvCenterY = 0;
        }
        #region ROI / PropertyGrid 联动逻辑

        private void InitRoiGrid()
        {
            // With AutoGenerateColumns off, the grid shows only the columns added below, each
            // bound to an item property by its DataPropertyName. Clearing the columns first keeps
            // repeated calls from duplicating them.
            dgvRoi.AutoGenerateColumns = false;
            dgvRoi.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
            dgvRoi.MultiSelect = false;
            dgvRoi.AllowUserToAddRows = false;
            dgvRoi.AllowUserToDeleteRows = false;
            dgvRoi.ReadOnly = false;              // 必须可编辑 (UserDeleting 事件需要)
            dgvRoi.EnableHeadersVisualStyles = false;
            dgvRoi.ColumnHeadersDefaultCellStyle.BackColor = Color.LightGray;
            dgvRoi.ColumnHeadersDefaultCellStyle.Font = new Font("微软雅黑", 8, FontStyle.Bold);
            // In Fill mode the FillWeight values set relative widths; for example, a weight of 80
            // is twice as wide as 40.
            dgvRoi.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
            dgvRoi.Columns.Clear();

            dgvRoi.Columns.Add(new DataGridViewTextBoxColumn()
            {
                Name = "colId",
                HeaderText = "No.",
                DataPropertyName = "Id",
                FillWeight = 40
            });

            dgvRoi.Columns.Add(new DataGridViewTextBoxColumn()
            {
                Name = "colName",
                HeaderText = "名称",
                DataPropertyName = "Name",
                FillWeight = 80
            });
            SyneRex.AppLocalization.ExcludeCellText(dgvRoi.Columns["colName"]!);

            dgvRoi.Columns.Add(new DataGridViewTextBoxColumn()
            {
                Name = "colX",
                HeaderText = "Vx",
                DataPropertyName = "X",
                FillWeight = 60
            });

            dgvRoi.Columns.Add(new DataGridViewTextBoxColumn()
            {
                Name = "colY",
                HeaderText = "Vy",
                DataPropertyName = "Y",
                FillWeight = 60
            });
            dgvRoi.Columns.Add(new DataGridViewTextBoxColumn()
            {
                Name = "colWidth",
                HeaderText = "Vl",
                DataPropertyName = "Width",
                FillWeight = 80
            });

            dgvRoi.Columns.Add(new DataGridViewTextBoxColumn()
            {
                Name = "colHeight",
                HeaderText = "Vh",
                DataPropertyName = "Height",
                FillWeight = 80
            });
            // 添加机器坐标列 Mx My
            dgvRoi.Columns.Add(new DataGridViewTextBoxColumn()
            {
                Name = "colMx",
                HeaderText = "机器x",
                DataPropertyName = "Mx",
                FillWeight = 80,
                DefaultCellStyle = new DataGridViewCellStyle
                {
                    Format = "F0",                // 0 小数位
                    Alignment = DataGridViewContentAlignment.MiddleRight
                }
            });

            dgvRoi.Columns.Add(new DataGridViewTextBoxColumn()
            {
                Name = "colMy",
                HeaderText = "机器y",
                DataPropertyName = "My",
                FillWeight = 80,
                DefaultCellStyle = new DataGridViewCellStyle
                {
                    Format = "F0",                // 0 小数位
                    Alignment = DataGridViewContentAlignment.MiddleRight
                }
            });

        }

        private void InitPropertyGridRoiRule()
        {
            // Sets the property grid to fill its container, show the help pane, hide the toolbar
            // and sort by category.
            pgRoiRule.Dock = DockStyle.Fill;
            pgRoiRule.HelpVisible = true;
            pgRoiRule.ToolbarVisible = false;
            pgRoiRule.PropertySort = PropertySort.Categorized;
        }

        private void ShowRoiRuleInPropertyGrid(VisionROIDefine? roi)
        {
            // The grid edits the ROI's Rule object, not the ROI itself. A null ROI clears the
            // selection.
            if (roi == null)
            {
                pgRoiRule.SelectedObject = null;
                return;
            }

            pgRoiRule.SelectedObject = roi.Rule;
            pgRoiRule.Refresh();
        }

        private void SelectRoiInGrid(int roiId)
        {
            // Finds the row whose bound ROI has this Id by a linear scan. A negative Id, an empty
            // grid or an Id that matches no row leaves the selection unchanged.
            if (roiId < 0 || dgvRoi.Rows.Count == 0) return;

            for (int rowIndex = 0; rowIndex < dgvRoi.Rows.Count; rowIndex++)
            {
                var roi = dgvRoi.Rows[rowIndex].DataBoundItem as VisionROIDefine;
                if (roi != null && roi.Id == roiId)
                {
                    // The binding source position, row selection, current cell and property grid
                    // are all moved to the match, so later reads of bsRoi.Current return this ROI.
                    bsRoi.Position = rowIndex;
                    dgvRoi.ClearSelection();
                    dgvRoi.Rows[rowIndex].Selected = true;
                    if (dgvRoi.Columns.Count > 0)
                        dgvRoi.CurrentCell = dgvRoi.Rows[rowIndex].Cells[0];

                    ShowRoiRuleInPropertyGrid(roi);
                    return;
                }
            }
        }

        private void InitRoiBinding()
        {
            // The grid is bound through bsRoi rather than to roiList directly, so the selection
            // handler can read the current item from the binding source.
            bsRoi.DataSource = roiList;
            dgvRoi.DataSource = bsRoi;
            // Removing the handler before adding it keeps exactly one subscription when binding is
            // initialised again.
            dgvRoi.SelectionChanged -= dgvRoi_SelectionChanged;
            dgvRoi.SelectionChanged += dgvRoi_SelectionChanged;
        }

        private void dgvRoi_SelectionChanged(object? sender, EventArgs e)
        {
            // Reads the binding source's current item rather than the grid's selected rows. When
            // there is no current ROI, the property grid is cleared.
            var roi = bsRoi.Current as VisionROIDefine;
            if (roi != null)
            {
                ShowRoiRuleInPropertyGrid(roi);
                return;
            }
            ShowRoiRuleInPropertyGrid(null);
        }
        #endregion
    }
}
