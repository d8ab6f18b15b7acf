// net48 shims: double.IsFinite (.NET Core 2.1) and Task.IsCompletedSuccessfully (.NET Core 2.0).
// Framework code net48 can't have; Polyfill does not supply them.
namespace Polyfills;

internal static class DoubleTaskShims
{
    extension(double)
    {
        public static bool IsFinite(double d) => !double.IsNaN(d) && !double.IsInfinity(d);
    }

    extension(Task task)
    {
        public bool IsCompletedSuccessfully => task.Status == TaskStatus.RanToCompletion;
    }
}
