/*
 * Wires the form's named buttons to handler actions through one shared click dispatcher, and runs
 * the serial-driven work behind several of them. The dispatcher checks configuration rights, port
 * ownership and the serial link before it runs a handler. Serial events are marshalled onto the UI
 * thread and routed by command id to handlers for reset, homing, precision tests, configuration
 * reads and ROI offset requests. The handlers include camera calibration from captured circle-grid
 * frames, three affine-matrix computations chosen by the selected tab, and moves to a selected
 * ROI. Homing shares the _homeCommandInFlight and _homeCommandStartedUtc state with the serial
 * result handler.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace SyneRex
{
public partial class MainForm : Form
{
/// <summary>
/// Every bound button uses this single handler and looks its action up by control name in
/// buttonClickHandlers. The guards run in a set order: configuration protection, then ownership of
/// configuration mode for start buttons, then the serial link. Only after all three pass does the
/// action run. Exceptions from the action become a status line and a message box, so one failing
/// action does not crash the form.
/// </summary>
private void Button_Click(object sender, EventArgs e) {
	ButtonBase btn = sender as ButtonBase;
	if ((object)btn != null && buttonClickHandlers.TryGetValue(((Control)btn).Name, out Action value)) {
		if (IsConfigurationProtectedButton(((Control)btn).Name) && !CanEditConfigurationData()) {
			SetStatus("必须取得机器配置权，或在整机模板窗口中编辑数据");
			AppMessageBox.Show(this, "必须连接 MCU 并进入配置调试模式，或者打开整机模板，才能修改、加载或保存编辑数据。", "配置调试模式保护", MessageBoxButtons.OK, MessageBoxIcon.Warning);
			return;
		}

		if (_mcuSystemMode == SYSTEM_MODE.CONFIG_DEBUG && !HostOwnsConfigurationMode() && IsMachineStartButton(((Control)btn).Name)) {
			SetStatus("配置权属于其他 UART 端口，当前端口不能执行运动操作");
			AppMessageBox.Show(this, "配置权属于其他 UART 端口，当前端口不能启动机器或执行运动操作。", "配置调试模式保护", MessageBoxButtons.OK, MessageBoxIcon.Warning);
			return;
		}

		if (RequiresSerialConnection(((Control)btn).Name) && !EnsureSerialConnected()) {
			return;
		}
		try {
			value();
			return;
		}
		catch (Exception ex) {
			SetStatus("Button action failed: " + ((Control)btn).Name);
			AppMessageBox.Show("按钮 " + ((Control)btn).Name + " 执行异常:\r\n" + ex.Message, "Button Handler Error", MessageBoxButtons.OK, MessageBoxIcon.Hand);
			return;
		}
	}
	// Reached when the sender is not a ButtonBase or its name has no registered action; the
	// null-conditional keeps a null sender from throwing here.
	AppMessageBox.Show("Error: The button '" + ((Control)btn)?.Name + "' either doesn't exist or has no corresponding handler function.", "Button Handler Error", MessageBoxButtons.OK, MessageBoxIcon.Hand);
}

/// <summary>
/// Finds the control by name in the form first, then in the operation panel form, then in the task
/// editor window, and takes the first match. It throws when nothing is found or the match is not a
/// ButtonBase. Registering the same name again replaces the stored action.
/// </summary>
private void AddButton(string buttonName, Action buttonAction, string buttonText)
{
	if (string.IsNullOrWhiteSpace(buttonName))
	{
		throw new ArgumentException("buttonName is empty.");
	}
	if (buttonAction == null)
	{
		throw new ArgumentNullException("buttonAction");
	}

	Control[] array = base.Controls.Find(buttonName, searchAllChildren: true);
	if ((array == null || array.Length == 0) && _operationPanelForm != null)
	{
		array = ((Control)_operationPanelForm).Controls.Find(buttonName, searchAllChildren: true);
	}
	if ((array == null || array.Length == 0) && _taskEditorWindow != null)
	{
		array = ((Control)_taskEditorWindow).Controls.Find(buttonName, searchAllChildren: true);
	}
	if (array == null || array.Length == 0)
	{
		throw new InvalidOperationException("Error: Button '" + buttonName + "' does not exist.");
	}
	ButtonBase button = array[0] as ButtonBase;
	if ((object)button == null)
	{
		throw new InvalidOperationException("Error: Control '" + buttonName + "' is not a button control.");
	}
	// The Click -= before += below keeps exactly one Button_Click subscription, so repeated
	// registration never fires the dispatcher twice.
	if (buttonClickHandlers.ContainsKey(buttonName))
	{
		buttonClickHandlers[buttonName] = buttonAction;
	}
	else
	{
		buttonClickHandlers.Add(buttonName, buttonAction);
	}
	((Control)button).Click -= Button_Click;
	((Control)button).Click += Button_Click;
}

/// <summary>
/// Any exception thrown by AddButton propagates out and stops the bindings that follow it.
/// </summary>
public void BindMyButtons()
{
	AddButton("btnAddVxy", btnAddVxyClick, "添加视觉坐标");
	AddButton("btnAddMxy", btnAddMxyClick, "添加机器坐标");
	AddButton("btnCalAffineMatrix", btnCalAffineMatrixClick, "计算矩阵");
	AddButton("btnTestMatrix", btnTestMatrixClick, "测试矩阵");
	AddButton("btnClearMatrixToZero", btnClearMatrixToZeroClick, "测试矩阵");
	AddButton("btnSaveAffineToFile", btnSaveAffineToFileClick, "保存矩阵数据");
	AddButton("btnLoadAffineFromFile", btnLoadAffineFromFileClick, "加载矩阵数据");
	AddButton("btnSaveAffineToFile", btnSaveAffineToFileClick, "保存矩阵数据");
	AddButton("btnLoadAffineFromFile", btnLoadAffineFromFileClick, "加载矩阵数据");
	AddButton("btnCalibRun", CalibRun, "Calib Run");
	AddButton("btnCalibGrab", CalibGrab, "閲囬泦鍥惧儚");
	AddButton("btnCalibClear", CalibClear, "Clear");
	AddButton("btnAddRoi", btnAddRoiClick, "添加ROI");
	AddButton("btnDeleteRoi", btnDeleteRoiClick, "删除ROI");
	AddButton("btnSaveRoiToFile", btnSaveRoiToFileClick, "保存ROI");
	AddButton("btnLoadRoiFromFile", btnLoadRoiFromFileClick, "加载ROI");
	AddButton("btnEvaluateRoi", btnEvaluateRoiClick, "评估ROI");
	AddButton("button7", btnSetCurrentSelectionToSelectedRoiClick, "设置为当前ROI");
	AddButton("btnRunToSelectedRoi", btnRunToSelectedRoiClick, "定位到当前ROI");
	AddButton("btnProgramAddSelectedOp", btnProgramAddSelectedOpClick, "追加");
	AddButton("btnProgramSeqInsert", btnProgramSeqInsertClick, "插入");
	AddButton("btnProgramSeqDelete", btnProgramSeqDeleteClick, "删除");
	AddButton("btnProgramSeqUp", btnProgramSeqUpClick, "上移");
	AddButton("btnProgramSeqDown", btnProgramSeqDownClick, "下移");
	AddButton("btnProgramPointAdd", btnProgramPointAddClick, "新增");
	AddButton("btnProgramPointInsert", btnProgramPointInsertClick, "插入");
	AddButton("btnProgramPointDelete", btnProgramPointDeleteClick, "删除");
	AddButton("btnProgramPointSelectAll", btnProgramPointCopyClick, "复制");
	AddButton("btnProgramPointReadFromMcu", btnProgramPointReadFromMcuClick, "从MCU读取");
	AddButton("btnProgramPointDownloadToMcu", btnProgramPointDownloadToMcuClick, "保存并下载");
	AddButton("btnProgramPointLoadFromLocal", btnProgramPointLoadFromLocalClick, "加载点阵模板");
	AddButton("btnProgramReadFromMcu", btnProgramReadFromMcuClick, "从MCU读取");
	AddButton("btnProgramDownloadToMcu", btnProgramDownloadToMcuClick, "保存并下载");
	AddButton("btnProgramReadAllFromMcu", btnProgramReadAllFromMcuClick, "从MCU读取");
	AddButton("btnProgramUsageStatFromMcu", btnProgramUsageStatFromMcuClick, T("Control.btnProgramUsageStatFromMcu.Text"));
	AddButton("btnClearSystemMonitorStats", btnClearSystemMonitorStatsClick, T("Control.btnClearSystemMonitorStats.Text"));
	AddButton("btnGlobalVariablesRead", btnGlobalVariablesReadClick, "读取");
	AddButton("btnGlobalVariableWrite", btnGlobalVariableWriteClick, "写入选中");
	AddButton("btnGlobalVariablesClear", btnGlobalVariablesClearClick, "全部清零");
	AddButton("btnProgramSaveToFile", btnProgramSaveToFileClick, "保存并下载");
	AddButton("btnProgramSaveSlotToLocal", btnProgramSaveSlotToLocalClick, "保存数据库草稿");
	AddButton("btnProgramLoadSlotFromLocal", btnProgramLoadSlotFromLocalClick, "查看数据库程序");
	AddButton("btnProgramGeneratePointMatrix", btnProgramGeneratePointMatrixClick, "生成点阵");
	AddButton("btnProgramApplyOffsetPlus", btnProgramApplyOffsetPlusClick, "应用+");
	AddButton("btnProgramApplyOffsetMinus", btnProgramApplyOffsetMinusClick, "应用-");
	AddButton("btnProgramSetCurrentPoint", btnProgramSetCurrentPointClick, "设为当前点");
	AddButton("btnProgramMoveToSelectedPoint", btnProgramMoveToSelectedPointClick, "移动到选中点");
	AddButton("btnProgramRunSingle", btnProgramRunSingleClick, "运行/暂停");
    AddButton("btnProgramRunStopPrimary", btnProgramRunStopPrimaryClick, "停机");
    AddButton("btnTaskPageMultiAxisReset", btnPhysicalMultiAxisResetClick, "多轴复位");
    AddButton("btnTaskPageSystemReset", btnSystemResetClick, "系统复位");
    BindOperationPanelButtons();
    AddButton("btnProgramRunSingleStep", btnProgramRunSingleStepClick, "单步运行");
    BindInstructionTestButtons();
}

/// <summary>
/// Binds the operation panel's run, pause, stop, reset and counter buttons through the same
/// dispatcher, then attaches the two-state button events.
/// </summary>
private void BindOperationPanelButtons()
{
    AddButton("btnOperationSingleRun", btnPhysicalSingleRunClick, "单次运行");
    AddButton("btnOperationRun", btnPhysicalRunClick, "连续运行");
    AddButton("btnOperationResume", btnPhysicalResumeClick, "继续运行");
    AddButton("btnOperationPause", btnSystemPauseClick, "暂停");
    AddButton("btnOperationStop", btnSystemStopClick, "停机");
    AddButton("btnOperationSystemReset", btnSystemResetClick, "复位");
    AddButton("btnOperationSystemReinitialize", btnSystemReinitializeClick, "系统初始化");
    AddButton("btnOperationResetCount", btnTaskPageResetCountClick, "计数清零");
    AddButton("btnOperationRunPauseResume", btnPhysicalRunPauseResumeClick, "连续运行/暂停/继续");
    AddButton("btnOperationPauseResume", btnPhysicalPauseResumeClick, "暂停/继续");
    BindPhysicalTwoStateButtonEvents();
}

/// <summary>
/// Each handler is removed before it is added, so calling this more than once, as
/// AutoSelectSerialPort does, leaves one subscription per event. It does nothing while serial is
/// null.
/// </summary>
private void RegisterSerialRuntimeEvents()
{
    if (serial == null) return;
    serial.OnHeartbeat -= OnHeartbeatGetSystemStatus;
    serial.OnHeartbeat += OnHeartbeatGetSystemStatus;
    serial.OnCommandResult -= OnSerialCommandResult;
    serial.OnCommandResult += OnSerialCommandResult;
    serial.OnCommandFromMcu -= OnSerialCommandFromMcu;
    serial.OnCommandFromMcu += OnSerialCommandFromMcu;
    serial.OnConnected -= OnSerialConnected;
    serial.OnConnected += OnSerialConnected;
    serial.OnDisconnected -= OnSerialDisconnected;
    serial.OnDisconnected += OnSerialDisconnected;
    serial.OnError -= OnSerialError;
    serial.OnError += OnSerialError;
    serial.OnRunSafetyBlocked -= OnRunSafetyBlocked;
    serial.OnRunSafetyBlocked += OnRunSafetyBlocked;
    serial.OnComLog -= Serial_OnComLog;
    serial.OnComLog += Serial_OnComLog;
}

private void ResetHomeCommandState()
{
    _homeCommandInFlight = false;
    _homeCommandStartedUtc = DateTime.MinValue;
}

/// <summary>
/// The in-flight flag counts as stale when the port is closed or disconnected, when no start time
/// was recorded, or when more than 35000 ms (35 s) have passed since the start. In any of these
/// cases the home command can be reissued.
/// </summary>
private bool IsHomeCommandStateStale()
{
    if (!_homeCommandInFlight)
    {
        return false;
    }

    if (serial == null || !serial.IsConnected || !serial.IsPortOpen)
    {
        return true;
    }

    if (_homeCommandStartedUtc == DateTime.MinValue)
    {
        return true;
    }

    return (DateTime.UtcNow - _homeCommandStartedUtc) > TimeSpan.FromMilliseconds(35000L);
}

/// <summary>
/// Runs on the serial thread first. It re-posts itself through BeginInvoke so that the UI work
/// below runs on the form's thread.
/// </summary>
private void OnSerialCommandResult(byte cmd, RESULT_STATUS result, byte[] payload)
{
    // The precision timer stops before the disposal check, so it stops even when the form is
    // closing.
    if (cmd == (byte)CMD_ID_LONG.TEST_PRECISION)
    {
        StopTestPrecisionTiming();
    }

    if (base.IsDisposed || base.Disposing)
    {
        return;
    }

    if (base.InvokeRequired)
    {
        base.BeginInvoke((Action)delegate
        {
            OnSerialCommandResult(cmd, result, payload);
        });
        return;
    }
    if (cmd == (byte)CMD_ID_LONG.SYSTEM_RESET)
    {
        ApplySystemResetCommandResult(result);
    }
    else if (cmd == (byte)CMD_ID_LONG.HOME)
    {
        // Clears the flag that RunHomeCommandAsync set, which makes a homing result from the MCU
        // end the in-flight state.
        ResetHomeCommandState();
        SetStatus((result == RESULT_STATUS.OK) ? "Home completed" : ("Home failed: " + result));
    }
    else if (cmd == (byte)CMD_ID_LONG.TEST_PRECISION)
    {
        HandleTestPrecisionResult(result, payload);
    }
    else if (cmd == (byte)CMD_ID_LONG.CONFIG_READ)
    {
        if (result != RESULT_STATUS.OK)
        {
            return;
        }
        if (payload == null || payload.Length == 0)
        {
            return;
        }
        // A payload whose first byte is 15 and whose length is exactly 2 is ignored. Other
        // payloads starting with 15 fall through to the range test below.
        if (payload[0] == 15 && payload.Length == 2)
        {
            return;
        }
        // Only first bytes 6–7, 9–13 or 15 go to the motor speed parser; any other read result is
        // ignored here.
        if (((uint)payload[0] >= 6u && (uint)payload[0] <= 7u) || ((uint)payload[0] >= 9u && (uint)payload[0] <= 13u) || payload[0] == 15)
        {
            if (!TryApplyMotorSpeedConfigPayload(payload))
            {
                SetStatus("运动系统参数读取失败: 返回数据无效");
                // The failure fallback that reveals the settings tabs is skipped while
                // _workspaceCaptureConfig is set.
                if (!_workspaceCaptureConfig)
                    ShowAllSystemModeSettingsTabsAfterMcuReadFailure();
            }
        }
    }
}

/// <summary>
/// Uses the same thread-marshalling pattern as OnSerialCommandResult, but for commands the MCU
/// starts, which carry no result status.
/// </summary>
private void OnSerialCommandFromMcu(byte cmd, byte[] payload)
{
    if (cmd == (byte)CMD_ID_LONG.TEST_PRECISION)
    {
        StopTestPrecisionTiming();
    }

    if (base.IsDisposed || base.Disposing)
    {
        return;
    }

    if (base.InvokeRequired)
    {
        base.BeginInvoke((Action)delegate
        {
            OnSerialCommandFromMcu(cmd, payload);
        });
        return;
    }
    if (cmd == (byte)CMD_ID_LONG.SYSTEM_RESET_STARTED)
    {
        // The reset handling task is started and discarded without being awaited, so this handler
        // returns at once.
        _ = HandleMcuSystemResetStartedAsync();
        return;
    }
    if (cmd == (byte)CMD_ID_LONG.ROI_OFFSET_REQUEST)
    {
        HandleRoiOffsetRequestFromMcu(payload);
    }
    else if (cmd == (byte)CMD_ID_LONG.TEST_PRECISION)
    {
        HandleTestPrecisionResultFromMcu(payload);
    }
}

/// <summary>
/// When the payload parses, an OK result shows the formatted text alone and any other result
/// prefixes it with a failure label. When the payload does not parse, a translated fallback naming
/// the status is shown instead.
/// </summary>
private void HandleTestPrecisionResult(RESULT_STATUS result, byte[] payload)
{
    if (TryFormatTestPrecisionResult(payload, out string resultText))
    {
        string displayText = result == RESULT_STATUS.OK ? resultText : LocalText("回零重复定位测试失败: ", "Test failed: ") + resultText;
        SetTestPrecisionResultStatus(displayText);
        SetStatus(LocalText("测试结果", "Test Results"));
        return;
    }

    string fallback = result == RESULT_STATUS.OK
        ? "回零重复定位测试完成，但返回数据无效"
        : $"回零重复定位测试失败: {result}";
    SetTestPrecisionResultStatus(AppLocalization.Translate(fallback));
    SetStatus(LocalText("测试结果", "Test Results"));
}

private void HandleTestPrecisionResultFromMcu(byte[] payload)
{
    string resultText = TryFormatTestPrecisionResult(payload, out string parsedText)
        ? parsedText
        : "回零重复定位测试结果无效";
    SetTestPrecisionResultStatus(AppLocalization.Translate(resultText));
    SetStatus(LocalText("测试结果", "Test Results"));
}

/// <summary>
/// Joins four bytes most-significant first. For example, 0x00,0x00,0x01,0x02 gives 258. Because b0
/// &lt;&lt; 24 lands in the sign bit, 0xFF,0xFF,0xFF,0xFE gives -2.
/// </summary>
private static int ParseInt32Be(byte b0, byte b1, byte b2, byte b3)
{
    return (b0 << 24) | (b1 << 16) | (b2 << 8) | b3;
}

private bool RequiresSerialConnection(string buttonName)
{
    return !string.IsNullOrWhiteSpace(buttonName) && SerialConnectionRequiredButtons.Contains(buttonName);
}

/// <summary>
/// Requires that the port be open and the link be connected; otherwise it reports the problem on
/// the status line and returns false without trying to connect.
/// </summary>
private bool EnsureSerialConnected()
{
	if (serial != null && serial.IsPortOpen && serial.IsConnected)
	{
		return true;
	}
	SetStatus("Device not connected, please connect the machine first");
	return false;
}

/// <summary>
/// Draws a checkerboard of 11×8 squares, each 240 px, on a white 3000×2000 image. The grid spans
/// 2640×1920, so the margins are (3000−2640)/2 = 180 px and (2000−1920)/2 = 40 px.
/// </summary>
private void JpgGen(object sender, EventArgs e)
{
	try
	{
		int width = 3000;
		int height = 2000;
		int cols = 11;
		int rows = 8;
		int block = 240;
		OpenCvSharp.Mat img = new OpenCvSharp.Mat(height, width, OpenCvSharp.MatType.CV_8UC3, OpenCvSharp.Scalar.White);
		int gridW = cols * block;
		int gridH = rows * block;
		int ox = (width - gridW) / 2;
		int oy = (height - gridH) / 2;
		for (int y = 0; y < rows; y++)
		{
			for (int x = 0; x < cols; x++)
			{
				// Squares where x+y is even are filled black, so the top-left square is black. A
				// thickness of -1 fills the rectangle.
				if (((x + y) % 2 == 0))
				{
					OpenCvSharp.Rect rect = new OpenCvSharp.Rect(ox + x * block, oy + y * block, block, block);
					OpenCvSharp.Cv2.Rectangle(img, rect, OpenCvSharp.Scalar.Black, -1, OpenCvSharp.LineTypes.Link8, 0);
				}
			}
		}
		// This is a relative path, so the file lands in the process working directory.
		string path = "calibration_3000x2000.jpg";
		OpenCvSharp.Cv2.ImWrite(path, img);
		AppMessageBox.Show("生成成功:\n" + path);
	}
	catch (Exception ex)
	{
		AppMessageBox.Show("生成失败: " + ex.Message);
	}
}

/// <summary>
/// Stores one grabbed frame in the next calibImgs slot and shows it in the matching picture box,
/// then advances calibIdx.
/// </summary>
private void CalibGrab()
{
	if (UserVisionControl == null)
	{
		AppMessageBox.Show("VisionControl 未初始化");
		return;
	}
	if (calibIdx >= calibImgs.Length)
	{
		AppMessageBox.Show("Already captured 16 images");
		return;
	}
	OpenCvSharp.Mat frame = UserVisionControl.GrabOneFrame();
	if (frame == null || frame.Empty())
	{
		AppMessageBox.Show("抓图失败");
		return;
	}
	calibImgs[calibIdx]?.Dispose();
	// The stored Mat is a clone, independent of the grabbed frame; the Mat that was in the slot is
	// disposed first.
	calibImgs[calibIdx] = frame.Clone();
	PictureBox[] array = GetCalibPictureBoxes();
	if (array != null && calibIdx < array.Length)
	{
		if (array[calibIdx].Image != null)
		{
			// The old bitmap is detached from the box before it is disposed, so the box never
			// paints a disposed image.
			Image image = array[calibIdx].Image;
			array[calibIdx].Image = null;
			image.Dispose();
		}
		array[calibIdx].Image = MatToBitmapSafe(frame);
		array[calibIdx].SizeMode = PictureBoxSizeMode.Zoom;
	}
	calibIdx++;
	SetStatus($"标定拍照 {calibIdx}/16");
}

/// <summary>
/// Detects a circle grid in each of the first calibIdx images, builds matching planar object
/// points, then runs OpenCV camera calibration into cameraMatrix and distCoeffs.
/// </summary>
private void CalibRun()
{
	if (calibIdx < 3)
	{
		AppMessageBox.Show("Need at least 3 images");
		return;
	}
	if (!int.TryParse(txtCalibRows.Text, out var rows) || !int.TryParse(txtCalibCols.Text, out var cols) || !float.TryParse(txtCalibSize.Text, out var size))
	{
		AppMessageBox.Show("标定参数错误");
		return;
	}
	// The OpenCV pattern size is given as (columns, rows).
	OpenCvSharp.Size patternSize = new OpenCvSharp.Size(cols, rows);
	objPtsList.Clear();
	imgPtsList.Clear();
	for (int i = 0; i < calibIdx; i++)
	{
		OpenCvSharp.Mat src = calibImgs[i];
		if (src != null && !src.Empty())
		{
			OpenCvSharp.Mat gray = ((src.Channels() == 3) ? src.CvtColor(OpenCvSharp.ColorConversionCodes.BGR2GRAY) : src.Clone());
			// The first image whose grid is not found stops the run and leaves objPtsList and
			// imgPtsList partly filled.
			if (!OpenCvSharp.Cv2.FindCirclesGrid(gray, patternSize, out OpenCvSharp.Point2f[] points))
			{
				AppMessageBox.Show($"{i + 1} detect failed");
				return;
			}
			OpenCvSharp.Mat imagePoints = new OpenCvSharp.Mat(points.Length, 1, OpenCvSharp.MatType.CV_32FC2);
			imagePoints.SetArray(points);
			imgPtsList.Add(imagePoints);
			OpenCvSharp.Point3f[] array = new OpenCvSharp.Point3f[rows * cols];
			for (int j = 0; j < rows; j++)
			{
				for (int k = 0; k < cols; k++)
				{
					// Point k in row j is placed at (k·size, j·size, 0). For example, with size 10
					// and 3 columns, index 4 is (10, 10, 0).
					array[j * cols + k] = new OpenCvSharp.Point3f((float)k * size, (float)j * size, 0f);
				}
			}
			OpenCvSharp.Mat objectPoints = new OpenCvSharp.Mat(array.Length, 1, OpenCvSharp.MatType.CV_32FC3);
			objectPoints.SetArray(array);
			objPtsList.Add(objectPoints);
		}
	}
	try
	{
		cameraMatrix = new OpenCvSharp.Mat();
		distCoeffs = new OpenCvSharp.Mat();
		OpenCvSharp.Mat[] rvecs;
		OpenCvSharp.Mat[] tvecs;
		// The image size comes from the first slot, and the RMS reprojection error is shown to six
		// decimals.
		double rmsError = OpenCvSharp.Cv2.CalibrateCamera(objPtsList, imgPtsList, calibImgs[0].Size(), cameraMatrix, distCoeffs, out rvecs, out tvecs);
		SetStatus($"标定完成 误差={rmsError:F6}");
	}
	catch (Exception ex)
	{
		AppMessageBox.Show("标定失败: " + ex.Message);
	}
}

/// <summary>
/// Disposes every stored frame and picture-box bitmap and resets calibIdx, so the next grab fills
/// slot 0.
/// </summary>
private void CalibClear()
{
	for (int i = 0; i < calibImgs.Length; i++)
	{
		if (calibImgs[i] != null)
		{
			calibImgs[i].Dispose();
			calibImgs[i] = null;
		}
	}
	PictureBox[] array = GetCalibPictureBoxes();
	if (array != null)
	{
		for (int j = 0; j < array.Length; j++)
		{
			if (array[j].Image != null)
			{
				System.Drawing.Image image = array[j].Image;
				array[j].Image = null;
				image.Dispose();
			}
		}
	}
	calibIdx = 0;
	SetStatus("标定拍照 0/16");
}

/// <summary>
/// Creates the serial manager and binds its events only the first time, then turns on
/// auto-reconnect and tries to connect within CMD_TIMEOUT_MS. If a link is already connected, it
/// only refreshes the status.
/// </summary>
private void AutoSelectSerialPort()
{
	if (serial != null && serial.IsConnected)
	{
		SetStatus("Machine already connected");
		UpdateMachineConnectionStatus(true, null);
		return;
	}
	if (serial == null)
	{
		serial = new SerialPortManager(0, "TestMachine");
		BindJogControlsToSerial();
		RegisterSerialRuntimeEvents();
	}
	UpdateMachineConnectionStatus(false);
	SetStatus("正在自动连接机器串口...");
	serial.AutoReconnectEnabled = true;
	if (serial.AutoConnect(CMD_TIMEOUT_MS))
	{
		SetStatus("Machine connected");
		// Re-registering is harmless because RegisterSerialRuntimeEvents removes each handler
		// before adding it.
		RegisterSerialRuntimeEvents();
		BindJogControlsToSerial();
	}
	else
	{
		SetStatus("Device not found");
        UpdateMachineConnectionStatus(false);
        ReportMcuConnectionFailed(serial.LastSyncError);
    }
}

/// <summary>
/// Sets the in-flight flag and start time before homing starts; OnSerialCommandResult or this
/// method clears them.
/// </summary>
private async Task RunHomeCommandAsync()
{
    if (_systemReinitializeInFlight)
    {
        ReportSystemInitializeBlocked("系统初始化正在执行，请等待完成后再操作。");
        return;
    }

    if (serial == null)
	{
		SetStatus("Device not connected");
		return;
	}
	if (!serial.IsConnected)
	{
		SetStatus("Device not connected");
		return;
	}
	if (!CheckHomeTasksStopped())
	{
		return;
	}

	// A stale flag is cleared here so that a lost reply or a dropped link does not block homing
	// forever.
	if (_homeCommandInFlight && IsHomeCommandStateStale())
	{
		ResetHomeCommandState();
	}
	if (_homeCommandInFlight)
	{
		SetStatus("Home already running");
		return;
	}

	// The manager is captured in a local, so the background send keeps using the same instance
	// even if serial is replaced meanwhile.
	SerialPortManager serialManager = serial;
	_homeCommandInFlight = true;
	_homeCommandStartedUtc = DateTime.UtcNow;
	SetStatus("Home command running...");
	bool success;
	if (IsMultiAxisInterpolationMode())
	{
        // In multi-axis interpolation mode, HOME is sent synchronously on a thread-pool thread
        // with the longer homing timeout, which keeps the UI responsive.
        success = await Task.Run(() => serialManager.SendCommandSync((byte)CMD_ID_LONG.HOME, null, CMD_TIMEOUT_HOMING_MS));
		if (success)
		{
			ResetHomeCommandState();
			SetStatus("Home completed");
			return;
		}
	}
	else
	{
		if (!TryReadMotionSystemConfigInputs(out MainForm.MotionSystemConfigModel config, out string errorText))
		{
			SetStatus(errorText);
			success = false;
		}
		else
		{
			// Outside interpolation mode, homing runs the post-reset sequence with the motion
			// configuration just read from the inputs.
			await RunPostResetHomeSequenceAsync(config, false);
			success = true;
			ResetHomeCommandState();
			return;
		}
	}
	// Checks _homeCommandInFlight because a HOME result from the MCU may already have cleared it.
	if (!success && _homeCommandInFlight)
	{
		ResetHomeCommandState();
        SetStatus("Home command timeout or failed");
    }
}

/// <summary>
/// Reads machine coordinates Mx/My from the selected ROI row and sends a MOVE_TO command. The
/// payload is 9 bytes: a first byte of 15, then X and Y as big-endian Int32.
/// </summary>
private void btnRunToSelectedRoiClick()
{
	if (dgvRoi.CurrentRow == null)
	{
		AppMessageBox.Show("请先选择一个ROI");
		return;
	}
	object mxValue = dgvRoi.CurrentRow.Cells["colMx"].Value;
	object myValue = dgvRoi.CurrentRow.Cells["colMy"].Value;
	object roiId = dgvRoi.CurrentRow.Cells["colId"].Value;
	object roiName = dgvRoi.CurrentRow.Cells["colName"].Value;
	if (!double.TryParse(Convert.ToString(mxValue), out var mx) || !double.TryParse(Convert.ToString(myValue), out var my))
	{
		AppMessageBox.Show("ROI Mx/My is invalid.");
		return;
	}
	// Math.Round uses round-half-to-even, so 12.6 becomes 13 and 2.5 becomes 2.
	int x = (int)Math.Round(mx);
	int y = (int)Math.Round(my);
	byte[] payload = new byte[9];
	int offset = 0;
	payload[offset++] = 15;
	WriteInt32BE(payload, ref offset, x);
	WriteInt32BE(payload, ref offset, y);
	if (serial.SendCommandSync((byte)CMD_ID_LONG.MOVE_TO, payload, CMD_TIMEOUT_MS))
	{
		// A fresh image is captured only after the move succeeds. A failed send leaves the status
		// unchanged.
		if (UserVisionControl.CaptureForRoiUpdate())
		{
			SetStatus($"Move to ROI[{roiId}-{roiName}] + update image");
		}
		else
		{
			SetStatus($"Move to ROI[{roiId}-{roiName}] (capture failed)");
		}
	}
}

/// <summary>
/// Sets every cell of every real row, all columns included, to integer 0; the uncommitted new row
/// is skipped.
/// </summary>
private void btnClearMatrixToZeroClick()
{
	foreach (DataGridViewRow item in (IEnumerable)dgvMatrixPoints.Rows)
	{
		if (item.IsNewRow)
		{
			continue;
		}
		foreach (DataGridViewCell cell in item.Cells)
		{
			cell.Value = 0;
		}
	}
}

/// <summary>
/// Copies the latest selected vision centre into the Vx/Vy cells of the current matrix row. The row
/// must be a committed row.
/// </summary>
private void btnAddVxyClick()
{
	DataGridView grid = dgvMatrixPoints;
	if (grid.CurrentRow == null || grid.CurrentRow.IsNewRow)
	{
		AppMessageBox.Show("Please select a matrix row first.");
		return;
	}
	DataGridViewRow currentRow = grid.CurrentRow;
	currentRow.Cells["Vx"].Value = latestSelectedCvCenterX;
	currentRow.Cells["Vy"].Value = latestSelectedCvCenterY;
}

/// <summary>
/// Copies the current machine position into the Mx/My cells of the current matrix row.
/// </summary>
private void btnAddMxyClick()
{
	DataGridView grid = dgvMatrixPoints;
	if (grid.CurrentRow == null || grid.CurrentRow.IsNewRow)
	{
		AppMessageBox.Show("Please select a matrix row first.");
		return;
	}
	DataGridViewRow currentRow = grid.CurrentRow;
	currentRow.Cells["Mx"].Value = machinePos.X;
	currentRow.Cells["My"].Value = machinePos.Y;
}

/// <summary>
/// Reads every element as double, so the matrix must hold 64-bit floats. A 2×3 affine matrix
/// becomes two lists of three values, and an empty or null matrix gives null.
/// </summary>
private List<List<double>> MatToList(OpenCvSharp.Mat m)
{
	if (m == null || m.Empty())
	{
		return null;
	}
	List<List<double>> rows = new List<List<double>>();
	for (int i = 0; i < m.Rows; i++)
	{
		List<double> row = new List<double>();
		for (int j = 0; j < m.Cols; j++)
		{
			row.Add(m.At<double>(i, j));
		}
		rows.Add(row);
	}
	return rows;
}

/// <summary>
/// Chooses the computation by the selected tab's name; a tab with any other name does nothing.
/// </summary>
private void btnCalAffineMatrixClick()
{
	if (((Control)tabCalAffine.SelectedTab).Name == "tabpageV2W")
	{
		CalMatrixV2W();
	}
	if (((Control)tabCalAffine.SelectedTab).Name == "tabpageV2M")
	{
		CalMatrixV2M();
	}
	if (((Control)tabCalAffine.SelectedTab).Name == "tabpageW2M")
	{
		CalMatrixW2M();
	}
}

private void btnTestMatrixClick()
{
	if (((Control)tabCalAffine.SelectedTab).Name == "tabpageV2W")
	{
		TestMatrixV2W();
	}
	if (((Control)tabCalAffine.SelectedTab).Name == "tabpageV2M")
	{
		TestMatrixV2M();
	}
	if (((Control)tabCalAffine.SelectedTab).Name == "tabpageW2M")
	{
		TestMatrixW2M();
	}
}

/// <summary>
/// Stores the vision-to-W matrix in affineData, creating it if needed, and shows it on its label. A
/// null result from ComputeAffine leaves both unchanged.
/// </summary>
private void CalMatrixV2W()
{
	OpenCvSharp.Mat matrix = ComputeAffine(MatrixDir.MATRIX_V2W);
	if (matrix != null)
	{
		if (affineData == null)
		{
			affineData = new AffineData();
		}
		affineData.affineMatrixVtoW = MatToList(matrix);
		((Control)lblMatrixV2W).Text = MatrixToLabelString(affineData.affineMatrixVtoW);
	}
}

private void CalMatrixV2M()
{
	OpenCvSharp.Mat matrix = ComputeAffine(MatrixDir.MATRIX_V2M);
	if (matrix != null)
	{
		if (affineData == null)
		{
			affineData = new AffineData();
		}
		affineData.affineMatrixVtoM = MatToList(matrix);
		((Control)lblMatrixV2M).Text = MatrixToLabelString(affineData.affineMatrixVtoM);
	}
}

private void CalMatrixW2M()
{
	OpenCvSharp.Mat matrix = ComputeAffine(MatrixDir.MATRIX_W2M);
	if (matrix != null)
	{
		if (affineData == null)
		{
			affineData = new AffineData();
		}
		affineData.affineMatrixWtoM = MatToList(matrix);
		((Control)lblMatrixW2M).Text = MatrixToLabelString(affineData.affineMatrixWtoM);
	}
}

private void btnSaveAffineToFileClick()
{
	SaveAffineTemplate();
}

private void btnLoadAffineFromFileClick()
{
	LoadAffineTemplate();
}

/// <summary>
/// Replaces affineData with a fresh capture of the configuration before saving it to its database
/// section; any failure is reported in a message box.
/// </summary>
private void SaveAffineToDatabase()
{
	try
	{
		affineData = CaptureAffineConfiguration();
		SaveMachineConfiguration(AffineDatabaseSection, affineData);
		AppMessageBox.Show("矩阵已保存到数据库");
	}
	catch (Exception ex)
	{
		AppMessageBox.Show("保存失败: " + ex.Message);
	}
}
}
}
