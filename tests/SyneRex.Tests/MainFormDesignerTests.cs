using System.Threading;
using static SyneRex.Tests.WindowDriver;

namespace SyneRex.Tests;

// Signing in sets the shared UI language, so this runs apart from the language tests.
[Collection(nameof(LocalizationTests))]
public sealed class MainFormDesignerTests
{
    [Fact]
    public void ControllerWindowOpensAndClosesOverADisconnectedTransport()
    {
        SignInBuiltIn();
        var failures = new List<Exception>();
        ThreadExceptionEventHandler collect = (_, e) => failures.Add(e.Exception);
        Application.ThreadException += collect;
        var form = new MainForm(new SerialPortManager(), "test", () => { });
        try
        {
            form.Show();
            // Long enough for the UI timer to tick a few times.
            Pump(1);
            Assert.Empty(failures);
            var tabs = (TabControl)form.Controls.Find("tabMain", false).Single();
            Assert.Equal(
                ["tabpageProgram", "tabpageMonitor", "tabSysConfig", "tabpageVision", "MotorAcc"],
                tabs.TabPages.Cast<TabPage>().Select(page => page.Name));

            form.Close();
            Pump(0.5);
            Assert.Empty(failures);
            Assert.True(form.IsDisposed);
        }
        finally
        {
            form.Dispose();
            Application.ThreadException -= collect;
        }
    }
}
