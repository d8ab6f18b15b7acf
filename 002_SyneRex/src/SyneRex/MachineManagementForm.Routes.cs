namespace SyneRex;

// Moved from MachineManagementForm.5.cs: the controller window (MainForm.Motion) calls it too, and
// comes into the build before the machine list does.
internal sealed partial class MachineManagementForm : Form
{
        internal static string FormatDirectRoute(byte? portId) =>
            "直连(" + SerialPortManager.FormatMcuUartPort(
                portId ?? 255).Replace("UART", "Uart") + ")";
}
