/*
 * Shows a window that lists the program catalog from a HostCentralDatabase as a tree: machine
 * programs, and templates split into whole-machine and single-task groups. It lets the user edit
 * the ID, name and description of the selected entry. Selecting a node runs ShowDetails, which
 * sets _editing. HasChanges compares the edit boxes with _editing, and CanLeaveSelection asks
 * whether to save before a reselect, refresh, open, delete or close discards those edits. The
 * _loading flag mutes the selection and text handlers while the code rewrites the tree or fields
 * itself. Opening a template whose Scope is "Project" closes the form with OK and exposes it as
 * SelectedTemplate; other entries open in a ProgramCatalogViewer dialog.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Windows.Forms;

namespace SyneRex;

internal sealed class ProgramTemplateLibraryForm : Form
{
    private readonly HostCentralDatabase _database;
    private readonly TreeView _tree = new() { Dock = DockStyle.Fill, HideSelection = false, ShowNodeToolTips = true };
    private readonly TextBox _id = new() { MaxLength = 96 };
    private readonly TextBox _name = new() { MaxLength = 100 };
    private readonly TextBox _description = new() { Multiline = true, ScrollBars = ScrollBars.Vertical };
    private readonly TextBox _type = new() { ReadOnly = true }, _category = new() { ReadOnly = true };
    private readonly TextBox _slot = new() { ReadOnly = true };
    private readonly TextBox _state = new() { ReadOnly = true };
    private readonly TextBox _updated = new() { ReadOnly = true };
    private readonly ToolStripStatusLabel _status = new() { Spring = true, TextAlign = System.Drawing.ContentAlignment.MiddleLeft };
    private readonly Button _refresh = new() { Text = "刷新", AutoSize = true };
    private readonly Button _open = new() { Text = "打开 / 查看", AutoSize = true };
    private readonly Button _save = new() { Text = "保存修改", AutoSize = true };
    private readonly Button _revert = new() { Text = "撤销修改", AutoSize = true };
    private readonly Button _delete = new() { Text = "删除模板", AutoSize = true };
    /// <summary>
    /// The entry whose details are shown, and the baseline HasChanges compares against; null means
    /// nothing is selected, which disables every field and action.
    /// </summary>
    private ProgramCatalogEntry? _editing;
    /// <summary>
    /// Catalog from the last successful Reload, used for the group counts; SaveDetails swaps the
    /// saved entry in so counts stay current without a reload.
    /// </summary>
    private IReadOnlyList<ProgramCatalogEntry> _entries = [];
    /// <summary>
    /// True while the code fills fields or rebuilds the tree, so TextChanged, BeforeSelect and
    /// AfterSelect ignore those programmatic changes.
    /// </summary>
    private bool _loading;

    /// <summary>
    /// Set only in OpenSelected, for a template that CanOpenInHost accepts, just before the form
    /// closes with DialogResult.OK.
    /// </summary>
    internal HostProgramTemplate? SelectedTemplate { get; private set; }

    internal ProgramTemplateLibraryForm() : this(HostCentralDatabase.Shared) { }
    internal ProgramTemplateLibraryForm(HostCentralDatabase database)
    {
        _database = database;
        Text = "程序与模板";
        StartPosition = FormStartPosition.CenterParent;
        MinimumSize = new System.Drawing.Size(900, 460);
        ClientSize = new(900, 520);
        Font = new System.Drawing.Font("Microsoft YaHei UI", 9F);
        var commands = new FlowLayoutPanel
        {
            Dock = DockStyle.Top,
            Height = 48,
            Padding = new Padding(8),
            WrapContents = false,
            AutoScroll = true
        };
        commands.Controls.AddRange([_refresh, _open, _save, _revert, _delete]);
        // Refresh rebuilds the tree, so pending edits are first saved or dropped; choosing Cancel
        // in the prompt aborts the refresh.
        _refresh.Click += (_, _) => { if (CanLeaveSelection()) Reload(); };
        _open.Click += (_, _) => OpenSelected();
        _save.Click += (_, _) => SaveDetails();
        // Rewrites the boxes from the stored values of _editing, so HasChanges becomes false
        // again.
        _revert.Click += (_, _) => ShowDetails(_editing);
        _delete.Click += (_, _) => DeleteSelected();
        var split = new SplitContainer { Dock = DockStyle.Fill, SplitterWidth = 7, FixedPanel = FixedPanel.Panel1, Size = new System.Drawing.Size(900, 430) };
        // The panel sizes are set after the container is given a 900-pixel size, so the 220 and
        // 400 minimums and the 300 distance fit its width; FixedPanel.Panel1 lets only the detail
        // side grow.
        split.Panel1MinSize = 220; split.Panel2MinSize = 400; split.SplitterDistance = 300;
        split.Panel1.Padding = new Padding(8, 4, 2, 8);
        split.Panel1.Controls.Add(_tree);
        var fields = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            Padding = new Padding(14, 8, 14, 8),
            ColumnCount = 2,
            RowCount = 10
        };
        fields.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 170));
        fields.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        // Rows 0 to 7 each get a row style from AddField; the style added below is row 8, which
        // holds the hint.
        AddField(fields, 0, "类型", _type);
        AddField(fields, 1, "模板类别", _category);
        AddField(fields, 2, "模板/机器 ID", _id);
        AddField(fields, 3, "模板/机器 名称", _name);
        AddField(fields, 4, "任务", _slot);
        AddField(fields, 5, "程序数据", _state);
        AddField(fields, 6, "保存时间", _updated);
        AddField(fields, 7, "说明", _description, true);
        fields.RowStyles.Add(new RowStyle(SizeType.Absolute, 54));
        var hint = new Label { Dock = DockStyle.Fill, Text = "选择左侧项目后修改信息。机器 ID 和分类固定；机器程序可打开后另存为模板。", Padding = new Padding(0, 8, 0, 0), ForeColor = System.Drawing.SystemColors.GrayText };
        fields.Controls.Add(hint, 0, 8);
        fields.SetColumnSpan(hint, 2);
        split.Panel2.Controls.Add(fields);
        Controls.Add(split);
        Controls.Add(commands);
        var status = new StatusStrip { Dock = DockStyle.Bottom, SizingGrip = true };
        status.Items.Add(_status);
        AppLocalization.ExcludeItemText(_status);
        Controls.Add(status);
        // These boxes show catalog data, so automatic localization must not translate them.
        foreach (var text in new[] { _id, _name, _description, _type, _category, _slot, _state, _updated })
            AppLocalization.ExcludeText(text);

        foreach (var edit in new[] { _id, _name, _description })
            edit.TextChanged += (_, _) => { if (!_loading) UpdateActions(); };
        // Cancelling BeforeSelect keeps the current node when the user picks Cancel in the save
        // prompt or the save fails.
        _tree.BeforeSelect += (_, e) => { if (!_loading && !CanLeaveSelection()) e.Cancel = true; };
        // Group nodes carry no entry in Tag, so selecting one passes null and clears the details.
        _tree.AfterSelect += (_, e) => { if (!_loading) ShowDetails(e.Node?.Tag as ProgramCatalogEntry); };
        _tree.NodeMouseDoubleClick += (_, e) => { if (e.Node.Tag is ProgramCatalogEntry) OpenSelected(); };
        // The first Reload happens once the window is shown; the tree is still empty then, so
        // every group stays expanded.
        Shown += (_, _) => { Reload(); ActiveControl = _refresh; };
        FormClosing += (_, e) => { if (!CanLeaveSelection()) e.Cancel = true; };
        AppLocalization.LanguageChanged += LanguageChanged;
        // Unsubscribes from the static event so it no longer holds this disposed form.
        Disposed += (_, _) => AppLocalization.LanguageChanged -= LanguageChanged;
        // Starts with empty, disabled fields and every action off until a node is chosen.
        ShowDetails(null);
    }

    /// <summary>
    /// Only a template whose Scope is exactly "Project" is handed back to the host; null gives
    /// false.
    /// </summary>
    internal static bool CanOpenInHost(HostProgramTemplate? template) => template?.Scope == "Project";

    /// <summary>
    /// Only the three editable boxes count; the read-only computed fields never make a change.
    /// </summary>
    private bool HasChanges => _editing is not null && (_id.Text != _editing.ProgramId || _name.Text != _editing.Name || _description.Text != _editing.Description);
    private void UpdateActions()
    {
        _open.Enabled = _editing?.HasData == true;
        _save.Enabled = _revert.Enabled = HasChanges;
        // Machine programs and the entry with ProgramWorkspace.EmptyTemplateId cannot be deleted;
        // DeleteSelected repeats these checks.
        _delete.Enabled = _editing is not null && _editing.Kind != "Machine" && _editing.OwnerId != ProgramWorkspace.EmptyTemplateId;
    }
    private void ShowDetails(ProgramCatalogEntry? entry)
    {
        // Setting _loading first stops TextChanged from calling UpdateActions on half-written
        // values; finally clears it even on an exception, and UpdateActions then runs once.
        _loading = true;
        try
        {
            _editing = entry;
            _id.Text = entry?.ProgramId ?? "";
            _name.Text = entry?.Name ?? "";
            _description.Text = entry?.Description ?? "";
            _id.ReadOnly = entry is null || entry.Kind == "Machine";
            foreach (var text in new[] { _id, _name, _description, _type, _category, _slot, _state, _updated }) text.Enabled = entry is not null;
            RefreshComputedDetails();
        }
        finally { _loading = false; }
        UpdateActions();
    }
    private void RefreshComputedDetails()
    {
        _type.Text = _editing is null ? "" : _editing.Kind == "Machine" ? AppLocalization.Text("机器程序", "Machine Program") :
            AppLocalization.Text("模板程序", "Template Program");
        _category.Text = _editing is null ? "" : _editing.Kind == "Project" ? AppLocalization.Text("整机模板", "Whole-machine Template") :
            _editing.Kind == "Slot" ? AppLocalization.Text("单任务模板", "Single-task Template") : "—";
        // Shows "—" when the entry has no slot index.
        _slot.Text = _editing is null ? "" : _editing.SlotIndex?.ToString() ?? "—";
        _state.Text = _editing is null ? "" : _editing.HasData ? AppLocalization.Text("已保存", "Saved") : AppLocalization.Text("尚未读取", "Not Read");
        // Converts the UTC timestamp to local time and formats it with the current culture's short
        // date and time pattern "g".
        _updated.Text = _editing?.UpdatedAtUtc.LocalDateTime.ToString("g") ?? "";
    }
    private void Reload()
    {
        // Remembers the selected OwnerId so the same entry can be selected again after the
        // rebuild.
        var selectedId = _editing?.OwnerId;
        // Collects the names of group nodes at the first two levels that are currently collapsed,
        // so they can be collapsed again after ExpandAll.
        var expanded = _tree.Nodes.Cast<TreeNode>().Concat(_tree.Nodes.Cast<TreeNode>().SelectMany(n => n.Nodes.Cast<TreeNode>()))
            .Where(n => n.Tag is not ProgramCatalogEntry && !n.IsExpanded).Select(n => n.Name).ToHashSet(StringComparer.Ordinal);
        bool firstLoad = _tree.Nodes.Count == 0;
        try
        {
            // The catalog is read before the tree is cleared, so a failed read leaves the old tree
            // in place and reports the error in the status bar.
            _entries = _database.LoadProgramCatalog();
            _loading = true;
            _tree.BeginUpdate();
            _tree.Nodes.Clear();
            // Groups are keyed by Name so entries can be filed by Kind and RefreshGroupCaptions
            // can find them; their Text comes from RefreshGroupCaptions.
            var machineGroup = new TreeNode { Name = "Machine" };
            var templateGroup = new TreeNode { Name = "Templates" };
            templateGroup.Nodes.Add(new TreeNode { Name = "Project" });
            templateGroup.Nodes.Add(new TreeNode { Name = "Slot" });
            _tree.Nodes.AddRange([machineGroup, templateGroup]);
            foreach (var entry in _entries)
            {
                // The node key is OwnerId formatted with "D", the same form that Reload and
                // SaveDetails search for with Nodes.Find.
                var child = new TreeNode(entry.Name + " [" + entry.ProgramId + "]") { Name = entry.OwnerId.ToString("D"), Tag = entry, ToolTipText = entry.Description };
                AppLocalization.ExcludeNodeText(child);
                (entry.Kind == "Machine" ? machineGroup : templateGroup.Nodes[entry.Kind]).Nodes.Add(child);
            }
            RefreshGroupCaptions();
            _tree.ExpandAll();
            // On a first load the tree was empty, so nothing is collapsed again.
            if (!firstLoad)
                foreach (var node in new[] { machineGroup, templateGroup.Nodes["Project"], templateGroup.Nodes["Slot"], templateGroup })
                    if (expanded.Contains(node.Name)) node.Collapse();
            // Searches every level; if the entry is gone, nothing is selected and the details are
            // cleared.
            var match = selectedId.HasValue ? _tree.Nodes.Find(selectedId.Value.ToString("D"), true).FirstOrDefault() : null;
            // AfterSelect ignores this while _loading is set, so ShowDetails is called explicitly
            // next.
            _tree.SelectedNode = match;
            ShowDetails(match?.Tag as ProgramCatalogEntry);
        }
        catch (Exception ex) { _status.Text = AppLocalization.Text("读取失败：", "Read failed: ") + ex.Message; }
        finally { _tree.EndUpdate(); _loading = false; }
    }
    private void RefreshGroupCaptions()
    {
        // A language change can arrive before the first Reload, while the tree is still empty.
        if (_tree.Nodes.Count == 0) return;
        foreach (var group in new[] { _tree.Nodes["Machine"], _tree.Nodes["Templates"], _tree.Nodes["Templates"].Nodes["Project"], _tree.Nodes["Templates"].Nodes["Slot"] })
        {
            var title = group.Name switch
            {
                "Machine" => AppLocalization.Text("机器程序", "Machine Program"),
                "Templates" => AppLocalization.Text("模板程序", "Template Program"),
                "Project" => AppLocalization.Text("整机模板", "Whole-machine Template"),
                _ => AppLocalization.Text("单任务模板", "Single-task Template")
            };
            // Templates counts every non-machine entry; other groups count entries whose Kind
            // equals their name. With 2 Machine, 3 Project and 1 Slot entries, the Templates
            // caption shows 4.
            var count = group.Name == "Templates"
                ? _entries.Count(e => e.Kind != "Machine")
                : _entries.Count(e => e.Kind == group.Name);
            group.Text = $"{title} ({count})";
            // The caption includes a count, so it is built here in the current language and kept
            // out of automatic translation.
            AppLocalization.ExcludeNodeText(group);
        }
        _status.Text = string.Format(AppLocalization.Text("机器程序：{0}  |  整机模板：{1}  |  单任务模板：{2}", "Machine programs: {0}  |  Machine templates: {1}  |  Task templates: {2}"),
            _entries.Count(e => e.Kind == "Machine"), _entries.Count(e => e.Kind == "Project"), _entries.Count(e => e.Kind == "Slot"));
    }
    private void LanguageChanged(object? sender, EventArgs e) { RefreshGroupCaptions(); RefreshComputedDetails(); }
    private bool CanLeaveSelection()
    {
        // Yes saves and returns its result, No restores the stored values and allows leaving, and
        // Cancel returns false.
        if (!HasChanges) return true;
        var result = AppMessageBox.Show(this, "保存当前项目的修改？", "保存修改", MessageBoxButtons.YesNoCancel,
            MessageBoxIcon.Question);
        // Passes false so the tree is not rebuilt while the caller is still selecting, refreshing,
        // opening or closing.
        if (result == DialogResult.Yes) return SaveDetails(false);
        if (result == DialogResult.No) ShowDetails(_editing);
        return result == DialogResult.No;
    }
    private bool SaveDetails(bool reload = true)
    {
        if (_editing is null) return false;
        try
        {
            // The returned entry becomes the new _editing and thus the new baseline for
            // HasChanges.
            var saved = _database.UpdateProgramCatalogMetadata(_editing, _id.Text, _name.Text, _description.Text);
            ShowDetails(saved);
            // Patches the node and the cached list in place, so the tree is correct even when no
            // reload follows.
            var node = _tree.Nodes.Find(saved.OwnerId.ToString("D"), true).FirstOrDefault();
            if (node is not null) { node.Tag = saved; node.Text = saved.Name + " [" + saved.ProgramId + "]"; node.ToolTipText = saved.Description; }
            _entries = _entries.Select(item => item.OwnerId == saved.OwnerId ? saved : item).ToArray();
            if (reload) Reload();
            return true;
        }
        catch (Exception ex) { AppMessageBox.Show(this, ex.Message, "保存失败"); return false; }
    }
    private void OpenSelected()
    {
        // CanLeaveSelection may save, which replaces _editing, so the code below works on the
        // saved entry.
        if (_editing?.HasData != true || !CanLeaveSelection()) return;
        try
        {
            if (_editing.Kind == "Machine")
            {
                // Machine programs are opened from their stored project, and the list is reloaded
                // after the viewer closes so it shows the database's current state.
                var project = _database.LoadProject(_editing.OwnerId) ?? throw new InvalidOperationException("数据库暂无程序，请先连接机器并读取程序。");
                using var viewer = new ProgramCatalogViewer(_editing, project.Data, _database);
                viewer.ShowDialog(this);
                Reload();
                return;
            }
            var template = _database.LoadWorkspaceTemplate(_editing.OwnerId)
                ?? throw new InvalidOperationException("模板已被删除，请刷新列表。");
            if (CanOpenInHost(template))
            {
                SelectedTemplate = template;
                // FormClosing calls CanLeaveSelection again, but no unsaved edits remain at this
                // point.
                DialogResult = DialogResult.OK;
                Close();
            }
            else
            {
                // Other templates open in the viewer without the database.
                using var viewer = new ProgramCatalogViewer(_editing, template.Data);
                viewer.ShowDialog(this);
            }
        }
        catch (Exception ex) { AppMessageBox.Show(this, ex.Message, "打开失败"); }
    }
    private void DeleteSelected()
    {
        var entry = _editing;
        // Repeats the delete-button guards; pending edits are resolved before asking to confirm.
        if (entry is null || entry.Kind == "Machine" || entry.OwnerId == ProgramWorkspace.EmptyTemplateId || !CanLeaveSelection()) return;
        if (AppMessageBox.Show(this, string.Format(AppLocalization.Text("确定删除模板“{0}”（{1}）？此操作不会修改 MCU。", "Delete template “{0}” ({1})? This will not modify the MCU."), entry.Name, entry.ProgramId), "删除模板",
                MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) != DialogResult.Yes) return;
        // Clearing _editing before Reload stops the deleted OwnerId from being searched for and
        // selected again.
        try { _database.DeleteTemplate(entry.OwnerId); _editing = null; Reload(); }
        catch (Exception ex) { AppMessageBox.Show(this, ex.Message, "删除模板失败"); }
    }
    /// <summary>
    /// Each call appends one row style, so calls must come in row order for each style to match its
    /// row. The fill row takes 100 percent and docks Fill; the others are 38 pixels and dock Top.
    /// </summary>
    private static void AddField(TableLayoutPanel fields, int row, string caption, TextBox input, bool fill = false)
    {
        fields.RowStyles.Add(new RowStyle(fill ? SizeType.Percent : SizeType.Absolute, fill ? 100 : 38));
        fields.Controls.Add(new Label
        {
            Text = caption,
            AutoSize = true,
            Anchor = AnchorStyles.Left,
            Margin = new Padding(0, 6, 6, 6)
        }, 0, row);
        input.Dock = fill ? DockStyle.Fill : DockStyle.Top;
        input.Margin = new Padding(0, 4, 0, 4);
        fields.Controls.Add(input, 1, row);
    }
}
