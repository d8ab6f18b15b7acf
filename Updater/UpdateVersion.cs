/*
 * Parses loosely written version strings into System.Version and tests two of them for equality.
 */
namespace SyneRex.Updates;

internal static class UpdateVersion
{
    /// <summary>
    /// Strips a leading V and any '-' or '+' suffix; a two-part version whose second part is three
    /// digits is split into minor and build, so "v1.203-beta" becomes 1.20.3, and a lone "5"
    /// becomes 5.0.
    /// </summary>
    internal static bool TryParse(string value, out Version version)
    {
        version = new(0, 0);
        if (string.IsNullOrWhiteSpace(value)) return false;
        var text = value.Trim();
        if (text.StartsWith("V", StringComparison.OrdinalIgnoreCase)) text = text[1..];
        var suffix = text.IndexOfAny(['-', '+']);
        if (suffix >= 0) text = text[..suffix];
        var parts = text.Split('.');
        if (parts.Length == 2 && parts[1].Length == 3 && parts.All(part => part.All(char.IsDigit)))
            text = $"{parts[0]}.{int.Parse(parts[1][..2])}.{int.Parse(parts[1][2..])}";
        if (text.Count(ch => ch == '.') + 1 == 1) text += ".0";
        return Version.TryParse(text, out version);
    }

    /// <summary>
    /// False if either side fails to parse; "1.2" and "1.2.0" are not equivalent, because Version
    /// keeps build -1 for the first and 0 for the second.
    /// </summary>
    internal static bool AreEquivalent(string left, string right)
        => TryParse(left, out var a) && TryParse(right, out var b) && a == b;
}
