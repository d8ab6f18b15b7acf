// net48 shim: TextBox.PlaceholderText (a .NET Core 3.0 property). The text is kept per text box
// so callers read back what they set; net48's TextBox has no cue banner to draw it.
using System.Runtime.CompilerServices;
using System.Windows.Forms;

namespace Polyfills;

internal static class TextBoxPlaceholderShim
{
    private static readonly ConditionalWeakTable<TextBox, string> Placeholders = new();

    extension(TextBox textBox)
    {
        public string PlaceholderText
        {
            get => Placeholders.TryGetValue(textBox, out string? text) ? text : string.Empty;
            set
            {
                Placeholders.Remove(textBox);
                Placeholders.Add(textBox, value ?? string.Empty);
            }
        }
    }
}
