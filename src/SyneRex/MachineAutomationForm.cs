using System.ComponentModel;

namespace SyneRex;

/// <summary>
/// The automation centre ("联动程序"): lists the saved automation programs, edits one row by row,
/// saves it (validated against the approved machines) and runs it on MachineAutomationEngine, one
/// run at a time; closing the window stops a run.
/// </summary>
internal sealed class MachineAutomationForm : Form
{
    private readonly MachineTcpListenerService _service;
    private readonly IAutomationStore _store;
    private readonly MachineAutomationEngine _engine;
    private readonly ListBox _programs = new() { Dock = DockStyle.Fill, IntegralHeight = false };
    private readonly TextBox _name = new() { Width = 260 };
    private readonly CheckBox _enabled = new() { Text = "启用", AutoSize = true };
    private readonly DataGridView _rows = new();
    private readonly Button _run = new() { Text = "运行", AutoSize = true };
    private readonly Button _stop = new() { Text = "停止", AutoSize = true, Enabled = false };
    private readonly Label _status = new() { Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft };
    private MachineAutomationProgram _program = new();
    private BindingList<MachineAutomationRow> _programRows = new();
    private CancellationTokenSource? _running;

    internal MachineAutomationForm(MachineTcpListenerService service)
        : this(service, MachineDataStoreFactory.CreateAutomationStore())
    {
    }

    internal MachineAutomationForm(MachineTcpListenerService service, IAutomationStore store)
    {
        _service = service;
        _store = store;
        _engine = new MachineAutomationEngine(service, store);
        _engine.StatusChanged += OnRunStatusChanged;
        Text = "联动程序";
        MinimumSize = new Size(980, 520);
        ClientSize = new Size(1240, 640);
        Font = new Font("Microsoft YaHei UI", 9F);
        BuildUi();
        ReloadPrograms(null);
        Edit(new MachineAutomationProgram());
        FormClosing += (_, _) => _running?.Cancel();
    }

    /// <summary>The program in the editor, with the grid's pending edit committed.</summary>
    internal MachineAutomationProgram CurrentProgram
    {
        get
        {
            _rows.EndEdit();
            _program.Name = _name.Text;
            _program.Enabled = _enabled.Checked;
            // Mono's combo cell stores the machine's shown name rather than its id (the
            // ValueMember); the name is turned back into the id here.
            var machines = (List<KeyValuePair<string, string>>)((DataGridViewComboBoxColumn)_rows.Columns[nameof(MachineAutomationRow.MachineId)]!).DataSource;
            foreach (var row in _programRows.Where(row => machines.All(choice => choice.Key != row.MachineId)))
                row.MachineId = machines.FirstOrDefault(choice => choice.Value == row.MachineId).Key ?? row.MachineId;
            _program.Rows = _programRows.ToList();
            return _program;
        }
    }

    private void BuildUi()
    {
        var layout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 3, Padding = new Padding(8) };
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 220));
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 30));

        var programButtons = new FlowLayoutPanel { AutoSize = true, Dock = DockStyle.Fill, WrapContents = false };
        programButtons.Controls.Add(CreateButton("新建", () => Edit(new MachineAutomationProgram())));
        programButtons.Controls.Add(CreateButton("刷新", () => ReloadPrograms(_program.ProgramId)));
        layout.Controls.Add(programButtons, 0, 0);
        _programs.DisplayMember = nameof(MachineAutomationProgram.Name);
        AppLocalization.ExcludeText(_programs);
        _programs.SelectedIndexChanged += (_, _) =>
        {
            if (_programs.SelectedItem is MachineAutomationProgram program && program.ProgramId != _program.ProgramId)
                Edit(program);
        };
        layout.Controls.Add(_programs, 0, 1);

        var editorButtons = new FlowLayoutPanel { AutoSize = true, Dock = DockStyle.Fill, WrapContents = false };
        editorButtons.Controls.Add(new Label { Text = "名称", AutoSize = true, Margin = new Padding(3, 8, 3, 3) });
        AppLocalization.ExcludeText(_name);
        editorButtons.Controls.Add(_name);
        editorButtons.Controls.Add(_enabled);
        editorButtons.Controls.Add(CreateButton("添加行", () => _programRows.Insert(InsertIndex(), new MachineAutomationRow())));
        editorButtons.Controls.Add(CreateButton("删除行", RemoveSelectedRow));
        editorButtons.Controls.Add(CreateButton("保存", () => TrySave(showResult: true)));
        _run.Click += async (_, _) => await RunAsync();
        _stop.Click += (_, _) => _running?.Cancel();
        editorButtons.Controls.Add(_run);
        editorButtons.Controls.Add(_stop);
        layout.Controls.Add(editorButtons, 1, 0);

        BuildRowGrid();
        layout.Controls.Add(_rows, 1, 1);
        AppLocalization.ExcludeText(_status);
        layout.Controls.Add(_status, 0, 2);
        layout.SetColumnSpan(_status, 2);
        Controls.Add(layout);
    }

    private static Button CreateButton(string text, Action click)
    {
        var button = new Button { Text = text, AutoSize = true };
        button.Click += (_, _) => click();
        return button;
    }

    private void BuildRowGrid()
    {
        _rows.Dock = DockStyle.Fill;
        _rows.AutoGenerateColumns = false;
        _rows.AllowUserToAddRows = false;
        _rows.RowHeadersWidth = 48;
        _rows.SelectionMode = DataGridViewSelectionMode.CellSelect;
        _rows.MultiSelect = false;
        _rows.DefaultCellStyle.Font = Font;
        _rows.ColumnHeadersDefaultCellStyle.Font = Font;
        AddTextColumn(nameof(MachineAutomationRow.Mark), "Mark", 70);
        AddComboColumn(nameof(MachineAutomationRow.Instruction), "指令", 190, MachineAutomationInstructions.All);
        var machine = AddComboColumn(nameof(MachineAutomationRow.MachineId), "机器", 150, Array.Empty<string>());
        machine.ValueMember = "Key";
        machine.DisplayMember = "Value";
        AddComboColumn(nameof(MachineAutomationRow.Condition), "条件", 90, ["Equals", "NotEquals"]);
        AddComboColumn(nameof(MachineAutomationRow.MachineState), "机器状态", 120,
            Enum.GetNames(typeof(MachineOperatingState)));
        AddComboColumn(nameof(MachineAutomationRow.Connectivity), "在线", 80, ["Online", "Offline"]);
        AddComboColumn(nameof(MachineAutomationRow.CountKind), "计数", 80, ["Current", "Total"]);
        AddComboColumn(nameof(MachineAutomationRow.Comparison), "比较", 120,
            ["Equal", "NotEqual", "Less", "LessOrEqual", "Greater", "GreaterOrEqual"]);
        AddTextColumn(nameof(MachineAutomationRow.CompareValue), "比较值", 70);
        AddTextColumn(nameof(MachineAutomationRow.TargetMark), "目标 Mark", 80);
        AddTextColumn(nameof(MachineAutomationRow.StableMilliseconds), "稳定(ms)", 70);
        AddTextColumn(nameof(MachineAutomationRow.TimerValue), "定时", 60);
        AddComboColumn(nameof(MachineAutomationRow.TimerUnit), "单位", 100, ["Milliseconds", "Seconds", "Minutes"]);
        AddTextColumn(nameof(MachineAutomationRow.TimeoutMilliseconds), "超时(ms)", 80);
        AddTextColumn(nameof(MachineAutomationRow.Comment), "注释", 140);
        // A stored value no list offers (a machine since forgotten) or a number typed wrongly is
        // reported in the status line instead of a dialog per cell.
        _rows.DataError += (_, eventArgs) =>
        {
            _status.Text = $"第{eventArgs.RowIndex + 1}行：{eventArgs.Exception?.Message}";
            eventArgs.ThrowException = false;
        };
        // Mono shows a combo cell's value, not its DisplayMember: the machine column shows names here.
        _rows.CellFormatting += (_, eventArgs) =>
        {
            if (eventArgs.ColumnIndex == machine.Index && eventArgs.Value is string id
                && ((List<KeyValuePair<string, string>>)machine.DataSource).FirstOrDefault(choice => choice.Key == id).Value is { } name)
            {
                eventArgs.Value = name;
                eventArgs.FormattingApplied = true;
            }
        };
        _rows.EditingControlShowing += (_, eventArgs) => AppLocalization.ExcludeText(eventArgs.Control);
        _rows.RowPostPaint += (_, eventArgs) => TextRenderer.DrawText(eventArgs.Graphics,
            (eventArgs.RowIndex + 1).ToString(), Font, new Point(eventArgs.RowBounds.Left + 8, eventArgs.RowBounds.Top + 4),
            ForeColor);
    }

    private void AddTextColumn(string property, string header, int width)
        => _rows.Columns.Add(new DataGridViewTextBoxColumn { DataPropertyName = property, Name = property, HeaderText = header, Width = width });

    private DataGridViewComboBoxColumn AddComboColumn(string property, string header, int width, string[] values)
    {
        var column = new DataGridViewComboBoxColumn
        {
            DataPropertyName = property,
            Name = property,
            HeaderText = header,
            Width = width,
            FlatStyle = FlatStyle.Flat,
            DisplayStyle = DataGridViewComboBoxDisplayStyle.DropDownButton
        };
        column.Items.AddRange(values.Cast<object>().ToArray());
        // The stored values are the engine's names; a translated text would be saved in their place.
        AppLocalization.ExcludeCellText(column);
        _rows.Columns.Add(column);
        return column;
    }

    /// <summary>The approved machines by id, with an empty entry for rows that name none.</summary>
    private List<KeyValuePair<string, string>> MachineChoices()
    {
        var choices = new List<KeyValuePair<string, string>> { new(string.Empty, "—") };
        choices.AddRange(_service.SnapshotFarmRows()
            .Where(row => row.MachineId.HasValue)
            .OrderBy(row => row.DisplayName, StringComparer.CurrentCultureIgnoreCase)
            .Select(row => new KeyValuePair<string, string>(row.MachineId!.Value.ToString("D"), row.DisplayName)));
        // A row that names a machine no longer approved keeps its id, shown as such.
        choices.AddRange(_programRows.Select(row => row.MachineId)
            .Where(id => id.Length > 0 && choices.All(choice => !string.Equals(choice.Key, id, StringComparison.OrdinalIgnoreCase)))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Select(id => new KeyValuePair<string, string>(id, id)));
        return choices;
    }

    private void Edit(MachineAutomationProgram program)
    {
        _program = program;
        _programRows = new BindingList<MachineAutomationRow>(program.Rows.ToList());
        var machine = (DataGridViewComboBoxColumn)_rows.Columns[nameof(MachineAutomationRow.MachineId)]!;
        machine.DataSource = MachineChoices();
        _rows.DataSource = _programRows;
        _name.Text = program.Name;
        _enabled.Checked = program.Enabled;
        _status.Text = program.Version > 0 ? $"{program.Name}：版本 {program.Version}" : "新联动程序（尚未保存）";
    }

    private void ReloadPrograms(Guid? selectedProgramId)
    {
        var programs = _store.LoadPrograms().ToList();
        _programs.DataSource = null;
        _programs.DataSource = programs;
        _programs.DisplayMember = nameof(MachineAutomationProgram.Name);
        var index = programs.FindIndex(program => program.ProgramId == selectedProgramId);
        _programs.SelectedIndex = index;
    }

    private int InsertIndex() => _rows.CurrentCell is { RowIndex: >= 0 } cell ? cell.RowIndex + 1 : _programRows.Count;

    private void RemoveSelectedRow()
    {
        if (_rows.CurrentCell is not { RowIndex: >= 0 } cell) return;
        _programRows.RemoveAt(cell.RowIndex);
    }

    /// <summary>
    /// Validates the program in the editor against the approved machines and saves it as a new
    /// version; a refused program is explained and not saved.
    /// </summary>
    internal bool TrySave(bool showResult)
    {
        var program = CurrentProgram;
        var knownMachines = _service.SnapshotFarmRows().Where(row => row.MachineId.HasValue)
            .Select(row => row.MachineId!.Value).ToArray();
        if (!MachineAutomationEngine.TryValidate(program, knownMachines, out var error))
        {
            _status.Text = error;
            AppMessageBox.Show(this, error, "联动程序", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return false;
        }
        try
        {
            _store.Save(program);
        }
        catch (Exception ex)
        {
            AppMessageBox.Show(this, "联动程序保存失败：" + ex.Message, "联动程序", MessageBoxButtons.OK, MessageBoxIcon.Error);
            return false;
        }
        _rows.Refresh();
        ReloadPrograms(program.ProgramId);
        _status.Text = $"{program.Name}：已保存，版本 {program.Version}";
        if (showResult)
            AppMessageBox.Show(this, "联动程序已保存。", "联动程序", MessageBoxButtons.OK, MessageBoxIcon.Information);
        return true;
    }

    /// <summary>Saves the program in the editor, then runs it until it ends, fails or is stopped.</summary>
    internal async Task RunAsync()
    {
        if (_running is not null || !TrySave(showResult: false)) return;
        var program = _program;
        using var running = new CancellationTokenSource();
        _running = running;
        _run.Enabled = false;
        _stop.Enabled = true;
        try
        {
            await Task.Run(() => _engine.RunAsync(program, running.Token));
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            if (!IsDisposed)
                AppMessageBox.Show(this, ex.Message, "联动程序运行失败", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
        finally
        {
            _running = null;
            if (!IsDisposed)
            {
                _run.Enabled = true;
                _stop.Enabled = false;
            }
        }
    }

    private void OnRunStatusChanged(int rowIndex, string text)
    {
        if (IsDisposed || !IsHandleCreated) return;
        if (InvokeRequired)
        {
            try { BeginInvoke(() => OnRunStatusChanged(rowIndex, text)); } catch (InvalidOperationException) { }
            return;
        }
        _status.Text = rowIndex < 0 ? $"{_program.Name}：{RunResultText(text)}" : text;
        if (rowIndex >= 0 && rowIndex < _rows.Rows.Count)
        {
            _rows.ClearSelection();
            _rows.Rows[rowIndex].Selected = true;
        }
    }

    private static string RunResultText(string result) => result switch
    {
        "Completed" => "运行完成",
        "Stopped" => "已停止",
        _ => result.StartsWith("Failed: ", StringComparison.Ordinal) ? "运行失败：" + result.Substring(8) : result
    };
}
