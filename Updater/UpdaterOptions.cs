/*
 * Parses updater command-line arguments given as "--name value" pairs into read-only options and
 * validates them before use. Parse requires a positive host process ID, an application directory,
 * a manifest URL, a channel and a version, and reads optional language, silent and test-failure
 * flags. Validation normalizes the directory and requires a marker file in it, an absolute HTTPS
 * URL, a known channel and a parsable version. Every failure throws instead of returning partial
 * options.
 */
namespace SyneRex.Updates;

using System.IO;

internal sealed class UpdaterOptions
{
    internal int HostProcessId { get; private set; }
    internal string ApplicationDirectory { get; private set; } = string.Empty;
    internal string ManifestUrl { get; private set; } = string.Empty;
    internal string Channel { get; private set; } = string.Empty;
    internal string Version { get; private set; } = string.Empty;
    internal string BaseVersion => string.Empty;
    internal bool Silent { get; private set; }
    internal bool English { get; private set; }
    internal bool ForceStartupFailureForTest { get; private set; }

    internal static UpdaterOptions Parse(string[] args)
    {
        var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // Arguments are read strictly in pairs, so a trailing name without a value, such as
        // "--silent" alone, throws; names match in any case, and a repeated name keeps its last
        // value.
        for (var i = 0; i < args.Length; i += 2)
        {
            if (i + 1 >= args.Length || !args[i].StartsWith("--", StringComparison.Ordinal))
                throw new ArgumentException("Updater arguments are invalid.");
            values[args[i]] = args[i + 1];
        }

        // Zero, negative and non-numeric IDs are all rejected.
        if (!values.TryGetValue("--pid", out var pidText) || !int.TryParse(pidText, out var pid) || pid <= 0)
            throw new ArgumentException("A valid host process ID is required.");
        var options = new UpdaterOptions
        {
            HostProcessId = pid,
            ApplicationDirectory = Require(values, "--app-dir"),
            ManifestUrl = Require(values, "--manifest-url"),
            Channel = Require(values, "--channel"),
            Version = Require(values, "--version"),
            English = values.TryGetValue("--language", out var language)
                && string.Equals(language, "en", StringComparison.OrdinalIgnoreCase),
            Silent = values.TryGetValue("--silent", out var silentText)
                && bool.TryParse(silentText, out var silent) && silent,
            ForceStartupFailureForTest = values.TryGetValue("--test-force-startup-failure", out var forceText)
                && bool.TryParse(forceText, out var force) && force,
        };
        // Validation runs after construction and may replace ApplicationDirectory with its
        // normalized form.
        options.Validate();
        return options;
    }

    private void Validate()
    {
        // Normalized first so the marker paths are built from the full path; either marker file is
        // enough.
        ApplicationDirectory = NormalizeDirectory(ApplicationDirectory);
        if (!File.Exists(Path.Combine(ApplicationDirectory, "synerex.root"))
            && !File.Exists(Path.Combine(ApplicationDirectory, "visionpickplace.root")))
            throw new InvalidOperationException("The selected update root is missing its marker file.");
        if (!Uri.TryCreate(ManifestUrl, UriKind.Absolute, out var uri) || uri.Scheme != Uri.UriSchemeHttps)
            throw new ArgumentException("The manifest URL must be absolute HTTPS.");
        // Accepted in any case but stored as given, e.g. "WIN7".
        if (!string.Equals(Channel, UpdateChannels.Win7, StringComparison.OrdinalIgnoreCase)
            && !string.Equals(Channel, UpdateChannels.Win10, StringComparison.OrdinalIgnoreCase))
            throw new ArgumentException("The update channel is invalid.");
        // Uses the loose parser, so forms like "V1.203" are accepted.
        if (!UpdateVersion.TryParse(Version, out _))
            throw new ArgumentException("The update version is invalid.");
        // The forced startup failure needs both the flag and SYNEREX_UPDATE_TEST_MODE set to
        // exactly "1".
        if (ForceStartupFailureForTest
            && !string.Equals(Environment.GetEnvironmentVariable("SYNEREX_UPDATE_TEST_MODE"), "1", StringComparison.Ordinal))
            throw new InvalidOperationException("The rollback failure hook is available only in explicit local test mode.");
    }

    /// <summary>
    /// Whitespace-only values count as missing; other values are returned untrimmed.
    /// </summary>
    private static string Require(IReadOnlyDictionary<string, string> values, string name)
        => values.TryGetValue(name, out var value) && !string.IsNullOrWhiteSpace(value)
            ? value : throw new ArgumentException("Required argument is missing: " + name);

    /// <summary>
    /// Relative paths resolve against the current directory and trailing separators are dropped:
    /// "C:\App\" becomes "C:\App", while "C:\" trims to "C:", equals its root and is rejected.
    /// </summary>
    private static string NormalizeDirectory(string path)
    {
        var full = Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        var root = Path.GetPathRoot(full) ?? string.Empty;
        if (string.Equals(full, root.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar), StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("A drive root cannot be used as the update root.");
        return full;
    }
}
