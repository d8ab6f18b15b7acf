/*
 * Builds the parts of the machine management window and keeps the machine list current: summary
 * cards, a database connection bar, a toolbar, the machine grid with localized state and action
 * cells, and two log monitors. The database status text is recomputed from DatabaseSettings when
 * the connection dialog closes with OK, or when a connection state change arrives for the
 * application data directory. Machine rows are published from cached metadata right away. A
 * background metadata read runs only when no read is busy and the refresh deadline has passed. A
 * revision counter lets a rename overrule a read that is already running, and a guard flag stops
 * the toolbar sizing pass from running inside itself.
 */
using System.Data.Common;
using Dalbezo.Data;

namespace SyneRex;

internal sealed partial class MachineManagementForm : Form
{
    /// <summary>
    /// Builds a fixed 230×72 bordered card with a muted title at the top and the caller's
    /// valueLabel below it. The caller keeps its own reference to valueLabel, so it can change the
    /// value later without looking up the card. A null valueColor falls back to TextPrimary.
    /// </summary>
    private static Control CreateSummaryCard(string title, Label valueLabel, string initialValue, Color? valueColor = null)
    {
        var card = new Panel
        {
            Size = new Size(230, 72),
            Margin = new Padding(0, 0, 12, 0),
            BackColor = PanelBack,
            BorderStyle = BorderStyle.FixedSingle
        };
        card.Controls.Add(new Label
        {
            Text = title,
            ForeColor = TextMuted,
            AutoSize = true,
            Location = new Point(14, 10)
        });
        valueLabel.Text = initialValue;
        valueLabel.ForeColor = valueColor ?? TextPrimary;
        valueLabel.Font = new Font("Microsoft YaHei UI", 15, FontStyle.Bold);
        valueLabel.AutoSize = true;
        valueLabel.Location = new Point(12, 33);
        card.Controls.Add(valueLabel);
        return card;
    }

    /// <summary>
    /// Lays out the connection button and the address label in one row that does not wrap. The
    /// label is fixed at 620 px wide, and AutoEllipsis truncates a long address instead of letting
    /// it push the row wider.
    /// </summary>
    private Control BuildDatabaseConnectionBar()
    {
        var layout = new FlowLayoutPanel { Dock = DockStyle.Fill, WrapContents = false, Padding = new Padding(0, 4, 0, 4), Margin = Padding.Empty };
        ConfigureButton(_databaseConnectionButton, "数据库连接", Color.FromArgb(106, 76, 145));
        _databaseAddress.Size = new Size(620, 30);
        _databaseAddress.TextAlign = ContentAlignment.MiddleLeft;
        _databaseAddress.AutoEllipsis = true;
        _databaseAddress.ForeColor = TextMuted;
        _databaseAddress.Margin = Padding.Empty;
        AppLocalization.ExcludeText(_databaseAddress);
        layout.Controls.Add(_databaseConnectionButton);
        layout.Controls.Add(_databaseAddress);
        return layout;
    }

    /// <summary>
    /// Opens the settings dialog modally, and `using` disposes it when it closes. The address text
    /// is refreshed only when the dialog returns OK, so a cancel leaves the current text as it is.
    /// </summary>
    private void OpenDatabaseConnection()
    {
        using var settings = new DatabaseConnectionForm(null);
        AppLocalization.Apply(settings);
        if (settings.ShowDialog(this) == DialogResult.OK) RefreshDatabaseAddress();
    }

    /// <summary>
    /// Each change for a different folder is ignored. Both paths go through GetFullPath and a
    /// case-insensitive compare, so a relative or differently cased spelling of the data directory
    /// still matches. Nothing is done once the form is closing or disposed.
    /// </summary>
    private void OnDatabaseConnectionStateChanged(string directory, DatabaseConnectionState state)
    {
        if (!string.Equals(Path.GetFullPath(directory), Path.GetFullPath(AppPaths.DataDirectory), StringComparison.OrdinalIgnoreCase)
            || _closing || IsDisposed) return;
        // A call from another thread is sent to the UI thread with BeginInvoke, but only when a
        // window handle exists; without a handle the update is dropped. InvalidOperationException
        // is caught because the handle can be destroyed between the check and the call while the
        // form closes.
        if (InvokeRequired) { if (IsHandleCreated) { try { BeginInvoke(RefreshDatabaseAddress); } catch (InvalidOperationException) { } } return; }
        RefreshDatabaseAddress();
    }

    /// <summary>
    /// Picks one of three texts. When GetState returns a non-null state, it shows the address plus
    /// Connected or Connection Failed, in Accent or Salmon. Otherwise, if database.json exists, it
    /// shows the preferred endpoint address, and any exception from Load shows the failure text. In
    /// every other case it shows SQLite Local.
    /// </summary>
    private void RefreshDatabaseAddress()
    {
        if (_closing || IsDisposed) return;
        var state = DatabaseSettings.GetState(AppPaths.DataDirectory);
        if (state is not null)
        {
            _databaseAddress.Text = state.Address + "  ·  " + (state.Connected ? AppLocalization.Text("已连接", "Connected") : AppLocalization.Text("连接失败", "Connection Failed"));
            _databaseAddress.ForeColor = state.Connected ? Accent : Color.Salmon;
        }
        else if (File.Exists(Path.Combine(AppPaths.DataDirectory, "database.json")))
        {
            try { _databaseAddress.Text = DatabaseSettings.Load(AppPaths.DataDirectory).PreferredEndpoint.Address; }
            catch { _databaseAddress.Text = AppLocalization.Text("数据库连接失败", "Database Connection Failed"); }
        }
        else _databaseAddress.Text = AppLocalization.Text("SQLite 本机", "SQLite Local");
    }

    /// <summary>
    /// The order of the Controls.Add calls sets the left-to-right order on screen, not the order of
    /// the ConfigureButton calls. Approve, reject and delete therefore come last. The user
    /// management button is shown only to a UI super administrator.
    /// </summary>
    private Control BuildToolbar()
    {
        var toolbar = new FlowLayoutPanel
        {
            Dock = DockStyle.Fill,
            FlowDirection = FlowDirection.LeftToRight,
            WrapContents = false,
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            MinimumSize = new Size(0, 48),
            BackColor = WindowBack,
            Padding = new Padding(0, 4, 0, 4),
            Margin = Padding.Empty
        };
        ConfigureButton(_openHostButton, "连接并加载程序", Color.FromArgb(52, 98, 150));
        ConfigureButton(_routeButton, "切换通道", Color.FromArgb(48, 112, 122));
        ConfigureButton(_renameMachineButton, "修改机器名称", Color.FromArgb(73, 105, 130));
        ConfigureButton(_approveButton, "添加", Accent);
        ConfigureButton(_rejectButton, "拒绝连接", Color.FromArgb(180, 70, 70));
        ConfigureButton(_forgetButton, "删除", Color.FromArgb(85, 90, 95));
        ConfigureButton(_automationButton, "联动程序", Color.FromArgb(80, 92, 168));
        ConfigureButton(_databaseButton, "数据库维护", Color.FromArgb(106, 76, 145));
        ConfigureButton(_templateButton, "程序与模板", Color.FromArgb(80, 92, 168));
        // With UseMnemonic off, an ampersand in these buttons' text is drawn as written instead of
        // being treated as an access-key marker.
        _openHostButton.UseMnemonic = false;
        _templateButton.UseMnemonic = false;
        ConfigureButton(_userManagementButton, "用户管理", Color.FromArgb(78, 82, 88));
        toolbar.Controls.Add(_openHostButton);
        toolbar.Controls.Add(_routeButton);
        toolbar.Controls.Add(_renameMachineButton);
        toolbar.Controls.Add(_automationButton);
        toolbar.Controls.Add(_databaseButton);
        toolbar.Controls.Add(_templateButton);
        toolbar.Controls.Add(_userManagementButton);
        toolbar.Controls.Add(_approveButton);
        toolbar.Controls.Add(_rejectButton);
        toolbar.Controls.Add(_forgetButton);
        _userManagementButton.Visible = HostAccountContext.IsUiSuperAdministrator;
        return toolbar;
    }

    /// <summary>
    /// The order matters: UpdateMachineActionButtonSizes drops the first element with Skip(1) when
    /// it fits the toolbar row. _databaseConnectionButton must stay first because it sits on its
    /// own bar and takes its width from _openHostButton.
    /// </summary>
    private Button[] MachineActionButtons() => [
        _databaseConnectionButton, _openHostButton, _routeButton, _renameMachineButton,
        _automationButton, _databaseButton, _templateButton, _userManagementButton,
        _approveButton, _rejectButton, _forgetButton
    ];

    /// <summary>
    /// The flag makes a call that arrives while a sizing pass is still running return at once. The
    /// finally block clears the flag even if a step throws.
    /// </summary>
    private void UpdateMachineActionButtonSizes()
    {
        if (_updatingMachineActionSizes) return;
        _updatingMachineActionSizes = true;
        try
        {
            var buttons = MachineActionButtons();
            var twoColumnButtons = new[] { _databaseConnectionButton, _openHostButton };
            foreach (var button in buttons)
            {
                // Every button is reset first, so limits from an earlier pass do not carry over.
                // The two primary buttons lose AutoSize so that the fixed size set below is kept.
                button.MinimumSize = Size.Empty;
                button.AutoSize = !twoColumnButtons.Contains(button);
                button.Margin = new Padding(0, 0, ScaleToDpi(6), 0);
            }
            // The primary size is the wider of 170 scaled pixels and the widest preferred width of
            // the two primary buttons. Its height is the taller of 32 scaled pixels and the
            // tallest preferred height of all buttons, so every button ends up the same height.
            var primarySize = new Size(
                Math.Max(
                    ScaleToDpi(170),
                    twoColumnButtons.Max(button => button.GetPreferredSize(Size.Empty).Width)),
                Math.Max(
                    ScaleToDpi(32),
                    buttons.Max(button => button.GetPreferredSize(Size.Empty).Height)));
            foreach (var button in buttons)
            {
                if (twoColumnButtons.Contains(button))
                    button.Size = primarySize;
                else
                    button.MinimumSize = new Size(0, primarySize.Height);
            }
            _databaseAddress.Height = primarySize.Height;
            var secondaryButtons = buttons.Skip(1).ToArray();
            // The toolbar row gets the client width minus 32 scaled pixels, and never less than 1.
            // _openHostButton is measured at its fixed primary width rather than its preferred
            // width.
            var available = Math.Max(1, ClientSize.Width - ScaleToDpi(32));
            var widths = secondaryButtons.Select(button => button == _openHostButton
                ? primarySize.Width
                : button.GetPreferredSize(Size.Empty).Width).ToArray();
            var margin = ScaleToDpi(6);
            // When the buttons plus 6 px gaps do not fit, the gap drops to 3 px before any button
            // is shrunk.
            if (widths.Sum() + margin * secondaryButtons.Length > available)
                margin = ScaleToDpi(3);
            // The scale is capped at 1, so buttons never grow. For example, with 1000 px
            // available, ten buttons whose widths total 1200, and a 3 px gap, the scale is (1000 −
            // 30) / 1200 ≈ 0.808. A 120 px button then becomes floor(96.99) = 96 px, with its text
            // cut off by AutoEllipsis.
            var scale = Math.Min(1,
                (double)Math.Max(1, available - margin * secondaryButtons.Length)
                / widths.Sum());
            for (var index = 0; index < secondaryButtons.Length; index++)
            {
                var button = secondaryButtons[index];
                button.Margin = new Padding(0, 0, margin, 0);
                button.AutoEllipsis = true;
                if (scale < 1)
                {
                    var width = Math.Max(1, (int)Math.Floor(widths[index] * scale));
                    button.AutoSize = false;
                    button.Width = width;
                }
            }
            // The connection button copies _openHostButton's final width, which may have been
            // scaled down above, so the two bars stay lined up.
            _databaseConnectionButton.Width = _openHostButton.Width;
        }
        finally { _updatingMachineActionSizes = false; }
    }

    /// <summary>
    /// Gives a button flat, borderless styling with white text on the given color, and AutoSize on.
    /// The margin and AutoSize set here are replaced for toolbar buttons whenever
    /// UpdateMachineActionButtonSizes runs.
    /// </summary>
    private static void ConfigureButton(Button button, string text, Color color)
    {
        button.Text = text;
        button.AutoSize = true;
        button.FlatStyle = FlatStyle.Flat;
        button.FlatAppearance.BorderSize = 0;
        button.BackColor = color;
        button.ForeColor = Color.White;
        button.Margin = new Padding(10, 0, 0, 0);
        button.Padding = new Padding(8, 2, 8, 2);
    }

    /// <summary>
    /// The grid is read-only, selects one full row at a time, and fills its width. Text columns
    /// share the spare width by FillWeight and never go below their minimum widths, while the three
    /// action button columns keep fixed widths.
    /// </summary>
    private Control BuildMachineGrid()
    {
        _machineGrid.Dock = DockStyle.Fill;
        _machineGrid.BackgroundColor = PanelBack;
        _machineGrid.BorderStyle = BorderStyle.FixedSingle;
        _machineGrid.GridColor = BorderColor;
        _machineGrid.RowHeadersVisible = false;
        _machineGrid.AllowUserToAddRows = false;
        _machineGrid.AllowUserToDeleteRows = false;
        _machineGrid.AllowUserToResizeColumns = true;
        _machineGrid.AllowUserToResizeRows = false;
        _machineGrid.ReadOnly = true;
        _machineGrid.EditMode = DataGridViewEditMode.EditProgrammatically;
        _machineGrid.MultiSelect = false;
        _machineGrid.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
        _machineGrid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
        _machineGrid.AutoSizeRowsMode = DataGridViewAutoSizeRowsMode.None;
        _machineGrid.RowTemplate.Height = 34;
        _machineGrid.EnableHeadersVisualStyles = false;
        _machineGrid.ColumnHeadersDefaultCellStyle = new DataGridViewCellStyle
        {
            BackColor = Color.FromArgb(38, 41, 44),
            ForeColor = TextPrimary,
            SelectionBackColor = Color.FromArgb(38, 41, 44),
            Font = new Font(Font, FontStyle.Bold),
            Alignment = DataGridViewContentAlignment.MiddleCenter
        };
        _machineGrid.DefaultCellStyle = new DataGridViewCellStyle
        {
            BackColor = PanelBack,
            ForeColor = TextPrimary,
            SelectionBackColor = Color.FromArgb(50, 72, 65),
            SelectionForeColor = Color.White,
            Alignment = DataGridViewContentAlignment.MiddleCenter
        };
        AddColumn("state", "状态", 80, 10f);
        AddColumn("mcuId", "设备 ID", 203, 22.91f);
        _machineGrid.Columns["mcuId"]!.ToolTipText = AppLocalization.Translate("MCU 唯一 ID；直连、Wifi 和 BLE 使用同一个 ID");
        AddColumn("name", "设备名称", 123, 15.3f);
        AppLocalization.ExcludeCellText(_machineGrid.Columns["name"]!);
        AddColumn("currentCount", "当前计数", 80, 10f);
        AddColumn("totalCount", "总计数", 80, 10f);
        AddColumn("channel", "连接方式", 95, 12f);
        AddColumn("controlOwner", "控制权", 89, 11.05f);
        AddColumn("location", "MAC", 134, 18.12f);
        AddColumn("signal", "信号 RSSI", 82, 7f);
        _machineGrid.Columns["signal"]!.ToolTipText = "BLE 接收信号强度；数值越接近 0 dBm，信号越强";
        AddActionColumn("runPause", "运行/暂停", 88);
        AddActionColumn("stop", "停机", 64);
        AddActionColumn("emergency", "急停/复位", 100);
        foreach (DataGridViewColumn column in _machineGrid.Columns)
            column.ReadOnly = true;

        // Header cells (index −1) are skipped. Action cells store the raw Chinese action word and
        // are shown translated. The state color is chosen from the raw stored value before it is
        // translated, so the switch keys must match the values the rows hold, not the display
        // text. Unknown states are drawn in TextMuted.
        _machineGrid.CellFormatting += (_, args) =>
        {
            if (args.ColumnIndex < 0 || args.RowIndex < 0) return;
            var column = _machineGrid.Columns[args.ColumnIndex].Name;
            if (column is "runPause" or "stop" or "emergency")
            {
                args.Value = TranslateMachineAction(Convert.ToString(args.Value) ?? string.Empty);
                args.FormattingApplied = true;
                return;
            }
            if (column != "state") return;
            var state = Convert.ToString(args.Value) ?? "";
            var style = args.CellStyle;
            style.ForeColor = state switch
            {
                "运行" => Accent,
                "在线" => Accent,
                "暂停" => Color.Orange,
                "停机" => TextPrimary,
                "急停" => Color.IndianRed,
                "故障" => Color.Red,
                "待批准" => Color.Orange,
                "已批准/连接中" => Color.Orange,
                "已拒绝" => Color.IndianRed,
                _ => TextMuted
            };
            args.Value = TranslateMachineStatus(state);
            args.FormattingApplied = true;
        };
        _machineGrid.SortCompare += CompareMachineGridRows;
        return _machineGrid;
    }

    /// <summary>
    /// Known states get explicit Chinese and English pairs. Any other value goes through
    /// AppLocalization.Translate, so a new state still shows text even without a color or pair of
    /// its own.
    /// </summary>
    private static string TranslateMachineStatus(string state) => state switch
    {
        "空闲" => AppLocalization.Text("空闲", "Idle"),
        "运行" => AppLocalization.Text("运行", "Running"),
        "暂停" => AppLocalization.Text("暂停", "Paused"),
        "停机" => AppLocalization.Text("停机", "Stopped"),
        "离线" => AppLocalization.Text("离线", "Offline"),
        "急停" => AppLocalization.Text("急停", "Emergency stopped"),
        "故障" => AppLocalization.Text("故障", "Fault"),
        "在线" => AppLocalization.Text("在线", "Online"),
        "待批准" => AppLocalization.Text("待批准", "Pending approval"),
        "已批准/连接中" => AppLocalization.Text("已批准/连接中", "Approved / connecting"),
        "已拒绝" => AppLocalization.Text("已拒绝", "Rejected"),
        "等待MCU ID" => AppLocalization.Text("等待MCU ID", "Waiting for MCU ID"),
        _ => AppLocalization.Translate(state)
    };

    private static string TranslateMachineAction(string action) => action switch
    {
        "运行" => AppLocalization.Text("运行", "Run"),
        "暂停" => AppLocalization.Text("暂停", "Pause"),
        "继续" => AppLocalization.Text("继续", "Resume"),
        "停机" => AppLocalization.Text("停机", "Stop"),
        "急停" => AppLocalization.Text("急停", "E-Stop"),
        "复位" => AppLocalization.Text("复位", "Reset"),
        _ => AppLocalization.Translate(action)
    };

    /// <summary>
    /// Adds a fill-mode text column. Its share of spare width is fillWeight divided by the total of
    /// all fill weights. Sorting is automatic unless sortable is false.
    /// </summary>
    private void AddColumn(
        string name, string header, int minimumWidth, float fillWeight, bool sortable = true)
    {
        _machineGrid.Columns.Add(new DataGridViewTextBoxColumn
        {
            Name = name,
            HeaderText = header,
            MinimumWidth = minimumWidth,
            FillWeight = fillWeight,
            AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill,
            Resizable = DataGridViewTriState.True,
            SortMode = sortable
                ? DataGridViewColumnSortMode.Automatic
                : DataGridViewColumnSortMode.NotSortable
        });
    }

    /// <summary>
    /// With UseColumnTextForButtonValue off, each row's button shows its own cell value, for
    /// example Pause rather than Run. CellFormatting translates that value.
    /// </summary>
    private void AddActionColumn(string name, string header, int width)
    {
        _machineGrid.Columns.Add(new DataGridViewButtonColumn
        {
            Name = name,
            HeaderText = header,
            MinimumWidth = width,
            Width = width,
            AutoSizeMode = DataGridViewAutoSizeColumnMode.None,
            Resizable = DataGridViewTriState.True,
            SortMode = DataGridViewColumnSortMode.Automatic,
            FlatStyle = FlatStyle.Flat,
            UseColumnTextForButtonValue = false
        });
    }

    /// <summary>
    /// Setting Handled replaces the grid's default compare for every column. Counters compare as
    /// numbers, so "9" sorts before "10", where a plain string compare would put "10" first. Signal
    /// uses CompareRssiValues. Every other column uses a case-insensitive current-culture string
    /// compare, and a null value counts as an empty string.
    /// </summary>
    private void CompareMachineGridRows(
        object? sender, DataGridViewSortCompareEventArgs args)
    {
        var comparison = args.Column.Name switch
        {
            "currentCount" or "totalCount" =>
                CompareCounterValues(args.CellValue1, args.CellValue2),
            "signal" =>
                CompareRssiValues(args.CellValue1, args.CellValue2),
            _ =>
                StringComparer.CurrentCultureIgnoreCase.Compare(
                    Convert.ToString(args.CellValue1) ?? string.Empty,
                    Convert.ToString(args.CellValue2) ?? string.Empty)
        };
        // Sorting by one column alone leaves tied rows in an arbitrary
        // order. Use name and key as stable tie-breakers.
        if (comparison == 0)
        {
            // Rows whose Tag is not a MachineFarmRow compare as an empty name and key, so they tie
            // with each other.
            var first = _machineGrid.Rows[args.RowIndex1].Tag as MachineFarmRow;
            var second = _machineGrid.Rows[args.RowIndex2].Tag as MachineFarmRow;
            comparison = StringComparer.CurrentCultureIgnoreCase.Compare(
                first?.DisplayName ?? string.Empty,
                second?.DisplayName ?? string.Empty);
            if (comparison == 0)
                comparison = StringComparer.OrdinalIgnoreCase.Compare(
                    first?.Key ?? string.Empty, second?.Key ?? string.Empty);
        }

        args.SortResult = comparison;
        args.Handled = true;
    }

    /// <summary>
    /// Both values go through long.TryParse. For example, "5" against "" returns −1, so the
    /// numbered row comes first. Two non-numbers fall back to a case-insensitive string compare.
    /// </summary>
    private static int CompareCounterValues(
        object? leftValue, object? rightValue)
    {
        var leftIsNumber = long.TryParse(
            Convert.ToString(leftValue), out var left);
        var rightIsNumber = long.TryParse(
            Convert.ToString(rightValue), out var right);
        // Keep real machine numbers ahead of blank or malformed counters; all
        // such rows still fall to the stable secondary comparison in the caller.
        if (leftIsNumber && rightIsNumber) return left.CompareTo(right);
        if (leftIsNumber != rightIsNumber) return leftIsNumber ? -1 : 1;
        return StringComparer.CurrentCultureIgnoreCase.Compare(
            Convert.ToString(leftValue) ?? string.Empty,
            Convert.ToString(rightValue) ?? string.Empty);
    }

    /// <summary>
    /// Splits the log area into two equal halves: received machine data on the left and the
    /// connection log on the right.
    /// </summary>
    private Control BuildLogPanel()
    {
        var layout = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 2,
            RowCount = 1,
            BackColor = WindowBack
        };
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
        layout.Controls.Add(BuildTextMonitor("机器 → Host 接收", _receiveBox), 0, 0);
        layout.Controls.Add(BuildTextMonitor("连接日志", _logBox), 1, 0);
        return layout;
    }

    /// <summary>
    /// The caller passes in the text box and keeps it, so text can be appended there later. This
    /// method only docks and styles the box as a read-only, scrolling, monospaced view inside a
    /// titled group.
    /// </summary>
    private static Control BuildTextMonitor(string title, TextBox textBox)
    {
        var group = new GroupBox { Text = title, Dock = DockStyle.Fill, ForeColor = TextMuted, Padding = new Padding(8), Margin = new Padding(3) };
        textBox.Dock = DockStyle.Fill;
        textBox.Multiline = true;
        textBox.ReadOnly = true;
        textBox.ScrollBars = ScrollBars.Vertical;
        textBox.BackColor = Color.FromArgb(13, 15, 16);
        textBox.ForeColor = Color.FromArgb(195, 205, 200);
        textBox.BorderStyle = BorderStyle.None;
        textBox.Font = new Font("Consolas", 9);
        group.Controls.Add(textBox);
        return group;
    }

    private void RefreshMachineRows()
    {
        // Invalidate the TTL snapshot before fetching so a renamed MCU cannot be
        // resurrected by a rolling poll that began just ahead of the change. A
        // stale refresh still returns the old cache, but its finishing clock
        // leaves the invalidated time in place and the next tick starts again.
        _machineMetadataRevision++;
        // Moving the deadline to MinValue makes the time check in RefreshMachineRowsCached pass,
        // so a new read starts now unless another read is still busy.
        _machineMetadataRefreshAfter = DateTime.MinValue;
        RefreshMachineRowsCached();
    }

    // Probe every device, but let the metadata revision guard prevent a stale
    // database read from resurrecting a completed rename after the synchronous
    // refresh has already rebuilt the view.
    private void RefreshMachineRowsCached()
    {
        if (_closing || IsDisposed) return;
        // Publish a complete cached/probed merge immediately; never show
        // database metadata with an MCU's live online or control-owner state.
        ApplyCachedMachineRows();
        // When a read is busy or the deadline has not passed, only the cached rows above are
        // shown. At most one metadata read runs at a time.
        if (_machineRowsRefreshBusy || DateTime.UtcNow < _machineMetadataRefreshAfter) return;
        _machineRowsRefreshBusy = true;
        // The revision is captured when the read starts, so the read can later tell whether a
        // rename bumped the counter while it was running. The task is kept in a field rather than
        // awaited here.
        _machineRowsRefreshTask = RefreshMachineRowsAsync(_machineMetadataRevision);
    }

    private async Task RefreshMachineRowsAsync(int revision)
    {
        try
        {
            // The database read runs on the thread pool. The await resumes on the caller's
            // synchronization context, so the field updates after it happen on the UI thread.
            var metadata = await Task.Run(() => _service.ReadFarmMetadata());
            if (_closing || IsDisposed) return;
            // The metadata is replaced only after a successful read. A failed read keeps the last
            // good metadata. Exceptions other than IOException and DbException are not caught here
            // and end up in the stored task.
            _machineMetadata = metadata;
        }
        catch (Exception ex) when (ex is IOException or DbException)
        {
            // Startup can race database service configuration. Keep the
            // just-published live cache and retry the durable metadata after
            // the short poll interval; never blank the operator's list.
            if (!_closing && !IsDisposed) RefreshDatabaseAddress();
        }
        finally
        {
            _machineRowsRefreshBusy = false;
            // The next deadline is set only when no rename happened during the read. For example,
            // if revision 4 was captured and a rename moved the counter to 5, the deadline stays
            // at MinValue. The chained call below then passes the time check and starts a read
            // with revision 5.
            if (revision == _machineMetadataRevision)
                _machineMetadataRefreshAfter =
                    DateTime.UtcNow.AddSeconds(MachineMetadataRefreshSeconds);
        }

        // The finally block has already run on the early return after the read, so the busy flag
        // is never left set when the form closes mid-read.
        if (_closing || IsDisposed) return;
        ApplyCachedMachineRows();
        // A rename or governance change during the metadata read superseded this
        // snapshot. Chain the fresh read without waiting for the next poll tick.
        if (revision != _machineMetadataRevision) RefreshMachineRowsCached();
    }

    /// <summary>
    /// Rebuilds rows from the current metadata through the service, applies route preferences, and
    /// stores the result in _machineRowsSnapshot before pushing it to the grid. Both the timed path
    /// and the async path use this method, so they always show the same merge.
    /// </summary>
    private void ApplyCachedMachineRows()
    {
        _machineRowsSnapshot = WithRoutePreferences(_service.SnapshotFarmRowsFromMetadata(_machineMetadata));
        ApplyMachineRows(_machineRowsSnapshot);
    }
}
