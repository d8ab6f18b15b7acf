/*
 * Tests saving the controller window's workspace to the central database and loading it back,
 * checked through reflection on MainForm's private members. A nested Window answers modal dialogs
 * from a timer: it types or picks template names, answers questions with a settable Yes or No, and
 * records the consistency form's difference rows. Most tests run in a host process of their own,
 * against the McuStandIn board, and open a window only after it has loaded the machine and settled
 * the drafts. Async window methods are awaited by pumping the message loop, because their
 * continuations need the UI thread. They cover template round trips, the blank-workspace rule,
 * draft keeping and restoring, download questions, vision calibration and the consistency check.
 */
using System.Collections;
using System.Collections.Concurrent;
using System.Reflection;
using System.Text.Json;
using System.Threading;
using SyneRex.McuStand;
using static SyneRex.Tests.WindowDriver;

namespace SyneRex.Tests;

/// <summary>
/// The controller window's workspace in the central database: templates of each kind saved
/// from the window and loaded back, the blank-workspace rule, drafts kept and restored, and the
/// consistency check between the database and the MCU stand-in.
/// </summary>
// Signing in sets the shared UI language, so this runs apart from the language tests.
[Collection(nameof(LocalizationTests))]
public sealed class WorkspaceTemplateTests
{
    // The windows' awaits run on the process's first UI thread, and the database is the child's own.
    private static void InOwnProcess(string test, Action body) => OwnHostProcess.Run(typeof(WorkspaceTemplateTests), test, body, watchdogSeconds: 120);

    /// <summary>
    /// Pumps the message loop until the task finishes, because the task's continuations run on this
    /// UI thread and would never run if it were blocked. GetResult rethrows the task's own
    /// exception and not an AggregateException.
    /// </summary>
    private static void Finish(Task task)
    {
        while (!task.IsCompleted) Pump(0.05);
        task.GetAwaiter().GetResult();
    }

    /// <summary>
    /// Waits through the non-generic overload first, so reading Result afterwards cannot block the
    /// UI thread.
    /// </summary>
    private static T Finish<T>(Task<T> task)
    {
        Finish((Task)task);
        return task.Result;
    }

    /// <summary>
    /// A signed-in controller window. Its dialogs are answered: a template dialog saves under, or
    /// picks, <see cref="TemplateName"/>; a question is answered <see cref="Answer"/>; texts are kept.
    /// </summary>
    private sealed class Window : IDisposable
    {
        internal readonly MainForm Form;
        internal readonly List<string> Dialogs = new();
        internal readonly List<string> Differences = new();
        internal string TemplateName = "";
        /// <summary>
        /// Only "Yes" answers questions with Yes; any other value answers No. A test can change it
        /// between actions.
        /// </summary>
        internal string Answer = "Yes";
        private readonly System.Windows.Forms.Timer _dialogs = new() { Interval = 50 };

        internal Window(SerialPortManager manager, Guid? machine = null, string? mcuUid = null, string answer = "Yes")
        {
            Answer = answer;
            SignInBuiltIn();
            // The machine id and MCU UID are optional; without them the window is built with no
            // machine or board.
            Form = new MainForm(manager, "test", () => { }, machine, mcuUid);
            _dialogs.Tick += (_, _) =>
            {
                foreach (Form dialog in Application.OpenForms.Cast<Form>().Where(form => form.Modal).ToList())
                {
                    var controls = dialog.Controls.Cast<Control>().ToList();
                    Dialogs.Add(string.Join(" ", controls.Select(control => control.Text).Concat(StringFields(dialog))));
                    // For the consistency form, each grid row is kept with its cell values joined
                    // by " | ". For example, a row reads "Slot:3 | Operations[1].Type | DELAY_MS |
                    // END".
                    if (dialog is ProgramConsistencyForm)
                        Differences.AddRange(controls.OfType<DataGridView>().Single().Rows.Cast<DataGridViewRow>()
                            .Select(row => string.Join(" | ", row.Cells.Cast<DataGridViewCell>().Select(cell => cell.Value))));
                    if (dialog is ProgramTemplateSaveDialog)
                        SaveOrPickTemplate(dialog, TemplateName);
                    else
                        dialog.DialogResult = AsksYesNo(dialog)
                            ? Answer == "Yes" ? DialogResult.Yes : DialogResult.No
                            : DialogResult.OK;
                }
            };
            // The dialog timer starts before Show, so dialogs raised while the form opens are
            // already answered.
            _dialogs.Start();
            Form.Show();
            Pump(0.5);
        }

        internal void Run(string method, params object?[] args) => Call(Form, method, args);

        public void Dispose()
        {
            _dialogs.Dispose();
            // The close-approval flag is set by reflection before Close.
            Set(Form, "_workspaceCloseApproved", true);
            Form.Close();
            Form.Dispose();
        }
    }

    private static object Operation(string type, string label)
    {
        // The static factory is called with a null target; the Label property is then set by
        // reflection, because the model's type is not visible here.
        object model = Call(null, "CreateDefaultProgramOperationModel", type)!;
        model.GetType().GetProperty("Label")!.SetValue(model, label);
        return model;
    }

    private static object Slot(params object[] operations)
    {
        // The slot model is a private nested type, created through its non-public constructor (the
        // true argument), and filled through its Operations list.
        object slot = Activator.CreateInstance(Nested("ProgramSlotModel"), true)!;
        var list = (IList)slot.GetType().GetProperty("Operations")!.GetValue(slot)!;
        foreach (object operation in operations) list.Add(operation);
        return slot;
    }

    /// <summary>
    /// Lists each operation of the given slot as "Type:Label", separated by spaces. An END with an
    /// empty label reads "END:", as in "DELAY_MS:wait END:".
    /// </summary>
    private static string Describe(MainForm form, int slot) => string.Join(" ",
        ((IEnumerable)((IList)Get(form, "_programSlots")!)[slot]!.GetType().GetProperty("Operations")!.GetValue(((IList)Get(form, "_programSlots")!)[slot]!)!)
            .Cast<object>().Select(operation => operation.GetType().GetProperty("Type")!.GetValue(operation) + ":" + operation.GetType().GetProperty("Label")!.GetValue(operation)));

    private static void SetPoints(MainForm form, params (string Label, int X)[] points)
    {
        // The element type is a private nested type, so the typed List must be built with
        // MakeGenericType for ReplaceProgramPoints to accept it.
        var list = (IList)Activator.CreateInstance(typeof(List<>).MakeGenericType(Nested("ProgramPointFileItem")))!;
        foreach (var (label, x) in points)
        {
            object point = Activator.CreateInstance(Nested("ProgramPointFileItem"), true)!;
            point.GetType().GetProperty("Label")!.SetValue(point, label);
            point.GetType().GetProperty("X")!.SetValue(point, x);
            list.Add(point);
        }
        // The points are replaced first and then loaded into the UI, so the grid shows the new
        // list; called with no points, it leaves both empty.
        Call(form, "ReplaceProgramPoints", list);
        Call(form, "LoadProgramPointsIntoUi");
    }

    /// <summary>
    /// Each point appears as "Label@X"; for example, points A at 100 and B at 200 read "A@100
    /// B@200".
    /// </summary>
    private static string Points(MainForm form) => string.Join(" ", ((IEnumerable)Get(form, "_programPoints")!).Cast<object>()
        .Select(point => point.GetType().GetProperty("Label")!.GetValue(point) + "@" + point.GetType().GetProperty("X")!.GetValue(point)));

    private static Dictionary<string, string> InputNames(MainForm form)
    {
        object names = Get(form, "displayNames")!;
        // Returns the live dictionary in the X property of displayNames, so writing to it changes
        // the window's names directly.
        return (Dictionary<string, string>)names.GetType().GetProperty("X")!.GetValue(names)!;
    }

    private static void ShowTask(MainForm form, int slot)
    {
        // The active index is set before the slot is loaded, so the window's active task and the
        // task shown agree.
        Set(form, "_activeProgramIndex", slot);
        Call(form, "LoadProgramSlotIntoUi", slot);
    }

    [Fact]
    public void EachTemplateKindSavedFromTheWindowComesBackEqual() => InOwnProcess(nameof(EachTemplateKindSavedFromTheWindowComesBackEqual), () =>
    {
        using var window = new Window(new SerialPortManager());
        MainForm form = window.Form;
        var slots = (IList)Get(form, "_programSlots")!;

        // Whole machine: the tasks and the points.
        slots[1] = Slot(Operation("DELAY_MS", "wait"), Operation("END", ""));
        SetPoints(form, ("A", 100), ("B", 200));
        ShowTask(form, 1);
        window.TemplateName = "m7-machine";
        // The save returns false on failure, and the dialog texts are attached as the assertion
        // message.
        Assert.True((bool)Call(form, "SaveWholeMachineTemplate")!, string.Join(" / ", window.Dialogs));
        // Task 1 and the points are reset, so reading the project back must restore both from the
        // database.
        slots[1] = Call(null, "CreateDefaultProgramSlotModel");
        SetPoints(form);
        window.Run("ReadProjectFromBackend");
        Assert.Equal("DELAY_MS:wait END:", Describe(form, 1));
        Assert.Equal("A@100 B@200", Points(form));

        // One task, saved from task 1 and loaded into task 4.
        window.TemplateName = "m7-task";
        ShowTask(form, 1);
        // The backup comes from task 1 and the read goes into task 4, checking that a task
        // template is not tied to its slot.
        window.Run("BackupActiveProgramSlotToBackend");
        ShowTask(form, 4);
        window.Run("ReadActiveProgramSlotFromBackend");
        Assert.Equal("DELAY_MS:wait END:", Describe(form, 4));

        // The point matrix.
        window.TemplateName = "m7-points";
        window.Run("SavePointMatrixTemplate");
        // Point C replaces the list, so loading must bring back exactly A and B.
        SetPoints(form, ("C", 5));
        window.Run("LoadPointMatrixTemplate");
        Assert.Equal("A@100 B@200", Points(form));

        // The data dictionary.
        InputNames(form)["X3"] = "Door";
        window.TemplateName = "m7-dictionary";
        window.Run("SaveDisplayNameTemplate");
        InputNames(form)["X3"] = "Window";
        window.Run("LoadDisplayNameTemplate");
        Assert.Equal("Door", InputNames(form)["X3"]);

        // A motion section: its values come back, a value of another section keeps its edit.
        var tabs = (TabControl)Get(form, "tabControlSystemModeSettings")!;
        tabs.SelectedTab = (TabPage)Get(form, "tabPageMultiAxisModeSettings")!;
        var startRate = (TextBox)Get(form, "txtMotorStartRate")!;
        // The first physical-button combo stands in for a value outside the selected motion
        // section.
        var button = ((Array)Call(form, "GetPhysicalButtonInputCombos")!).Cast<ComboBox>().First();
        startRate.Text = "500";
        window.TemplateName = "m7-interpolation";
        window.Run("SaveSelectedMotionSectionTemplate");
        startRate.Text = "700";
        // Moves to the next choice with wraparound; with three items, index 2 becomes 0.
        button.SelectedIndex = (button.SelectedIndex + 1) % button.Items.Count;
        int edited = button.SelectedIndex;
        window.Run("LoadSelectedMotionSectionTemplate");
        Assert.Equal("500", startRate.Text);
        // Loading the section restores the start rate of 500 but must leave the edited combo
        // choice in place.
        Assert.Equal(edited, button.SelectedIndex);

        Assert.DoesNotContain(window.Dialogs, text => text.Contains("失败") || text.Contains("failed"));
    });

    [Fact]
    public void WorkspaceWithOnlyDefaultDictionaryNamesIsBlank()
    {
        // The file model is built without any window and is checked by the static blank test
        // alone.
        object model = Activator.CreateInstance(Nested("ProgramFileModel"), true)!;
        bool Blank() => (bool)Call(null, "IsWorkspaceBlank", model)!;
        // CreateDefault is invoked by reflection; a workspace whose only content is these default
        // names must count as blank.
        object names = Nested("DisplayNameConfig").GetMethod("CreateDefault", Any)!.Invoke(null, null)!;
        model.GetType().GetProperty("DisplayNames")!.SetValue(model, names);
        Assert.True(Blank());

        // An error code whose English text differs from its default is content.
        var codes = (IDictionary)names.GetType().GetProperty("ErrorCodes")!.GetValue(names)!;
        // Error code "2" exists in the defaults. Changing its English text makes the workspace not
        // blank, and restoring the default text makes it blank again.
        object code = codes["2"]!;
        code.GetType().GetProperty("En")!.SetValue(code, "Jammed");
        Assert.False(Blank());
        code.GetType().GetProperty("En")!.SetValue(code, "Task execution error");
        Assert.True(Blank());

        ((Dictionary<string, string>)names.GetType().GetProperty("Y")!.GetValue(names)!)["Y2"] = "Lamp";
        Assert.False(Blank());
    }

    /// <summary>The stand-in's board approved as a machine of the farm.</summary>
    private static Guid Approved(McuStandIn standIn) => new MachineFarmRepository().ApproveMachine("stand-in", standIn.Mcu.UidHex).MachineId;

    /// <summary>保存和下发 with the given scope, to the database only or downloaded to the MCU too.</summary>
    private static bool SaveWorkspace(MainForm form, ProgramDataScope scope, bool download) =>
        Finish((Task<bool>)Call(form, "SaveWorkspaceAsync", new ProgramSaveRequest(scope, download))!);

    /// <summary>
    /// A window on the connected stand-in, once it has read the machine from the MCU on opening and
    /// settled the drafts the database holds for it.
    /// </summary>
    private static Window Opened(McuStandIn standIn, Guid machine, string answer = "Yes")
    {
        // The host is marked connected with the board's UID before the window is built, so the
        // window opens on a connected machine.
        standIn.Host.MarkExternalConnected(standIn.Mcu.UidHex, McuWireLayout.HostSerialUartPort);
        var window = new Window(standIn.Host, machine, standIn.Mcu.UidHex, answer);
        // Waits up to 20 seconds for the drafts to be settled; the data-loaded flag must then be
        // true, with the dialog texts as the failure message.
        for (var until = DateTime.UtcNow.AddSeconds(20); !(bool)Get(window.Form, "_draftsLoaded")! && DateTime.UtcNow < until;) Pump(0.05);
        Assert.True((bool)Get(window.Form, "_workspaceDataLoaded")!, string.Join(" / ", window.Dialogs));
        return window;
    }

    [Fact]
    public void DraftSavedInOneWindowIsRestoredInTheNextAfterAsking() => InOwnProcess(nameof(DraftSavedInOneWindowIsRestoredInTheNextAfterAsking), () =>
    {
        using var standIn = new McuStandIn();
        // A fresh id has no drafts in the database, so the first window must not offer one.
        Guid machine = Guid.NewGuid();
        using (var first = Opened(standIn, machine))
        {
            Assert.DoesNotContain(first.Dialogs, text => text.Contains("未下发的编辑草稿"));
            ((IList)Get(first.Form, "_programSlots")!)[0] = Slot(Operation("DELAY_MS", "draft"), Operation("END", ""));
            ShowTask(first.Form, 0);
            // The draft save is awaited by pumping, and it must report success.
            Assert.True(Finish((Task<bool>)Call(first.Form, "SaveEditorDraftsAsync")!), string.Join(" / ", first.Dialogs));
        }
        // The database holds a draft with data for Slot:0 after the first window closed.
        Assert.Contains(HostCentralDatabase.Shared.LoadDrafts(machine), draft => draft.Component == "Slot:0" && draft.Data.HasValue);

        using var next = Opened(standIn, machine);
        // Opening again offers the draft; the default Yes answer restores it into task 0.
        Assert.Contains(next.Dialogs, text => text.Contains("未下发的编辑草稿"));
        Assert.Equal("DELAY_MS:draft END:", Describe(next.Form, 0));
    });

    [Fact]
    public void DraftOfferedOnLeavingConfigurationModeIsRestoredOrDiscardedInTheNextWindow() => InOwnProcess(nameof(DraftOfferedOnLeavingConfigurationModeIsRestoredOrDiscardedInTheNextWindow), () =>
    {
        using var standIn = new McuStandIn();
        Guid machine = Guid.NewGuid();
        using (var first = Opened(standIn, machine))
        {
            // Configuration mode must be held by this host before leaving it can offer a draft.
            first.Run("EnterMcuConfigMode");
            Assert.True((bool)Call(first.Form, "HostOwnsConfigurationMode")!, string.Join(" / ", first.Dialogs));
            ((IList)Get(first.Form, "_programSlots")!)[0] = Slot(Operation("DELAY_MS", "draft"), Operation("END", ""));
            ShowTask(first.Form, 0);
            // Leaving asks whether to keep the edit as a database draft; the window answers Yes.
            Finish((Task)Call(first.Form, "ExitMcuConfigModeAsync")!);
            // Leaving configuration mode asked about keeping a database draft, and the Yes answer
            // kept the edit.
            Assert.Contains(first.Dialogs, text => text.Contains("数据库草稿"));
        }
        Assert.Contains(HostCentralDatabase.Shared.LoadDrafts(machine), draft => draft.Component == "Slot:0" && draft.Data.HasValue);

        using (var restored = Opened(standIn, machine))
        {
            Assert.Contains(restored.Dialogs, text => text.Contains("未下发的编辑草稿"));
            Assert.Equal("DELAY_MS:draft END:", Describe(restored.Form, 0));
        }

        // Answering No discards the draft: task 0 is not the draft, and no draft with data is left
        // in the database.
        using var discarded = Opened(standIn, machine, answer: "No");
        Assert.Contains(discarded.Dialogs, text => text.Contains("未下发的编辑草稿"));
        Assert.NotEqual("DELAY_MS:draft END:", Describe(discarded.Form, 0));
        Assert.DoesNotContain(HostCentralDatabase.Shared.LoadDrafts(machine), draft => draft.Data.HasValue);
    });

    [Fact]
    public void LeavingConfigurationModeAfterADownloadOffersNoDraft() => InOwnProcess(nameof(LeavingConfigurationModeAfterADownloadOffersNoDraft), () =>
    {
        using var standIn = new McuStandIn();
        Guid machine = Approved(standIn);
        // Enters configuration mode, runs the edit, waits a second, and leaves. After a download,
        // leaving must not offer a database draft.
        static void EditDownloadAndLeave(Window window, Action edit)
        {
            window.Run("EnterMcuConfigMode");
            edit();
            // A user leaves a moment later, after the window has written the MCU's copy to the database.
            Pump(1);
            Finish((Task)Call(window.Form, "ExitMcuConfigModeAsync")!);
            Assert.DoesNotContain(window.Dialogs, text => text.Contains("数据库草稿"));
        }
        static void DownloadStartRate(Window window, string rate)
        {
            ((TextBox)Get(window.Form, "txtMotorStartRate")!).Text = rate;
            // Applies the typed start rate through the window's own download path.
            window.Run("ApplyMotorSpeedConfigFromUi");
        }

        // On the blank board: the system configuration's own download, then the whole machine's
        // with a new step.
        using (var first = Opened(standIn, machine))
        {
            EditDownloadAndLeave(first, () => DownloadStartRate(first, "500"));
            EditDownloadAndLeave(first, () =>
            {
                ((IList)Get(first.Form, "_programSlots")!)[0] = Slot(Operation("DELAY_MS", "sent"), Operation("END", ""));
                ShowTask(first.Form, 0);
                ((TextBox)Get(first.Form, "txtMotorStartRate")!).Text = "600";
                // The whole machine is saved and downloaded, including the new task 0 and a start
                // rate of 600.
                Assert.True(SaveWorkspace(first.Form, ProgramDataScope.Machine, true),
                    string.Join(" / ", first.Dialogs));
            });
        }
        // On the board that now holds the program.
        using var next = Opened(standIn, machine);
        // A new window reads back from the board the task that was downloaded, then repeats the
        // single-value download check there.
        Assert.Equal("DELAY_MS:sent END:", Describe(next.Form, 0));
        EditDownloadAndLeave(next, () => DownloadStartRate(next, "700"));
    });

    [Fact]
    public void SaveAndDownloadAsksEachQuestionOnceAndStopsAtANo() => InOwnProcess(nameof(SaveAndDownloadAsksEachQuestionOnceAndStopsAtANo), () =>
    {
        using var standIn = new McuStandIn();
        using var window = Opened(standIn, Approved(standIn));
        // The stand-in's board is blank: every task and the point matrix are empty.
        foreach (ProgramDataScope scope in new[] { ProgramDataScope.Machine, ProgramDataScope.Points })
        {
            // Dialogs are cleared for each scope, so the assertions see only this save's
            // questions.
            window.Dialogs.Clear();
            Assert.True(SaveWorkspace(window.Form, scope, true),
                string.Join(" / ", window.Dialogs));
            // The save for each scope must show a question containing the point-matrix text
            // checked here.
            Assert.Contains(window.Dialogs, text => text.Contains("点阵"));
            // The list equals its own distinct list, so no dialog text appeared twice.
            Assert.Equal(window.Dialogs.Distinct(), window.Dialogs);
        }

        window.Answer = "No";
        window.Dialogs.Clear();
        // With No as the answer, the save stops at the first question, returns false and shows
        // just that dialog.
        Assert.False(SaveWorkspace(window.Form, ProgramDataScope.Machine, true));
        Assert.Single(window.Dialogs);
    });

    [Fact]
    public void WholeMachineSaveKeepsTheVisionCalibrationForTheNextWindow() => InOwnProcess(nameof(WholeMachineSaveKeepsTheVisionCalibrationForTheNextWindow), () =>
    {
        using var standIn = new McuStandIn();
        Guid machine = Approved(standIn);
        using (var first = Opened(standIn, machine))
        {
            // The ROI, the affine points and the ratio are set in the form directly; the V2M tab
            // is selected before the matrix is computed.
            MainForm form = first.Form;
            ((IList)Get(form, "roiList")!).Add(new VisionROIDefine
            {
                Id = 0, Name = "PCBROI", X = 80, Y = 80, Width = 170, Height = 100,
                Rule = new DetectRule { ExpectedShape = RoiShapeType.Circle, MinArea = 1234 },
            });
            VisionWindowTests.FillExactPointPairs((DataGridView)Get(form, "dgvMatrixPoints")!);
            ((TabControl)Get(form, "tabCalAffine")!).SelectedTab = (TabPage)Get(form, "tabpageV2M")!;
            first.Run("btnCalAffineMatrixClick");
            ((TextBox)Get(form, "txtRatioPixels")!).Text = "100";
            ((TextBox)Get(form, "txtRatioPulses")!).Text = "250";
            // As a whole-machine template download keeps them.
            first.Run("SaveHostMachineConfigurationToDatabase");
            Assert.True(SaveWorkspace(form, ProgramDataScope.Machine, false),
                string.Join(" / ", first.Dialogs));
        }

        using var next = Opened(standIn, machine);
        // The window shows the saved calibration points as it opens.
        Assert.Equal(300d, Convert.ToDouble(((DataGridView)Get(next.Form, "dgvMatrixPoints")!).Rows[5].Cells["Vx"].Value));
        // Loading the Machine scope from the database must restore the ROI's rule values, the
        // exact matrix and the ratio, shown with four decimals.
        Assert.True(Finish((Task<bool>)Call(next.Form, "LoadWorkspaceProgramAsync", new ProgramLoadRequest(ProgramDataScope.Machine, ProgramLoadSource.Database), false)!),
            string.Join(" / ", next.Dialogs));
        VisionROIDefine roi = Assert.Single(((IEnumerable)Get(next.Form, "roiList")!).Cast<VisionROIDefine>());
        Assert.Equal(("PCBROI", 170, RoiShapeType.Circle, 1234d), (roi.Name, roi.Width, roi.Rule.ExpectedShape, roi.Rule.MinArea));
        var matrix = ((AffineData)Get(next.Form, "affineData")!).affineMatrixVtoM!;
        Assert.All(matrix.SelectMany(row => row).Zip(new double[] { 2, 0, 10, 0, 3, -5 }, (actual, wanted) => actual - wanted), error => Assert.InRange(error, -1e-6, 1e-6));
        Assert.Equal(300d, Convert.ToDouble(((DataGridView)Get(next.Form, "dgvMatrixPoints")!).Rows[5].Cells["Vx"].Value));
        Assert.Equal(("100.0000", "250.0000"), (((TextBox)Get(next.Form, "txtRatioPixels")!).Text, ((TextBox)Get(next.Form, "txtRatioPulses")!).Text));
    });

    [Fact]
    public void ConsistencyCheckListsWhereTheDatabaseProgramDiffersFromTheMcu() => InOwnProcess(nameof(ConsistencyCheckListsWhereTheDatabaseProgramDiffersFromTheMcu), () =>
    {
        using var standIn = new McuStandIn();
        Guid machine = Approved(standIn);
        using var window = Opened(standIn, machine);
        // The window saves what it read to the database; then the database's task 3 is changed.
        Assert.True(SaveWorkspace(window.Form, ProgramDataScope.Machine, false),
            string.Join(" / ", window.Dialogs));
        // Task 3 in the database is replaced by JSON holding a single 40 ms delay, recorded under
        // the "test" label.
        HostCentralDatabase.Shared.SaveComponents(machine, new Dictionary<string, string>
        {
            ["Slot:3"] = """{"ProgramIndex":3,"Name":"Task 3","Operations":[{"Type":"DELAY_MS","Mark":"","Label":"","Parameters":{"delay_ms":"40"}}],"Functions":[]}"""
        }, "test");
        // The check ends by showing the consistency form, whose rows the dialog timer records; the
        // extra pump lets it tick.
        Finish((Task)Call(window.Form, "CheckWorkspaceConsistencyAsync")!);
        Pump(0.3);
        Assert.True(window.Differences.Count > 0, string.Join(" / ", window.Dialogs));
        // Every difference row names Slot:3, and one row compares the operation type, DELAY_MS
        // against END.
        Assert.All(window.Differences, row => Assert.StartsWith("Slot:3 | ", row));
        Assert.Contains("Slot:3 | Operations[1].Type | DELAY_MS | END", window.Differences);
    });
}
