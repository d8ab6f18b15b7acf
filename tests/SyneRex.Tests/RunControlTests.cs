/*
 * Drives MainForm in-process through reflection and checks which frames its run-control, monitor
 * and point buttons send, and which states, texts and enabled flags follow. Window builds the form
 * on a FakeMcu-fed manager or a given one. It installs a context that posts back to the form,
 * feeds a first heartbeat, and answers modal dialogs from a 50 ms timer while keeping their texts.
 * Tests call Sent() once after setup to drop setup frames, then click and compare the next frames
 * in order with AssertSent. The last test swaps FakeMcu for McuStandIn.
 */
using System.Reflection;
using System.Threading;
using SyneRex.McuStand;
using static SyneRex.Tests.WindowDriver;

namespace SyneRex.Tests;

/// <summary>
/// The controller window's run control over a fed transport: each button sends its frames and
/// the task states follow; the buttons are enabled by connection, mode and permission; refusals
/// say why. Against the MCU stand-in: a timed-out wait raises an alarm, whose dialog's choice is
/// sent, and the task timers are read.
/// </summary>
[Collection(nameof(LocalizationTests))]
public sealed class RunControlTests
{
    private sealed class Window : IDisposable
    {
        internal readonly SerialPortManager Manager;
        internal readonly FakeMcu? Mcu;
        internal readonly MainForm Form;
        /// <summary>
        /// Each entry is a dialog's title, followed by the texts of its controls and its string
        /// fields.
        /// </summary>
        internal readonly List<string> Dialogs = new();
        /// <summary>
        /// A WinForms timer, so its ticks arrive on the UI thread only while messages are pumped,
        /// as during Pump or Until.
        /// </summary>
        private readonly System.Windows.Forms.Timer _dialogs = new() { Interval = 50 };

        /// <summary>A window on a fed transport (FakeMcu), or on <paramref name="manager"/>; its
        /// dialogs are answered with the button named <see cref="Answer"/> (else OK) and their texts kept.</summary>
        internal Window(SerialPortManager? manager = null)
        {
            SignInBuiltIn();
            if (manager == null)
            {
                (Manager, Mcu) = FakeMcu.Attach();
                // The lambda reads Reply on every command, so a test can swap Reply after
                // construction; NoEStopButtons wraps it.
                Mcu.Handler = FakeMcu.NoEStopButtons((command, parameters) => Reply(command, parameters));
            }
            else
                Manager = manager;
            // The window's awaits continue on its own thread, as under Application.Run (Mono's
            // WindowsFormsSynchronizationContext posts to the first thread that made one).
            _context = SynchronizationContext.Current;
            // Turned off so that creating the form does not install Mono's context over the one
            // set next.
            WindowsFormsSynchronizationContext.AutoInstall = false;
            Form = new MainForm(Manager, "test", () => { });
            // Continuations posted to this context go through Form.BeginInvoke and run when Pump
            // processes messages.
            SynchronizationContext.SetSynchronizationContext(new WindowContext(Form));
            Form.Show();
            Pump(0.3);
            Set("_startupMcuLoadStarted", true);
            // The connected state comes from the manager's external marker with MCU UART port id
            // 0, not from an opened port.
            Manager.MarkExternalConnected(mcuUartPortId: 0);
            // The MCU's mode is known from its first heartbeat on.
            if (Mcu != null)
                Manager.FeedExternalData(Heartbeat());
            Pump(0.3);
            _dialogs.Tick += (_, _) =>
            {
                // ToList copies the open forms first, because clicking closes a dialog and changes
                // Application.OpenForms during the loop.
                foreach (Form dialog in Application.OpenForms.Cast<Form>().Where(form => form.Modal).ToList())
                {
                    // Find matches control names at any depth, so Answer names a button such as
                    // "continue" or "end".
                    var buttons = dialog.Controls.Find(Answer, true);
                    Dialogs.Add(dialog.Text + ": " + string.Join(" ", Texts(dialog).Concat(StringFields(dialog))));
                    // Without such a button, setting DialogResult closes the modal dialog as OK.
                    if (buttons.FirstOrDefault() is Button button) button.PerformClick();
                    else dialog.DialogResult = DialogResult.OK;
                }
            };
            _dialogs.Start();
        }

        /// <summary>
        /// The default reply is status 0 with an empty payload, for any command.
        /// </summary>
        internal Func<byte, byte[], byte[][]> Reply { get; set; } = (command, _) => FakeMcu.Reply(command, 0, []);

        internal string Answer { get; set; } = "continue";

        internal T Get<T>(string field) => (T)WindowDriver.Get(Form, field)!;

        internal void Set(string field, object? value) => WindowDriver.Set(Form, field, value);

        internal object? Call(string name, params object?[] args) => WindowDriver.Call(Form, name, args);

        /// <summary>A button of the window or of its task editor window (the operation panel's).</summary>
        internal ButtonBase Button(string name) =>
            typeof(MainForm).GetProperty(name, Any)?.GetValue(Form) as ButtonBase ?? Get<ButtonBase>(name);

        /// <summary>
        /// OnClick is protected, so it is reached through reflection and raises the button's Click
        /// handlers directly. Pump then runs the handler's awaits and the replies for the given
        /// seconds, 0.2 by default.
        /// </summary>
        internal void Click(string name, double seconds = 0.2)
        {
            // A check box button (a latched operation button) clicks like the button it stands for.
            typeof(Control).GetMethod("OnClick", Any)!.Invoke(Button(name), [EventArgs.Empty]);
            Pump(seconds);
        }

        /// <summary>
        /// The tooltip then the text of the status label, so refusal checks can find a message in
        /// either.
        /// </summary>
        internal string Status => Get<ToolStripStatusLabel>("tsLblStatus").ToolTipText + " " + Get<ToolStripStatusLabel>("tsLblStatus").Text;

        /// <summary>Commands sent since the last call.</summary>
        internal List<(byte Command, byte[] Parameters)> Sent()
        {
            // Command 0x04 frames whose parameters start with 0x0C are dropped from every list, so
            // expected sequences never include them.
            var all = Mcu!.Commands.Where(item => item.Command != 0x04 || item.Parameters is not [0x0C, ..]).ToList();
            // _seen counts the filtered list, so each call returns only frames after the previous
            // call's end: with 5 filtered frames and _seen at 3, it returns the last 2 and sets
            // _seen to 5.
            var fresh = all.Skip(_seen).ToList();
            _seen = all.Count;
            return fresh;
        }

        private int _seen;
        private readonly SynchronizationContext? _context;

        /// <summary>
        /// Reads the slot's entry of _programSlotUiStates as text, such as "Running", "Paused",
        /// "Stopped" or "Empty".
        /// </summary>
        internal string State(int slot) => ((Array)Get<object>("_programSlotUiStates")).GetValue(slot)!.ToString()!;

        public void Dispose()
        {
            // The dialog timer stops before the form closes. Then the thread's earlier context,
            // AutoInstall and the built-in user are put back for the next test, since some tests
            // switch user.
            _dialogs.Dispose();
            Form.Close();
            Form.Dispose();
            SynchronizationContext.SetSynchronizationContext(_context);
            WindowsFormsSynchronizationContext.AutoInstall = true;
            HostAccountContext.SetCurrentUser(HostAccountContext.Service.ListUsers().First(user => user.IsBuiltIn));
        }
    }

    /// <summary>
    /// Post runs callbacks on the control's thread without waiting, through BeginInvoke; Send
    /// waits, through Invoke.
    /// </summary>
    private sealed class WindowContext(Control control) : SynchronizationContext
    {
        public override void Post(SendOrPostCallback callback, object? state) => control.BeginInvoke(callback, state);

        public override void Send(SendOrPostCallback callback, object? state) => control.Invoke(callback, state);
    }

    /// <summary>
    /// Depth first: each child's text comes before the texts of its own children.
    /// </summary>
    private static IEnumerable<string> Texts(Control control) =>
        control.Controls.Cast<Control>().SelectMany(child => Texts(child).Prepend(child.Text));

    /// <summary>A 93-byte heartbeat (MainForm.cs HEARTBEAT_*): positions, no task row, the mode byte and its owner.</summary>
    private static byte[] Heartbeat(int x = 0, int y = 0, int z = 0, int r = 0, byte mode = 0, byte owner = 0)
    {
        // Bytes 0–15 hold x, y, z and r as four 4-byte values in BitConverter's byte order; x =
        // 100 gives 64 00 00 00 at bytes 0–3 on a little-endian machine.
        var payload = new byte[93];
        for (int axis = 0; axis < 4; axis++)
            BitConverter.GetBytes(new[] { x, y, z, r }[axis]).CopyTo(payload, axis * 4);
        // Bytes 54 to 75, twenty-two of them, are all set to 0xFF.
        for (int offset = 54; offset < 76; offset++)
            payload[offset] = 0xFF;
        payload[85] = mode;
        payload[86] = owner;
        // Framed as command 0x04 with a leading 0x00 ahead of the 93 bytes, 94 parameter bytes in
        // all.
        return FakeMcu.Frame(0x04, [0x00, .. payload]);
    }

    /// <summary>
    /// Passes if either the Chinese or the English text appears, so the check holds under either UI
    /// language.
    /// </summary>
    private static void AssertText(string actual, string zh, string en) =>
        Assert.True(actual.Contains(zh) || actual.Contains(en), actual);

    private static (byte, byte[]) Frame(MotionCommandId command, params byte[] parameters) => ((byte)command, parameters);

    /// <summary>
    /// Compares, in order and in number, every frame sent since the last Sent(), and consumes those
    /// frames. A failure lists the expected frames, the status and the dialog texts.
    /// </summary>
    private static void AssertSent(Window window, params (byte Command, byte[] Parameters)[] expected) =>
        Assert.True(expected.Select(Describe).SequenceEqual(window.Sent().Select(Describe), StringComparer.Ordinal),
            string.Join(" ", expected.Select(Describe)) + " / status: " + window.Status + " / dialogs: " + string.Join(" / ", window.Dialogs));

    /// <summary>
    /// The command as two hex digits, then the parameters as dash-separated hex, so parameters 3, 1
    /// become 03-01.
    /// </summary>
    private static string Describe((byte Command, byte[] Parameters) frame) => $"{frame.Command:X2} {BitConverter.ToString(frame.Parameters)}";

    /// <summary>A slot with one delay and its END, loaded into the editor.</summary>
    private static void LoadTask(Window window, int slot)
    {
        object model = window.Call("CreateDefaultProgramSlotModel")!;
        var operations = (System.Collections.IList)model.GetType().GetProperty("Operations")!.GetValue(model)!;
        // Inserted at index 0, the delay comes before the operation the default model already
        // holds.
        operations.Insert(0, window.Call("CreateDefaultProgramOperationModel", "DELAY_MS"));
        ((System.Collections.IList)window.Get<object>("_programSlots"))[slot] = model;
        // The slot list entry is replaced in place before the UI loads the slot.
        window.Call("LoadProgramSlotIntoUi", slot);
    }

    [Fact]
    public void CurrentTaskRunPauseResumeStepAndStopSendTheirFrames()
    {
        using var window = new Window();
        LoadTask(window, 3);
        // STEP replies with the payload 0, 0, 0, 0, 1; after the step the test expects row 1 to be
        // selected.
        window.Reply = (command, _) => command == (byte)MotionCommandId.STEP
            ? FakeMcu.Reply(command, 0, [0, 0, 0, 0, 1])
            : FakeMcu.Reply(command, 0, []);
        // Drops the frames sent during setup.
        window.Sent();

        // One button runs a stopped task, pauses a running one and resumes a paused one, as the
        // three presses show.
        window.Click("btnProgramRunSingle");
        Assert.Equal("Running", window.State(3));
        window.Click("btnProgramRunSingle");
        Assert.Equal("Paused", window.State(3));
        window.Click("btnProgramRunSingle");
        Assert.Equal("Running", window.State(3));
        window.Click("btnProgramRunStopPrimary");
        Assert.Equal("Stopped", window.State(3));
        // RUN carries slot 3 and 1; pause, resume and stop carry only the slot.
        AssertSent(window, Frame(MotionCommandId.RUN, 3, 1), Frame(MotionCommandId.SHORT_PAUSE, 3),
            Frame(MotionCommandId.RESUME, 3), Frame(MotionCommandId.CMD_PROGRAM_STOP, 3));

        // A single step of row 0 leaves the task paused on the row the MCU names next.
        var sequence = window.Get<DataGridView>("dgvProgramSequence");
        sequence.CurrentCell = sequence.Rows[0].Cells[1];
        window.Click("btnProgramRunSingleStep");
        Assert.Equal("Paused", window.State(3));
        Assert.Equal(1, sequence.CurrentCell.RowIndex);
        // STEP carries slot 3 and row 0 as four zero bytes.
        Assert.Equal(Describe(Frame(MotionCommandId.STEP, 3, 0, 0, 0, 0)), Describe(window.Sent().First()));
    }

    [Fact]
    public void OperationPanelRunsPausesResumesStopsAndResetsAllTasks()
    {
        using var window = new Window();
        LoadTask(window, 0);
        LoadTask(window, 4);
        window.Sent();

        window.Click("btnOperationSingleRun");
        // Slots 0 and 4 hold tasks and run; slot 1 holds none and stays Empty.
        Assert.Equal(("Running", "Running", "Empty"), (window.State(0), window.State(4), window.State(1)));
        window.Click("btnOperationPause");
        Assert.Equal("Paused", window.State(4));
        window.Click("btnOperationResume");
        Assert.Equal("Running", window.State(4));
        window.Click("btnOperationStop");
        Assert.Equal("Stopped", window.State(0));
        // The panel addresses all tasks: RUN has 0xFF in place of a slot, while pause and resume
        // carry no parameters.
        AssertSent(window, Frame(MotionCommandId.RUN, 0xFF, 1), Frame(MotionCommandId.SHORT_PAUSE), Frame(MotionCommandId.RESUME),
            Frame(MotionCommandId.PROGRAM_STOP_ALL));

        // 连续运行/暂停/继续 runs, pauses and continues in turn; 暂停/继续 pauses and continues.
        window.Click("btnOperationRunPauseResume");
        // After two presses the tasks have been run and then paused.
        window.Click("btnOperationRunPauseResume");
        Assert.Equal("Paused", window.State(0));
        window.Click("btnOperationRunPauseResume");
        // The third press resumed; PauseResume then pauses and resumes.
        window.Click("btnOperationPauseResume");
        window.Click("btnOperationPauseResume");
        Assert.Equal("Running", window.State(0));
        // This run differs from the single run above only in RUN's second byte, 2 instead of 1.
        AssertSent(window, Frame(MotionCommandId.RUN, 0xFF, 2), Frame(MotionCommandId.SHORT_PAUSE), Frame(MotionCommandId.RESUME),
            Frame(MotionCommandId.SHORT_PAUSE), Frame(MotionCommandId.RESUME));

        // 急停/复位: the first press stops at once, the next resets; a reset is refused while tasks run.
        window.Click("btnOperationEmergencyReset");
        Assert.Equal("Stopped", window.State(0));
        Assert.True(window.Get<bool>("_programEmergencyResetLatched"));
        window.Click("btnOperationEmergencyReset");
        // The tasks were already stopped by the first press, so the reset is not refused and both
        // frames go out in order.
        AssertSent(window, Frame(MotionCommandId.EMERGENCY_STOP), Frame(MotionCommandId.SYSTEM_RESET));

        // 多轴复位 homes every axis at once in the multi-axis interpolation mode.
        window.Get<RadioButton>("radioButtonMultiAxisInterpolationMode").Checked = true;
        window.Click("btnTaskPageMultiAxisReset");
        // HOME goes out later than the click's pump, so the test waits for it before comparing.
        Until(() => window.Mcu!.Commands.Any(frame => frame.Command == (byte)MotionCommandId.HOME));
        AssertSent(window, Frame(MotionCommandId.HOME));
    }

    [Fact]
    public void EmergencyStopBeforeInitialisationWaitsForItsOwnResult()
    {
        using var window = new Window();
        // Boxed as a nullable true, the MCU's interpolation mode counts as confirmed before the
        // initialisation.
        window.Set("_confirmedMcuInterpolationMode", (bool?)true);
        // A heartbeat keeps the initialisation's interlock satisfied.
        window.Manager.FeedExternalData(Heartbeat());
        Pump(0.2);
        window.Sent();

        window.Click("btnOperationEmergencyInitialize");
        // Waits for the last frame of the chain, since each step waits for its own reply first.
        Until(() => window.Mcu!.Commands.Any(frame => frame.Command == (byte)MotionCommandId.GLOBAL_VARIABLES));
        // The global variables are read again after the initialisation.
        AssertSent(window, Frame(MotionCommandId.EMERGENCY_STOP), Frame(MotionCommandId.SYSTEM_REINITIALIZE), Frame(MotionCommandId.GLOBAL_VARIABLES, 0));
        // Nothing in the chain raised a dialog.
        Assert.Empty(window.Dialogs);
    }

    [Fact]
    public void MonitorAndPointButtonsSendTheirFrames()
    {
        using var window = new Window();
        // The read reply is 80 bytes where byte 4k holds k and all others are zero, so byte 28
        // holds 7, the "7" expected in row 0, column 7.
        window.Reply = (command, parameters) => command switch
        {
            (byte)MotionCommandId.GLOBAL_VARIABLES when parameters is [0] => FakeMcu.Reply(command, 0, Enumerable.Range(0, 80).Select(i => (byte)(i % 4 == 0 ? i / 4 : 0)).ToArray()),
            0x04 when parameters is [0x11, 2] => FakeMcu.Reply(command, 0, [0x11, 1, 2, 4, .. Enumerable.Range(0, 4).SelectMany(t => new byte[] { (byte)t, t == 1 ? (byte)3 : (byte)0, 0, 0, (byte)(t * 10), 0, 0, 0, 100, 0, 0, 0 })]),
            _ => FakeMcu.Reply(command, 0, []),
        };
        // Configuration mode held by the host with an authorized session unlocks the write button
        // once ApplyConfigurationModeUiLock runs.
        window.Set("_mcuSystemMode", SYSTEM_MODE.MODE_CONFIG);
        window.Set("_hostConfigSessionAuthorized", true);
        window.Call("ApplyConfigurationModeUiLock");
        window.Sent();

        window.Click("btnGlobalVariablesRead");
        var globals = window.Get<DataGridView>("dgvGlobalVariables");
        Assert.Equal("7", globals.Rows[0].Cells[7].Value);
        globals.CurrentCell = globals.Rows[0].Cells[5];
        // Column 5 is edited to 300 so that the write sends that value.
        globals.BeginEdit(true);
        globals.EditingControl.Text = "300";
        window.Click("btnGlobalVariableWrite");
        window.Click("btnGlobalVariablesClear");
        // After the clear, row 0 shows 0 where it showed 7.
        Assert.Equal("0", globals.Rows[0].Cells[7].Value);
        window.Click("btnClearSystemMonitorStats");
        var sent = window.Sent();
        // The first four frames, in order: read, write of 300 for column 5, clear and clear-stats.
        // A stats read comes somewhere after, so only its presence is checked.
        Assert.Equal(new[] { Frame(MotionCommandId.GLOBAL_VARIABLES, 0), Frame(MotionCommandId.GLOBAL_VARIABLES, 1, 5, 0, 0, 1, 0x2C),
            Frame(MotionCommandId.GLOBAL_VARIABLES, 2), Frame(MotionCommandId.CLR_SYSTEM_MONITOR_STATS) }.Select(Describe), sent.Take(4).Select(Describe));
        Assert.Contains(sent, frame => frame.Command == (byte)MotionCommandId.GET_SYSTEM_MONITOR_STATS);

        // The task timers of task 2: T1 has expired at its preset.
        window.Get<TabControl>("tabMain").SelectedTab = window.Get<TabPage>("tabpageMonitor");
        window.Get<TabControl>("_runtimeTaskTabs").SelectedTab = window.Get<TabPage>("_taskTimerPage");
        window.Get<ComboBox>("_taskTimerSlot").SelectedIndex = 2;
        window.Get<Button>("_taskTimerRead").PerformClick();
        // "—" marks a cell not yet filled, so the test waits until the reply lands.
        Until(() => window.Get<DataGridView>("_taskTimerGrid").Rows[1].Cells[1].Value is not "—");
        var timers = window.Get<DataGridView>("_taskTimerGrid");
        // Record 1 of the timer reply holds t = 1, the state byte 3, 10 and 100, which gives the
        // row T1, 10, 100 shown as expired.
        Assert.Equal(new object[] { "T1", "10", "100" }, timers.Rows[1].Cells.Cast<DataGridViewCell>().Take(3).Select(cell => cell.Value));
        AssertText((string)timers.Rows[1].Cells[3].Value, "已到期", "Expired");
        // The read is CONFIG_READ 0x11 with the selected slot, 2.
        AssertSent(window, Frame(MotionCommandId.CONFIG_READ, 0x11, 2));

        // A point row takes the machine's position; the move goes to its X and Y.
        window.Manager.FeedExternalData(Heartbeat(100, 200, 30, 4, mode: 1, owner: 1));
        Pump(0.2);
        var points = window.Get<DataGridView>("dgvProgramPoints");
        // Six columns, with cells 2–5 taking the four coordinates.
        points.Rows.Add("", "", "0", "0", "0", "0");
        points.CurrentCell = points.Rows[0].Cells[2];
        window.Click("btnProgramSetCurrentPoint");
        Assert.Equal(new object[] { "100", "200", "30", "4" }, points.Rows[0].Cells.Cast<DataGridViewCell>().Skip(2).Select(cell => cell.Value));
        window.Click("btnProgramMoveToSelectedPoint");
        // The move frame carries 100 and 200, the row's X and Y.
        AssertSent(window, Frame(MotionCommandId.MOVE_TO, 15, 0, 0, 0, 100, 0, 0, 0, 200));
    }

    [Fact]
    public void ButtonsFollowConnectionModeAndPermission()
    {
        using var window = new Window();
        // Reads Enabled fresh on each call.
        bool Enabled(string name) => window.Button(name).Enabled;
        string[] start = ["btnProgramRunSingle", "btnOperationRun", "btnOperationSingleRun", "btnInstructionTestRun", "btnTaskPageMultiAxisReset"];
        string[] halt = ["btnProgramRunStopPrimary", "btnOperationStop", "btnOperationPause"];
        // The gates are evaluated in the state left by the startup heartbeat (mode 0, owner 0).
        window.Call("ApplyConfigurationModeUiLock");
        Assert.All(start.Concat(halt), name => Assert.True(Enabled(name), name));
        // Writes to the MCU need the configuration mode the host holds.
        Assert.False(Enabled("btnGlobalVariableWrite"));
        Assert.True(Enabled("btnGlobalVariablesRead"));

        // Another port holds the configuration mode: nothing starts, stopping stays possible.
        window.Manager.FeedExternalData(Heartbeat(mode: 1, owner: 2));
        Pump(0.3);
        Assert.All(start, name => Assert.False(Enabled(name), name));
        Assert.All(halt, name => Assert.True(Enabled(name), name));

        // Without the operate permission nothing starts either.
        window.Manager.FeedExternalData(Heartbeat());
        var service = HostAccountContext.Service;
        Guid admin = service.ListUsers().First(user => user.IsBuiltIn).UserId;
        // Reuses the viewer account if an earlier run made it; otherwise it is created with an
        // empty permission list.
        HostAccountContext.SetCurrentUser(service.ListUsers().FirstOrDefault(user => user.UserName == "m6-viewer")
                                          ?? service.CreateUser(admin, "m6-viewer", "viewer", []));
        Pump(0.3);
        window.Call("ApplyConfigurationModeUiLock");
        Assert.All(start, name => Assert.False(Enabled(name), name));
        Assert.All(halt, name => Assert.True(Enabled(name), name));

        // Disconnected, the reads and the stops go too.
        window.Manager.MarkExternalDisconnected();
        Pump(0.3);
        Assert.All(halt.Append("btnGlobalVariablesRead"), name => Assert.False(Enabled(name), name));
    }

    [Fact]
    public void RefusalsSayWhyAndSendNothing()
    {
        using var window = new Window();
        LoadTask(window, 0);
        window.Sent();
        // The MCU refuses a run while a motor test runs.
        window.Reply = (command, _) => command == (byte)MotionCommandId.RUN
            ? FakeMcu.Reply(command, (byte)RESULT_STATUS.RES_DENY, [(byte)DENY_REASON.DENY_MOTOR_NOT_IDLE])
            : FakeMcu.Reply(command, 0, []);
        // The RUN frame goes out and is denied; the status shows the reason and slot 0 stays
        // Stopped.
        window.Click("btnOperationRun");
        AssertText(window.Status, "电机动作未完成", "motor action is not complete");
        Assert.Equal("Stopped", window.State(0));

        // While slot 10's own task waits to be restored, a run is refused but a stop still goes out.
        window.Set("_functionDebugRestorePending", true);
        // Drops the denied RUN frame so that only the next two clicks are compared.
        window.Sent();
        window.Click("btnOperationRun");
        window.Click("btnOperationStop");
        // Only the stop reaches the MCU; the run is refused before anything is sent.
        AssertSent(window, Frame(MotionCommandId.PROGRAM_STOP_ALL));
        window.Set("_functionDebugRestorePending", false);

        // A locked machine sends no motion at all.
        window.Set("_machineAccessLocked", true);
        window.Call("ApplyMachineAccessCommandGate");
        // From here on no frame may be sent.
        window.Sent();
        window.Click("btnProgramRunSingle");
        Assert.Contains("已锁定", window.Status);

        window.Manager.MarkExternalDisconnected();
        Pump(0.3);
        window.Click("btnProgramRunSingle");
        Assert.Contains("not connected", window.Status);
        // Covers both the locked and the disconnected click, since Sent() was not called between
        // them.
        Assert.Empty(window.Sent());
    }

    [Fact]
    public void TimedOutWaitRaisesTheAlarmItsDialogContinuesAndTheTimersRun()
    {
        var standIn = new McuStandIn(new McuDevice.Options { HeartbeatMs = 100 });
        using var window = new Window(standIn.Host);
        using var _ = standIn;
        McuDevice mcu = standIn.Mcu;
        var log = new System.Collections.Concurrent.ConcurrentQueue<string>();
        // A ConcurrentQueue, so log lines can be enqueued from any thread.
        mcu.Log += log.Enqueue;
        window.Set("_mcuSystemMode", SYSTEM_MODE.MODE_CONFIG);
        window.Set("_hostConfigSessionAuthorized", true);
        object?[] code = [(ushort)200, "门未关", "Door open", null];
        // Adds user error code 200 with both texts; code[3] is read after the call and used as the
        // failure message.
        Assert.True((bool)window.Call("TryAddUserErrorCode", code)!, (string?)code[3]);

        // T0 starts (200 ms), then the task waits 300 ms for X5 to close, which it never does here.
        object model = window.Call("CreateDefaultProgramSlotModel")!;
        var operations = (System.Collections.IList)model.GetType().GetProperty("Operations")!.GetValue(model)!;
        object timer = window.Call("CreateDefaultProgramOperationModel", "TIMER_START")!;
        var timerParameters = (Dictionary<string, string>)timer.GetType().GetProperty("Parameters")!.GetValue(timer)!;
        timerParameters["preset_ms"] = "200";
        object wait = window.Call("CreateDefaultProgramOperationModel", "WAIT_FOR_SIGNAL")!;
        var waitParameters = (Dictionary<string, string>)wait.GetType().GetProperty("Parameters")!.GetValue(wait)!;
        waitParameters["input_index"] = "X5";
        waitParameters["timeout_ms"] = "300";
        // 200 matches the user error code added above, so the timeout alarm shows that code's
        // texts.
        waitParameters["timeout_error_code"] = "200";
        operations.Insert(0, timer);
        operations.Insert(1, wait);
        ((System.Collections.IList)window.Get<object>("_programSlots"))[1] = model;
        window.Call("LoadProgramSlotIntoUi", 1);
        // Downloads slot 1 to the MCU; a failure message lists the dialogs recorded so far.
        Assert.True((bool)window.Call("DownloadActiveProgramSlotToMcu", true, true)!, string.Join(" / ", window.Dialogs));
        // The MCU speaks from its handshake on: heartbeats (normal mode) follow.
        Assert.True(window.Manager.SendCommandSync((byte)MotionCommandId.HANDSHAKE, [], 1000));
        Pump(0.5);

        // The first alarm is continued, the second kept paused.
        window.Click("btnProgramRunSingle");
        // The first alarm is answered with "continue"; every later one is answered with "end".
        Until(() => window.Dialogs.Count > 0);
        window.Answer = "end";
        Until(() => window.Dialogs.Count >= 2);
        // The extra pump lets the last answer reach the MCU and the slot state settle.
        Pump(0.3);
        Assert.True(window.Dialogs.Count >= 2, string.Join(" / ", window.Dialogs));
        Assert.All(window.Dialogs, text => AssertText(text, "门未关", "Door open"));
        Assert.Single(log, line => line.StartsWith("0x29 03 ->", StringComparison.Ordinal));
        Assert.Equal("Paused", window.State(1));

        window.Get<TabControl>("tabMain").SelectedTab = window.Get<TabPage>("tabpageMonitor");
        window.Get<TabControl>("_runtimeTaskTabs").SelectedTab = window.Get<TabPage>("_taskTimerPage");
        window.Get<ComboBox>("_taskTimerSlot").SelectedIndex = 1;
        window.Get<Button>("_taskTimerRead").PerformClick();
        Until(() => window.Get<DataGridView>("_taskTimerGrid").Rows[0].Cells[1].Value is not "—");
        var t0 = window.Get<DataGridView>("_taskTimerGrid").Rows[0].Cells;
        // T0 reached its 200 ms preset well before the 300 ms wait ran out, so elapsed and preset
        // both read 200; the hint label's text is the failure message.
        Assert.True(new object[] { "200", "200" }.SequenceEqual(new[] { t0[1].Value, t0[2].Value }), window.Get<Label>("_taskTimerHint").Text);
        AssertText((string)t0[3].Value, "已到期", "Expired");
    }
}
