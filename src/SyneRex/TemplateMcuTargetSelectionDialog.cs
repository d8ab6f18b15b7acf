
/*
 * A modal dialog lists candidate machines for a template download and reports the user's pick
 * through SelectedMachine. Each row keeps its MachineFarmRow in Tag, so the selection maps
 * straight back to the object without reading cell text. It closes with OK from the download
 * button, Enter or a row double-click, and with Cancel from the cancel button or Escape.
 */
namespace SyneRex;

internal sealed class TemplateMcuTargetSelectionDialog : Form
{
    private readonly DataGridView _grid;
    private readonly Button _download;

    /// <summary>
    /// This is null when no row is selected, for example when the machine list was empty.
    /// </summary>
    internal MachineFarmRow? SelectedMachine =>
        _grid.SelectedRows.Count > 0 ? _grid.SelectedRows[0].Tag as MachineFarmRow : null;

    internal TemplateMcuTargetSelectionDialog(HostProgramTemplate template,
        IReadOnlyList<MachineFarmRow> machines)
    {
        _grid = new DataGridView();
        _download = new Button { Text = "下一步：选择通道", AutoSize = true, DialogResult = DialogResult.OK };

        Text = "选择模板下载目标 MCU";
        StartPosition = FormStartPosition.CenterParent;
        MinimumSize = new Size(760, 400);
        ClientSize = new Size(940, 500);
        Font = new Font("Microsoft YaHei UI", 9F);

        var summary = new Label
        {
            Dock = DockStyle.Top,
            Height = 58,
            Padding = new Padding(10, 8, 10, 4),
            Text = $"模板：{template.Name}\r\nID：{template.PublicId}"
        };
        _grid.Dock = DockStyle.Fill;
        _grid.AllowUserToAddRows = false;
        _grid.AllowUserToDeleteRows = false;
        _grid.ReadOnly = true;
        _grid.MultiSelect = false;
        _grid.RowHeadersVisible = false;
        _grid.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
        _grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
        _grid.Columns.Add("name", "目标机器");
        _grid.Columns.Add("mcu", "MCU ID");
        _grid.Columns.Add("routes", "可用通道");
        _grid.Columns.Add("active", "最近活动");
        _grid.Columns[0].FillWeight = 95F;
        _grid.Columns[1].FillWeight = 145F;
        _grid.Columns[2].FillWeight = 135F;
        _grid.Columns[3].FillWeight = 80F;
        foreach (var machine in machines)
        {
            var rowIndex = _grid.Rows.Add(machine.DisplayName, machine.McuUniqueId,
                machine.ChannelSummary, machine.LastActivityAt.ToString("g"));
            _grid.Rows[rowIndex].Tag = machine;
        }
        if (_grid.Rows.Count > 0)
        {
            // The first machine is preselected so the dialog can be accepted straight away.
            _grid.Rows[0].Selected = true;
        }

        var buttons = new FlowLayoutPanel
        {
            Dock = DockStyle.Bottom,
            Height = 48,
            FlowDirection = FlowDirection.RightToLeft,
            Padding = new Padding(8),
            WrapContents = false
        };
        var cancel = new Button { Text = "取消", AutoSize = true, DialogResult = DialogResult.Cancel };
        // With RightToLeft flow, cancel is added first and sits at the far right, with download to
        // its left.
        buttons.Controls.Add(cancel);
        buttons.Controls.Add(_download);
        // The grid goes in first so that the bottom panel and top label claim their edges and the
        // grid fills what remains.
        Controls.Add(_grid);
        Controls.Add(buttons);
        Controls.Add(summary);
        AcceptButton = _download;
        CancelButton = cancel;

        // SelectionChanged fires only on a change, so the button keeps its initial enabled state
        // until one happens.
        _grid.SelectionChanged += (_, _) => _download.Enabled = SelectedMachine != null;
        _grid.CellDoubleClick += (_, eventArgs) =>
        {
            // A row index of -1 is the column header, which must not accept the dialog.
            if (eventArgs.RowIndex < 0)
            {
                return;
            }
            _grid.ClearSelection();
            _grid.Rows[eventArgs.RowIndex].Selected = true;
            DialogResult = DialogResult.OK;
            Close();
        };
    }
}
