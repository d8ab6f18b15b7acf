using System.Reflection;
using System.Threading;
using SyneRex.McuStand;
using static SyneRex.Tests.WindowDriver;

namespace SyneRex.Tests;

/// <summary>
/// The controller window over a fed transport: heartbeats drive the IO monitor, the MCU mode and
/// the counters; the monitor's buttons, the configuration mode and the counter reset send their
/// frames; the refusals send nothing. The start-up read (its own job, against the MCU stand-in)
/// is kept out by marking it started. Against the MCU stand-in: a configuration session ends with
/// the host that held it.
/// </summary>
[Collection(nameof(LocalizationTests))]
public sealed class ControllerWindowStatusTests
{
    private sealed class Window : IDisposable
    {
        internal readonly SerialPortManager Manager;
        internal readonly FakeMcu? Mcu;
        internal readonly MainForm Form;

        /// <summary>A window on a fed transport (FakeMcu), or on <paramref name="manager"/>.</summary>
        internal Window(SerialPortManager? manager = null)
        {
            SignInBuiltIn();
            if (manager == null)
            {
                (Manager, Mcu) = FakeMcu.Attach();
                Mcu.Handler = FakeMcu.NoEStopButtons();
            }
            else
                Manager = manager;
            Form = new MainForm(Manager, "test", () => { });
            Form.Show();
            Find<TabControl>("tabMain").SelectedTab = Find<TabPage>("tabpageMonitor");
            Pump(0.3);
        }

        internal void Connect()
        {
            typeof(MainForm).GetField("_startupMcuLoadStarted", BindingFlags.Instance | BindingFlags.NonPublic)!.SetValue(Form, true);
            Manager.MarkExternalConnected(mcuUartPortId: 0);
            Pump(0.3);
        }

        internal T Find<T>(string name) where T : Control => (T)Form.Controls.Find(name, true).Single();

        internal ToolStripItem StatusItem(string name) => Find<StatusStrip>("statusStripMain").Items[name]!;

        /// <summary>The status menu's 进入配置调试模式 and 退出配置调试模式 (after 系统配置和调试 and a separator).</summary>
        internal (ToolStripItem Enter, ToolStripItem Exit) ConfigurationModeItems()
        {
            var menu = (ToolStripDropDownItem)StatusItem("statusMenu");
            return (menu.DropDownItems[2], menu.DropDownItems[3]);
        }

        internal void Click(string name)
        {
            Find<Button>(name).PerformClick();
            Pump(0.2);
        }

        internal (byte Command, byte[] Parameters)[] Sent(byte command) =>
            Mcu!.Commands.Where(item => item.Command == command).ToArray();

        public void Dispose()
        {
            Form.Close();
            Form.Dispose();
            HostAccountContext.SetCurrentUser(HostAccountContext.Service.ListUsers().First(user => user.IsBuiltIn));
        }
    }

    /// <summary>A 93-byte heartbeat (MainForm.cs HEARTBEAT_*) as the MCU sends it: type 0x04, [0x00, payload…].</summary>
    private static byte[] Heartbeat(uint yOutputs, ulong xReleased, byte mode, byte owner, int countFrom, int total)
    {
        var payload = new byte[93];
        BitConverter.GetBytes(yOutputs).CopyTo(payload, 16);
        BitConverter.GetBytes(xReleased).CopyTo(payload, 24);
        BitConverter.GetBytes(countFrom).CopyTo(payload, 46);
        BitConverter.GetBytes(total).CopyTo(payload, 50);
        for (int offset = 54; offset < 76; offset++)
            payload[offset] = 0xFF;
        payload[85] = mode;
        payload[86] = owner;
        return FakeMcu.Frame(0x04, [0x00, .. payload]);
    }

    [Fact]
    public void HeartbeatShowsInputsOutputsModeCountersAndConnectionTime()
    {
        using var window = new Window();
        window.Connect();

        // Y5 on, X3 pressed (its bit cleared), configuration mode held by UART2, 7 of 42 counted.
        window.Manager.FeedExternalData(Heartbeat(1u << 5, ~(1ul << 3), 1, 2, 35, 42));
        Pump(0.2);

        Assert.True(window.Find<CheckBox>("checkBoxX3").Checked);
        Assert.False(window.Find<CheckBox>("checkBoxX4").Checked);
        Assert.Equal(Color.White, window.Find<Button>("buttonY5").ForeColor);
        Assert.NotEqual(Color.White, window.Find<Button>("buttonY6").ForeColor);
        Assert.Equal("MCU: CFG/U2", window.StatusItem("tsLblMcuMode").Text);
        Assert.Equal("42", window.StatusItem("tsLblCounterTotalValue").Text);
        Assert.Equal("7", window.StatusItem("tsLblCounterFromValue").Text);
        Assert.Matches(@"\d\d:\d\d:\d\d$", window.StatusItem("tsLblHeartbeat").Text);

        window.Manager.MarkExternalDisconnected();
        Pump(0.3);
        Assert.False(window.Find<CheckBox>("checkBoxX3").Checked);
        Assert.Equal("MCU: OFF", window.StatusItem("tsLblMcuMode").Text);
        Assert.DoesNotMatch(@"\d\d:\d\d:\d\d$", window.StatusItem("tsLblHeartbeat").Text);
        string dropped = window.StatusItem("tsLblStatus").ToolTipText;

        // A heartbeat after the drop takes the stale disconnected status away.
        window.Manager.FeedExternalData(Heartbeat(0, ulong.MaxValue, 0, 0, 0, 0));
        Pump(0.2);
        Assert.NotEqual(dropped, window.StatusItem("tsLblStatus").ToolTipText);
    }

    [Fact]
    public void MonitorButtonsAndCounterResetSendTheirCommands()
    {
        using var window = new Window();
        window.Connect();
        window.Manager.FeedExternalData(Heartbeat(0, ulong.MaxValue, 0, 0, 0, 0));
        Pump(0.2);

        window.Click("buttonY5");
        // Y0-Y3 are the axis direction lines while the mode is not yet confirmed as general.
        window.Click("buttonY2");
        Assert.Equal(new byte[] { 5, 2 }, Assert.Single(window.Sent(18)).Parameters);

        window.Click("buttonM5");
        window.Click("buttonM5");
        Assert.Equal(new byte[] { 5, 1, 0, 0, 0x0F, 0xA0 }, Assert.Single(window.Sent(23)).Parameters);
        Assert.Equal(new byte[] { 5 }, Assert.Single(window.Sent(24)).Parameters);

        window.Click("btnCounterReset");
        Assert.Empty(Assert.Single(window.Sent(5)).Parameters);
    }

    [Fact]
    public void ConfigurationModeIsEnteredAndLeftWithTheOwnerByte()
    {
        using var window = new Window();
        window.Connect();
        window.Manager.FeedExternalData(Heartbeat(0, ulong.MaxValue, 0, 0, 0, 0));
        Pump(0.2);
        var (enter, exit) = window.ConfigurationModeItems();

        enter.PerformClick();
        window.Manager.FeedExternalData(Heartbeat(0, ulong.MaxValue, 1, 1, 0, 0));
        Pump(0.2);
        Assert.Equal(new byte[] { 1 }, Assert.Single(window.Sent(0x2A)).Parameters);
        Assert.Equal("MCU: CFG/U1", window.StatusItem("tsLblMcuMode").Text);

        exit.PerformClick();
        Pump(0.2);
        Assert.Equal(new byte[] { 1 }, Assert.Single(window.Sent(0x2B)).Parameters);
        Assert.Equal("MCU: RUN", window.StatusItem("tsLblMcuMode").Text);
    }

    [Fact]
    public void AConfigurationSessionEndsWithItsHostSoTheNextWindowEntersIt()
    {
        using var standIn = new McuStandIn(new McuDevice.Options { HeartbeatMs = 100 });
        string Mode(Window window) => window.StatusItem("tsLblMcuMode").Text;

        // A host enters the configuration mode; its keep-alives hold it past the board's timeout.
        using (var first = new Window(standIn.Host))
        {
            first.Connect();
            Assert.True(standIn.Host.SendCommandSync((byte)MotionCommandId.HANDSHAKE, [], 1000));
            Until(() => first.ConfigurationModeItems().Enter.Enabled, 3);
            first.ConfigurationModeItems().Enter.PerformClick();
            Pump(4);
            Assert.Equal(("MCU: CFG/U1", true), (Mode(first), first.ConfigurationModeItems().Exit.Enabled));
            // It dies holding it: its serial line goes quiet, nothing is exited.
            standIn.Host.MarkExternalDisconnected();
        }

        // The next window on that line sees the session end and enters the configuration mode itself.
        using var next = new Window(standIn.Host);
        next.Connect();
        Until(() => next.ConfigurationModeItems().Enter.Enabled, 10);
        Assert.True(next.ConfigurationModeItems().Enter.Enabled, Mode(next));
        next.ConfigurationModeItems().Enter.PerformClick();
        // The board's heartbeats confirm it (a run mode report just after entering is not believed).
        Pump(1);
        Assert.Equal(("MCU: CFG/U1", true), (Mode(next), next.ConfigurationModeItems().Exit.Enabled));

        // A session whose link goes down (the Wi-Fi route's connection closing) ends with it,
        // though the window's keep-alives go on.
        standIn.Mcu.LinkDown();
        standIn.Mcu.LinkUp(McuWireLayout.HostSerialUartPort, announceIdentity: false);
        Assert.True(standIn.Host.SendCommandSync((byte)MotionCommandId.HANDSHAKE, [], 1000));
        Until(() => Mode(next) == "MCU: RUN", 2);
        Assert.Equal(("MCU: RUN", true), (Mode(next), next.ConfigurationModeItems().Enter.Enabled));
    }

    [Fact]
    public void MonitorRefusesWithoutConnectionOrPermission()
    {
        using var window = new Window();
        window.Click("buttonY5");
        Assert.Contains("Y5", window.StatusItem("tsLblStatus").ToolTipText);

        window.Connect();
        var service = HostAccountContext.Service;
        Guid admin = service.ListUsers().First(user => user.IsBuiltIn).UserId;
        var viewer = service.ListUsers().FirstOrDefault(user => user.UserName == "m3-viewer")
                     ?? service.CreateUser(admin, "m3-viewer", "viewer", []);
        HostAccountContext.SetCurrentUser(viewer);
        window.Click("buttonY6");
        window.Click("buttonM6");

        Assert.Contains("M6", window.StatusItem("tsLblStatus").ToolTipText);
        Assert.Empty(window.Sent(18));
        Assert.Empty(window.Sent(23));
    }
}
