// net48 shim: Array.Clear(Array) (a .NET 6 static) over the three-argument form.
// Framework code net48 can't have; Polyfill does not supply it.
namespace Polyfills;

internal static class ArrayClearShim
{
    extension(Array)
    {
        public static void Clear(Array array) => Array.Clear(array, 0, array.Length);
    }
}
