/*
 * Builds and drives the motor default-speed grids. ConfigureMotorSettingsGrid creates Motor, Rate
 * and Actual columns, and can add homing columns at indexes 3-6, which the rest of the file reads
 * by position. When the rate cell changes, the Actual column is refilled with divider text derived
 * from a 32000 Hz base. When the home-enabled box is toggled, the homing cells switch between
 * editable values and a not-applicable marker. Rates are accepted only from 1 to 4000 Hz, and a
 * valid rate can be sent to the connected controller to start a test run of one motor, which can
 * later be stopped.
 */
using System;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;

namespace SyneRex
{
    public partial class MainForm
    {
        private void ConfigureMotorSettingsGrid(DataGridView grid, bool includeHomeColumns)
        {
            // Rows are fixed, so each row index stays bound to one motor for the life of the grid.
            grid.AllowUserToAddRows = false;
            grid.AllowUserToDeleteRows = false;
            grid.AllowUserToResizeRows = false;
            grid.RowHeadersVisible = false;
            grid.MultiSelect = false;
            grid.SelectionMode = DataGridViewSelectionMode.CellSelect;
            grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
            grid.BackgroundColor = SystemColors.Window;
            grid.BorderStyle = BorderStyle.FixedSingle;
            grid.ColumnHeadersHeight = 24;
            grid.RowTemplate.Height = 23;
            grid.Columns.Add(new DataGridViewTextBoxColumn
            {
                Name = "Motor",
                ReadOnly = true,
                FillWeight = 165f,
                MinimumWidth = 150
            });
            grid.Columns.Add(new DataGridViewTextBoxColumn
            {
                Name = "Rate",
                FillWeight = 85f,
                MinimumWidth = 80
            });
            grid.Columns.Add(new DataGridViewTextBoxColumn
            {
                Name = "Actual",
                ReadOnly = true,
                FillWeight = 165f,
                MinimumWidth = 150
            });
            if (includeHomeColumns)
            {
                grid.Columns.Add(new DataGridViewCheckBoxColumn
                {
                    Name = "HomeEnabled",
                    FillWeight = 68f,
                    MinimumWidth = 65
                });
                grid.Columns.Add(new DataGridViewTextBoxColumn
                {
                    Name = "HomeRate",
                    FillWeight = 90f,
                    MinimumWidth = 85
                });
                grid.Columns.Add(new DataGridViewTextBoxColumn
                {
                    Name = "MaxTravel",
                    FillWeight = 108f,
                    MinimumWidth = 100
                });
                grid.Columns.Add(new DataGridViewTextBoxColumn
                {
                    Name = "PostResetPosition",
                    FillWeight = 108f,
                    MinimumWidth = 100
                });
            }

            // Committing as soon as the cell turns dirty makes checkbox clicks raise
            // CellValueChanged at once, instead of only after the cell loses focus.
            grid.CurrentCellDirtyStateChanged += (_, __) =>
            {
                if (grid.IsCurrentCellDirty)
                {
                    grid.CommitEdit(DataGridViewDataErrorContexts.Commit);
                }
            };
            grid.CellValueChanged += (_, e) => OnMotorSettingsGridCellValueChanged(grid, e.RowIndex, e.ColumnIndex);
            // Conversion errors from bad cell input are not thrown and do not show the grid's
            // default error dialog.
            grid.DataError += (_, e) => { e.ThrowException = false; };
        }

        private void OnMotorSettingsGridCellValueChanged(DataGridView grid, int rowIndex, int columnIndex)
        {
            // Changes made while _motionSystemUiLoading is set are ignored, so bulk loading does
            // not recompute dividers or mark the settings dirty.
            if (_motionSystemUiLoading || rowIndex < 0)
            {
                return;
            }
            if (columnIndex == 1)
            {
                UpdateMotorGridDivider(grid, rowIndex);
            }
            // Column 3 is the home-enabled checkbox only when the grid has all seven columns and
            // is one of the two motor grids.
            if (grid.Columns.Count >= 7 && (ReferenceEquals(grid, _generalMotorSettingsGrid) || ReferenceEquals(grid, _multiAxisAuxMotorSettingsGrid)) && columnIndex == 3)
            {
                UpdateMotorHomeCellState(grid, rowIndex);
            }
            UpdateMotionSystemDirtyIndicators();
        }

        private void UpdateGeneralMotorHomeCellState(int rowIndex)
            => UpdateMotorHomeCellState(_generalMotorSettingsGrid, rowIndex);

        private void UpdateMultiAxisAuxMotorHomeCellState(int rowIndex)
            => UpdateMotorHomeCellState(_multiAxisAuxMotorSettingsGrid, rowIndex);

        private void UpdateMotorHomeCellState(DataGridView? grid, int rowIndex)
        {
            // Out-of-range rows and grids without the homing columns are ignored.
            if (grid is null || rowIndex < 0 || rowIndex >= grid.Rows.Count || grid.Columns.Count < 7)
            {
                return;
            }
            var row = grid.Rows[rowIndex];
            // A null checkbox value counts as unchecked.
            bool enabled = Convert.ToBoolean(row.Cells[3].Value ?? false, CultureInfo.InvariantCulture);
            for (int cellIndex = 4; cellIndex <= 6; cellIndex++)
            {
                if (!enabled)
                {
                    string current = Convert.ToString(row.Cells[cellIndex].Value, CultureInfo.InvariantCulture) ?? string.Empty;
                    // The typed value is saved in the cell's Tag only if it is not already the
                    // marker, so disabling twice does not overwrite the saved value with the
                    // marker.
                    if (!string.Equals(current, T("MotorDefaults.NotApplicable"), StringComparison.Ordinal))
                    {
                        row.Cells[cellIndex].Tag = current;
                    }
                    row.Cells[cellIndex].Value = T("MotorDefaults.NotApplicable");
                }
                else if (string.Equals(Convert.ToString(row.Cells[cellIndex].Value, CultureInfo.InvariantCulture), T("MotorDefaults.NotApplicable"), StringComparison.Ordinal))
                {
                    // On re-enable, the saved Tag value is restored. With none saved, HomeRate
                    // copies the Rate cell and the other two cells get "0"; for a rate of 2000,
                    // HomeRate becomes "2000" and MaxTravel becomes "0".
                    string? previous = row.Cells[cellIndex].Tag as string;
                    row.Cells[cellIndex].Value = !string.IsNullOrWhiteSpace(previous)
                        ? previous
                        : (cellIndex == 4 ? Convert.ToString(row.Cells[1].Value, CultureInfo.InvariantCulture) : "0");
                }
                // Read-only state and grey colors follow the checkbox, whether or not the value
                // was swapped.
                row.Cells[cellIndex].ReadOnly = !enabled;
                row.Cells[cellIndex].Style.BackColor = enabled ? SystemColors.Window : SystemColors.Control;
                row.Cells[cellIndex].Style.ForeColor = enabled ? SystemColors.WindowText : SystemColors.GrayText;
            }
        }

        private void ApplyMotorDefaultSpeedLanguage()
        {
            if (_groupBoxGeneralMotorSettings is null
                || _groupBoxMultiAxisAuxMotorSettings is null
                || _generalMotorSettingsGrid is null
                || _multiAxisAuxMotorSettingsGrid is null)
            {
                return;
            }

            // Both group boxes share one title, and the first three headers are the same in both
            // grids.
            _groupBoxGeneralMotorSettings.Text = T("MotorDefaults.Group");
            _groupBoxMultiAxisAuxMotorSettings.Text = T("MotorDefaults.Group");
            string[] headers =
            {
                T("MotorDefaults.Motor"),
                T("MotorDefaults.RequestedRate"),
                T("MotorDefaults.DividerAndActual")
            };
            for (int columnIndex = 0; columnIndex < headers.Length; columnIndex++)
            {
                _generalMotorSettingsGrid.Columns[columnIndex].HeaderText = headers[columnIndex];
                _multiAxisAuxMotorSettingsGrid.Columns[columnIndex].HeaderText = headers[columnIndex];
            }
            ApplyMotorHomeGridHeaders(_generalMotorSettingsGrid);
            ApplyMotorHomeGridHeaders(_multiAxisAuxMotorSettingsGrid);
        }

        private void ApplyMotorHomeGridHeaders(DataGridView grid)
        {
            if (grid.Columns.Count < 7)
            {
                return;
            }

            grid.Columns[3].HeaderText = T("MotorDefaults.HomeEnabled");
            grid.Columns[4].HeaderText = T("MotorDefaults.HomeRate");
            grid.Columns[5].HeaderText = T("MotorDefaults.MaxTravel");
            grid.Columns[6].HeaderText = T("MotorDefaults.PostResetPosition");
        }

        private string FormatMotorDivider(uint requestedRate)
        {
            // Zero and anything above 4000 Hz are rejected before dividing, which also rules out
            // division by zero.
            if (requestedRate == 0 || requestedRate > 4000u)
            {
                return T("MotorDefaults.InvalidRate");
            }
            // The divider is the integer quotient of 32000 by the rate. At 4000 Hz, 32000/4000 = 8
            // with no remainder, so the divider format shows 32000, 8 and 4000. At 3000 Hz the
            // remainder is 2000, so the phase-accumulator average text is used instead.
            uint divider = Math.Max(2u, 32000u / requestedRate);
            return 32000u % requestedRate == 0
                ? string.Format(CultureInfo.InvariantCulture, T("MotorDefaults.DividerFormat"), 32000u, divider, requestedRate)
                : LocalText($"相位累加平均频率 {requestedRate} Hz（基频 32000 Hz）", $"Phase-accumulator average {requestedRate} Hz (base 32000 Hz)");
        }

        private void UpdateMotorGridDivider(DataGridView grid, int rowIndex)
        {
            string text = Convert.ToString(grid.Rows[rowIndex].Cells[1].Value, CultureInfo.InvariantCulture) ?? string.Empty;
            // Text that does not parse as an unsigned integer, including negative numbers, shows
            // the invalid-rate text.
            grid.Rows[rowIndex].Cells[2].Value = uint.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out uint rate)
                ? FormatMotorDivider(rate)
                : T("MotorDefaults.InvalidRate");
        }

        private bool TryGetMotorDefaultRateFromUi(int motorIndex, out uint rateHz)
        {
            // In interpolation mode the auxiliary grid is used, and its first row is motor 4:
            // motor 5 reads row 1, and motors 0-3 give a negative row and fail.
            bool useAuxGrid = IsSystemMonitorInterpolationMode();
            var grid = useAuxGrid ? _multiAxisAuxMotorSettingsGrid : _generalMotorSettingsGrid;
            int row = useAuxGrid ? motorIndex - 4 : motorIndex;
            rateHz = 0;
            if (grid is null || row < 0 || row >= grid.Rows.Count)
            {
                return false;
            }
            // A rate is accepted only if it parses and lies in 1-4000 Hz, the same range
            // FormatMotorDivider accepts.
            return uint.TryParse(Convert.ToString(grid.Rows[row].Cells[1].Value, CultureInfo.InvariantCulture), NumberStyles.Integer, CultureInfo.InvariantCulture, out rateHz)
                && rateHz > 0
                && rateHz <= 4000u;
        }

        private uint GetMotorDefaultRateFromUiOrDefault(int motorIndex)
            => TryGetMotorDefaultRateFromUi(motorIndex, out uint rateHz) ? rateHz : 4000u;

        private bool RunMotorDefaultTest(int motorIndex)
        {
            // Only motors 0-7 are testable. In interpolation mode, motors 0-3 are also refused.
            if (motorIndex is < 0 or >= 8 || (IsSystemMonitorInterpolationMode() && motorIndex < 4))
            {
                SetStatus($"M{motorIndex} 在当前模式下参与插补，不能单独测试");
                return false;
            }
            // The rate is checked before the connection, so a bad rate is reported even while
            // disconnected.
            if (!TryGetMotorDefaultRateFromUi(motorIndex, out uint rateHz))
            {
                AppMessageBox.Show($"M{motorIndex} 默认速度必须在 1-4000 Hz 之间");
                return false;
            }
            if (serial is null || !serial.IsPortOpen || !serial.IsConnected)
            {
                SetStatus($"M{motorIndex} 测试未启动: 机器未连接");
                return false;
            }
            // The payload is six bytes: motor index, the fixed byte 1, then the 32-bit rate
            // written from offset 2 by WriteUInt32BE.
            byte[] payload = new byte[6];
            payload[0] = (byte)motorIndex;
            payload[1] = 1;
            int offset = 2;
            WriteUInt32BE(payload, ref offset, rateHz);
            // The call waits for the controller's answer up to CMD_TIMEOUT_SET_CONFIG_MS, and the
            // status line reports the rate on success or the serial error text on failure.
            bool ok = serial.SendCommandSync((byte)CMD_ID_LONG.MOTOR_TEST_RUN, payload, CMD_TIMEOUT_SET_CONFIG_MS);
            SetStatus(ok ? $"M{motorIndex} 已按 {rateHz} Hz 设置启动" : $"M{motorIndex} 启动失败: {GetSerialSyncErrorText()}");
            return ok;
        }

        private bool StopMotorDefaultTest(int motorIndex)
        {
            if (serial is null || !serial.IsPortOpen || !serial.IsConnected)
            {
                SetStatus($"M{motorIndex} 测试未停止: 机器未连接");
                return false;
            }
            // Stopping sends only the one-byte motor index and applies no mode or range check.
            bool ok = serial.SendCommandSync((byte)CMD_ID_LONG.MOTOR_TEST_STOP, new[] { (byte)motorIndex }, CMD_TIMEOUT_SET_CONFIG_MS);
            SetStatus(ok ? $"M{motorIndex} 已停止" : $"M{motorIndex} 停止失败: {GetSerialSyncErrorText()}");
            return ok;
        }

        // 统一整理两布局的专属控件引用与隔离性
        private void InitModeSpecificMotionLayout()
        {
            // 动态复用现有控件变量名
            _groupBoxMultiAxisHomingSettings = groupBoxMultiAxisHomingSettings;
            InitializeHomeProfileUi();
            // The vision-enabled label is hidden every time this layout setup runs.
            lblVisionEnabled.Visible = false;
        }
    }
}
