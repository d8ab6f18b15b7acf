namespace SyneRex;
internal enum MCU_HARDWARE_VARIANT { Unknown, Axis24, Axis32 }
internal partial class MainForm : Form { internal static MCU_HARDWARE_VARIANT DetectFirmwareHardwareVariant(string? v, string? url) => MCU_HARDWARE_VARIANT.Axis24; }
internal enum AppUiLanguage { Chinese, English }
internal static class AppLocalization { internal static AppUiLanguage CurrentLanguage => AppUiLanguage.Chinese; internal static string Text(string zh, string en) => zh; }
internal static class AppMessageBox { internal static DialogResult Show(IWin32Window o, string t, string c, MessageBoxButtons b, MessageBoxIcon i) => DialogResult.OK; }
internal class SerialPortManager {}
