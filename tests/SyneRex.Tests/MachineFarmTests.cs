/*
 * Runs the machine farm end to end over loopback. A MachineTcpListenerService is backed by
 * MachineApprovalStore and MachineFarmRepository on a per-test folder, and MachineClientSimulator
 * instances connect to it as Wi-Fi machines. Tests approve pending connections and poll
 * SnapshotFarmRows until the hub's rows change. They send control commands and read the
 * simulator's private state, then query machine_farm.db directly for audit, run and journal
 * records. The class is partial: the hub tests share this service, folder and helpers.
 */
using System.Net;
using System.Reflection;

namespace SyneRex.Tests;

/// <summary>The farm store, the hub's sessions and MachineClientSimulator over loopback.</summary>
public sealed partial class MachineFarmTests : IDisposable
{
    private readonly string _folder = TestFolders.Create();
    private readonly MachineTcpListenerService _service;

    public MachineFarmTests()
    {
        // Each test instance gets one service, which is not started here; ConnectSimulatorAsync
        // starts it on a free port.
        _service = new MachineTcpListenerService(new MachineApprovalStore(new MachineFarmRepository(_folder)), new HostListenerSettings());
    }

    public void Dispose()
    {
        // Blocks on the async dispose so the listener and its sessions are closed before the
        // folder is deleted.
        _service.DisposeAsync().AsTask().Wait();
        TestFolders.Delete(_folder);
    }

    /// <summary>
    /// The farm repository's database file, which the assertions query with raw SQL.
    /// </summary>
    private string Database => Path.Combine(_folder, "machine_farm.db");

    [Fact]
    public void FarmStoreApprovesRenamesRemovesAndKeepsUartBindings()
    {
        var approvals = new MachineApprovalStore(new MachineFarmRepository(_folder));
        // The UID is given lower case with dashes, and the lookup below finds it in plain
        // upper-case form, so approval normalises the UID.
        var approved = approvals.ApproveMachine("Press A", "0a1b2c3d-4e5f-6071-8293-a4b5");

        Assert.True(approvals.TryFindMachineByUid("0A1B2C3D4E5F60718293A4B5", out var found));
        Assert.Equal(approved.MachineId, found.MachineId);
        // Surrounding spaces are trimmed, as the later row name "Press B" shows; a blank name is
        // rejected with ArgumentException.
        approvals.RenameMachine(approved.MachineId, "  Press B ");
        Assert.Throws<ArgumentException>(() => approvals.RenameMachine(approved.MachineId, " "));
        // After both binding saves, two bindings remain stored for the machine and the offline row
        // summarises them as UART3:LCD.
        approvals.SaveUartBindings(approved.MachineId, null,
            [new(0, MCU_UART_ROLE.HOST_DIRECT, 1), new(2, MCU_UART_ROLE.A58, 3), new(9, MCU_UART_ROLE.A58, 0)]);
        approvals.SaveUartBindings(approved.MachineId, null, [new(0, MCU_UART_ROLE.UNKNOWN, 0)]);

        // Offline row of the approved machine: its new name and the port still present (an LCD).
        var row = Assert.Single(_service.SnapshotFarmRows());
        Assert.Equal(("UID:0A1B2C3D4E5F60718293A4B5", "Press B", ManagedMachineState.Offline, "UART3:LCD"),
            (row.Key, row.DisplayName, row.State, row.UartRoleSummary));
        Assert.Equal(2, approvals.LoadUartBindings()[approved.MachineId].Count);

        approvals.RemoveMachine(approved.MachineId);
        Assert.Empty(approvals.LoadApprovedMachines());
        Assert.False(approvals.TryFindMachineByUid("0A1B2C3D4E5F60718293A4B5", out _));
        // The audit rows are read in insertion order: one decision per successful call, and none
        // for the failed blank rename.
        Assert.Equal("Approve,Rename,Delete",
            TestFolders.Scalar(Database, "SELECT GROUP_CONCAT(Decision) FROM (SELECT Decision FROM ApprovalAudit ORDER BY rowid)"));
    }

    [Fact]
    public async Task SimulatorIsApprovedGoesOnlineAndFollowsControlCommands()
    {
        var simulator = await ConnectSimulatorAsync(1);
        try
        {
            var machineId = await ApproveAsync(simulator, "Press A");
            // Waiting for TotalCount means the first status report has arrived, not just the
            // session.
            var row = await RowAsync(machineId, item => item.TotalCount is not null);
            Assert.Equal((ManagedMachineState.Online, MachineAccessRoute.Wifi, 0L, 0L),
                (row.State, row.ActiveRoute, row.CurrentCount, row.TotalCount));

            // Each tuple pairs an action with the state the simulator enters and the state the hub
            // then reports. They differ: Pause leaves the simulator Paused while the row shows
            // ShortPaused, so both are checked.
            foreach (var (action, simulated, reported) in new[]
                     {
                         (MachineControlAction.Pause, MachineOperatingState.Paused, MachineOperatingState.ShortPaused),
                         (MachineControlAction.Stop, MachineOperatingState.ActionOutput, MachineOperatingState.Stopped),
                         (MachineControlAction.EmergencyStop, MachineOperatingState.Stopped, MachineOperatingState.EmergencyStopped),
                         (MachineControlAction.Reset, MachineOperatingState.Offline, MachineOperatingState.Idle),
                     })
            {
                var result = await _service.ExecuteControlAsync(machineId, action, "机器中心");
                Assert.True(result.Succeeded, result.Message);
                Assert.Equal(simulated, SimulatorState(simulator));
                // The reported state arrives asynchronously, so the row is polled until it
                // matches.
                Assert.Equal(reported, (await RowAsync(machineId, item => item.OperatingState == reported)).OperatingState);
            }
        }
        finally
        {
            await simulator.DisposeAsync();
        }
        // After the simulator disconnects, the approved machine stays as the only row, now
        // Offline.
        await RowsAsync(rows => rows.Single().State == ManagedMachineState.Offline);
    }

    [Fact]
    public async Task AutomationProgramIsSavedRunAgainstTheSessionAndJournaled()
    {
        var simulator = await ConnectSimulatorAsync(2);
        try
        {
            var machineId = (await ApproveAsync(simulator, "Press B")).ToString("D");
            var store = new MachineAutomationRepository(_folder);
            // Row 0 jumps to mark GO while the machine is online; row 1's END would stop the run
            // otherwise; the pause at row 2 is followed by END at row 3.
            var program = new MachineAutomationProgram
            {
                Name = "Pause when online",
                Rows =
                [
                    new() { Instruction = "IF_MACHINE_ONLINE", MachineId = machineId, TargetMark = "GO", StableMilliseconds = 0 },
                    new() { Instruction = "END" },
                    new() { Mark = "GO", Instruction = "MACHINE_PAUSE", MachineId = machineId },
                    new() { Instruction = "END" },
                ],
            };
            store.Save(program);
            var saved = Assert.Single(store.LoadPrograms());

            // The engine runs the saved program to completion against the live service before
            // anything is checked.
            await new MachineAutomationEngine(_service, store).RunAsync(saved, CancellationToken.None);

            Assert.Equal(MachineOperatingState.Paused, SimulatorState(simulator));
            Assert.Equal("Completed", TestFolders.Scalar(Database, "SELECT Result FROM FarmProgramRuns"));
            // Rows 0, 2 and 3 were executed: the online condition held, so row 1 was skipped.
            Assert.Equal("0,2,3", TestFolders.Scalar(Database, "SELECT GROUP_CONCAT(RowIndex) FROM (SELECT RowIndex FROM FarmProgramEvents ORDER BY OccurredAt)"));
            // The journal source is the program name under the automation prefix, and it records
            // the pause command with its result text.
            Assert.Equal("联动程序/Pause when online|暂停|OK: 暂停命令已执行。",
                TestFolders.Scalar(Database, "SELECT Source || '|' || CommandType || '|' || Result FROM CommandJournal WHERE MachineId = '" + machineId + "'"));
        }
        finally
        {
            await simulator.DisposeAsync();
        }
    }

    private async Task<MachineClientSimulator> ConnectSimulatorAsync(int sequence)
    {
        // Port 0 lets the system choose a port, which ListeningPort then reports to the simulator.
        await _service.StartAsync(IPAddress.Loopback, 0, false);
        return await MachineClientSimulator.ConnectAsync(IPAddress.Loopback, _service.ListeningPort, sequence);
    }

    /// <summary>The simulator's pending row, keyed by its MCU UID, approved through the hub.</summary>
    private async Task<Guid> ApproveAsync(MachineClientSimulator simulator, string name)
    {
        // A pending row has no MachineId yet, so it is identified by the simulator's UID key and
        // its state.
        bool IsPending(MachineFarmRow item)
            => item.Key == "UID:" + simulator.McuUniqueIdHex && item.State == ManagedMachineState.PendingApproval;
        var pending = (await RowsAsync(rows => rows.Any(IsPending))).Single(IsPending);
        Assert.Null(pending.MachineId);
        await Task.Run(() => _service.Approve(pending.PendingConnection!, name));
        bool IsOnline(MachineFarmRow item)
            => item.Key == "UID:" + simulator.McuUniqueIdHex && item.State == ManagedMachineState.Online;
        // The machine id only appears once the row turns Online, which is what this waits for.
        return (await RowsAsync(rows => rows.Any(IsOnline))).Single(IsOnline).MachineId!.Value;
    }

    private async Task<MachineFarmRow> RowAsync(Guid machineId, Func<MachineFarmRow, bool> condition)
        => (await RowsAsync(rows => rows.Any(item => item.MachineId == machineId && condition(item))))
            .Single(item => item.MachineId == machineId);

    /// <summary>
    /// Polls up to 100 times, 100 ms apart (about ten seconds), then throws TimeoutException.
    /// </summary>
    private async Task<IReadOnlyList<MachineFarmRow>> RowsAsync(Func<IReadOnlyList<MachineFarmRow>, bool> condition)
    {
        for (int wait = 0; wait < 100; wait++)
        {
            var rows = _service.SnapshotFarmRows();
            if (condition(rows))
                return rows;
            await Task.Delay(100);
        }
        throw new TimeoutException("farm rows never matched");
    }

    /// <summary>
    /// Reads the simulator's private _operatingState by reflection, checking what the simulator
    /// itself did rather than what the hub reports.
    /// </summary>
    private static MachineOperatingState SimulatorState(MachineClientSimulator simulator)
        => (MachineOperatingState)typeof(MachineClientSimulator)
            .GetField("_operatingState", BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(simulator)!;
}
