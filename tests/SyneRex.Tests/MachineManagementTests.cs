/*
 * Drives MachineManagementForm, the automation editor, user management and firmware recovery as a
 * user would, mostly each test in its own host process through OwnHostProcess. Helpers show a
 * form, find controls with WindowDriver, and poll with PumpUntil, which keeps pumping Windows
 * Forms messages so the form's listener and async handlers progress on the test thread. Grid rows
 * carry MachineFarmRow objects in their Tag, so Rows reads what the form displays. Private
 * handlers and fields are reached by reflection. Two tests check the form's static filter and sort
 * rules without a window.
 */
using System.Diagnostics;
using System.Net;
using System.Reflection;
using Dalbezo.Accounts;
using SyneRex.McuStand;
using SyneRex.Updates;
using static SyneRex.Tests.WindowDriver;

namespace SyneRex.Tests;

/// <summary>
/// The machine list window (MachineManagementForm) over the real hub and simulators, the automation
/// editor, user management and the permission-gated buttons, and the list's rules.
/// </summary>
public sealed class MachineManagementTests
{
    [Fact]
    public void ListShowsRowsByFilterAndDoubleClickFollowsApproval()
    {
        Guid id = Guid.NewGuid();
        // Nine results, grouped by filter (All, ApprovedOnly, WithMcuIdOnly), each for: approved
        // with a UID, unapproved with a UID, approved with a blank UID. All shows everything,
        // ApprovedOnly hides the row without a machine id, and WithMcuIdOnly hides the whitespace
        // UID.
        Assert.Equal(
            [true, true, true, true, false, true, true, true, false],
            new[] { MachineListFilter.All, MachineListFilter.ApprovedOnly, MachineListFilter.WithMcuIdOnly }
                .SelectMany(filter => new[]
                {
                    MachineManagementForm.MatchesMachineFilter(id, "UID1", filter),
                    MachineManagementForm.MatchesMachineFilter(null, "UID1", filter),
                    MachineManagementForm.MatchesMachineFilter(id, " ", filter),
                }));
        // A rejected row is hidden unless the machine has been approved.
        Assert.False(MachineManagementForm.ShouldDisplayMachineRow(ManagedMachineState.Rejected, null, "UID1"));
        Assert.True(MachineManagementForm.ShouldDisplayMachineRow(ManagedMachineState.Rejected, id, "UID1"));

        // A double click opens the host for an approved machine even when it is offline, shows
        // details for a pending one, and does nothing for an unapproved rejected one.
        Assert.Equal(MachineRowDoubleClickAction.OpenHost, MachineManagementForm.ResolveMachineRowDoubleClick(id, ManagedMachineState.Offline));
        Assert.Equal(MachineRowDoubleClickAction.ShowPendingDetails, MachineManagementForm.ResolveMachineRowDoubleClick(null, ManagedMachineState.PendingApproval));
        Assert.Equal(MachineRowDoubleClickAction.None, MachineManagementForm.ResolveMachineRowDoubleClick(null, ManagedMachineState.Rejected));
    }

    [Fact]
    public void RssiSortOrdersSignalsByStrengthAfterRowsWithoutOne()
    {
        // CompareRssiValues is private and static, so it is bound to a delegate that List.Sort can
        // call.
        var compare = (Func<object, object, int>)Delegate.CreateDelegate(typeof(Func<object, object, int>),
            typeof(MachineManagementForm).GetMethod("CompareRssiValues", BindingFlags.Static | BindingFlags.NonPublic)!);
        // Literal cell texts are mixed with FormatRssi output; FormatRssi(null) gives the same
        // dash as the literal, as the two dashes in the result show.
        var cells = new List<object> { "-45 dBm", "—", MachineManagementForm.FormatRssi(-80), "-9 dBm", MachineManagementForm.FormatRssi(null) };

        cells.Sort((left, right) => compare(left, right));

        // Dash cells sort first, then values in ascending order, so the strongest signal (-9)
        // comes last.
        Assert.Equal(["—", "—", "-80 dBm", "-45 dBm", "-9 dBm"], cells);
    }

    [Fact]
    public void ListTakesSimulatorsApprovesRenamesFiltersControlsRejectsAndForgets()
        => RunInHostProcess(nameof(ListTakesSimulatorsApprovesRenamesFiltersControlsRejectsAndForgets), false, () =>
    {
        string folder = TestFolders.Create();
        // The form's listener uses this free port once the form is shown; ConnectSimulator retries
        // until it is up.
        int port = PostgresCluster.FreePort();
        var approvals = new MachineApprovalStore(new MachineFarmRepository(folder));
        var form = new MachineManagementForm(approvals, new HostListenerSettings { Port = port, SerialPorts = ["/dev/ttyACM69"] });
        var simulators = new List<MachineClientSimulator>();
        try
        {
            form.Show();
            var grid = Find<DataGridView>(form).Single();
            simulators.Add(ConnectSimulator(port, 1));
            simulators.Add(ConnectSimulator(port, 2));
            // Both simulators must first appear as pending rows.
            PumpUntil(() => Rows(grid).Count(row => row.State == ManagedMachineState.PendingApproval) == 2);
            var first = Rows(grid).Single(row => row.McuUniqueId == simulators[0].McuUniqueIdHex);
            Select(grid, first);
            // For a pending row, 添加 and 拒绝连接 are visible and 删除 is not; after approval 添加 hides
            // and 删除 shows.
            Assert.Equal((true, true, false), (ButtonVisible(form, "添加"), ButtonVisible(form, "拒绝连接"), ButtonVisible(form, "删除")));

            // Pump keeps messages flowing until the approval task finishes, then rethrows any
            // failure.
            Pump(form.ApproveMachineAsync(first, "Press A"));
            PumpUntil(() => Rows(grid).Any(row => row.DisplayName == "Press A" && row.State == ManagedMachineState.Online));
            var approved = Rows(grid).Single(row => row.DisplayName == "Press A");
            Select(grid, approved);
            Assert.Equal((false, true), (ButtonVisible(form, "添加"), ButtonVisible(form, "删除")));
            form.RenameMachine(approved, "Press A1");
            // The rename shows up in the grid only on a later refresh, so the test waits for the
            // new name.
            PumpUntil(() => Rows(grid).Any(row => row.MachineId == approved.MachineId && row.DisplayName == "Press A1"));

            // The 已添加 filter leaves only the approved machine; the MCU ID filter brings the
            // pending one back.
            Radio(form, "已添加").Checked = true;
            PumpUntil(() => Rows(grid).Count == 1);
            Radio(form, "有 MCU ID").Checked = true;
            PumpUntil(() => Rows(grid).Count == 2);

            // A grid button column is triggered through the form's private cell handler, as a
            // click in that column would be.
            GridAction(form, grid, approved, "stop");
            PumpUntil(() => Rows(grid).Single(row => row.MachineId == approved.MachineId).OperatingState == MachineOperatingState.Stopped);
            GridAction(form, grid, approved, "emergency");
            PumpUntil(() => Rows(grid).Single(row => row.MachineId == approved.MachineId).OperatingState == MachineOperatingState.EmergencyStopped);

            // Rejecting the only unapproved row removes it from the list.
            form.RejectMachine(Rows(grid).Single(row => row.MachineId is null));
            PumpUntil(() => Rows(grid).Count == 1);

            // Forgetting the approved machine removes the last row and its stored approval.
            form.ForgetMachine(Rows(grid).Single());
            PumpUntil(() => Rows(grid).Count == 0);
            Assert.Empty(approvals.LoadApprovedMachines());
        }
        finally
        {
            form.Close();
            form.Dispose();
            // The simulators are disposed only after the form has closed.
            foreach (var simulator in simulators) simulator.DisposeAsync().AsTask().Wait();
            TestFolders.Delete(folder);
        }
    });

    [Fact]
    public void EmergencyStopOnTheMcuStandInTurnsToResetAndTheResetMachineRunsAndStopsAgain()
        => RunInHostProcess(nameof(EmergencyStopOnTheMcuStandInTurnsToResetAndTheResetMachineRunsAndStopsAgain), false, () =>
    {
        string folder = TestFolders.Create();
        int port = PostgresCluster.FreePort();
        var form = new MachineManagementForm(new MachineApprovalStore(new MachineFarmRepository(folder)),
            new HostListenerSettings { Port = port, SerialPorts = ["/dev/ttyACM69"] });
        McuOnWifi? board = null;
        try
        {
            form.Show();
            var grid = Find<DataGridView>(form).Single();
            // A task image of no rows: run, it repeats until stopped.
            board = new McuOnWifi(port, new byte[20]);
            PumpUntil(() => Rows(grid).Any(row => row.PendingConnection is not null && row.McuUniqueId == board.Mcu.UidHex));
            Pump(form.ApproveMachineAsync(Rows(grid).Single(), "Board"));
            // Both local functions look the row up again on each call, so they see the grid's
            // latest refresh.
            MachineFarmRow Machine() => Rows(grid).Single(row => row.DisplayName == "Board");
            string Button(string column) => (string)grid.Rows.Cast<DataGridViewRow>()
                .Single(row => ((MachineFarmRow)row.Tag!).DisplayName == "Board").Cells[column].Value;
            // Commands wait until the approved machine is online and idle.
            PumpUntil(() => Machine() is { State: ManagedMachineState.Online, OperatingState: MachineOperatingState.Idle });

            // 急停: the board reports its fault, so the button offers 复位; 复位 leaves it idle.
            GridAction(form, grid, Machine(), "emergency");
            PumpUntil(() => Machine().OperatingState == MachineOperatingState.Fault);
            Assert.Equal("复位", Button("emergency"));
            GridAction(form, grid, Machine(), "emergency");
            // Its heartbeats, not only the accepted command, say so (as for the run below).
            WindowDriver.Pump(1);
            Assert.Equal((MachineOperatingState.Idle, "急停"), (Machine().OperatingState, Button("emergency")));

            // 运行 and 停机 work again (the stop waits for the board's heartbeat to say so). New runs
            // need the machine's access verified, which a controller window opened on it does
            // (MainForm.MachineAccess ApplyMachineAccessCommandGate): that window's part is played here.
            ProtocolManager(form, Machine()).BlockNewMotionCommands = false;
            GridAction(form, grid, Machine(), "runPause");
            WindowDriver.Pump(1);
            // Right after the run command, with only a short pump, the row already shows Running.
            Assert.Equal(MachineOperatingState.Running, Machine().OperatingState);
            GridAction(form, grid, Machine(), "stop");
            PumpUntil(() => Machine().OperatingState == MachineOperatingState.Stopped);
        }
        finally
        {
            form.Close();
            form.Dispose();
            board?.Dispose();
            TestFolders.Delete(folder);
        }
    });

    [Fact]
    public void AutomationProgramEditedSavedAndRunAgainstASimulator()
        => RunInHostProcess(nameof(AutomationProgramEditedSavedAndRunAgainstASimulator), false, () =>
    {
        string folder = TestFolders.Create();
        // The service is used here without MachineManagementForm, with default settings and a free
        // port.
        var service = new MachineTcpListenerService(new MachineApprovalStore(new MachineFarmRepository(folder)), new HostListenerSettings());
        MachineClientSimulator? simulator = null;
        try
        {
            Pump(service.StartAsync(IPAddress.Loopback, 0, false));
            simulator = ConnectSimulator(service.ListeningPort, 3);
            PumpUntil(() => service.SnapshotFarmRows().Any(row => row.PendingConnection is not null && row.McuUniqueId == simulator.McuUniqueIdHex));
            // Approval is called directly on the test thread; the single farm row then carries the
            // machine id.
            service.Approve(service.SnapshotFarmRows().Single().PendingConnection!, "Press C");
            Guid machineId = service.SnapshotFarmRows().Single().MachineId!.Value;
            using var form = new MachineAutomationForm(service, new MachineAutomationRepository(folder));
            form.Show();
            // The form's only text box holds the program name, which the FarmPrograms query below
            // looks for.
            Find<TextBox>(form).Single().Text = "Pause C";
            // The grid's data source is a BindingList of rows, edited directly instead of through
            // cell editing.
            var rows = (System.ComponentModel.BindingList<MachineAutomationRow>)Find<DataGridView>(form).Single().DataSource!;
            // As Mono's combo cell leaves it: the machine's shown name in place of its id.
            rows[0].Instruction = MachineAutomationInstructions.MachinePause;
            rows[0].MachineId = "Press C";
            rows.Add(new MachineAutomationRow());

            // Running the program from the form also saves it, as the FarmPrograms and
            // FarmProgramRuns queries show.
            Pump(form.RunAsync());

            Assert.Equal(MachineOperatingState.Paused, SimulatorState(simulator));
            string database = Path.Combine(folder, "machine_farm.db");
            // The saved JSON holds the machine id in "D" form, so the shown name entered above was
            // resolved back to the id.
            Assert.Contains(machineId.ToString("D"), (string)TestFolders.Scalar(database, "SELECT ProgramJson FROM FarmPrograms WHERE Name = 'Pause C'")!);
            Assert.Equal("Completed", TestFolders.Scalar(database, "SELECT Result FROM FarmProgramRuns"));
        }
        finally
        {
            simulator?.DisposeAsync().AsTask().Wait();
            service.DisposeAsync().AsTask().Wait();
            TestFolders.Delete(folder);
        }
    });

    [Fact]
    public void AUserCreatedWithARoleSignsInAndTheButtonsFollowItsPermissions()
        => RunInHostProcess(nameof(AUserCreatedWithARoleSignsInAndTheButtonsFollowItsPermissions), true, () =>
        {
                // The account context is initialised inside the host process run with its
                // database, and the built-in administrator signs in with the initial password.
                HostAccountContext.Initialize();
            var accounts = HostAccountContext.Service;
            var administrator = accounts.Authenticate(UserAccountService.BuiltInAdministratorName, UserAccountService.InitialAdministratorPassword).User!;
            HostAccountContext.SetCurrentUser(administrator);
            using (var users = new UserManagementForm(accounts, administrator))
                users.CreateUser("operator1", "op-pass", [accounts.ListRoles().Single(role => role.Code == BuiltInAccountRoles.OperatorCode).RoleId]);
            int port = PostgresCluster.FreePort();

            using (var form = new MachineManagementForm(new MachineApprovalStore(), new HostListenerSettings { Port = port }))
            {
                form.Show();
                var grid = Find<DataGridView>(form).Single();
                var simulator = ConnectSimulator(port, 4);
                PumpUntil(() => Rows(grid).Any(row => row.PendingConnection is not null));
                Select(grid, Rows(grid).Single());
                // As administrator, user management, add and automation are all enabled for the
                // pending row.
                Assert.Equal((true, true, true), (ButtonEnabled(form, "用户管理"), ButtonEnabled(form, "添加"), ButtonEnabled(form, "联动程序")));
                // The machine is approved as administrator so the operator later sees it online.
                Pump(form.ApproveMachineAsync(Rows(grid).Single(), "Press D"));
                form.Close();
                simulator.DisposeAsync().AsTask().Wait();
            }

            // A wrong password gives InvalidCredentials rather than a user.
            Assert.Equal(AuthenticationStatus.InvalidCredentials, accounts.Authenticate("operator1", "wrong").Status);
            HostAccountContext.SetCurrentUser(accounts.Authenticate("operator1", "op-pass").User!);
            // A new window on a new free port; the simulator reconnects with the same sequence and
            // comes up Online without being approved again.
            port = PostgresCluster.FreePort();
            using (var form = new MachineManagementForm(new MachineApprovalStore(), new HostListenerSettings { Port = port }))
            {
                form.Show();
                var grid = Find<DataGridView>(form).Single();
                var simulator = ConnectSimulator(port, 4);
                PumpUntil(() => Rows(grid).Any(row => row.State == ManagedMachineState.Online));
                Select(grid, Rows(grid).Single());
                // For the operator, user management is hidden; of the checked buttons only 连接并加载程序
                // is enabled.
                Assert.False(ButtonVisible(form, "用户管理"));
                Assert.Equal((true, false, false, false), (ButtonEnabled(form, "连接并加载程序"), ButtonEnabled(form, "修改机器名称"),
                    ButtonEnabled(form, "删除"), ButtonEnabled(form, "联动程序")));
                form.Close();
                simulator.DisposeAsync().AsTask().Wait();
            }
        });

    // A board left without its application (the MCU stand-in in its bootloader) behind a pty on the
    // port approved for Press R: the machine's own row offers the firmware write, which opens the
    // recovery window on that link; a local BIN written there brings Press R back online.
    [Fact]
    public void ABoardInItsBootloaderOnAMachinesPortIsRecoveredFromTheMachinesRow()
        => OwnHostProcess.Run(typeof(MachineManagementTests), nameof(ABoardInItsBootloaderOnAMachinesPortIsRecoveredFromTheMachinesRow), () =>
    {
        using var pty = PtyLink.Create(50);
        using var mcu = new McuDevice(new McuDevice.Options { Name = "recovery", StartInBootloader = true }, bytes =>
        {
            lock (pty) pty.ToHost(bytes);
        });
        // A background reader passes the bytes the host writes to the MCU until the pty closes.
        new Thread(() =>
        {
            var buffer = new byte[4096];
            int read;
            try
            {
                while ((read = pty.FromHost.Read(buffer, 0, buffer.Length)) > 0)
                    mcu.Receive(buffer.AsSpan(0, read).ToArray());
            }
            catch (Exception) { } // socat ended
        }) { IsBackground = true }.Start();
        mcu.LinkUp(McuWireLayout.HostSerialUartPort, announceIdentity: false);
        string folder = TestFolders.Create();
        string application = Path.Combine(folder, "app_32Y_V4.20.bin");
        File.WriteAllBytes(application, McuFirmwareUpgradeTests.ApplicationImage(2050));
        var approvals = new MachineApprovalStore(new MachineFarmRepository(folder));
        // The pty path is approved in advance as a LocalCom channel for Press R with the MCU's
        // UID, so the board's row belongs to an approved machine.
        approvals.Approve(MachineFarmRepository.LocalComChannelType, pty.Path, "Press R", mcu.UidHex);
        SignInBuiltIn();
        var form = new MachineManagementForm(approvals, new HostListenerSettings { Port = PostgresCluster.FreePort(), SerialPorts = [pty.Path] });
        // The recovery window's dialogs: the BIN in its file dialog, Yes to its questions, and its
        // update window closed once done.
        string? written = null;
        // A Windows Forms timer fires on the UI thread while PumpUntil pumps messages, and answers
        // whichever modal dialog is open.
        using var dialogs = new System.Windows.Forms.Timer { Interval = 50 };
        dialogs.Tick += (_, _) =>
        {
            // Only modal forms without a result yet; ToList takes a snapshot before any of them is
            // closed inside the loop.
            foreach (Form dialog in Application.OpenForms.Cast<Form>().Where(open => open.Modal && open.DialogResult == DialogResult.None).ToList())
            {
                var controls = Find<Control>(dialog).ToList();
                if (dialog is McuFirmwareUpdateForm update)
                {
                    // The update window is skipped until its single button is enabled. Then the
                    // success flag and label text are recorded and the window is closed.
                    if (!controls.OfType<Button>().Single().Enabled) continue;
                    written = update.UpgradeSucceeded + " " + controls.OfType<Label>().Single().Text;
                    dialog.DialogResult = DialogResult.OK;
                }
                else if (controls.OfType<Button>().FirstOrDefault(button => button.Text == "Open") is { } open)
                {
                    // The file dialog's plain editable ComboBox, not a subclass, receives the BIN
                    // path before Open is clicked.
                    controls.OfType<ComboBox>().Single(box => box.GetType() == typeof(ComboBox) && box.DropDownStyle == ComboBoxStyle.DropDown).Text = application;
                    open.PerformClick();
                }
                else
                    dialog.DialogResult = AsksYesNo(dialog) ? DialogResult.Yes : DialogResult.OK;
            }
        };
        try
        {
            form.Show();
            var grid = Find<DataGridView>(form).Single();
            // With the board in its bootloader, the approved machine's row shows
            // FirmwareUpdateRequired.
            PumpUntil(() => Rows(grid).Any(row => row.State == ManagedMachineState.FirmwareUpdateRequired));
            var row = Rows(grid).Single();
            Assert.Equal(("Press R", mcu.UidHex), (row.DisplayName, row.McuUniqueId));
            Select(grid, row);
            Assert.True(ButtonEnabled(form, "写入固件"));

            dialogs.Start();
            // The firmware button opens a MainForm recovery window whose title names the machine.
            Find<Button>(form).Single(button => button.Text == "写入固件").PerformClick();
            var recovery = Application.OpenForms.OfType<MainForm>().Single();
            Assert.Contains("Press R · 固件恢复模式", recovery.Text);
            // The write is given up to 60 seconds.
            PumpUntil(() => written is not null, 60);
            // written starts with the UpgradeSucceeded flag, which must be True.
            Assert.StartsWith("True ", written);

            // Back online, the machine's active connection must use the recovery window's own
            // "serial" manager.
            PumpUntil(() => Rows(grid).Single() is { DisplayName: "Press R", State: ManagedMachineState.Online } back
                            && ReferenceEquals(back.ActiveConnection?.ProtocolManager, Get(recovery, "serial")));
            recovery.Close();
        }
        finally
        {
            dialogs.Stop();
            form.Close();
            form.Dispose();
            TestFolders.Delete(folder);
        }
    }, withPtyShim: true);

    private static void RunInHostProcess(string test, bool withDatabase, Action body) =>
        OwnHostProcess.Run(typeof(MachineManagementTests), test, body, withDatabase);

    private static MachineClientSimulator ConnectSimulator(int port, int sequence)
    {
        // The window starts its listener once shown.
        for (int attempt = 0; ; attempt++)
        {
            var connecting = MachineClientSimulator.ConnectAsync(IPAddress.Loopback, port, sequence);
            try
            {
                Pump(connecting);
                return connecting.Result;
            }
            catch (Exception) when (attempt < 50)
            {
                Thread.Sleep(100);
            }
        }
    }

    private static void GridAction(Form form, DataGridView grid, MachineFarmRow machine, string column)
    {
        // Finds the grid row by machine id, then invokes the private HandleMachineGridActionAsync
        // with a cell event for the named column and waits for it.
        int rowIndex = grid.Rows.Cast<DataGridViewRow>().Single(row => ((MachineFarmRow)row.Tag!).MachineId == machine.MachineId).Index;
        Pump((Task)typeof(MachineManagementForm).GetMethod("HandleMachineGridActionAsync", BindingFlags.Instance | BindingFlags.NonPublic)!
            .Invoke(form, [new DataGridViewCellEventArgs(grid.Columns[column]!.Index, rowIndex)])!);
    }

    private static SerialPortManager ProtocolManager(MachineManagementForm form, MachineFarmRow machine)
    {
        // Reaches the hub session's SerialPortManager through the form's private _service field
        // and that service's _sessions dictionary, keyed by machine id.
        object service = typeof(MachineManagementForm).GetField("_service", BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(form)!;
        var sessions = (System.Collections.IDictionary)service.GetType().GetField("_sessions", BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(service)!;
        return ((MachineRuntimeSession)sessions[machine.MachineId!.Value]!).ProtocolManager;
    }

    private static MachineOperatingState SimulatorState(MachineClientSimulator simulator)
        => (MachineOperatingState)typeof(MachineClientSimulator)
            .GetField("_operatingState", BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(simulator)!;

    private static List<MachineFarmRow> Rows(DataGridView grid)
        => grid.Rows.Cast<DataGridViewRow>().Select(row => (MachineFarmRow)row.Tag!).ToList();

    private static void Select(DataGridView grid, MachineFarmRow machine)
    {
        grid.ClearSelection();
        // Rows are selected by key, which pending rows have even without a machine id; DoEvents
        // lets the form react before the buttons are read.
        grid.Rows.Cast<DataGridViewRow>().Single(row => ((MachineFarmRow)row.Tag!).Key == machine.Key).Selected = true;
        Application.DoEvents();
    }

    private static RadioButton Radio(Form form, string text) => Find<RadioButton>(form).Single(radio => radio.Text == text);

    private static bool ButtonVisible(Form form, string text) => Find<Button>(form).Single(button => button.Text == text).Visible;

    /// <summary>
    /// A button counts as enabled only when it is also visible.
    /// </summary>
    private static bool ButtonEnabled(Form form, string text)
        => Find<Button>(form).Single(button => button.Text == text) is { Visible: true, Enabled: true };

    /// <summary>
    /// Waits up to 40 seconds for the task while pumping, then rethrows its exception; the caller
    /// attribute feeds the timeout message.
    /// </summary>
    private static void Pump(Task task, [System.Runtime.CompilerServices.CallerLineNumber] int line = 0)
    {
        PumpUntil(() => task.IsCompleted, 40, line);
        task.GetAwaiter().GetResult();
    }

    private static void PumpUntil(Func<bool> condition, int seconds = 20, [System.Runtime.CompilerServices.CallerLineNumber] int line = 0)
    {
        // Checks every 20 ms, pumping messages in between, and fails the test once the deadline
        // (default 20 s) has passed.
        for (var deadline = DateTime.UtcNow.AddSeconds(seconds); !condition(); Thread.Sleep(20))
        {
            Assert.True(DateTime.UtcNow < deadline, "timed out waiting at line " + line);
            Application.DoEvents();
        }
    }
}
