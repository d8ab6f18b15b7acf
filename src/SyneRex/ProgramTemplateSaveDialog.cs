/*
 * A modal dialog with two modes. The save mode asks for a template name and optional description.
 * Once SetExistingTemplates is called, it also shows the stored project-scope templates, newest
 * first, and picking one or typing a matching name marks that template to be overwritten after a
 * confirmation. The selection-only mode, built from a list of choices, lists them read-only and
 * sets SelectedChoice when Load is pressed or a row is double-clicked. The layout method casts
 * AcceptButton and CancelButton to Button, so it must run after the main constructor has created
 * those buttons.
 */
namespace SyneRex;

using System.Linq;

/// <summary>Small dialogs for project templates.</summary>
internal sealed class ProgramTemplateSaveDialog : Form {
    private readonly TextBox _name = new();
    private readonly TextBox _description = new();
    private readonly Label _descriptionLabel = new();
    private readonly CheckBox _systemSettings = new();
    private readonly DataGridView _templates = new();
    private IReadOnlyList<HostProgramTemplate> _existingTemplates = [];
    private HostProgramTemplate? _descriptionTemplate;
    private Guid? _preferredTemplateId;
    private bool _selectionOnly;
    internal WorkspaceTemplateChoice? SelectedChoice { get; private set; }
    internal string TemplateName => _name.Text.Trim();
    internal string Description => _description.Text.Trim();
    internal bool IncludesSystemSettings => _systemSettings.Checked;
    /// <summary>
    /// The template with the preferred id wins only if its name still matches the typed name
    /// ignoring case; otherwise the first name match is taken, and with no match nothing is
    /// overwritten.
    /// </summary>
    internal HostProgramTemplate? TemplateToOverwrite => _existingTemplates.FirstOrDefault(template =>
        template.TemplateId == _preferredTemplateId && string.Equals(template.Name, TemplateName, StringComparison.OrdinalIgnoreCase)) ??
        _existingTemplates.FirstOrDefault(template => string.Equals(template.Name, TemplateName, StringComparison.OrdinalIgnoreCase));
    internal void SetExistingTemplates(IReadOnlyList<HostProgramTemplate> templates, Guid? preferredTemplateId) {
        // Only "Project" scope templates are kept, newest first, and ConfigureTemplateList then
        // enlarges the dialog to hold the grid.
        _existingTemplates = [.. templates.Where(template => template.Scope == "Project").OrderByDescending(template => template.CreatedAtUtc)];
        _preferredTemplateId = preferredTemplateId;
        ConfigureTemplateList();
        foreach (HostProgramTemplate template in _existingTemplates) {
            // Cell values follow column creation order: name, local time, description, public id.
            int row = _templates.Rows.Add(template.Name, template.CreatedAtUtc.LocalDateTime.ToString("g"), template.Description, template.PublicId);
            _templates.Rows[row].Tag = template;
        }
        HostProgramTemplate? selected = _existingTemplates.FirstOrDefault(template => template.TemplateId == preferredTemplateId);
        // Only the name assignment depends on the if; the description refresh runs in every case.
        if (selected is not null) _name.Text = selected.Name; UpdateDescriptionFromSelection();
    }
    private void ConfigureTemplateList() {
        ClientSize = new(640, 458); _name.Width = 604;
        Controls.Add(new Label { Text = "已有模板（双击选择）", Location = new(18, 78), AutoSize = true });
        _templates.SetBounds(18, 102, 604, 170); _templates.AllowUserToAddRows = false; _templates.AllowUserToDeleteRows = false;
        _templates.ReadOnly = true; _templates.MultiSelect = false; _templates.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
        _templates.AutoGenerateColumns = false; _templates.RowHeadersVisible = false;
        _templates.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "模板名称", Width = 250 });
        _templates.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "保存时间", Width = 145 });
        _templates.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "说明", AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill });
        AppLocalization.ExcludeCellText(_templates.Columns[0]); AppLocalization.ExcludeCellText(_templates.Columns[2]);
        int idColumn = _templates.Columns.Add(new DataGridViewTextBoxColumn { Name = "PublicId", HeaderText = "ID", Width = 85 });
        // The ID column is added last, so row values put the id fourth, but it is displayed first.
        _templates.Columns[idColumn].DisplayIndex = 0; AppLocalization.ExcludeCellText(_templates.Columns[idColumn]);
        _templates.Columns[0].Width = 165;
        _templates.CellDoubleClick += (_, e) => {
            if (e.RowIndex < 0) return;
            // In selection-only mode a double-click makes the row current and presses Load, which
            // reads CurrentRow.
            if (_selectionOnly) { _templates.CurrentCell = _templates.Rows[e.RowIndex].Cells[0]; AcceptButton?.PerformClick(); return; }
            if (_templates.Rows[e.RowIndex].Tag is not HostProgramTemplate template) return;
            // The id is set before the name so that TemplateToOverwrite, used by the description
            // refresh and by the save button, prefers this exact template.
            _preferredTemplateId = template.TemplateId; _name.Text = template.Name; UpdateDescriptionFromSelection(); AcceptButton?.PerformClick();
        };
        Controls.Add(_templates);
        _descriptionLabel.Location = new(18, 282); _description.SetBounds(18, 306, 604, 54);
        _systemSettings.SetBounds(18, 368, 604, 28); ((Button)AcceptButton).Location = new(436, 410); ((Button)CancelButton).Location = new(534, 410);
    }
    private void UpdateDescriptionFromSelection() {
        if (_selectionOnly) return;
        HostProgramTemplate? template = TemplateToOverwrite;
        // The description is replaced only if the user left it as the last auto-filled text; e.g.
        // with it still showing template A's description, switching to B shows B's, but an edited
        // text is kept.
        if (_description.Text == (_descriptionTemplate?.Description ?? string.Empty)) _description.Text = template?.Description ?? string.Empty;
        _descriptionTemplate = template;
    }
    internal ProgramTemplateSaveDialog(IReadOnlyList<WorkspaceTemplateChoice> choices, string title) : this("", false, title) {
        // Runs after the chained constructor, which creates the buttons that ConfigureTemplateList
        // moves.
        _selectionOnly = true; ConfigureTemplateList();
        _name.ReadOnly = _description.ReadOnly = true;
        _descriptionLabel.Text = "说明";
        ((Button)AcceptButton).Text = "加载";
        ((Button)AcceptButton).Enabled = choices.Count > 0;
        _templates.CurrentCellChanged += (_, _) => ShowChoiceDescription();
        foreach (WorkspaceTemplateChoice choice in choices) {
            // Choices without a public id show their Id in the hyphenated "D" format.
            int row = _templates.Rows.Add(choice.Name, choice.CreatedAtUtc.LocalDateTime.ToString("g"), choice.Description, string.IsNullOrEmpty(choice.PublicId) ? choice.Id.ToString("D") : choice.PublicId);
            _templates.Rows[row].Tag = choice;
        }
        // Starts on the row of the empty template, if the list contains it.
        DataGridViewRow? emptyRow = _templates.Rows.Cast<DataGridViewRow>().FirstOrDefault(row => (row.Tag as WorkspaceTemplateChoice)?.Id == ProgramWorkspace.EmptyTemplateId);
        if (emptyRow is not null) _templates.CurrentCell = emptyRow.Cells[0];
        // Mono's grid makes its first row current once shown, so the empty template is made current again then.
        if (emptyRow is not null) Shown += (_, _) => _templates.CurrentCell = emptyRow.Cells[0];
        ShowChoiceDescription();
    }
    private void ShowChoiceDescription() {
        WorkspaceTemplateChoice? choice = _templates.CurrentRow?.Tag as WorkspaceTemplateChoice;
        // With no current row both boxes are cleared.
        _name.Text = choice?.Name ?? ""; _description.Text = choice?.Description ?? "";
    }
    internal ProgramTemplateSaveDialog(string suggestedName, bool allowSystemSettings) : this(suggestedName, allowSystemSettings, null) { }
    internal ProgramTemplateSaveDialog(string suggestedName, bool allowSystemSettings, string? title) {
        Text = title ?? (allowSystemSettings ? "保存为整机模板" : "保存为单任务模板"); StartPosition = FormStartPosition.CenterParent;
        FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = false; MinimizeBox = false; ShowInTaskbar = false;
        // The dialog is 35 pixels taller when the system-settings check box is shown.
        ClientSize = new(480, allowSystemSettings ? 250 : 215); Font = new("Microsoft YaHei UI", 9F);
        Controls.Add(new Label { Text = "模板名称", Location = new(18, 18), AutoSize = true });
        _name.Location = new(18, 42); _name.Size = new(444, 28); _name.MaxLength = 96; AppLocalization.ExcludeText(_name); _name.Text = suggestedName; _name.TextChanged += (_, _) => UpdateDescriptionFromSelection(); Controls.Add(_name);
        _descriptionLabel.Text = "说明（可选）"; _descriptionLabel.Location = new(18, 82); _descriptionLabel.AutoSize = true; Controls.Add(_descriptionLabel);
        _description.Location = new(18, 106); _description.Size = new(444, 54); _description.Multiline = true; _description.MaxLength = 500; AppLocalization.ExcludeText(_description); Controls.Add(_description);
        if (allowSystemSettings) {
            _systemSettings.Text = "包含系统参数（复制到其他机器时需谨慎）"; _systemSettings.Location = new(18, 169); _systemSettings.Size = new(360, 28);
            // System settings are always included in this mode; the box is checked and disabled so
            // it cannot be cleared.
            _systemSettings.Checked = true; _systemSettings.Enabled = false; Controls.Add(_systemSettings);
        }
        int buttonTop = allowSystemSettings ? 206 : 171;
        Button save = new() { Text = "保存", Location = new(276, buttonTop), Size = new(88, 32) }; Button cancel = new() { Text = "取消", DialogResult = DialogResult.Cancel, Location = new(374, buttonTop), Size = new(88, 32) };
        // In selection-only mode Load does nothing until a row is current, then returns its choice
        // with OK.
        save.Click += (_, _) => { if (_selectionOnly) { if (_templates.CurrentRow?.Tag is not WorkspaceTemplateChoice choice) return; SelectedChoice = choice; DialogResult = DialogResult.OK; Close(); return; }
            if (TemplateName.Length == 0) { AppMessageBox.Show(this, "请填写模板名称。", "保存模板", MessageBoxButtons.OK, MessageBoxIcon.Information); _name.Focus(); return; }
            // Overwriting asks first with No as the default button; anything but Yes leaves the
            // dialog open.
            HostProgramTemplate? target=TemplateToOverwrite; if(target is not null&&AppMessageBox.Show(this,string.Format(AppLocalization.Text("已存在同名整机模板“{0}”。是否覆盖？","A full machine template named “{0}” already exists. Overwrite it?"),target.Name),AppLocalization.Text("覆盖模板","Overwrite Template"),MessageBoxButtons.YesNo,MessageBoxIcon.Question,MessageBoxDefaultButton.Button2)!=DialogResult.Yes) return; DialogResult = DialogResult.OK; Close(); };
        // AcceptButton and CancelButton are set here, before any ConfigureTemplateList call that
        // casts and moves them.
        Controls.AddRange([save, cancel]); AcceptButton = save; CancelButton = cancel;
        Shown += (_, _) => {
            if (_selectionOnly) { _templates.Focus(); return; }
            // In save mode the name is selected for immediate retyping.
            _name.SelectAll(); _name.Focus();
        };
    }
}
