/*
 * Adds hub tests to MachineFarmTests, sharing its listener, folder and polling helpers. Two Wi-Fi
 * simulators connect at once; one is approved and paused while the other stays pending, then
 * stopping Wi-Fi clears both sessions. Another test bridges a simulator's TCP stream to a
 * pseudo-terminal with two background pump threads, so a second service finds it as a serial
 * LocalCom connection. Listener settings are checked for a round trip through HostCentralDatabase.
 */
using System.Net;
using System.Net.Sockets;

namespace SyneRex.Tests;

/// <summary>The machine hub with several Wi-Fi machines, and HOST direct serial discovery.</summary>
public sealed partial class MachineFarmTests
{
    [Fact]
    public async Task TwoWifiMachinesArePendingByUidOneIsApprovedAndPausedAndStoppingWifiDropsBoth()
    {
        var first = await ConnectSimulatorAsync(11);
        // The second simulator joins the listener the first call already started.
        var second = await MachineClientSimulator.ConnectAsync(IPAddress.Loopback, _service.ListeningPort, 12);
        try
        {
            var machineId = await ApproveAsync(first, "Press C");
            var rows = await RowsAsync(items => items.Any(item => item.MachineId == machineId && item.TotalCount is not null));
            // Ordered by state, the pending row comes before the online one, and each row is keyed
            // by its own simulator's UID.
            Assert.Equal(
                [("UID:" + second.McuUniqueIdHex, ManagedMachineState.PendingApproval), ("UID:" + first.McuUniqueIdHex, ManagedMachineState.Online)],
                rows.Select(item => (item.Key, item.State)).OrderBy(item => item.State));

            var result = await _service.ExecuteControlAsync(machineId, MachineControlAction.Pause, "机器中心");
            Assert.True(result.Succeeded, result.Message);
            Assert.Equal(MachineOperatingState.Paused, SimulatorState(first));
            // The journal entry is found by the request id returned with the result; it records
            // the source that was passed in and the pause command type.
            Assert.Equal("机器中心|暂停", TestFolders.Scalar(Database,
                $"SELECT Source || '|' || CommandType FROM CommandJournal WHERE RequestId = '{result.RequestId:D}'"));

            // After Wi-Fi stops, no live sessions remain, the pending machine's row is gone, and
            // only the approved machine remains, Offline.
            await _service.StopWifiAsync();
            Assert.False(_service.IsListening);
            Assert.Empty(_service.Snapshot());
            var left = Assert.Single(_service.SnapshotFarmRows());
            Assert.Equal((machineId, ManagedMachineState.Offline), (left.MachineId!.Value, left.State));
        }
        finally
        {
            await first.DisposeAsync();
            await second.DisposeAsync();
        }
    }

    [Fact]
    public void SerialDiscoveryFindsAMachineBehindAPtyAsHostDirect()
        => PtyLink.RunWithShim(typeof(MachineFarmTests), nameof(SerialDiscoveryFindsAMachineBehindAPtyAsHostDirect), () =>
            SerialDiscoveryFindsAMachineBehindAPtyAsHostDirectAsync().GetAwaiter().GetResult());

    private async Task SerialDiscoveryFindsAMachineBehindAPtyAsHostDirectAsync()
    {
        using var pty = PtyLink.Create(30);
        // The simulator is a TCP peer: a loopback socket carries its bytes to and from the pty.
        var bridge = new TcpListener(IPAddress.Loopback, 0);
        bridge.Start();
        // The accept is started before the simulator connects and is awaited afterwards.
        var accepted = bridge.AcceptTcpClientAsync();
        var simulator = await MachineClientSimulator.ConnectAsync(IPAddress.Loopback, ((IPEndPoint)bridge.LocalEndpoint).Port, 13);
        using var socket = await accepted;
        // Only one peer is needed, so the bridge listener stops once it has accepted.
        bridge.Stop();
        // Together the two pumps form a duplex bridge: socket bytes go to the host side of the
        // pty, and bytes the host writes go back into the socket.
        Pump(socket.GetStream(), bytes => pty.ToHost(bytes));
        Pump(pty.FromHost, bytes => socket.GetStream().Write(bytes, 0, bytes.Length));
        // A second service whose only serial port is the pty; the class's own service is never
        // started in this test.
        await using var service = new MachineTcpListenerService(new MachineApprovalStore(new MachineFarmRepository(_folder)),
            new HostListenerSettings { SerialPorts = [pty.Path] });
        try
        {
            // With the third argument true, the configured pty is then listed in
            // AvailableSerialPorts.
            await service.StartAsync(IPAddress.Loopback, 0, true);
            Assert.Equal([pty.Path], service.AvailableSerialPorts);
            string key = "UID:" + simulator.McuUniqueIdHex;
            // Polls like RowsAsync for about ten seconds but falls through instead of throwing;
            // Assert.Single then fails if the row never appeared.
            for (int wait = 0; wait < 100 && !service.SnapshotFarmRows().Any(row => row.Key == key); wait++)
                await Task.Delay(100);
            var pending = Assert.Single(service.SnapshotFarmRows());
            Assert.Equal((key, ManagedMachineState.PendingApproval, "LocalCom"), (pending.Key, pending.State, pending.PendingConnection!.ChannelType));

            await Task.Run(() => service.Approve(pending.PendingConnection, "Press D"));
            var machineId = Assert.Single(service.SnapshotFarmRows()).MachineId!.Value;
            var result = await service.ExecuteControlAsync(machineId, MachineControlAction.Pause, "机器中心");
            Assert.True(result.Succeeded, result.Message);
            Assert.Equal(MachineOperatingState.Paused, SimulatorState(simulator));
            // The local session reuses the very connection object found during discovery; its
            // Disposable is disposed right away.
            var opened = await service.TryOpenLocalProtocolSessionAsync(machineId, pending.PendingConnection, CancellationToken.None);
            Assert.True(opened.Success, opened.FailureReason);
            Assert.Same(pending.PendingConnection, opened.Connection);
            opened.Disposable!.Dispose();
        }
        finally
        {
            await simulator.DisposeAsync();
        }
    }

    [Fact]
    public void ListenerSettingsAreKeptInTheCentralDatabase()
    {
        var database = new HostCentralDatabase(_folder);
        // With nothing saved, the defaults are loopback and port 3333.
        var defaults = HostListenerSettings.Load(database);
        Assert.Equal((IPAddress.Loopback, 3333), (defaults.ResolveAddress(), defaults.Port));

        // After a reload, the address "*" resolves to IPAddress.Any and the serial port list is
        // kept.
        new HostListenerSettings { Address = "*", Port = 4000, SerialPorts = ["/dev/ttyACM31"] }.Save(database);

        var loaded = HostListenerSettings.Load(database);
        Assert.Equal((IPAddress.Any, 4000, "/dev/ttyACM31"), (loaded.ResolveAddress(), loaded.Port, Assert.Single(loaded.SerialPorts)));
    }

    /// <summary>
    /// Each pump is a background thread, so a blocked Read does not keep the process alive. Each
    /// chunk is copied into a fresh array because the buffer is reused by the next read. The loop
    /// stops at end of stream or on any exception.
    /// </summary>
    private static void Pump(Stream from, Action<byte[]> to)
        => new Thread(() =>
        {
            var buffer = new byte[512];
            int read;
            try
            {
                while ((read = from.Read(buffer, 0, buffer.Length)) > 0)
                    to(buffer.AsSpan(0, read).ToArray());
            }
            catch (Exception)
            {
                // One side closed.
            }
        }) { IsBackground = true }.Start();
}
