/*
 * Caps a form at 1280x768 by setting MaximumSize, then shrinking each oversized side, so a
 * 1400x700 form becomes 1280x700 while smaller forms keep their size.
 */
using System.Drawing;
using System.Windows.Forms;

namespace SyneRex;

internal static class WindowSizePolicy
{
    internal static readonly Size MaximumWindowSize = new(1280, 768);

    internal static void Apply(Form form)
    {
        form.MaximumSize = MaximumWindowSize;

        var current = form.Size;
        var fitted = new Size(
            Math.Min(current.Width, MaximumWindowSize.Width),
            Math.Min(current.Height, MaximumWindowSize.Height));
        if (fitted != current)
        {
            form.Size = fitted;
        }
    }
}
