/*
 * Sets WinForms process defaults: visual styles, GDI text rendering and system-aware DPI scaling,
 * all needed before any window exists.
 */
namespace SyneRex.Updates;

using System.Windows.Forms;

internal static class ApplicationConfiguration
{
    public static void Initialize()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        Application.SetHighDpiMode(HighDpiMode.SystemAware);
    }
}
