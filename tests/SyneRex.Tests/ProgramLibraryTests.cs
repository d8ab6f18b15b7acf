/*
 * Tests drive the library, viewer, maintenance and role windows through WinForms, and most UI
 * tests run in a separate host process through InOwnProcess with a 120-second watchdog. Most tests
 * call Seed first, so their tree counts and template lookups depend on the machine program and
 * templates it writes into HostCentralDatabase.Shared. A Dialogs queue is created in a using block
 * before the click that opens modal dialogs; it answers them by title, and its Dispose fails the
 * test if any queued step was never used. Shown, Select and Click pump the message loop after
 * acting, so the forms' handlers have run before the asserts. The two tests outside InOwnProcess
 * use their own TestFolders folder and delete it in finally.
 */
using System.Diagnostics;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Nodes;
using Dalbezo.Accounts;
using static SyneRex.Tests.WindowDriver;

namespace SyneRex.Tests;

/// <summary>
/// The program and template library, the program viewer with its save-as-template actions, the
/// opening of a whole-machine template in the controller window, database maintenance and role
/// management, on the central database of the host's data folder; and the rules behind them.
/// </summary>
public sealed class ProgramLibraryTests
{
    /// <summary>
    /// A 24-character MCU id for the seeded machine; the tests expect it in the machine node's text
    /// and expect a machine entry to keep it as its program id.
    /// </summary>
    private const string McuId = "0123456789ABCDEF01234567";

    [Fact]
    public void LibraryListsMachineProgramsAndTemplatesWithCounts() => InOwnProcess(nameof(LibraryListsMachineProgramsAndTemplatesWithCounts), () =>
    {
        // Seed writes one machine program and three templates (Line A, Task A and the empty
        // template), and the counts below are checked against that.
        Seed();
        using var library = Shown(new ProgramTemplateLibraryForm());

        var tree = Find<TreeView>(library).Single();
        // Of the 3 templates, only Task A is a task template, so the whole-machine count of 2 is
        // Line A plus the built-in empty template.
        Assert.Equal(["机器程序 (1)", "模板程序 (3)"], tree.Nodes.Cast<TreeNode>().Select(node => node.Text));
        Assert.Equal(["整机模板 (2)", "单任务模板 (1)"], tree.Nodes[1].Nodes.Cast<TreeNode>().Select(node => node.Text));
        // A machine node shows the machine name followed by its MCU id in brackets.
        Assert.Equal("Press A [" + McuId + "]", tree.Nodes[0].Nodes[0].Text);
        // The status strip repeats the same three counts as the tree.
        Assert.Equal("机器程序：1  |  整机模板：2  |  单任务模板：1", Find<StatusStrip>(library).Single().Items[0].Text);
    });

    [Fact]
    public void TemplateIdNameAndDescriptionAreSavedAndUndone() => InOwnProcess(nameof(TemplateIdNameAndDescriptionAreSavedAndUndone), () =>
    {
        var (_, _, task) = Seed();
        using var library = Shown(new ProgramTemplateLibraryForm());
        // Select finds the tree node whose key is the template's Guid, so the edit fields load
        // that template.
        Select(library, task.TemplateId);

        // The edit fields are private members of the form, so Field reads them by reflection.
        Field(library, "_id").Text = "PICK-01";
        Field(library, "_name").Text = "Pick and place";
        Field(library, "_description").Text = "Task 1 of press A";
        Click(library, "保存修改");

        // The database must hold the new id, name and description after the save, and the tree
        // node's text must change to "Name [Id]".
        var saved = HostCentralDatabase.Shared.LoadWorkspaceTemplate(task.TemplateId)!;
        Assert.Equal(("PICK-01", "Pick and place", "Task 1 of press A"), (saved.PublicId, saved.Name, saved.Description));
        Assert.Equal("Pick and place [PICK-01]", Find<TreeView>(library).Single().SelectedNode.Text);

        // Undo goes back to the last saved values, not to the values first loaded, and leaves
        // nothing to save, so the save button is disabled.
        Field(library, "_description").Text = "draft";
        Click(library, "撤销修改");
        Assert.Equal("Task 1 of press A", Field(library, "_description").Text);
        Assert.False(Button(library, "保存修改").Enabled);
    });

    [Fact]
    public void UnsavedEditsPromptKeepsDropsOrSavesThem() => InOwnProcess(nameof(UnsavedEditsPromptKeepsDropsOrSavesThem), () =>
    {
        var (_, whole, task) = Seed();
        using var library = Shown(new ProgramTemplateLibraryForm());
        var tree = Find<TreeView>(library).Single();
        Select(library, task.TemplateId);

        Field(library, "_name").Text = "Renamed";
        // Cancel stops the move: the tree keeps the task selected and the unsaved name stays in
        // the field.
        using (new Dialogs().Then("保存修改", Answer(DialogResult.Cancel))) Select(library, whole.TemplateId);
        Assert.Equal((task.TemplateId, "Renamed"), (Entry(tree).OwnerId, Field(library, "_name").Text));

        // No drops the edit: the selection moves to the whole-machine template and the task's
        // stored name is unchanged.
        using (new Dialogs().Then("保存修改", Answer(DialogResult.No))) Select(library, whole.TemplateId);
        Assert.Equal(whole.TemplateId, Entry(tree).OwnerId);
        Assert.Equal(task.Name, HostCentralDatabase.Shared.LoadWorkspaceTemplate(task.TemplateId)!.Name);

        // The whole-machine template is now selected, so Yes saves this name to it before the tree
        // moves back to the task.
        Field(library, "_name").Text = "Line A2";
        using (new Dialogs().Then("保存修改", Answer(DialogResult.Yes))) Select(library, task.TemplateId);
        Assert.Equal(task.TemplateId, Entry(tree).OwnerId);
        Assert.Equal("Line A2", HostCentralDatabase.Shared.LoadWorkspaceTemplate(whole.TemplateId)!.Name);

        Field(library, "_name").Text = "Unsaved";
        // Cancel on the same prompt also stops the form from closing.
        using (new Dialogs().Then("保存修改", Answer(DialogResult.Cancel))) library.Close();
        Assert.True(library.Visible);
    });

    [Fact]
    public void TemplateIsDeletedButNotAMachineProgramOrTheEmptyTemplate() => InOwnProcess(nameof(TemplateIsDeletedButNotAMachineProgramOrTheEmptyTemplate), () =>
    {
        var (machine, _, task) = Seed();
        using var library = Shown(new ProgramTemplateLibraryForm());
        // Deleting a machine program is not offered, and the built-in empty template can be
        // deleted neither from the form nor through the database call.
        Select(library, machine);
        Assert.False(Button(library, "删除模板").Enabled);
        Select(library, ProgramWorkspace.EmptyTemplateId);
        Assert.False(Button(library, "删除模板").Enabled);
        Assert.Throws<InvalidOperationException>(() => HostCentralDatabase.Shared.DeleteTemplate(ProgramWorkspace.EmptyTemplateId));

        Select(library, task.TemplateId);
        using (new Dialogs().Then("删除模板", Answer(DialogResult.Yes))) Click(library, "删除模板");

        Assert.Null(HostCentralDatabase.Shared.LoadWorkspaceTemplate(task.TemplateId));
        // The task-template count drops from 1 to 0.
        Assert.Equal("单任务模板 (0)", Find<TreeView>(library).Single().Nodes[1].Nodes[1].Text);
    });

    [Fact]
    public void MachineProgramOpensReadOnlyAndIsSavedAsTemplates() => InOwnProcess(nameof(MachineProgramOpensReadOnlyAndIsSavedAsTemplates), () =>
    {
        var (machine, _, _) = Seed();
        using var library = Shown(new ProgramTemplateLibraryForm());
        Select(library, machine);
        // The viewer is modal and closed again before Click returns, so its text box is checked
        // inside the answer and the result kept here.
        bool rawReadOnly = false;
        // The viewer comes back after each save-and-confirm step, so it appears three times: first
        // save as whole-machine template, then on the "Task 1" tab save as task template, then
        // close.
        using (new Dialogs()
                   .Then("程序数据", viewer =>
                   {
                       rawReadOnly = Find<TextBox>(viewer).Single(text => text.Text.Contains("\"ProgramIndex\"")).ReadOnly;
                       Click(viewer, "另存为整机模板");
                   })
                   .Then("保存为整机模板", dialog => { Find<TextBox>(dialog).First().Text = "Whole A"; Click(dialog, "保存"); })
                   .Then("保存成功", Answer(DialogResult.OK))
                   .Then("程序数据", viewer =>
                   {
                       var tabs = Find<TabControl>(viewer).First();
                       tabs.SelectedTab = tabs.TabPages.Cast<TabPage>().Single(page => page.Text == "Task 1");
                       Click(viewer, "另存为单任务模板");
                   })
                   .Then("保存为单任务模板", dialog => { Find<TextBox>(dialog).First().Text = "Task A1"; Click(dialog, "保存"); })
                   .Then("保存成功", Answer(DialogResult.OK))
                   .Then("程序数据", viewer => viewer.Close()))
            Click(library, "打开 / 查看");

        Assert.True(rawReadOnly);
        var whole = HostCentralDatabase.Shared.LoadTemplates("Project").Single(template => template.Name == "Whole A");
        // The whole-machine template records the machine it came from and holds all 11 program
        // entries of the machine's project.
        Assert.Equal((machine, 11), (whole.SourceMachineId, whole.Data.GetProperty("Programs").GetArrayLength()));
        var task = HostCentralDatabase.Shared.LoadTemplates("Slot").Single(template => template.Name == "Task A1");
        // Saving from the "Task 1" tab gives slot index 1 and a single program, whose first
        // operation is the DELAY_MS that Seed put in task 1.
        Assert.Equal(1, task.SlotIndex);
        Assert.Equal("DELAY_MS", task.Data.GetProperty("Programs").EnumerateArray().Single().GetProperty("Operations")[0].GetProperty("Type").GetString());
        // Two task templates now: Seed's Task A and Task A1.
        Assert.Equal("单任务模板 (2)", Find<TreeView>(library).Single().Nodes[1].Nodes[1].Text);
    });

    [Fact]
    public void TemplateChooserPreselectsTheEmptyTemplate() => InOwnProcess(nameof(TemplateChooserPreselectsTheEmptyTemplate), () =>
    {
        Seed();
        // The chooser lists the workspace template choices; "加载模板" is both its title and the title
        // the Dialogs step matches.
        using var chooser = new ProgramTemplateSaveDialog(HostCentralDatabase.Shared.LoadWorkspaceTemplateChoices().ToList(), "加载模板");

        using (new Dialogs().Then("加载模板", dialog => Click(dialog, "加载"))) Assert.Equal(DialogResult.OK, chooser.ShowDialog());

        // Clicking load with nothing picked returns the empty template, because the chooser
        // selects it first.
        Assert.Equal(ProgramWorkspace.EmptyTemplateId, chooser.SelectedChoice!.Id);
    });

    [Fact]
    public void WholeMachineTemplateOpensTheOfflineTemplateEditor() => InOwnProcess(nameof(WholeMachineTemplateOpensTheOfflineTemplateEditor), () =>
    {
        var (_, whole, _) = Seed();
        // The built-in user is signed in before the machine management form is opened.
        HostAccountContext.Initialize();
        HostAccountContext.SetCurrentUser(HostAccountContext.Service.ListUsers().Single(user => user.IsBuiltIn));
        using var machines = Shown(new MachineManagementForm(new MachineApprovalStore(),
            new HostListenerSettings { Port = PostgresCluster.FreePort(), SerialPorts = ["/dev/ttyACM68"] }));

        // The library opened from the machines form opens a whole-machine template in a controller
        // window, which is not modal.
        using (new Dialogs().Then("程序与模板", library => { Select(library, whole.TemplateId); Click(library, "打开 / 查看"); }))
            Click(machines, "程序与模板");

        // Because that window is modeless, it is still open after the click and is found in
        // OpenForms; it is outside any using, so it is disposed here.
        var editor = Application.OpenForms.OfType<MainForm>().Single();
        Assert.Contains("整机模板：Line A", editor.Text);
        editor.Dispose();
    });

    [Fact]
    public void MaintenanceShowsTheDatabaseAndMakesABackup() => InOwnProcess(nameof(MaintenanceShowsTheDatabaseAndMakesABackup), () =>
    {
        Seed();
        var database = HostCentralDatabase.Shared;
        using var form = Shown(new DatabaseMaintenanceForm());
        var details = Find<TextBox>(form).Single();
        Assert.Contains("数据库：" + database.DatabasePath, details.Text);
        // The expected size adds the database file and its "-wal" file when that exists, with
        // thousands separators, matching the form's capacity line.
        long bytes = new[] { database.DatabasePath, database.DatabasePath + "-wal" }.Where(File.Exists).Sum(path => new FileInfo(path).Length);
        Assert.Contains($"容量：{bytes:N0} 字节", details.Text);
        // Integrity reads "not checked" until the check button is pressed.
        Assert.Contains("机器：1\r\n联动程序：0\r\n程序模板：3\r\n完整性：未检查", details.Text);

        Click(form, "完整性检查");
        Assert.Contains("完整性：正常", details.Text);
        using (new Dialogs().Then("数据库备份", Answer(DialogResult.OK))) Click(form, "立即备份");

        // The backup is the only file in the backup folder and holds the same 3 templates.
        string backup = Directory.GetFiles(database.BackupDirectory).Single();
        Assert.Equal(3L, TestFolders.Scalar(backup, "SELECT COUNT(*) FROM ProgramTemplates"));
    });

    [Fact]
    public void OldDatabaseIsImportedOnlyIntoAnEmptyOne() => InOwnProcess(nameof(OldDatabaseIsImportedOnlyIntoAnEmptyOne), () =>
    {
        string old = TestFolders.Create();
        // The old folder gets one machine and one template through its own stores, separate from
        // the shared database.
        new MachineApprovalStore(new MachineFarmRepository(old)).ApproveMachine("Press B", McuId);
        new HostCentralDatabase(old).SaveTemplate("Line B", "", "Project", null, true, null, "", "", JsonSerializer.SerializeToElement(ProgramWorkspace.EmptyProject()));
        string source = Path.Combine(old, "machine_farm.db");
        using var form = Shown(new DatabaseMaintenanceForm());

        // File dialog, import confirmation and success message; the shared database has not been
        // seeded, so it is empty and the import is allowed.
        using (new Dialogs().Then("选择旧 machine_farm.db", Open(source)).Then("导入数据库", Answer(DialogResult.Yes)).Then("导入数据库", Answer(DialogResult.OK)))
            Click(form, "导入旧数据库");

        // The counts now come from the old database: 1 machine, 1 template, and integrity reported
        // as normal.
        Assert.Contains("机器：1\r\n联动程序：0\r\n程序模板：1\r\n完整性：正常", Find<TextBox>(form).Single().Text);
        Assert.Equal("Line B", HostCentralDatabase.Shared.LoadTemplates("Project").Single().Name);
        // The import leaves the source file in place, and one backup is made during it.
        Assert.True(File.Exists(source));
        Assert.Single(Directory.GetFiles(HostCentralDatabase.Shared.BackupDirectory));

        // A second import of the same file goes to the failure message because the database is no
        // longer empty, and the template count stays 1.
        using (new Dialogs().Then("选择旧 machine_farm.db", Open(source)).Then("导入数据库", Answer(DialogResult.Yes)).Then("导入数据库失败", Answer(DialogResult.OK)))
            Click(form, "导入旧数据库");
        Assert.Single(HostCentralDatabase.Shared.LoadTemplates("Project"));
        TestFolders.Delete(old);
    });

    /// <summary>Template ids: trimmed, 1 to 96 characters, unique whatever the case; names 1 to 100; machine ids stay.</summary>
    [Fact]
    public void TemplateIdsAndNamesFollowTheirRules()
    {
        // Runs on a fresh folder rather than the shared database, so no host process is needed.
        string folder = TestFolders.Create();
        try
        {
            var database = new HostCentralDatabase(folder);
            var data = JsonSerializer.SerializeToElement(ProgramWorkspace.EmptyProject());
            var first = database.SaveTemplate("First", "", "Project", null, true, null, "", "", data);
            var second = database.SaveTemplate("Second", "", "Project", null, true, null, "", "", data);
            var entry = database.LoadProgramCatalog().Single(item => item.OwnerId == second.TemplateId);

            // "ID-96" plus 91 x's is 96 characters; the surrounding spaces are trimmed, so the id
            // is accepted and returned without them, and a 100-character name is accepted too.
            Assert.Equal("ID-96" + new string('x', 91), database.UpdateProgramCatalogMetadata(entry, " ID-96" + new string('x', 91) + " ", new string('n', 100), "").ProgramId);
            // 97 characters and a whitespace-only id are both refused.
            Assert.Throws<ArgumentException>(() => database.UpdateProgramCatalogMetadata(entry, new string('x', 97), "Second", ""));
            Assert.Throws<ArgumentException>(() => database.UpdateProgramCatalogMetadata(entry, "  ", "Second", ""));
            // A 101-character name and a blank name are both refused.
            Assert.Throws<ArgumentException>(() => database.UpdateProgramCatalogMetadata(entry, "ID-2", new string('n', 101), ""));
            Assert.Throws<ArgumentException>(() => database.UpdateProgramCatalogMetadata(entry, "ID-2", " ", ""));
            // The first template's id in lower case still clashes, because uniqueness ignores
            // case; the message says the id already exists.
            Assert.Contains("已存在", Assert.Throws<InvalidOperationException>(() =>
                database.UpdateProgramCatalogMetadata(entry, first.PublicId.ToLowerInvariant(), "Second", "")).Message);

            // A machine entry built by hand, with the MCU id as its program id.
            var machine = new ProgramCatalogEntry(Guid.NewGuid(), "Machine", McuId, "Press A", "Press A", McuId, null, DateTimeOffset.UtcNow, "", false);
            // For a machine entry the id passed in ("other") is ignored and the MCU id stays,
            // while the name changes.
            var renamed = database.UpdateProgramCatalogMetadata(machine, "other", "Press A1", "");
            Assert.Equal((McuId, "Press A1"), (renamed.ProgramId, renamed.Name));
        }
        finally
        {
            TestFolders.Delete(folder);
        }
    }

    [Fact]
    public void RoleIsCreatedGrantedRevokedRenamedAndDeleted() => InOwnProcess(nameof(RoleIsCreatedGrantedRevokedRenamedAndDeleted), () =>
    {
        // Roles are kept in the account database in the app's data folder.
        var service = new UserAccountService(Path.Combine(AppPaths.DataDirectory, "machine_farm.db"));
        var administrator = service.ListUsers().Single(user => user.IsBuiltIn);
        using var form = Shown(new RoleManagementForm(service, administrator));

        // In the new-role dialog the first text box takes the code and the last takes the name.
        using (new Dialogs().Then("新增角色", dialog => { Find<TextBox>(dialog).First().Text = "QA"; Find<TextBox>(dialog).Last().Text = "质检"; Click(dialog, "确定"); }))
            Click(form, "新增角色");
        var role = service.ListRoles().Single(item => item.Code == "QA");
        // CheckedListBox derives from ListBox, so the role list is the ListBox that is not a
        // CheckedListBox; the new role must be selected in it.
        Assert.Equal(role.RoleId, ((AccountRole)Find<ListBox>(form).Single(list => list is not CheckedListBox).SelectedItem!).RoleId);

        var permissions = Find<CheckedListBox>(form).Single();
        // Both permissions are checked, but only machine configuration is expected to be stored
        // for the role.
        foreach (string code in new[] { BuiltInAccountPermissions.MachineConfigureCode, BuiltInAccountPermissions.UserManageCode })
            permissions.SetItemChecked(permissions.Items.Cast<AccountPermission>().ToList().FindIndex(permission => permission.Code == code), true);
        using (new Dialogs().Then("角色管理", Answer(DialogResult.OK))) Click(form, "保存权限");
        Assert.Equal([BuiltInAccountPermissions.MachineConfigureCode], service.ListRolePermissions(role.RoleId).Select(permission => permission.Code));

        // Clearing every box and saving leaves the role with no permissions.
        for (int index = 0; index < permissions.Items.Count; index++) permissions.SetItemChecked(index, false);
        using (new Dialogs().Then("角色管理", Answer(DialogResult.OK))) Click(form, "保存权限");
        Assert.Empty(service.ListRolePermissions(role.RoleId));

        using (new Dialogs().Then("修改角色名称", dialog => { Find<TextBox>(dialog).Single().Text = "质量审核"; Click(dialog, "确定"); }))
            Click(form, "改名");
        Assert.Equal("质量审核", service.ListRoles().Single(item => item.RoleId == role.RoleId).Name);

        // Yes confirms the delete prompt, which uses the form's own title.
        using (new Dialogs().Then("角色管理", Answer(DialogResult.Yes))) Click(form, "删除");
        Assert.DoesNotContain(service.ListRoles(), item => item.RoleId == role.RoleId);
    });

    [Fact]
    public void SuperAdministratorRoleCannotBeChanged()
    {
        string folder = TestFolders.Create();
        try
        {
            var service = new UserAccountService(Path.Combine(folder, "machine_farm.db"));
            using var form = Shown(new RoleManagementForm(service, service.ListUsers().Single(user => user.IsBuiltIn)));
            var roles = Find<ListBox>(form).Single(list => list is not CheckedListBox);
            // Selecting the super-administrator role must disable the permission list and all
            // three buttons.
            roles.SelectedItem = roles.Items.Cast<AccountRole>().Single(role => role.RoleId == BuiltInAccountRoles.SuperAdministratorRoleId);

            Assert.Equal((false, false, false, false), (Find<CheckedListBox>(form).Single().Enabled, Button(form, "保存权限").Enabled,
                Button(form, "改名").Enabled, Button(form, "删除").Enabled));
            // The service also refuses renaming that role.
            Assert.Throws<InvalidOperationException>(() =>
                service.UpdateRoleName(UserAccountService.BuiltInAdministratorId, BuiltInAccountRoles.SuperAdministratorRoleId, "x"));
        }
        finally
        {
            TestFolders.Delete(folder);
        }
    }

    /// <summary>
    /// A machine (Press A) whose program has an output and a delay in task 0 and a delay in task 1,
    /// the whole-machine template "Line A" and the task template "Task A" made from it, and the
    /// built-in empty template.
    /// </summary>
    private static (Guid Machine, HostProgramTemplate Whole, HostProgramTemplate Task) Seed()
    {
        // Seed writes to the shared database, so it needs the per-process data folder that
        // InOwnProcess provides.
        var database = HostCentralDatabase.Shared;
        Guid machine = new MachineApprovalStore().ApproveMachine("Press A", McuId).MachineId;
        JsonObject project = ProgramWorkspace.EmptyProject();
        // Builds one operation in the project's JSON shape, with an empty mark and label and every
        // parameter as a string.
        JsonNode Operation(string type, params (string Key, string Value)[] parameters) => new JsonObject
        {
            ["Type"] = type, ["Mark"] = "", ["Label"] = "",
            ["Parameters"] = new JsonObject(parameters.Select(p => new KeyValuePair<string, JsonNode?>(p.Key, p.Value))),
        };
        // Task 0 gets an output write followed by a 200 ms delay, and task 1 gets a 50 ms delay.
        project["Programs"]![0]!["Operations"]!.AsArray().Add(Operation("IO_WRITE", ("io_index", "10"), ("io_value", "1"), ("delay_ms", "0")));
        project["Programs"]![0]!["Operations"]!.AsArray().Add(Operation("DELAY_MS", ("delay_ms", "200")));
        project["Programs"]![1]!["Operations"]!.AsArray().Add(Operation("DELAY_MS", ("delay_ms", "50")));
        // Stores the project as the machine's current program, so it appears in the catalog as a
        // machine program.
        database.SaveWorkspaceComponents(machine, 0, ProgramMirrorData.Split(project));
        var data = JsonSerializer.SerializeToElement(project);
        // Line A records the machine it came from, its name and its MCU id.
        var whole = database.SaveTemplate("Line A", "", "Project", null, true, machine, "Press A", McuId, data);
        var entry = database.LoadProgramCatalog().Single(item => item.OwnerId == machine);
        // Task A is made from the machine program's catalog entry with slot index 1.
        var task = database.SaveMachineProgramAsTemplate(entry, "Task A", "", "Slot", 1, data);
        database.EnsureEmptyProgramTemplate();
        return (machine, whole, task);
    }

    /// <summary>
    /// Runs the body in its own host process, so shared state such as the database and the
    /// signed-in user does not leak between tests.
    /// </summary>
    private static void InOwnProcess(string test, Action body) =>
        OwnHostProcess.Run(typeof(ProgramLibraryTests), test, body, watchdogSeconds: 120);

    /// <summary>
    /// Answers the modal dialogs that the windows open, in order and by title, as a user would. A
    /// dialog already answered (its DialogResult set) is not answered twice. Answers run from the
    /// message loop, not inside the tick: Mono fires no tick of a timer whose tick is still running,
    /// so a dialog opened by an answer would never be answered.
    /// </summary>
    private sealed class Dialogs : IDisposable
    {
        /// <summary>
        /// Steps are used in order, and the head step waits until a dialog with a matching title is
        /// on top.
        /// </summary>
        private readonly Queue<(string Title, Action<Form> Answer)> _steps = new();
        private readonly System.Windows.Forms.Timer _timer = new() { Interval = 50 };
        /// <summary>
        /// True from the moment an answer is posted until it starts, so no second step is taken for
        /// the same dialog in the meantime.
        /// </summary>
        private bool _answering;

        internal Dialogs()
        {
            _timer.Tick += (_, _) =>
            {
                // The newest open modal form that is visible and not yet answered is the dialog to
                // answer.
                var top = Application.OpenForms.Cast<Form>().LastOrDefault(form => form.Modal && form.Visible && form.DialogResult == DialogResult.None);
                // The title only has to contain the step's title; if it does not match, the step
                // waits for a later tick instead of being dropped.
                if (_answering || _steps.Count == 0 || top is null || !top.Text.Contains(_steps.Peek().Title)) return;
                var answer = _steps.Dequeue().Answer;
                _answering = true;
                // The flag is cleared before the answer runs, so a dialog the answer opens (and
                // blocks on) can still be answered on a later tick.
                top.BeginInvoke(new Action(() => { _answering = false; answer(top); }));
            };
            _timer.Start();
        }

        internal Dialogs Then(string title, Action<Form> answer)
        {
            _steps.Enqueue((title, answer));
            return this;
        }

        public void Dispose()
        {
            _timer.Dispose();
            // Fails the test, listing the titles, if any dialog that was expected never appeared.
            Assert.Empty(_steps.Select(step => step.Title));
        }
    }

    /// <summary>
    /// Setting DialogResult on a modal form closes it with that result.
    /// </summary>
    private static Action<Form> Answer(DialogResult result) => dialog => dialog.DialogResult = result;

    /// <summary>Types the file's path into the file dialog and accepts it.</summary>
    private static Action<Form> Open(string path) => dialog =>
    {
        // The file-name box is the only plain ComboBox with DropDown style; comparing exact types
        // leaves out subclasses.
        Find<ComboBox>(dialog).Single(box => box.GetType() == typeof(ComboBox) && box.DropDownStyle == ComboBoxStyle.DropDown).Text = path;
        ((Button)dialog.AcceptButton).PerformClick();
    };

    private static T Shown<T>(T form) where T : Form
    {
        // DoEvents lets the form's load and first paint run before the test touches its controls.
        form.Show();
        Application.DoEvents();
        return form;
    }

    private static void Select(Form library, Guid ownerId)
    {
        var tree = Find<TreeView>(library).Single();
        // Nodes are keyed by the Guid in "D" form; Find searches every level, and Single requires
        // exactly one match.
        tree.SelectedNode = tree.Nodes.Find(ownerId.ToString("D"), true).Single();
        Application.DoEvents();
    }

    private static ProgramCatalogEntry Entry(TreeView tree) => (ProgramCatalogEntry)tree.SelectedNode.Tag!;

    private static TextBox Field(ProgramTemplateLibraryForm library, string name) =>
        (TextBox)typeof(ProgramTemplateLibraryForm).GetField(name, BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(library)!;

    private static Button Button(Control root, string text) => Find<Button>(root).Single(button => button.Text == text);

    private static void Click(Control root, string text)
    {
        var button = Button(root, text);
        // A click on a disabled button would do nothing, so this fails at once with the button's
        // text instead.
        Assert.True(button.Enabled, text);
        button.PerformClick();
        Application.DoEvents();
    }
}

