// net48 shim: Application.SetHighDpiMode and HighDpiMode (.NET Core 3 WinForms). On .NET Framework
// DPI awareness comes from the application manifest or config, and Mono has no such mode: the
// call reports that it set nothing. Framework code net48 can't have; Polyfill does not supply it.
namespace Polyfills;

internal enum HighDpiMode
{
    Unaware,
    SystemAware,
    PerMonitor,
    PerMonitorV2,
    DpiUnawareGdiScaled,
}

internal static class HighDpiModeShim
{
    extension(Application)
    {
        public static bool SetHighDpiMode(HighDpiMode highDpiMode) => false;
    }
}
