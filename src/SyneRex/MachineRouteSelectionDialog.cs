namespace SyneRex;

/// <summary>
/// Modal picker for the route (or COM port) a controller window opens over; the caller reads
/// SelectedRoute after an OK result. The choice on the current route is preselected.
/// </summary>
internal sealed class MachineRouteSelectionDialog : Form
{
    private readonly DataGridView _grid = new();
    private readonly Button _confirm = new() { Text = "确定", AutoSize = true, DialogResult = DialogResult.OK };

    internal MachineRouteChoice? SelectedRoute =>
        _grid.SelectedRows.Count > 0 ? _grid.SelectedRows[0].Tag as MachineRouteChoice : null;

    internal MachineRouteSelectionDialog(string title, IReadOnlyList<MachineRouteChoice> choices,
        MachineAccessRoute current = MachineAccessRoute.None)
    {
        Text = "选择 MCU 连接";
        StartPosition = FormStartPosition.CenterParent;
        MinimumSize = new Size(640, 320);
        ClientSize = new Size(760, 360);
        Font = new Font("Microsoft YaHei UI", 9F);

        var summary = new Label { Dock = DockStyle.Top, Height = 36, Padding = new Padding(10, 10, 10, 0), Text = title };
        AppLocalization.ExcludeText(summary);
        _grid.Dock = DockStyle.Fill;
        _grid.AllowUserToAddRows = false;
        _grid.AllowUserToDeleteRows = false;
        _grid.ReadOnly = true;
        _grid.MultiSelect = false;
        _grid.RowHeadersVisible = false;
        _grid.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
        _grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
        _grid.DefaultCellStyle.Font = Font;
        _grid.ColumnHeadersDefaultCellStyle.Font = Font;
        _grid.Columns.Add("route", "通道");
        _grid.Columns.Add("state", "状态");
        _grid.Columns.Add("description", "说明");
        _grid.Columns[0].FillWeight = 70F;
        _grid.Columns[1].FillWeight = 50F;
        _grid.Columns[2].FillWeight = 260F;
        foreach (var choice in choices)
        {
            var rowIndex = _grid.Rows.Add(choice.Title, choice.RequiresApproval ? "待批准" : "已批准", choice.Description);
            _grid.Rows[rowIndex].Tag = choice;
        }
        _grid.ClearSelection();
        var preselected = _grid.Rows.Cast<DataGridViewRow>()
            .FirstOrDefault(row => ((MachineRouteChoice)row.Tag!).Route == current && current != MachineAccessRoute.None)
            ?? _grid.Rows.Cast<DataGridViewRow>().FirstOrDefault();
        if (preselected is not null) preselected.Selected = true;

        var buttons = new FlowLayoutPanel
        {
            Dock = DockStyle.Bottom,
            Height = 48,
            FlowDirection = FlowDirection.RightToLeft,
            Padding = new Padding(8),
            WrapContents = false
        };
        var cancel = new Button { Text = "取消", AutoSize = true, DialogResult = DialogResult.Cancel };
        buttons.Controls.Add(cancel);
        buttons.Controls.Add(_confirm);
        Controls.Add(_grid);
        Controls.Add(buttons);
        Controls.Add(summary);
        AcceptButton = _confirm;
        CancelButton = cancel;
        _confirm.Enabled = SelectedRoute is not null;
        _grid.SelectionChanged += (_, _) => _confirm.Enabled = SelectedRoute is not null;
        _grid.CellDoubleClick += (_, eventArgs) =>
        {
            if (eventArgs.RowIndex < 0) return;
            _grid.ClearSelection();
            _grid.Rows[eventArgs.RowIndex].Selected = true;
            DialogResult = DialogResult.OK;
            Close();
        };
    }
}
