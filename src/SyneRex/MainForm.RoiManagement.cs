/*
 * Manages the vision side of the main form: the affine calibration between vision, world and
 * machine coordinates, the list of ROI templates with their detection rules, and the ROI offset
 * exchange with the MCU. Affine and ROI settings move between the editable grids and the shared
 * affineData and roiList fields through capture and apply pairs, which copy values so that stored
 * and live data do not share lists, and both are saved in machine configuration sections. A new
 * ROI is built from the current vision selection and takes the lowest free offset id from 0 to 7.
 * Names are kept so the lowest id carries the PCB name and the rest are numbered material names.
 * When the MCU asks for an offset, the ROI with that id is imaged again and checked against its
 * rule, and its pixel offset is turned into pulses and sent back, with a zero offset reply when
 * vision is off or the check fails.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Drawing;
using System.Windows.Forms;
using SyneRex.Common;
using System.Drawing.Drawing2D;
using Microsoft.VisualBasic;

using System.Drawing.Imaging;
using OpenCvSharp;


namespace SyneRex
{
    public partial class MainForm
    {
        private void LoadAffineFromDatabase()
        {
            try
            {
                // A missing section leaves configuration null, and the current affine data and
                // grid are then kept as they are.
                TryLoadMachineConfiguration(AffineDatabaseSection, out AffineData configuration);
                if (configuration == null)
                {
                    return;
                }
                ApplyAffineConfiguration(configuration);
            }
            catch (Exception ex)
            {
                AppMessageBox.Show("加载失败: " + ex.Message);
            }
        }

        private AffineData CaptureAffineConfiguration()
        {
            // With no affine data yet, empty matrices are captured; the matrices come from memory,
            // and only the points come from the grid.
            AffineData current = affineData ?? new AffineData();
            AffineData configuration = new AffineData
            {
                affineMatrixVtoW = CloneAffineMatrix(current.affineMatrixVtoW),
                affineMatrixVtoM = CloneAffineMatrix(current.affineMatrixVtoM),
                affineMatrixWtoM = CloneAffineMatrix(current.affineMatrixWtoM),
                Points = new()
            };
            // Commits a cell still being edited so its value is included in the rows read below.
            dgvMatrixPoints.EndEdit();
            foreach (DataGridViewRow row in dgvMatrixPoints.Rows)
            {
                if (row.IsNewRow || row.Cells["Vx"].Value == null)
                    continue;
                configuration.Points.Add(new MatrixPointData
                {
                    Vx = Convert.ToDouble(row.Cells["Vx"].Value),
                    Vy = Convert.ToDouble(row.Cells["Vy"].Value),
                    Wx = Convert.ToDouble(row.Cells["Wx"].Value),
                    Wy = Convert.ToDouble(row.Cells["Wy"].Value),
                    Mx = Convert.ToDouble(row.Cells["Mx"].Value),
                    My = Convert.ToDouble(row.Cells["My"].Value)
                });
            }
            return configuration;
        }

        private void ApplyAffineConfiguration(AffineData configuration)
        {
            // Every matrix and point is copied, so later edits to the passed configuration do not
            // change the live affineData.
            affineData = new AffineData
            {
                affineMatrixVtoW = CloneAffineMatrix(configuration.affineMatrixVtoW),
                affineMatrixVtoM = CloneAffineMatrix(configuration.affineMatrixVtoM),
                affineMatrixWtoM = CloneAffineMatrix(configuration.affineMatrixWtoM),
                Points = configuration.Points?.Select(point => new MatrixPointData
                {
                    Vx = point.Vx,
                    Vy = point.Vy,
                    Wx = point.Wx,
                    Wy = point.Wy,
                    Mx = point.Mx,
                    My = point.My
                }).ToList() ?? new List<MatrixPointData>()
            };

            dgvMatrixPoints.Rows.Clear();
            foreach (var p in affineData.Points)
            {
                dgvMatrixPoints.Rows.Add(p.Vx, p.Vy, p.Wx, p.Wy, p.Mx, p.My);
            }

            // Row headers are numbered from 1, so the first point shows as "1".
            for (int i = 0; i < dgvMatrixPoints.Rows.Count; i++)
            {
                dgvMatrixPoints.Rows[i].HeaderCell.Value = (i + 1).ToString();
            }

            RefreshMatrixLabels();
        }

        /// <summary>
        /// Returns a new list for each row, so changing the copy never touches the source; a null
        /// matrix becomes empty, and null rows become empty rows.
        /// </summary>
        private static List<List<double>> CloneAffineMatrix(List<List<double>>? matrix)
        {
            if (matrix == null)
                return new List<List<double>>();

            return matrix
                .Select(row => row == null ? new List<double>() : row.ToList())
                .ToList();
        }

        /// <summary>
        /// 将仿射矩阵转换为显示用的字符串
        /// </summary>
        private string MatrixToLabelString(List<List<double>> m)
        {
            // Only the first two rows, three values each, are shown; for example 1.5 is printed as
            // "  1.5000" in an 8-wide field.
            if (m == null || m.Count < 2)
                return "";
            return $"{m[0][0],8:F4} {m[0][1],8:F4} {m[0][2],8:F4}\r\n" +
                   $"{m[1][0],8:F4} {m[1][1],8:F4} {m[1][2],8:F4}";
        }

        /// <summary>
        /// 刷新 UI 上显示的矩阵
        /// </summary>
        private void RefreshMatrixLabels()
        {
            // affineData must be non-null here; ApplyAffineConfiguration assigns it before calling
            // this.
            lblMatrixV2W.Text = MatrixToLabelString(affineData.affineMatrixVtoW);
            lblMatrixV2M.Text = MatrixToLabelString(affineData.affineMatrixVtoM);
            lblMatrixW2M.Text = MatrixToLabelString(affineData.affineMatrixWtoM);
        }

        private void TestMatrixV2W()
        {
            // NaN in either coordinate means no vision center has been selected, so there is
            // nothing to transform.
            if (double.IsNaN(latestSelectedCvCenterX) || double.IsNaN(latestSelectedCvCenterY))
            {
                AppMessageBox.Show("No valid vision coordinate");
                return;
            }
            var ret = AffineTransformV2W(latestSelectedCvCenterX, latestSelectedCvCenterY);
            lblTestV2W.Text = $"W_X:{ret.X:F4}  W_Y:{ret.Y:F4}";
        }

        private void TestMatrixV2M()
        {
            if (double.IsNaN(latestSelectedCvCenterX) || double.IsNaN(latestSelectedCvCenterY))
            {
                AppMessageBox.Show("No valid vision coordinate");
                return;
            }
            var ret = AffineTransformV2M(latestSelectedCvCenterX, latestSelectedCvCenterY);
            lblTestV2M.Text = $"M_X:{ret.X:F4}  M_Y:{ret.Y:F4}";
        }

        private void TestMatrixW2M()
        {
            string input = Interaction.InputBox("请输入World坐标（格式：X,Y）\n例如100.5,200.25", "输入World坐标", "0,0");
            // Cancelling the input box returns an empty string, so the test quietly ends.
            if (string.IsNullOrWhiteSpace(input))
                return;

            var val = input.Split(',');
            // Input must be exactly two numbers split by one comma, for example "100.5,200.25"
            // gives wx 100.5 and wy 200.25; a third part or text fails.
            if (val.Length != 2 || !double.TryParse(val[0], out double wx) || !double.TryParse(val[1], out double wy))
            {
                AppMessageBox.Show("输入格式错误，请输入：X,Y");
                return;
            }

            var ret = ApplyAffine(affineData.affineMatrixWtoM, wx, wy);
            lblTestW2M.Text = $"M_X:{ret.X:F4}  M_Y:{ret.Y:F4}";
        }

        private DetectRule BuildRuleByFeature(RoiFeature f)
        {
            DetectRule rule = new DetectRule();
            // An invalid or missing feature gives a rule with default settings and no limits set
            // here.
            if (f == null || !f.IsValid)
            {
                return rule;
            }

            // 当前阶段先做 shape + area + circularity + aspect 四项
            rule.EnableShapeMatch = true;
            rule.ExpectedShape = f.ShapeType;

            rule.EnableArea = true;
            // Area is floored at 1 so the range stays above zero: area 500 gives 450 to 550, and
            // area 0 gives 0.9 to 1.1.
            double area = Math.Max(1.0, f.Area);
            // Min and max are the measured value less and plus 10 %, so a later frame of the same
            // part still passes.
            rule.MinArea = area * 0.9;
            rule.MaxArea = area * 1.1;

            rule.EnableCircularity = true;
            // Only a lower circularity bound is set, 10 % under the measured value.
            rule.MinCircularity = Math.Max(0.0, f.Circularity * 0.9);

            rule.EnableAspectRatio = true;
            // Aspect is floored at 0.01 with the same 10 % band: aspect 2.0 gives 1.8 to 2.2.
            double aspect = Math.Max(0.01, f.Aspect);
            rule.MinAspect = aspect * 0.9;
            rule.MaxAspect = aspect * 1.1;

            // The measured center is kept as the reference point for the part.
            rule.StandardCenterX = f.Center.X;
            rule.StandardCenterY = f.Center.Y;

            return rule;
        }

        private string BuildNextRoiName()
        {
            // The PCB name is handed out first, until some ROI already carries one of the PCB
            // names.
            if (!roiList.Any(x => IsPcbRoiName(x.Name)))
                return ROI_NAME_PCB;

            // The next material number is one past the highest in use, so names prefix0 and
            // prefix2 give prefix3; with no material ROIs, DefaultIfEmpty(-1) gives 0.
            int nextIndex = roiList
                .Select(x => ParseMaterialRoiNameIndex(x.Name))
                .Where(i => i >= 0)
                .DefaultIfEmpty(-1)
                .Max() + 1;

            return $"{ROI_NAME_MATERIAL_PREFIX}{nextIndex}";
        }

        private static bool IsPcbRoiName(string? name)
        {
            if (string.IsNullOrWhiteSpace(name))
                return false;

            string normalized = name.Trim();
            // The comparison ignores case and surrounding spaces, so four spellings all count as
            // the PCB ROI.
            return normalized.Equals(ROI_NAME_PCB, StringComparison.OrdinalIgnoreCase)
                || normalized.Equals("PCBM", StringComparison.OrdinalIgnoreCase)
                || normalized.Equals("PCBMark", StringComparison.OrdinalIgnoreCase)
                || normalized.Equals("Mark", StringComparison.OrdinalIgnoreCase);
        }

        private static int ParseMaterialRoiNameIndex(string? name)
        {
            if (string.IsNullOrWhiteSpace(name))
                return -1;

            string normalized = name.Trim();
            // A bare prefix with no number counts as index 0; a suffix that is not an integer
            // returns -1 and is ignored by BuildNextRoiName.
            if (normalized.StartsWith(ROI_NAME_MATERIAL_PREFIX, StringComparison.OrdinalIgnoreCase))
            {
                string suffix = normalized[ROI_NAME_MATERIAL_PREFIX.Length..].Trim();
                if (suffix.Length == 0)
                    return 0;

                return int.TryParse(suffix, out int materialIndex) ? materialIndex : -1;
            }

            return -1;
        }

        private void NormalizeRoiNamingRules(bool updateUi = true)
        {
            if (roiList.Count == 0)
                return;

            // Sorting by Id gives the order of names; the list holds the same objects as roiList,
            // so renaming here renames the stored ROIs.
            var rois = roiList
                .OrderBy(x => x.Id)
                .ToList();

            bool changed = false;
            for (int i = 0; i < rois.Count; i++)
            {
                // Ids 0, 3 and 5 are renamed to the PCB name, prefix0 and prefix1; gaps in the ids
                // are not kept in the names.
                string expectedName = i == 0
                    ? ROI_NAME_PCB
                    : $"{ROI_NAME_MATERIAL_PREFIX}{i - 1}";

                // Names that differ from the expected name only in case are left alone and do not
                // count as a change.
                if (!string.Equals(rois[i].Name, expectedName, StringComparison.OrdinalIgnoreCase))
                {
                    rois[i].Name = expectedName;
                    changed = true;
                }
            }

            // With updateUi false the caller refreshes the bindings itself.
            if (!changed || !updateUi)
                return;

            bsRoi.ResetBindings(false);
            RefreshRoiComboColumns();
            SetStatus("ROI names normalized: PCBROI + MROIx");
        }

        private void btnAddRoiClick()
        {
            if (!UserVisionControl.TryGetCurrentRoiResult(out Rectangle roiRect, out RoiFeature feature, out string message))
            {
                AppMessageBox.Show(
                    message,
                    "Add ROI",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Warning);
                return;
            }

            var rule = BuildRuleByFeature(feature); // 规则基于当前选区feature生成（shape/area/circularity等）
            // M坐标：添加时的机台坐标
            double roiMX = machinePos.X;
            double roiMY = machinePos.Y;

            // 分配未占用的Id(0-7)
            var usedIds = roiList
                .Where(roi => roi.Id >= 0 && roi.Id <= ROI_MAX_INDEX)
                .Select(roi => roi.Id)
                .ToHashSet();

            int assignedId = -1;
            // Tries ids 0 through 7 in order and takes the lowest free one, so after deleting id 2
            // the next ROI gets 2 again.
            for (int id = 0; id < 8; id++)
            {
                if (!usedIds.Contains(id))
                {
                    assignedId = id;
                    break;
                }
            }

            if (assignedId < 0)
            {
                AppMessageBox.Show($"Offset ID 0-{ROI_MAX_INDEX} are all in use.", "Add ROI", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            string roiName = BuildNextRoiName();
            var roi = new VisionROIDefine
            {
                Id = assignedId, // 分配的0-7号位Offset ID
                Name = roiName,
                X = roiRect.X,
                Y = roiRect.Y,
                Width = roiRect.Width,
                Height = roiRect.Height,
                Mx = roiMX,  // M坐标：机台坐标
                My = roiMY,
                Rule = rule,
                Feature = feature
            };

            roiList.Add(roi);
            bsRoi.ResetBindings(false);

            // 选中最后新增的 ROI
            int newRowIndex = roiList.Count - 1;
            // The new ROI is last in roiList, so its row is expected to be last in the bound grid;
            // the check avoids an index past the rows shown.
            if (newRowIndex >= 0 && newRowIndex < dgvRoi.Rows.Count)
            {
                dgvRoi.ClearSelection();
                dgvRoi.Rows[newRowIndex].Selected = true;
                dgvRoi.CurrentCell = dgvRoi.Rows[newRowIndex].Cells[0];
            }

            // Shows the new rule in the property grid so it can be tuned at once.
            pgRoiRule.SelectedObject = roi.Rule;
            pgRoiRule.Refresh();

            bsRoi.ResetBindings(false);
            RefreshRoiComboColumns();
        }

        private void btnDeleteRoiClick()
        {
            VisionROIDefine roi = dgvRoi.CurrentRow?.DataBoundItem as VisionROIDefine;

            if (roi == null)
            {
                AppMessageBox.Show("请先选择要删除的ROI");
                return;
            }

            if (AppMessageBox.Show("确定删除 " + roi.Name + " 吗？", "删除ROI", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
                return;

            roiList.Remove(roi);
            bsRoi.ResetBindings(false);

            // After deleting, the first row is selected, or the property grid is cleared when no
            // ROI is left.
            if (roiList.Count > 0)
            {
                dgvRoi.ClearSelection();
                dgvRoi.Rows[0].Selected = true;
                dgvRoi.CurrentCell = dgvRoi.Rows[0].Cells[0];
                pgRoiRule.SelectedObject = roiList[0].Rule;
            }
            else
            {
                pgRoiRule.SelectedObject = null;
            }

            pgRoiRule.Refresh();
        }

        private void btnSaveRoiToFileClick()
        {
            SaveRoiTemplate();
        }

        private void btnLoadRoiFromFileClick()
        {
            LoadRoiTemplate();
        }

        /// <summary>
        /// Stores only what CaptureRoiConfiguration builds, so measured features are not saved.
        /// </summary>
        private void SaveRoisToDatabase()
        {
            RoiConfigFile data = CaptureRoiConfiguration();
            SaveMachineConfiguration(RoiDatabaseSection, data);
        }

        private void LoadRoisFromDatabase()
        {
            TryLoadMachineConfiguration(RoiDatabaseSection, out RoiConfigFile data);
            // A missing section leaves the current ROI list as it is.
            if (data == null)
            {
                return;
            }

            ApplyRoiConfiguration(data);
        }

        private RoiConfigFile CaptureRoiConfiguration()
        {
            // Commits a pending grid edit so the values typed last are saved.
            dgvRoi.EndEdit();
            return new RoiConfigFile
            {
                Items = roiList.Select(item => new RoiConfigItem
                {
                    Id = item.Id,
                    Name = item.Name,
                    X = item.X,
                    Y = item.Y,
                    Width = item.Width,
                    Height = item.Height,
                    Mx = item.Mx,
                    My = item.My,
                    Rule = item.Rule ?? new DetectRule()
                }).ToList()
            };
        }

        private void ApplyRoiConfiguration(RoiConfigFile configuration)
        {
            // The whole list is replaced; ROIs not in the configuration are dropped.
            roiList.Clear();
            foreach (RoiConfigItem item in configuration.Items ?? new List<RoiConfigItem>())
            {
                roiList.Add(new VisionROIDefine
                {
                    Id = item.Id,
                    Name = item.Name,
                    X = item.X,
                    Y = item.Y,
                    Width = item.Width,
                    Height = item.Height,
                    Mx = item.Mx,
                    My = item.My,
                    Rule = item.Rule ?? new DetectRule(),
                    Feature = new RoiFeature()
                });
            }

            // Loaded names are brought back into the PCB-then-material order by id; passing false
            // leaves the refresh to the line below.
            NormalizeRoiNamingRules(false);
            // 刷新界面
            bsRoi.ResetBindings(false);

            void SelectFirstRoi()
            {
                if (dgvRoi.Rows.Count > 0 && dgvRoi.Columns.Count > 0 && roiList.Count > 0)
                {
                    dgvRoi.ClearSelection();
                    dgvRoi.Rows[0].Selected = true;
                    dgvRoi.CurrentCell = dgvRoi.Rows[0].Cells[0];
                    pgRoiRule.SelectedObject = roiList[0].Rule;
                }
                else
                {
                    pgRoiRule.SelectedObject = null;
                }
                pgRoiRule.Refresh();
            }

            // Selection runs at once when rows exist or the form has no handle yet, because
            // BeginInvoke needs a created handle; otherwise it is queued until the grid has filled
            // its rows.
            if (dgvRoi.Rows.Count > 0 || !IsHandleCreated)
            {
                SelectFirstRoi();
            }
            else
            {
                BeginInvoke(new Action(SelectFirstRoi));
            }
        }
		
		private Rectangle GetRoiRectById(int id)
	{
		// The first ROI with the id wins; a missing id gives Rectangle.Empty, and so does an ROI
		// whose position and size are all zero.
		var roi = roiList.FirstOrDefault(x => x.Id == id);
		if (roi != null)
			return new Rectangle(roi.X, roi.Y, roi.Width, roi.Height);

		return Rectangle.Empty;
	}

	/// <summary>
	/// Saturates instead of wrapping: 3,000,000,000 becomes int.MaxValue.
	/// </summary>
	private static int ClampToInt32(long value)
	{
		if (value > int.MaxValue) return int.MaxValue;
		if (value < int.MinValue) return int.MinValue;
		return (int)value;
	}

	private int PixelOffsetToPulse(double offsetPixel, int axisSign)
	{
		double ratio = GetPulsePerPixelRatio();
		// Math.Round rounds halves to even: 12.5 px at 2 pulses per pixel gives 25, with sign -1
		// gives -25, and 2.5 px at 1 gives 2.
		int pulse = (int)Math.Round(offsetPixel * ratio);
		return ClampToInt32(pulse * axisSign);
	}

	private static int VisionDxToMachineDxOnMcu(int dxPulse)
	{
		// Negating as long means int.MinValue comes back as int.MaxValue and does not overflow.
		return ClampToInt32(-(long)dxPulse);
	}

	private static int VisionDyToMachineDyOnMcu(int dyPulse)
	{
		return ClampToInt32(dyPulse);
	}

	private bool SendSetRoiOffsetPacket(int requestedRoiId, int roiId, int dxPulse, int dyPulse, int dAngleX10, string statusPrefix)
	{
		// Without an open, connected port nothing is sent; the status still shows the computed
		// values and false is returned.
		if (serial == null || !serial.IsPortOpen || !serial.IsConnected)
		{
			// The angle is carried in tenths of a degree, so 125 shows as 12.5deg.
			SetStatus($"{statusPrefix} ready (no MCU): dX={dxPulse}, dY={dyPulse}, dA={dAngleX10 / 10.0:F1}deg");
			return false;
		}

		// [logicalAxis 1B][schema 1B][requestedRoiId 4B][roiId 4B][dX 4B][dY 4B][dA x10 4B]
		byte[] payload = new byte[22];
		int offset = 0;
		payload[offset++] = 1; // logical axis
		payload[offset++] = 1; // schema marker
		WriteInt32BE(payload, ref offset, requestedRoiId);
		WriteInt32BE(payload, ref offset, roiId);
		WriteInt32BE(payload, ref offset, dxPulse);
		WriteInt32BE(payload, ref offset, dyPulse);
		WriteInt32BE(payload, ref offset, dAngleX10);

		bool sent = serial.SendCommandSync((byte)CMD_ID_LONG.ROI_OFFSET, payload, ROI_OFFSET_SEND_TIMEOUT_MS);
		if (sent)
		{
			SetStatus($"{statusPrefix} sent reqRoi={requestedRoiId}, roi={roiId}, dX={dxPulse}, dY={dyPulse}, dA={dAngleX10 / 10.0:F1}deg");
		}
		else
		{
			SetStatus($"{statusPrefix} send failed reqRoi={requestedRoiId}, roi={roiId}");
		}
		return sent;
	}

	private bool TrySendSetRoiOffsetToMcu(int requestedRoiId, int roiId, RoiFeature feature)
	{
		if (feature == null || !feature.IsValid)
		{
			SetStatus("Set ROI offset skipped: invalid feature");
			return false;
		}

		// The sign constants set the direction of each axis before the pulses are sent.
		int dxPulse = PixelOffsetToPulse(feature.OffsetX, ROI_OFFSET_SIGN_X);
		int dyPulse = PixelOffsetToPulse(feature.OffsetY, ROI_OFFSET_SIGN_Y);
		// Angles go out in tenths of a degree, rounded half to even: 1.23 deg gives 12, and 0.25
		// deg gives 2.
		int dAngleX10 = ClampToInt32((long)Math.Round(feature.AngleOffset * 10.0));
		return SendSetRoiOffsetPacket(requestedRoiId, roiId, dxPulse, dyPulse, dAngleX10, "Set ROI offset");
	}

	private void HandleRoiOffsetRequestFromMcu(byte[] payload)
	{
		// A request whose payload cannot be read gets no reply at all.
		if (!TryParseRoiOffsetRequestPayload(payload, out int requestedRoiId))
		{
			SetStatus("ROI offset request ignored: invalid payload");
			return;
		}

		// When vision is off the MCU still gets an answer, a zero offset for the requested id.
		if (!IsRoiOffsetRuntimeEnabled())
		{
			SendZeroRoiOffsetToMcu(requestedRoiId, "ROI offset disabled");
			return;
		}

		// The requested id is both the ROI to check and the id echoed back; a failure anywhere,
		// including the send itself, leads to a zero-offset reply.
		if (!EvaluateRoiById(requestedRoiId, requestedRoiId, showUiMessage: false, sendToMcu: true))
		{
			SendZeroRoiOffsetToMcu(requestedRoiId, "ROI offset fallback");
		}
	}

	private static bool TryParseRoiOffsetRequestPayload(byte[] payload, out int requestedRoiId)
	{
		requestedRoiId = 0;
		// Byte 0 is not read; bytes 1 to 4 carry the id, which must lie between 0 and
		// ROI_MAX_INDEX.
		if (payload == null || payload.Length < 5)
			return false;

		requestedRoiId = ParseInt32Be(payload[1], payload[2], payload[3], payload[4]);
		return requestedRoiId >= 0 && requestedRoiId <= ROI_MAX_INDEX;
	}

	private bool IsRoiOffsetRuntimeEnabled()
	{
		// Both the vision flag and the checkbox must be on; a null checkbox counts as off.
		return _visionEnabled && checkBoxVisionEnabled?.Checked == true;
	}

	private bool SendZeroRoiOffsetToMcu(int requestedRoiId, string reason)
	{
		// The ROI id and all offsets are sent as 0, and the reason becomes the status prefix.
		bool sent = SendSetRoiOffsetPacket(requestedRoiId, 0, 0, 0, 0, reason);
		if (sent)
		{
			SetStatus($"{reason}: replied zero ROI offset for reqRoi={requestedRoiId}");
		}
		return sent;
	}

	/// <summary>
	/// Returns true only when the ROI exists, its region is non-empty, a result is found and the
	/// rule passes; errors go to a message box or, when showUiMessage is false, to the status bar.
	/// </summary>
	private bool TryEvaluateRoiFeatureById(int roiId, bool showUiMessage, out VisionROIDefine baseRoi, out RoiFeature currentFeature, out string errorMessage)
	{
		baseRoi = roiList.FirstOrDefault(x => x.Id == roiId);
		currentFeature = null;
		errorMessage = string.Empty;

		if (baseRoi == null)
		{
			errorMessage = $"未找到ROI Id={roiId}";
			if (showUiMessage)
			{
				AppMessageBox.Show(errorMessage);
			}
			else
			{
				SetStatus("Auto ROI failed: " + errorMessage);
			}
			return false;
		}

		// The grid selection follows the ROI being checked, including requests from the MCU.
		SelectRoiInGrid(roiId);

		Rectangle searchRoi = GetRoiRectById(roiId);
		if (searchRoi.IsEmpty)
		{
			errorMessage = $"Offset ID={roiId} region invalid";
			if (showUiMessage)
			{
				AppMessageBox.Show(errorMessage);
			}
			else
			{
				SetStatus("Auto ROI failed: " + errorMessage);
			}
			return false;
		}


		// A failed capture does not stop the check; the last frozen image is used instead.
		if (!UserVisionControl.CaptureForRoiUpdate())
		{
			SetStatus($"ROI[{roiId}] capture update failed, use last frozen image");
		}
		UserVisionControl.ShowBaseRoiRect(searchRoi);

		// GetRoiRectById is passed in so the vision control can look up the regions of other ROIs
		// by id.
		if (!UserVisionControl.TryGetRoiResult(RoiSourceMode.SavedRoi, baseRoi.Rule, GetRoiRectById, roiId,
			out Rectangle evalRect, out RoiFeature evaluatedFeature, out string evaluateMessage))
		{
			errorMessage = evaluateMessage;
			if (showUiMessage)
			{
				AppMessageBox.Show(errorMessage, "Evaluate ROI", MessageBoxButtons.OK, MessageBoxIcon.Warning);
			}
			else
			{
				SetStatus("Auto ROI evaluate failed: " + errorMessage);
			}
			return false;
		}

		currentFeature = evaluatedFeature;
		bool ruleOk = SyneRex.Common.CvHelper.EvaluateRoiFeature(currentFeature, baseRoi.Rule);
		UserVisionControl.ShowEvaluateOverlay(new Rectangle(baseRoi.X, baseRoi.Y, baseRoi.Width, baseRoi.Height), currentFeature, baseRoi.Rule);

		// The measured feature is stored on the ROI even when the rule fails, so the grid shows
		// the latest measurement.
		baseRoi.Feature = currentFeature;
		bsRoi.ResetBindings(false);

		UserVisionControl.ShowEvaluateResultText(roiId, ruleOk, currentFeature);

		// With showUiMessage true a failed rule shows no box; the overlay and result text are the
		// only feedback.
		if (!ruleOk)
		{
			errorMessage = string.IsNullOrWhiteSpace(currentFeature.FailReason) ? "ROI规则未通过" : currentFeature.FailReason;
			if (!showUiMessage)
			{
				SetStatus("Auto ROI evaluate failed: " + errorMessage);
			}
			return false;
		}

		return true;
	}

	/// <summary>
	/// The default arguments suit the manual button: message boxes, request id 0 and no send. The
	/// MCU path passes the requested id twice and sendToMcu true.
	/// </summary>
	private bool EvaluateRoiById(int roiId, int requestedRoiId = 0, bool showUiMessage = true, bool sendToMcu = false)
	{
		if (!TryEvaluateRoiFeatureById(roiId, showUiMessage, out var baseRoi, out var currentFeature, out var errorMessage))
		{
			return false;
		}

		if (!sendToMcu)
			return true;

		return TrySendSetRoiOffsetToMcu(requestedRoiId, roiId, currentFeature);
	}

    private void btnEvaluateRoiClick()
    {
        VisionROIDefine roi = dgvRoi.CurrentRow?.DataBoundItem as VisionROIDefine;

        if (roi == null)
        {
            AppMessageBox.Show("请先在ROI列表中选择一个ROI");
            return;
        }

        // Manual check only; nothing is sent to the MCU.
        EvaluateRoiById(roi.Id);
    }

    private void btnSetCurrentSelectionToSelectedRoiClick()
    {
        VisionROIDefine roi = dgvRoi.CurrentRow?.DataBoundItem as VisionROIDefine;

        if (roi == null)
        {
            AppMessageBox.Show("请先在ROI列表中选择一个ROI");
            return;
        }

        if (!UserVisionControl.TryGetCurrentRoiResult(out Rectangle roiRect, out RoiFeature feature, out string message))
        {
            AppMessageBox.Show(
                message,
                "设置为当前ROI",
                MessageBoxButtons.OK,
                MessageBoxIcon.Warning);
            return;
        }

        // The rule is rebuilt from the new selection, so any rule tuning done in the property grid
        // for this ROI is replaced.
        var rule = BuildRuleByFeature(feature);

        roi.X = roiRect.X;
        roi.Y = roiRect.Y;
        roi.Width = roiRect.Width;
        roi.Height = roiRect.Height;
        // Id and Name stay the same; region, machine position, rule and feature all take the new
        // values.
        roi.Mx = machinePos.X;
        roi.My = machinePos.Y;
        roi.Rule = rule;
        roi.Feature = feature;

        bsRoi.ResetBindings(false);
        SelectRoiInGrid(roi.Id);
        RefreshRoiComboColumns();

        UserVisionControl.ShowEvaluateOverlay(new Rectangle(roi.X, roi.Y, roi.Width, roi.Height), feature, rule);
        // Shown as passed without checking, since the rule was just built from this same feature.
        UserVisionControl.ShowEvaluateResultText(roi.Id, true, feature);

        SetStatus($"ROI[{roi.Id}] replaced with current selection");
    }
        /// <summary>
        /// These button handlers forward to the program-sequence and point-matrix routines; -1
        /// moves the selected operation up and 1 moves it down.
        /// </summary>
        private void btnProgramAddSelectedOpClick()
        {
            AddSelectedProgramOperation();
        }

        private void btnProgramSeqInsertClick()
        {
            InsertSelectedProgramOperationAbove();
        }

        private void btnProgramSeqDeleteClick()
        {
            DeleteSelectedProgramOperation();
        }

        private void btnProgramSeqUpClick()
        {
            MoveSelectedProgramOperation(-1);
        }

        private void btnProgramSeqDownClick()
        {
            MoveSelectedProgramOperation(1);
        }

        private void btnProgramPointAddClick()
        {
            AddProgramPointRow();
        }

        private void btnProgramPointInsertClick()
        {
            InsertProgramPointAbove();
        }

        private void btnProgramPointDeleteClick()
        {
            DeleteSelectedProgramPoint();
        }

        private void btnProgramPointCopyClick()
        {
            if (dgvProgramPoints.Rows.Count == 0)
            {
                SetStatus("点阵为空，没有可复制的点位");
                return;
            }

            var selectedRows = dgvProgramPoints.SelectedRows
                .Cast<DataGridViewRow>()
                .Where(row => !row.IsNewRow)
                .OrderBy(row => row.Index)
                .ToList();

            // With no whole rows selected, the row of the current cell is copied instead.
            if (selectedRows.Count == 0 && dgvProgramPoints.CurrentCell != null)
            {
                var currentRow = dgvProgramPoints.Rows[dgvProgramPoints.CurrentCell.RowIndex];
                if (!currentRow.IsNewRow)
                    selectedRows.Add(currentRow);
            }

            if (selectedRows.Count == 0)
            {
                SetStatus("请先选择要复制的点位");
                return;
            }

            // Copies keep the label and X, Y, Z and R, with "0" for empty coordinates; the second
            // cell is left empty rather than copied.
            var targetRows = selectedRows
                .Select(row => new object[]
                {
                    row.Cells[colProgramPointLabel.Name].Value ?? string.Empty,
                    string.Empty,
                    row.Cells[colProgramPointX.Name].Value ?? "0",
                    row.Cells[colProgramPointY.Name].Value ?? "0",
                    row.Cells[colProgramPointZ.Name].Value ?? "0",
                    row.Cells[colProgramPointR.Name].Value ?? "0"
                })
                .ToList();

            // Copies are appended at the end, so their first index is the row count before adding;
            // the source rows do not move.
            int firstInsertedIndex = dgvProgramPoints.Rows.Count;
            // The flag is raised while rows are added and renumbered, and the finally block clears
            // it even if adding throws.
            _programPointGridLoading = true;
            try
            {
                foreach (object[] values in targetRows)
                {
                    dgvProgramPoints.Rows.Add(values);
                }

                RenumberProgramPointRows();
            }
            finally
            {
                _programPointGridLoading = false;
            }

            dgvProgramPoints.ClearSelection();
            // Only the new copies are left selected, and the current cell moves to the X cell of
            // the first copy.
            for (int i = firstInsertedIndex; i < dgvProgramPoints.Rows.Count; i++)
            {
                dgvProgramPoints.Rows[i].Selected = true;
            }

            dgvProgramPoints.CurrentCell = dgvProgramPoints.Rows[firstInsertedIndex].Cells[colProgramPointX.Name];
            // The grid is saved back after copying, and then the usage monitor is updated.
            SaveProgramPointsFromUi();
            UpdateProgramUsageMonitor();
            SetStatus($"已追加复制 {targetRows.Count} 个点位");
        }

        private void btnProgramPointDownloadToMcuClick()
        {
            // Status is set only on success.
            if (SaveProgramPointsSectionToConfigDefaultAndMcu())
            {
                SetStatus("点阵已保存并下载到MCU");
            }
        }

        private void btnProgramPointReadFromMcuClick()
        {
            ReadProgramPointsFromMcu();
        }

        private void btnProgramPointLoadFromLocalClick()
        {
            LoadPointMatrixTemplate();
        }

        private void btnProgramReadFromMcuClick()
        {
            ReadActiveProgramSlotFromMcu();
        }

        private void btnProgramDownloadToMcuClick()
        {
            if (SaveActiveProgramSlotSectionToConfigDefaultAndMcu())
            {
                // The message names the active program slot that was saved.
                SetStatus(GetProgramSlotStatusName(_activeProgramIndex) + "已保存并下载到MCU");
            }
        }

        private void btnProgramReadAllFromMcuClick()
        {
            LoadConfigDefaultFromMcu();
        }
    }
}
