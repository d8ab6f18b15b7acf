namespace SyneRex;

internal sealed partial class MachineManagementForm : Form
{
    /// <summary>
    /// Label of the direct route through one MCU UART, e.g. "直连(Uart2)"; the controller window
    /// shows the English form "Direct(Uart2)" (MainForm.Motion).
    /// </summary>
    internal static string FormatDirectRoute(byte? mcuUartPortId) =>
        $"直连({SerialPortManager.FormatMcuUartPort(mcuUartPortId ?? (byte)255).Replace("UART", "Uart")})";
}
