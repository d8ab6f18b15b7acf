
/*
 * Shows the shared host database's status and runs maintenance on it: a refresh, an integrity
 * check, a backup, and an import of an older database file. Each button calls one private method.
 * Backup and import both end with RefreshStatus so the text matches the changed database. Status
 * first loads when the form is shown, and each action catches its own exceptions and reports them.
 */
namespace SyneRex;

internal sealed class DatabaseMaintenanceForm : Form
{
    private readonly TextBox _details = new();
    private readonly HostCentralDatabase _database = HostCentralDatabase.Shared;

    internal DatabaseMaintenanceForm()
    {
        Text = "Dalbezo MotionPLC · 数据库维护";
        StartPosition = FormStartPosition.CenterParent;
        MinimumSize = new Size(680, 390);
        ClientSize = new Size(780, 470);
        Font = new Font("Microsoft YaHei UI", 9F);

        var actions = new FlowLayoutPanel
        {
            Dock = DockStyle.Top,
            Height = 48,
            Padding = new Padding(8),
            WrapContents = false
        };
        // Only the integrity button asks GetStatus for the integrity check; the plain refresh uses
        // the default false.
        actions.Controls.Add(MakeButton("刷新", (_, _) => RefreshStatus()));
        actions.Controls.Add(MakeButton("完整性检查", (_, _) => RefreshStatus(integrity: true)));
        actions.Controls.Add(MakeButton("立即备份", (_, _) => Backup()));
        actions.Controls.Add(MakeButton("导入旧数据库", (_, _) => Import()));

        _details.Dock = DockStyle.Fill;
        _details.Multiline = true;
        _details.ReadOnly = true;
        _details.ScrollBars = ScrollBars.Vertical;
        _details.Font = new Font("Consolas", 10F);
        _details.BackColor = Color.White;
        _details.Padding = new Padding(10);
        // The fill text box is added before the top panel because docking lays out the last-added
        // control first; reversing them would let the text box cover the buttons.
        Controls.Add(_details);
        Controls.Add(actions);
        // Reading on Shown means a failure on the first load lands in the visible text box.
        Shown += (_, _) => RefreshStatus();
    }

    private static Button MakeButton(string text, EventHandler click)
    {
        var button = new Button { Text = text, AutoSize = true };
        button.Click += click;
        return button;
    }

    private void RefreshStatus(bool integrity = false)
    {
        try
        {
            var status = _database.GetStatus(integrity);
            // The integrity value appears as returned in the Chinese line but goes through
            // Translate in the English one.
            _details.Text =
                $"{AppLocalization.Text("数据库：" + status.DatabasePath, "Database: " + status.DatabasePath)}\r\n" +
                $"{AppLocalization.Text($"容量：{status.DatabaseBytes:N0} 字节", $"Size: {status.DatabaseBytes:N0} bytes")}\r\n" +
                $"{AppLocalization.Text($"机器：{status.MachineCount}", $"Machines: {status.MachineCount}")}\r\n" +
                $"{AppLocalization.Text($"联动程序：{status.AutomationCount}", $"Automation programs: {status.AutomationCount}")}\r\n" +
                $"{AppLocalization.Text($"程序模板：{status.TemplateCount}", $"Program templates: {status.TemplateCount}")}\r\n" +
                $"{AppLocalization.Text("完整性：" + status.Integrity, "Integrity: " + AppLocalization.Translate(status.Integrity))}\r\n" +
                $"{AppLocalization.Text("备份目录：" + _database.BackupDirectory, "Backup directory: " + _database.BackupDirectory)}\r\n";
        }
        catch (Exception exception)
        {
            // The whole text is replaced, so no figures from an earlier read are left on screen.
            _details.Text = "数据库读取失败：" + exception.Message;
        }
    }

    private void Backup()
    {
        try
        {
            // CreateBackup returns the new file's path, which is shown before the plain refresh.
            var path = _database.CreateBackup();
            AppMessageBox.Show(this, "备份成功：\r\n" + path, "数据库备份", MessageBoxButtons.OK, MessageBoxIcon.Information);
            RefreshStatus();
        }
        catch (Exception exception)
        {
            AppMessageBox.Show(this, exception.Message, "数据库备份失败", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    private void Import()
    {
        using var dialog = new OpenFileDialog
        {
            Title = AppLocalization.Translate("选择旧 machine_farm.db"),
            Filter = AppLocalization.Translate("SQLite 数据库 (*.db)|*.db|所有文件 (*.*)|*.*"),
            CheckFileExists = true
        };
        if (dialog.ShowDialog(this) != DialogResult.OK)
        {
            return;
        }

        const string confirmation = "只有当前数据库没有机器、联动程序、模板和草稿时才允许导入。\r\n导入前会保存安全备份，源文件不会删除。是否继续？";
        // Button2 (No) is the default, so pressing Enter at this prompt does not start the import.
        if (AppMessageBox.Show(this, confirmation, "导入数据库", MessageBoxButtons.YesNo,
                MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) != DialogResult.Yes)
        {
            return;
        }
        try
        {
            var backup = _database.ImportDatabase(dialog.FileName);
            AppMessageBox.Show(this, "导入成功。导入前安全备份：\r\n" + backup, "导入数据库", MessageBoxButtons.OK, MessageBoxIcon.Information);
            // ImportDatabase returns the path of the backup taken before importing, and the
            // refresh runs the integrity check on the imported data.
            RefreshStatus(integrity: true);
        }
        catch (Exception exception)
        {
            AppMessageBox.Show(this, exception.Message, "导入数据库失败", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }
}
