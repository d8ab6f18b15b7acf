// net48 shim: Environment.TickCount64 (a .NET Core 3.0 static) from the Stopwatch clock.
// Framework code net48 can't have; Polyfill does not supply it.
using System.Diagnostics;

namespace Polyfills;

internal static class EnvironmentShim
{
    extension(Environment)
    {
        public static long TickCount64 => Stopwatch.GetTimestamp() / (Stopwatch.Frequency / 1000);
    }
}
