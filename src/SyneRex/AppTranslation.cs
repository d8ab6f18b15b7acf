namespace SyneRex;

/// <summary>One catalogue entry: the Chinese text and its English text.</summary>
internal readonly record struct AppTranslation(string Zh, string En);
