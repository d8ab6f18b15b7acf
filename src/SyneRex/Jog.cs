/*
 * Provides a WinForms jog panel that sends single-axis move commands for X, Y, Z and R, and shows
 * the four axis positions reported in heartbeats. A button click goes through MoveAxis, which
 * reads the selected step, packs it into a four-byte payload, sends it through the attached
 * SerialPortManager and reports the outcome via StatusChanged. Heartbeat bytes are decoded into
 * four positions and cached under a lock. A 500 ms UI timer then picks up only the newest cached
 * set and writes it to the labels, filtered by DisplayNoiseThreshold. SetPosition lets callers
 * push positions straight into the same label update.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace SyneRex
{
    /// <summary>
    /// 点动控制面板（WinForms）
    /// - 使用内嵌在同一文件中的 WinForms 样式
    /// - 支持 步进值选择 (2,10,100,1000,5000,10000) 与 方向轴 点动
    /// - 可直接绑定到现有 SerialPortManager（SerialManager 属性）
    /// </summary>
    public class Jog : UserControl
    {
        private SerialPortManager _serialManager;
        /// <summary>
        /// A Windows Forms timer raises Tick on the UI thread, so the handler can touch labels
        /// directly. It drains the heartbeat cache every PositionUiIntervalMs.
        /// </summary>
        private readonly System.Windows.Forms.Timer _positionUiTimer;
        /// <summary>
        /// Guards the _latest* fields and both flags, which the heartbeat handler writes and the
        /// timer reads.
        /// </summary>
        private readonly object _positionSync = new object();
        /// <summary>
        /// int.MinValue marks an axis that has never been shown, which forces its first update past
        /// the noise filter.
        /// </summary>
        private int _lastShownX = int.MinValue;
        private int _lastShownY = int.MinValue;
        private int _lastShownZ = int.MinValue;
        private int _lastShownR = int.MinValue;
        private int _latestX;
        private int _latestY;
        private int _latestZ;
        private int _latestR;
        /// <summary>
        /// _hasLatestPosition stays false until the first heartbeat, so the timer leaves the
        /// initial "0" labels alone. _uiUpdatePending is set by each heartbeat and cleared by each
        /// timer drain, so heartbeats that arrive between ticks collapse into one label update.
        /// </summary>
        private bool _hasLatestPosition;
        private bool _uiUpdatePending;
        private const int PositionUiIntervalMs = 500;
        /// <summary>
        /// Timeout passed to SendCommandSync for each jog. It is hidden from the designer so it is
        /// not serialized.
        /// </summary>
        [Browsable(false)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public int CommandTimeoutMs { get; set; } = 2000;

        public Jog()
        {
            InitializeComponent();
            SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint, true);
            DoubleBuffered = true;
            TabStop = false;
            // Clears TabStop on every nested control, so keyboard tabbing does not land inside the
            // panel.
            DisableChildTabStops(this);

            // 默认选中 10
            rbStep10.Checked = true;
            // Applies the visibility and sizing for the current ShowExtendedSteps value, which is
            // false by default, so only the first step row shows.
            ApplyStepOptionLayout();

            _positionUiTimer = new System.Windows.Forms.Timer { Interval = PositionUiIntervalMs };
            _positionUiTimer.Tick += PositionUiTimer_Tick;
            _positionUiTimer.Start();
            // Jog_Disposed stops and releases the timer and unhooks the heartbeat.
            Disposed += Jog_Disposed;
        }

        [Browsable(false)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public SerialPortManager SerialManager
        {
            get => _serialManager;
            set
            {
                // Assigning the same manager again does nothing, so the handler is not attached
                // twice.
                if (ReferenceEquals(_serialManager, value)) return;

                if (_serialManager != null)
                {
                    _serialManager.OnHeartbeat -= SerialManager_OnHeartbeat;
                }

                _serialManager = value;

                if (_serialManager != null)
                {
                    // Removing before adding leaves exactly one subscription, even if this handler
                    // was already attached to the new manager.
                    _serialManager.OnHeartbeat -= SerialManager_OnHeartbeat;
                    _serialManager.OnHeartbeat += SerialManager_OnHeartbeat;
                }
            }
        }

        /// <summary>
        /// Smallest change, in position units, that refreshes an axis label. A value of 0 lets
        /// every change through (see ShouldUpdateDisplay).
        /// </summary>
        [Browsable(true)]
        [Category("Behavior")]
        [Description("Ignore tiny position jitter when updating display labels.")]
        [DefaultValue(0)]
        public int DisplayNoiseThreshold { get; set; }

        private bool _showExtendedSteps;

        /// <summary>
        /// Toggling this shows or hides the 1000/5000/10000 options and re-runs the step layout.
        /// Hiding them while one of them is selected falls back to 10.
        /// </summary>
        [Browsable(true)]
        [Category("Layout")]
        [Description("Show extended jog step options for larger microstep configurations.")]
        [DefaultValue(false)]
        public bool ShowExtendedSteps
        {
            get => _showExtendedSteps;
            set
            {
                if (_showExtendedSteps == value) return;
                _showExtendedSteps = value;
                ApplyStepOptionLayout();
            }
        }

        /// <summary>外部可以订阅这个事件以接收状态信息（若需要在 Panel 上显示）</summary>
        public event Action<string> StatusChanged;

        protected override bool ShowFocusCues => false;

        /// <summary>
        /// Switches to a denser look: smaller padding, a shared 10 pt bold Consolas font for the
        /// value labels, flat white buttons and auto-sized step options. It then re-lays out the
        /// steps now and again on every resize.
        /// </summary>
        internal void ApplyCompactLayout(Font font)
        {
            _compactLayout = true;
            Font = font;

            // Created only on the first call and reused afterwards. Jog_Disposed releases it.
            _compactPositionFont ??= new Font("Consolas", 10.0F, FontStyle.Bold);

            layoutRoot.Padding = new Padding(5, 4, 5, 4);

            foreach (Label label in new[] { lblXValue, lblYValue, lblZValue, lblRValue })
            {
                label.Font = _compactPositionFont;
                label.Margin = new Padding(2);
            }

            foreach (var button in layoutRoot.Controls.OfType<Button>())
            {
                button.Font = font;
                button.Margin = new Padding(2);
                button.FlatStyle = FlatStyle.Flat;
                button.FlatAppearance.BorderColor = Color.FromArgb(151, 170, 190);
                button.BackColor = Color.White;
            }

            foreach (RadioButton step in panelStep.Controls)
            {
                step.Font = font;
                // Trim drops the trailing spaces in the designer texts, because AutoSize sizes
                // each option to its text.
                step.Text = step.Text.Trim();
                step.AutoSize = true;
                step.Margin = Padding.Empty;
            }

            ApplyStepOptionLayout();
            SizeChanged += delegate
            {
                ApplyStepOptionLayout();
            };
        }

        /// <summary>
        /// 外部可以调用此方法更新界面上的当前位置显示（x/y/z/r）
        /// </summary>
        public void SetPosition(int x, int y, int z, int r)
        {
            // After disposal the call is dropped. Off the UI thread it is re-posted with
            // BeginInvoke and returns without waiting.
            if (IsDisposed) return;

            if (InvokeRequired)
            {
                BeginInvoke(new Action(() => SetPosition(x, y, z, r)));
                return;
            }

            UpdatePositionLabels(x, y, z, r);
        }

        private bool _compactLayout;
        private Font _compactPositionFont;

        /// <summary>
        /// Maps the checked radio button to a step count. rbStep1 yields 2, and when none of the
        /// listed options is checked the result is 10.
        /// </summary>
        private int GetSelectedStep()
        {
            if (rbStep1.Checked) return 2;
            if (rbStep10000.Checked) return 10000;
            if (rbStep5000.Checked) return 5000;
            if (rbStep1000.Checked) return 1000;
            if (rbStep100.Checked) return 100;
            return 10;
        }

        private void ApplyStepOptionLayout()
        {
            // Returns early until the layout panels exist.
            if (layoutRoot == null || panelStep == null) return;

            rbStep1000.Visible = _showExtendedSteps;
            rbStep5000.Visible = _showExtendedSteps;
            rbStep10000.Visible = _showExtendedSteps;
            if (!_showExtendedSteps && (rbStep1000.Checked || rbStep5000.Checked || rbStep10000.Checked))
            {
                rbStep10.Checked = true;
            }

            // Example: the designer width 236 minus padding 5+5 leaves 226. Extended steps then
            // use max(179, 226) = 226, and basic steps use min(173, 226) = 173.
            int availableWidth = layoutRoot.ClientSize.Width - layoutRoot.Padding.Left - layoutRoot.Padding.Right;
            int panelWidth = _showExtendedSteps
                ? Math.Max(179, availableWidth)
                : Math.Min(173, availableWidth);

            int optionRowHeight = _compactLayout ? 22 : 24;
            panelStep.RowStyles[0].Height = optionRowHeight;
            panelStep.RowStyles[1].Height = _showExtendedSteps ? optionRowHeight : 0;
            // Row 0 holds one or two option rows plus a margin. Compact with extended steps gives
            // 2*22+4 = 48, and normal with basic steps gives 24+6 = 30.
            layoutRoot.RowStyles[0].Height = ((_showExtendedSteps ? 2 : 1) * optionRowHeight) + (_compactLayout ? 4 : 6);

            // In compact mode the axis rows change from 25% each to a fixed 28 pixels.
            if (_compactLayout)
            {
                for (int rowIndex = 1; rowIndex < layoutRoot.RowCount; rowIndex++)
                {
                    layoutRoot.RowStyles[rowIndex].SizeType = SizeType.Absolute;
                    layoutRoot.RowStyles[rowIndex].Height = 28;
                }
            }

            panelStep.Size = new Size(panelWidth, (_showExtendedSteps ? 2 : 1) * optionRowHeight);
        }

        /// <summary>
        /// Walks the whole child tree depth-first.
        /// </summary>
        private static void DisableChildTabStops(Control root)
        {
            foreach (Control child in root.Controls)
            {
                child.TabStop = false;
                DisableChildTabStops(child);
            }
        }

        /// <summary>
        /// Clearing the form's active control takes focus away from the clicked button.
        /// </summary>
        private void ClearFocusVisual()
        {
            var form = FindForm();
            if (form != null)
            {
                form.ActiveControl = null;
            }
        }

        /// <summary>
        /// Sends only when a manager is attached and reports both an open port and a connection.
        /// Every path ends by clearing focus.
        /// </summary>
        private void MoveAxis(byte axis, byte direction)
        {
            if (_serialManager == null || !_serialManager.IsPortOpen || !_serialManager.IsConnected)
            {
                EmitStatus("设备未连接，无法点动");
                ClearFocusVisual();
                return;
            }

            int step = GetSelectedStep();
            // The step is sent as a big-endian 16-bit value: 10000 = 0x2710 gives high 0x27 and
            // low 0x10.
            byte stepHigh = (byte)((step >> 8) & 0xFF);
            byte stepLow = (byte)(step & 0xFF);

            // 点动命令格式：[轴号, 方向, 步进高字节, 步进低字节]
            byte[] jogCmd = new byte[] { axis, direction, stepHigh, stepLow };
            // The send runs on the click's thread with CommandTimeoutMs. Its bool result only
            // chooses the status text.
            bool queued = _serialManager.SendCommandSync((byte)MotionCommandId.MOVE_TO, jogCmd, CommandTimeoutMs);

            EmitStatus(queued ? "点动命令已发送" : "点动命令发送失败");
            ClearFocusVisual();
        }

        /// <summary>
        /// Each axis is checked on its own, so one label can change while another stays filtered.
        /// The _lastShown fields record only values actually written.
        /// </summary>
        private void UpdatePositionLabels(int x, int y, int z, int r)
        {
            if (ShouldUpdateDisplay(_lastShownX, x))
            {
                lblXValue.Text = x.ToString();
                _lastShownX = x;
            }

            if (ShouldUpdateDisplay(_lastShownY, y))
            {
                lblYValue.Text = y.ToString();
                _lastShownY = y;
            }

            if (ShouldUpdateDisplay(_lastShownZ, z))
            {
                lblZValue.Text = z.ToString();
                _lastShownZ = z;
            }

            if (ShouldUpdateDisplay(_lastShownR, r))
            {
                lblRValue.Text = r.ToString();
                _lastShownR = r;
            }
        }

        private bool ShouldUpdateDisplay(int shownValue, int newValue)
        {
            // Always refreshes an axis that has never been shown.
            if (shownValue == int.MinValue) return true;
            // Refreshes whenever either value is zero, so a move to or from 0 is never hidden by
            // the threshold.
            if (shownValue == 0 || newValue == 0) return true;
            // Example: with a threshold of 3 and 100 shown, 103 is skipped and 104 is written.
            return Math.Abs(newValue - shownValue) > DisplayNoiseThreshold;
        }

        /// <summary>
        /// Called from the heartbeat handler. It only stores the newest values and flags that the
        /// timer has something to show.
        /// </summary>
        private void CacheLatestPosition(int x, int y, int z, int r)
        {
            lock (_positionSync)
            {
                _latestX = x;
                _latestY = y;
                _latestZ = z;
                _latestR = r;
                if (!_hasLatestPosition)
                {
                    _hasLatestPosition = true;
                    _uiUpdatePending = true;
                }
                else
                {
                    _uiUpdatePending = true;
                }
            }
        }

        private void PositionUiTimer_Tick(object sender, EventArgs e)
        {
            if (IsDisposed) return;

            int x, y, z, r;
            bool hasPosition;

            lock (_positionSync)
            {
                // With nothing new since the last tick, the labels are left as they are.
                if (!_hasLatestPosition || !_uiUpdatePending) return;
                x = _latestX;
                y = _latestY;
                z = _latestZ;
                r = _latestR;
                _uiUpdatePending = false;
                hasPosition = true;
            }

            if (!hasPosition) return;
            // The labels are updated outside the lock, so the heartbeat path never waits on UI
            // work.
            UpdatePositionLabels(x, y, z, r);
        }

        // 心跳包中偏移0到3是X轴的4字节坐标，以此类推 (小端序)
        private static int ParseHeartbeatAxisPosition(byte b0, byte b1, byte b2, byte b3)
        {
            // Assembles the bytes little-endian, with b3 carrying the sign bit: 10 27 00 00 gives
            // 10000, and FF FF FF FF gives -1.
            return b0 | (b1 << 8) | (b2 << 16) | (b3 << 24);
        }

        private void SerialManager_OnHeartbeat(byte[] data)
        {
            // Frames shorter than 12 bytes lack the X/Y/Z fields and are ignored.
            if (data == null || data.Length < 12) return;

            int x = ParseHeartbeatAxisPosition(data[0], data[1], data[2], data[3]);
            int y = ParseHeartbeatAxisPosition(data[4], data[5], data[6], data[7]);
            int z = ParseHeartbeatAxisPosition(data[8], data[9], data[10], data[11]);
            // R is read only when bytes 12 to 15 are present. A 12-byte frame reports R as 0.
            int r = data.Length >= 16 ? ParseHeartbeatAxisPosition(data[12], data[13], data[14], data[15]) : 0;

            CacheLatestPosition(x, y, z, r);
        }

        private void EmitStatus(string message)
        {
            StatusChanged?.Invoke(message);
        }

        /// <summary>
        /// Tears down the timer and the heartbeat subscription, so no tick or heartbeat reaches the
        /// control after disposal.
        /// </summary>
        private void Jog_Disposed(object sender, EventArgs e)
        {
            _positionUiTimer.Stop();
            _positionUiTimer.Tick -= PositionUiTimer_Tick;
            _positionUiTimer.Dispose();
            _compactPositionFont?.Dispose();

            if (_serialManager != null)
            {
                _serialManager.OnHeartbeat -= SerialManager_OnHeartbeat;
            }
        }

        /// <summary>
        /// Each button maps to one axis and one direction. The step comes from the radio selection
        /// at the time of the click.
        /// </summary>
        private void btnXMinus_Click(object sender, EventArgs e) { MoveAxis(Motor.AxisX, Motor.DirNegtive); }
        private void btnXPlus_Click(object sender, EventArgs e) { MoveAxis(Motor.AxisX, Motor.DirPositive); }
        private void btnYMinus_Click(object sender, EventArgs e) { MoveAxis(Motor.AxisY, Motor.DirNegtive); }
        private void btnYPlus_Click(object sender, EventArgs e) { MoveAxis(Motor.AxisY, Motor.DirPositive); }
        private void btnZMinus_Click(object sender, EventArgs e) { MoveAxis(Motor.AxisZ, Motor.DirNegtive); }
        private void btnZPlus_Click(object sender, EventArgs e) { MoveAxis(Motor.AxisZ, Motor.DirPositive); }
        private void btnRMinus_Click(object sender, EventArgs e) { MoveAxis(Motor.AxisR, Motor.DirNegtive); }
        private void btnRPlus_Click(object sender, EventArgs e) { MoveAxis(Motor.AxisR, Motor.DirPositive); }

        #region Designer-generated code

        /// <summary>
        /// layoutRoot has five rows: the step panel spanning all three columns, then one row per
        /// axis with a minus button, a value label and a plus button.
        /// </summary>
        private System.Windows.Forms.TableLayoutPanel layoutRoot;
        private System.Windows.Forms.TableLayoutPanel panelStep;
        private System.Windows.Forms.RadioButton rbStep1;
        private System.Windows.Forms.RadioButton rbStep10;
        private System.Windows.Forms.RadioButton rbStep100;
        private System.Windows.Forms.RadioButton rbStep1000;
        private System.Windows.Forms.RadioButton rbStep5000;
        private System.Windows.Forms.RadioButton rbStep10000;

        private System.Windows.Forms.Button btnXMinus;
        private System.Windows.Forms.Button btnXPlus;
        private System.Windows.Forms.Button btnYMinus;
        private System.Windows.Forms.Button btnYPlus;
        private System.Windows.Forms.Button btnZMinus;
        private System.Windows.Forms.Button btnZPlus;
        private System.Windows.Forms.Button btnRMinus;
        private System.Windows.Forms.Button btnRPlus;

        private System.Windows.Forms.Label lblXValue;
        private System.Windows.Forms.Label lblYValue;
        private System.Windows.Forms.Label lblZValue;
        private System.Windows.Forms.Label lblRValue;

        // Required designer variable.
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Component Designer generated code

        /// <summary> 
        /// Required method for Designer support - do not modify 
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            layoutRoot = new TableLayoutPanel();
            panelStep = new TableLayoutPanel();
            rbStep1 = new RadioButton();
            rbStep10 = new RadioButton();
            rbStep100 = new RadioButton();
            rbStep1000 = new RadioButton();
            rbStep5000 = new RadioButton();
            rbStep10000 = new RadioButton();
            btnXMinus = new Button();
            lblXValue = new Label();
            btnXPlus = new Button();
            btnYMinus = new Button();
            lblYValue = new Label();
            btnYPlus = new Button();
            btnZMinus = new Button();
            lblZValue = new Label();
            btnZPlus = new Button();
            btnRMinus = new Button();
            lblRValue = new Label();
            btnRPlus = new Button();
            layoutRoot.SuspendLayout();
            panelStep.SuspendLayout();
            SuspendLayout();

            layoutRoot.ColumnCount = 3;
            layoutRoot.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 25F));
            layoutRoot.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50F));
            layoutRoot.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 25F));
            layoutRoot.Controls.Add(panelStep, 0, 0);
            layoutRoot.Controls.Add(btnXMinus, 0, 1);
            layoutRoot.Controls.Add(lblXValue, 1, 1);
            layoutRoot.Controls.Add(btnXPlus, 2, 1);
            layoutRoot.Controls.Add(btnYMinus, 0, 2);
            layoutRoot.Controls.Add(lblYValue, 1, 2);
            layoutRoot.Controls.Add(btnYPlus, 2, 2);
            layoutRoot.Controls.Add(btnZMinus, 0, 3);
            layoutRoot.Controls.Add(lblZValue, 1, 3);
            layoutRoot.Controls.Add(btnZPlus, 2, 3);
            layoutRoot.Controls.Add(btnRMinus, 0, 4);
            layoutRoot.Controls.Add(lblRValue, 1, 4);
            layoutRoot.Controls.Add(btnRPlus, 2, 4);
            layoutRoot.Dock = DockStyle.Fill;
            layoutRoot.Location = new Point(0, 0);
            layoutRoot.Name = "layoutRoot";
            layoutRoot.Padding = new Padding(5, 6, 5, 6);
            layoutRoot.RowCount = 5;
            layoutRoot.RowStyles.Add(new RowStyle(SizeType.Absolute, 57F));
            layoutRoot.RowStyles.Add(new RowStyle(SizeType.Percent, 25F));
            layoutRoot.RowStyles.Add(new RowStyle(SizeType.Percent, 25F));
            layoutRoot.RowStyles.Add(new RowStyle(SizeType.Percent, 25F));
            layoutRoot.RowStyles.Add(new RowStyle(SizeType.Percent, 25F));
            layoutRoot.Size = new Size(236, 209);
            layoutRoot.TabIndex = 0;

            panelStep.Anchor = AnchorStyles.None;
            panelStep.ColumnCount = 3;
            layoutRoot.SetColumnSpan(panelStep, 3);
            panelStep.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 33.33333F));
            panelStep.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 33.33333F));
            panelStep.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 33.33334F));
            panelStep.Controls.Add(rbStep1, 0, 0);
            panelStep.Controls.Add(rbStep10, 1, 0);
            panelStep.Controls.Add(rbStep100, 2, 0);
            panelStep.Controls.Add(rbStep1000, 0, 1);
            panelStep.Controls.Add(rbStep5000, 1, 1);
            panelStep.Controls.Add(rbStep10000, 2, 1);
            panelStep.GrowStyle = TableLayoutPanelGrowStyle.FixedSize;
            panelStep.Location = new Point(5, 6);
            panelStep.Margin = new Padding(0);
            panelStep.Name = "panelStep";
            panelStep.RowCount = 2;
            panelStep.RowStyles.Add(new RowStyle(SizeType.Absolute, 27F));
            panelStep.RowStyles.Add(new RowStyle(SizeType.Absolute, 21F));
            panelStep.Size = new Size(226, 57);
            panelStep.TabIndex = 0;

            rbStep1.Anchor = AnchorStyles.None;
            rbStep1.Location = new Point(10, 3);
            rbStep1.Margin = new Padding(0);
            rbStep1.Name = "rbStep1";
            rbStep1.Size = new Size(55, 21);
            rbStep1.TabIndex = 0;
            rbStep1.TabStop = true;
            rbStep1.Text = "2      ";
            rbStep1.UseVisualStyleBackColor = true;

            rbStep10.Anchor = AnchorStyles.None;
            rbStep10.Location = new Point(85, 3);
            rbStep10.Margin = new Padding(0);
            rbStep10.Name = "rbStep10";
            rbStep10.Size = new Size(55, 21);
            rbStep10.TabIndex = 1;
            rbStep10.TabStop = true;
            rbStep10.Text = "10    ";
            rbStep10.UseVisualStyleBackColor = true;

            rbStep100.Anchor = AnchorStyles.None;
            rbStep100.AutoSize = true;
            rbStep100.Location = new Point(160, 3);
            rbStep100.Margin = new Padding(0);
            rbStep100.Name = "rbStep100";
            rbStep100.Size = new Size(55, 21);
            rbStep100.TabIndex = 2;
            rbStep100.TabStop = true;
            rbStep100.Text = "100  ";
            rbStep100.UseVisualStyleBackColor = true;

            rbStep1000.Anchor = AnchorStyles.None;
            rbStep1000.Location = new Point(10, 31);
            rbStep1000.Margin = new Padding(0);
            rbStep1000.Name = "rbStep1000";
            rbStep1000.Size = new Size(55, 21);
            rbStep1000.TabIndex = 3;
            rbStep1000.TabStop = true;
            rbStep1000.Text = "1000";
            rbStep1000.UseVisualStyleBackColor = true;
            rbStep1000.Visible = false;

            rbStep5000.Anchor = AnchorStyles.None;
            rbStep5000.Location = new Point(85, 31);
            rbStep5000.Margin = new Padding(0);
            rbStep5000.Name = "rbStep5000";
            rbStep5000.Size = new Size(55, 21);
            rbStep5000.TabIndex = 4;
            rbStep5000.TabStop = true;
            rbStep5000.Text = "5000";
            rbStep5000.UseVisualStyleBackColor = true;
            rbStep5000.Visible = false;

            rbStep10000.Anchor = AnchorStyles.None;
            rbStep10000.AutoSize = true;
            rbStep10000.Location = new Point(154, 31);
            rbStep10000.Margin = new Padding(0);
            rbStep10000.Name = "rbStep10000";
            rbStep10000.Size = new Size(67, 21);
            rbStep10000.TabIndex = 5;
            rbStep10000.TabStop = true;
            rbStep10000.Text = "10000";
            rbStep10000.UseVisualStyleBackColor = true;
            rbStep10000.Visible = false;

            btnXMinus.Dock = DockStyle.Fill;
            btnXMinus.Location = new Point(8, 66);
            btnXMinus.Name = "btnXMinus";
            btnXMinus.Size = new Size(50, 29);
            btnXMinus.TabIndex = 1;
            btnXMinus.Text = "X-";
            btnXMinus.UseVisualStyleBackColor = true;
            btnXMinus.Click += btnXMinus_Click;

            lblXValue.BackColor = Color.Black;
            lblXValue.BorderStyle = BorderStyle.FixedSingle;
            lblXValue.Dock = DockStyle.Fill;
            lblXValue.Font = new Font("Consolas", 12F, FontStyle.Bold);
            lblXValue.ForeColor = Color.Lime;
            lblXValue.Location = new Point(64, 63);
            lblXValue.Name = "lblXValue";
            lblXValue.Size = new Size(107, 35);
            lblXValue.TabIndex = 7;
            lblXValue.Text = "0";
            lblXValue.TextAlign = ContentAlignment.MiddleRight;

            btnXPlus.Dock = DockStyle.Fill;
            btnXPlus.Location = new Point(177, 66);
            btnXPlus.Name = "btnXPlus";
            btnXPlus.Size = new Size(51, 29);
            btnXPlus.TabIndex = 2;
            btnXPlus.Text = "X+";
            btnXPlus.UseVisualStyleBackColor = true;
            btnXPlus.Click += btnXPlus_Click;

            btnYMinus.Dock = DockStyle.Fill;
            btnYMinus.Location = new Point(8, 101);
            btnYMinus.Name = "btnYMinus";
            btnYMinus.Size = new Size(50, 29);
            btnYMinus.TabIndex = 3;
            btnYMinus.Text = "Y-";
            btnYMinus.UseVisualStyleBackColor = true;
            btnYMinus.Click += btnYMinus_Click;

            lblYValue.BackColor = Color.Black;
            lblYValue.BorderStyle = BorderStyle.FixedSingle;
            lblYValue.Dock = DockStyle.Fill;
            lblYValue.Font = new Font("Consolas", 12F, FontStyle.Bold);
            lblYValue.ForeColor = Color.Lime;
            lblYValue.Location = new Point(64, 98);
            lblYValue.Name = "lblYValue";
            lblYValue.Size = new Size(107, 35);
            lblYValue.TabIndex = 8;
            lblYValue.Text = "0";
            lblYValue.TextAlign = ContentAlignment.MiddleRight;

            btnYPlus.Dock = DockStyle.Fill;
            btnYPlus.Location = new Point(177, 101);
            btnYPlus.Name = "btnYPlus";
            btnYPlus.Size = new Size(51, 29);
            btnYPlus.TabIndex = 4;
            btnYPlus.Text = "Y+";
            btnYPlus.UseVisualStyleBackColor = true;
            btnYPlus.Click += btnYPlus_Click;

            btnZMinus.Dock = DockStyle.Fill;
            btnZMinus.Location = new Point(8, 136);
            btnZMinus.Name = "btnZMinus";
            btnZMinus.Size = new Size(50, 29);
            btnZMinus.TabIndex = 5;
            btnZMinus.Text = "Z- ↑";
            btnZMinus.UseVisualStyleBackColor = true;
            btnZMinus.Click += btnZMinus_Click;

            lblZValue.BackColor = Color.Black;
            lblZValue.BorderStyle = BorderStyle.FixedSingle;
            lblZValue.Dock = DockStyle.Fill;
            lblZValue.Font = new Font("Consolas", 12F, FontStyle.Bold);
            lblZValue.ForeColor = Color.Lime;
            lblZValue.Location = new Point(64, 133);
            lblZValue.Name = "lblZValue";
            lblZValue.Size = new Size(107, 35);
            lblZValue.TabIndex = 9;
            lblZValue.Text = "0";
            lblZValue.TextAlign = ContentAlignment.MiddleRight;

            btnZPlus.Dock = DockStyle.Fill;
            btnZPlus.Location = new Point(177, 136);
            btnZPlus.Name = "btnZPlus";
            btnZPlus.Size = new Size(51, 29);
            btnZPlus.TabIndex = 6;
            btnZPlus.Text = "Z+ ↓";
            btnZPlus.UseVisualStyleBackColor = true;
            btnZPlus.Click += btnZPlus_Click;

            btnRMinus.Dock = DockStyle.Fill;
            btnRMinus.Location = new Point(8, 171);
            btnRMinus.Name = "btnRMinus";
            btnRMinus.Size = new Size(50, 29);
            btnRMinus.TabIndex = 10;
            btnRMinus.Text = "R-";
            btnRMinus.UseVisualStyleBackColor = true;
            btnRMinus.Click += btnRMinus_Click;

            lblRValue.BackColor = Color.Black;
            lblRValue.BorderStyle = BorderStyle.FixedSingle;
            lblRValue.Dock = DockStyle.Fill;
            lblRValue.Font = new Font("Consolas", 12F, FontStyle.Bold);
            lblRValue.ForeColor = Color.Lime;
            lblRValue.Location = new Point(64, 168);
            lblRValue.Name = "lblRValue";
            lblRValue.Size = new Size(107, 35);
            lblRValue.TabIndex = 11;
            lblRValue.Text = "0";
            lblRValue.TextAlign = ContentAlignment.MiddleRight;

            btnRPlus.Dock = DockStyle.Fill;
            btnRPlus.Location = new Point(177, 171);
            btnRPlus.Name = "btnRPlus";
            btnRPlus.Size = new Size(51, 29);
            btnRPlus.TabIndex = 12;
            btnRPlus.Text = "R+";
            btnRPlus.UseVisualStyleBackColor = true;
            btnRPlus.Click += btnRPlus_Click;

            // UserControl properties
            AutoScaleDimensions = new SizeF(7F, 17F);
            AutoScaleMode = AutoScaleMode.Font;
            BorderStyle = BorderStyle.FixedSingle;
            Controls.Add(layoutRoot);
            Name = "Jog";
            Size = new Size(236, 209);
            layoutRoot.ResumeLayout(false);
            panelStep.ResumeLayout(false);
            panelStep.PerformLayout();
            ResumeLayout(false);
        }

        #endregion

        #endregion
    }
}
