using System;
using System.Windows.Forms;

namespace Velnetra.EspProvisioningTool;

/// <summary>The tool's own start, in direct mode: this computer's serial port is wired to the ESP.</summary>
internal static class Program
{
    [STAThread]
    private static void Main()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        Application.Run(new MainForm());
    }
}
