namespace SyneRex;

/// <summary>
/// The host's start configuration (the WinForms generator emits this class on .NET 6+; net48 has
/// no generator and no SetHighDpiMode).
/// </summary>
internal static class ApplicationConfiguration
{
    /// <summary>
    /// Call before creating any form; the text-rendering default cannot change afterwards.
    /// </summary>
    public static void Initialize()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
    }
}
