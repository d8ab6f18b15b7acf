using System.Threading;

namespace SyneRex.Tests;

public sealed class MainFormDesignerTests
{
    [Fact]
    public void ControllerWindowOpensOverADisconnectedTransport()
    {
        HostAccountContext.Initialize();
        HostAccountContext.SetCurrentUser(HostAccountContext.Service.ListUsers().First(user => user.IsBuiltIn));
        var failures = new List<Exception>();
        ThreadExceptionEventHandler collect = (_, e) => failures.Add(e.Exception);
        Application.ThreadException += collect;
        try
        {
            using var form = new MainForm(new SerialPortManager(), "test", () => { });
            form.Show();
            for (var until = DateTime.UtcNow.AddSeconds(2); DateTime.UtcNow < until;)
            {
                Application.DoEvents();
                Thread.Sleep(10);
            }
            Assert.Empty(failures);
            Assert.True(form.Visible);
        }
        finally
        {
            Application.ThreadException -= collect;
        }
    }
}
