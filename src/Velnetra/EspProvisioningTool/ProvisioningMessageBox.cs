using SyneRex;

namespace Velnetra.EspProvisioningTool;

/// <summary>
/// The provisioning tool's message boxes and text: the host's localized message box and catalogue,
/// so the tool follows the host's language whether it runs inside the host or on its own.
/// </summary>
internal static class ProvisioningMessageBox
{
    internal static string Translate(string? text) => AppLocalization.Translate(text);

    internal static DialogResult Show(IWin32Window owner, string text) => AppMessageBox.Show(owner, text);

    internal static DialogResult Show(IWin32Window owner, string text, string caption, MessageBoxButtons buttons, MessageBoxIcon icon) =>
        AppMessageBox.Show(owner, text, caption, buttons, icon);

    internal static DialogResult Show(IWin32Window owner, string text, string caption, MessageBoxButtons buttons, MessageBoxIcon icon,
        MessageBoxDefaultButton defaultButton) =>
        AppMessageBox.Show(owner, text, caption, buttons, icon, defaultButton);
}
