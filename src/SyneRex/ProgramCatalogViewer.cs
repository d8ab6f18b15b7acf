/*
 * Shows a catalog entry's JSON read-only. Each element of its Programs array gets its own tab with
 * an embedded viewer, and a last tab shows the whole document indented. For machine entries with a
 * database, a top toolbar saves either the whole data as a Project template or the selected task
 * as a Slot template. Both paths go through a naming dialog and then the database.
 */
#nullable enable

using System.Text.Json;
using Dalbezo.Accounts;

namespace SyneRex;

internal sealed class ProgramCatalogViewer : Form
{
    internal ProgramCatalogViewer(ProgramCatalogEntry entry, JsonElement data)
        : this(entry, data, database: null)
    {
    }

    internal ProgramCatalogViewer(ProgramCatalogEntry entry, JsonElement data, HostCentralDatabase? database)
    {
        Text = AppLocalization.Text("程序数据（只读）", "Program Data (Read-only)") + " — " + entry.ProgramId + " / " + entry.Name;
        StartPosition = FormStartPosition.CenterParent;
        MinimumSize = new Size(800, 500);
        ClientSize = new Size(1060, 680);

        var tabs = new TabControl { Dock = DockStyle.Fill };
        Controls.Add(tabs);

        if (data.TryGetProperty("Programs", out var programs) && programs.ValueKind == JsonValueKind.Array)
        {
            foreach (var program in programs.EnumerateArray())
            {
                // A program's own integer ProgramIndex wins; otherwise the entry's slot index is
                // used, then 0, so several programs lacking it can share one tab label.
                int index = program.TryGetProperty("ProgramIndex", out var slot) && slot.TryGetInt32(out var parsedSlot)
                    ? parsedSlot
                    : entry.SlotIndex ?? 0;
                // Wraps the single program back into a Programs array so the viewer gets the same
                // shape as the full document, holding only this task.
                var singleData = JsonSerializer.SerializeToElement(new { Programs = new[] { program } });
                var slotData = new HostMachineUserDataSlot(entry.OwnerId, index, 0, "", "Database", singleData, entry.UpdatedAtUtc, "");
                // The int Tag marks task tabs; the raw-data tab has none, and that is how the
                // save-task button tells them apart.
                var page = new TabPage($"Task {index}") { Tag = index };
                var editor = new ServerProgramViewer(entry.Name, index, slotData)
                {
                    TopLevel = false,
                    FormBorderStyle = FormBorderStyle.None,
                    Dock = DockStyle.Fill
                };
                page.Controls.Add(editor);
                tabs.TabPages.Add(page);
                editor.Show();
            }
        }

        TextBox rawView = new()
        {
            Dock = DockStyle.Fill,
            Multiline = true,
            ReadOnly = true,
            WordWrap = false,
            ScrollBars = ScrollBars.Both,
            Font = new Font("Consolas", 10F),
            Text = JsonSerializer.Serialize(data, new JsonSerializerOptions { WriteIndented = true })
        };
        AppLocalization.ExcludeText(rawView);
        var rawPage = new TabPage(AppLocalization.Text("完整数据（只读）", "Complete Data (Read-only)"));
        rawPage.Controls.Add(rawView);
        tabs.TabPages.Add(rawPage);
        // Non-machine entries, and the constructor without a database, stop here with no toolbar.
        if (entry.Kind != "Machine" || database is null) return;

        var actions = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 48, Padding = new Padding(8) };
        var saveMachine = new Button { Text = AppLocalization.Text("另存为整机模板", "Save As Whole-machine Template"), AutoSize = true };
        var saveTask = new Button { Text = AppLocalization.Text("另存为单任务模板", "Save As Single-task Template"), AutoSize = true };
        saveMachine.Click += (_, _) => SaveTemplate(entry, database, data, "Project", null);
        saveTask.Click += (_, _) => SaveTask();
        // Enables the task button only while a task tab is selected; the next line sets the
        // initial state, since the event has not fired yet.
        tabs.SelectedIndexChanged += (_, _) => saveTask.Enabled = tabs.SelectedTab?.Tag is int;
        saveTask.Enabled = tabs.SelectedTab?.Tag is int;
        actions.Controls.AddRange([saveMachine, saveTask]);
        Controls.Add(actions);

        void SaveTask()
        {
            // The slot is read from the selected tab at click time, not when the button is built.
            if (tabs.SelectedTab?.Tag is not int slotIndex) return;
            SaveTemplate(entry, database, data, "Slot", slotIndex);
        }
    }

    private void SaveTemplate(ProgramCatalogEntry entry, HostCentralDatabase database, JsonElement data, string scope, int? slotIndex)
    {
        using var dialog = new ProgramTemplateSaveDialog(entry.Name, scope == "Project");
        if (dialog.ShowDialog(this) != DialogResult.OK) return;
        try
        {
            // The full document is passed even for the Slot scope, along with the slot index; any
            // exception is shown in a message box instead of propagating.
            var saved = database.SaveMachineProgramAsTemplate(entry, dialog.TemplateName, dialog.Description, scope, slotIndex, data);
            AppMessageBox.Show(this, string.Format(AppLocalization.Text("已另存为模板：{0}", "Saved as template: {0}"), saved.PublicId), "保存成功");
        }
        catch (Exception ex)
        {
            AppMessageBox.Show(this, ex.Message, "保存失败");
        }
    }
}
